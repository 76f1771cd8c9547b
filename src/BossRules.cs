/*
 * Holds the fixed list of eight bosses in fight order and decides whether a summon at an altar, or
 * the opening of a door toward the Queen, is refused. Define fills the list through a callback
 * that creates each boss's day setting, and it also registers each boss's kill keys for progress
 * tracking. Identify maps an altar to a boss by substring hints on its names. Evaluate then checks
 * the all-locked switch, the respawn day against the game's day counter, and the earlier-bosses
 * rule, and prints a throttled centre message on refusal. Status gives the same answer as a code
 * and prints nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>One boss: how its altar is recognised, its kill keys and its respawn day setting.</summary>
    internal sealed class BossInfo { internal string Key; internal string[] PrefabHints, LocTokens; internal string FallbackName;
        internal string[] ItemHints, DefeatKeys; internal string Trophy; internal IntSetting Day;
        /// <summary>
        /// Memo for WorldDefeated: the zone system the answer was read from, the unscaled time
        /// until which it stays valid, and the answer itself.
        /// </summary>
        internal ZoneSystem DefeatZone; internal float DefeatUntil; internal bool DefeatCached; }

    /// <summary>Boss ordering and day rules. A summon is blocked while all bosses are locked, while the boss's
    /// day has not come yet, or while an earlier boss in fight order is still unbeaten.</summary>
    internal static class BossRules
    {
        /// <summary>
        /// Fight order is list order; PreviousDefeated, NextInOrder, Status and the first-match
        /// loops in Identify all depend on it.
        /// </summary>
        internal static readonly List<BossInfo> Bosses = new List<BossInfo>();
        internal static BossInfo Queen;
        /// <summary>
        /// Shared empty array returned for null or empty pattern strings, so no hint array is ever
        /// null.
        /// </summary>
        internal static readonly string[] NoHints = new string[0];

        /// <summary>
        /// Splits on '|' and drops empty pieces, so "trophyseekerbrute|seekerbrute" becomes two
        /// hints, and "a||b" also gives two.
        /// </summary>
        internal static string[] Hints(string patterns)
        { return string.IsNullOrEmpty(patterns) ? NoHints : patterns.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries); }

        internal static void Define(Func<int, string, IntSetting> makeDay)
        {
            // Both lists are cleared first, so calling Define again rebuilds them instead of
            // adding duplicates.
            Bosses.Clear();
            BossProgress.TrackedKeys.Clear();
            // The order number passed to makeDay is the boss's position, from 1 for the first to 8
            // for the last.
            Add(makeDay, 1, "Eikthyr", "eikthyr", "$enemy_eikthyr", "Eikthyr",
                "trophydeer",            "defeated_eikthyr", "TrophyEikthyr");
            Add(makeDay, 2, "TheElder", "gd_king", "$enemy_gdking", "The Elder",
                "ancientseed",           "defeated_gdking", "TrophyTheElder");
            Add(makeDay, 3, "Bonemass", "bonemass", "$enemy_bonemass", "Bonemass",
                "witheredbone",          "defeated_bonemass", "TrophyBonemass");
            Add(makeDay, 4, "Moder", "dragon", "$enemy_dragon", "Moder",
                "dragonegg",             "defeated_dragon", "TrophyDragonQueen");
            Add(makeDay, 5, "Yagluth", "goblinking", "$enemy_goblinking", "Yagluth",
                "goblintotem",           "defeated_goblinking", "TrophyGoblinKing");
            Add(makeDay, 6, "TheQueen", "seekerqueen", "$enemy_seekerqueen", "The Queen",
                "trophyseekerbrute|seekerbrute", "defeated_queen", "TrophySeekerQueen");
            Add(makeDay, 7, "Fader", "fader", "$enemy_fader", "Fader",
                "bell",                  "defeated_fader", "TrophyFader");
            Add(makeDay, 8, "Kall", "frozenking|kall|fimbul|frozen",
                "$enemy_frozenking|$enemy_kall", "Kall Fimbulbringer",
                "hatefulblood|hateful|frozenking|kall|fimbul|frozen",
                "defeated_frozenking_p3", "TrophyFrozenKing");
            // Queen is looked up only after the list is filled, since DoorBlocked evaluates this
            // entry; BossPortal.Init runs after both are set.
            Queen = ByKey("TheQueen");
            BossPortal.Init();
        }

        private static void Add(Func<int, string, IntSetting> makeDay, int order, string key,
            string prefabMatch, string token, string fallback, string itemMatch,
            string defeatKeys, string trophy)
        {
            // Registers the same split defeat keys that WorldDefeated later reads.
            BossProgress.Track(Hints(defeatKeys));
            Bosses.Add(new BossInfo { Key = key, PrefabHints = Hints(prefabMatch),
                LocTokens = Hints(token), FallbackName = fallback, ItemHints = Hints(itemMatch),
                DefeatKeys = Hints(defeatKeys), Trophy = trophy, Day = makeDay(order, fallback) });
        }

        /// <summary>
        /// Linear search by exact, case-sensitive key; returns null when no boss has it.
        /// </summary>
        internal static BossInfo ByKey(string key)
        {
            for (int i = 0; i < Bosses.Count; i++) { if (Bosses[i].Key == key) { return Bosses[i]; } }
            return null;
        }

        /// <summary>Host and single player drive the locks; joined clients follow what the server set.</summary>
        private static bool Active { get { return ConfigSync.IsAuthority || ConfigSync.ServerHasMod; } }
        /// <summary>A lock is enforced only while it is switched on and the rules are active.</summary>
        private static bool On(BoolSetting s) { return s != null && s.Value && Active; }
        /// <summary>
        /// Each rule reads false whenever its setting is missing or off, or while the rules are
        /// inactive on this machine.
        /// </summary>
        internal static bool LockAll { get { return On(Cfg.BgLock); } }
        internal static bool PreviousRule { get { return On(Cfg.BgPrevious); } }
        internal static bool PerPlayer { get { return On(Cfg.BgPerPlayer); } }
        internal static bool PortalRule { get { return On(Cfg.BgPortal); } }
        internal static bool DungeonRule { get { return On(Cfg.BgDungeons); } }
        internal static bool PeacefulRule { get { return On(Cfg.BgPeaceful); } }
        internal static bool ClearMist { get { return On(Cfg.BgMist); } }

        /// <summary>Respawn day for a boss. 0 when nothing restricts it.</summary>
        internal static int DayOf(BossInfo boss)
        {
            // A null boss, or one without a day setting, is never day-locked.
            if (boss == null || boss.Day == null) { return 0; }
            // Example: a setting of 12000 reads as 9999 and -5 reads as 0; while the rules are
            // inactive every boss reads 0.
            return Active ? Mathf.Clamp(boss.Day.Value, 0, 9999) : 0;
        }

        /// <summary>World kill key only, no per-player check. Memoised for a second per zone system.</summary>
        internal static bool WorldDefeated(BossInfo boss)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null || boss == null) { return false; }
                float now = Time.unscaledTime;
                // A different ZoneSystem instance invalidates the memo even inside the one-second
                // window.
                if (zs == boss.DefeatZone && now < boss.DefeatUntil) { return boss.DefeatCached; }
                bool kills = false;
                for (int i = 0; i < boss.DefeatKeys.Length; i++)
                {
                    // Any single one of the boss's keys being set is enough.
                    if (zs.GetGlobalKey(boss.DefeatKeys[i])) { kills = true; break; }
                }
                boss.DefeatZone = zs; boss.DefeatUntil = now + 1f; boss.DefeatCached = kills;
                return kills;
            }
            catch { }
            // Errors count as not defeated.
            return false;
        }

        /// <summary>Beaten as far as the active boss mode is concerned: per-player credit in per-player mode,
        /// the world kill key otherwise.</summary>
        internal static bool IsDefeated(BossInfo boss)
        {
            if (boss == null) { return false; }
            // Errors in either check count as not beaten, so under the previous-boss rule every
            // later boss also stays blocked.
            try { return PerPlayer ? BossProgress.HasCredit(boss) : WorldDefeated(boss); }
            catch { return false; }
        }

        /// <summary>Day counter as the game computes it.</summary>
        internal static int CurrentDay()
        {
            try
            {
                EnvMan env = EnvMan.instance;
                ZNet net = ZNet.instance;
                // With no world clock the day reads 0, so any positive day setting counts as not
                // yet reached.
                if (env == null || net == null || env.m_dayLengthSec <= 0L) { return 0; }
                return env.GetDay(net.GetTimeSeconds());
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the first localized token that looks translated, meaning it is non-empty, does
        /// not start with '[' and contains no '$'; otherwise returns the fallback name given in
        /// Define.
        /// </summary>
        internal static string Name(BossInfo boss)
        {
            if (boss == null) { return ""; }
            try
            {
                for (int i = 0; i < boss.LocTokens.Length; i++)
                {
                    string text = GameAccess.Localize(boss.LocTokens[i]);
                    if (!string.IsNullOrEmpty(text) && text[0] != '[' && text.IndexOf('$') < 0) { return text; }
                }
            }
            catch { }
            return boss.FallbackName;
        }

        /// <summary>True when every boss before this one in fight order has been beaten.</summary>
        internal static bool PreviousDefeated(BossInfo boss)
        {
            for (int i = 0; i < Bosses.Count; i++)
            {
                // Reaching the boss itself ends the walk as passed, so the third boss needs only
                // the first two beaten. A null boss, or one not in the list, needs every boss
                // beaten.
                if (Bosses[i] == boss) { return true; }
                if (!IsDefeated(Bosses[i])) { return false; }
            }
            return true;
        }

        /// <summary>The next boss that still has to be beaten, first in fight order; null once all are beaten.</summary>
        internal static BossInfo NextInOrder()
        {
            // Uses IsDefeated, so in per-player mode the answer follows per-player credit rather
            // than world keys.
            for (int i = 0; i < Bosses.Count; i++) { if (!IsDefeated(Bosses[i])) { return Bosses[i]; } }
            return null;
        }

        private static bool MatchesAny(string text, string[] hints)
        {
            if (string.IsNullOrEmpty(text) || hints == null) { return false; }
            // Plain substring test, so a short hint such as "bell" matches any name that contains
            // it.
            for (int i = 0; i < hints.Length; i++) { if (text.Contains(hints[i])) { return true; } }
            return false;
        }

        private static string SafeName(UnityEngine.Object o)
        {
            // Returns "" for a missing object or a failing name read; the matchers treat an empty
            // string as no match.
            try { return o != null ? o.name.ToLowerInvariant() : ""; } catch { return ""; }
        }

        private static string ItemToken(OfferingBowl bowl)
        {
            // The item's shared name token in lower case, or "" when any link in the chain is
            // missing.
            try { return bowl.m_bossItem.m_itemData.m_shared.m_name.ToLowerInvariant(); } catch { return ""; }
        }

        /// <summary>Lower-cased names along the object's parent chain, up to four levels.</summary>
        private static string ContextOf(Component c)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                Transform tr = c.transform;
                // Starts at the component's own transform, so four levels means the object plus up
                // to three ancestors, each followed by a space.
                for (int i = 0; tr != null && i < 4; tr = tr.parent, i++) { sb.Append(tr.name.ToLowerInvariant()).Append(' '); }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Instance IDs of altars already reported as unrecognised.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> LoggedUnknown = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Runs three passes, each in fight order, and the first hit wins: prefab-name hints, then
        /// item hints against the item object's name or its token, then both hint lists against all
        /// names joined with the parents' names. A broad hint on an earlier boss therefore beats a
        /// closer match on a later one.
        /// </summary>
        internal static BossInfo Identify(OfferingBowl bowl)
        {
            if (bowl == null) { return null; }
            string prefab = SafeName(bowl.m_bossPrefab);
            string item = SafeName(bowl.m_bossItem);
            string token = ItemToken(bowl);
            for (int i = 0; i < Bosses.Count; i++)
            {
                if (MatchesAny(prefab, Bosses[i].PrefabHints)) { return Bosses[i]; }
            }
            for (int i = 0; i < Bosses.Count; i++)
            {
                if (MatchesAny(item, Bosses[i].ItemHints) || MatchesAny(token, Bosses[i].ItemHints)) { return Bosses[i]; }
            }
            // Fallback: any hint anywhere in the combined names of the altar and its parents.
            string context = ContextOf(bowl);
            string st = prefab + " " + item + " " + token + " " + context;
            for (int i = 0; i < Bosses.Count; i++)
            {
                if (MatchesAny(st, Bosses[i].PrefabHints) || MatchesAny(st, Bosses[i].ItemHints)) { return Bosses[i]; }
            }
            // Logged once per altar instance.
            if (LoggedUnknown.Add(bowl.GetInstanceID()))
            {
                Plugin.Warn("Altar not recognized as any boss (day lock not applied). bossPrefab='"
                    + prefab + "' bossItem='" + item + "' itemToken='" + token
                    + "' altar='" + context.Trim() + "'");
            }
            // With no boss, Evaluate still refuses under LockAll but applies no day or order
            // check.
            return null;
        }

        /// <summary>Local-player gate for every place an altar's summon can start.</summary>
        internal static bool AltarBlocked(OfferingBowl bowl, Humanoid user)
        {
            // Only the local player's own use is judged here; any other user passes.
            if (user == null || user != Player.m_localPlayer) { return false; }
            // Short-circuit evaluation means the player-count check runs only when the boss rules
            // did not already block.
            return Evaluate(Identify(bowl)) || BossExtras.TooFewPlayers(bowl);
        }

        /// <summary>
        /// Each refusal shows its own message. Example: a day setting of 10 on day 7 shows the day
        /// message with the boss name, 10 and 7, and refuses.
        /// </summary>
        private static bool Evaluate(BossInfo boss)
        {
            if (LockAll) { Notify(Translation.T("bg_msg_locked")); return true; }
            if (boss == null) { return false; }
            int day = DayOf(boss);
            if (day > 0)
            {
                int now = CurrentDay();
                if (now < day) { Notify(Translation.T("bg_msg_locked_day", Name(boss), day, now)); return true; }
            }
            if (PreviousRule && !PreviousDefeated(boss)) { Notify(Translation.T("bg_msg_previous")); return true; }
            return false;
        }

        /// <summary>Why a boss is restricted right now: 0 available, 1 lock all, 2 respawn day, 3 previous first. Feeds the altar badge.</summary>
        internal static int Status(BossInfo boss, out BossInfo waitFor)
        {
            waitFor = null;
            if (LockAll) { return 1; }
            int day = DayOf(boss);
            if (day > 0 && CurrentDay() < day) { return 2; }
            if (PreviousRule)
            {
                // Unlike Evaluate, a null boss is not exempt here: the loop never meets it, so the
                // first unbeaten boss is reported as waitFor.
                for (int i = 0; i < Bosses.Count && Bosses[i] != boss; i++)
                {
                    if (!IsDefeated(Bosses[i])) { waitFor = Bosses[i]; return 3; }
                }
            }
            return 0;
        }

        // Doors leading to the Queen: matched by key item or by the door's own and parents' names.
        private static readonly string[] SealbreakerKeyHints = { "dvergrkey", "sealbreaker" };
        private static readonly string[] CitadelDoorHints = { "bossentrance", "dvergrboss", "citadel", "vault" };
        /// <summary>
        /// Context-and-key strings of Queen doors already logged, so each door is logged once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SeenDoors = new System.Collections.Generic.HashSet<string>();

        internal static bool DoorBlocked(Door door, Humanoid user)
        {
            if (door == null || user == null || user != Player.m_localPlayer) { return false; }
            // When no rule could block the Queen, the name reads are skipped; this tests only
            // whether a day is set, not whether it has come.
            if (!LockAll && DayOf(Queen) <= 0 && !PreviousRule) { return false; }
            string key = SafeName(door.m_keyItem);
            string keyName = "";
            try { if (door.m_keyItem != null) { keyName = door.m_keyItem.m_itemData.m_shared.m_name.ToLowerInvariant(); } }
            catch { }
            string context = ContextOf(door).Trim();
            string doorName = "";
            try { doorName = (door.m_name ?? "").ToLowerInvariant(); } catch { }
            // A door counts as leading to the Queen by its key item's object or token name, or by
            // its own and its parents' names.
            bool sealbreaker = MatchesAny(key + " " + keyName, SealbreakerKeyHints)
                || MatchesAny(context + " " + doorName, CitadelDoorHints);
            if (sealbreaker && SeenDoors.Add(context + "|" + key))
            {
                Plugin.Log("Infested Citadel door found: '" + context + "' (key '" + key + "').");
            }
            // Runs the same checks as the Queen's altar, so the door stays shut under the same
            // conditions as her summon.
            return sealbreaker && Evaluate(Queen);
        }

        /// <summary>
        /// Starts ten seconds in the past so the first message always shows.
        /// </summary>
        private static float _lastNotify = -10f;

        /// <summary>One message at a time, so a door and the summon that follows do not both print.</summary>
        internal static void Notify(string text)
        {
            // Measured in scaled game time; a second message within one second is dropped, not
            // queued.
            if (Time.time - _lastNotify < 1f) { return; }
            _lastNotify = Time.time;
            GameAccess.Center(text);
        }
    }
}
