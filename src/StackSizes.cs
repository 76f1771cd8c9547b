/*
 * Scales the maximum stack size of stackable item kinds by percentage settings for each item type,
 * and records each kind's game size first so that repeated passes never compound. A transpiler on
 * Inventory.AddItem swaps its stack clamp for KeepSaved, so stacks saved above the current size
 * load intact. Two pollers follow the same pattern: PickupRange sets the local player's
 * auto-pickup range, and BoatSpeed scales each ship's forces and health. BoatSpeed learns of each
 * ship from a Ship.Awake postfix and keeps the ship's game values on a hidden component. The Tick
 * methods do nothing until their throttle time passes or their settings version changes.
 */
using System;
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UltimateQOL
{
    // Bulk items only: weapons, armour and tools stack to 1 and ignore this.
    internal static class StackSizes
    {
        /// <summary>
        /// Holds the game's own stack size for each shared item data, written the first time Apply
        /// sees it. Scaling always starts from this value: 50 at 200% gives 100, and a later pass
        /// at 300% gives 150, not 300.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Original =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();
        /// <summary>
        /// The database instance, its item count and Cfg.Version from the last pass. Tick runs
        /// Apply again only when one of the three differs, so a new ObjectDB, a grown item list or
        /// a settings change each trigger a pass.
        /// </summary>
        private static ObjectDB _db;
        private static int _count = -1;
        private static int _version = -1;
        /// <summary>
        /// The unscaled time before which Tick does not look again.
        /// </summary>
        private static float _next;

        internal static void Tick()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return;
            float now = Time.unscaledTime;
            // Unscaled time keeps advancing when the time scale is zero, so checks go on while the
            // game is paused.
            if (now < _next) return;
            _next = now + 2f;
            if (ReferenceEquals(db, _db) && db.m_items.Count == _count && Cfg.Version == _version) return;
            _db = db;
            _count = db.m_items.Count;
            _version = Cfg.Version;
            Apply(db);
        }

        /// <summary>
        /// Both ammo types share one setting, and any type not listed uses StackOther.
        /// </summary>
        private static IntSetting SettingFor(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Material: return Cfg.StackMaterials;
                case ItemDrop.ItemData.ItemType.Consumable: return Cfg.StackFood;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Cfg.StackAmmo;
                case ItemDrop.ItemData.ItemType.Trophy: return Cfg.StackTrophies;
                default: return Cfg.StackOther;
            }
        }

        private static void Apply(ObjectDB db)
        {
            int changed = 0;
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                // A prefab that is null or has no ItemDrop gives a null shared data and is skipped
                // below.
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                // An item given its own stack size in the item editor keeps it while that edit stands. It is
                // skipped before its size is first recorded, so an edit applied at the start is not taken as the game's.
                if (shared == null || ItemEdits.Changes(shared, "stk")) continue;
                int vanilla;
                if (!Original.TryGetValue(shared, out vanilla)) { vanilla = shared.m_maxStackSize; Original[shared] = vanilla; }
                // The test uses the recorded game size, not the current one, so an item keeps
                // being excluded or included the same way after it has been scaled.
                if (vanilla <= 1) continue;
                IntSetting setting = SettingFor(shared.m_itemType);
                // The clamp to 100–1000 means a stack never drops below the game's size. With no
                // setting, the factor is 100, which puts the game's size back.
                int percent = setting != null ? Mathf.Clamp(setting.Value, 100, 1000) : 100;
                // The product is taken in long so that a large game size times 1000 cannot
                // overflow. For example, 50 × 250 / 100 = 125, and 5000 × 1000 / 100 = 50000.
                long want = (long)vanilla * percent / 100L;
                // The result is capped at 1,000,000 and floored at the game's size. The cap only
                // applies when the game size is above 100,000 at 1000%.
                int stack = (int)System.Math.Max(vanilla, System.Math.Min(want, 1000000L));
                // Only real writes are counted, so the log line reports the kinds that actually
                // changed.
                if (shared.m_maxStackSize != stack) { shared.m_maxStackSize = stack; changed++; }
            }
            if (changed > 0) Plugin.Log("Stack sizes updated for " + changed + " item kinds.");
        }

        /// <summary>
        /// Looks up an item by prefab name. It returns the recorded game size when one exists,
        /// otherwise the current size (for example, for an item skipped because of its own edit).
        /// It returns 0 when the prefab is missing or the lookup throws.
        /// </summary>
        internal static int VanillaOf(string prefab)
        {
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData s = d != null ? d.m_itemData.m_shared : null;
                if (s == null) return 0;
                int vanilla; return Original.TryGetValue(s, out vanilla) ? vanilla : s.m_maxStackSize;
            }
            catch { return 0; }
        }

        // A saved stack is kept as it is instead of being cut to the current maximum.
        internal static int KeepSaved(int stack, int max)
        {
            // A saved count of zero or less becomes 1.
            return Mathf.Max(1, stack);
        }
    }

    /// <summary>
    /// No target is given in the attribute, so Harmony uses Prepare and TargetMethod below.
    /// </summary>
    [HarmonyPatch]
    internal static class StackLoadPatch
    {
        private static MethodBase TargetMethod()
        {
            // Matched by exact parameter list, so a game revision that changes it makes this
            // a skip rather than a wrong patch.
            return AccessTools.Method(typeof(Inventory), "AddItem",
                new System.Type[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool),
                    typeof(int), typeof(int), typeof(long), typeof(string),
                    typeof(System.Collections.Generic.Dictionary<string, string>), typeof(int), typeof(bool),
                    typeof(bool), typeof(bool) });
        }

        /// <summary>
        /// Returning false makes Harmony skip this class when the exact overload is not found,
        /// instead of throwing.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        // Replaces the first Mathf.Min against m_maxStackSize; if none is found the clamp stays
        // and a warning is logged.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo f = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_maxStackSize");
            MethodInfo min = AccessTools.Method(typeof(Mathf), "Min", new System.Type[] { typeof(int), typeof(int) });
            // KeepSaved has the same shape as Mathf.Min(int, int): two ints in and one int out.
            // Swapping only the call operand therefore leaves the IL stack balanced.
            MethodInfo keep = AccessTools.Method(typeof(StackSizes), "KeepSaved");
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            bool hit = false;
            // The scan starts at index 1 because each match also checks the instruction before it,
            // and it stops at the first match.
            for (int i = 1; i < list.Count && !hit; i++)
            {
                // The pattern is a load of m_maxStackSize followed directly by the call to
                // Mathf.Min, which is the clamp that cuts a loaded stack.
                if (min != null && f != null && list[i].Calls(min) && list[i - 1].LoadsField(f, false))
                {
                    list[i].operand = keep;
                    hit = true;
                }
            }
            if (!hit) Plugin.Warn("Stack sizes: the game's inventory loading changed; stacks above the size may be cut when loading.");
            return list;
        }
    }

    /// <summary>
    /// Keeps the local player's own pickup range, captured whenever the player object changes. It
    /// applies the configured range from 1 to 20, or puts the captured value back when the setting
    /// is 0 or less.
    /// </summary>
    internal static class PickupRange
    {
        private static float _vanilla = -1f;
        private static Player _player;
        private static float _next;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _player = null; return; }
            // The half-second throttle is bypassed when the player object changed, so a new
            // character is handled on its first tick.
            float now = Time.unscaledTime; if (now < _next && ReferenceEquals(p, _player)) return; _next = now + 0.5f;
            if (!ReferenceEquals(p, _player)) { _player = p; _vanilla = p.m_autoPickupRange; }
            int want = Cfg.PickupRange != null ? Cfg.PickupRange.Value : 0;
            // For example, a setting of 30 gives 20, and 0 gives the captured range. The range > 0
            // check skips the write if that captured range was not positive.
            float range = want > 0 ? Mathf.Clamp(want, 1, 20) : _vanilla;
            if (range > 0f && !Mathf.Approximately(p.m_autoPickupRange, range)) p.m_autoPickupRange = range;
        }
    }

    internal static class BoatSpeed
    {
        private static readonly List<Ship> Ships = new List<Ship>();
        private static int _version = -1;
        /// <summary>
        /// ZDO keys: the game's health key, and a key for the full health that the stored health
        /// was last measured against.
        /// </summary>
        private static readonly int HHealth = StringExtensionMethods.GetStableHashCode("health");
        private static readonly int HFull = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.boatfull");
        private static float _healthCheck;

        internal static IntSetting HealthFor(string prefab)
        {
            if (prefab == "Raft") return Cfg.BoatHpRaft;
            if (prefab == "Karve") return Cfg.BoatHpKarve;
            if (prefab == "VikingShip") return Cfg.BoatHpLongship;
            if (prefab == "VikingShip_Ashlands") return Cfg.BoatHpDrakkar;
            return Cfg.BoatHpOther;
        }

        /// <summary>
        /// Reads the health of the named network prefab, or 0 when the scene, the prefab or its
        /// WearNTear is missing.
        /// </summary>
        internal static float GameHealth(string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject go = scene != null ? scene.GetPrefab(prefab) : null;
            WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
            return wear != null ? wear.m_health : 0f;
        }

        internal static IntSetting SettingFor(string prefab)
        {
            if (prefab == "Raft") return Cfg.BoatRaft;
            if (prefab == "Karve") return Cfg.BoatKarve;
            if (prefab == "VikingShip") return Cfg.BoatLongship;
            if (prefab == "VikingShip_Ashlands") return Cfg.BoatDrakkar;
            return Cfg.BoatOther;
        }

        /// <summary>
        /// The Original component marks a ship as registered, so a second Awake call is ignored. It
        /// is disabled, stores the ship's game values before any change, and lets Apply always
        /// scale from those values.
        /// </summary>
        internal static void OnAwake(Ship ship)
        {
            if (ship == null || ship.GetComponent<Original>() != null) return;
            Original o = ship.gameObject.AddComponent<Original>();
            o.enabled = false;
            o.Sail = ship.m_sailForceFactor;
            o.Back = ship.m_backwardForce;
            o.Drag = ship.m_dampingForward;
            o.Impact = ship.m_waterImpactDamage;
            o.UpsideDown = ship.m_upsideDownDmg;
            o.Body = ship.GetComponent<WearNTear>();
            o.View = ship.GetComponent<ZNetView>();
            o.Prefab = Utils.GetPrefabName(ship.gameObject);
            if (o.Body != null) o.Health = o.Body.m_health;
            // Unity's == null is true for destroyed ships, so entries for boats that have gone are
            // pruned here before the new one is added.
            for (int i = Ships.Count - 1; i >= 0; i--) if (Ships[i] == null) Ships.RemoveAt(i);
            Ships.Add(ship);
            Apply(ship, o);
        }

        /// <summary>
        /// Health is enforced on every ship each 2 seconds, while speed, drag and damage are only
        /// reapplied when Cfg.Version changes.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now >= _healthCheck && Ships.Count > 0)
            {
                _healthCheck = now + 2f;
                for (int i = 0; i < Ships.Count; i++)
                {
                    Ship ship = Ships[i];
                    Original o = ship != null ? ship.GetComponent<Original>() : null;
                    if (o != null) ApplyHealth(ship, o);
                }
            }
            if (Cfg.Version == _version) return;
            _version = Cfg.Version;
            for (int i = Ships.Count - 1; i >= 0; i--)
            {
                Ship ship = Ships[i];
                if (ship == null) { Ships.RemoveAt(i); continue; }
                Apply(ship, ship.GetComponent<Original>());
            }
        }

        private static void ApplyHealth(Ship ship, Original o)
        {
            // The method does nothing when the ship has no WearNTear or its game health was never
            // read.
            if (o.Body == null || o.Health <= 0f) return;
            IntSetting health = HealthFor(o.Prefab ?? Utils.GetPrefabName(ship.gameObject));
            // Health allows 10–1000%, so it can also go below the game value. For example, 1000 at
            // 50% gives 500.
            int percent = health != null ? Mathf.Clamp(health.Value, 10, 1000) : 100;
            float target = o.Health * percent / 100f;
            if (!Mathf.Approximately(o.Body.m_health, target)) o.Body.m_health = target;
            ZNetView view = o.View;
            // Only the owner of the ship's network object writes its stored health.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            // The full value defaults to the game health. When the target differs, the current
            // health is rescaled to keep the same fraction. For example, full 1000, current 400
            // and target 2000 give 800. The clamp's lower bound of 1 keeps a damaged ship above
            // zero, and a missing stored health (-1) only updates the full value.
            float full = zdo.GetFloat(HFull, o.Health);
            if (Mathf.Abs(full - target) < 0.01f) return;
            float now = zdo.GetFloat(HHealth, -1f);
            if (now >= 0f && full > 0f)
                zdo.Set(HHealth, Mathf.Clamp(now / full * target, 1f, target));
            zdo.Set(HFull, target);
        }

        private static void Apply(Ship ship, Original o)
        {
            if (o == null) return;
            ApplyHealth(ship, o);
            IntSetting setting = SettingFor(Utils.GetPrefabName(ship.gameObject));
            int percent = setting != null ? Mathf.Clamp(setting.Value, 100, 1000) : 100;
            int row = Cfg.BoatRowing != null ? Mathf.Clamp(Cfg.BoatRowing.Value, 100, 500) : 100;
            bool quieter = Cfg.BoatNoWaveDamage != null && Cfg.BoatNoWaveDamage.Value;
            // One packed key replaces three comparisons (speed, rowing, wave damage).
            int state = (percent * 1000 + row * 2) + (quieter ? 1 : 0);
            // Because rowing × 2 lies between 200 and 1000 and is even, each combination gives a
            // distinct number. For example, 150%, rowing 200 and quieter give 150401. Since
            // Applied starts at -1, the first call always writes.
            if (state != o.Applied)
            {
                o.Applied = state;
                float f = percent / 100f;
                ship.m_sailForceFactor = o.Sail * f;
                // Backward force grows with both the speed factor and the rowing factor.
                ship.m_backwardForce = o.Back * f * (row / 100f);
                // Forward damping is divided by the factor, so 200% halves it.
                ship.m_dampingForward = o.Drag / f;
                ship.m_waterImpactDamage = quieter ? 0f : o.Impact;
                ship.m_upsideDownDmg = quieter ? 0f : o.UpsideDown;
            }
            // The sail is hidden only when PfOn and PfHideSail are both set. Otherwise it is
            // shown.
            int shown = Cfg.PfOn != null && Cfg.PfOn.Value && Cfg.PfHideSail != null && Cfg.PfHideSail.Value ? 0 : 1;
            if (shown != o.SailShown && ship.m_sailObject != null)
            {
                // -1 means no real state seen yet, and a visible rig needs no work yet.
                if (o.SailShown < 0 && shown == 1) { o.SailShown = 1; return; }
                o.SailShown = shown;
                // Only on a change of state, not on every tick.
                Renderer[] rr = ship.m_sailObject.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rr.Length; i++) rr[i].enabled = shown == 1;
            }
        }

        /// <summary>
        /// Lives on the ship's GameObject, so it is destroyed with the ship. Applied and SailShown
        /// start at -1 to mean nothing applied yet, and Health at -1 to mean not read.
        /// </summary>
        private sealed class Original : MonoBehaviour
        {
            internal float Sail, Back, Drag, Impact, UpsideDown;
            internal WearNTear Body;
            internal ZNetView View;
            internal string Prefab;
            internal int Applied = -1;
            internal float Health = -1f;
            internal int SailShown = -1;
        }
    }

    /// <summary>
    /// Exceptions are logged as warnings here instead of propagating into Ship.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class BoatSpeedAwakePatch
    {
        private static void Postfix(Ship __instance)
        {
            try { BoatSpeed.OnAwake(__instance); }
            catch (Exception ex) { Plugin.Warn("Boat speed: " + ex.Message); }
        }
    }
}
