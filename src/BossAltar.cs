using HarmonyLib;

namespace UltimateQOL
{
    /// <summary>
    /// Boss records at the summoning altar: a hover hint naming the records key, and interacting with that key
    /// held opens the records for the altar's boss instead of the altar itself.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    internal static class BossRecordsBowlHoverPatch
    {
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            try
            {
                // With records off or no boss on the altar, the hover text stays unchanged.
                if (!BossScore.RecordsOn || __instance == null || __instance.m_bossPrefab == null) { return; }
                // An empty hover text stays empty, so the hint never shows on its own.
                if (string.IsNullOrEmpty(__result)) { return; }
                __result = __result + BossAltar.HoverLine();
            }
            catch (System.Exception ex) { Plugin.Warn("Boss records (altar hover): " + ex.Message); }
        }
    }

    // Skips the vanilla interaction when the records key is held at an altar.
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class BossRecordsInteractPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips Player.Interact. On an exception it returns
        /// true, so the normal interaction still runs.
        /// </summary>
        private static bool Prefix(Player __instance, UnityEngine.GameObject go, bool hold)
        {
            try { return !BossAltar.TryOpenFrom(__instance, go, hold); }
            catch (System.Exception ex) { Plugin.Warn("Boss records (interact): " + ex.Message); return true; }
        }
    }

    internal static class BossAltar
    {
        private static string _line;
        private static string _lineUse;
        private static UnityEngine.KeyCode _lineMod;
        private static int _lineLang = -1;

        // True while the configured records key is held.
        internal static bool KeyHeld
        {
            get
            {
                UnityEngine.KeyCode mod = Cfg.BossRecordsKey != null ? Cfg.BossRecordsKey.Value : UnityEngine.KeyCode.None;
                // KeyCode.None means the records key is switched off.
                return mod != UnityEngine.KeyCode.None && GameAccess.KeyHeld(mod);
            }
        }

        // The stable hash of the boss prefab's name, or 0 when the altar has no boss.
        internal static int BossHash(OfferingBowl bowl)
        {
            if (bowl == null || bowl.m_bossPrefab == null) { return 0; }
            // A stable hash, so it is the same in every session. Open takes 0 to mean no boss.
            return StringExtensionMethods.GetStableHashCode(bowl.m_bossPrefab.name);
        }

        // The boss's name from its Character prefab, localized when a translation exists.
        internal static string BossName(OfferingBowl bowl)
        {
            if (bowl == null || bowl.m_bossPrefab == null) { return ""; }
            Character c = bowl.m_bossPrefab.GetComponent<Character>();
            string token = c != null ? c.m_name : null;
            if (string.IsNullOrEmpty(token)) { return ""; }
            string s = GameAccess.Localize(token);
            if (!string.IsNullOrEmpty(s) && s.IndexOf('$') < 0) { return s; }
            return token;
        }

        // The hover hint, rebuilt when the records key, the use key or the language changes.
        internal static string HoverLine()
        {
            UnityEngine.KeyCode mod = Cfg.BossRecordsKey != null ? Cfg.BossRecordsKey.Value : UnityEngine.KeyCode.None;
            if (mod == UnityEngine.KeyCode.None) { return ""; }
            string use = PieceConfig.UseKey();
            // Ordinal comparison, since the use key's label is shown as-is.
            if (_line == null || mod != _lineMod || _lineLang != Translation.Version || !string.Equals(use, _lineUse, System.StringComparison.Ordinal))
            {
                _lineMod = mod;
                _lineLang = Translation.Version;
                _lineUse = use;
                // The leading newline puts the hint on its own line below the altar's text.
                _line = "\n[<color=yellow><b>" + PieceConfig.ModifierLabel(mod) + " + " + use + "</b></color>] " + Translation.T("boss_rec_open");
            }
            return _line;
        }

        internal static void Open(OfferingBowl bowl)
        {
            int hash = BossHash(bowl);
            if (hash == 0) { return; }
            BossScore.AskRecords(hash, BossName(bowl));
        }

        internal static bool TryOpenFrom(Player player, UnityEngine.GameObject go, bool hold)
        {
            // Only the local player's interactions are taken over.
            if (!BossScore.RecordsOn || go == null || !ReferenceEquals(player, Player.m_localPlayer)) { return false; }
            if (!KeyHeld) { return false; }
            OfferingBowl bowl = go.GetComponentInParent<OfferingBowl>();
            if (bowl == null || bowl.m_bossPrefab == null) { return false; }
            // A held interaction repeats, so the records open only on the press. The hold is still
            // swallowed so the altar does not react to it.
            if (!hold) { Open(bowl); }
            return true;
        }
    }
}
