// Stand-in for the Unity engine: the player loop that runs the scripts' messages and coroutines.
// Engine is this stand-in's own surface, used by the player (stubs/UnityPlayer) and the tests:
// Start runs the [RuntimeInitializeOnLoadMethod] methods, Step runs one frame, Reset clears all.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> enabledNow = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<MonoBehaviour> deferredAwake = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static int deferDepth;

        /// <summary>Set by Application.Quit; the player ends its loop when it is true.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs once a frame before the scripts: finished web requests, devices.</summary>
        internal static event Action FrameStart;

        /// <summary>Runs once a frame after the coroutines: UI schedulers, resolved styles.</summary>
        internal static event Action FrameEnd;

        internal static IEnumerable<GameObject> GameObjects => gameObjects.ToList();

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] method of the loaded assemblies.</summary>
        public static void Start()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Every such method runs in the order its assembly, type and method are
                        // found, and the attribute's load type is ignored; Unity orders these
                        // calls by RuntimeInitializeLoadType, for example before or after the
                        // first scene loads.
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) method.Invoke(null, null);
                    }
                }
            }
        }

        /// <summary>One frame: Start, Update, coroutines, scene operations, then destruction.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            FrameStart?.Invoke();

            foreach (MonoBehaviour mb in pendingStart.ToList())
            {
                if (mb.destroyed || !mb.isActiveAndEnabled || started.Contains(mb)) continue;
                started.Add(mb);
                pendingStart.Remove(mb);
                Send(mb, "Start");
            }

            // Only Start and Update are sent each frame; there is no FixedUpdate or LateUpdate,
            // which Unity sends in its frame as well.
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (!mb.destroyed && started.Contains(mb) && mb.isActiveAndEnabled) Send(mb, "Update");
            }

            foreach (Coroutine c in coroutines.ToList())
            {
                if (!c.finished && c.lastFrame != Time.frameCount) Advance(c);
            }

            SceneManager.ProcessOperations();
            FrameEnd?.Invoke();
            ProcessDestroyQueue();
            if (QuitRequested) DestroyAll();
        }

        /// <summary>
        /// Sends OnApplicationQuit to every live script, as Unity does before it exits; the frame's
        /// end then disables and destroys every object.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (!mb.destroyed) Send(mb, "OnApplicationQuit");
            }
            QuitRequested = true;
        }

        /// <summary>Destroys every object and scene and restarts the clock (between tests).</summary>
        public static void Reset()
        {
            DestroyAll();
            behaviours.Clear();
            awoken.Clear();
            enabledNow.Clear();
            started.Clear();
            pendingStart.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            deferredAwake.Clear();
            deferDepth = 0;
            QuitRequested = false;
            SceneManager.ResetScenes();
            Time.ResetClock();
            PlayerPrefs.Reload();
            Devices.Reset();
            Microphone.Reset();
        }

        #region Lifecycle

        private static void DestroyAll()
        {
            foreach (GameObject go in gameObjects.ToList())
            {
                if (go.transform.parent == null) go.DestroyNow();
            }
            gameObjects.Clear();
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        /// <summary>While a scene builds, Awake and OnEnable wait until all its objects exist.</summary>
        internal static void BeginDeferAwake() => deferDepth++;

        internal static void EndDeferAwake()
        {
            if (--deferDepth > 0) return;
            List<MonoBehaviour> pending = deferredAwake.ToList();
            deferredAwake.Clear();
            foreach (MonoBehaviour mb in pending)
            {
                if (!mb.destroyed && mb.gameObject.activeInHierarchy && !awoken.Contains(mb)) Awake(mb);
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (!(component is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (deferDepth > 0) deferredAwake.Add(mb);
            else if (mb.gameObject.activeInHierarchy) Awake(mb);
        }

        private static void Awake(MonoBehaviour mb)
        {
            awoken.Add(mb);
            Send(mb, "Awake");
            if (!mb.destroyed && mb.isActiveAndEnabled) Enable(mb);
        }

        private static void Enable(MonoBehaviour mb)
        {
            if (!enabledNow.Add(mb)) return;
            Send(mb, "OnEnable");
            if (!started.Contains(mb) && !pendingStart.Contains(mb)) pendingStart.Add(mb);
        }

        private static void Disable(MonoBehaviour mb)
        {
            if (!enabledNow.Remove(mb)) return;
            Send(mb, "OnDisable");
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (MonoBehaviour mb in BehavioursIn(go))
            {
                Disable(mb);
                StopAllCoroutines(mb);
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.destroyed || !mb.gameObject.activeInHierarchy || !awoken.Contains(mb)) return;
            if (mb.enabled) Enable(mb);
            else Disable(mb);
        }

        internal static void DestroyBehaviour(MonoBehaviour mb)
        {
            Disable(mb);
            StopAllCoroutines(mb);
            if (awoken.Remove(mb)) Send(mb, "OnDestroy");
            behaviours.Remove(mb);
            started.Remove(mb);
            pendingStart.Remove(mb);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        private static void ProcessDestroyQueue()
        {
            List<Object> queue = destroyQueue.ToList();
            destroyQueue.Clear();
            foreach (Object obj in queue) DestroyImmediately(obj);
        }

        internal static void DestroyImmediately(Object obj)
        {
            obj.DestroyNow();
            if (obj is GameObject go) gameObjects.Remove(go);
        }

        private static IEnumerable<MonoBehaviour> BehavioursIn(GameObject go)
        {
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList()) yield return mb;
            foreach (Transform child in go.transform.children.ToList())
            {
                if (!child.gameObject.activeSelf) continue;
                foreach (MonoBehaviour mb in BehavioursIn(child.gameObject)) yield return mb;
            }
        }

        /// <summary>Calls a message the script declares; an exception is logged and the frame goes on.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!messageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messageCache[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                // Any message that returns an IEnumerator starts a coroutine here, while Unity
                // allows this for Start but not for Awake or Update.
                if (method.Invoke(mb, null) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        #endregion

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.finished = true;
            coroutines.Remove(coroutine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) StopCoroutine(c);
        }

        /// <summary>
        /// Runs the coroutine until it yields for a later frame. A nested IEnumerator (also a
        /// CustomYieldInstruction) runs inside it; a Coroutine or AsyncOperation is waited for.
        /// </summary>
        private static void Advance(Coroutine c)
        {
            c.lastFrame = Time.frameCount;
            while (!c.finished)
            {
                if (c.wait is Coroutine other && !other.finished) return;
                if (c.wait is AsyncOperation op && !op.isDone) return;
                c.wait = null;

                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }

                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested) c.stack.Push(nested);
                else if (current is Coroutine || current is AsyncOperation) c.wait = current;
                else return;
            }
        }

        private static void Finish(Coroutine c)
        {
            c.finished = true;
            coroutines.Remove(c);
            foreach (Coroutine waiting in coroutines.Where(w => w.wait == c).ToList()) Advance(waiting);
        }

        /// <summary>An operation that completed resumes the coroutines that wait for it.</summary>
        internal static void OperationCompleted(AsyncOperation op)
        {
            foreach (Coroutine waiting in coroutines.Where(w => w.wait == op).ToList())
            {
                if (waiting.lastFrame != Time.frameCount) Advance(waiting);
            }
        }

        #endregion
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal bool finished;
        internal int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { waitUntil = -1f; }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this class has no completed event; coroutines that yield it
    /// are resumed from Complete.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool done;

        public bool isDone => done;
        public float progress { get; internal set; }
        public virtual bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            if (done) return;
            progress = 1f;
            done = true;
            Engine.OperationCompleted(this);
        }
    }
}
