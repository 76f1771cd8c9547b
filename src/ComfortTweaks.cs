using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The "96 - Players" rules no other system applies: no encumbrance, auto pickup while
    // overweight, and the map reveal radius on land and at sea. Tick sets the reveal radius
    // every frame (it changes as the player boards or leaves a boat); the patches below make
    // the game's encumbrance test answer no where the options say so.
    internal static class ComfortTweaks
    {
        // Same rule as the other balance options: only when this peer is the authority or the
        // server runs the mod.
        internal static bool Allowed => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

        /// <summary>Set while the game's auto pickup runs.</summary>
        internal static bool InPickup;

        private static Minimap _map;
        private static float _baseRadius;

        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                _map = null;
                return;
            }
            // The game's radius is read once per map, so the percentages never compound.
            if (map != _map)
            {
                _map = map;
                _baseRadius = map.m_exploreRadius;
            }
            float pct = 100f;
            if (Allowed && Cfg.MapRevealPct != null)
            {
                pct = Cfg.MapRevealPct.Value;
                // The sailing percent applies on top of the land one. Example: 200 % and 50 % at
                // sea give the game's radius.
                if (Cfg.MapRevealSailPct != null && Player.m_localPlayer != null && Ship.GetLocalShip() != null)
                    pct *= Cfg.MapRevealSailPct.Value / 100f;
            }
            map.m_exploreRadius = _baseRadius * pct / 100f;
        }

        /// <summary>True when the weight should not count for this player right now.</summary>
        internal static bool Unburdened(Player p)
        {
            if (p == null || !Allowed) return false;
            if (Cfg.NoEncumbered != null && Cfg.NoEncumbered.Value) return true;
            return InPickup && Cfg.PickupEncumbered != null && Cfg.PickupEncumbered.Value;
        }
    }

    [HarmonyPatch(typeof(Player), "IsEncumbered")]
    internal static class ComfortEncumberedPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (!__result) return;
            try { if (ComfortTweaks.Unburdened(__instance)) __result = false; } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class ComfortPickupPatch
    {
        private static void Prefix() { ComfortTweaks.InPickup = true; }

        private static Exception Finalizer(Exception __exception)
        {
            ComfortTweaks.InPickup = false;
            return __exception;
        }
    }
}
