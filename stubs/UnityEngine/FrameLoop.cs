// Part of the UnityEngine stand-in (Unity engine, not available here): the player loop Unity runs each frame.
// The host calls RunFrame once a frame: Start, FixedUpdate steps, Update, Invoke timers and coroutines,
// LateUpdate, deferred Destroy, end-of-frame coroutines. Magic methods are found by reflection, cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        internal sealed class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float time;
        }

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Component> scripts = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        static float fixedAccumulator;
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly string[] loopMethods = { "Start", "FixedUpdate", "Update", "LateUpdate" };

        // Length of one frame in seconds (unscaled); Time advances by it on every RunFrame.
        public static float frameStep = 1f / 60f;

        public static void RunFrame()
        {
            Time.BeginFrame(frameStep);
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            // No cap on catch-up steps here; Unity limits a frame's time to Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                CallLoop("FixedUpdate");
                Time.EndFixedStep();
            }
            CallLoop("Update");
            RunInvokes();
            ResumeCoroutines(Coroutine.Phase.Update);
            CallLoop("LateUpdate");
            ProcessDestroys();
            ResumeCoroutines(Coroutine.Phase.EndOfFrame);
            ProcessDestroys();
        }

        // Runs frames until the condition holds (checked before each frame); false if maxFrames ran out first.
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                RunFrame();
            }
            return condition();
        }

        // Destroys every object and clears timers and time, for a fresh start (tests).
        public static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (go.transform.parent == null) go.DestroyNow();
            gameObjects.Clear();
            scripts.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroys.Clear();
            fixedAccumulator = 0f;
            Time.Reset();
        }

        // Scene change: destroys every root object not marked DontDestroyOnLoad.
        public static void UnloadScene()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (go && go.transform.parent == null && !go.dontDestroyOnLoad) go.DestroyNow();
            Time.LevelLoaded();
        }

        // Calls a method by name on every live script (e.g. OnApplicationPause(true), OnApplicationQuit()).
        public static void SendToAll(string methodName, params object[] args)
        {
            foreach (GameObject go in gameObjects.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c && c.awoken) Call(c, methodName, args);
        }

        internal static void Register(Component c)
        {
            foreach (string m in loopMethods)
                if (FindMethod(c.GetType(), m, 0) != null)
                {
                    scripts.Add(c);
                    return;
                }
        }

        internal static void Unregister(Component c)
        {
            scripts.Remove(c);
            invokes.RemoveAll(i => i.target == (object)c);
            coroutines.RemoveAll(co => co.owner == (object)c);
        }

        // The method named on the type or its bases, private ones too; argCount -1 takes none or one argument.
        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methods.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name == name && !m.IsGenericMethodDefinition && (n == argCount || (argCount == -1 && n <= 1)))
                    {
                        found = m;
                        break;
                    }
                }
            methods[key] = found;
            return found;
        }

        // Calls a magic method if the component has it; exceptions are logged and the loop goes on, as in Unity.
        internal static void Call(Component c, string name, params object[] args)
        {
            MethodInfo m = FindMethod(c.GetType(), name, args.Length);
            if (m == null) return;
            try
            {
                // Any magic method returning IEnumerator runs as a coroutine here; Unity allows
                // this for Start and some event messages, but not for Awake or Update.
                if (m.Invoke(c, args.Length == 0 ? null : args) is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e);
            }
        }

        static bool Runnable(Component c)
        {
            return c.awoken && !c.destroyed && c.gameObject.activeInHierarchy && !(c is Behaviour b && !b.enabled);
        }

        static void RunStarts()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (Component c in scripts.ToArray())
                    if (!c.started && Runnable(c))
                    {
                        c.started = any = true;
                        Call(c, "Start");
                    }
            }
        }

        static void CallLoop(string name)
        {
            foreach (Component c in scripts.ToArray())
                if (c.started && Runnable(c)) Call(c, name);
        }

        static void ResumeCoroutines(Coroutine.Phase phase)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.Ready(phase)) c.Step();
        }

        static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.time > Time.time || !invokes.Contains(i)) continue;
                invokes.Remove(i);
                if (!i.target) continue;
                MethodInfo m = FindMethod(i.target.GetType(), i.method, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.method + " couldn't be called.");
                else Call(i.target, i.method);
            }
        }

        static void ProcessDestroys()
        {
            foreach (KeyValuePair<Object, float> p in pendingDestroys.ToArray())
            {
                if (p.Value > Time.time) continue;
                pendingDestroys.Remove(p);
                if (p.Key) p.Key.DestroyNow();
            }
        }
    }
}
