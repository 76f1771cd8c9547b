// Stand-in for the game's Smelter: smelter, kiln, furnace, refinery: takes ore and fuel, makes one product every m_secPerProduct seconds.
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public EffectList m_produceEffects = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public ZNetView m_nview;
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;
    public float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateSmelter();
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.gameObject.name == itemName || conversion.m_from.m_itemData.m_shared.m_name == itemName) return conversion;
        }
        return null;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == conversion.m_from.m_itemData.m_shared.m_name) return item;
            }
        }
        return null;
    }

    public string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")";
    }

    public string OnHoverAddFuel()
    {
        return m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    }

    // With no item given (a plain use), the first ore the user carries goes in.
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null || GetItemConversion(item.m_shared.m_name) == null || GetQueueSize() >= m_maxOre) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        // This calls RPC_AddOre directly, so the ore is queued on this machine; the game's Smelter
        // sends it through m_nview to the owner instead.
        RPC_AddOre(0L, item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return false;
        if (user.GetInventory().CountItems(fuel) < 1) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        RPC_AddFuel(0L);
        return true;
    }

    public void RPC_AddOre(long sender, string name)
    {
        QueueOre(name, false);
    }

    public void RPC_AddFuel(long sender)
    {
        SetFuel(GetFuel() + 1f);
    }

    public void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued) : 0;
    }

    public string GetQueuedOre()
    {
        return GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0", "") : "";
    }

    public void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set(ZDOVars.s_queued, Mathf.Max(0, queued - 1));
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    }

    public void SetFuel(float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public float GetBakeTimer()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer);
    }

    public void SetBakeTimer(float time)
    {
        m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, time);
    }

    // Seconds of world time since the last update, kept in the ZDO so time passes while unloaded too.
    public double GetDeltaTime()
    {
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long start = zdo.GetLong(ZDOVars.s_startTime, now);
        zdo.Set(ZDOVars.s_startTime, now);
        return (now - start) / 10000000.0;
    }

    public bool IsActive()
    {
        // This stub never sets m_haveRoof or reads m_blockedSmoke, so the roof stays as set and
        // smoke never stops it. It also treats the windmill as on/off above 0.1, while the game
        // checks the roof and smoke each update and scales progress by the windmill's power.
        return (m_maxFuel == 0 || GetFuel() > 0f) && GetQueueSize() > 0 && (!m_requiresRoof || m_haveRoof)
            && (m_windmill == null || m_windmill.GetPowerOutput() > 0.1f);
    }

    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        double dt = GetDeltaTime();
        float accumulator = GetBakeTimer() + (float)dt;
        while (IsActive() && accumulator >= m_secPerProduct)
        {
            accumulator -= m_secPerProduct;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - 1f / m_fuelPerProduct));
            Spawn(ore, 1);
        }
        SetBakeTimer(IsActive() ? accumulator : 0f);
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        m_produceEffects.Create(at.position, at.rotation, null, 1f);
        ItemDrop.DropItem(conversion.m_to.m_itemData, stack, at.position, at.rotation);
    }
}
