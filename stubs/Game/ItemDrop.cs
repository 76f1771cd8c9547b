// Stand-in for the game's ItemDrop: an item lying in the world, with the item data types it carries.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;
    public float m_spawnTime;
    public bool m_isPiece;
    public bool m_haveAutoStacked;
    public float m_slowUpdateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // The world time of the first spawn stays on the ZDO, so a drop loaded again keeps its age.
        if (m_nview != null && m_nview.IsOwner() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        // The item's prefab is the database's, found by this object's prefab name.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        else if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
        s_instances.Add(this);
    }

    public void Start()
    {
        Load();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void Update()
    {
        m_slowUpdateTimer += Time.deltaTime;
        if (m_slowUpdateTimer < 1f) return;
        m_slowUpdateTimer = 0f;
        SlowUpdate();
    }

    public void SlowUpdate()
    {
        TimedDestruction();
        // The game joins drops into stacks only while more than 200 are loaded.
        if (!m_haveAutoStacked && s_instances.Count > 200) AutoStackItems();
    }

    /// <summary>Merges this drop into a like drop lying close by.</summary>
    public void AutoStackItems()
    {
        m_haveAutoStacked = true;
        foreach (ItemDrop other in s_instances)
        {
            // A drop already merged away this frame has lost its ZDO and takes no more.
            if (other == this || other == null || (other.m_nview != null && !other.m_nview.IsValid())
                || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name
                || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            int room = other.m_itemData.m_shared.m_maxStackSize - other.m_itemData.m_stack;
            if (room < m_itemData.m_stack) continue;
            other.SetStack(other.m_itemData.m_stack + m_itemData.m_stack);
            // Through the scene, so the merged drop's ZDO goes too and the scene does not build it again.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return;
        }
    }

    /// <summary>
    /// Here the age is the local Time.time since Awake. The game measures it from the network spawn
    /// time kept on the ZDO, and spares drops that lie near a player or inside a base.
    /// </summary>
    public void TimedDestruction()
    {
        if (!m_autoDestroy || IsPiece() || Time.time - m_spawnTime <= 3600f) return;
        // Through the network view, so the record goes too and the scene does not build the drop again.
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    // The game reads the item's data back from its ZDO here; in the stand-in m_itemData is always the current data.
    public void Load()
    {
    }

    public bool IsPiece() { return m_isPiece; }

    public void MakePiece(bool destroyOnPickup = false)
    {
        m_isPiece = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_piece, true);
    }

    public void OnPlayerDrop()
    {
        m_autoPickup = false;
    }

    /// <summary>
    /// This stub only changes the field. The game also writes the new stack to the ZDO, so the
    /// change outlives a reload.
    /// </summary>
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
    }

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1)
        {
            // Through the network view, so the record goes too and the scene does not build the drop again.
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack--;
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null
            ? Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) drop = go.AddComponent<ItemDrop>();
        go.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        OnCreateNew(drop, false);
        return drop;
    }

    public static void OnCreateNew(ItemDrop item, bool save)
    {
        item.m_itemData.m_durability = Mathf.Min(item.m_itemData.m_durability, item.m_itemData.GetMaxDurability());
    }

    // Used, a loose item is picked up.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return !repeat && character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    // Copied with each spawned drop, as the engine copies serialized data; the shared data stays shared.
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
                && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Tool || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest
                || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Utility || t == ItemType.Ammo
                || t == ItemType.Trinket;
        }

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        public float GetMaxDurability() { return m_shared.m_maxDurability; }

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack != null && m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            string text = item.m_shared.m_description;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) text += "\n$item_stack: " + stack + "/" + item.m_shared.m_maxStackSize;
            text += "\n$item_weight: " + item.m_shared.m_weight.ToString("0.0");
            if (item.m_shared.m_maxQuality > 1) text += "\n$item_quality: " + qualityLevel;
            if (item.m_shared.m_useDurability) text += "\n$item_durability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability());
            return text;
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public bool m_questItem;
            public bool m_tamedOnly;
            public int m_toolTier;
            public float m_useDurabilityDrain = 1f;
            public int m_value;
            public float m_blockPower = 10f;
            public HitData.DamageTypes m_damages;
            public float m_attackForce;
        }
    }
}
