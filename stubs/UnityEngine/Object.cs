// Stand-in for the Unity engine: Object (instance ids, destroyed-is-null, Instantiate, Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        [NonSerialized] internal int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";
        public HideFlags hideFlags;

        public Object()
        {
            m_instanceId = ++s_nextId;
            if (!(this is Component) && !(this is GameObject)) StandInEngine.s_others.Add(this);
        }

        public int GetInstanceID() => m_instanceId;
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);
        public override int GetHashCode() => m_instanceId;

        // Destroy acts at once (Unity defers it to the end of the frame); with t > 0 it acts in the first frame at or after Time.time + t.
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) Destroy(obj);
            else if (!IsNull(obj)) StandInEngine.s_delayedDestroys.Add((obj, Time.time + t));
        }
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case Transform: Debug.LogError("Destroying the transform component of GameObject is not allowed."); break;
                case GameObject go: go.DestroyTree(); break;
                case Component c: c.gameObject.DestroyComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in StandInEngine.s_gameObjects.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (go is T tg) result.Add(tg);
                foreach (Component c in go.m_components)
                    if (c is T tc && !c.m_destroyed && (!(c is Behaviour b) || b.enabled)) result.Add(tc);
            }
            return result.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, null, null, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => Clone(original, null, null, parent, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, position, rotation, null, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, position, rotation, parent, true);

        private static T Clone<T>(T original, Vector3? pos, Quaternion? rot, Transform parent, bool worldSpace) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original is Material m ? new Material(m) : (Object)Activator.CreateInstance(original.GetType(), true);
                if (!(original is Material)) CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            Transform srcT = srcGo.transform;
            GameObject root = CopyTree(srcGo, parent, map, pairs);
            root.name = srcGo.name + "(Clone)";
            Transform rt = root.transform;
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldSpace) { rt.position = srcT.position; rt.rotation = srcT.rotation; }
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            root.UpdateTreeState();
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject s, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var d = new GameObject(s.name) { tag = s.tag, layer = s.layer, hideFlags = s.hideFlags };
            d.m_activeSelf = s.m_activeSelf;
            Transform st = s.transform, dt = d.transform;
            map[s] = d;
            map[st] = dt;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            if (parent != null) { dt.m_parent = parent; parent.m_children.Add(dt); }
            foreach (Component c in s.m_components.ToArray())
            {
                if (c is Transform || c.m_destroyed) continue;
                Component nc = d.CreateComponent(c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (Transform child in st.m_children.ToArray())
                if (!child.m_destroyed) CopyTree(child.gameObject, dt, map, pairs);
            return d;
        }

        private static readonly object Skip = new object();

        // Like Unity's serializer: public and [SerializeField] fields (and the engine's own state) are copied;
        // lists, arrays and plain classes by value, engine objects by reference re-pointed into the copy.
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && t.Namespace != "UnityEngine") continue;
                    object v = CopyValue(f.GetValue(src), map);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (v is Delegate) return Skip;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (v is Array arr)
            {
                Array na = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) { object e = CopyValue(arr.GetValue(i), map); na.SetValue(e == Skip ? null : e, i); }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) { object c = CopyValue(e, map); nl.Add(c == Skip ? null : c); }
                return nl;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return Skip;
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
    }
}
