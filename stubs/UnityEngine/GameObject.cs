// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        private readonly Transform m_transform;
        private int m_layer;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            StandInEngine.s_gameObjects.Add(this);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any string is accepted here; Unity throws for a tag that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer
        {
            get => m_layer;
            set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); m_layer = value; }
        }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            UpdateTreeState();
        }

        // Sends Awake to behaviours that are active for the first time, and OnEnable/OnDisable on changes.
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
        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not honoured here, unlike Unity.
        /// </summary>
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
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        // The object itself is always searched; children whose activeSelf is off only with includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive = false)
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
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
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
        /// <summary>
        /// Activity is ignored here; Unity's overload without includeInactive skips components on
        /// inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) StandInEngine.SendDestroy(mb);
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        // OnDisable/OnDestroy go to every behaviour of the tree first, then the whole tree is marked destroyed.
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
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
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

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enableSent;
    }
}
