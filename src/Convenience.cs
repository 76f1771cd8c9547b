using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    // Achievements are earned on the client, so this is a client-only switch.
    // The game has its own blanket: once anything cheated it never gives another achievement.
    // These let real cheats be told apart from the rest.
    internal static class AchievementGate
    {
        private static int _frame = -1;
        private static bool _cache;

        internal static bool Active
        {
            get { return Cfg.AchievementsAllowed != null && Cfg.AchievementsAllowed.Value; }
        }

        internal static bool Anyway
        {
            // Needs Active as well, so it never applies on its own.
            get { return Active && Cfg.AchievementsAnyway != null && Cfg.AchievementsAnyway.Value; }
        }

        // Whether this character really did use a cheat: the profile's own flag, or a
        // cheated item in the inventory. Worked out once a frame.
        internal static bool RealCheats()
        {
            // Cached per frame number, so several checks in one frame cost one profile read and
            // one inventory scan.
            int f = UnityEngine.Time.frameCount;
            if (f == _frame) return _cache;
            _frame = f;
            bool profile = false;
            Game game = Game.instance;
            if (game != null) { PlayerProfile p = game.GetPlayerProfile(); if (p != null) profile = p.m_usedCheats; }
            bool gear = false;
            Player me = Player.m_localPlayer;
            if (me != null) { Inventory inv = me.GetInventory(); if (inv != null) gear = inv.AnyCheatedItem(); }
            _cache = profile || gear;
            return _cache;
        }
    }

    [HarmonyPatch(typeof(Achievements), "IsCheatedAtAll")]
    internal static class AchievementsCheated
    {
        static void Postfix(ref bool __result)
        {
            // With the switch on, only the profile flag and cheated gear count as cheating.
            // Anything else the game would count is ignored.
            try { if (AchievementGate.Active) __result = AchievementGate.RealCheats(); }
            catch { }
        }
    }

    // The separate flag the game checks when it hands an achievement out, cleared while
    // this is on.
    [HarmonyPatch(typeof(Achievements), "IsWorldCheated")]
    internal static class AchievementsWorld
    {
        static void Postfix(ref bool __result)
        {
            // Forced false whatever the world records, for as long as Active is on.
            try { if (AchievementGate.Active) __result = false; }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Achievements), "CanGetAchievements")]
    internal static class AchievementsCan
    {
        static void Postfix(ref bool __result)
        {
            // Forced true only with Anyway on. Otherwise the game's answer stands.
            try { if (AchievementGate.Anyway) __result = true; }
            catch { }
        }
    }

    // Tombstones (Container.CheckAccess on a TombStone): only the owner can open it.
    [HarmonyPatch(typeof(Container), "CheckAccess")]
    internal static class TombstoneAccess
    {
        private static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            try
            {
                // Only narrows access: a refusal from the game is never turned into a grant.
                if (!__result || Cfg.TombOwnerOnly == null || !Cfg.TombOwnerOnly.Value) return;
                if (__instance == null || __instance.GetComponent<TombStone>() == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                long owner = nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
                // An owner of 0 means none was recorded, and then the game's own answer stands.
                if (owner != 0L && owner != playerID) __result = false;
            }
            catch { }
        }
    }

    // A map pin is just a Minimap.PinData in a list (m_pins), added by AddPin and removed
    // by RemovePin, which also drops it from the minimap display. Reflection reaches the
    // list, and RemovePin does the rest properly. Emptying your own tombstone removes the
    // nearest death pin.
    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    internal static class TombstoneClearsMark
    {
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        private const float Radius = 12f;

        private static void Prefix(TombStone __instance)
        {
            try
            {
                if (Cfg.TombClearsPin == null || !Cfg.TombClearsPin.Value || __instance == null) return;
                Minimap map = Minimap.instance;
                Game game = Game.instance;
                if (map == null || game == null || game.GetPlayerProfile() == null || PinsField == null) return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                long owner = nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
                // A pin is cleared only when the local player empties their own tombstone, matched
                // against the local profile's id.
                if (owner == 0L || owner != game.GetPlayerProfile().GetPlayerID()) return;

                List<Minimap.PinData> pins = PinsField.GetValue(map) as List<Minimap.PinData>;
                if (pins == null) return;
                Vector3 tp = __instance.transform.position;
                Minimap.PinData nearest = null;
                // Starting at the radius means only death pins closer than 12 m count. The nearest
                // one wins, and at most one pin is removed.
                float best = Radius;
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null || pin.m_type != Minimap.PinType.Death) continue;
                    // Height is ignored: the distance is measured flat, on x and z only.
                    float d = Vector3.Distance(new Vector3(pin.m_pos.x, 0f, pin.m_pos.z),
                                               new Vector3(tp.x, 0f, tp.z));
                    if (d < best) { best = d; nearest = pin; }
                }
                if (nearest != null) map.RemovePin(nearest);
            }
            catch { }
        }
    }
}
