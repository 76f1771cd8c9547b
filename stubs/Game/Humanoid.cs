// Stand-in for the game's Humanoid: a character with an inventory, equipped items and attacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public Attack m_currentAttack;
    public float m_blockTimer = 9999f;
    public bool m_blocking;
    public bool m_run;
    public float m_blockStaminaDrain = 10f;
    public float m_attackDrawTime;
    public float m_runSkillImproveTimer;

    public VisEquipment m_visEquipment;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // A creature takes its default items (its weapons) in hand as it starts.
    public void Start()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) EquipItem(drop.m_itemData.Clone());
        }
    }

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_utilityItem || item == m_ammoItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        // A new utility item takes the place of the one worn before.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && m_utilityItem != null && m_utilityItem != item) UnequipItem(m_utilityItem, triggerEquipEffects);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) m_ammoItem = item;
        else m_rightItem = item;
        item.m_equipped = true;
        // A player holding a build tool is in build mode with the tool's pieces; a worn item's effect starts.
        Player player = this as Player;
        if (player != null && item.m_shared.m_equipStatusEffect != null) player.GetSEMan().AddStatusEffect(item.m_shared.m_equipStatusEffect);
        if (player != null && item == m_rightItem) player.SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        Player player = this as Player;
        // A weapon put away loses its loaded bolt; a build tool put away ends build mode; a worn item's effect ends.
        if (player != null && IsItemEquiped(item) && item.IsWeapon()) player.SetWeaponLoaded(null);
        if (player != null && IsItemEquiped(item) && item.m_shared.m_equipStatusEffect != null) player.GetSEMan().RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        if (player != null && m_rightItem == item && player.InPlaceMode()) player.SetPlaceMode(null);
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    // The items put away (hidden hand items) show on the back.
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        visEq.SetLeftBackItem(left != null && left.m_dropPrefab != null ? left.m_dropPrefab.name.GetStableHashCode() : 0, left != null ? left.m_variant : 0, left != null ? left.m_quality : 0);
        visEq.SetRightBackItem(right != null && right.m_dropPrefab != null ? right.m_dropPrefab.name.GetStableHashCode() : 0, right != null ? right.m_quality : 0);
    }

    public void ShowHandItems()
    {
        if (m_hiddenRightItem != null) EquipItem(m_hiddenRightItem, true);
        if (m_hiddenLeftItem != null) EquipItem(m_hiddenLeftItem, true);
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        // Used outside the inventory window, the item goes first to what the player looks at.
        Player player = this as Player;
        GameObject hover = player != null && !fromInventoryGui ? player.GetHoverObject() : null;
        Interactable target = hover != null && hover.GetComponentInParent<Hoverable>() != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        // Using an equipped item takes it off.
        if (item.IsEquipable() && IsItemEquiped(item)) UnequipItem(item, true);
        else if (item.IsEquipable()) EquipItem(item, true);
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            // A player eats food; what it cannot eat stays in the inventory.
            if (player != null && item.m_shared.m_food > 0f && !player.EatFood(item)) return;
            inventory.RemoveOneItem(item);
        }
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        int amount = drop.m_itemData.m_stack;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        ShowPickupMessage(drop.m_itemData, amount);
        // A picked item becomes known to the player.
        Player player = this as Player;
        if (player != null) player.AddKnownItem(item);
        // A networked drop goes with its ZDO, so the scene does not build it again.
        if (go.GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack source = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || InAttack()) return false;
        Attack attack = source.Clone();
        // An unloaded crossbow is loaded instead (over its load time); a loaded one fires and is empty again.
        Player player = this as Player;
        if (player != null && attack.m_requiresReload && !player.IsWeaponLoaded())
        {
            player.StartWeaponLoading(weapon);
            return false;
        }
        if (!attack.Start(this, weapon)) return false;
        if (player != null && attack.m_requiresReload) player.SetWeaponLoaded(null);
        m_currentAttack = attack;
        return true;
    }

    // The attack started strikes at the character's next update, and is then done.
    public void UpdateAttack(float dt)
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
        m_currentAttack = null;
    }

    public bool InAttack() { return m_currentAttack != null; }

    // A player's run drains stamina as its effects make it; a drawn bow, a still stand or no stamina ends the run.
    // Each second of running (with stamina left) raises the Run skill.
    public void CheckRun(Vector3 moveDir, float dt)
    {
        Player player = this as Player;
        if (!m_run || player == null || moveDir.magnitude <= 0.5f || IsDrawingBow() || !player.HaveStamina()) return;
        float drain = player.m_runStaminaDrain;
        player.GetSEMan().ModifyRunStaminaDrain(player.m_runStaminaDrain, ref drain);
        player.UseStamina(drain * dt);
        if (!player.HaveStamina()) return;
        m_runSkillImproveTimer += dt;
        if (m_runSkillImproveTimer <= 1f) return;
        m_runSkillImproveTimer = 0f;
        player.RaiseSkill(Skills.SkillType.Run, 1f);
    }

    public bool IsBlocking() { return m_blocking; }

    public override bool IsDrawingBow()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw && m_attackDrawTime > 0f;
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem != null ? m_leftItem : GetCurrentWeapon();
    }

    /// <summary>Blocks a hit with the shield or weapon; a block within the parry window counts double.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        Player player = this as Player;
        if (player != null)
        {
            float staminaUse = m_blockStaminaDrain;
            player.GetSEMan().ModifyBlockStaminaUsage(m_blockStaminaDrain, ref staminaUse);
            player.UseStamina(staminaUse);
        }
        bool parry = m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (parry ? 2f : 1f);
        float total = hit.GetTotalBlockableDamage();
        bool staggered = AddStaggerDamage(total - power, hit.m_dir);
        float left = staggered ? total : hit.BlockDamage(power);
        m_blockTimer = 9999f;
        return left < total;
    }
}
