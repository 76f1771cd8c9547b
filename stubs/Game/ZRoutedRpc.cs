// Stands in for the game's ZRoutedRpc: calls routed by peer id (or to an object's ZDO), handled by the handlers registered in this process when they are for it, sent over the peers' connections otherwise.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    // One routed call as it travels: ids, target and the serialized parameters.
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;

    public static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    public long m_id;
    public bool m_server;
    public int m_rpcMsgID = 1;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public Dictionary<int, Type[]> m_types = new Dictionary<int, Type[]>();

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
        m_server = server;
    }

    public void SetUID(long uid)
    {
        m_id = uid;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void Register(string name, Action<long> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(B) }); }

    private void Add(string name, Delegate f, Type[] types)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) Debug.LogWarning("ZRoutedRpc: " + name + " is already registered");
        m_functions[hash] = f;
        m_types[hash] = types;
    }

    // The game's form without a target sends to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    // Handled here when it is for this peer or everybody; sent on over the connections when it is for others.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = MakeData(m_id, targetPeerID, targetZDO, methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    // The server sends a call to its target peer (or to every peer but the sender); a client sends it to the server.
    private void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_uid == data.m_senderPeerID) continue;
            if (m_server && data.m_targetPeerID != Everybody && peer.m_uid != data.m_targetPeerID) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    // Stand-in only: a call as the peer with the given id sends it. When that peer is connected, the call arrives
    // over its connection (RPC_RoutedRPC, where the game checks it); otherwise it is handled at once.
    public void InvokeRoutedRPCAs(long senderPeerID, long targetPeerID, string methodName, params object[] parameters)
    {
        RoutedRPCData data = MakeData(senderPeerID, targetPeerID, ZDOID.None, methodName, parameters);
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid != senderPeerID || peer.m_rpc == null) continue;
            ZPackage pkg = new ZPackage();
            data.Serialize(pkg);
            pkg.SetPos(0);
            RPC_RoutedRPC(peer.m_rpc, pkg);
            return;
        }
        HandleRoutedRPC(data);
    }

    private RoutedRPCData MakeData(long sender, long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_id + m_rpcMsgID++;
        data.m_senderPeerID = sender;
        data.m_targetPeerID = target;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        ZRpc.Serialize(parameters, data.m_parameters);
        return data;
    }

    private long GetServerPeerID()
    {
        if (m_server) return m_id;
        return m_peers.Count > 0 ? m_peers[0].m_uid : 0L;
    }

    // A routed call that arrived over a peer's connection.
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            Delegate f;
            Type[] types;
            if (!m_functions.TryGetValue(data.m_methodHash, out f) || !m_types.TryGetValue(data.m_methodHash, out types)) return;
            object[] args = new object[types.Length + 1];
            args[0] = data.m_senderPeerID;
            data.m_parameters.SetPos(0);
            ZRpc.Deserialize(types, data.m_parameters, args, 1);
            ZRpc.Call(f, args);
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
        ZNetView nview = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (nview != null) nview.HandleRoutedRPC(data);
    }
}
