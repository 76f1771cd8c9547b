// Stands in for the game's ZDO: a networked object's id, owner, prefab, position and typed values by hash key.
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

    private Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public ZDO Clone()
    {
        ZDO copy = (ZDO)MemberwiseClone();
        CopyInto(copy);
        return copy;
    }

    private void CopyInto(ZDO copy)
    {
        copy.m_floats = new Dictionary<int, float>(m_floats);
        copy.m_vec3 = new Dictionary<int, Vector3>(m_vec3);
        copy.m_quats = new Dictionary<int, Quaternion>(m_quats);
        copy.m_ints = new Dictionary<int, int>(m_ints);
        copy.m_longs = new Dictionary<int, long>(m_longs);
        copy.m_strings = new Dictionary<int, string>(m_strings);
        copy.m_byteArrays = new Dictionary<int, byte[]>(m_byteArrays);
        copy.m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>(m_connections);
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

    public void Set(int hash, float value) { Put(m_floats, hash, value); }
    public void Set(int hash, Vector3 value) { Put(m_vec3, hash, value); }
    public void Set(int hash, Quaternion value) { Put(m_quats, hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(m_ints, hash, value); }
    public void Set(int hash, long value) { Put(m_longs, hash, value); }
    public void Set(int hash, bool value) { Put(m_ints, hash, value ? 1 : 0); }
    public void Set(int hash, string value) { Put(m_strings, hash, value); }
    public void Set(int hash, byte[] value) { Put(m_byteArrays, hash, value); }

    private void Put<T>(Dictionary<int, T> table, int hash, T value)
    {
        T old;
        if (table.TryGetValue(hash, out old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        table[hash] = value;
        IncreaseDataRevision();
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

    public float GetFloat(int hash, float defaultValue = 0f) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { int v; return m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { long v; return m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { int v; return m_ints.TryGetValue(hash, out v) ? v != 0 : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { string v; return m_strings.TryGetValue(hash, out v) ? v : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { Vector3 v; return m_vec3.TryGetValue(hash, out v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { Quaternion v; return m_quats.TryGetValue(hash, out v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { byte[] v; return m_byteArrays.TryGetValue(hash, out v) ? v : defaultValue; }

    // ---- remove ----
    public void RemoveInt(int hash) { if (m_ints.Remove(hash)) IncreaseDataRevision(); }
    public void RemoveFloat(int hash) { if (m_floats.Remove(hash)) IncreaseDataRevision(); }
    public void RemoveLong(int hash) { if (m_longs.Remove(hash)) IncreaseDataRevision(); }
    public void RemoveByteArray(int hash) { if (m_byteArrays.Remove(hash)) IncreaseDataRevision(); }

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

    // ---- network form (ZDOMan sends and reads ZDOs this way) ----
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (KeyValuePair<int, Vector3> kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (KeyValuePair<int, Quaternion> kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_connections.Count);
        foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> kv in m_connections) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_floats.Clear(); m_vec3.Clear(); m_quats.Clear(); m_ints.Clear();
        m_longs.Clear(); m_strings.Clear(); m_byteArrays.Clear(); m_connections.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_vec3[k] = pkg.ReadVector3(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_quats[k] = pkg.ReadQuaternion(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_connections[(ZDOExtraData.ConnectionType)k] = pkg.ReadZDOID(); }
    }

    public override string ToString()
    {
        return m_uid.ToString();
    }
}
