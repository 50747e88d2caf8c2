// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        private readonly Transform m_transform;
        private int m_layer;
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            StandInEngine.s_gameObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer
        {
            get => m_layer;
            set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); m_layer = value; }
        }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            UpdateTreeState();
        }

        // Sends Awake to behaviours that became active for the first time and OnEnable/OnDisable on changes.
        internal void UpdateTreeState()
        {
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (active && !mb.m_awoken) StandInEngine.Awaken(mb);
                else StandInEngine.RefreshEnable(mb);
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.UpdateTreeState();
        }

        internal Component CreateComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) StandInEngine.s_behaviours.Add(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            Component c = CreateComponent(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) StandInEngine.Awaken(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        // Children whose activeSelf is off are skipped unless includeInactive; the object itself is always searched.
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_transform.m_children)
            {
                if (child.m_destroyed || (!includeInactive && !child.gameObject.m_activeSelf)) continue;
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        private void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            list.AddRange(GetComponents<T>());
            foreach (Transform child in m_transform.m_children)
                if (!child.m_destroyed && (includeInactive || child.gameObject.m_activeSelf)) child.gameObject.CollectInChildren(list, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in StandInEngine.s_gameObjects)
                if (!go.m_destroyed && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        internal void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) StandInEngine.SendDestroy(mb);
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            var all = new List<GameObject>();
            Collect(all);
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed) StandInEngine.SendDestroy(mb);
            m_transform.m_parent?.m_children.Remove(m_transform);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components) c.m_destroyed = true;
                go.m_destroyed = true;
            }
        }
        private void Collect(List<GameObject> all)
        {
            all.Add(this);
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.Collect(all);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed) StandInEngine.RefreshEnable(mb);
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_waitUntil;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enableSent;

        public void Invoke(string methodName, float time) => StandInEngine.s_invokes.Add(new StandInEngine.Invocation(this, methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandInEngine.s_invokes.Add(new StandInEngine.Invocation(this, methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => StandInEngine.s_invokes.RemoveAll(i => i.Target == this);
        public void CancelInvoke(string methodName) => StandInEngine.s_invokes.RemoveAll(i => i.Target == this && i.Method == methodName);
        public bool IsInvoking(string methodName) => StandInEngine.s_invokes.Exists(i => i.Target == this && i.Method == methodName);

        // A coroutine runs to its first yield at once, then resumes after Update each frame (WaitForSeconds waits on Time.time).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            StandInEngine.s_coroutines.Add(co);
            StandInEngine.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in StandInEngine.s_coroutines) if (co.m_owner == this) co.m_done = true;
        }
    }
}
