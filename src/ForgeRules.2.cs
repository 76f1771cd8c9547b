/*
 * Lets a config option switch off crafting stations that have m_upgrader set. ForgeRules keeps a
 * list of those stations: the Start postfix fills it, the OnDestroy prefix empties it, and Version
 * is bumped on each change. InLocation asks whether any tracked station lies inside a location.
 * The Interact prefix and hover postfix consult Disabled to refuse use and to replace the hover
 * text.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // 屏蔽锻炉功能
    internal static class ForgeRules
    {
        private static readonly List<CraftingStation> Forges
            = new List<CraftingStation>(2);

        /// <summary>
        /// Incremented on every add or remove, so a reader can compare values to tell whether the
        /// list changed.
        /// </summary>
        internal static int Version;

        internal static bool Disabled
        {
            get
            {
                // Applies only when the option is on and this peer is the authority or the server
                // runs the mod.
                return Cfg.ForgeDisabled != null && Cfg.ForgeDisabled.Value
                    && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);
            }
        }

        internal static void Add(CraftingStation s)
        {
            // Only upgrader stations are tracked, each at most once.
            if (s == null || !s.m_upgrader || Forges.Contains(s)) return;
            Forges.Add(s);
            Version++;
        }

        internal static void Remove(CraftingStation s)
        {
            if (Forges.Remove(s)) { Version++; }
        }

        internal static bool InLocation(Location loc)
        {
            // Walks backwards so that RemoveAt on destroyed stations, which compare equal to null,
            // does not skip entries.
            for (int i = Forges.Count - 1; i >= 0; i--)
            {
                CraftingStation forge = Forges[i];
                if (forge == null) { Forges.RemoveAt(i); continue; }
                if (loc.IsInside(forge.transform.position, 0f, true)) return true;
            }
            return false;
        }

        internal static string Name(CraftingStation s)
        {
            string localized = s != null ? GameAccess.Localize(s.m_name) : "";
            // An empty result, or one still holding a $ token, counts as unresolved and is
            // replaced by the translated generic name.
            if (string.IsNullOrEmpty(localized) || localized.IndexOf('$') >= 0)
                localized = Translation.T("forge_name");
            return localized;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Start")]
    internal static class ForgeStartPatch
    {
        private static void Postfix(CraftingStation __instance)
        {
            try { ForgeRules.Add(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "OnDestroy")]
    internal static class ForgeDestroyPatch
    {
        private static void Prefix(CraftingStation __instance)
        {
            try { ForgeRules.Remove(__instance); }
            catch { }
        }
    }

    // 禁用
    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class ForgeInteractPatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user,
                                   bool repeat, ref bool __result)
        {
            if (__instance == null || !__instance.m_upgrader
                || !ForgeRules.Disabled) return true;
            // Repeat calls fail silently. Only a fresh press shows the message, and only to the
            // local player.
            if (repeat) { __result = false; return false; }
            if (user != null && user == Player.m_localPlayer)
                GameAccess.Center(Translation.T("forge_disabled_msg", ForgeRules.Name(__instance)));
            __result = false;
            return false;
        }
    }

    // 悬停文字显示已禁用
    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    internal static class ForgeHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            // Other stations, or a disabled option, keep the game's hover text.
            if (__instance == null || !__instance.m_upgrader || !ForgeRules.Disabled) return;
            __result = ForgeRules.Name(__instance) + "\n<color=#FF6B5A>"
                     + Translation.T("forge_disabled_hover") + "</color>";
        }
    }
}
