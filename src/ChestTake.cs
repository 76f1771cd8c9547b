using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One timed pull of one item type: keep taking from the listed chests until
    // the player's inventory holds the wanted amount, every chest is spent, or
    // 5 seconds go by.
    internal static class ChestTake
    {
        /// <summary>
        /// Run origin tags, so Cancel and Tell can tell a pull started from the storage panel apart
        /// from one started from the search.
        /// </summary>
        internal const int FromPanel = 0;
        internal const int FromSearch = 1;

        /// <summary>
        /// With a step every 0.2 s, a 5 s budget gives the immediate first step plus about 25 more
        /// before a waiting run gives up.
        /// </summary>
        private const float TakeSeconds = 5.0f;
        private const float StepSeconds = 0.2f;

        private static string _key;
        private static int _left;
        private static int _done;
        private static int _source;
        /// <summary>
        /// Both deadlines use unscaled time, so a changed time scale neither stretches nor shortens
        /// a run.
        /// </summary>
        private static float _until;
        private static float _next;
        private static string _status;
        private static float _statusUntil;

        // Completed-run counter.
        private static int _finished;

        // Sanctuary state, recomputed at most once per frame.
        private static int _sanctFrame = -1;
        private static bool _sanctOk;

        // Candidates scratch - chests within reach, ordered nearest first.
        private static readonly List<Container> Snap = new List<Container>(256);
        private static readonly List<Container> Sources = new List<Container>(32);
        private static readonly List<float> SourceDist = new List<float>(32);

        // Pickup toast - Character.ShowPickupMessage is private, so it is
        // resolved once.
        private static readonly MethodInfo PickupMessage =
            AccessTools.Method(typeof(Character), "ShowPickupMessage", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });

        internal static string Key { get { return _key; } }

        // Completed-run counter, for callers that re-aim once per finished run.
        internal static int Finished { get { return _finished; } }

        /// <summary>
        /// Null once the message has expired, so callers never have to compare times themselves.
        /// </summary>
        internal static string Status { get { return _status != null && Time.unscaledTime < _statusUntil ? _status : null; } }

        /// <summary>
        /// Falls back to 50 when the config entry is not bound.
        /// </summary>
        internal static float Range { get { return Cfg.ChestFinderRange == null ? 50f : Cfg.ChestFinderRange.Value; } }

        internal static bool KeepOne { get { return Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value; } }

        internal static void Say(string text, float seconds)
        {
            _status = text;
            _statusUntil = Time.unscaledTime + seconds;
        }

        // Chests that skip the guard-stone check are always visible; the rest
        // need access through any covering ward.
        internal static bool Visible(Container c, long playerId)
        {
            if (c == null || !ContainerRegistry.Usable(c, false, playerId)) return false;
            if (c.m_checkGuardStone) return true;
            try { return PrivateArea.CheckAccess(c.transform.position, 0f, false, false); }
            catch { return false; }
        }

        // Copies of a token a container holds - one below when the keep-one
        // toggle is on, so a pull can never strip its last one.
        internal static int Spare(Inventory inv, string token)
        {
            if (inv == null || token == null) return 0;
            int total = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it != null && it.m_shared != null && it.m_shared.m_name == token)
                    total += Mathf.Max(1, it.m_stack);
            }
            // Stacks of 20 and 5 give 25, or 24 with keep-one on. A chest holding a single copy
            // then reports 0 and drops out of every search.
            if (total > 0 && KeepOne) total--;
            return total;
        }

        // Sanctuary is either off, or the player is inside one - counted once
        // per frame.
        internal static bool SanctuaryOk(Player p)
        {
            if (Cfg.NearbyChestsSanctuary == null || !Cfg.NearbyChestsSanctuary.Value) return true;
            if (p == null) return false;
            // Later calls in the same frame reuse the cached answer, even if the player has moved
            // since.
            if (_sanctFrame != Time.frameCount)
            {
                _sanctFrame = Time.frameCount;
                _sanctOk = WardSystem.SanctuaryOn && WardSystem.InSanctuary(p.transform.position);
            }
            return _sanctOk;
        }

        // How many copies all visible chests in reach could give.
        internal static int Available(Player p, string token)
        {
            if (p == null || string.IsNullOrEmpty(token)) return 0;
            long pid = p.GetPlayerID();
            float r = Range;
            // Distances are compared squared to avoid a square root. A range of 50 compares
            // against 2500.
            float r2 = r * r;
            Vector3 origin = p.transform.position;

            int total = 0;
            ContainerRegistry.Snapshot(Snap);
            for (int i = 0; i < Snap.Count; i++)
            {
                Container c = Snap[i];
                if (c == null) continue;
                if ((c.transform.position - origin).sqrMagnitude > r2) continue;
                if (!Visible(c, pid)) continue;
                total += Spare(c.GetInventory(), token);
            }
            return total;
        }

        // One live stack of the token somewhere in reach.
        internal static ItemDrop.ItemData Sample(Player p, string token)
        {
            if (p == null || string.IsNullOrEmpty(token)) return null;
            long pid = p.GetPlayerID();
            float r2 = Range * Range;
            Vector3 origin = p.transform.position;
            ContainerRegistry.Snapshot(Snap);
            for (int i = 0; i < Snap.Count; i++)
            {
                Container c = Snap[i];
                if (c == null || (c.transform.position - origin).sqrMagnitude > r2 || !Visible(c, pid)) continue;
                Inventory inv = c.GetInventory();
                // A chest whose only copy is held back by keep-one is skipped, so the sample
                // always comes from a chest that can give.
                if (Spare(inv, token) <= 0) continue;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int j = 0; j < items.Count; j++)
                {
                    if (items[j] != null && items[j].m_shared != null && items[j].m_shared.m_name == token) return items[j];
                }
            }
            return null;
        }

        // How many copies fit in the backpack.
        internal static int Room(Player p, ItemDrop.ItemData sample)
        {
            return p == null ? 0 : ContainerRegistry.FreeSpaceFor(p.GetInventory(), sample);
        }

        internal static void Begin(string token, int amount, int source = FromPanel)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(token) || amount <= 0) return;
            _key = token;
            _left = amount;
            _done = 0;
            _source = source;
            _until = Time.unscaledTime + TakeSeconds;
            // Step runs at once and sets its own next time, so the zero here only marks that no
            // step has run yet.
            _next = 0f;
            _status = null;
            Step(p);
        }

        internal static void Cancel(int source = FromPanel)
        {
            // Only the surface that started the run may cancel it. A cancel from the other source
            // is ignored.
            if (_key != null && _source == source) _key = null;
        }

        internal static void Tick()
        {
            if (_key == null) return;
            Player p = Player.m_localPlayer;
            // Death clears the run without End, so Finished does not advance.
            if (p == null || p.IsDead()) { _key = null; return; }
            if (Time.unscaledTime >= _next) Step(p);
        }

        private static void Step(Player p)
        {
            // Set first so every early return below still paces the next step.
            _next = Time.unscaledTime + StepSeconds;
            Inventory mine = p.GetInventory();
            if (mine == null) { _key = null; return; }

            // Outside the sanctuary - stop with a notice.
            if (!SanctuaryOk(p))
            {
                Tell(p, Translation.T("sp_sanct_out"));
                End();
                return;
            }

            long pid = p.GetPlayerID();
            float r = Range;
            float r2 = r * r;
            Vector3 origin = p.transform.position;

            // Every chest in reach that still holds the token, nearest first.
            Sources.Clear();
            SourceDist.Clear();
            ContainerRegistry.Snapshot(Snap);
            for (int i = 0; i < Snap.Count; i++)
            {
                Container c = Snap[i];
                if (c == null) continue;
                float d2 = (c.transform.position - origin).sqrMagnitude;
                if (d2 > r2 || !Visible(c, pid) || Spare(c.GetInventory(), _key) <= 0) continue;
                // Insertion sort by squared distance. The strict > keeps snapshot order for equal
                // distances. Distances 4, 9 and then 1 end up ordered 1, 4, 9.
                int at = SourceDist.Count;
                while (at > 0 && SourceDist[at - 1] > d2) at--;
                Sources.Insert(at, c);
                SourceDist.Insert(at, d2);
            }

            bool waiting = false;
            bool full = false;
            int added = 0;
            ItemDrop.ItemData shown = null;
            for (int i = 0; i < Sources.Count && _left > 0; i++)
            {
                Container c = Sources[i];

                // Not ready for this player yet - wait for it.
                if (!ContainerRegistry.PlayerReady(c)) { waiting = true; continue; }

                // Not writable yet - wait for it.
                if (!ContainerRegistry.PrepareWrite(c)) { waiting = true; continue; }

                Inventory chest = c.GetInventory();
                // full is shared across chests. Once the backpack refuses anything, no later chest
                // is tried this step.
                int got = TakeFrom(chest, mine, _key, _left, ref full, ref shown);
                if (got > 0)
                {
                    _left -= got;
                    _done += got;
                    added += got;
                    DepositFeedback.Taken(c, _key, got);
                }
                if (full) break;
            }

            if (added > 0 && shown != null) Picked(p, shown, added);

            // Chests still waiting keep the run alive until the time budget
            // runs out.
            if (_left > 0 && !full && Sources.Count > 0 && waiting && Time.unscaledTime < _until)
            {
                if (_done == 0) Say(Translation.T("sp_waiting"), 1f);
                return;
            }

            // A notice is given only when nothing at all was taken. Any partial success just
            // clears the status.
            if (full && _done == 0) Tell(p, Translation.T("sp_full"));
            else if (_done == 0 && Sources.Count == 0) Tell(p, Translation.T("ta_gone"));
            else if (_done == 0) Tell(p, Translation.T("sp_busy"));
            else _status = null;
            End();
        }

        // The status line always shows the result; a pull started from the
        // search also gets a centre message while the search is closed.
        private static void Tell(Player p, string text)
        {
            Say(text, 3.0f);
            if (_source == FromSearch && !ChestSearch.Open && p != null)
            {
                try { p.Message(MessageHud.MessageType.Center, text); }
                catch { }
            }
        }

        private static void End()
        {
            _key = null;
            // Counts every run that ended through here, whether it succeeded or not.
            _finished++;
        }

        private static void Picked(Player p, ItemDrop.ItemData item, int amount)
        {
            try
            {
                if (PickupMessage != null) PickupMessage.Invoke(p, new object[] { item, amount });
            }
            catch { }
        }

        // Moves up to `want` copies out of one chest, one stack at a time.
        private static int TakeFrom(Inventory chest, Inventory mine, string token, int want, ref bool full, ref ItemDrop.ItemData shown)
        {
            if (chest == null) return 0;
            // Caps the request at what this chest may give, so keep-one holds per chest.
            want = Mathf.Min(want, Spare(chest, token));
            int got = 0;
            List<ItemDrop.ItemData> items = chest.GetAllItems();
            // Walking from the end keeps the indices still to visit valid if a removal shrinks the
            // list.
            for (int k = items.Count - 1; k >= 0 && got < want; k--)
            {
                ItemDrop.ItemData it = items[k];
                if (it == null || it.m_shared == null || it.m_shared.m_name != token) continue;
                int space = ContainerRegistry.FreeSpaceFor(mine, it);
                if (space <= 0) { full = true; break; }
                // A stack of 50, 30 still wanted and room for 20 gives a chunk of 20.
                int chunk = Mathf.Min(Mathf.Min(Mathf.Max(1, it.m_stack), want - got), space);

                int added = ContainerRegistry.AddExact(mine, it, chunk);
                if (added <= 0) { full = true; break; }
                if (shown == null) shown = it;

                // The chest refused the removal - take the copies back out of
                // the backpack.
                if (!chest.RemoveItem(it, added))
                {
                    // Takes the copies back out by name and quality, so the backpack ends where it
                    // started when the chest refuses the removal.
                    try { mine.RemoveItem(it.m_shared.m_name, added, it.m_quality); }
                    catch { }
                    full = true;
                    break;
                }
                got += added;

                // The backpack could not take the whole stack.
                if (added < chunk) { full = true; break; }
            }
            return got;
        }
    }
}
