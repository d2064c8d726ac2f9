// Stand-in for the Unity engine's player loop, with Time, Input, Debug and coroutines. Engine is the
// stand-in's own driver (a host calls RunFrame); the rest keeps the engine's names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Z = 122 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class Resources
    {
        /// <summary>Every live object of a type, active or not, prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.AllObjects)
                if (go is T t) result.Add(t);
            foreach (Component c in Engine.AllComponents)
                if (c is T t) result.Add(t);
            return result.ToArray();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal bool m_done;
        internal bool m_waitFixed;
        internal float m_resumeTime;
        internal int m_resumeFrame;
    }

    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Component> s_components = new List<Component>();
        private static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedTime;

        internal static List<GameObject> AllObjects => s_objects;
        internal static List<Component> AllComponents => s_components;

        /// <summary>Holds the key down for the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.s_down.Add(key);

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Register(Component c) => s_components.Add(c);

        private static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo method))
                return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, name)] = method;
        }

        private static void Send(Component c, string name)
        {
            MethodInfo method = Message(c.GetType(), name);
            if (method == null)
                return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Awake(Component c)
        {
            if (c.m_destroyed || !s_awoken.Add(c))
                return;
            Send(c, "Awake");
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy)
                return;
            foreach (Component c in go.m_components.ToArray())
                Awake(c);
            foreach (Transform child in go.transform.m_children.ToArray())
                AwakeHierarchy(child.gameObject);
        }

        private static bool Runs(Component c) =>
            !c.m_destroyed && s_awoken.Contains(c) && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy;

        /// <summary>
        /// One frame: fixed steps (FixedUpdate, physics, WaitForFixedUpdate), Start and Update,
        /// coroutines, then the destroys queued during the frame.
        /// </summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            s_fixedTime += deltaTime;
            while (s_fixedTime >= Time.fixedDeltaTime - 1e-5f)
            {
                s_fixedTime -= Time.fixedDeltaTime;
                FixedStep();
            }
            foreach (Component c in s_components.ToArray())
            {
                if (c is MonoBehaviour && Runs(c))
                {
                    if (s_started.Add(c))
                        Send(c, "Start");
                    Send(c, "Update");
                }
            }
            ResumeCoroutines(false);
            Input.s_down.Clear();
            FlushDestroyQueue();
        }

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++)
                RunFrame(deltaTime);
        }

        private static void FixedStep()
        {
            foreach (Component c in s_components.ToArray())
            {
                // A component is first marked as started in the Start pass, which runs after the
                // fixed steps. So a new behaviour misses FixedUpdate in its first frame, while
                // Unity calls Start before a script's first FixedUpdate.
                if (c is MonoBehaviour && Runs(c) && s_started.Contains(c))
                    Send(c, "FixedUpdate");
            }
            foreach (Component c in s_components.ToArray())
            {
                if (c is Rigidbody body && !c.m_destroyed && c.gameObject.activeInHierarchy)
                    body.Step(Time.fixedDeltaTime);
            }
            ResumeCoroutines(true);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            Step(co);
            if (!co.m_done)
                s_coroutines.Add(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            try
            {
                if (!co.m_routine.MoveNext())
                {
                    co.m_done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                co.m_done = true;
                Debug.LogException(e);
                return;
            }
            object current = co.m_routine.Current;
            co.m_waitFixed = current is WaitForFixedUpdate;
            co.m_resumeTime = current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
            co.m_resumeFrame = Time.frameCount + 1;
        }

        private static void ResumeCoroutines(bool fixedStep)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy)
                {
                    s_coroutines.Remove(co);
                    continue;
                }
                bool due = fixedStep
                    ? co.m_waitFixed
                    : !co.m_waitFixed && Time.frameCount >= co.m_resumeFrame && Time.time >= co.m_resumeTime - 1e-5f;
                if (!due)
                    continue;
                Step(co);
                if (co.m_done)
                    s_coroutines.Remove(co);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null)
                s_destroyQueue.Add(obj);
        }

        private static void FlushDestroyQueue()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object[] queue = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object obj in queue)
                    DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray())
                    DestroyComponent(c);
                go.transform.parent?.m_children.Remove(go.transform);
                s_objects.Remove(go);
                go.m_destroyed = true;
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (s_awoken.Remove(c))
                Send(c, "OnDestroy");
            s_started.Remove(c);
            s_components.Remove(c);
            c.gameObject.m_components.Remove(c);
            c.m_destroyed = true;
        }
    }
}
