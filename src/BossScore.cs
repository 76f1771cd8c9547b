/*
 * Tracks damage and deaths against each boss and, when the boss dies, turns them into a ranked
 * breakdown that every client sees. Hits arrive through the Character.ApplyDamage postfix and go
 * into a per-boss Pending batch. Only the client that owns the boss keeps these batches. Every
 * half second, Tick folds each batch into a Fight that is serialized onto the boss's ZDO, so a new
 * owner carries on the same tally. A player's death is routed to the owner by RPC. On the boss's
 * death the owner flushes and builds a Result. A server records and broadcasts it itself; a client
 * sends it to the server, which does the same. Record boards are fetched from the server per boss
 * prefab on request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Boss accounting and the post-kill breakdown. Tallied on the client that owns the boss; the
    // per-player stats ride on the boss's own ZDO, so whoever holds the boss when it dies can build the
    // report. A player's death and the finished table travel through RPCs.
    internal static class BossScore
    {
        internal const string RpcDied = "Cynotix.UQ.BossDied";        // -> owner: a player died near your boss
        internal const string RpcPanel = "Cynotix.UQ.BossPanel";      // server -> all clients: the kill breakdown
        internal const string RpcStore = "Cynotix.UQ.BossStore";      // owner -> server: the finished table
        internal const string RpcAsk = "Cynotix.UQ.BossRecAsk";       // client -> server: one boss's board
        internal const string RpcRecords = "Cynotix.UQ.BossRecords";  // server -> client: an answer to either
        internal const string RpcReset = "Cynotix.UQ.BossReset";      // client -> server: clear the board (master only)

        /// <summary>
        /// A stable hash, so every peer computes the same key and reads the same field off the boss
        /// ZDO.
        /// </summary>
        private static readonly int ZKey = StringExtensionMethods.GetStableHashCode("UQ_bossscore");

        // The tally rides on the boss's own ZDO, stored as raw bytes, and gets written at most twice a
        // second. The kill is the final save.
        private const float FlushGap = 0.5f;
        private const int Keep = 400;
        internal const int KeepPerWorld = 400;

        /// <summary>
        /// Open batches keyed by boss ZDOID, only for bosses this client owns. An entry is removed
        /// when the boss dies or its ownership moves, and the whole map is cleared on leaving the
        /// world.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> Live = new Dictionary<ZDOID, Pending>();
        /// <summary>
        /// Reused buffer of ids that are due for a flush. Tick collects into it first, because that
        /// loop may remove entries from Live, which can't happen while Live is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Scratch = new List<ZDOID>(8);

        /// <summary>
        /// One player's share of a fight: damage is summed and deaths are counted.
        /// </summary>
        private sealed class Tally { internal float Damage; internal int Deaths; }

        // The fight as it has been tallied so far. It lives on the boss's own ZDO.
        private sealed class Fight
        {
            /// <summary>
            /// UTC ticks of the first flush; zero means the fight hasn't started yet. Build
            /// measures the fight's length from this.
            /// </summary>
            internal long StartTicks;
            internal float MaxHealth;
            internal float Others;
            internal float BiggestHit;
            internal string BiggestName = "";
            internal string FinalName = "";
            internal readonly Dictionary<string, Tally> Players = new Dictionary<string, Tally>();

            /// <summary>
            /// Get-or-create, so merging deltas never needs a separate existence check.
            /// </summary>
            internal Tally Of(string name)
            {
                if (!Players.TryGetValue(name, out Tally t)) { t = new Tally(); Players[name] = t; }
                return t;
            }

            /// <summary>
            /// The field order must match Read exactly. The player list is written as a count
            /// followed by name, damage and deaths for each player.
            /// </summary>
            internal void Write(ZPackage p)
            {
                p.Write(StartTicks); p.Write(MaxHealth); p.Write(Others);
                p.Write(BiggestName ?? ""); p.Write(BiggestHit); p.Write(FinalName ?? "");
                p.Write(Players.Count);
                foreach (KeyValuePair<string, Tally> kv in Players)
                {
                    p.Write(kv.Key); p.Write(kv.Value.Damage); p.Write(kv.Value.Deaths);
                }
            }

            /// <summary>
            /// Null or empty data yields a blank Fight with StartTicks 0, which Flush treats as a
            /// new fight. If reading fails partway, the fields read before the failure are kept. At
            /// most 64 players are read.
            /// </summary>
            internal static Fight Read(byte[] data)
            {
                Fight f = new Fight();
                if (data == null || data.Length == 0) { return f; }
                try
                {
                    ZPackage p = new ZPackage(data);
                    f.StartTicks = p.ReadLong(); f.MaxHealth = p.ReadSingle(); f.Others = p.ReadSingle();
                    f.BiggestName = p.ReadString(); f.BiggestHit = p.ReadSingle(); f.FinalName = p.ReadString();
                    for (int n = p.ReadInt(), i = 0; i < n && i < 64; i++)
                    {
                        string name = p.ReadString();
                        f.Players[name] = new Tally { Damage = p.ReadSingle(), Deaths = p.ReadInt() };
                    }
                }
                catch { /* a tally that won't read just means this fight starts from now, not a crash */ }
                return f;
            }
        }

        /// <summary>
        /// Deltas since the last flush, not running totals. Flush zeroes everything here except
        /// MaxHealth and FlushAt.
        /// </summary>
        private sealed class Pending
        {
            internal readonly Dictionary<string, Tally> Players = new Dictionary<string, Tally>();
            internal string BiggestName = "";
            internal float Others;
            internal float BiggestHit;
            internal string FinalName = "";
            internal float MaxHealth;
            internal float FlushAt;

            /// <summary>
            /// MaxHealth and FlushAt are ignored here, so a batch that only cached the boss's
            /// health is treated as empty and skipped by Tick.
            /// </summary>
            internal bool Empty => Players.Count == 0 && Others <= 0f && BiggestHit <= 0f && string.IsNullOrEmpty(FinalName);
        }

        /// <summary>
        /// Each flag is false while its config entry is null. Any gates all tracking, so either
        /// feature alone turns the tallying on.
        /// </summary>
        internal static bool PanelOn => Cfg.BossScoreboard != null && Cfg.BossScoreboard.Value;
        internal static bool RecordsOn => Cfg.BossRecords != null && Cfg.BossRecords.Value;
        internal static bool Any => PanelOn || RecordsOn;

        // --- damage ---

        internal static void Hit(Character boss, HitData hit)
        {
            if (!Any || boss == null || hit == null) { return; }
            try
            {
                // IsBoss is checked before the component lookup because this runs for every
                // damaged character.
                if (!boss.IsBoss()) { return; }           // the gate, and the only real cost: most hits end here

                ZNetView view = boss.GetComponent<ZNetView>();
                // Only the boss's owner tallies.
                if (view == null || !view.IsValid() || !view.IsOwner()) { return; }

                // A hit that deals zero or less adds nothing, not even a "final hit" name.
                float dmg = hit.GetTotalDamage();
                if (dmg <= 0f) { return; }                // blocked or fully resisted - it did nothing

                ZDOID id = boss.GetZDOID();
                if (id.IsNone()) { return; }

                // The first hit on a boss opens a batch, and its first flush falls FlushGap later.
                if (!Live.TryGetValue(id, out Pending pd))
                {
                    pd = new Pending { FlushAt = Time.unscaledTime + FlushGap };
                    Live[id] = pd;
                }
                // Captured once per batch. Flush only copies it into a Fight that has no max
                // health stored yet.
                if (pd.MaxHealth <= 0f) { pd.MaxHealth = boss.GetMaxHealth(); }

                if (IsPlayer(hit.m_attacker, out string who))
                {
                    if (!pd.Players.TryGetValue(who, out Tally t)) { t = new Tally(); pd.Players[who] = t; }
                    t.Damage += dmg;
                    pd.FinalName = who;                   // the last player to land a hit

                    // Strictly greater, so a tie keeps the earlier hitter. For example, hits of
                    // 120, 300 and 300 leave BiggestHit at 300, credited to whoever landed the
                    // first 300.
                    if (dmg > pd.BiggestHit) { pd.BiggestHit = dmg; pd.BiggestName = who; }
                }
                else
                {
                    pd.Others += dmg;                     // tamed creatures, the world itself
                }
            }
            catch (Exception e) { Plugin.Warn("Boss scoreboard (hit): " + e.Message); }
        }

        // --- deaths ---
        // A local player's death is charged to the nearest living boss and sent to that boss's owner.

        internal static void PlayerDied(Player player)
        {
            // Only the dying player's own client reports, so each death is counted once no matter
            // how many clients see it.
            if (!Any || player == null || player != Player.m_localPlayer) { return; }
            try
            {
                // This is the same radius NearestBoss compares squared; a player dying farther
                // from every living boss charges no one.
                Character boss = NearestBoss(player.transform.position, 60f);
                if (boss == null) { return; }

                ZNetView view = boss.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { return; }

                ZDOID id = boss.GetZDOID();
                // An owner of 0 means the ZDO has no owner.
                long owner = view.GetZDO() != null ? view.GetZDO().GetOwner() : 0L;
                string who = player.GetPlayerName();

                // With no owner or no RPC system, the death goes into this client's own batch.
                // Tick drops that batch later if this client doesn't own the boss's ZDO.
                if (owner == 0L || ZRoutedRpc.instance == null) { AddDeath(id, who); return; }

                ZPackage pkg = new ZPackage();
                pkg.Write(id);
                pkg.Write(who ?? "");
                // The package is built first but is only sent when someone else owns the boss; a
                // local owner adds the death directly.
                if (owner == ZNet.GetUID()) { AddDeath(id, who); }
                else { ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcDied, pkg); }
            }
            catch (Exception e) { Plugin.Warn("Boss scoreboard (death): " + e.Message); }
        }

        /// <summary>
        /// Runs on the boss's owner. It reads the id and name in the order PlayerDied wrote them,
        /// and quietly ignores a package that won't read.
        /// </summary>
        internal static void OnDied(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) { return; }
                ZDOID id = pkg.ReadZDOID();
                string who = pkg.ReadString();
                AddDeath(id, who);
            }
            catch { }
        }

        /// <summary>
        /// Like Hit, this opens a batch if none exists, so a death can start a tally before any
        /// damage has been recorded.
        /// </summary>
        private static void AddDeath(ZDOID id, string name)
        {
            if (id.IsNone() || string.IsNullOrEmpty(name)) { return; }
            if (!Live.TryGetValue(id, out Pending pd))
            {
                pd = new Pending { FlushAt = Time.unscaledTime + FlushGap };
                Live[id] = pd;
            }
            if (!pd.Players.TryGetValue(name, out Tally t)) { t = new Tally(); pd.Players[name] = t; }
            t.Deaths++;
        }

        // --- flushing ---

        internal static void Tick()
        {
            // Pending deltas only ever live in memory, so leaving the world loses whatever hasn't
            // been flushed.
            if (ZNet.instance == null)                    // left a world mid-fight - the tally dies with it
            {
                if (Live.Count > 0) { Live.Clear(); }
                return;
            }
            if (Live.Count == 0) { return; }

            float now = Time.unscaledTime;
            Scratch.Clear();
            foreach (KeyValuePair<ZDOID, Pending> kv in Live)
            {
                // Batches that aren't due yet stay untouched until a later tick.
                if (now < kv.Value.FlushAt) { continue; }
                Scratch.Add(kv.Key);
            }

            for (int i = 0; i < Scratch.Count; i++)
            {
                ZDOID id = Scratch[i];
                Pending pd = Live[id];
                // The batch is rescheduled before the ownership and empty checks, so even an empty
                // batch waits a full gap before it is looked at again.
                pd.FlushAt = now + FlushGap;

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                // A boss that unloaded or passed to another peer drops its batch here. Anything
                // not yet flushed is lost, and the new owner continues from the last saved Fight.
                if (zdo == null || !zdo.IsOwner()) { Live.Remove(id); continue; }   // ownership moved on
                if (pd.Empty) { continue; }

                Flush(id, pd);
            }
            Scratch.Clear();
        }

        // Folds the pending deltas into the ZDO tally and clears the batch, so calling it again from the
        // kill path doesn't count anything twice.
        private static Fight Flush(ZDOID id, Pending pd)
        {
            // Ownership is checked again because BossDead calls this directly. A null return tells
            // BossDead to fall back to the stored tally.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null || !zdo.IsOwner()) { return null; }

            Fight f = Fight.Read(zdo.GetByteArray(ZKey));
            // The fight clock starts at the first flush, not the first hit, so up to FlushGap of
            // the opening can fall outside the measured time.
            if (f.StartTicks == 0L) { f.StartTicks = DateTime.UtcNow.Ticks; }
            if (f.MaxHealth <= 0f) { f.MaxHealth = pd.MaxHealth; }

            foreach (KeyValuePair<string, Tally> kv in pd.Players)
            {
                Tally t = f.Of(kv.Key);
                t.Damage += kv.Value.Damage;
                t.Deaths += kv.Value.Deaths;
            }
            f.Others += pd.Others;
            // Example: a stored biggest hit of 400 by one player and a batch best of 350 by
            // another keeps the 400. Names are only overwritten when a larger hit arrives.
            if (pd.BiggestHit > f.BiggestHit) { f.BiggestHit = pd.BiggestHit; f.BiggestName = pd.BiggestName; }
            if (!string.IsNullOrEmpty(pd.FinalName)) { f.FinalName = pd.FinalName; }   // latest wins

            ZPackage p = new ZPackage();
            f.Write(p);
            zdo.Set(ZKey, p.GetArray());
            // The batch is zeroed after the write, so a second flush from the kill path adds
            // nothing twice. MaxHealth stays cached.
            pd.Players.Clear(); pd.Others = 0f; pd.BiggestHit = 0f; pd.BiggestName = ""; pd.FinalName = "";
            return f;
        }

        // --- the kill, from the owner's side ---

        internal static void BossDead(Character boss)
        {
            if (!Any || boss == null) { return; }
            try
            {
                if (!boss.IsBoss()) { return; }

                ZNetView view = boss.GetComponent<ZNetView>();
                ZDO z = (view != null && view.IsValid()) ? view.GetZDO() : null;
                if (z == null) { return; }

                ZDOID id = boss.GetZDOID();
                Fight f;
                if (z.IsOwner())
                {
                    // The owner merges any open batch into the ZDO and uses that merged Fight. If
                    // there is no batch, or Flush returns null, it reads what the ZDO already
                    // holds.
                    f = Live.TryGetValue(id, out Pending pd) ? (Flush(id, pd) ?? Fight.Read(z.GetByteArray(ZKey))) : Fight.Read(z.GetByteArray(ZKey));
                    z.RemoveByteArray(ZKey);                  // leaving it there would just show up on the next person to load the area
                }
                else
                {
                    f = Fight.Read(z.GetByteArray(ZKey));
                }
                // The batch is removed on every peer that sees the death, owner or not.
                Live.Remove(id);

                // A boss that died with nothing tallied produces no panel and no record.
                if (f.Players.Count == 0 && f.Others <= 0f) { return; }
                if (f.MaxHealth <= 0f) { f.MaxHealth = boss.GetMaxHealth(); }
                if (!z.IsOwner()) { return; }                  // only the owner turns a finished tally into a report

                Result r = Build(boss, f);
                if (r.Rows.Count == 0) { return; }

                // On the server the record check and broadcast happen here. A client ships the
                // Result through RpcStore instead, and OnStore on the server performs the same two
                // steps.
                if (ZNet.instance != null && ZNet.instance.IsServer()) { r.Record = RecordsOn && Store.AddAndIsBestTime(r); Broadcast(r); }
                else { ZPackage p = new ZPackage(); r.Write(p); ServerAuth.ToServer(RpcStore, p, OnStore); }
            }
            catch (Exception e) { Plugin.Warn("Boss scoreboard (death): " + e.Message); }
        }

        /// <summary>
        /// This runs on the server only. Record is recomputed on the server, so whatever value the
        /// sending client packed is overwritten.
        /// </summary>
        internal static void OnStore(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || pkg == null || !Any) { return; }
                Result r = Result.Read(pkg);
                if (r.Rows.Count == 0) { return; }
                r.Record = RecordsOn && Store.AddAndIsBestTime(r);
                Broadcast(r);
            }
            catch (Exception e) { Plugin.Warn("Boss scoreboard (store): " + e.Message); }
        }

        /// <summary>
        /// Seconds is wall-clock time from StartTicks to now. Percent is each player's share of
        /// player damage only, with Others left out. Example: A deals 600 and B deals 400 over 50
        /// s, giving 60% and 12 DPS, and 40% and 8 DPS. A fight of 0.5 s or less reports raw damage
        /// as DPS.
        /// </summary>
        private static Result Build(Character boss, Fight f)
        {
            Result r = new Result
            {
                Boss = boss.m_name,
                BossPrefab = BossPrefabOf(boss),
                DateTicks = DateTime.UtcNow.Ticks,
                Seconds = f.StartTicks > 0L ? Mathf.Max(0f, (float)(DateTime.UtcNow - new DateTime(f.StartTicks, DateTimeKind.Utc)).TotalSeconds) : 0f,
                Others = f.Others,
                MaxHealth = f.MaxHealth,
                BiggestName = f.BiggestName,
                BiggestHit = f.BiggestHit,
                FinalName = f.FinalName,
                Difficulty = BossDifficulty.Snapshot(boss)
            };
            float total = 0f;
            // TotalDeaths counts every player, including anyone cut from the table below.
            foreach (KeyValuePair<string, Tally> kv in f.Players) { total += kv.Value.Damage; r.TotalDeaths += kv.Value.Deaths; }

            foreach (KeyValuePair<string, Tally> kv in f.Players)
            {
                r.Rows.Add(new Row
                {
                    Name = kv.Key,
                    Damage = kv.Value.Damage,
                    Deaths = kv.Value.Deaths,
                    Percent = total > 0f ? kv.Value.Damage / total * 100f : 0f,
                    Dps = r.Seconds > 0.5f ? kv.Value.Damage / r.Seconds : kv.Value.Damage
                });
            }
            // Rows are sorted by damage, highest first, and only the top 20 are kept.
            r.Rows.Sort((a, b) => b.Damage.CompareTo(a.Damage));
            if (r.Rows.Count > 20) { r.Rows.RemoveRange(20, r.Rows.Count - 20); }
            return r;
        }

        private static void Broadcast(Result r)
        {
            if (ZRoutedRpc.instance == null) { return; }
            ZPackage p = new ZPackage();
            r.Write(p);
            // Dedicated servers receive this too, but OnPanel returns there without drawing
            // anything.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPanel, p);   // everyone, dedicated included
        }

        internal static void OnPanel(long sender, ZPackage pkg)
        {
            try
            {
                // Panels are only drawn from packages that ServerAuth.FromServer accepts, and only
                // when this client has the panel enabled.
                if (pkg == null || !PanelOn || !ServerAuth.FromServer(sender)) { return; }
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) { return; }
                BossPanel.Show(Result.Read(pkg));
            }
            catch (Exception e) { Plugin.Warn("Boss scoreboard (panel): " + e.Message); }
        }

        // --- who ---
        // The attacker is matched against the loaded players first, then the server's player list.

        private static bool IsPlayer(ZDOID attacker, out string name)
        {
            // Local players are matched by character ZDOID first. The server's roster then covers
            // attackers whose avatars aren't loaded on this peer. Names are cut to 24 characters,
            // and an empty result becomes "?". Two players with the same cleaned name share one
            // Tally.
            name = null;
            if (attacker.IsNone()) { return false; }

            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.GetZDOID() != attacker) { continue; }
                name = PortalSystem.Clean(p.GetPlayerName() ?? "", 24);
                if (string.IsNullOrEmpty(name)) { name = "?"; }
                return true;
            }

            if (ZNet.instance == null) { return false; }
            List<ZNet.PlayerInfo> roster = ZNet.instance.GetPlayerList();
            if (roster == null) { return false; }
            for (int i = 0; i < roster.Count; i++)
            {
                if (roster[i].m_characterID != attacker) { continue; }
                name = PortalSystem.Clean(roster[i].m_name ?? "", 24);
                if (string.IsNullOrEmpty(name)) { name = "?"; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The search starts at range squared and comparisons are strict, so a boss exactly at the
        /// edge isn't chosen. Dead bosses are skipped.
        /// </summary>
        private static Character NearestBoss(Vector3 at, float range)
        {
            List<Character> chars = Character.GetAllCharacters();
            Character found = null;
            float best = range * range;
            for (int i = 0; i < chars.Count; i++)
            {
                Character c = chars[i];
                if (c == null || c.IsDead() || !c.IsBoss()) { continue; }
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; found = c; }
            }
            return found;
        }

        internal static int BossPrefabOf(Character boss)
        {
            // Returns 0 when the boss has no view or ZDO, or when anything in the lookup throws.
            try { ZNetView v = boss.GetComponent<ZNetView>(); ZDO z = v != null ? v.GetZDO() : null; return z != null ? z.GetPrefab() : 0; } catch { return 0; }
        }

        /// <summary>
        /// Time is rounded to whole seconds and shown as minutes and two-digit seconds. Minutes are
        /// not wrapped into hours. For example, 125.6 becomes 126 and shows as "2:06"; 3725 shows
        /// as "62:05".
        /// </summary>
        internal static string TimeText(float seconds)
        {
            if (seconds < 0f) { seconds = 0f; }
            int s = Mathf.RoundToInt(seconds);
            return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // --- the board ---
        // The records live on the server; a client asks for one boss at a time, the page draws first and
        // fills in when the answer lands.

        internal static void AskRecords(int bossPrefab, string bossName)
        {
            if (!RecordsOn) { return; }
            // The page is marked pending first so it can draw at once; OnRecords fills it in when
            // the reply lands.
            BossRecordsPanel.Pending(bossPrefab, bossName);
            ZPackage pkg = new ZPackage();
            pkg.Write(bossPrefab);
            ServerAuth.ToServer(RpcAsk, pkg, OnAsk);
        }

        /// <summary>
        /// Server side. Requests that ServerAuth.RateOk refuses get no reply. The board is rebuilt
        /// from the store on every ask.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || pkg == null || !RecordsOn) { return; }
                if (!ServerAuth.RateOk(sender)) { return; }
                int prefab = pkg.ReadInt();
                Board b = Store.BuildBoard(prefab);
                ZPackage reply = new ZPackage();
                b.Write(reply);
                ServerAuth.Reply(sender, RpcRecords, reply, OnRecords);
            }
            catch (Exception e) { Plugin.Warn("Boss records (ask): " + e.Message); }
        }

        internal static void OnRecords(long sender, ZPackage pkg)
        {
            try
            {
                // Only boards that ServerAuth.FromServer accepts are shown.
                if (pkg == null || !ServerAuth.FromServer(sender)) { return; }
                BossRecordsPanel.Show(Board.Read(pkg));
            }
            catch (Exception e) { Plugin.Warn("Boss records (recv): " + e.Message); }
        }

        internal static void ResetRecords(int bossPrefab)
        {
            if (!RecordsOn) { return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(bossPrefab);
            ServerAuth.ToServer(RpcReset, pkg, OnReset);
        }

        /// <summary>
        /// Server side. A sender who isn't the master is logged by peer name and gets no reply.
        /// After a reset, the emptied board is sent back so the asker's page refreshes.
        /// </summary>
        internal static void OnReset(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || pkg == null || !RecordsOn) { return; }
                if (!Management.SenderIsMaster(sender))
                {
                    ZNetPeer who = zn.GetPeer(sender);
                    Plugin.Warn("Refused to clear boss records for '" + (who != null ? who.m_playerName : "?") + "': only the admin master may.");
                    return;
                }
                int prefab = pkg.ReadInt();
                Store.ResetBoss(prefab);
                Board b = Store.BuildBoard(prefab);
                ZPackage reply = new ZPackage();
                b.Write(reply);
                ServerAuth.Reply(sender, RpcRecords, reply, OnRecords);
            }
            catch (Exception e) { Plugin.Warn("Boss records (reset): " + e.Message); }
        }

        /// <summary>
        /// One player's line in a finished fight. Percent and Dps are computed once in Build and
        /// sent as they are.
        /// </summary>
        internal sealed class Row
        {
            internal string Name;
            internal float Damage;
            internal int Deaths;
            internal float Percent;
            internal float Dps;
        }

        // One finished fight, as sent to the server and shown on the kill panel.
        internal sealed class Result
        {
            internal string Boss = "";
            internal int BossPrefab;
            internal long DateTicks;
            internal float Seconds;
            internal readonly List<Row> Rows = new List<Row>();
            internal float Others;
            internal float MaxHealth;
            internal string BiggestName = "";
            internal float BiggestHit;
            internal string FinalName = "";
            internal int TotalDeaths;
            internal bool Record;

            /// <summary>
            /// The field order must match Read. Difficulty is declared below, but it travels
            /// between TotalDeaths and Record.
            /// </summary>
            internal void Write(ZPackage p)
            {
                p.Write(Boss); p.Write(BossPrefab); p.Write(DateTicks); p.Write(Seconds);
                p.Write(Others); p.Write(MaxHealth); p.Write(BiggestName ?? ""); p.Write(BiggestHit);
                p.Write(FinalName ?? ""); p.Write(TotalDeaths); p.Write(Difficulty ?? ""); p.Write(Record);
                p.Write(Rows.Count);
                for (int i = 0; i < Rows.Count; i++)
                {
                    p.Write(Rows[i].Name ?? ""); p.Write(Rows[i].Damage); p.Write(Rows[i].Deaths);
                    p.Write(Rows[i].Percent); p.Write(Rows[i].Dps);
                }
            }

            internal string Difficulty = "";

            internal static Result Read(ZPackage p)
            {
                Result r = new Result
                {
                    Boss = p.ReadString(), BossPrefab = p.ReadInt(), DateTicks = p.ReadLong(), Seconds = p.ReadSingle(),
                    Others = p.ReadSingle(), MaxHealth = p.ReadSingle(), BiggestName = p.ReadString(), BiggestHit = p.ReadSingle(),
                    FinalName = p.ReadString(), TotalDeaths = p.ReadInt(), Difficulty = p.ReadString(), Record = p.ReadBool()
                };
                int n = p.ReadInt();
                // At most 64 rows are read; Build never produces more than 20.
                for (int i = 0; i < n && i < 64; i++)
                {
                    r.Rows.Add(new Row { Name = p.ReadString(), Damage = p.ReadSingle(), Deaths = p.ReadInt(), Percent = p.ReadSingle(), Dps = p.ReadSingle() });
                }
                return r;
            }
        }

        // The whole of one boss's records - the three tables, the most recent kill, and the first kill.
        // Built fresh on every ask.
        internal sealed class Board
        {
            /// <summary>
            /// Count, Times, Kills, Dps and the First fields are filled by Store.BuildBoard; Last
            /// is null when no kill is recorded.
            /// </summary>
            internal int BossPrefab;
            internal int Count;
            internal readonly List<TimeRow> Times = new List<TimeRow>();
            internal readonly List<KillRow> Kills = new List<KillRow>();
            internal readonly List<DpsRow> Dps = new List<DpsRow>();
            internal string FirstLeader = "";
            internal int FirstPlayers;
            internal long FirstDate;
            internal LastKill Last;

            /// <summary>
            /// The three tables are each written as a count followed by their entries, then a flag
            /// marks whether Last follows.
            /// </summary>
            internal void Write(ZPackage p)
            {
                p.Write(BossPrefab); p.Write(Count); p.Write(FirstLeader ?? ""); p.Write(FirstPlayers); p.Write(FirstDate);
                p.Write(Times.Count);
                for (int i = 0; i < Times.Count; i++)
                {
                    TimeRow r = Times[i];
                    p.Write(r.Leader ?? ""); p.Write(r.Players); p.Write(r.Seconds); p.Write(r.Deaths); p.Write(r.Difficulty ?? ""); p.Write(r.Date); p.Write(r.Solo);
                }
                p.Write(Kills.Count);
                for (int i = 0; i < Kills.Count; i++) { p.Write(Kills[i].Name ?? ""); p.Write(Kills[i].Kills); }
                p.Write(Dps.Count);
                for (int i = 0; i < Dps.Count; i++) { p.Write(Dps[i].Name ?? ""); p.Write(Dps[i].Dps); p.Write(Dps[i].Date); }
                bool has = Last != null;
                p.Write(has);
                if (has)
                {
                    p.Write(Last.Seconds); p.Write(Last.Deaths); p.Write(Last.Difficulty ?? ""); p.Write(Last.Date); p.Write(Last.Solo);
                    p.Write(Last.Rows.Count);
                    for (int i = 0; i < Last.Rows.Count; i++)
                    {
                        Row r = Last.Rows[i];
                        p.Write(r.Name ?? ""); p.Write(r.Damage); p.Write(r.Deaths); p.Write(r.Percent); p.Write(r.Dps);
                    }
                }
            }

            /// <summary>
            /// Reads at most 10 entries per table and 20 rows for the last kill, mirroring the
            /// order Write uses.
            /// </summary>
            internal static Board Read(ZPackage p)
            {
                Board b = new Board { BossPrefab = p.ReadInt(), Count = p.ReadInt(), FirstLeader = p.ReadString(), FirstPlayers = p.ReadInt(), FirstDate = p.ReadLong() };
                int n = p.ReadInt();
                for (int i = 0; i < n && i < 10; i++) { b.Times.Add(new TimeRow { Leader = p.ReadString(), Players = p.ReadInt(), Seconds = p.ReadSingle(), Deaths = p.ReadInt(), Difficulty = p.ReadString(), Date = p.ReadLong(), Solo = p.ReadBool() }); }
                n = p.ReadInt();
                for (int i = 0; i < n && i < 10; i++) { b.Kills.Add(new KillRow { Name = p.ReadString(), Kills = p.ReadInt() }); }
                n = p.ReadInt();
                for (int i = 0; i < n && i < 10; i++) { b.Dps.Add(new DpsRow { Name = p.ReadString(), Dps = p.ReadSingle(), Date = p.ReadLong() }); }
                if (p.ReadBool())
                {
                    LastKill k = new LastKill { Seconds = p.ReadSingle(), Deaths = p.ReadInt(), Difficulty = p.ReadString(), Date = p.ReadLong(), Solo = p.ReadBool() };
                    int m = p.ReadInt();
                    for (int i = 0; i < m && i < 20; i++) { k.Rows.Add(new Row { Name = p.ReadString(), Damage = p.ReadSingle(), Deaths = p.ReadInt(), Percent = p.ReadSingle(), Dps = p.ReadSingle() }); }
                    b.Last = k;
                }
                return b;
            }
        }

        /// <summary>
        /// Entries in a board's fastest-kill table, along with who led the fight and its size.
        /// </summary>
        internal struct TimeRow { internal string Leader; internal int Players; internal float Seconds; internal int Deaths; internal string Difficulty; internal long Date; internal bool Solo; }
        internal struct KillRow { internal string Name; internal int Kills; }
        internal struct DpsRow { internal string Name; internal float Dps; internal long Date; }
        /// <summary>
        /// The most recent kill with its full table. A null Last on a Board means no kill is
        /// recorded.
        /// </summary>
        internal sealed class LastKill { internal float Seconds; internal int Deaths; internal string Difficulty = ""; internal long Date; internal bool Solo; internal readonly List<Row> Rows = new List<Row>(); }
    }

    /// <summary>
    /// Runs after every ApplyDamage on any character; Hit's IsBoss check turns away everything but
    /// bosses.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class BossScoreHitPatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            try { BossScore.Hit(__instance, hit); }
            catch (Exception e) { Plugin.Warn("Boss scoreboard: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class BossScoreDeathPatch
    {
        // A prefix: the tally has to be read off the ZDO before the game destroys the boss.
        static void Prefix(Character __instance)
        {
            try { BossScore.BossDead(__instance); }
            catch (Exception e) { Plugin.Warn("Boss scoreboard: " + e.Message); }
        }
    }

    /// <summary>
    /// Fires for every Player whose death runs here; PlayerDied keeps only the local player's.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class BossScorePlayerDeathPatch
    {
        static void Postfix(Player __instance)
        {
            try { BossScore.PlayerDied(__instance); }
            catch (Exception e) { Plugin.Warn("Boss scoreboard: " + e.Message); }
        }
    }
}
