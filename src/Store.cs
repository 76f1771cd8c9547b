/*
 * Keeps each world's boss victories in a tab-separated text file and turns them into record
 * boards. Records are held in a shared in-memory list, loaded lazily per world UID by
 * EnsureLoaded, which every public entry point calls first. A new victory is appended to that list
 * and the whole list is rewritten off the main thread. BuildBoard reads the same list and derives
 * the time, kill, DPS, first-win and last-win tables from it, using the participant string parsed
 * by Parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    // Сохранение побед и их перевод для окна и доски рекордов. Запись — в момент победы.
    //
    // Файл <worldUID>.txt в папке BossRecords — мир-локальный, поля через \t, без LF внутри.
    internal static class Store
    {
        /// <summary>
        /// One stored victory; Line and Parse must agree on the nine-field order, in which
        /// BestDpsName comes before Solo and Difficulty, not in declaration order.
        /// </summary>
        internal sealed class Record
        {
            internal int Boss;
            internal long Date;
            internal float Seconds;
            internal int Deaths;
            /// <summary>
            /// Taken from the single highest-DPS participant when the record is built; stays 0 with
            /// an empty BestDpsName if no row has positive DPS.
            /// </summary>
            internal float BestDps;      // лучший DPS среди участников
            internal bool Solo;
            internal string Names = "";    // "имя:суммарный_урон:смерти" через |
            internal string BestDpsName = "";
            internal string Difficulty = ""; // difficulty snapshot, shown in the records window
            internal string Line()
            {
                return Boss.ToString(CultureInfo.InvariantCulture) + "\t"
                    + Date.ToString(CultureInfo.InvariantCulture) + "\t"
                    + Seconds.ToString("0.0", CultureInfo.InvariantCulture) + "\t"
                    + Deaths.ToString(CultureInfo.InvariantCulture) + "\t"
                    + BestDps.ToString("0", CultureInfo.InvariantCulture) + "\t"
                    + Esc(BestDpsName) + "\t"
                    + (Solo ? "1" : "0") + "\t"
                    + Esc(Difficulty) + "\t"
                    + Esc(Names);
            }
            /// <summary>
            /// Returns null for fewer than nine fields or for any number that fails to parse, so
            /// EnsureLoaded silently drops that line instead of failing the whole load.
            /// </summary>
            internal static Record Parse(string line)
            {
                try
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 9) return null;
                    return new Record
                    {
                        Boss = int.Parse(f[0], CultureInfo.InvariantCulture),
                        Date = long.Parse(f[1], CultureInfo.InvariantCulture),
                        Seconds = float.Parse(f[2], CultureInfo.InvariantCulture),
                        Deaths = int.Parse(f[3], CultureInfo.InvariantCulture),
                        BestDps = float.Parse(f[4], CultureInfo.InvariantCulture),
                        BestDpsName = Unesc(f[5]),
                        Solo = f[6] == "1",
                        Difficulty = Unesc(f[7]),
                        Names = Unesc(f[8])
                    };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Tabs and newlines become spaces so a value can never split a column or a line;
        /// backslashes are doubled, and Unesc collapses them back.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", " ").Replace("\n", " "); }
        static string Unesc(string s) { return (s ?? "").Replace("\\\\", "\\"); }

        static string FilePath()
        {
            // Without a ZNet instance the world is 0, so records land in 0.txt.
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            return System.IO.Path.Combine(ModPaths.Sub("BossRecords"), world.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>
        /// Shared cache for the world in _world; ordered by insertion, which the 400-record cap
        /// relies on to drop the oldest entries.
        /// </summary>
        static readonly List<Record> All = new List<Record>();
        static long _world = -1L;

        static void EnsureLoaded()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            // Reloads only when the world UID changes or the last read failed, so switching worlds
            // swaps the whole list.
            if (_loaded && _world == world) return;
            _world = world;
            _loaded = true;
            All.Clear();
            try
            {
                string p = FilePath();
                if (!File.Exists(p)) return;
                foreach (string ln in File.ReadAllLines(p))
                {
                    if (string.IsNullOrEmpty(ln)) continue;
                    Record r = Record.Parse(ln);
                    if (r != null) All.Add(r);
                }
            }
            catch (Exception e) { _loaded = false; All.Clear(); Plugin.Warn("Boss records: could not read the file: " + e.Message); }
        }
        /// <summary>
        /// Left false after a read error, which both makes the next call retry and stops Save from
        /// overwriting the file.
        /// </summary>
        static bool _loaded;

        internal static bool AddAndIsBestTime(BossScore.Result res)
        {
            try
            {
                EnsureLoaded();
                // The run counts as a best time unless a stored run for the same boss with at
                // least one participant was as fast or faster; a tie (120.0 vs 120.0) is not a
                // best.
                bool best = true;
                for (int i = 0; i < All.Count; i++)
                    if (All[i].Boss == res.BossPrefab && All[i].Seconds <= res.Seconds
                        && Parts(All[i]).Count > 0) { best = false; break; }

                var r = new Record
                {
                    Boss = res.BossPrefab,
                    Date = res.DateTicks,
                    Seconds = res.Seconds,
                    Deaths = res.TotalDeaths,
                    Difficulty = res.Difficulty,
                    Solo = res.Rows.Count == 1
                };
                var sb = new StringBuilder();
                for (int i = 0; i < res.Rows.Count; i++)
                {
                    BossScore.Row row = res.Rows[i];
                    if (sb.Length > 0) sb.Append('|');
                    sb.Append(Esc(row.Name)).Append(':').Append(Mathf.RoundToInt(row.Damage)).Append(':').Append(row.Deaths);
                    // Strict comparison keeps the first of equally fast participants.
                    if (row.Dps > r.BestDps) { r.BestDps = row.Dps; r.BestDpsName = row.Name; }
                }
                r.Names = sb.ToString();
                All.Add(r);
                // With 401 records, RemoveRange(0, 1) drops the oldest one.
                if (All.Count > 400) All.RemoveRange(0, All.Count - 400);
                Save();
                return best;
            }
            catch (Exception e) { Plugin.Warn("Boss records: could not add: " + e.Message); return false; }
        }

        static void Save()
        {
            // Nothing is written while the file could not be read, so stored records are kept.
            if (!_loaded) return;
            string path = FilePath();
            var sb = new StringBuilder(All.Count * 96);
            for (int i = 0; i < All.Count; i++) sb.Append(All[i].Line()).Append('\n');
            // The text is built on the calling thread, so later changes to All cannot alter what
            // this background write stores.
            string text = sb.ToString();
            Background.Run(() =>
            {
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); ModPaths.WriteSafe(path, text, new UTF8Encoding(false)); }
                catch (Exception e) { Plugin.Warn("Boss records: could not write the file: " + e.Message); }
            });
        }

        // Стирает записи одного босса в этом мире.
        internal static void ResetBoss(int bossPrefab)
        {
            // Loading first matters: clearing an unloaded list and saving would write only what
            // remained.
            EnsureLoaded();
            All.RemoveAll(r => r.Boss == bossPrefab);
            Save();
        }

        struct Part { internal string Name; internal float Damage; internal int Deaths; }

        /// <summary>
        /// Splits "name:damage:deaths" entries; a missing or unparsable damage or death count stays
        /// 0, and the list comes back sorted by damage, highest first.
        /// </summary>
        static List<Part> Parts(Record r)
        {
            var list = new List<Part>();
            if (string.IsNullOrEmpty(r.Names)) return list;
            foreach (string item in r.Names.Split('|'))
            {
                if (item.Length == 0) continue;
                string[] p = item.Split(':');
                var part = new Part();
                part.Name = Unesc(p.Length > 0 ? p[0] : "");
                if (p.Length > 1) float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out part.Damage);
                if (p.Length > 2) int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out part.Deaths);
                list.Add(part);
            }
            list.Sort((x, y) => y.Damage.CompareTo(x.Damage));
            return list;
        }

        /// <summary>
        /// The leader is the top-damage participant, or "?" when the record has none.
        /// </summary>
        static string Leader(Record r, out int players)
        {
            List<Part> parts = Parts(r);
            players = parts.Count;
            return parts.Count > 0 ? parts[0].Name : "?";
        }

        // Все столы сразу: одним вызовом собираются время, убийства, DPS, первая и
        // последняя победа.
        internal static BossScore.Board BuildBoard(int bossPrefab)
        {
            var board = new BossScore.Board();
            board.BossPrefab = bossPrefab;
            try
            {
                EnsureLoaded();
                var mine = new List<Record>();
                // Records with no participants are left out of every table and of Count.
                for (int i = 0; i < All.Count; i++)
                    if (All[i].Boss == bossPrefab && Parts(All[i]).Count > 0) mine.Add(All[i]);
                board.Count = mine.Count;
                if (mine.Count == 0) return board;

                // Earliest date wins; on equal dates the record met first in the list is kept.
                Record first = mine[0];
                for (int i = 1; i < mine.Count; i++) if (mine[i].Date < first.Date) first = mine[i];
                int players;
                board.FirstLeader = Leader(first, out players);
                board.FirstPlayers = players;
                board.FirstDate = first.Date;

                var byTime = new List<Record>(mine);
                byTime.Sort((x, y) => x.Seconds.CompareTo(y.Seconds));
                for (int i = 0; i < byTime.Count && i < 10; i++)
                {
                    Record r = byTime[i];
                    int pl;
                    string who = Leader(r, out pl);
                    board.Times.Add(new BossScore.TimeRow { Leader = who, Players = pl, Seconds = r.Seconds, Deaths = r.Deaths, Difficulty = r.Difficulty, Date = r.Date, Solo = r.Solo });
                }

                // Counts one kill per record in which a name appears, compared ordinally, so names
                // differing only in case are separate.
                var map = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < mine.Count; i++)
                {
                    List<Part> parts = Parts(mine[i]);
                    for (int k = 0; k < parts.Count; k++)
                    {
                        int cur;
                        map.TryGetValue(parts[k].Name, out cur);
                        map[parts[k].Name] = cur + 1;
                    }
                }
                var kills = new List<KeyValuePair<string, int>>(map);
                kills.Sort((x, y) => y.Value.CompareTo(x.Value));
                for (int i = 0; i < kills.Count && i < 10; i++)
                    board.Kills.Add(new BossScore.KillRow { Name = kills[i].Key, Kills = kills[i].Value });

                var byDps = new List<Record>(mine);
                byDps.Sort((x, y) => y.BestDps.CompareTo(x.BestDps));
                for (int i = 0; i < byDps.Count && i < 10; i++)
                {
                    Record r = byDps[i];
                    // Zero-DPS records are skipped inside the first ten, so the table can hold
                    // fewer than ten rows even when more records exist.
                    if (r.BestDps <= 0f) continue;
                    board.Dps.Add(new BossScore.DpsRow { Name = r.BestDpsName, Dps = r.BestDps, Date = r.Date });
                }

                Record latest = mine[0];
                for (int i = 1; i < mine.Count; i++) if (mine[i].Date > latest.Date) latest = mine[i];
                var last = new BossScore.LastKill();
                last.Seconds = latest.Seconds;
                last.Difficulty = latest.Difficulty;
                last.Date = latest.Date;
                last.Solo = latest.Solo;
                last.Deaths = latest.Deaths;
                List<Part> lp = Parts(latest);
                float lpTotal = 0f;
                for (int i = 0; i < lp.Count; i++) lpTotal += lp[i].Damage;
                // Percent is each share of the total, so damages 300 and 100 give 75 and 25; for
                // fights of 0.5 s or less the raw damage stands in for DPS to avoid a tiny
                // divisor.
                for (int i = 0; i < lp.Count && i < 20; i++)
                    last.Rows.Add(new BossScore.Row { Name = lp[i].Name, Damage = lp[i].Damage, Deaths = lp[i].Deaths, Percent = lpTotal > 0f ? lp[i].Damage / lpTotal * 100f : 0f, Dps = latest.Seconds > 0.5f ? lp[i].Damage / latest.Seconds : lp[i].Damage });
                board.Last = last;
            }
            catch (Exception e) { Plugin.Warn("Boss records (board): " + e.Message); }
            return board;
        }
    }
}
