// Stand-in for the Unity engine: shaders, materials, GL and GUI records, camera, screen, sun light, async operations and nav-mesh paths.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] s_builtIn = { "Hidden/Internal-Colored", "Standard", "Unlit/Color", "Sprites/Default", "UI/Default" };
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        private Shader() { }

        // The built-in shaders only; any other name gives null.
        public static Shader Find(string name)
        {
            if (s_loaded.TryGetValue(name, out Shader s) && s) return s;
            if (Array.IndexOf(s_builtIn, name) < 0) return null;
            return s_loaded[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Shader shader { get; }
        public void SetInt(string name, int value) => m_ints[name] = value;
        public bool SetPass(int pass) => shader != null && pass == 0;
    }

    public static class GL
    {
        public const int LINES = 1;
        // Stand-in only: the line segments drawn (GL.LINES vertex pairs) in the current frame.
        public static readonly List<(Vector3 a, Vector3 b, UnityEngine.Color color)> Lines = new List<(Vector3 a, Vector3 b, UnityEngine.Color color)>();
        private static int s_mode = -1, s_depth;
        private static UnityEngine.Color s_color = UnityEngine.Color.white;
        private static Vector3? s_pending;

        public static void PushMatrix() => s_depth++;
        public static void PopMatrix() => s_depth = Math.Max(0, s_depth - 1);
        public static void Begin(int mode) { s_mode = mode; s_pending = null; }
        public static void End() { s_mode = -1; s_pending = null; }
        public static void Color(UnityEngine.Color c) => s_color = c;
        public static void Vertex3(float x, float y, float z)
        {
            if (s_mode != LINES) return;
            var v = new Vector3(x, y, z);
            if (s_pending == null) { s_pending = v; return; }
            Lines.Add((s_pending.Value, v, s_color));
            s_pending = null;
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        // Stand-in only: the labels drawn in the current frame.
        public static readonly List<(Rect rect, string text)> Labels = new List<(Rect rect, string text)>();
        public static void Label(Rect position, string text) => Labels.Add((position, text));
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour
    {
        private const float FieldOfView = 60f;

        // The first live, enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (GameObject go in StandInEngine.s_gameObjects)
                {
                    if (go.m_destroyed || !go.activeInHierarchy || go.tag != "MainCamera") continue;
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        // Pinhole projection with a 60° vertical field of view: x, y in pixels from the bottom left, z the depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float f = Screen.height * 0.5f / Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3(Screen.width * 0.5f + v.x / z * f, Screen.height * 0.5f + v.y / z * f, v.z);
        }
    }

    // The sun: RenderSettings.sun, which the host may set; it shines along its transform's forward.
    public class Light : Behaviour { }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }

    public class AsyncOperation
    {
        // Stand-in only: the setter, for whoever runs the operation.
        public bool isDone { get; set; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public sealed class NavMeshPath
    {
        private Vector3[] m_corners = Array.Empty<Vector3>();
        // Stand-in only: the setters of status and corners, for the pathfinder stand-in.
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get => (Vector3[])m_corners.Clone(); set => m_corners = value ?? Array.Empty<Vector3>(); }
    }
}
