// Stands in for the game's ZNet: the session as server (with or without a local player) or client, its peers, admin lists, clock and world save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public const string c_version = "1.0.0";
    public const uint c_networkVersion = 1u;

    public static ZNet m_instance;
    public static ZNet instance => m_instance;

    // Set before the ZNet object is created (SetServer), read by Awake.
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static string m_serverPassword = "";
    private static string m_ServerName = "";
    public static World m_world;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public SyncedList m_adminList = new SyncedList();
    public SyncedList m_bannedList = new SyncedList();
    public SyncedList m_permittedList = new SyncedList();
    public double m_netTime = 2040.0;
    public Thread m_saveThread;
    public Vector3 m_referencePosition = Vector3.zero;
    public bool m_publicReferencePosition;
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    // A client learns from the server whether it is on the admin list (stand-in: set by the host or test).
    public bool m_localIsAdmin;

    // Stand-in only: what the game's start screen sets before the world scene loads.
    public static void SetServer(bool server, bool dedicated, string serverName, string password, World world)
    {
        m_isServer = server;
        m_isDedicated = dedicated;
        m_ServerName = serverName ?? "";
        m_serverPassword = password ?? "";
        m_world = world;
    }

    private void Awake()
    {
        m_instance = this;
        long uid = UnityEngine.Random.Range(1, int.MaxValue);
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(uid);
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.None;
        if (m_isServer) WorldGenerator.Initialize(m_world);
        // The server keeps its admin, ban and permitted lists in files in the game's save folder.
        if (!m_isServer) return;
        string folder = Application.persistentDataPath;
        m_adminList = new SyncedList(Path.Combine(folder, "adminlist.txt"), "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(Path.Combine(folder, "bannedlist.txt"), "List banned players ID  ONE per line");
        m_permittedList = new SyncedList(Path.Combine(folder, "permittedlist.txt"), "List permitted players ID ONE per line");
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
        if (ZDOMan.s_instance == m_zdoMan) ZDOMan.s_instance = null;
        if (ZRoutedRpc.s_instance == m_routedRpc) ZRoutedRpc.s_instance = null;
        if (m_instance == this) m_instance = null;
    }

    public void Shutdown(bool save = true)
    {
        if (save && IsServer()) SaveWorld(true);
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // The loaded area follows the local player.
        if (Player.m_localPlayer != null) SetReferencePosition(Player.m_localPlayer.transform.position);
        UpdateNetTime(dt);
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
        {
            peer.m_rpc.Update(dt);
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        if (IsServer()) UpdatePlayerList();
        m_zdoMan.Update(dt);
    }

    public void UpdateNetTime(float dt)
    {
        if (!IsServer() || GetNrOfPlayers() > 0) m_netTime += dt;
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        return m_connectionStatus;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }

    public double GetTimeSeconds() { return m_netTime; }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * 1000.0 * 10000.0)); }

    public long GetWorldUID() { return m_world != null ? m_world.m_uid : 0L; }
    public string GetWorldName() { return m_world != null ? m_world.m_name : ""; }

    public SimulationDistance GetSyncedSimulationDistance() { return SimulationDistance.OriginalDistance; }

    // ---- peers ----
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public List<ZNetPeer> GetConnectedPeers()
    {
        return m_peers.FindAll(p => p.IsReady());
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (IsServer()) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server && peer.IsReady()) return peer;
        return null;
    }

    // Stand-in only: a connection came in (server) or was made to a server (client) over this socket.
    public ZNetPeer Connect(ISocket socket)
    {
        ZNetPeer peer = new ZNetPeer(socket, !IsServer());
        OnNewConnection(peer);
        return peer;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (IsServer())
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<string>("Kick", RPC_Kick);
            peer.m_rpc.Register<string>("Ban", RPC_Ban);
            peer.m_rpc.Register<string>("RemoteCommand", RPC_RemoteCommand);
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            peer.m_rpc.Register<bool>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    public void RPC_ServerHandshake(ZRpc rpc)
    {
        rpc.Invoke("ClientHandshake", !string.IsNullOrEmpty(m_serverPassword));
    }

    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword)
    {
        if (needPassword)
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            return;
        }
        SendPeerInfo(rpc);
    }

    // The password typed at the prompt goes to the server with the peer info.
    private void OnPasswordEntered(string pwd)
    {
        ZNetPeer server = m_peers.Find(p => p.m_server);
        if (server != null) SendPeerInfo(server.m_rpc, pwd);
    }

    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(c_version);
        pkg.Write(c_networkVersion);
        pkg.Write(m_referencePosition);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        if (IsServer())
        {
            pkg.Write(GetWorldName());
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(password);
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        uint networkVersion = pkg.ReadUInt();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        if (IsServer())
        {
            string password = pkg.ReadString();
            if (version != c_version || networkVersion != c_networkVersion)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            if (GetNrOfPlayers() >= 10)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorFull);
                return;
            }
            // The password is compared here as plain text, as sent in the peer info; the game
            // sends a salt with the handshake and compares a salted hash of the password instead.
            if (password != m_serverPassword)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
                return;
            }
            if (m_bannedList.GetList().Contains(peer.m_socket.GetHostName()))
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned);
                return;
            }
        }
        else
        {
            m_world = new World();
            m_world.m_name = pkg.ReadString();
            m_netTime = pkg.ReadDouble();
        }
        peer.m_uid = uid;
        peer.m_refPos = refPos;
        peer.m_playerName = name;
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        if (IsServer())
        {
            SendPeerInfo(rpc);
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
        }
    }

    public void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    public void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_socket.Close();
    }

    public void InternalKick(ZNetPeer peer)
    {
        if (peer.m_server) return;
        peer.m_rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned);
        Disconnect(peer);
    }

    // ---- admin commands sent by a client ----
    public bool IsAdmin(string hostName)
    {
        return m_adminList.GetList().Contains(hostName);
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        if (IsServer()) return true;
        return m_localIsAdmin;
    }

    public void RPC_Kick(ZRpc rpc, string user)
    {
        if (!IsAdmin(rpc.GetSocket().GetHostName())) return;
        ZNetPeer peer = FindPeerByName(user);
        if (peer != null) InternalKick(peer);
    }

    public void RPC_Ban(ZRpc rpc, string user)
    {
        if (!IsAdmin(rpc.GetSocket().GetHostName())) return;
        ZNetPeer peer = FindPeerByName(user);
        string host = peer != null ? peer.m_socket.GetHostName() : user;
        m_bannedList.Add(host);
        if (peer != null) InternalKick(peer);
    }

    public void RPC_RemoteCommand(ZRpc rpc, string command)
    {
        if (!IsAdmin(rpc.GetSocket().GetHostName())) return;
        if (Console.instance != null) Console.instance.TryRunCommand(command, false, false);
    }

    private ZNetPeer FindPeerByName(string user)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_playerName == user || peer.m_socket.GetHostName() == user || peer.m_uid.ToString() == user) return peer;
        return null;
    }

    // ---- players ----
    public int GetNrOfPlayers()
    {
        return m_players.Count;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        return m_players;
    }

    public void UpdatePlayerList()
    {
        m_players.Clear();
        if (!IsDedicated() && Player.m_localPlayer != null)
        {
            PlayerInfo me = new PlayerInfo();
            me.m_name = Player.m_localPlayer.GetPlayerName();
            me.m_host = "";
            me.m_characterID = Player.m_localPlayer.GetZDOID();
            me.m_publicPosition = m_publicReferencePosition;
            me.m_position = m_publicReferencePosition ? m_referencePosition : Vector3.zero;
            m_players.Add(me);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            PlayerInfo info = new PlayerInfo();
            info.m_name = peer.m_playerName;
            info.m_host = peer.m_socket.GetHostName();
            info.m_characterID = peer.m_characterID;
            info.m_publicPosition = peer.m_publicRefPos;
            info.m_position = peer.m_publicRefPos ? peer.m_refPos : Vector3.zero;
            m_players.Add(info);
        }
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> zdos = new List<ZDO>();
        ZDO mine = Player.m_localPlayer != null ? m_zdoMan.GetZDO(Player.m_localPlayer.GetZDOID()) : null;
        if (mine != null) zdos.Add(mine);
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = peer.IsReady() ? m_zdoMan.GetZDO(peer.m_characterID) : null;
            if (zdo != null) zdos.Add(zdo);
        }
        return zdos;
    }

    // ---- reference position ----
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public void SetPublicReferencePosition(bool pub) { m_publicReferencePosition = pub; }
    public bool IsReferencePositionPublic() { return m_publicReferencePosition; }

    // ---- saving ----
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (Game.instance != null) Game.instance.SavePlayerProfile(false, false);
        if (IsServer()) SaveWorld(sync);
    }

    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        m_zdoMan.PrepareSave();
        if (sync)
        {
            SaveWorldThread();
            return;
        }
        m_saveThread = new Thread(SaveWorldThread);
        m_saveThread.Start();
    }

    // Writes the ZDOs' save copies to <persistent data>/worlds/<world name>.db, then tells ZDOMan the save has ended.
    public void SaveWorldThread()
    {
        bool ok = false;
        try
        {
            string dir = Path.Combine(Application.persistentDataPath, "worlds");
            Directory.CreateDirectory(dir);
            ZPackage pkg = new ZPackage();
            // The file here holds only the net time and the ZDO save copies; the game also writes
            // a world version ahead of the net time and saves the zone and random event systems
            // after the ZDOs.
            pkg.Write(m_netTime);
            m_zdoMan.Write(pkg);
            string name = GetWorldName();
            File.WriteAllBytes(Path.Combine(dir, (name.Length > 0 ? name : "world") + ".db"), pkg.GetArray());
            ok = true;
        }
        finally { m_zdoMan.m_endSave = ok; }
    }
}
