// Stands in for the game's ZDOMan: every ZDO of the world by id and by zone sector, created, found, destroyed and sent to peers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    // What one connected peer has been sent.
    public class ZDOPeer
    {
        // The revisions of a ZDO this peer was last sent.
        public class PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }

    // What one world save writes: copies of the saved ZDOs, zone by zone (the portals as one chunk of their own).
    public class SaveData
    {
        public List<Tuple<Vector2s, List<ZDO>>> m_objectsByChunk;
    }

    // Where a save stands: a copy taken and not yet written stays Writing until the write has ended.
    public enum SaveState
    {
        Idle,
        Writing
    }

    // The sector grid: s_sectorWidth zones a side, centred on zone (0, 0).
    public const int s_sectorWidth = 128;

    public static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;
    public static long s_sessionID;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[s_sectorWidth * s_sectorWidth];
    public List<ZDO> m_portals = new List<ZDO>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public Action<ZDO> m_onZDODestroyed;
    private uint m_nextUid = 1u;

    // The save being written; the chunks marked changed ([0]) and those the running save took ([1]), and so for the portals
    // (the stand-in saves every chunk each time and marks none).
    public SaveData m_saveData;
    public HashSet<Vector2s>[] m_dirtyChunks = { new HashSet<Vector2s>(), new HashSet<Vector2s>() };
    public bool[] m_dirtyPortalObjects = new bool[2];
    public SaveState m_currentSaveState;
    // Set by the save thread when the write has ended (true when it went well); the next Update ends the save.
    public bool? m_endSave;

    public ZDOMan(long sessionID)
    {
        s_instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public int NrOfObjects()
    {
        return m_objectsByID.Count;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        AddToSector(zdo);
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    // Keeps the list of portals ("portal" in the prefab's name hash table of ZNetScene) for GetPortalList.
    public void AddIfPortal(ZDO zdo, int prefabHash)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        if (prefab != null && prefab.GetComponent<TeleportWorld>() != null && !m_portals.Contains(zdo)) m_portals.Add(zdo);
    }

    public List<ZDO> GetPortalList()
    {
        return m_portals;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo);
        m_portals.Remove(zdo);
        if (m_onZDODestroyed != null) m_onZDODestroyed(zdo);
        ZDOExtraData.Release(zdo.m_uid);
        zdo.m_valid = false;
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
    }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (; index < m_objectsBySector.Length; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list == null) continue;
            foreach (ZDO zdo in list)
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        return true;
    }

    // ---- sectors ----
    public static int SectorToIndex(Vector2s sector)
    {
        int x = sector.x + s_sectorWidth / 2;
        int y = sector.y + s_sectorWidth / 2;
        if (x < 0 || y < 0 || x >= s_sectorWidth || y >= s_sectorWidth) return -1;
        return y * s_sectorWidth + x;
    }

    private void AddToSector(ZDO zdo)
    {
        int i = SectorToIndex(ZoneSystem.GetZone(zdo.GetPosition()));
        if (i < 0) return;
        if (m_objectsBySector[i] == null) m_objectsBySector[i] = new List<ZDO>();
        m_objectsBySector[i].Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo)
    {
        foreach (List<ZDO> list in m_objectsBySector)
            if (list != null && list.Remove(zdo)) return;
    }

    // Moves a ZDO whose position changed into its new sector.
    public void ZDOSectorInvalidated(ZDO zdo)
    {
        RemoveFromSector(zdo);
        AddToSector(zdo);
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        int i = SectorToIndex(sector);
        if (i < 0 || m_objectsBySector[i] == null) return;
        if (visited != null && !visited.Add(new ZoneSystem.SectorIndex(i))) return;
        objects.AddRange(m_objectsBySector[i]);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = simulationDistance.NearSimulationDistance;
        int far = simulationDistance.FarSimulationDistance;
        for (int dy = -far; dy <= far; dy++)
        {
            for (int dx = -far; dx <= far; dx++)
            {
                bool isNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                if (!isNear && distantSectorObjects == null) continue;
                FindObjects(new Vector2s(sector.x + dx, sector.y + dy), isNear ? sectorObjects : distantSectorObjects, null);
            }
        }
    }

    // ---- peers: ZDOs are sent over each peer's connection ----
    public void AddPeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = new ZDOPeer();
        peer.m_peer = netPeer;
        m_peers.Add(peer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(p => p.m_peer == netPeer);
    }

    public ZDOPeer GetPeer(long uid)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == uid) return peer;
        return null;
    }

    public void Update(float dt)
    {
        if (m_endSave != null) EndSave(m_endSave.Value);
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer, false);
    }

    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queued > 10240) return false;
        int room = 10240 - queued;
        if (room < 2048) return false;
        ZPackage pkg = new ZPackage();
        int count = 0;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            ZDOPeer.PeerZDOInfo sent;
            if (peer.m_zdos.TryGetValue(zdo.m_uid, out sent) && sent.m_dataRevision == zdo.DataRevision
                && sent.m_ownerRevision == zdo.OwnerRevision && !peer.m_forceSend.Contains(zdo.m_uid)) continue;
            if (sent == null) peer.m_zdos[zdo.m_uid] = sent = new ZDOPeer.PeerZDOInfo();
            sent.m_dataRevision = zdo.DataRevision;
            sent.m_ownerRevision = zdo.OwnerRevision;
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetOwner());
            zdo.Serialize(pkg);
            count++;
            if (pkg.Size() > room) break;
        }
        peer.m_forceSend.Clear();
        if (count == 0) return false;
        ZPackage data = new ZPackage();
        data.Write(count);
        data.Write(pkg);
        peer.m_peer.m_rpc.Invoke("ZDOData", data);
        return true;
    }

    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        ZPackage body = pkg.ReadPackage();
        for (int i = 0; i < count; i++) ReadZDO(body);
    }

    // One ZDO as sent or saved (id, owner, values): a new one joins this ZDOMan, a known one takes the values.
    private void ReadZDO(ZPackage body)
    {
        ZDOID id = body.ReadZDOID();
        long owner = body.ReadLong();
        ZDO zdo = GetZDO(id);
        bool isNew = zdo == null;
        if (isNew) zdo = new ZDO(id, Vector3.zero);
        zdo.Deserialize(body);
        zdo.SetOwnerInternal(owner);
        if (isNew)
        {
            m_objectsByID[id] = zdo;
            AddToSector(zdo);
            AddIfPortal(zdo, zdo.GetPrefab());
        }
        else
        {
            ZDOSectorInvalidated(zdo);
        }
    }

    // ---- world save: copies taken on the main thread, written by ZNet's save thread ----
    public void PrepareSave()
    {
        if (m_endSave != null) EndSave(m_endSave.Value);
        m_saveData = new SaveData();
        m_saveData.m_objectsByChunk = GetSaveClonePerChunk();
        List<ZDO> saved = new List<ZDO>();
        foreach (Tuple<Vector2s, List<ZDO>> chunk in m_saveData.m_objectsByChunk) saved.AddRange(chunk.Item2);
        ZDOExtraData.PrepareSave(saved);
        ZDOExtraData.RegenerateConnectionHashData();
        ZDOExtraData.s_saveConnections = ZDOHelper.Clone(ZDOExtraData.s_connectionsHashData);
        BeginSave();
        Debug.Log("ZDOMan: " + saved.Count + " objects ready to save");
    }

    // Copies of the persistent ZDOs, one list per zone, the portals in the chunk ZoneSystem.ChunkPortal.
    public List<Tuple<Vector2s, List<ZDO>>> GetSaveClonePerChunk()
    {
        Dictionary<Vector2s, List<ZDO>> byChunk = new Dictionary<Vector2s, List<ZDO>>();
        List<ZDO> portals = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            if (m_portals.Contains(zdo))
            {
                portals.Add(zdo.Clone());
                continue;
            }
            Vector2s chunk = ZoneSystem.GetZone(zdo.GetPosition());
            List<ZDO> list;
            if (!byChunk.TryGetValue(chunk, out list)) byChunk[chunk] = list = new List<ZDO>();
            list.Add(zdo.Clone());
        }
        List<Tuple<Vector2s, List<ZDO>>> result = new List<Tuple<Vector2s, List<ZDO>>>();
        foreach (KeyValuePair<Vector2s, List<ZDO>> kv in byChunk) result.Add(new Tuple<Vector2s, List<ZDO>>(kv.Key, kv.Value));
        result.Add(new Tuple<Vector2s, List<ZDO>>(ZoneSystem.ChunkPortal, portals));
        return result;
    }

    // The marked chunks become the running save's.
    public void BeginSave()
    {
        m_dirtyChunks[1].UnionWith(m_dirtyChunks[0]);
        m_dirtyChunks[0].Clear();
        m_dirtyPortalObjects[1] |= m_dirtyPortalObjects[0];
        m_dirtyPortalObjects[0] = false;
        m_currentSaveState = SaveState.Writing;
    }

    // After the write: its chunks are saved, or marked again when it failed.
    public void EndSave(bool ok)
    {
        if (!ok)
        {
            m_dirtyChunks[0].UnionWith(m_dirtyChunks[1]);
            m_dirtyPortalObjects[0] |= m_dirtyPortalObjects[1];
        }
        m_dirtyChunks[1].Clear();
        m_dirtyPortalObjects[1] = false;
        m_currentSaveState = SaveState.Idle;
        m_saveData = null;
        m_endSave = null;
    }

    // Writes the save copies (the values and connections from ZDOExtraData's save tables).
    public void Write(ZPackage pkg)
    {
        SaveData data = m_saveData;
        int count = 0;
        foreach (Tuple<Vector2s, List<ZDO>> chunk in data.m_objectsByChunk) count += chunk.Item2.Count;
        pkg.Write(count);
        foreach (Tuple<Vector2s, List<ZDO>> chunk in data.m_objectsByChunk)
        {
            foreach (ZDO zdo in chunk.Item2)
            {
                pkg.Write(zdo.m_uid);
                pkg.Write(zdo.GetOwner());
                zdo.Serialize(pkg, true);
            }
        }
    }

    // Reads a written world back into this ZDOMan.
    public void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--) ReadZDO(pkg);
    }
}
