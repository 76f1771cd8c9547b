/*
 * Holds the boss definitions in fight order and decides whether an altar or the citadel door
 * refuses use. Define builds the list and registers each boss's defeat keys with BossProgress; it
 * must run before anything reads Bosses or Queen. AltarBlocked and DoorBlocked find the boss
 * behind an object and pass it to Evaluate. Evaluate checks the global lock, then the day limit,
 * then the earlier-bosses rule, and shows a throttled centre message for the first rule that
 * blocks. Rules only apply when this side is the config authority or the server has the mod.
 * Defeat is read either from world global keys or from the player's personal credit.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One boss, whatever UI is showing it.
    internal sealed class BossInfo
    {
        /// <summary>
        /// Identifier looked up by ByKey, for example "TheQueen".
        /// </summary>
        internal string   Key;
        /// <summary>
        /// Substrings tested against the altar's boss prefab name and, as a last resort, against
        /// all text gathered about the altar.
        /// </summary>
        internal string[] PrefabHints;
        /// <summary>
        /// Localization tokens that Name tries in order.
        /// </summary>
        internal string[] LocTokens;
        internal string   FallbackName;
        /// <summary>
        /// Substrings tested against the offering item's object name and its shared item name.
        /// </summary>
        internal string[] ItemHints;
        /// <summary>
        /// The boss counts as defeated in the world if any one of these global keys is set.
        /// </summary>
        internal string[] DefeatKeys;
        internal string   Trophy;
        /// <summary>
        /// Created by Define's makeDay callback; DayOf clamps its value to 0..9999.
        /// </summary>
        internal IntSetting Day;               // 0 = not time limited
    }

    internal static class BossRules
    {
        /// <summary>
        /// List order is the fight order; PreviousDefeated, NextInOrder, Status and Identify's
        /// first-match rule all depend on it.
        /// </summary>
        internal static readonly List<BossInfo> Bosses = new List<BossInfo>();
        internal static readonly string[] NoHints = new string[0];
        /// <summary>
        /// Set by Define; DoorBlocked judges the citadel door by this boss's rules.
        /// </summary>
        internal static BossInfo Queen;

        private static readonly string[] SealbreakerKeyHints = { "dvergrkey", "sealbreaker" };
        private static readonly string[] CitadelDoorHints = { "bossentrance", "dvergrboss", "citadel", "vault" };
        /// <summary>
        /// Instance IDs of altars already reported, so each unrecognised altar is logged only once.
        /// </summary>
        private static readonly HashSet<int> LoggedUnknown = new HashSet<int>();
        /// <summary>
        /// Door context plus key name, so each citadel door is logged once.
        /// </summary>
        private static readonly HashSet<string> SeenDoors = new HashSet<string>();
        /// <summary>
        /// Starts in the past so the first Notify is never throttled.
        /// </summary>
        private static float _lastNotify = -10f;

        // ---- config helpers ----

        internal static string[] Hints(string patterns)
        {
            // Example: "trophyseekerbrute|seekerbrute" gives two hints; empty parts such as those
            // in "a||b" are dropped, and null or empty input gives the shared empty array.
            return string.IsNullOrEmpty(patterns)
                ? NoHints
                : patterns.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        // The bosses in the order they are fought.
        internal static void Define(System.Func<int, string, IntSetting> makeDay)
        {
            // Clearing both collections first lets Define run again without duplicating bosses or
            // keeping old tracked keys.
            Bosses.Clear();
            BossProgress.TrackedKeys.Clear();
            Add(makeDay, 1, "Eikthyr", "eikthyr", "$enemy_eikthyr", "Eikthyr", "trophydeer", "defeated_eikthyr", "TrophyEikthyr");
            Add(makeDay, 2, "TheElder", "gd_king", "$enemy_gdking", "The Elder", "ancientseed", "defeated_gdking", "TrophyTheElder");
            Add(makeDay, 3, "Bonemass", "bonemass", "$enemy_bonemass", "Bonemass", "witheredbone", "defeated_bonemass", "TrophyBonemass");
            Add(makeDay, 4, "Moder", "dragon", "$enemy_dragon", "Moder", "dragonegg", "defeated_dragon", "TrophyDragonQueen");
            Add(makeDay, 5, "Yagluth", "goblinking", "$enemy_goblinking", "Yagluth", "goblintotem", "defeated_goblinking", "TrophyGoblinKing");
            Add(makeDay, 6, "TheQueen", "seekerqueen", "$enemy_seekerqueen", "The Queen", "trophyseekerbrute|seekerbrute", "defeated_queen", "TrophySeekerQueen");
            Add(makeDay, 7, "Fader", "fader", "$enemy_fader", "Fader", "bell", "defeated_fader", "TrophyFader");
            // Identify takes the first boss in list order whose hints match, so an earlier boss
            // whose hint matches the same text would be chosen over Kall.
            Add(makeDay, 8, "Kall", "frozenking|kall|fimbul|frozen", "$enemy_frozenking|$enemy_kall", "Kall Fimbulbringer",
                "hatefulblood|hateful|frozenking|kall|fimbul|frozen", "defeated_frozenking_p3", "TrophyFrozenKing");
            // Queen must be resolved after all Adds, and before DoorBlocked or Evaluate use it.
            Queen = ByKey("TheQueen");
            BossPortal.Init();
        }

        private static void Add(System.Func<int, string, IntSetting> makeDay, int order, string key, string prefabMatch,
                                string token, string fallback, string itemMatch, string defeatKeys, string trophy)
        {
            // Defeat keys go into the shared tracked set that BossProgress uses to filter credit
            // messages.
            BossProgress.Track(Hints(defeatKeys));
            // makeDay receives the 1-based fight order and the English name.
            Bosses.Add(new BossInfo
            {
                Key          = key,
                PrefabHints  = Hints(prefabMatch),
                LocTokens    = Hints(token),
                FallbackName = fallback,
                ItemHints    = Hints(itemMatch),
                DefeatKeys   = Hints(defeatKeys),
                Trophy       = trophy,
                Day          = makeDay(order, fallback)
            });
        }

        internal static BossInfo ByKey(string key)
        {
            for (int i = 0; i < Bosses.Count; i++)
                if (Bosses[i].Key == key) return Bosses[i];
            return null;
        }

        /// <summary>
        /// When neither holds, every rule property reads false and DayOf returns 0, so nothing is
        /// blocked except by nothing.
        /// </summary>
        private static bool Active { get { return ConfigSync.IsAuthority || ConfigSync.ServerHasMod; } }

        /// <summary>
        /// A null setting counts as off.
        /// </summary>
        private static bool On(BoolSetting s) { return s != null && s.Value && Active; }

        internal static bool LockAll       { get { return On(Cfg.BgLock); } }
        internal static bool PreviousRule  { get { return On(Cfg.BgPrevious); } }
        internal static bool PerPlayer     { get { return On(Cfg.BgPerPlayer); } }
        internal static bool PortalRule    { get { return On(Cfg.BgPortal); } }
        internal static bool DungeonRule   { get { return On(Cfg.BgDungeons); } }
        internal static bool PeacefulRule  { get { return On(Cfg.BgPeaceful); } }
        internal static bool ClearMist     { get { return On(Cfg.BgMist); } }

        internal static int DayOf(BossInfo boss)
        {
            // Negative values clamp to 0, which means no day limit.
            return boss != null && boss.Day != null && Active ? Mathf.Clamp(boss.Day.Value, 0, 9999) : 0;
        }

        // ---- world state ----

        internal static bool WorldDefeated(BossInfo boss)
        {
            try
            {
                var zs = ZoneSystem.instance;
                if (zs == null || boss == null) return false;
                // Any single key counts; an exception from the zone system counts as not defeated.
                for (int i = 0; i < boss.DefeatKeys.Length; i++)
                    if (zs.GetGlobalKey(boss.DefeatKeys[i])) return true;
                return false;
            }
            catch { return false; }
        }

        internal static bool IsDefeated(BossInfo boss)
        {
            if (boss == null) return false;
            // With PerPlayer on, only personal credit counts, so a world kill does not count for
            // players who received no credit.
            try { return PerPlayer ? BossProgress.HasCredit(boss) : WorldDefeated(boss); }
            catch { return false; }
        }

        internal static int CurrentDay()
        {
            try
            {
                var em = EnvMan.instance;
                var net = ZNet.instance;
                // Without a usable clock this returns day 0, which keeps any boss with a day limit
                // above 0 locked.
                if (em == null || net == null || em.m_dayLengthSec <= 0) return 0;
                return em.GetDay(net.GetTimeSeconds());
            }
            catch { return 0; }
        }

        // ---- text ----

        // The game's own name for the boss, so messages follow the language.
        internal static string Name(BossInfo boss)
        {
            if (boss == null) return "";
            try
            {
                for (int i = 0; i < boss.LocTokens.Length; i++)
                {
                    string s = GameAccess.Localize(boss.LocTokens[i]);
                    // Results that start with "[" or still contain "$" are treated as
                    // untranslated; if no token gives a usable name, FallbackName is returned.
                    if (!string.IsNullOrEmpty(s) && !s.StartsWith("[") && s.IndexOf('$') < 0) return s;
                }
            }
            catch { }
            return boss.FallbackName;
        }

        internal static bool PreviousDefeated(BossInfo boss)
        {
            for (int i = 0; i < Bosses.Count; i++)
            {
                // Reaching the boss itself means every earlier boss was defeated; a boss not in
                // the list only passes if all bosses are defeated.
                if (ReferenceEquals(Bosses[i], boss)) return true;
                if (!IsDefeated(Bosses[i])) return false;
            }
            return true;
        }

        internal static BossInfo NextInOrder()
        {
            for (int i = 0; i < Bosses.Count; i++)
                if (!IsDefeated(Bosses[i])) return Bosses[i];
            return null;
        }

        // ---- identification ----

        private static bool MatchesAny(string text, string[] hints)
        {
            if (string.IsNullOrEmpty(text) || hints == null) return false;
            for (int i = 0; i < hints.Length; i++)
                if (text.Contains(hints[i])) return true;
            return false;
        }

        private static string SafeName(Object o)
        {
            try { return o != null ? o.name.ToLowerInvariant() : ""; }
            catch { return ""; }
        }

        private static string ItemToken(OfferingBowl bowl)
        {
            // Any null along this chain throws, and the token becomes "".
            try { return bowl.m_bossItem.m_itemData.m_shared.m_name.ToLowerInvariant(); }
            catch { return ""; }
        }

        // Everything the altar might be named after, going up the hierarchy.
        private static string ContextOf(Component c)
        {
            var sb = new StringBuilder();
            try
            {
                var t = c.transform;
                // Collects up to four names: the object itself and three ancestors, each followed
                // by a space.
                for (int i = 0; t != null && i < 4; i++)
                {
                    sb.Append(t.name.ToLowerInvariant()).Append(' ');
                    t = t.parent;
                }
            }
            catch { }
            return sb.ToString();
        }

        internal static BossInfo Identify(OfferingBowl bowl)
        {
            if (bowl == null) return null;
            string pf   = SafeName(bowl.m_bossPrefab);
            string item = SafeName(bowl.m_bossItem);
            string tok  = ItemToken(bowl);

            // Three passes, strictest first: prefab name against prefab hints, then item name or
            // token against item hints, then all gathered text against both sets of hints.
            for (int i = 0; i < Bosses.Count; i++) if (MatchesAny(pf, Bosses[i].PrefabHints)) return Bosses[i];
            for (int i = 0; i < Bosses.Count; i++) if (MatchesAny(item, Bosses[i].ItemHints) || MatchesAny(tok, Bosses[i].ItemHints)) return Bosses[i];

            string ctx = ContextOf(bowl);
            string all = pf + " " + item + " " + tok + " " + ctx;
            for (int i = 0; i < Bosses.Count; i++) if (MatchesAny(all, Bosses[i].PrefabHints) || MatchesAny(all, Bosses[i].ItemHints)) return Bosses[i];

            if (LoggedUnknown.Add(bowl.GetInstanceID()))
                Plugin.Warn("Altar not recognized as any boss (day lock not applied). bossPrefab='" + pf +
                            "' bossItem='" + item + "' itemToken='" + tok + "' altar='" + ctx.Trim() + "'");
            return null;
        }

        internal static bool AltarBlocked(OfferingBowl bowl, Humanoid user)
        {
            // Only the local player's own interactions are checked; interactions by any other
            // character are never blocked here.
            if (user == null || user != Player.m_localPlayer) return false;
            return Evaluate(Identify(bowl));
        }

        private static bool Evaluate(BossInfo boss)
        {
            // The global lock blocks every altar, including ones that are not recognised.
            if (LockAll) { Notify(Translation.T("bg_msg_locked")); return true; }
            // An unrecognised altar is never blocked by the day or order rules.
            if (boss == null) return false;

            int day = DayOf(boss);
            if (day > 0)
            {
                int now = CurrentDay();
                // Example: with day 10 set and the world on day 7, the altar is blocked and the
                // message shows 10 and 7.
                if (now < day)
                {
                    Notify(Translation.T("bg_msg_locked_day", Name(boss), day, now));
                    return true;
                }
            }

            // The first boss in the list always passes this rule.
            if (PreviousRule && !PreviousDefeated(boss))
            {
                Notify(Translation.T("bg_msg_previous"));
                return true;
            }
            return false;
        }

        // Reason the altar will not accept a summon right now.
        internal static int Status(BossInfo boss, out BossInfo waitFor)
        {
            // Returns 0 when a summon is allowed, 1 for the global lock, 2 when the day is not
            // reached, and 3 when an earlier boss is undefeated, with waitFor set to the first
            // such boss; unlike Evaluate, it shows no message.
            waitFor = null;
            if (LockAll) return 1;
            int day = DayOf(boss);
            if (day > 0 && CurrentDay() < day) return 2;
            if (PreviousRule)
                for (int i = 0; i < Bosses.Count && !ReferenceEquals(Bosses[i], boss); i++)
                    if (!IsDefeated(Bosses[i])) { waitFor = Bosses[i]; return 3; }
            return 0;
        }

        internal static bool DoorBlocked(Door door, Humanoid user)
        {
            if (door == null || user == null || user != Player.m_localPlayer) return false;
            // Early exit when no rule could block the Queen, before any door names are read.
            if (!LockAll && DayOf(Queen) <= 0 && !PreviousRule) return false;

            string key = SafeName(door.m_keyItem);
            string tok = "";
            try { if (door.m_keyItem != null) tok = door.m_keyItem.m_itemData.m_shared.m_name.ToLowerInvariant(); } catch { }
            string ctx = ContextOf(door).Trim();
            string detail = "";
            try { detail = (door.m_name ?? "").ToLowerInvariant(); } catch { }

            // A door is claimed if its key item names the sealbreaker key, or if its hierarchy or
            // name contains an entrance hint; since these are substrings, any name containing
            // "vault" qualifies.
            bool claimed = MatchesAny(key + " " + tok, SealbreakerKeyHints) || MatchesAny(ctx + " " + detail, CitadelDoorHints);
            if (claimed && SeenDoors.Add(ctx + "|" + key))
                Plugin.Log("Infested Citadel door found: '" + ctx + "' (key '" + key + "').");
            // Claimed doors follow the same rules as the Queen's altar, including its messages.
            return claimed && Evaluate(Queen);
        }

        // ---- shared helpers ----

        internal static void Notify(string text)
        {
            // Blocked interactions can fire every frame while the prompt is held.
            if (Time.time - _lastNotify < 1f) return;
            // The timestamp only advances when a message is actually shown.
            _lastNotify = Time.time;
            GameAccess.Center(text);
        }
    }
}
