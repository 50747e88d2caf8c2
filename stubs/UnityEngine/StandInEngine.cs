// Stand-in for the Unity engine: the player loop (stand-in-only entry StandInEngine), Time and Debug.
using System;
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
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static event Action WorldReset;

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        // One frame: Start once on new behaviours, then FixedUpdate, Update, LateUpdate, OnRenderObject and OnGUI on
        // live, active, enabled behaviours in creation order.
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
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate", "OnRenderObject", "OnGUI" })
                foreach (MonoBehaviour b in all)
                    if (b.m_started && b.isActiveAndEnabled) Send(b, message);
        }

        // Destroys every object (OnDestroy sent), newest first so the world goes while the plug-ins loaded before it
        // still stand (in the game they outlive a world), resets the physics ignore pairs, the GL and GUI records and
        // RenderSettings.sun, then raises WorldReset so the game stand-ins clear their statics.
        public static void ResetWorld()
        {
            GameObject[] roots = s_gameObjects.ToArray();
            Array.Reverse(roots);
            foreach (GameObject go in roots)
                if (!go.m_destroyed && go.transform.m_parent == null) go.DestroyTree();
            foreach (Object o in s_others) o.m_destroyed = true;
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_others.Clear();
            Physics.s_colliders.Clear();
            Physics.s_ignored.Clear();
            // Time and frame count keep running across worlds, like a game that loads another world: time stamps
            // kept by the plug-in from the last world are then old, never in the future.
            Time.deltaTime = Time.fixedDeltaTime = 0f;
            GL.Lines.Clear();
            GUI.Labels.Clear();
            GUI.color = Color.white;
            RenderSettings.sun = null;
            WorldReset?.Invoke();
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

        // OnDestroy only reaches behaviours that had their Awake, as in Unity.
        internal static void SendDestroy(MonoBehaviour mb)
        {
            if (mb.m_enableSent) { mb.m_enableSent = false; Send(mb, "OnDisable"); }
            if (mb.m_awoken) Send(mb, "OnDestroy");
        }

        // Calls a message by name like Unity: any visibility, declared on the type or a base type; an exception is
        // logged and the loop goes on.
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }
}
