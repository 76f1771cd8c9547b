using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Disable Forges: every station with m_upgrader set counts as a forge.
    //
    // Live forges are tracked in a list so location checks need no scene search.
    internal static class ForgeRules
    {
        /// <summary>
        /// Holds only stations with m_upgrader set; capacity 2 is just the starting size.
        /// </summary>
        private static readonly List<CraftingStation> Forges = new List<CraftingStation>(2);

        // Bumped whenever the list changes, so callers can cache against it.
        internal static int Version;

        internal static bool Disabled
        {
            // Needs the option on and either local authority or a server that also runs the mod.
            get { return Cfg.ForgeDisabled != null && Cfg.ForgeDisabled.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); }
        }

        internal static void Add(CraftingStation s)
        {
            // Non-upgrader stations and duplicates are ignored, so Version changes only on a real
            // addition.
            if (s == null || !s.m_upgrader || Forges.Contains(s)) return;
            Forges.Add(s);
            Version++;
        }

        internal static void Remove(CraftingStation s)
        {
            if (Forges.Remove(s)) Version++;
        }

        internal static bool InLocation(Location loc)
        {
            // Iterates backwards so RemoveAt does not skip the next entry. Destroyed stations are
            // pruned as they are met.
            for (int i = Forges.Count - 1; i >= 0; i--)
            {
                CraftingStation s = Forges[i];
                if (s == null) { Forges.RemoveAt(i); continue; }
                if (loc.IsInside(s.transform.position, 0f, true)) return true;
            }
            return false;
        }

        // The station's localized name, or the generic forge name.
        internal static string Name(CraftingStation s)
        {
            string n = s != null ? GameAccess.Localize(s.m_name) : "";
            // Falls back to the generic name when localization gives nothing or leaves a '$'
            // token.
            return (string.IsNullOrEmpty(n) || n.IndexOf('$') >= 0) ? Translation.T("forge_name") : n;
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
        /// <summary>
        /// A prefix, so the station leaves the list before it is destroyed.
        /// </summary>
        private static void Prefix(CraftingStation __instance)
        {
            try { ForgeRules.Remove(__instance); }
            catch { }
        }
    }

    // A disabled forge refuses use and tells the local player why.
    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class ForgeInteractPatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
        {
            if (__instance == null || !__instance.m_upgrader || !ForgeRules.Disabled) return true;

            // Repeats from a held key are refused silently, so the message shows once per press.
            if (repeat) { __result = false; return false; }

            if (user != null && user == Player.m_localPlayer)
                GameAccess.Center(Translation.T("forge_disabled_msg", ForgeRules.Name(__instance)));

            __result = false;
            return false;
        }
    }

    // Hover: the prompt names the Forge and marks the lockout.
    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    internal static class ForgeHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            if (__instance == null || !__instance.m_upgrader || !ForgeRules.Disabled) return;
            // Replaces the whole prompt, so vanilla's use hint is not shown while the forge is
            // disabled.
            try { __result = ForgeRules.Name(__instance) + "\n<color=#FF6B5A>" + Translation.T("forge_disabled_hover") + "</color>"; }
            catch (System.Exception e) { ErrorGuards.Once("p:ForgeHover", "Forge hover: " + e.Message); }
        }
    }
}
