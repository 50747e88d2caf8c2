// Stand-in for the game's ZNetView: binds a GameObject to its ZDO and routes its RPCs (one local peer).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;

    public bool m_persistent;

    private ZDO m_zdo;
    private Dictionary<int, Action<long, object[]>> m_functions;
    private int m_initFor;
    internal bool m_unloading;

    static ZNetView() { StandInEngine.WorldReset += () => m_initZDO = null; }

    private void Awake() => Init();

    // The view is bound once per live instance, whichever of its own or its siblings' Awake reaches it first.
    private void Init()
    {
        if (m_initFor == GetInstanceID() || !gameObject.activeInHierarchy) return;
        m_initFor = GetInstanceID();
        m_functions = new Dictionary<int, Action<long, object[]>>();
        m_unloading = false;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) new ZDOMan();
            string name = gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Trim().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo, this);
        // An instance destroyed other than by unloading takes its ZDO with it.
        if (!m_unloading && m_zdo.IsValid()) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2)));

    private void Add(string name, Action<long, object[]> handler)
    {
        Init();
        if (m_functions != null) m_functions[name.GetStableHashCode()] = handler;
    }

    private static T Arg<T>(object[] args, int index)
    {
        object o = args[index];
        if (o is T t) return t;
        return (T)Convert.ChangeType(o, typeof(T));
    }

    // One peer: the call reaches this peer's handler at once, sent by this peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var handler))
            handler(ZDOMan.instance.GetSessionID(), parameters ?? Array.Empty<object>());
    }
}
