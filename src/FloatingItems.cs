using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Lets chosen items float on water instead of sinking. The item prefab gets a Floating component (or its own
    /// Floating is switched on/off), so the choice also holds for items that have not spawned yet; drops already
    /// lying on the ground are brought in line as well.
    /// 
    /// Which items qualify is decided per item prefab, from the options and the player's float/sink lists.
    /// </summary>
    internal static class FloatingItems
    {
        // On the item: 1 = a Floating was added, 2 = the component was there from the start and we only
        // switched it off. Restored when the option goes off.
        private const int Added = 1;
        private const int Disabled = 2;
        /// <summary>
        /// Keyed by prefab name. An entry stays only while there is something to undo when the
        /// option goes off.
        /// </summary>
        private static readonly Dictionary<string, int> Done = new Dictionary<string, int>(System.StringComparer.Ordinal);
        /// <summary>
        /// Both lists are matched ignoring case, so "trophydeer" also matches "TrophyDeer".
        /// </summary>
        private static readonly HashSet<string> FloatSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> SinkSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True after a pass with the option on. It lets exactly one later pass with the option off
        /// run and undo everything; after that, passes with the option off return at once.
        /// </summary>
        private static bool _changed;

        private static bool On
        {
            // The option has no effect on a client whose server lacks the mod, even if the local
            // setting is on.
            get { return Cfg.FlOn != null && Cfg.FlOn.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); }
        }

        private static bool Is(BoolSetting s)
        {
            return s != null && s.Value;
        }

        private static void ReadLists()
        {
            FloatSet.Clear();
            SinkSet.Clear();
            Fill(FloatSet, Cfg.FlFloatList != null ? Cfg.FlFloatList.Value : null);
            Fill(SinkSet, Cfg.FlSinkList != null ? Cfg.FlSinkList.Value : null);
        }

        private static void Fill(HashSet<string> set, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Commas and semicolons both separate names, and blanks are dropped: "Wood, Stone;;"
            // gives {Wood, Stone}.
            string[] parts = text.Split(new[] { ',', ';' });
            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i].Trim();
                if (s.Length > 0)
                {
                    set.Add(s);
                }
            }
        }

        // 1 = should float, -1 = should sink (the player's list), 0 = nothing is decided.
        private static int Wanted(GameObject prefab)
        {
            string name = prefab.name;
            // The sink list is checked first, so a name in both lists sinks.
            if (SinkSet.Contains(name))
            {
                return -1;
            }
            if (FloatSet.Contains(name))
            {
                return 1;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            // Without item data no category can apply. Only the two lists can decide such a
            // prefab.
            if (sh == null)
            {
                return 0;
            }
            // The categories below match on substrings of the lowercased prefab name. Any name
            // containing "hide" or "hair" counts, not just whole words.
            string low = name.ToLowerInvariant();

            // The first category that applies wins. No category ever returns -1, so only the sink
            // list makes an item sink.
            if (Is(Cfg.FlTrophies) && sh.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return 1;
            }
            if (Is(Cfg.FlMeat) && (sh.m_food > 0f || low.Contains("meat") || low.Contains("mead")
                || low.Contains("necktail") || low.Contains("morgen")))
            {
                return 1;
            }
            if (Is(Cfg.FlHides) && (low.Contains("leather") || low.Contains("hide") || low.Contains("pelt")
                || low.Contains("jute") || low.Contains("linen") || low.Contains("hair")))
            {
                return 1;
            }
            if (Is(Cfg.FlTreasure) && sh.m_value > 0 && !WorldQol.PricedByMod(sh))
            {
                return 1;
            }
            if (Is(Cfg.FlGear))
            {
                switch (sh.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Shield:
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Torch:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                    case ItemDrop.ItemData.ItemType.Utility:
                    case ItemDrop.ItemData.ItemType.Tool:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Trinket:
                        return 1;
                    default:
                        // Anything that has a recipe counts as gear too.
                        if (ObjectDB.instance != null && ObjectDB.instance.GetRecipe(drop.m_itemData) != null)
                        {
                            return 1;
                        }
                        break;
                }
            }
            return 0;
        }

        /// <summary>Sets the Floating of every item prefab, and of the drops that are already lying on the ground.</summary>
        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }
            bool on = On;
            if (!on && !_changed)
            {
                return;
            }
            // With the option off, every want below is 0, and this pass undoes earlier changes.
            _changed = on;
            ReadLists();

            // All the decisions are made per prefab first; the drops on the ground then follow them.
            Dictionary<string, bool> decided = new Dictionary<string, bool>(System.StringComparer.Ordinal);
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject go = db.m_items[i];
                if (go == null)
                {
                    continue;
                }
                int want = on ? Wanted(go) : 0;
                bool floats;
                if (Set(go, go.name, want, out floats))
                {
                    decided[go.name] = floats;
                }
            }
            List<ItemDrop> loose = GroundItemsList.All;
            if (loose != null)
            {
                for (int i = 0; i < loose.Count; i++)
                {
                    ItemDrop it = loose[i];
                    if (it == null)
                    {
                        continue;
                    }
                    bool floats;
                    if (!decided.TryGetValue(Utils.GetPrefabName(it.gameObject), out floats))
                    {
                        continue;
                    }
                    Floating f = it.GetComponent<Floating>();
                    // A drop without a Floating gets one, provided it has a rigidbody and a collider.
                    if (f == null && floats && it.GetComponent<Rigidbody>() != null && it.GetComponentInChildren<Collider>() != null)
                    {
                        f = it.gameObject.AddComponent<Floating>();
                    }
                    if (f != null && f.enabled != floats)
                    {
                        f.enabled = floats;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when nothing was or could be changed. When it returns true, enabled holds
        /// the prefab's resulting floating state.
        /// </summary>
        private static bool Set(GameObject prefab, string name, int want, out bool enabled)
        {
            enabled = false;
            int had;
            // A missing entry leaves had at 0, meaning untouched.
            Done.TryGetValue(name, out had);
            Floating f = prefab.GetComponent<Floating>();

            if (want == 1)
            {
                if (f == null)
                {
                    // Floating is not added without a rigidbody and a collider. The prefab is then
                    // left alone and not reported.
                    if (prefab.GetComponent<Rigidbody>() == null || prefab.GetComponentInChildren<Collider>() == null)
                    {
                        return false;
                    }
                    f = prefab.AddComponent<Floating>();
                    f.m_waterLevelOffset = 0.5f;
                    had = Added;
                }
                else if (had == Disabled)
                {
                    // It had a Floating of its own that we switched off before: it is its own again.
                    had = 0;
                }
                else if (had == 0 && !f.enabled)
                {
                    // Its own Floating was off: switched on here, it is undone as an added one.
                    had = Added;
                }
                f.enabled = true;
                // Only states that need undoing are remembered.
                if (had != 0)
                {
                    Done[name] = had;
                }
                else
                {
                    Done.Remove(name);
                }
                enabled = true;
                return true;
            }

            if (want == -1)
            {
                if (f == null)
                {
                    return false;
                }
                // We do not take away what the game gave this item on its own: only switch it off, and remember.
                // One that was off already stays off when undone.
                if (had == 0)
                {
                    had = f.enabled ? Disabled : Added;
                }
                f.enabled = false;
                Done[name] = had;
                return true;
            }

            // Nothing is decided now: undo what was done before.
            if (had == 0 || f == null)
            {
                return false;
            }
            // Our own Floating stays on the prefab, switched off, and its entry is kept. A later
            // float decision reuses it instead of adding a second one.
            if (had == Added)
            {
                f.enabled = false;
                enabled = false;
            }
            else
            {
                // The item's own Floating goes back on, and nothing is left to undo.
                f.enabled = true;
                Done.Remove(name);
                enabled = true;
            }
            return true;
        }
    }

    /// <summary>Run after Valheim, so the items are already loaded when the options are read.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class FloatingItemsDbPatch
    {
        private static void Postfix()
        {
            // A failure is reported once under its key and does not reach ObjectDB.Awake.
            try { FloatingItems.Apply(); }
            catch (System.Exception ex) { ErrorGuards.Once("fl:db", "Floating items: " + ex.Message); }
        }
    }
}
