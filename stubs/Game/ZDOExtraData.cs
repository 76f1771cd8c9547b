// Stands in for the game's ZDOExtraData: the ZDOs' typed values and connections by ZDO id, with the copies a world save writes.
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None = 0,
        /// <summary>
        /// Only the portal type exists here; the game's enum defines more connection types.
        /// </summary>
        Portal = 1,
    }

    // Each ZDO's values by type and hash key (the ZDO itself holds none).
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();

    // The values of the saved ZDOs as they were when the save was taken; the save thread writes these.
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();

    // Every connection of the world's ZDOs, gathered for a save, and the copy the save thread writes.
    public static Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>> s_connectionsHashData = new Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>>();
    public static Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>> s_saveConnections = new Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>>();

    // Takes the save copies of these ZDOs' values.
    public static void PrepareSave(List<ZDO> saved)
    {
        s_saveFloats = Copy(s_floats, saved);
        s_saveVec3s = Copy(s_vec3, saved);
        s_saveQuats = Copy(s_quats, saved);
        s_saveInts = Copy(s_ints, saved);
        s_saveLongs = Copy(s_longs, saved);
        s_saveStrings = Copy(s_strings, saved);
        s_saveByteArrays = Copy(s_byteArrays, saved);
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> live, List<ZDO> saved)
    {
        Dictionary<ZDOID, BinarySearchDictionary<int, T>> copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();
        BinarySearchDictionary<int, T> values;
        foreach (ZDO zdo in saved)
            if (live.TryGetValue(zdo.m_uid, out values)) copy[zdo.m_uid] = (BinarySearchDictionary<int, T>)values.Clone();
        return copy;
    }

    public static void RegenerateConnectionHashData()
    {
        s_connectionsHashData.Clear();
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            // Only portal connections are gathered, and the target id itself is kept; the game
            // stores a hash of each connection instead.
            ZDOID target = zdo.GetConnectionZDOID(ConnectionType.Portal);
            if (!target.IsNone()) s_connectionsHashData[zdo.m_uid] = new Dictionary<ConnectionType, ZDOID> { { ConnectionType.Portal, target } };
        }
    }

    // Drops a destroyed ZDO's values.
    public static void Release(ZDOID id)
    {
        s_floats.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
    }
}
