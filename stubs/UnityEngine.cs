// Stand-in for the Unity engine (UnityEngine), which can't run here: game objects, components,
// transforms and the engine services that the scripts call, with the behaviour they rely on.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class GameObject
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        internal Scene sceneOfRoot;
        internal bool destroyed;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            sceneOfRoot = Engine.sceneBeingMade ?? SceneManager.activeScene;
            Engine.objects.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// A child belongs to the scene of its root.
        /// </summary>
        internal Scene scene
        {
            get
            {
                Transform root = transform;
                while (root.parent != null)
                    root = root.parent;
                return root.gameObject.sceneOfRoot;
            }
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            active = value;
            if (!wasActive && activeInHierarchy)
                Engine.Awake(this);
            else if (wasActive && !activeInHierarchy)
                Engine.StopCoroutinesOfInactive();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Engine.Awake(this);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// This object's components of type T and those of every object below it.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children)
                    found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// The loop calls the private Awake, Start and Update of a script by name, as Unity does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            Engine.StartCoroutine(this, routine);
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentTransform; } }

        /// <summary>
        /// Without a parent the object becomes a root of the scene it was in.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            if (newParent == this)
            {
                Debug.Log("Error: " + gameObject.name + " can't be its own parent");
                return;
            }
            Scene scene = gameObject.scene;
            if (parentTransform != null)
                parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null)
                newParent.children.Add(this);
            else
                gameObject.sceneOfRoot = scene;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material = new Material();
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Material
    {
        public Texture mainTexture;
    }

    public class Texture { }

    public class Texture2D : Texture
    {
        public static readonly Texture2D blackTexture = new Texture2D();
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get { return Engine.frameTime; } }
    }

    public class WaitForEndOfFrame { }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        public bool allowSceneActivation = true;
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        internal Scene scene;
        internal LoadSceneMode mode;
        internal bool atOnce;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; }

        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            return Engine.sceneMakers.ContainsKey(levelName) || AssetBundle.scenes.Contains(levelName);
        }

        /// <summary>
        /// The phone's browser: the URL is printed.
        /// </summary>
        public static void OpenURL(string url)
        {
            System.Console.WriteLine("browser opens " + url);
        }
    }

    public enum ScreenOrientation { Portrait, LandscapeLeft, AutoRotation }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    /// <summary>
    /// A phone held in portrait, or turned when the orientation is LandscapeLeft.
    /// </summary>
    public static class Screen
    {
        public static ScreenOrientation orientation = ScreenOrientation.Portrait;
        public static int sleepTimeout;
        public static int height { get { return orientation == ScreenOrientation.LandscapeLeft ? 1080 : 1920; } }
    }

    /// <summary>
    /// The host sets a touch for one frame; y counts from the bottom.
    /// </summary>
    public static class Input
    {
        internal static bool touched;
        public static Vector3 mousePosition;

        public static bool GetMouseButtonDown(int button)
        {
            return button == 0 && touched;
        }
    }

    /// <summary>
    /// Kept in a file in the data folder, so that the next start sees them.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> values;
        static string file;

        static Dictionary<string, int> Values()
        {
            string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            if (path != file)
            {
                file = path;
                values = new Dictionary<string, int>();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                        values[line.Substring(0, line.LastIndexOf('\t'))] = int.Parse(line.Substring(line.LastIndexOf('\t') + 1));
            }
            return values;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            int value;
            return Values().TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values()[key] = value;
            File.WriteAllLines(file, values.Select(pair => pair.Key + "\t" + pair.Value));
        }
    }

    public static class Resources
    {
        public static void UnloadUnusedAssets() { }
    }
}
