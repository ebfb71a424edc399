// Stand-in for the Unity engine's player loop, the host's side of it: the host names the scenes with
// the code that makes their objects, then runs frames of Start, Update and coroutines, and touches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public const float frameTime = 1f / 32;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Dictionary<string, Action> sceneMakers = new Dictionary<string, Action>();
        static readonly List<string> buildScenes = new List<string>();
        static readonly List<Routine> routines = new List<Routine>();
        internal static Scene sceneBeingMade;
        static int frame;
        static double time;

        /// <summary>
        /// Makes the objects of a scene that a loaded AssetBundle holds.
        /// </summary>
        public static Action<string> makeBundleScene;

        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int frame;
            public double until;
            public bool finished;
        }

        /// <summary>
        /// Names a scene of the build settings; the first one is loaded by Start.
        /// </summary>
        public static void AddScene(string name, Action make)
        {
            sceneMakers[name] = make;
            buildScenes.Add(name);
        }

        /// <summary>
        /// Forgets every object, scene and loaded bundle, as a new start of the app.
        /// </summary>
        public static void Reset()
        {
            objects.Clear();
            sceneMakers.Clear();
            buildScenes.Clear();
            routines.Clear();
            SceneManager.Reset();
            AssetBundle.scenes.Clear();
            Screen.orientation = ScreenOrientation.Portrait;
        }

        public static void Start()
        {
            SceneManager.LoadScene(buildScenes[0]);
            Frame();
        }

        public static void Touch(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0);
            Input.touched = true;
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / frameTime); i++)
                Frame();
        }

        /// <summary>
        /// One frame: scene loads, Start, Update, then the coroutines; it sleeps out the rest of the
        /// frame time so that timers and real web requests agree.
        /// </summary>
        public static void Frame()
        {
            Stopwatch watch = Stopwatch.StartNew();
            frame++;
            time += frameTime;
            SceneManager.Advance();

            List<MonoBehaviour> behaviours = objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.awoken && !b.started && b.enabled && b.gameObject.activeInHierarchy)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.enabled && b.gameObject.activeInHierarchy)
                    Call(b, "Update");
            }

            foreach (Routine r in routines.ToList())
            {
                if (!r.owner.gameObject.activeInHierarchy)
                    r.finished = true;
                if (!r.finished && IsReady(r) && !Step(r))
                    r.finished = true;
            }
            routines.RemoveAll(r => r.finished);

            Input.touched = false;
            int rest = (int)(frameTime * 1000 - watch.ElapsedMilliseconds);
            if (rest > 0)
                Thread.Sleep(rest);
        }

        /// <summary>
        /// Makes a scene's objects, then wakes them once they are all made and wired.
        /// </summary>
        internal static void MakeScene(Scene scene)
        {
            sceneBeingMade = scene;
            try
            {
                if (sceneMakers.ContainsKey(scene.name))
                    sceneMakers[scene.name]();
                else
                    makeBundleScene(scene.name);
            }
            finally
            {
                sceneBeingMade = null;
            }
            scene.isLoaded = true;
            foreach (GameObject root in scene.GetRootGameObjects())
                Awake(root);
        }

        internal static void Awake(GameObject gameObject)
        {
            if (sceneBeingMade != null || !gameObject.activeInHierarchy)
                return;
            foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                }
            }
            foreach (Transform child in gameObject.transform.children.ToList())
                Awake(child.gameObject);
        }

        /// <summary>
        /// An exception is logged and ends that call alone.
        /// </summary>
        static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                if (m != null)
                    m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine r = new Routine { owner = owner, body = body };
            if (Step(r))
                routines.Add(r);
        }

        internal static void StopCoroutinesOfInactive()
        {
            foreach (Routine r in routines)
            {
                if (!r.owner.gameObject.activeInHierarchy)
                    r.finished = true;
            }
        }

        /// <summary>
        /// Runs a coroutine to its next yield; false when it has ended or thrown.
        /// </summary>
        static bool Step(Routine r)
        {
            try
            {
                if (!r.body.MoveNext())
                    return false;
            }
            catch (Exception e)
            {
                Debug.Log(e);
                return false;
            }
            r.frame = frame;
            WaitForSeconds wait = r.body.Current as WaitForSeconds;
            if (wait != null)
                r.until = time + wait.seconds;
            return true;
        }

        static bool IsReady(Routine r)
        {
            object current = r.body.Current;
            if (frame <= r.frame)
                return false;
            if (current is WaitForSeconds)
                return time >= r.until - 1e-6;
            if (current is AsyncOperation)
                return ((AsyncOperation)current).isDone;
            if (current is WWW)
                return ((WWW)current).isDone;
            return true;
        }
    }
}
