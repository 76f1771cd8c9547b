using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Builds a ';'-joined snapshot of every change that moves a boss fight away from defaults. An
    /// optional leading marker is !h when every counted change makes the fight harder, !e when
    /// every one makes it easier, and !c when both occur.
    /// </summary>
    internal static class BossDifficulty
    {
        /// <summary>
        /// Tallies for the snapshot being built. Snapshot resets both before the helpers add to
        /// them, so the helpers only make sense when called from inside it.
        /// </summary>
        static int _harder, _easier;

        // Один параметр: совпал с настройкой дефолта — разницы нет.
        static void Add(List<string> into, IntSetting s, int dir)
        {
            // dir +1 means a value above default is harder, dir -1 means a value below default is
            // harder, and dir 0 lists the change without counting it toward the marker.
            if (s == null || s.Entry == null) return;
            int def = System.Convert.ToInt32(s.Entry.DefaultValue, CultureInfo.InvariantCulture);
            if (s.Value == def) return;
            into.Add(s.NameKey + "=" + Fmt(s.Value, s.Unit, def));
            if (dir > 0) { if (s.Value > def) _harder++; else _easier++; }
            else if (dir < 0) { if (s.Value < def) _harder++; else _easier++; }
        }

        // Всегда выводится — и при равенстве дефолту: без него чужая версия
        // не воспроизведёт спавн. Обязательное не даёт !h/!e.
        static void AddAlways(List<string> into, IntSetting s)
        {
            // No Entry check here, because the default is never read.
            if (s == null) return;
            into.Add(s.NameKey + "=" + Fmt(s.Value, s.Unit, -1));
        }

        // Флаг: выводится, только когда включён и не по умолчанию.
        static void AddBool(List<string> into, BoolSetting s, int dir)
        {
            // Same dir rule as Add: with +1, turning the flag on counts as harder, with -1 as
            // easier, and with 0 it is not counted.
            if (s == null || s.Entry == null || !s.Value) return;
            if (System.Convert.ToBoolean(s.Entry.DefaultValue, CultureInfo.InvariantCulture)) return;
            into.Add(s.NameKey + "=@on");
            if (dir > 0) _harder++;
            else if (dir < 0) _easier++;
        }

        // Процент с нормой 100 выводится как отклонение со знаком; иначе —
        // сырое значение со своей единицей.
        static string Fmt(int v, string unit, int def)
        {
            // AddAlways passes -1 as the default, so forced percentages always print raw. For
            // example, 150 with default 100 gives "+50%", 80 gives "-20%", and 5 with unit "s"
            // gives "5 s".
            if (unit == "%" && def == 100) return Signed(v - 100);
            string s = v.ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(unit) ? s : unit == "%" ? s + "%" : s + " " + unit;
        }

        static void Rate(List<string> into, string key, float rate, int dir)
        {
            // Rates within half a percent of 1 count as default, so 0.996 is dropped while 1.25 is
            // stored as "+25%".
            if (Mathf.Abs(rate - 1f) < 0.005f) return;
            into.Add(key + "=" + Signed(Mathf.RoundToInt(rate * 100f) - 100));
            // Any dir other than +1 is read like -1 here, so a rate below 1 counts as harder.
            if (dir > 0) { if (rate > 1f) _harder++; else _easier++; }
            else { if (rate < 1f) _harder++; else _easier++; }
        }

        static string Signed(int delta)
        {
            return (delta > 0 ? "+" : "") + delta.ToString(CultureInfo.InvariantCulture) + "%";
        }

        internal static string Snapshot(Character boss)
        {
            _harder = _easier = 0;
            var parts = new List<string>(32);
            // On an exception, the parts gathered so far are kept and still get a marker from the
            // tallies reached by then.
            try
            {
                // === Boss state ===
                // stars = level - 1
                var bossLines = new List<string>(4);
                // Level 1 is an unstarred boss. A null boss or a level below 1 gives zero stars.
                int stars = boss != null ? Mathf.Max(0, boss.GetLevel() - 1) : 0;
                if (stars > 0) { bossLines.Add("bd_stars=" + stars.ToString(CultureInfo.InvariantCulture)); _harder++; }
                var infused = CreatureInfusions.Get(boss);
                int trait = CreatureInfusions.ActiveTrait(infused);
                int element = CreatureInfusions.ActiveElement(infused);
                // Tokens go into the canonical stats the same way on both sides (their
                // display name is local to the client), so the comparison key matches.
                if (trait != 0) { bossLines.Add("bd_trait=@ci_tag_t" + trait.ToString(CultureInfo.InvariantCulture)); _harder++; }
                if (element != 0) { bossLines.Add("bd_infusion=@ci_tag_e" + element.ToString(CultureInfo.InvariantCulture)); _harder++; }
                // A section header is written only when its section has entries, so Lines never
                // shows an empty heading.
                if (bossLines.Count > 0)
                {
                    parts.Add("#bd_h_boss");
                    parts.AddRange(bossLines);
                }

                // === Tuning modifiers ===
                var mods = new List<string>(24);
                if (Difficulty.On)
                {
                    Add(mods, Cfg.DfBossHealth, +1);
                    Add(mods, Cfg.DfBossDamage, +1);
                    Add(mods, Cfg.DfEnemyHealth, +1);
                    Add(mods, Cfg.DfEnemyDamage, +1);
                    Add(mods, Cfg.DfPlayerDamage, -1);
                    Add(mods, Cfg.DfMpHealth, +1);
                    Add(mods, Cfg.DfMpDamage, +1);
                    Add(mods, Cfg.DfMpMaxPlayers, 0);
                    Add(mods, Cfg.DfMpRange, 0);
                    Add(mods, Cfg.DfStars, +1);
                    Add(mods, Cfg.DfBossMinStars, +1);
                    Add(mods, Cfg.DfBossMaxStars, +1);
                    Add(mods, Cfg.DfMinStars, +1);
                    Add(mods, Cfg.DfMaxStars, +1);
                    Add(mods, Cfg.DfBossSizePerStar, 0);
                    Add(mods, Cfg.DfSizePerStar, 0);
                    AddBool(mods, Cfg.DfStarTable, 0);
                    Add(mods, Cfg.DfScaleBossPct, +1);
                    Add(mods, Cfg.DfScaleDayPct, +1);
                    Add(mods, Cfg.DfScaleDays, 0);
                }
                if (Cfg.CiEnabled != null && Cfg.CiEnabled.Value && Cfg.CiBosses != null && Cfg.CiBosses.Value)
                {
                    mods.Add(Cfg.CiBosses.NameKey + "=@on");
                    _harder++; // the fight itself changed, whether or not the engine allowed it
                    // Forced values: they carry the whole block, so they must reach the key
                    // even at zero — otherwise peers compute different spawn stats while
                    // advertising "Normal". Excluded from Hard/Easy verdict deliberately.
                    AddAlways(mods, Cfg.CiTraitChance);
                    AddAlways(mods, Cfg.CiInfusionChance);
                    AddAlways(mods, Cfg.CiStarBonus);
                    Add(mods, Cfg.CiTraitPower, +1);
                    Add(mods, Cfg.CiInfusionPower, +1);
                    Add(mods, Cfg.CiHealthBonus, +1);
                }
                // Boss-parry knobs are balance: they are as player-independent as boss
                // power itself, so they count.
                Add(mods, Cfg.ParryMaxExtraMs, -1);     // negative: more extension = easier
                AddBool(mods, Cfg.BlockStaggerReliable, -1); // turning on = easier
                Add(mods, Cfg.ParryWindowMs, -1);
                Add(mods, Cfg.ParryCostPct, +1);
                // A different balance, even with the rest default.
                Add(mods, Cfg.KnockbackPct, 0);
                Add(mods, Cfg.StaggerResistSec, 0);
                Add(mods, Cfg.StaggerResistPct, 0);
                // Free sprint is a practical escape from heavy enemies — balance.
                AddBool(mods, Cfg.FreeSprint, -1);
                // Encumbrance removed = easier chases — balance.
                AddBool(mods, Cfg.NoEncumbered, -1);
                if (mods.Count > 0)
                {
                    parts.Add("#bd_h_mod");
                    parts.AddRange(mods);
                }

                // === World (player-independent on a joint server) ===
                var world = new List<string>(4);
                Rate(world, "bd_world_enemy_dmg", Difficulty.WorldEnemyDamage, +1);
                Rate(world, "bd_world_player_dmg", Difficulty.WorldPlayerDamage, -1);
                Rate(world, "bd_world_levelup", Difficulty.WorldLevelUp, +1);
                if (Game.m_worldLevel > 0)
                {
                    world.Add("bd_world_level=" + Game.m_worldLevel.ToString(CultureInfo.InvariantCulture));
                    _harder++;
                }
                if (world.Count > 0)
                {
                    parts.Add("#bd_h_world");
                    parts.AddRange(world);
                }
            }
            catch (System.Exception e) { Plugin.Warn("Boss difficulty: " + e.Message); }

            // Changes added with dir 0 or through AddAlways are listed but count toward neither
            // side, so a snapshot holding only those gets no marker.
            string head = _harder > 0 && _easier == 0 ? "!h" : _easier > 0 && _harder == 0 ? "!e" : _harder > 0 ? "!c" : "";
            if (head.Length > 0) parts.Insert(0, head);
            return string.Join(";", parts.ToArray());
        }

        internal static string Verdict(string snapshot)
        {
            if (string.IsNullOrEmpty(snapshot)) return Translation.T("boss_diff_normal");
            if (snapshot.StartsWith("!h", System.StringComparison.Ordinal)) return Translation.T("boss_diff_hard");
            if (snapshot.StartsWith("!e", System.StringComparison.Ordinal)) return Translation.T("boss_diff_easy");
            if (snapshot.StartsWith("!c", System.StringComparison.Ordinal)) return Translation.T("boss_diff_custom");
            // A snapshot with section headers but no marker holds only uncounted changes.
            if (snapshot.IndexOf('#') >= 0) return Translation.T("boss_diff_normal");

            // Fallback: an old stored snapshot without the marker — read the percentages.
            // The comparison is with 100 (10 for stars), values are not signed. Hard = player
            // damage BELOW the baseline, everything else = ABOVE it.
            int harder = 0, easier = 0;
            // Items without '=' or with a non-integer value (after a trailing '%' is cut) are
            // skipped, so section headers and tokens never count.
            foreach (string item in snapshot.Split(';'))
            {
                int eq = item.IndexOf('=');
                if (eq <= 0) continue;
                string key = item.Substring(0, eq);
                int value;
                if (!int.TryParse(item.Substring(eq + 1).TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) continue;
                int baseline = key == "df_stars" ? 10 : 100;
                if (key == "df_player_dmg" ? value < baseline : value > baseline) harder++; else easier++;
            }
            if (harder > 0 && easier == 0) return Translation.T("boss_diff_hard");
            if (easier > 0 && harder == 0) return Translation.T("boss_diff_easy");
            // When neither tally moved, nothing could be read, and that is treated as Normal.
            return harder + easier <= 0 ? Translation.T("boss_diff_normal") : Translation.T("boss_diff_custom");
        }

        // Reading a stored factor: a token (@...) is translated, a number goes with the
        // sign. Old snapshots without the marker keep the old reading.
        internal static void Lines(string snapshot, List<string> into)
        {
            into.Clear();
            if (!string.IsNullOrEmpty(snapshot))
            {
                // Snapshots that have section headers always contain '#'. Without one, numbers are
                // taken as raw percentages in the stored form.
                bool old = snapshot.IndexOf('#') < 0;
                foreach (string item in snapshot.Split(';'))
                {
                    // The leading marker is only for Verdict and is never shown.
                    if (item.Length == 0 || item[0] == '!') continue;
                    // Headers keep a leading '#' so the caller can tell them apart from factor
                    // lines.
                    if (item[0] == '#') { into.Add("#" + Translation.T(item.Substring(1))); continue; }
                    int eq = item.IndexOf('=');
                    if (eq <= 0) continue;
                    string val = item.Substring(eq + 1);
                    if (val.StartsWith("@", System.StringComparison.Ordinal)) val = Translation.T(val.Substring(1));
                    else if (old)
                    {
                        int n;
                        // An old value of 150 becomes "+50%", while df_stars 12 stays "12%".
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                            val = item.StartsWith("df_stars=", System.StringComparison.Ordinal)
                                ? val + "%" // stars keep their plain absolute reading
                                : Signed(n - 100);
                    }
                    into.Add(Translation.T(item.Substring(0, eq)) + ": " + val);
                }
            }
            // The list always ends up with at least one line.
            if (into.Count == 0) into.Add(Translation.T("boss_diff_none"));
        }
    }
}
