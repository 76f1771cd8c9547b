using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Item stacks bigger than the game's own limits.
    //
    // The stack size is a number on the shared part of every item kind, so the bigger limit is put on there: inventories,
    // chests and carts are counted against the same number wherever they are. The game's own numbers are remembered, and
    // nothing is added to what is saved.
    internal static class StackSizes
    {
        static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Original = new Dictionary<ItemDrop.ItemData.SharedData, int>();
        static ObjectDB _db;
        static int _count = -1, _version = -1;
        static float _next;

        // Every couple of seconds, and only when the item list or the settings have changed.
        internal static void Tick()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return;
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 2f;
            if (ReferenceEquals(db, _db) && db.m_items.Count == _count && Cfg.Version == _version) return;
            _db = db; _count = db.m_items.Count; _version = Cfg.Version;
            Apply(db);
        }

        static IntSetting SettingFor(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Material: return Cfg.StackMaterials;
                case ItemDrop.ItemData.ItemType.Consumable: return Cfg.StackFood;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Cfg.StackAmmo;
                case ItemDrop.ItemData.ItemType.Trophy: return Cfg.StackTrophies;
                default: return Cfg.StackOther;		// tools, weapons, armour, helmets, shields and whatever is added later
            }
        }

        static void Apply(ObjectDB db)
        {
            int touched = 0;
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject g = db.m_items[i];
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = d != null && d.m_itemData != null ? d.m_itemData.m_shared : null;
                if (shared == null) continue;
                if (!Original.TryGetValue(shared, out int old)) { old = shared.m_maxStackSize; Original[shared] = old; }
                if (old <= 1) continue;		// things that are only carried one at a time stay that way
                IntSetting s = SettingFor(shared.m_itemType);
                int pct = s != null ? Mathf.Clamp(s.Value, 100, 1000) : 100;
                long size = (long)old * pct / 100;	// long, so a number of millions cannot wrap
                int want = (int)System.Math.Max(old, System.Math.Min(size, 1000000L));
                if (shared.m_maxStackSize != want) { shared.m_maxStackSize = want; touched++; }
            }
            if (touched > 0) Plugin.Log("Stack sizes updated for " + touched + " item kinds.");
        }

        // The size an item has without this change: the remembered number where there is one, the game's own otherwise.
        // 0 when it is not known at all.
        internal static int VanillaOf(string prefab)
        {
            try
            {
                GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = d != null ? d.m_itemData.m_shared : null;
                return shared != null ? (Original.TryGetValue(shared, out int max) ? max : shared.m_maxStackSize) : 0;
            }
            catch { return 0; }
        }

        // ---- loading ------------------------------------------------------------------------------------------------------------
        // When an inventory is loaded the game caps every stack at the item's limit; the stack is kept as it was saved
        // instead, at least one.
        internal static int KeepSaved(int stack, int max) { return Mathf.Max(1, stack); }
    }

    [HarmonyPatch]
    static class StackLoadPatch
    {
        // The AddItem overload the inventory uses when it is loaded: its Mathf.Min against the item's limit is replaced by
        // KeepSaved.
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i),
                typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string), typeof(System.Collections.Generic.Dictionary<string, string>),
                typeof(int), typeof(bool), typeof(bool), typeof(bool) });
        }

        static bool Prepare() { return TargetMethod() != null; }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo maxField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_maxStackSize");
            MethodInfo min = AccessTools.Method(typeof(Mathf), "Min", new[] { typeof(int), typeof(int) });
            MethodInfo keep = AccessTools.Method(typeof(StackSizes), "KeepSaved");
            List<CodeInstruction> lines = new List<CodeInstruction>(code);
            bool done = false;
            for (int i = 1; i < lines.Count && !done; i++)
            {
                if (min == null || maxField == null || !lines[i].Calls(min) || !lines[i - 1].LoadsField(maxField, false)) continue;
                lines[i].operand = keep; done = true;
            }
            if (!done) Plugin.Warn("Stack sizes: the game's inventory loading changed; stacks above the size may be cut when loading.");
            return lines;
        }
    }
}
