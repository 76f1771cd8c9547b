// Stands in for the game's ZDO: a networked object's id, owner, prefab, position and typed values by hash key (kept in ZDOExtraData).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    public bool Created;
    public bool Persistent = true;
    public uint DataRevision;
    public ushort OwnerRevision;
    public bool m_valid = true;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    /// <summary>
    /// Connections are kept on each ZDO here; the game keeps them in ZDOExtraData by ZDO id, like
    /// the other values.
    /// </summary>
    private Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    // The values stay in ZDOExtraData under the same id; a save copies them there.
    public ZDO Clone()
    {
        ZDO copy = (ZDO)MemberwiseClone();
        copy.m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>(m_connections);
        return copy;
    }

    public bool IsValid() { return m_valid; }

    // ---- owner ----
    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        OwnerRevision++;
    }

    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
    }

    // ---- prefab and place ----
    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this) ZDOMan.instance.ZDOSectorInvalidated(this);
        IncreaseDataRevision();
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    // ---- set ----
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, float value) { Put(ZDOExtraData.s_floats, hash, value); }
    public void Set(int hash, Vector3 value) { Put(ZDOExtraData.s_vec3, hash, value); }
    public void Set(int hash, Quaternion value) { Put(ZDOExtraData.s_quats, hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(ZDOExtraData.s_ints, hash, value); }
    public void Set(int hash, long value) { Put(ZDOExtraData.s_longs, hash, value); }
    public void Set(int hash, bool value) { Put(ZDOExtraData.s_ints, hash, value ? 1 : 0); }
    public void Set(int hash, string value) { Put(ZDOExtraData.s_strings, hash, value); }
    public void Set(int hash, byte[] value) { Put(ZDOExtraData.s_byteArrays, hash, value); }

    private void Put<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> tables, int hash, T value)
    {
        BinarySearchDictionary<int, T> table;
        if (!tables.TryGetValue(m_uid, out table)) tables[m_uid] = table = new BinarySearchDictionary<int, T>();
        T old;
        if (table.TryGetValue(hash, out old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        table[hash] = value;
        IncreaseDataRevision();
    }

    private T Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> tables, int hash, T defaultValue)
    {
        BinarySearchDictionary<int, T> table;
        T v;
        return tables.TryGetValue(m_uid, out table) && table.TryGetValue(hash, out v) ? v : defaultValue;
    }

    private void Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> tables, int hash)
    {
        BinarySearchDictionary<int, T> table;
        if (tables.TryGetValue(m_uid, out table) && table.Remove(hash)) IncreaseDataRevision();
    }

    // ---- get ----
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }

    public float GetFloat(int hash, float defaultValue = 0f) { return Get(ZDOExtraData.s_floats, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(ZDOExtraData.s_ints, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(ZDOExtraData.s_longs, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(ZDOExtraData.s_ints, hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return Get(ZDOExtraData.s_strings, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(ZDOExtraData.s_vec3, hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(ZDOExtraData.s_quats, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(ZDOExtraData.s_byteArrays, hash, defaultValue); }

    // ---- remove ----
    public void RemoveInt(int hash) { Remove(ZDOExtraData.s_ints, hash); }
    public void RemoveFloat(int hash) { Remove(ZDOExtraData.s_floats, hash); }
    public void RemoveLong(int hash) { Remove(ZDOExtraData.s_longs, hash); }
    public void RemoveByteArray(int hash) { Remove(ZDOExtraData.s_byteArrays, hash); }

    // ---- connections ----
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOID id;
        return m_connections.TryGetValue(type, out id) ? id : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        IncreaseDataRevision();
    }

    // ---- network form (ZDOMan sends and reads ZDOs this way; the world save writes its save copies so) ----
    public void Serialize(ZPackage pkg)
    {
        Serialize(pkg, false);
    }

    /// <summary>
    /// The layout here is a plain list of counts and entries that only this class's Deserialize
    /// reads; the game's ZDO writes a more compact, flag-packed form.
    /// </summary>
    public void Serialize(ZPackage pkg, bool saved)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        Write(pkg, saved ? ZDOExtraData.s_saveFloats : ZDOExtraData.s_floats, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveVec3s : ZDOExtraData.s_vec3, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveQuats : ZDOExtraData.s_quats, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveInts : ZDOExtraData.s_ints, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveLongs : ZDOExtraData.s_longs, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveStrings : ZDOExtraData.s_strings, (p, v) => p.Write(v));
        Write(pkg, saved ? ZDOExtraData.s_saveByteArrays : ZDOExtraData.s_byteArrays, (p, v) => p.Write(v));
        Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = m_connections;
        if (saved && !ZDOExtraData.s_saveConnections.TryGetValue(m_uid, out connections)) connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
        pkg.Write(connections.Count);
        foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> kv in connections) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
    }

    private void Write<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> tables, Action<ZPackage, T> write)
    {
        BinarySearchDictionary<int, T> table;
        if (!tables.TryGetValue(m_uid, out table)) table = new BinarySearchDictionary<int, T>();
        pkg.Write(table.Count);
        foreach (KeyValuePair<int, T> kv in table) { pkg.Write(kv.Key); write(pkg, kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Read(pkg, ZDOExtraData.s_floats, p => p.ReadSingle());
        Read(pkg, ZDOExtraData.s_vec3, p => p.ReadVector3());
        Read(pkg, ZDOExtraData.s_quats, p => p.ReadQuaternion());
        Read(pkg, ZDOExtraData.s_ints, p => p.ReadInt());
        Read(pkg, ZDOExtraData.s_longs, p => p.ReadLong());
        Read(pkg, ZDOExtraData.s_strings, p => p.ReadString());
        Read(pkg, ZDOExtraData.s_byteArrays, p => p.ReadByteArray());
        m_connections.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_connections[(ZDOExtraData.ConnectionType)k] = pkg.ReadZDOID(); }
    }

    private void Read<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> tables, Func<ZPackage, T> read)
    {
        BinarySearchDictionary<int, T> table = new BinarySearchDictionary<int, T>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); table[k] = read(pkg); }
        tables[m_uid] = table;
    }

    public override string ToString()
    {
        return m_uid.ToString();
    }
}
