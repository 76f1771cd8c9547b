/*
 * Hooks game methods with Harmony to add rules on top of the game's own behaviour. Each dropped
 * item is handed to the two ground trackers as it starts. Console commands named in the
 * blocked-commands setting are refused and hidden unless the local player is an admin or host with
 * cheats on. When enabled, the achievement cheat checks are replaced by a per-frame check of
 * actual cheat use. Tombstones can be limited to their owner, and emptying one removes the owner's
 * nearest death pin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Dropped items are tracked as they start, rather than by scanning the
    // game's own item list every frame.
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class ItemDropStartPatch
    {
        /// <summary>
        /// Runs after the game's own Start, so the item is already set up when the trackers see it;
        /// an exception in GroundCleanup.Track also skips GroundSweep.Track for that item.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            try { GroundCleanup.Track(__instance); GroundSweep.Track(__instance); }
            catch (Exception ex) { Plugin.Warn("Ground item tracking skipped: " + ex.Message); }
        }
    }

    /// <summary>
    /// Keeps a cached set of blocked command names, parsed from the config string and rebuilt only
    /// when that string changes.
    /// </summary>
    internal static class CommandBlock
    {
        private static string _source;

        /// <summary>
        /// Normalises a name for comparison: " /Save " trims to "/Save", loses the slash to "Save",
        /// then lower-cases to "save"; null or empty gives "".
        /// </summary>
        internal static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Trim().TrimStart('/').Trim().ToLowerInvariant();
        }

        internal static List<string> List()
        {
            return Parse(Cfg.BlockedCommands != null ? Cfg.BlockedCommands.Value : "");
        }

        /// <summary>
        /// Cleans each comma-separated part and drops empties, names containing a space, and
        /// duplicates, stopping at 100 names; "kill, /Kill ,god mode,,fly" gives ["kill", "fly"].
        /// </summary>
        internal static List<string> Parse(string text)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(text)) return list;
            var parts = text.Split(',');
            for (int i = 0; i < parts.Length && list.Count < 100; i++)
            {
                var name = Clean(parts[i]);
                if (name.Length > 0 && name.IndexOf(' ') < 0 && !list.Contains(name)) list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// String == compares by value, so only a changed setting rebuilds; _source starts null, so
        /// the first call always rebuilds, even when the setting is empty.
        /// </summary>
        private static void Refresh()
        {
            var source = Cfg.BlockedCommands != null ? Cfg.BlockedCommands.Value : "";
            if (source == _source) return;
            _source = source;
            Names.Clear();
            var list = List();
            for (int i = 0; i < list.Count; i++) Names.Add(list[i]);
        }

        /// <summary>An admin with cheats switched on keeps them.</summary>
        private static bool Exempt()
        {
            var net = ZNet.instance;
            if (net == null) return false;
            bool admin;
            // Any failure of the admin query counts as not exempt, so the block stays in force.
            try { admin = net.LocalPlayerIsAdminOrHost(); } catch { return false; }
            if (!admin) return false;
            // Only counts when cheats are actually on in the console.
            try
            {
                // Reads the Terminal cheat state by reflection, first as a static bool field named
                // m_cheat, otherwise as a static bool property CheatsEnabled; if neither matches
                // or reading throws, the admin is not exempt.
                if (CheatFlag != null && CheatFlag.IsStatic && CheatFlag.FieldType == typeof(bool))
                    return (bool)CheatFlag.GetValue(null);
                if (CheatProperty != null && CheatProperty.GetGetMethod() != null && CheatProperty.GetGetMethod().IsStatic
                    && CheatProperty.PropertyType == typeof(bool))
                    return (bool)CheatProperty.GetValue(null, null);
            }
            catch { }
            return false;
        }

        internal static bool IsBlocked(string command)
        {
            // Refreshing on every check lets config edits take effect on the next command; Exempt
            // runs only for listed names, so ordinary commands skip the reflection.
            Refresh();
            if (Names.Count == 0) return false;
            if (!Names.Contains(Clean(command))) return false;
            return !Exempt();
        }

        /// <summary>
        /// Ordinal comparison is enough because Clean already lower-cases every entry.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Either member may be absent and come back null; Exempt checks both before use.
        /// </summary>
        private static readonly FieldInfo CheatFlag = AccessTools.Field(typeof(Terminal), "m_cheat");
        private static readonly PropertyInfo CheatProperty = AccessTools.Property(typeof(Terminal), "CheatsEnabled");
    }

    [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
    internal static class CommandBlockRun
    {
        /// <summary>
        /// Returning false skips TryRunCommand, so a blocked command never runs and only the
        /// refusal line is printed; only the first space-separated word is checked, so "god 1" is
        /// checked as "god". Any exception lets the command run.
        /// </summary>
        private static bool Prefix(Terminal __instance, string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return true;
                var first = text.Split(new[] { ' ' })[0];
                if (!CommandBlock.IsBlocked(first)) return true;
                if (__instance != null) __instance.AddString(Translation.T("bc_blocked", first.ToLowerInvariant()));
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Terminal.ConsoleCommand), "ShowCommand")]
    internal static class CommandBlockShow
    {
        private static void Postfix(Terminal.ConsoleCommand __instance, ref bool __result)
        {
            // A blocked command reports itself as not shown; an already false result is left
            // alone.
            try { if (__result && __instance != null && CommandBlock.IsBlocked(__instance.Command)) __result = false; }
            catch { }
        }
    }

    // Achievements judged on cheats really used, when wanted.
    internal static class AchievementGate
    {
        /// <summary>
        /// _cache and _frame hold the last result and the frame it was computed on; _frame starts
        /// at -1, so the first call always computes.
        /// </summary>
        private static bool _cache;
        internal static bool Active { get { return Cfg.AchievementsAllowed != null && Cfg.AchievementsAllowed.Value; } }
        /// <summary>
        /// Anyway needs Active as well, so it can never apply on its own.
        /// </summary>
        internal static bool Anyway { get { return Active && Cfg.AchievementsAnyway != null && Cfg.AchievementsAnyway.Value; } }

        // Cheats really used: the profile's flag or a cheated item in the
        // inventory. Worked out once per frame.
        internal static bool RealCheats()
        {
            int frame = Time.frameCount;
            // Later calls in the same frame return the cached value, so several achievement checks
            // per frame read the profile and inventory only once.
            if (frame == _frame) return _cache;
            _frame = frame;
            bool d = false;
            var game = Game.instance;
            if (game != null)
            {
                var profile = game.GetPlayerProfile();
                if (profile != null) d = profile.m_usedCheats;
            }
            bool i = false;
            var p = Player.m_localPlayer;
            if (p != null)
            {
                var inv = p.GetInventory();
                if (inv != null) i = inv.AnyCheatedItem();
            }
            // Cheating counts if either source shows it; with no game or no local player, that
            // source counts as clean.
            _cache = d || i;
            return _cache;
        }
        private static int _frame = -1;
    }

    [HarmonyPatch(typeof(Achievements), "IsCheatedAtAll")]
    internal static class AchievementsCheated
    {
        private static void Postfix(ref bool __result)
        {
            // With the gate off, the game's own verdict stands.
            try { if (AchievementGate.Active) __result = AchievementGate.RealCheats(); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Achievements), "IsWorldCheated")]
    internal static class AchievementsWorld
    {
        private static void Postfix(ref bool __result)
        {
            // While active, the world itself is never reported as cheated; only RealCheats
            // decides.
            try { if (AchievementGate.Active) __result = false; }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Achievements), "CanGetAchievements")]
    internal static class AchievementsCan
    {
        private static void Postfix(ref bool __result)
        {
            // Forces achievements to be allowed only when both settings are on; otherwise the
            // game's answer stands.
            try { if (AchievementGate.Anyway) __result = true; }
            catch { }
        }
    }

    // ==================================================================
    //  Tombstones: only the owner may open one, and emptying it removes
    //  the owner's death pin.
    // ==================================================================
    [HarmonyPatch(typeof(Container), "CheckAccess")]
    internal static class TombstoneAccess
    {
        private static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            try
            {
                // Only narrows access: a denial stays a denial, and an allowed result is turned
                // down only for a tombstone whose owner id is set and differs from the asking
                // player. An owner of 0 leaves it open to all.
                if (!__result || Cfg.TombOwnerOnly == null || !Cfg.TombOwnerOnly.Value) return;
                if (__instance == null || __instance.GetComponent<TombStone>() == null) return;
                var nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                long owner = nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
                if (owner != 0L && owner != playerID) __result = false;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    internal static class TombstoneClearsMark
    {
        private const float Radius = 12f;
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        private static void Prefix(TombStone __instance)
        {
            try
            {
                if (Cfg.TombClearsPin == null || !Cfg.TombClearsPin.Value || __instance == null) return;
                var map = Minimap.instance;
                var game = Game.instance;
                if (map == null || game == null || game.GetPlayerProfile() == null || PinsField == null) return;
                var nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                long owner = nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
                // Only the owner's own client removes a pin, matched against its own profile's
                // player id.
                if (owner == 0L || owner != game.GetPlayerProfile().GetPlayerID()) return;
                var pins = PinsField.GetValue(map) as List<Minimap.PinData>;
                if (pins == null) return;
                var pos = __instance.transform.position;
                Minimap.PinData nearest = null;
                // Starting at Radius means a pin counts only when strictly under 12 m away, and
                // the nearest wins. Height is ignored: a pin at (3, 50, 4) and a tombstone at (0,
                // 0, 0) are 5 m apart and match.
                float best = Radius;
                for (int i = 0; i < pins.Count; i++)
                {
                    var pin = pins[i];
                    if (pin == null || pin.m_type != Minimap.PinType.Death) continue;
                    float dist = Vector3.Distance(new Vector3(pin.m_pos.x, 0f, pin.m_pos.z), new Vector3(pos.x, 0f, pos.z));
                    if (dist < best) { best = dist; nearest = pin; }
                }
                // At most one death pin is removed per emptied tombstone.
                if (nearest != null) map.RemovePin(nearest);
            }
            catch { }
        }
    }
}
