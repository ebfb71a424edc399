// Stand-in for Unity's scene management (UnityEngine.SceneManagement): scenes counted at once and
// loaded over the next frames, single or additive, unloaded with their objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public class Scene
    {
        public string name { get; private set; }
        public bool isLoaded { get; internal set; }

        internal Scene(string name)
        {
            this.name = name;
        }

        public GameObject[] GetRootGameObjects()
        {
            return Engine.objects.Where(o => o.transform.parent == null && o.sceneOfRoot == this).ToArray();
        }
    }

    public static class SceneManager
    {
        static readonly List<Scene> scenes = new List<Scene>();
        static readonly List<AsyncOperation> loads = new List<AsyncOperation>();

        /// <summary>
        /// The scene last loaded in single mode, where new objects go.
        /// </summary>
        internal static Scene activeScene;

        public static int sceneCount { get { return scenes.Count; } }

        public static Scene GetSceneAt(int index)
        {
            return scenes[index];
        }

        /// <summary>
        /// A scene that isn't counted comes back not loaded.
        /// </summary>
        public static Scene GetSceneByName(string name)
        {
            return scenes.Find(s => s.name == name) ?? new Scene(name);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Load(sceneName, mode, true);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return Load(sceneName, mode, false);
        }

        static AsyncOperation Load(string sceneName, LoadSceneMode mode, bool atOnce)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.Log("Error: scene '" + sceneName + "' is neither in the build settings nor in a loaded AssetBundle");
                return null;
            }
            AsyncOperation operation = new AsyncOperation { scene = new Scene(sceneName), mode = mode, atOnce = atOnce };
            scenes.Add(operation.scene);
            loads.Add(operation);
            return operation;
        }

        /// <summary>
        /// Once a frame: a LoadScene loads now; a LoadSceneAsync rises and holds at 0.9 until its
        /// activation is allowed.
        /// </summary>
        internal static void Advance()
        {
            foreach (AsyncOperation operation in loads.ToList())
            {
                operation.progress = Math.Min(0.9f, operation.progress + 0.3f);
                if (!operation.atOnce && (!operation.allowSceneActivation || operation.progress < 0.9f))
                    continue;
                loads.Remove(operation);
                if (operation.mode == LoadSceneMode.Single)
                {
                    foreach (Scene other in scenes.Where(s => s != operation.scene).ToList())
                        UnloadScene(other.name);
                    activeScene = operation.scene;
                }
                Engine.MakeScene(operation.scene);
                operation.progress = 1;
                operation.isDone = true;
            }
        }

        /// <summary>
        /// Destroys the scene's objects at once.
        /// </summary>
        public static bool UnloadScene(string sceneName)
        {
            Scene scene = scenes.Find(s => s.name == sceneName);
            if (scene == null)
                return false;
            foreach (GameObject o in Engine.objects.Where(o => o.scene == scene).ToList())
            {
                o.destroyed = true;
                Engine.objects.Remove(o);
            }
            scenes.Remove(scene);
            scene.isLoaded = false;
            Engine.StopCoroutinesOfInactive();
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null || !scenes.Contains(scene))
                throw new ArgumentException("Only a root object can be moved, and only to a loaded scene");
            go.sceneOfRoot = scene;
        }

        internal static void Reset()
        {
            scenes.Clear();
            loads.Clear();
            activeScene = null;
        }
    }
}
