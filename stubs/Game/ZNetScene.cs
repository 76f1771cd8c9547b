// Stands in for the game's ZNetScene: the network prefabs by name hash and the live object of each ZDO near the player.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each Update asks ZDOMan for the ZDOs around the zone of the reference position, instantiates a
/// prefab (looked up by name hash) for each one that has no view in m_instances, and destroys the
/// views of ZDOs no longer returned. m_instances is filled by ZNetView.Awake through AddInstance.
/// CreateObject hands its ZDO to that Awake through ZNetView's static init fields, which Unity's
/// Instantiate reaches before returning when the prefab is active. A ZDO whose prefab hash is
/// unknown is only marked Created and gets no object.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public List<ZDO> m_tempRemoved = new List<ZDO>();
    // The ZDOs in range that had no object at the last pass, each given one then.
    public List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    private void OnDestroy()
    {
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    // ---- prefabs ----
    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    // ---- instances ----
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView nview;
        return zdo != null && m_instances.TryGetValue(zdo, out nview) ? nview : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView nview = FindInstance(zdo);
        return nview != null ? nview.gameObject : null;
    }

    // Destroys the object and, when this peer owns it, its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void OnZDODestroyed(ZDO zdo)
    {
        ZNetView nview;
        if (!m_instances.TryGetValue(zdo, out nview)) return;
        m_instances.Remove(zdo);
        if (nview != null)
        {
            nview.ResetZDO();
            UnityEngine.Object.Destroy(nview.gameObject);
        }
    }

    // ---- the active area around the reference position ----
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    }

    public static bool InActiveArea(Vector2s zone, Vector3 refPoint)
    {
        return InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        return ZNet.instance == null || !InActiveArea(ZoneSystem.GetZone(point), ZNet.instance.GetReferencePosition());
    }

    // The loading screen is up while there is no local player yet or it is teleporting.
    public bool InLoadingScreen()
    {
        return Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();
    }

    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zone);
    }

    // Makes a live object for each ZDO in the active area and removes the objects of ZDOs that left it.
    public void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        m_tempCurrentObjects2.Clear();
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (!m_instances.ContainsKey(zdo)) m_tempCurrentObjects2.Add(zdo);
        foreach (ZDO zdo in m_tempCurrentDistantObjects)
            if (!m_instances.ContainsKey(zdo)) m_tempCurrentObjects2.Add(zdo);
        foreach (ZDO zdo in m_tempCurrentObjects2) CreateObject(zdo);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            zdo.Created = true;
            return null;
        }
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return go;
    }

    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempRemoved.Clear();
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (!keep.Contains(kv.Key)) m_tempRemoved.Add(kv.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView nview = m_instances[zdo];
            m_instances.Remove(zdo);
            if (nview != null)
            {
                nview.ResetZDO();
                UnityEngine.Object.Destroy(nview.gameObject);
            }
        }
    }
}
