// Stand-in for the Unity engine, which can't run here; Engine is the host's side of it.
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine {
	public class GameObject {
		public string name;
		internal readonly List<Component> components = new();
		internal Scene sceneOfRoot = Engine.sceneBeingMade ?? SceneManager.activeScene;
		internal bool destroyed;
		bool active = true;
		public GameObject() : this("New Game Object") { }

		public GameObject(string name) {
			this.name = name;
			Engine.objects.Add(this);
			AddComponent<Transform>();
		}

		public Transform transform => (Transform)components[0];
		public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		internal Scene scene => transform.parent == null ? sceneOfRoot : transform.parent.gameObject.scene;

		/// <summary>
		/// Activating runs only Awake here; Unity also calls OnEnable and OnDisable, which this
		/// stub never calls.
		/// </summary>
		public void SetActive(bool value) {
			active = value;
			Engine.Awake(this);
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T { gameObject = this };
			components.Add(component);
			Engine.Awake(this);
			return component;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeInHierarchy).SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
	}

	public class Component {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
	}

	public class Behaviour : Component { public bool enabled = true; }

	public class MonoBehaviour : Behaviour {
		internal bool awoken, started;
		public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
		public void StopAllCoroutines() => Engine.routines.RemoveAll(r => r.owner == this);
	}

	public class Transform : Component {
		internal readonly List<Transform> children = new();
		public Transform parent { get; private set; }

		public void SetParent(Transform newParent) {
			if (newParent == this)
				return;
			gameObject.sceneOfRoot = gameObject.scene;
			if (parent != null)
				parent.children.Remove(this);
			parent = newParent;
			if (parent != null)
				parent.children.Add(this);
		}
	}

	public class Renderer : Behaviour { public Material material = new(); }
	public class Collider : Behaviour { }
	public class Material { public Texture mainTexture; }
	public class Texture { }
	public class Texture2D : Texture { public static readonly Texture2D blackTexture = new(); }
	/// <summary>
	/// Writes to standard error; Unity writes to its console and log file.
	/// </summary>
	public static class Debug { public static void Log(object message) => Console.Error.WriteLine(message); }
	/// <summary>
	/// Always one fixed frame length here; in Unity it is the measured time of the last frame.
	/// </summary>
	public static class Time { public static float deltaTime => Engine.frameTime; }
	public class WaitForEndOfFrame { }

	public class WaitForSeconds {
		internal readonly float seconds;
		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}

	public class AsyncOperation {
		public bool allowSceneActivation = true;
		public float progress { get; internal set; }
		public bool isDone { get; internal set; }
		internal Scene scene;
		internal LoadSceneMode mode;
		internal bool atOnce;
	}

	public static class Application {
		public static string persistentDataPath { get; set; }

		public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.buildScenes.ContainsKey(levelName) || AssetBundle.scenes.Contains(levelName);

		/// <summary>
		/// Only prints the URL; Unity opens it in the browser.
		/// </summary>
		public static void OpenURL(string url) => Console.WriteLine("browser opens " + url);
	}

	public enum ScreenOrientation { Portrait, LandscapeLeft, AutoRotation }
	public static class SleepTimeout { public const int NeverSleep = -1; }

	public static class Screen {
		public static ScreenOrientation orientation;
		public static int sleepTimeout;
		/// <summary>
		/// A fixed value here; Unity gives the real screen height in pixels.
		/// </summary>
		public static int height => 1920;
	}

	public static class Input {
		internal static bool touched;
		public static (float x, float y) mousePosition;
		/// <summary>
		/// The button argument is ignored here, so any button reports the tap; Unity checks the
		/// given button.
		/// </summary>
		public static bool GetMouseButtonDown(int button) => touched;
	}

	public static class PlayerPrefs {
		static Dictionary<string, int> values;
		static string file;

		static Dictionary<string, int> Values() {
			string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
			if (path != file) {
				file = path;
				values = File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => int.Parse(p[1])) : new Dictionary<string, int>();
			}
			return values;
		}

		public static int GetInt(string key, int defaultValue = 0) {
			int value;
			return Values().TryGetValue(key, out value) ? value : defaultValue;
		}

		/// <summary>
		/// Every SetInt writes a text file in persistentDataPath at once; Unity keeps its own
		/// platform store and writes on Save or quit.
		/// </summary>
		public static void SetInt(string key, int value) {
			Values()[key] = value;
			File.WriteAllLines(file, values.Select(p => p.Key + "\t" + p.Value));
		}
	}

	public static class Resources {
		/// <summary>
		/// Does nothing here; Unity frees assets that nothing references.
		/// </summary>
		public static void UnloadUnusedAssets() { }
	}

	public static class Engine {
		public const float frameTime = 1f / 32;
		internal static readonly List<GameObject> objects = new();
		internal static readonly Dictionary<string, Action> buildScenes = new();
		internal static readonly List<Routine> routines = new();
		internal static Scene sceneBeingMade;
		static int frame;
		static double time;
		public static Action<string> makeBundleScene;

		internal class Routine { public MonoBehaviour owner; public IEnumerator body; public int frame; public double until; }

		public static void AddScene(string name, Action make) => buildScenes[name] = make;

		// A new start of the app.
		public static void Reset() {
			objects.Clear();
			buildScenes.Clear();
			routines.Clear();
			SceneManager.Reset();
			AssetBundle.scenes.Clear();
			Screen.orientation = ScreenOrientation.Portrait;
		}

		public static void Start() {
			SceneManager.LoadScene(buildScenes.Keys.First());
			Frame();
		}

		public static void Touch(float x, float y) {
			Input.mousePosition = (x, y);
			Input.touched = true;
		}

		public static void Run(float seconds) {
			for (int i = 0; i < Math.Round(seconds / frameTime); i++)
				Frame();
		}

		// Scene loads, Start, Update, coroutines; the rest of the frame is slept out, for web requests.
		public static void Frame() {
			Stopwatch watch = Stopwatch.StartNew();
			frame++;
			time += frameTime;
			SceneManager.Advance();
			List<MonoBehaviour> behaviours = objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
			foreach (MonoBehaviour b in behaviours.Where(b => b.awoken && !b.started && b.enabled && b.gameObject.activeInHierarchy)) {
				b.started = true;
				Call(b, "Start");
			}
			foreach (MonoBehaviour b in behaviours.Where(b => b.started && b.enabled && b.gameObject.activeInHierarchy))
				Call(b, "Update");
			foreach (Routine r in routines.ToList()) {
				if (!r.owner.gameObject.activeInHierarchy)
					routines.Remove(r);
				else if (IsReady(r) && !Step(r))
					routines.Remove(r);
			}
			Input.touched = false;
			Thread.Sleep(Math.Max(0, (int)(frameTime * 1000 - watch.ElapsedMilliseconds)));
		}

		internal static void MakeScene(Scene scene) {
			sceneBeingMade = scene;
			if (buildScenes.ContainsKey(scene.name))
				buildScenes[scene.name]();
			else
				makeBundleScene(scene.name);
			sceneBeingMade = null;
			scene.isLoaded = true;
			foreach (GameObject root in scene.GetRootGameObjects())
				Awake(root);
		}

		internal static void Awake(GameObject gameObject) {
			if (sceneBeingMade != null || !gameObject.activeInHierarchy)
				return;
			foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList()) {
				b.awoken = true;
				Call(b, "Awake");
			}
			foreach (Transform child in gameObject.transform.children.ToList())
				Awake(child.gameObject);
		}

		// Awake, Start and Update are found by name; an exception ends that call alone.
		static void Call(MonoBehaviour b, string method) {
			try {
				b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(b, null);
			}
			catch (TargetInvocationException e) {
				Debug.Log(e.InnerException);
			}
		}

		internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body) {
			Routine r = new Routine { owner = owner, body = body };
			if (Step(r))
				routines.Add(r);
		}

		// False when the coroutine has ended or thrown.
		static bool Step(Routine r) {
			try {
				if (!r.body.MoveNext())
					return false;
			}
			catch (Exception e) {
				Debug.Log(e);
				return false;
			}
			r.frame = frame;
			r.until = time + (r.body.Current is WaitForSeconds ? ((WaitForSeconds)r.body.Current).seconds - 1e-6 : 0);
			return true;
		}

		static bool IsReady(Routine r) {
			object current = r.body.Current;
			return frame > r.frame && time >= r.until && (current is AsyncOperation ? ((AsyncOperation)current).isDone : !(current is WWW) || ((WWW)current).isDone);
		}
	}
}

