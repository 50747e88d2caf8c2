// Stand-in for the Unity engine: shaders, materials, GL and GUI records, cameras, screen, lights and animators.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] s_builtIn = { "Hidden/Internal-Colored", "Standard", "Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default" };
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        private Shader() { }

        public static Shader Find(string name)
        {
            if (s_loaded.TryGetValue(name, out Shader s) && s) return s;
            if (Array.IndexOf(s_builtIn, name) < 0) return null;
            return s_loaded[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> m_values = new Dictionary<string, float>();
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
        }
        public void SetInt(string name, int value) => m_values[name] = value;
        public int GetInt(string name) => m_values.TryGetValue(name, out float v) ? (int)v : 0;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => m_values.TryGetValue(name, out float v) ? v : 0f;
        public bool SetPass(int pass) => shader != null && pass == 0;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public static class GL
    {
        public const int LINES = 1;
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        // Stand-in only: the line segments drawn (GL.LINES) in the current frame.
        public static readonly List<(Vector3 a, Vector3 b, UnityEngine.Color color)> Lines = new List<(Vector3 a, Vector3 b, UnityEngine.Color color)>();
        private static int s_mode = -1, s_depth;
        private static UnityEngine.Color s_color = UnityEngine.Color.white;
        private static Vector3? s_pending;

        public static void PushMatrix() => s_depth++;
        public static void PopMatrix() => s_depth = Math.Max(0, s_depth - 1);
        public static void Begin(int mode) { s_mode = mode; s_pending = null; }
        public static void End() { s_mode = -1; s_pending = null; }
        public static void Color(UnityEngine.Color c) => s_color = c;
        public static void Vertex3(float x, float y, float z) => Vertex(new Vector3(x, y, z));
        public static void Vertex(Vector3 v)
        {
            if (s_mode != LINES) return;
            if (s_pending == null) { s_pending = v; return; }
            Lines.Add((s_pending.Value, v, s_color));
            s_pending = null;
        }
    }

    public static class GUI
    {
        public static Color color = UnityEngine.Color.white;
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
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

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

        // Pinhole projection: x, y in pixels from the bottom left, z the depth along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3(Screen.width * 0.5f + v.x / z * f, Screen.height * 0.5f + v.y / z * f, v.z);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }

    // Parameters kept by name hash; no animation runs.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly HashSet<int> m_triggers = new HashSet<int>();
        public float speed = 1f;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public void SetFloat(string name, float value) => m_floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => m_ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;
        public void SetTrigger(string name) => m_triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => m_triggers.Add(id);
        public void ResetTrigger(string name) => m_triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_triggers.Remove(id);
        // Stand-in only: whether a trigger is set and not yet reset.
        public bool IsTriggerSet(string name) => m_triggers.Contains(StringToHash(name));
    }

    public class AsyncOperation : YieldInstruction
    {
        // Stand-in only: the setter, used by whoever runs the operation.
        public bool isDone { get; set; }
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public sealed class NavMeshPath
    {
        private Vector3[] m_corners = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;
        // Stand-in only: the setter of corners (and of status), used by the pathfinder stand-in.
        public Vector3[] corners { get => (Vector3[])m_corners.Clone(); set => m_corners = value ?? Array.Empty<Vector3>(); }
        public void ClearCorners() { m_corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }
}
