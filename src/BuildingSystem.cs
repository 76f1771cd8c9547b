using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Area repair with the hammer, and the deep-north placement rule.
    //
    // A hammer repair that succeeds on one piece repairs every damaged piece in range as well, nearest
    // first, for as long as the player has the stamina, eitr and tool durability to pay for each. Pieces
    // whose crafting station is out of reach, or that sit in a private area the player can't access,
    // are counted as blocked.

    internal static class BuildingSystem
    {
        // Whether each crafting station is in range of the player, asked once per repair turn.
        static readonly Dictionary<string, bool> StationInRange = new Dictionary<string, bool>(System.StringComparer.Ordinal);

        // The game's own stamina cost for one build or repair action.
        static readonly MethodInfo BuildStamina = GameAccess.FindMethod(typeof(Player), "GetBuildStamina");

        // The pieces in range, sorted once by distance so a repair that runs out part-way keeps the nearest.
        static readonly List<KeyValuePair<float, WearNTear>> Near = new List<KeyValuePair<float, WearNTear>>(64);

        /// <summary>
        /// Blocked: station out of range or no private-area access. Tired: reachable damaged pieces
        /// left after stamina, eitr or durability ran out.
        /// </summary>
        internal struct Result { internal int Repaired; internal int Blocked; internal int Tired; }

        /// <summary>
        /// Zero when the method is missing, throws or returns no float; negative values clamp to 0,
        /// and 0 means no stamina is charged.
        /// </summary>
        static float RepairStamina(Player player)
        {
            try
            {
                if (BuildStamina == null) return 0f;
                object v = BuildStamina.Invoke(player, null);
                return v is float ? Mathf.Max(0f, (float)v) : 0f;
            }
            catch { return 0f; }
        }

        // Repairs every damaged piece within `Cfg.RepairAllRange` of `center`, except `skip` (the one the
        // game already repaired), nearest first.
        internal static Result RepairAround(Player player, Vector3 center, WearNTear skip)
        {
            Result r = new Result();
            if (player == null) return r;
            Vector3 playerPos = player.transform.position;
            float range = Cfg.RepairAllRange.Value;
            // Squared to compare with sqrMagnitude directly; a range of 10 gives 100.
            float rangeSq = range * range;

            StationInRange.Clear();
            Near.Clear();
            List<WearNTear> all = WearNTear.GetAllInstances();
            for (int i = 0; i < all.Count; i++)
            {
                WearNTear wear = all[i];
                if (wear == null || wear == skip) continue;
                float dsq = (wear.transform.position - center).sqrMagnitude;
                if (dsq > rangeSq) continue;
                Near.Add(new KeyValuePair<float, WearNTear>(dsq, wear));
            }
            // Sorting by squared distance gives the same order as by distance.
            Near.Sort(delegate (KeyValuePair<float, WearNTear> a, KeyValuePair<float, WearNTear> b) { return a.Key.CompareTo(b.Key); });

            // The tool's costs are read once; nothing a repair does changes them.
            float buildStamina = RepairStamina(player);
            ItemDrop.ItemData tool = player.RightItem;
            float eitr = tool != null && tool.m_shared != null && tool.m_shared.m_attack != null
                ? tool.m_shared.m_attack.m_attackEitr : 0f;
            bool tired = false;
            for (int i = 0; i < Near.Count; i++)
            {
                WearNTear wear = Near[i].Value;
                if (wear == null) continue;
                Vector3 p = wear.transform.position;
                float health;
                try { health = wear.GetHealthPercentage(); } catch { continue; }
                // Pieces at 99.9% health or more are skipped and counted in no tally.
                if (health >= 0.999f) continue; // sound structures are the common case
                Piece piece = wear.GetComponent<Piece>();
                // The station check comes before the access check; a piece failing either counts
                // as Blocked once.
                if (piece != null && piece.m_craftingStation != null
                    && !StationOk(piece.m_craftingStation.m_name, playerPos))
                    { r.Blocked += 1; continue; }
                bool access;
                // An access check that throws counts as no access.
                try { access = PrivateArea.CheckAccess(p, 0f, false, false); } catch { access = false; }
                if (!access) { r.Blocked += 1; continue; }

                // Once tired, the check is not repeated; every later reachable damaged piece
                // counts as Tired.
                if (!tired)
                {
                    // A worn-out tool, or too little stamina or eitr, ends the turn; the rest count as tired.
                    bool worn = tool != null && tool.m_shared != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f;
                    // Costs are checked before the repair but paid only after Repair succeeds.
                    if (worn || (buildStamina > 0f && !player.HaveStamina(buildStamina))
                             || (eitr > 0f && !player.HaveEitr(eitr)))
                        tired = true;
                }
                if (tired) { r.Tired += 1; continue; }

                try
                {
                    // A repair the piece refuses costs nothing and is not counted.
                    if (!wear.Repair()) continue;
                    r.Repaired += 1;
                    if (buildStamina > 0f) player.UseStamina(buildStamina);
                    if (eitr > 0f) player.UseEitr(eitr);
                    if (tool != null && tool.m_shared != null && tool.m_shared.m_useDurability)
                        tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }
                catch { }
            }
            // Both are per-turn: station ranges are re-asked next turn, and no pieces stay
            // referenced.
            Near.Clear(); StationInRange.Clear();
            return r;
        }

        /// <summary>
        /// One lookup per station name per turn; a lookup that throws counts as out of range and is
        /// cached as such.
        /// </summary>
        static bool StationOk(string station, Vector3 playerPos)
        {
            bool ok;
            if (StationInRange.TryGetValue(station, out ok)) return ok;
            try { ok = CraftingStation.HaveBuildStationInRange(station, playerPos) != null; }
            catch { ok = false; }
            StationInRange[station] = ok;
            return ok;
        }

        // Only the local player's own repairs, and only when area repair is switched on.
        [HarmonyPatch(typeof(Player), "Repair")]
        static class PlayerRepairPatch
        {
            static void Prefix(Player __instance)
            {
                // Cleared first so a piece from an earlier call is never taken as this call's.
                _repaired = null;
                _inHammerRepair = Cfg.RepairAllEnabled.Value && __instance == Player.m_localPlayer;
            }
            static void Postfix(Player __instance)
            {
                if (!_inHammerRepair) return;
                // Cleared before RepairAround, so its own wear.Repair calls are not captured as
                // the game's piece.
                _inHammerRepair = false;
                WearNTear hit = _repaired;
                _repaired = null;
                if (hit == null) return;
                Result r = RepairAround(__instance, hit.transform.position, hit);
                // Nothing damaged nearby means no message. Tired takes precedence over Blocked.
                if (r.Repaired == 0 && r.Blocked == 0 && r.Tired == 0) return;
                if (r.Tired > 0) GameAccess.Message(Translation.T("repair_bulk_tired", r.Repaired, r.Tired));
                else if (r.Blocked > 0) GameAccess.Message(Translation.T("repair_bulk_blocked", r.Repaired, r.Blocked));
                else GameAccess.Message(Translation.T("repair_bulk", r.Repaired));
            }
            /// <summary>
            /// Clears the flag even when Repair throws, so later repairs from elsewhere are not
            /// captured.
            /// </summary>
            static Exception Finalizer(Exception __exception) { _inHammerRepair = false; return __exception; }
        }

        // Which piece the game's own repair fixed.
        [HarmonyPatch(typeof(WearNTear), "Repair")]
        static class WearRepairPatch
        {
            static void Postfix(WearNTear __instance, bool __result)
            {
                // Only the first successful repair inside the hammer call is kept.
                if (_inHammerRepair && __result && _repaired == null) _repaired = __instance;
            }
        }

        static bool _inHammerRepair;
        static WearNTear _repaired;
    }

    /// <summary>
    /// First, so m_onlyInBiome is set before other prefixes on this method read it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    [HarmonyPriority(Priority.First)]
    static class DeepNorthBuildRule
    {
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeRef();
        static int _ghostId;
        static BoolSetting _rule;
        static Piece _piece;
        /// <summary>
        /// The piece's own biome restriction, restored whenever the rule is off.
        /// </summary>
        static Heightmap.Biome _original;

        static AccessTools.FieldRef<Player, GameObject> SafeRef()
        {
            try { return AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost"); }
            catch { return null; }
        }

        static void Prefix(Player __instance)
        {
            // This runs every frame, so the rule is looked up only when the ghost changes.
            try
            {
                if (Ghost == null || __instance == null || __instance != Player.m_localPlayer) return;
                GameObject ghost = Ghost(__instance);
                // Forget the cached ghost so the next one is looked up afresh.
                if (ghost == null) { _ghostId = 0; _rule = null; _piece = null; return; }
                int id = ghost.GetInstanceID();
                if (id != _ghostId)
                {
                    _ghostId = id;
                    _rule = Cfg.DeepNorthRuleFor(ghost);
                    _piece = _rule != null ? ghost.GetComponent<Piece>() : null;
                    // Read only on a new ghost, before this prefix has changed the field.
                    if (_piece != null) _original = _piece.m_onlyInBiome;
                }
                if (_rule == null || _piece == null) return;
                // Applied every frame, so toggling the setting takes effect without switching
                // pieces.
                _piece.m_onlyInBiome = _rule.Value ? Heightmap.Biome.DeepNorth : _original;
            }
            catch { }
        }
    }
}