namespace UnityEngine.SceneManagement {
	public enum LoadSceneMode { Single, Additive }

	public class Scene {
		public string name { get; private set; }
		public bool isLoaded { get; internal set; }

		internal Scene(string name) => this.name = name;
		public GameObject[] GetRootGameObjects() => Engine.objects.Where(o => o.transform.parent == null && o.sceneOfRoot == this).ToArray();
	}

	public static class SceneManager {
		static readonly List<Scene> scenes = new();
		static readonly List<AsyncOperation> loads = new();
		// Last loaded in single mode: new objects go there.
		internal static Scene activeScene;
		public static int sceneCount => scenes.Count;
		public static Scene GetSceneAt(int index) => scenes[index];
		/// <summary>
		/// An unknown name gives a new, unloaded scene here; Unity gives an invalid Scene.
		/// </summary>
		public static Scene GetSceneByName(string name) => scenes.Find(s => s.name == name) ?? new Scene(name);
		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode, true);
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode, false);

		static AsyncOperation Load(string sceneName, LoadSceneMode mode, bool atOnce) {
			AsyncOperation operation = new AsyncOperation { scene = new Scene(sceneName), mode = mode, atOnce = atOnce };
			scenes.Add(operation.scene);
			loads.Add(operation);
			return operation;
		}

		// LoadScene loads at the next frame; LoadSceneAsync rises, held at 0.9 until activation.
		internal static void Advance() {
			foreach (AsyncOperation operation in loads.ToList()) {
				operation.progress = Math.Min(0.9f, operation.progress + 0.3f);
				if (!operation.atOnce && (!operation.allowSceneActivation || operation.progress < 0.9f))
					continue;
				loads.Remove(operation);
				if (operation.mode == LoadSceneMode.Single) {
					foreach (Scene other in scenes.Where(s => s != operation.scene).ToList())
						UnloadScene(other.name);
					activeScene = operation.scene;
				}
				Engine.MakeScene(operation.scene);
				operation.progress = 1;
				operation.isDone = true;
			}
		}

		public static bool UnloadScene(string sceneName) {
			Scene scene = scenes.Find(s => s.name == sceneName);
			if (scene == null)
				return false;
			foreach (GameObject o in Engine.objects.Where(o => o.scene == scene).ToList()) {
				o.destroyed = true;
				Engine.objects.Remove(o);
			}
			scenes.Remove(scene);
			scene.isLoaded = false;
			return true;
		}

		public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneOfRoot = scene;

		internal static void Reset() {
			scenes.Clear();
			loads.Clear();
			activeScene = null;
		}
	}
}
