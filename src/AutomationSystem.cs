/*
 * Registered stations live in a dictionary keyed by smelter and in a list used for iteration.
 * Register snapshots the vanilla timing and capacities and builds name maps from the conversion
 * list, and Apply rescales the smelter from config whenever settings change. Tick is rate-limited
 * by each station's NextCheck; on the owning peer it checks whether ore or fuel is low, queries
 * containers in range into the shared Buffer, trims the allowed ores by per-output limits when
 * rules exist, pulls ore and fuel, and then predicts when the next check is worthwhile. Failed
 * pulls set retry times, which WakeNearChanges clears when nearby containers change. The static
 * scratch collections are shared by all stations and are cleared or refilled before each use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using static UltimateQOL.Plugin;

namespace UltimateQOL
{
    // Makes stations speed-scalable and auto-feeding: ore and fuel come from
    // nearby containers, and the output goes back into storage.

    internal static class AutomationSystem
    {
        /// <summary>
        /// Backoff is the base delay after a failed pull and the fallback wait when progress can't
        /// be predicted. Every computed next-check delay is clamped between MinInterval and
        /// MaxInterval seconds.
        /// </summary>
        private const float Backoff = 60f;
        private const float MinInterval = 2f;
        private const float MaxInterval = 600f;

        /// <summary>
        /// ByStation serves lookups from the patches, and All serves iteration for settings
        /// changes, wake scans and counts. Register and Unregister keep the two in step.
        /// </summary>
        private static readonly Dictionary<Smelter, StationState> ByStation = new Dictionary<Smelter, StationState>();
        private static readonly List<StationState> All = new List<StationState>(64);
        /// <summary>
        /// Filled by ContainerRegistry.Query during a tick or a store and cleared in a finally
        /// block. PrepareRules counts products in it, so it must be filled before PrepareRules
        /// runs.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);
        /// <summary>
        /// ZDO key where the owner records the seconds-per-product that the bake timer was last
        /// scaled to, so SyncProgress can rescale when the speed changes.
        /// </summary>
        private static readonly int SppHash = "Cynotix.UQ.SecPerProduct".GetStableHashCode();
        /// <summary>
        /// AllowedOre maps an item's shared name to its ore prefab name for ores still allowed in
        /// this tick. Remaining maps an output prefab name to how many more units may be produced
        /// before its limit.
        /// </summary>
        private static readonly Dictionary<string, string> AllowedOre = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> Scratch = new List<string>(8);
        private static readonly HashSet<string> OreSkip = new HashSet<string>();

        /// <summary>
        /// Built on first use: hashes of the ZDO keys item0 to item255, which hold the queued ore
        /// names. At most 256 queue slots are inspected.
        /// </summary>
        private static int[] _itemHashes;

        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Subscribes once to settings changes so that every registered station is reapplied.
        /// </summary>
        internal static void Initialize()
        {
            Cfg.Changed += OnSettingsChanged;
        }

        internal static StationState Get(Smelter s)
        {
            StationState st;
            if (s == null || !ByStation.TryGetValue(s, out st)) return null;
            return st;
        }

        internal static void Register(Smelter s)
        {
            if (s == null || ByStation.ContainsKey(s)) return;
            ZNetView nview = GameAccess.NView(s);
            if (nview == null || nview.GetZDO() == null) return;
            StationDef def = Cfg.StationFor(s);
            if (def == null) return;

            // Null, already-registered, ZDO-less and unconfigured smelters were rejected above.
            // The state is attached as a component on the smelter's GameObject.
            StationState st = s.gameObject.AddComponent<StationState>();
            st.Station = s;
            st.NView = nview;
            st.Def = def;
            // The vanilla speed and capacities are captured here, before Apply changes the
            // smelter. Every later Apply therefore scales from these originals instead of
            // compounding on its own earlier result.
            st.VanillaSec = s.m_secPerProduct;
            st.VanillaMaxOre = s.m_maxOre;
            st.VanillaMaxFuel = s.m_maxFuel;
            if (s.m_fuelItem != null) st.FuelShared = s.m_fuelItem.m_itemData.m_shared.m_name;

            if (s.m_conversion != null)
            {
                for (int i = 0; i < s.m_conversion.Count; i++)
                {
                    Smelter.ItemConversion conv = s.m_conversion[i];
                    if (conv == null || conv.m_from == null) continue;
                    string from = conv.m_from.gameObject.name;
                    // ConversionByPrefab and OutputByOre are keyed by the ore prefab name, and
                    // OrePrefabByShared by the item's shared name. A later conversion with the
                    // same input overwrites an earlier one.
                    st.ConversionByPrefab[from] = conv;
                    st.OrePrefabByShared[conv.m_from.m_itemData.m_shared.m_name] = from;
                    if (conv.m_to != null)
                    {
                        string to = conv.m_to.gameObject.name;
                        st.OutputByOre[from] = to;
                        st.OutputShared[to] = conv.m_to.m_itemData.m_shared.m_name;
                    }
                }
            }

            // The state is published only once its maps are complete. RPC registration and the
            // first Apply follow.
            ByStation[s] = st;
            All.Add(st);
            PieceConfig.RegisterRpc(nview);
            Apply(st);
        }

        internal static void Unregister(StationState st)
        {
            if (st == null) return;
            if (st.Station != null)
            {
                // The live smelter is the dictionary key, so it is removed directly.
                ByStation.Remove(st.Station);
            }
            else
            {
                // A destroyed smelter compares equal to null under Unity's overloaded ==, yet it
                // is still a key. The entries are scanned for this state object by reference, and
                // ReferenceEquals is used to test whether a key was found.
                Smelter found = null;
                foreach (KeyValuePair<Smelter, StationState> kv in ByStation)
                {
                    if (ReferenceEquals(kv.Value, st)) { found = kv.Key; break; }
                }
                if (!ReferenceEquals(found, null)) ByStation.Remove(found);
            }
            All.Remove(st);
        }

        private static void OnSettingsChanged()
        {
            // Iterating backwards lets RemoveAt drop states whose smelter was destroyed without
            // skipping the next entry. The remaining stations are reapplied.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                StationState st = All[i];
                if (st == null || st.Station == null) All.RemoveAt(i);
                else Apply(st);
            }
        }

        private static void Apply(StationState st)
        {
            Smelter s = st.Station;
            StationDef def = st.Def;
            // Speed is a percentage clamped to 1..200, with 100 as the default, and product time
            // scales inversely. For a vanilla 30 s product, speed 200 gives 15 s and speed 50
            // gives 60 s.
            int speed = def.Speed != null ? Mathf.Clamp(def.Speed.Value, 1, 200) : 100;
            s.m_secPerProduct = st.VanillaSec * (100f / speed);
            bool enabled = def.Enabled.Value;
            // Capacities are raised only while automation is enabled and the configured value
            // exceeds vanilla. Otherwise the vanilla value is restored. Stations without a vanilla
            // ore or fuel slot are left alone.
            if (st.VanillaMaxOre > 0)
                s.m_maxOre = enabled && def.MaxOre != null && def.MaxOre.Value > st.VanillaMaxOre ? def.MaxOre.Value : st.VanillaMaxOre;
            if (st.VanillaMaxFuel > 0)
                s.m_maxFuel = enabled && def.MaxFuel != null && def.MaxFuel.Value > st.VanillaMaxFuel ? def.MaxFuel.Value : st.VanillaMaxFuel;
            st.Wake();
            // Setting HoverBuiltAt to -10 expires the one-second hover cache, so the next hover
            // rebuilds the text.
            st.HoverBuiltAt = -10f;
            SyncProgress(st);
        }

        // rescales the running bake timer when the product time changed
        internal static void SyncProgress(StationState st)
        {
            ZNetView nview = st.NView;
            // Only the owner writes the ZDO. Recording Cfg.Version lets Tick notice settings that
            // changed since the last sync.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            st.SyncedVersion = Cfg.Version;
            ZDO zdo = nview.GetZDO();
            float spp = st.Station.m_secPerProduct;
            float old = zdo.GetFloat(SppHash, 0f);
            // With no stored value, the timer is assumed to have been running at vanilla speed.
            if (old <= 0f) old = st.VanillaSec;
            if (Mathf.Approximately(old, spp) || spp <= 0f) return;
            float bake = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
            // Bake progress is kept proportional: 20 s into an old 40 s product becomes 10 s into
            // a new 20 s product. The clamp keeps the result within 0 and the new product time.
            if (bake > 0f && old > 0f && GameAccess.SmelterSetBakeTimer != null)
                GameAccess.SmelterSetBakeTimer(st.Station, Mathf.Clamp(bake * (spp / old), 0f, spp));
            // The new time is recorded even when nothing is baking, so the next rescale compares
            // against the current value.
            zdo.Set(SppHash, spp);
        }

        internal static PieceSettings Rules(StationState st)
        {
            // The state's cached raw text and parsed settings are passed by reference, so Read can
            // refresh them in place on the state.
            return PieceConfig.Read(st.NView, ref st.CfgRaw, ref st.Cfg);
        }

        /// <summary>
        /// For a ruled station this computes the remaining allowance per limited output. It starts
        /// from each accepted ore's output limit, then subtracts ore queued in the station, the
        /// pending spawn, and products already in the queried containers. Example: limit 100 bars,
        /// 5 ore queued, 2 pending and 90 bars in chests leave 3. Ores whose output has reached its
        /// limit are then removed from AllowedOre.
        /// </summary>
        private static int PrepareRules(StationState st, PieceSettings rules, ZDO zdo, int queue)
        {
            AllowedOre.Clear();
            Remaining.Clear();
            foreach (KeyValuePair<string, string> kv in st.OrePrefabByShared)
            {
                if (!rules.Accepts(kv.Value)) continue;
                AllowedOre[kv.Key] = kv.Value;
                string output;
                if (st.OutputByOre.TryGetValue(kv.Value, out output))
                {
                    int limit = rules.Limit(output);
                    // Several ores with the same output share one allowance, set by the first ore
                    // seen.
                    if (limit > 0 && !Remaining.ContainsKey(output)) Remaining[output] = limit;
                }
            }
            if (Remaining.Count == 0) return 0;

            if (_itemHashes == null)
            {
                _itemHashes = new int[256];
                for (int i = 0; i < _itemHashes.Length; i++)
                    _itemHashes[i] = ("item" + i.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
            }

            // Queue slots beyond 256 are not counted.
            int queued = Mathf.Min(queue, _itemHashes.Length);
            for (int i = 0; i < queued; i++)
                Subtract(st, zdo.GetString(_itemHashes[i], ""), 1);
            Subtract(st, zdo.GetString(ZDOVars.s_spawnOre, ""), zdo.GetInt(ZDOVars.s_spawnAmount, 0));

            List<string> keys = Scratch;
            keys.Clear();
            // Keys are copied to Scratch first because the values change inside the loop, and the
            // dictionary itself must not be modified while it is being enumerated.
            keys.AddRange(Remaining.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                string shared;
                if (st.OutputShared.TryGetValue(keys[i], out shared))
                    Remaining[keys[i]] -= PieceConfig.Count(Buffer, shared);
            }
            keys.Clear();

            DropReached(st);
            return LimitStatus(st);
        }

        private static void Subtract(StationState st, string ore, int amount)
        {
            // Empty ore names, non-positive amounts and ores whose output has no tracked limit
            // leave Remaining untouched.
            if (string.IsNullOrEmpty(ore) || amount <= 0) return;
            string output;
            int left;
            if (st.OutputByOre.TryGetValue(ore, out output) && Remaining.TryGetValue(output, out left))
                Remaining[output] = left - amount;
        }

        private static void DropReached(StationState st)
        {
            // Matching keys are collected first and removed afterwards, because AllowedOre cannot
            // be modified while it is being enumerated.
            Scratch.Clear();
            foreach (KeyValuePair<string, string> kv in AllowedOre)
            {
                string output;
                int left;
                if (st.OutputByOre.TryGetValue(kv.Value, out output) && Remaining.TryGetValue(output, out left) && left <= 0)
                    Scratch.Add(kv.Key);
            }
            for (int i = 0; i < Scratch.Count; i++) AllowedOre.Remove(Scratch[i]);
            Scratch.Clear();
        }

        private static int LimitStatus(StationState st)
        {
            // The status code is 0 when no output is at or below zero. It is 1 when some output
            // has reached its limit but some ore is still allowed, and 2 when no allowed ore is
            // left.
            int reached = 0;
            foreach (KeyValuePair<string, int> kv in Remaining)
                if (kv.Value <= 0) reached++;
            if (reached == 0) return 0;
            return AllowedOre.Count != 0 ? 1 : 2;
        }

        internal static void Tick(StationState st)
        {
            float now = Time.time;
            // Tick runs on every smelter update but returns at once until NextCheck. Non-owners
            // retry in 5 s. Disabled stations, stations with rules off, and stations with neither
            // an ore nor a fuel slot sleep for 600 s.
            if (now < st.NextCheck) return;

            StationDef def = st.Def;
            ZNetView nview = st.NView;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                st.NextCheck = now + 5f;
                return;
            }
            if (st.SyncedVersion != Cfg.Version) SyncProgress(st);
            if (!def.Enabled.Value)
            {
                st.NextCheck = now + MaxInterval;
                return;
            }
            PieceSettings rules = Rules(st);
            if (rules.Off)
            {
                PieceConfig.SetStatus(nview.GetZDO(), 0);
                st.NextCheck = now + MaxInterval;
                return;
            }

            Smelter s = st.Station;
            // The caps come from config when set and from vanilla otherwise. Either cap is 0 when
            // the station lacks that slot, or lacks conversions or a fuel item.
            int maxOre = st.VanillaMaxOre > 0 && st.OrePrefabByShared.Count > 0
                ? (def.MaxOre != null && def.MaxOre.Value > 0 ? def.MaxOre.Value : st.VanillaMaxOre) : 0;
            int maxFuel = st.VanillaMaxFuel > 0 && st.FuelShared != null
                ? (def.MaxFuel != null && def.MaxFuel.Value > 0 ? def.MaxFuel.Value : st.VanillaMaxFuel) : 0;
            if (maxOre <= 0 && maxFuel <= 0)
            {
                st.NextCheck = now + MaxInterval;
                return;
            }

            ZDO zdo = nview.GetZDO();
            int queue = zdo.GetInt(ZDOVars.s_queued, 0);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel is topped up at or below 10% of its cap, and ore once the queue is at or below
            // the low mark. For example, cap 20 gives a fuel threshold of 2, and an ore cap of 10
            // gives a low mark of 1. The epsilon absorbs float rounding, and the retry times hold
            // back after a failed attempt.
            float threshold = maxFuel * 0.1f;
            int oreLow = OreLowWater(maxOre);
            bool wantOre = maxOre > 0 && queue <= oreLow && queue < maxOre && now >= st.OreRetryAt;
            bool wantFuel = maxFuel > 0 && fuel <= threshold + 0.0001f && now >= st.FuelRetryAt;

            if (wantOre || wantFuel)
            {
                // Suppress is set while the station itself reads and edits containers. It is
                // always reset in finally, together with clearing Buffer.
                ContainerEvents.Suppress = true;
                try
                {
                    ContainerRegistry.Query(s.transform.position, def.Range.Value, true, 0L, Buffer);
                    ContainerRegistry.ClaimPending = false;
                    // Without rules, allowed is the station's own map. PullOre removes entries
                    // only when ruled, so that map is never altered.
                    bool ruled = rules.HasRules && st.OrePrefabByShared.Count > 0;
                    Dictionary<string, string> allowed = st.OrePrefabByShared;
                    if (ruled)
                    {
                        PrepareRules(st, rules, zdo, queue);
                        allowed = AllowedOre;
                    }
                    if (wantOre)
                    {
                        int pulled = PullOre(st, maxOre - queue, allowed, ruled);
                        queue += pulled;
                        // Any pulled ore clears the retry. Pulling nothing delays the next ore
                        // attempt by RetryDelay, based on the backoff.
                        st.OreRetryAt = pulled > 0 ? 0f : now + ContainerRegistry.RetryDelay(Backoff);
                    }
                    PieceConfig.SetStatus(zdo, ruled ? LimitStatus(st) : 0);

                    // no point burning fuel when every allowed ore has reached its limit
                    if (wantFuel && ruled && queue <= 0 && allowed.Count == 0 && maxOre > 0) wantFuel = false;

                    if (wantFuel)
                    {
                        // Room is the number of whole fuel units that fit under the lower of the
                        // configured cap and the smelter's current max. For example, a cap of 20
                        // with 1.5 fuel gives room for 18. It is 0 without a fuel setter, so
                        // nothing is taken.
                        int room = GameAccess.SmelterSetFuel != null ? Mathf.FloorToInt(Mathf.Min(maxFuel, s.m_maxFuel) - fuel) : 0;
                        int taken = room > 0 ? ContainerTransfer.TakeByShared(Buffer, st.FuelShared, room) : 0;
                        if (taken > 0)
                        {
                            fuel += taken;
                            GameAccess.SmelterSetFuel(s, fuel);
                            st.FuelRetryAt = 0f;
                        }
                        else if (room > 0)
                        {
                            // A retry delay is set only when there was room but no fuel was found.
                            st.FuelRetryAt = now + ContainerRegistry.RetryDelay(Backoff);
                        }
                    }
                }
                finally { Buffer.Clear(); ContainerEvents.Suppress = false; }
            }

            // The next check is scheduled from the state after this tick's pulls.
            st.NextCheck = now + NextInterval(st, zdo, queue, fuel, maxOre, maxFuel, oreLow, threshold, now);
        }

        internal static int OreLowWater(int maxOre)
        {
            // The low mark is 10% of the cap rounded up, and at least 1. Cap 10 gives 1, cap 25
            // gives 3, and cap 0 gives 0.
            return maxOre > 0 ? Mathf.Max(1, Mathf.CeilToInt(maxOre * 0.1f)) : 0;
        }

        internal static int CountWaiting(float now)
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
            {
                StationState st = All[i];
                // A station counts as waiting while either its ore or its fuel retry time lies in
                // the future.
                if (st != null && (st.OreRetryAt > now || st.FuelRetryAt > now)) n++;
            }
            return n;
        }

        internal static void WakeNearChanges(float now)
        {
            for (int i = 0; i < All.Count; i++)
            {
                StationState st = All[i];
                if (st == null || st.Station == null) continue;
                if (st.OreRetryAt <= now && st.FuelRetryAt <= now) continue;
                // Only stations in a backoff are checked. A container change within range clears
                // both retries and pulls the next check forward, spread randomly over the next 1.5
                // s and never later than already planned.
                if (ContainerEvents.NearChange(st.Station.transform.position, st.Def.Range.Value))
                {
                    st.OreRetryAt = 0f;
                    st.FuelRetryAt = 0f;
                    st.NextCheck = Mathf.Min(st.NextCheck, now + UnityEngine.Random.value * 1.5f);
                }
            }
        }

        private static float NextInterval(StationState st, ZDO zdo, int queue, float fuel, int maxOre, int maxFuel, int oreLow, float threshold, float now)
        {
            Smelter s = st.Station;
            float spp = Mathf.Max(0.1f, s.m_secPerProduct);
            float power = 1f;
            bool steady = true;
            // On windmill stations, power scales the timing. Unless the wind is ignored, the wait
            // is capped at Backoff because the output can change.
            if (s.m_windmill != null)
            {
                power = s.m_windmill.GetPowerOutput();
                steady = st.Def.IgnoreWind != null && st.Def.IgnoreWind.Value;
            }
            float bake = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
            float wait = MaxInterval;
            bool running = queue > 0 && power > 0.01f;
            if (!steady) wait = Backoff;

            if (maxOre > 0)
            {
                // When ore is already low, the wait is until the retry time. Otherwise, while
                // running it is until the current item finishes plus 0.25 s, and when idle it is
                // the backoff.
                if (queue <= oreLow && queue < maxOre)
                {
                    if (st.OreRetryAt > now) wait = Mathf.Min(wait, st.OreRetryAt - now);
                    else wait = Mathf.Min(wait, running ? Mathf.Max(0f, spp - bake) / power + 0.25f : Backoff);
                }
                else if (running)
                {
                    float perItem = spp / power;
                    // Example: 30 s per product, bake 10 s, power 1, queue 5 and low mark 1 give
                    // 20 + 3 × 30 + 0.25 = 110.25 s. That is the current item plus three more
                    // until the queue reaches the low mark.
                    float untilLow = Mathf.Max(0f, spp - bake) / power + Mathf.Max(0, queue - oreLow - 1) * perItem + 0.25f;
                    wait = Mathf.Min(wait, untilLow);
                }
                else
                {
                    wait = Mathf.Min(wait, Backoff);
                }
            }

            if (maxFuel > 0)
            {
                if (fuel <= threshold + 0.0001f)
                {
                    if (st.FuelRetryAt > now) wait = Mathf.Min(wait, st.FuelRetryAt - now);
                    else wait = Mathf.Min(wait, Backoff);
                }
                else if (running && s.m_fuelPerProduct > 0)
                {
                    // Burn is fuel per second and is positive here, since running implies power
                    // above 0.01. Example: fuel per product 1 at 30 s gives 1/30 per second, so
                    // fuel 12 with threshold 2 gives a wait of 300 s.
                    float burn = s.m_fuelPerProduct / spp * power;
                    wait = Mathf.Min(wait, Mathf.Max(0f, fuel - threshold) / burn);
                }
                else if (queue > 0 || s.m_maxOre <= 0)
                {
                    wait = Mathf.Min(wait, Backoff);
                }
            }

            // The result is clamped to 2..600 s.
            return Mathf.Clamp(wait, MinInterval, MaxInterval);
        }

        private static bool HasTakeableOre(Dictionary<string, string> allowed, Inventory inv, int keep)
        {
            // With keep-one active, an ore type counts only if the container holds more than keep
            // of it in total. Types at or below keep go into OreSkip, and up to 64 types are
            // tried.
            if (keep <= 0) return FindOre(allowed, inv, null) != null;
            OreSkip.Clear();
            for (int i = 0; i < 64; i++)
            {
                ItemDrop.ItemData item = FindOre(allowed, inv, OreSkip);
                if (item == null) return false;
                if (inv.CountItems(item.m_shared.m_name, -1, false) > keep) return true;
                OreSkip.Add(item.m_shared.m_name);
            }
            return false;
        }

        private static ItemDrop.ItemData FindOre(Dictionary<string, string> allowed, Inventory inv, HashSet<string> skip = null)
        {
            if (allowed.Count == 0) return null;
            // Returns the first stack, in inventory order, that is allowed, not skipped and not
            // empty.
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                if (skip != null && skip.Contains(item.m_shared.m_name)) continue;
                if (allowed.ContainsKey(item.m_shared.m_name)) return item;
            }
            return null;
        }

        private static int PullOre(StationState st, int want, Dictionary<string, string> allowed, bool ruled)
        {
            // Walks the containers in Buffer order until want is met. A container is used only if
            // it has takeable ore and PrepareWrite accepts it. Each take is limited by the
            // outstanding want, the stack size, the output's remaining allowance and the keep
            // rule.
            if (want <= 0 || GameAccess.SmelterQueueOre == null) return 0;
            int keep = ChestTake.KeepOne ? 1 : 0;
            int pulled = 0;

            for (int c = 0; c < Buffer.Count && pulled < want; c++)
            {
                Container container = Buffer[c];
                Inventory inv = container.GetInventory();
                if (inv == null || !HasTakeableOre(allowed, inv, keep) || !ContainerRegistry.PrepareWrite(container)) continue;
                // HasTakeableOre left entries in OreSkip. It is cleared so this loop starts its
                // own skip tracking.
                if (keep > 0) OreSkip.Clear();

                while (pulled < want)
                {
                    ItemDrop.ItemData item = FindOre(allowed, inv, keep > 0 ? OreSkip : null);
                    if (item == null) break;
                    string prefab = allowed[item.m_shared.m_name];
                    int take = Mathf.Min(want - pulled, item.m_stack);
                    string output = null;
                    int left = int.MaxValue;
                    if (ruled && st.OutputByOre.TryGetValue(prefab, out output) && Remaining.TryGetValue(output, out left))
                        take = Mathf.Min(take, left);

                    if (take <= 0)
                    {
                        // Under rules, a take of 0 means the output's allowance is used up, so
                        // that ore leaves the allowed set and the search continues.
                        if (!ruled) break;
                        allowed.Remove(item.m_shared.m_name);
                        continue;
                    }

                    if (keep > 0)
                    {
                        // CountItems counts across all stacks of the item. Holding 3 with keep 1
                        // allows at most 2 to be taken.
                        take = Mathf.Min(take, inv.CountItems(item.m_shared.m_name, -1, false) - keep);
                        if (take <= 0)
                        {
                            OreSkip.Add(item.m_shared.m_name);
                            continue;
                        }
                    }

                    // The cheated flag is read before RemoveItem, which may remove this stack from
                    // the inventory.
                    bool cheated = item.m_cheated;
                    if (!inv.RemoveItem(item, take)) break;

                    // Ore is removed first and then queued one unit at a time. If queuing throws,
                    // finally returns the unqueued units to the container before the exception
                    // reaches the caller.
                    int queued = 0;
                    try
                    {
                        for (int i = 0; i < take; i++)
                        {
                            GameAccess.SmelterQueueOre(st.Station, prefab, cheated);
                            queued++;
                        }
                    }
                    finally
                    {
                        if (queued < take) ReturnOre(st, container, prefab, cheated, take - queued);
                    }

                    pulled += queued;
                    // The allowance is reduced by what was actually queued. At zero, DropReached
                    // removes every ore feeding this output from AllowedOre, which is the allowed
                    // map when ruled.
                    if (ruled && output != null && left != int.MaxValue)
                    {
                        Remaining[output] = left - queued;
                        if (left - queued <= 0) DropReached(st);
                    }
                    if (queued < take) break;
                }
            }
            return pulled;
        }

        private static void ReturnOre(StationState st, Container container, string prefab, bool cheated, int amount)
        {
            try
            {
                Smelter.ItemConversion conv;
                // The ore is rebuilt from the input prefab with its cheated flag. Whatever
                // AddExact does not report as added is dropped above the container in stacks of at
                // most the maximum stack size: 25 with a max of 10 drops 10, 10 and 5. Errors are
                // logged, not rethrown.
                if (!st.ConversionByPrefab.TryGetValue(prefab, out conv) || conv.m_from == null) return;
                ItemDrop.ItemData template = ContainerTransfer.Template(conv.m_from, cheated);
                int rest = amount - ContainerRegistry.AddExact(container.GetInventory(), template, amount);
                int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);
                while (rest > 0)
                {
                    int drop = Mathf.Min(maxStack, rest);
                    ItemDrop.DropItem(template, drop, container.transform.position + Vector3.up, Quaternion.identity);
                    rest -= drop;
                }
            }
            catch (Exception ex)
            {
                Warn("Could not return ore to its container: " + ex.Message);
            }
        }

        internal static int StoreOutput(StationState st, string ore, int stack)
        {
            Smelter.ItemConversion conv;
            // An unknown ore, or a conversion without an output prefab, returns the stack
            // unchanged.
            if (!st.ConversionByPrefab.TryGetValue(ore ?? "", out conv) || conv.m_to == null) return stack;

            ZDO zdo = st.NView.GetZDO();
            // The product is marked cheated if either the queued ore or the station carries the
            // cheated flag in the ZDO.
            bool cheated = zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false);
            var template = ContainerTransfer.Template(conv.m_to, cheated);

            ContainerEvents.Suppress = true;
            int stored;
            try
            {
                ContainerRegistry.Query(st.Station.transform.position, st.Def.Range.Value, true, 0L, Buffer);
                stored = stack - ContainerTransfer.Store(Buffer, template, stack, false);
            }
            finally { Buffer.Clear(); ContainerEvents.Suppress = false; }

            // The produce effect plays when the returned count is below the stack. A failure here
            // is ignored.
            if (stored < stack) { try { var t = st.Station.transform; st.Station.m_produceEffects.Create(t.position, t.rotation, null, 1f); } catch { } }
            return stored;
        }

        internal static string HoverLine(StationState st)
        {
            float now = Time.time;
            // Cached per station for one second. The checks run in a fixed priority: waiting for
            // input, then waiting for fuel, then paused by roof or smoke, then no wind, else time
            // to the next product.
            if (st.HoverLine != null && now - st.HoverBuiltAt < 1f) return st.HoverLine;
            st.HoverBuiltAt = now;

            Smelter s = st.Station;
            ZNetView nview = st.NView;
            if (nview == null || !nview.IsValid()) return st.HoverLine = "";

            ZDO zdo = nview.GetZDO();
            int queue = zdo.GetInt(ZDOVars.s_queued, 0);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            string text;
            if (queue <= 0 && s.m_maxOre > 0)
            {
                text = Translation.T("time_waiting_input");
            }
            else if (s.m_maxFuel > 0 && fuel <= 0f)
            {
                text = Translation.T("time_waiting_fuel");
            }
            else if ((s.m_requiresRoof && GameAccess.SmelterHaveRoof != null && !GameAccess.SmelterHaveRoof(s))
                     || (GameAccess.SmelterBlockedSmoke != null && GameAccess.SmelterBlockedSmoke(s)))
            {
                text = Translation.T("time_paused");
            }
            else
            {
                float power = s.m_windmill != null ? s.m_windmill.GetPowerOutput() : 1f;
                if (power <= 0.01f)
                {
                    text = Translation.T("time_waiting_wind");
                }
                else
                {
                    float bake = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
                    // Example: 30 s per product, bake 12 s and power 0.5 give 36 s.
                    float left = Mathf.Max(0f, s.m_secPerProduct - bake) / power;
                    text = Translation.T("time_next", new object[] { Duration(left) });
                }
            }
            st.HoverLine = "\n<color=#FFB81A>" + text + "</color>";
            return st.HoverLine;
        }

        internal static string Duration(float seconds)
        {
            // Rounds up. Under a minute gives "45s", under an hour "2m 05s", and beyond that hours
            // and minutes only: 3725 s gives "1h 02m".
            int total = Mathf.CeilToInt(seconds);
            if (total < 60) return total.ToString(CultureInfo.InvariantCulture) + "s";
            int minutes = total / 60;
            int secs = total % 60;
            if (minutes < 60)
                return minutes.ToString(CultureInfo.InvariantCulture) + "m " + secs.ToString("00", CultureInfo.InvariantCulture) + "s";
            return (minutes / 60).ToString(CultureInfo.InvariantCulture) + "h " + (minutes % 60).ToString("00", CultureInfo.InvariantCulture) + "m";
        }
    }
}
