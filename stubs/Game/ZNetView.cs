// Stands in for the game's ZNetView: the component that ties a GameObject to its ZDO and carries its routed RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake binds the object to a ZDO and registers the pair with ZNetScene. The ZDO is either the one
/// ZNetScene.CreateObject passed through the static init fields or a new one keyed by the prefab
/// name's hash. RPCs registered here by name hash are sent through ZRoutedRpc with this ZDO's id.
/// HandleRoutedRPC then calls them with the sender's peer id as the first argument.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene.CreateObject so the object takes an existing ZDO instead of a new one.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    // While set, Awake creates no ZDO (prefabs being built).
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_syncInitialScale;
    public ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public Dictionary<int, Type[]> m_types = new Dictionary<int, Type[]>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) SetLocalScale(transform.localScale);
        }
        m_zdo.Created = true;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    // The prefab's name: the object's name without the "(Clone)" that Instantiate adds.
    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set(ZDOVars.s_scale, scale);
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    // ---- RPCs on this object (routed through ZRoutedRpc to the owner or to everybody) ----
    public void Register(string name, Action<long> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }

    private void Add(string name, Delegate f, Type[] types)
    {
        int hash = name.GetStableHashCode();
        m_functions[hash] = f;
        m_types[hash] = types;
    }

    public void Unregister(string name)
    {
        int hash = name.GetStableHashCode();
        m_functions.Remove(hash);
        m_types.Remove(hash);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        Delegate f;
        Type[] types;
        if (!m_functions.TryGetValue(data.m_methodHash, out f) || !m_types.TryGetValue(data.m_methodHash, out types)) return;
        object[] args = new object[types.Length + 1];
        args[0] = data.m_senderPeerID;
        data.m_parameters.SetPos(0);
        ZRpc.Deserialize(types, data.m_parameters, args, 1);
        ZRpc.Call(f, args);
    }
}
