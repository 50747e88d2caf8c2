// Stand-in for the Unity engine: the player loop (stand-in-only entry StandInEngine), Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: the host drives frames with RunFrame and clears the world with ResetWorld.
    public static class StandInEngine
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> s_others = new List<Object>();
        internal static readonly List<(Object obj, float when)> s_delayedDestroys = new List<(Object, float)>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal sealed class Invocation
        {
            public readonly MonoBehaviour Target;
            public readonly string Method;
            public float Next;
            public readonly float Rate;
            public Invocation(MonoBehaviour target, string method, float next, float rate) { Target = target; Method = method; Next = next; Rate = rate; }
        }

        public static event Action WorldReset;

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            GL.Lines.Clear();
            GUI.Labels.Clear();
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            Physics.s_colliders.RemoveAll(c => c.m_destroyed);

            MonoBehaviour[] all = s_behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (b.m_started || !b.m_awoken || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Send(b, "Start");
            }
            Broadcast(all, "FixedUpdate");
            Broadcast(all, "Update");
            RunInvokes();
            RunCoroutines();
            RunDelayedDestroys();
            Broadcast(all, "LateUpdate");
            Broadcast(all, "OnRenderObject");
            Broadcast(all, "OnGUI");
        }

        // Destroys every object (OnDestroy sent), resets Time, physics ignore pairs, GL/GUI records, RenderSettings.sun
        // and the Random seed (0), then raises WorldReset for the game stand-ins' statics.
        public static void ResetWorld()
        {
            foreach (GameObject go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null) go.DestroyTree();
            foreach (Object o in s_others.ToArray()) o.m_destroyed = true;
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_others.Clear();
            s_delayedDestroys.Clear();
            s_invokes.Clear();
            s_coroutines.Clear();
            Physics.s_colliders.Clear();
            Physics.s_ignored.Clear();
            Time.time = Time.deltaTime = Time.fixedDeltaTime = 0f;
            Time.frameCount = 0;
            GL.Lines.Clear();
            GUI.Labels.Clear();
            GUI.color = Color.white;
            RenderSettings.sun = null;
            Random.InitState(0);
            WorldReset?.Invoke();
        }

        private static void Broadcast(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all)
                if (b.m_started && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            mb.m_awoken = true;
            Send(mb, "Awake");
            if (!mb.m_destroyed) RefreshEnable(mb);
        }

        internal static void RefreshEnable(MonoBehaviour mb)
        {
            bool on = mb.m_awoken && !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;
            if (on == mb.m_enableSent) return;
            mb.m_enableSent = on;
            Send(mb, on ? "OnEnable" : "OnDisable");
        }

        internal static void SendDestroy(MonoBehaviour mb)
        {
            if (mb.m_enableSent) { mb.m_enableSent = false; Send(mb, "OnDisable"); }
            if (mb.m_awoken) Send(mb, "OnDestroy");
            s_invokes.RemoveAll(i => i.Target == mb);
        }

        // Calls a message method by name like Unity: any visibility, declared on the type or a base type.
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, null);
                if (r is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static void RunInvokes()
        {
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (inv.Next > Time.time || !s_invokes.Contains(inv)) continue;
                if (inv.Target.m_destroyed) { s_invokes.Remove(inv); continue; }
                if (!inv.Target.isActiveAndEnabled && inv.Rate >= 0f) continue;
                if (inv.Rate < 0f) s_invokes.Remove(inv);
                else inv.Next += Math.Max(inv.Rate, 1e-4f);
                MethodInfo m = inv.Target.GetType().GetMethod(inv.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) { Debug.LogError($"Trying to Invoke method: {inv.Target.GetType().Name}.{inv.Method} couldn't be called."); continue; }
                try { m.Invoke(inv.Target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
                if (!co.m_done && Time.time >= co.m_waitUntil) Step(co);
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; return; }
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
                if (!more) { co.m_stack.Pop(); if (co.m_stack.Count == 0) co.m_done = true; continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.m_stack.Push(nested); continue;
                    case WaitForSeconds w: co.m_waitUntil = Time.time + w.m_seconds; return;
                    default: co.m_waitUntil = 0f; return;
                }
            }
        }

        private static void RunDelayedDestroys()
        {
            foreach (var d in s_delayedDestroys.ToArray())
            {
                if (d.when > Time.time) continue;
                s_delayedDestroys.Remove(d);
                Object.DestroyImmediate(d.obj);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static string version => "0.0.0";
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandInPersistentData");
    }
}
