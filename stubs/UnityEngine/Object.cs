// Stand-in for the Unity engine: Object (instance ids, destroyed-is-null, Instantiate, Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        [NonSerialized] internal readonly int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";
        public HideFlags hideFlags;

        public Object()
        {
            // Ids here rise from 1; Unity gives objects created at run time negative ids.
            m_instanceId = ++s_nextId;
            if (!(this is Component) && !(this is GameObject)) StandInEngine.s_others.Add(this);
        }

        public int GetInstanceID() => m_instanceId;
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // A destroyed object compares equal to null and converts to false, as in Unity.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);
        public override int GetHashCode() => m_instanceId;

        // Destroy acts at once here (Unity defers it to the end of the frame).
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

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, position, rotation);

        // Copies the GameObject (of a component: its GameObject) with children and components; the copy gets Awake if active.
        private static T Clone<T>(T original, Vector3? pos, Quaternion? rot) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also clone objects such as ScriptableObjects; here anything but a
            // GameObject or component throws.
            if (src == null) throw new ArgumentException("The Object you want to instantiate is null or not a GameObject or Component.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CopyTree(src, null, map, pairs);
            root.name = src.name + "(Clone)";
            root.transform.position = pos ?? src.transform.position;
            root.transform.rotation = rot ?? src.transform.rotation;
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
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

        // Like Unity's serializer: public and [SerializeField] fields (and the engine's own state) are copied, other
        // fields keep their initial values; lists, arrays and plain classes by value, engine objects by reference,
        // re-pointed to the copy when they lead inside the copied hierarchy.
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) && t.Namespace != "UnityEngine") continue;
                    object v = CopyValue(f.GetValue(src), map);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            // Null stays null here; Unity's serializer gives a null list, array or serializable
            // class field an empty value instead.
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (v is Delegate) return Skip;
            // Shared plain objects stay shared in the copy; Unity's serializer copies each field's
            // instance separately.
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
            // Any plain class is copied here; Unity copies only classes marked [Serializable].
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
    }
}
