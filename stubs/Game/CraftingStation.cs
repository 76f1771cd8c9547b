// Stand-in for the game's CraftingStation: a workbench/forge with a build range, extensions and a level.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public bool m_craftRequireRoof = true;
    public bool m_upgrader;
    public Collider m_effectAreaCollider;

    public float m_buildRange = 10f;
    public float m_updateExtensionTimer;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    public void Start()
    {
        m_buildRange = m_rangeBuild;
        // A placement ghost (a network view with no record) is no station.
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || nview.IsValid()) m_allStations.Add(this);
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public void Update()
    {
        m_updateExtensionTimer += Time.deltaTime;
        if (m_updateExtensionTimer < 2f) return;
        m_updateExtensionTimer = 0f;
        GetExtensions();
        m_buildRange = GetStationBuildRange();
    }

    public List<StationExtension> GetExtensions()
    {
        m_attachedExtensions.Clear();
        foreach (StationExtension extension in FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
        {
            // Here any extension within 5 units counts, whatever station it belongs to, while the
            // game counts only extensions made for this station and uses each one's own reach.
            if (Vector3.Distance(extension.transform.position, transform.position) < 5f) m_attachedExtensions.Add(extension);
        }
        return m_attachedExtensions;
    }

    public int GetLevel(bool checkExtensions = true)
    {
        return 1 + (checkExtensions ? GetExtensions().Count : m_attachedExtensions.Count);
    }

    public float GetStationBuildRange()
    {
        return m_rangeBuild + (GetLevel(true) - 1) * m_extraRangePerLevel;
    }

    public bool InUseDistance(Vector3 point)
    {
        return Vector3.Distance(transform.position, point) < m_buildRange;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && station.InUseDistance(point)) return station;
        }
        return null;
    }

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof && !HaveRoof())
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        return true;
    }

    /// <summary>Something solid straight above the station counts as a roof.</summary>
    public bool HaveRoof()
    {
        // This stub uses a single upward ray with no cover check, unlike the game, which measures
        // how much of the space around the station is covered.
        return Physics.Raycast(transform.position + Vector3.up, Vector3.up, out RaycastHit hit, 30f);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = user as Player;
        if (player == null || !CheckUsable(player, true)) return false;
        // The player crafts at this station until the inventory window closes.
        player.m_currentStation = this;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null, 3);
        return true;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
