/*
 * Automates smelter-type stations. Each Smelter that wakes is registered with a per-station state
 * component, which keeps its vanilla speed and capacities and lookup tables built from its
 * conversion recipes, and the configured speed and capacity are then applied. On each station
 * update, Tick runs on the owner: it decides whether ore or fuel is low, queries nearby containers
 * into the shared Buffer, applies the piece's rules and output limits, pulls ore and fuel, and
 * schedules the next check. A Spawn prefix can divert products into nearby containers, and hover
 * patches add a status line. The static scratch collections are shared by all stations, so each
 * call fills and empties them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class AutomationSystem
    {
        /// <summary>
        /// Retry delay base after a failed pull, and the fallback wait when no better estimate
        /// exists.
        /// </summary>
        private const float Backoff = 60f;
        /// <summary>
        /// NextInterval clamps every scheduled wait into this range; disabled or switched-off
        /// stations wait the full maximum.
        /// </summary>
        private const float MinInterval = 2f;
        private const float MaxInterval = 600f;

        /// <summary>
        /// Lookup from station to its state; All holds the same states in a list so settings
        /// changes can walk them by index and drop dead ones.
        /// </summary>
        private static readonly Dictionary<Smelter, StationState> ByStation = new Dictionary<Smelter, StationState>();
        private static readonly List<StationState> All = new List<StationState>(64);
        /// <summary>
        /// Filled by ContainerRegistry.Query and cleared in a finally block, so it only holds
        /// containers during one Tick or StoreOutput call.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);
        /// <summary>
        /// ZDO key holding the sec-per-product that the bake timer was last scaled for, which lets
        /// SyncProgress rescale progress after a speed change.
        /// </summary>
        private static readonly int SppHash = "Cynotix.UQ.SecPerProduct".GetStableHashCode();
        /// <summary>
        /// Built lazily in PrepareRules as hashes of "item0" to "item255", the keys read for queued
        /// ore slots.
        /// </summary>
        private static int[] _itemHashes;
        /// <summary>
        /// Ore shared name to ore prefab for ores the rules accept whose output limit is not yet
        /// reached; rebuilt by each PrepareRules call.
        /// </summary>
        private static readonly Dictionary<string, string> AllowedOre =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Output prefab to how many more may be produced under its limit; values can go negative
        /// when stock already exceeds the limit.
        /// </summary>
        private static readonly Dictionary<string, int> Remaining =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> Scratch = new List<string>(8);
        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Must run once so that every settings change re-applies speed and capacities to all
        /// registered stations.
        /// </summary>
        internal static void Initialize() { Cfg.Changed += OnSettingsChanged; }
        internal static StationState Get(Smelter s)
        {
            StationState st;
            // Returns null for a null or unregistered station, which every patch below uses to
            // ignore stations that were never set up.
            return s != null && ByStation.TryGetValue(s, out st) ? st : null;
        }

        /// <summary>
        /// Skips duplicates, stations without a network view or ZDO, and stations with no matching
        /// definition. Vanilla values are captured before Apply changes them, so re-applying never
        /// compounds: with a vanilla 30 s and speed 150, Apply always computes 30 × 100/150 = 20 s.
        /// </summary>
        internal static void Register(Smelter s)
        {
            if (s == null || ByStation.ContainsKey(s))
                return;
            ZNetView nv = GameAccess.NView(s);
            if (nv == null || nv.GetZDO() == null)
                return;
            StationDef def = Cfg.StationFor(s);
            if (def == null)
                return;

            StationState st = s.gameObject.AddComponent<StationState>();
            st.Station = s;
            st.NView = nv;
            st.Def = def;
            st.VanillaSec = s.m_secPerProduct;
            st.VanillaMaxOre = s.m_maxOre;
            st.VanillaMaxFuel = s.m_maxFuel;
            if (s.m_fuelItem != null)
                st.FuelShared = s.m_fuelItem.m_itemData.m_shared.m_name;
            if (s.m_conversion != null)
                for (int i = 0; i < s.m_conversion.Count; i++)
                {
                    // Guard per element: a null entry or a half-broken recipe must
                    // not keep the rest of this station from being registered.
                    Smelter.ItemConversion conv = s.m_conversion[i];
                    // A recipe without a source item cannot be keyed, so it is left out of every
                    // table.
                    if (conv == null || conv.m_from == null)
                        continue;
                    // Recipes are keyed by the source prefab name; OrePrefabByShared maps the
                    // item's shared name to that prefab so container items can be matched.
                    string prefab = conv.m_from.gameObject.name;
                    st.ConversionByPrefab[prefab] = conv;
                    st.OrePrefabByShared[conv.m_from.m_itemData.m_shared.m_name] = prefab;
                    // A recipe without a result is still accepted as ore but gets no output entry,
                    // so it never takes part in output limits or storing.
                    if (conv.m_to != null)
                    {
                        string outPrefab = conv.m_to.gameObject.name;
                        st.OutputByOre[prefab] = outPrefab;
                        st.OutputShared[outPrefab] =
                            conv.m_to.m_itemData.m_shared.m_name;
                    }
                }

            ByStation[s] = st;
            All.Add(st);
            PieceConfig.RegisterRpc(nv);
            Apply(st);
        }

        /// <summary>
        /// When the station reference is null, the dictionary key is found by a linear search over
        /// the values instead.
        /// </summary>
        internal static void Unregister(StationState st)
        {
            if (st == null)
                return;
            if (st.Station != null)
                ByStation.Remove(st.Station);
            else
            {
                Smelter key = null;
                foreach (KeyValuePair<Smelter, StationState> kv in ByStation)
                    if (kv.Value == st)
                    {
                        key = kv.Key;
                        break;
                    }
                if (key != null)
                    ByStation.Remove(key);
            }
            All.Remove(st);
        }

        private static void OnSettingsChanged()
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed one; states
            // whose station is gone are dropped, the rest re-applied.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                StationState st = All[i];
                if (st == null || st.Station == null)
                    All.RemoveAt(i);
                else
                    Apply(st);
            }
        }

        private static void Apply(StationState st)
        {
            Smelter s = st.Station;
            StationDef d = st.Def;
            // Speed is a percentage clamped to 1–200, defaulting to 100; the duration scales
            // inversely, so 50 doubles it and 200 halves it.
            int pct = d.Speed != null ? Mathf.Clamp(d.Speed.Value, 1, 200) : 100;
            s.m_secPerProduct = st.VanillaSec * (100f / pct);
            bool on = d.Enabled.Value;
            // Capacity is raised only when automation is on and the setting exceeds vanilla;
            // otherwise vanilla is restored. Stations with no vanilla capacity are left alone.
            if (st.VanillaMaxOre > 0)
                s.m_maxOre = on && d.MaxOre != null && d.MaxOre.Value > st.VanillaMaxOre
                    ? d.MaxOre.Value : st.VanillaMaxOre;
            if (st.VanillaMaxFuel > 0)
                s.m_maxFuel = on && d.MaxFuel != null && d.MaxFuel.Value > st.VanillaMaxFuel
                    ? d.MaxFuel.Value : st.VanillaMaxFuel;
            // Waking and expiring the cached hover text make the new values take effect on the
            // next update and hover.
            st.Wake();
            st.HoverBuiltAt = -10f;
            SyncProgress(st);
        }

        /// <summary>
        /// Runs on the owner only. It compares the duration stored on the ZDO (vanilla if none)
        /// with the current one and rescales the bake timer so the same fraction of progress
        /// remains: timer 15 of 30 s becomes 15 × 20/30 = 10 of 20 s, clamped to the new duration.
        /// The version is recorded even when nothing changed.
        /// </summary>
        internal static void SyncProgress(StationState st)
        {
            ZNetView nv = st.NView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return;
            st.SyncedVersion = Cfg.Version;
            ZDO z = nv.GetZDO();
            float now = st.Station.m_secPerProduct;
            float prev = z.GetFloat(SppHash, 0f);
            if (prev <= 0f)
                prev = st.VanillaSec;
            if (Mathf.Approximately(prev, now) || now <= 0f)
                return;
            float timer = z.GetFloat(ZDOVars.s_bakeTimer, 0f);
            if (timer > 0f && prev > 0f && GameAccess.SmelterSetBakeTimer != null)
                GameAccess.SmelterSetBakeTimer(st.Station,
                    Mathf.Clamp(timer * (now / prev), 0f, now));
            z.Set(SppHash, now);
        }

        internal static PieceSettings Rules(StationState st)
        {
            // Parsed settings are cached in the state through CfgRaw and Cfg, and those refs are
            // passed so Read can update the cache.
            return PieceConfig.Read(st.NView, ref st.CfgRaw, ref st.Cfg);
        }

        /// <summary>
        /// Fills AllowedOre with accepted ores and seeds Remaining once per limited output, since
        /// several ores may share one. It then subtracts queued ore, ore waiting to spawn and
        /// outputs already in Buffer containers, drops ores whose output is used up, and returns
        /// LimitStatus. Example: limit 50 iron, 10 ore queued, 30 iron stored gives 10 remaining.
        /// With no limits it returns 0 and leaves AllowedOre holding only the rule filter.
        /// </summary>
        private static int PrepareRules(StationState st, PieceSettings rules, ZDO zdo,
            int queue)
        {
            AllowedOre.Clear();
            Remaining.Clear();
            foreach (KeyValuePair<string, string> kv in st.OrePrefabByShared)
            {
                if (!rules.Accepts(kv.Value))
                    continue;
                AllowedOre[kv.Key] = kv.Value;

                string outPrefab;
                if (!st.OutputByOre.TryGetValue(kv.Value, out outPrefab))
                    continue;
                int limit = rules.Limit(outPrefab);
                if (limit > 0 && !Remaining.ContainsKey(outPrefab))
                    Remaining[outPrefab] = limit;
            }
            if (Remaining.Count == 0)
                return 0;

            if (_itemHashes == null)
            {
                _itemHashes = new int[256];
                for (int i = 0; i < _itemHashes.Length; i++)
                    _itemHashes[i] = ("item" + i.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
            }
            // At most 256 queued slots are read; each queued slot counts as one future product.
            int n = Mathf.Min(queue, _itemHashes.Length);
            for (int i = 0; i < n; i++)
                Subtract(st, zdo.GetString(_itemHashes[i], ""), 1);
            // Ore that has finished but not yet spawned counts with its full amount.
            Subtract(st, zdo.GetString(ZDOVars.s_spawnOre, ""),
                zdo.GetInt(ZDOVars.s_spawnAmount, 0));

            Scratch.Clear();
            // Copying the keys first lets the loop write to Remaining without enumerating the
            // dictionary at the same time.
            Scratch.AddRange(Remaining.Keys);
            for (int i = 0; i < Scratch.Count; i++)
            {
                string outShared;
                if (st.OutputShared.TryGetValue(Scratch[i], out outShared))
                    Remaining[Scratch[i]] -= PieceConfig.Count(Buffer, outShared);
            }
            Scratch.Clear();
            DropReached(st);
            return LimitStatus(st);
        }

        /// <summary>
        /// Ignores empty ore, non-positive amounts, and ores whose output has no limit.
        /// </summary>
        private static void Subtract(StationState st, string ore, int amount)
        {
            if (string.IsNullOrEmpty(ore) || amount <= 0)
                return;
            string outPrefab;
            int n;
            if (st.OutputByOre.TryGetValue(ore, out outPrefab)
                && Remaining.TryGetValue(outPrefab, out n))
                Remaining[outPrefab] = n - amount;
        }

        /// <summary>
        /// Matches are collected in Scratch first because AllowedOre cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private static void DropReached(StationState st)
        {
            Scratch.Clear();
            foreach (KeyValuePair<string, string> kv in AllowedOre)
            {
                string outPrefab;
                int n;
                if (st.OutputByOre.TryGetValue(kv.Value, out outPrefab)
                    && Remaining.TryGetValue(outPrefab, out n) && n <= 0)
                    Scratch.Add(kv.Key);
            }
            for (int i = 0; i < Scratch.Count; i++)
                AllowedOre.Remove(Scratch[i]);
            Scratch.Clear();
        }

        /// <summary>
        /// 0 means no limit reached, 1 means some are reached but other ore is still allowed, and 2
        /// means limits are reached and no ore is left to pull.
        /// </summary>
        private static int LimitStatus(StationState st)
        {
            int reached = 0;
            foreach (KeyValuePair<string, int> kv in Remaining)
                if (kv.Value <= 0)
                    reached++;
            if (reached == 0)
                return 0;
            return AllowedOre.Count == 0 ? 2 : 1;
        }

        /// <summary>
        /// Throttled by NextCheck. Non-owners retry after 5 s, a changed config version triggers a
        /// progress resync, and disabled or switched-off stations sleep for MaxInterval, with
        /// switched-off ones also clearing their status.
        /// </summary>
        internal static void Tick(StationState st)
        {
            float now = Time.time;
            if (now < st.NextCheck)
                return;
            StationDef d = st.Def;
            ZNetView nv = st.NView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                st.NextCheck = now + 5f;
                return;
            }
            if (st.SyncedVersion != Cfg.Version)
                SyncProgress(st);
            if (!d.Enabled.Value)
            {
                st.NextCheck = now + MaxInterval;
                return;
            }
            PieceSettings rules = Rules(st);
            if (rules.Off)
            {
                PieceConfig.SetStatus(nv.GetZDO(), 0);
                st.NextCheck = now + MaxInterval;
                return;
            }

            Smelter s = st.Station;
            // A target of 0 disables that half: no ore capacity, no recipes or no setting for ore;
            // no fuel capacity, no fuel item or no setting for fuel.
            int maxOre = d.MaxOre != null && st.VanillaMaxOre > 0 && st.OrePrefabByShared.Count > 0
                ? d.MaxOre.Value : 0;
            int maxFuel = d.MaxFuel != null && st.VanillaMaxFuel > 0 && st.FuelShared != null
                ? d.MaxFuel.Value : 0;
            if (maxOre <= 0 && maxFuel <= 0)
            {
                st.NextCheck = now + MaxInterval;
                return;
            }

            ZDO z = nv.GetZDO();
            int queue = z.GetInt(ZDOVars.s_queued, 0);
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel is refilled at or below 10% of the target, for example 2 with a target of 20;
            // the 0.0001 margin absorbs float error at the boundary.
            float fuelThreshold = maxFuel * 0.1f;
            int oreLow = OreLowWater(maxOre);

            // Ore is pulled only at or below the low-water mark, while there is room, and after
            // any backoff has expired.
            bool needOre = maxOre > 0 && queue <= oreLow && queue < maxOre && now >= st.OreRetryAt;
            bool needFuel = maxFuel > 0 && fuel <= fuelThreshold + 0.0001f && now >= st.FuelRetryAt;
            if (needOre || needFuel)
            {
                // Set for the duration of this station's own container work and always reset in
                // finally, together with clearing Buffer.
                ContainerEvents.Suppress = true;
                try
                {
                    ContainerRegistry.Query(s.transform.position, d.Range.Value,
                        true, 0L, Buffer);
                    ContainerRegistry.ClaimPending = false;

                    // Rules apply only when the piece has rules and the station has ore recipes;
                    // in that case pulling uses the filtered AllowedOre, which PullOre may shrink
                    // further.
                    bool ruled = rules.HasRules && st.OrePrefabByShared.Count > 0;
                    Dictionary<string, string> allowed = st.OrePrefabByShared;
                    if (ruled)
                    {
                        PrepareRules(st, rules, z, queue);
                        allowed = AllowedOre;
                    }

                    if (needOre)
                    {
                        // Requests only the free queue space. Any success clears the backoff, and
                        // no success delays the next attempt.
                        int pulled = PullOre(st, maxOre - queue, allowed, ruled);
                        queue += pulled;
                        st.OreRetryAt = pulled > 0 ? 0f
                            : now + ContainerRegistry.RetryDelay(Backoff);
                    }
                    // Status is computed after pulling because PullOre lowers Remaining and can
                    // remove ores from AllowedOre.
                    PieceConfig.SetStatus(z, ruled ? LimitStatus(st) : 0);

                    // Fuel is not added when the rules leave nothing to smelt: the queue is empty
                    // and no ore is allowed.
                    if (needFuel && ruled && queue <= 0
                        && allowed.Count == 0 && maxOre > 0)
                        needFuel = false;
                    if (needFuel)
                    {
                        // Fills up to the lesser of the target and the station's real maximum,
                        // floored to whole items: with a maximum of 20 and 1.5 fuel, 18 are taken.
                        // If there is no fuel setter, missing is 0 and no backoff is set.
                        int missing = GameAccess.SmelterSetFuel != null
                            ? Mathf.FloorToInt(Mathf.Min(maxFuel, s.m_maxFuel) - fuel) : 0;
                        int took = missing > 0 ? ContainerTransfer.TakeByShared(Buffer,
                            st.FuelShared, missing) : 0;
                        if (took > 0)
                        {
                            fuel += took;
                            GameAccess.SmelterSetFuel(s, fuel);
                            st.FuelRetryAt = 0f;
                        }
                        else if (missing > 0)
                            st.FuelRetryAt = now + ContainerRegistry.RetryDelay(Backoff);
                    }
                }
                finally
                {
                    Buffer.Clear();
                    ContainerEvents.Suppress = false;
                }
            }

            // The queue and fuel passed here already include this tick's additions.
            st.NextCheck = now + NextInterval(st, z, queue, fuel, maxOre, maxFuel,
                oreLow, fuelThreshold, now);
        }

        internal static int OreLowWater(int maxOre)
        {
            // 10% rounded up, at least 1: 50 gives 5, and 4 gives 1.
            return maxOre <= 0 ? 0 : Mathf.Max(1, Mathf.CeilToInt(maxOre * 0.1f));
        }

        /// <summary>
        /// Counts stations currently in backoff for ore or fuel.
        /// </summary>
        internal static int CountWaiting(float now)
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
            {
                StationState st = All[i];
                if (st != null && (st.OreRetryAt > now || st.FuelRetryAt > now))
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Ends the backoff of waiting stations that have a container change within their range.
        /// The next check is moved up to a random point within 1.5 s, so nearby stations do not all
        /// scan in the same frame.
        /// </summary>
        internal static void WakeNearChanges(float now)
        {
            for (int i = 0; i < All.Count; i++)
            {
                StationState st = All[i];
                if (st == null || st.Station == null
                    || (st.OreRetryAt <= now && st.FuelRetryAt <= now))
                    continue;
                if (!ContainerEvents.NearChange(st.Station.transform.position, st.Def.Range.Value))
                    continue;
                st.OreRetryAt = 0f;
                st.FuelRetryAt = 0f;
                st.NextCheck = Mathf.Min(st.NextCheck,
                    now + UnityEngine.Random.value * 1.5f);
            }
        }

        // Estimates how long until the next pull/fill decision is needed.
        private static float NextInterval(StationState st, ZDO zdo, int queue, float fuel,
            int maxOre, int maxFuel, int oreLow, float threshold, float now)
        {
            Smelter s = st.Station;
            // Windmill stations scale their time by power output. A station that does not ignore
            // wind is capped at Backoff, because its output can change at any time.
            float per = Mathf.Max(0.1f, s.m_secPerProduct);
            float mult = 1f;
            bool ignoreWind = true;
            if (s.m_windmill != null)
            {
                mult = s.m_windmill.GetPowerOutput();
                ignoreWind = st.Def.IgnoreWind != null && st.Def.IgnoreWind.Value;
            }
            float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
            float soon = MaxInterval;
            bool baking = queue > 0 && mult > 0.01f;
            if (!ignoreWind)
                soon = Backoff;

            if (maxOre > 0)
            {
                // When ore is already low, the wait is the backoff, the end of the current item,
                // or Backoff when nothing is baking.
                if (queue <= oreLow && queue < maxOre)
                {
                    if (st.OreRetryAt > now)
                        soon = Mathf.Min(soon, st.OreRetryAt - now);
                    else
                        soon = Mathf.Min(soon, baking
                            ? Mathf.Max(0f, per - timer) / mult + 0.25f
                            : Backoff);
                }
                else if (baking)
                {
                    // Time until the queue drops to the low-water mark: the rest of the current
                    // item plus the items above the mark. With 30 s per item, a timer of 10, a
                    // queue of 8 and a mark of 2, this is 20 + 5 × 30 + 0.25 = 170.25 s.
                    float eff = per / mult;
                    float next = Mathf.Max(0f, per - timer) / mult
                        + Mathf.Max(0, queue - oreLow - 1) * eff + 0.25f;
                    soon = Mathf.Min(soon, next);
                }
                else
                    soon = Mathf.Min(soon, Backoff);
            }

            if (maxFuel > 0)
            {
                if (fuel <= threshold + 0.0001f)
                {
                    if (st.FuelRetryAt > now)
                        soon = Mathf.Min(soon, st.FuelRetryAt - now);
                    else
                        soon = Mathf.Min(soon, Backoff);
                }
                else if (baking && s.m_fuelPerProduct > 0)
                {
                    // Fuel use per second, so the wait is the time to burn down to the threshold:
                    // fuel 10, threshold 2 and 1 fuel per 30 s gives 8 / (1/30) = 240 s.
                    float perSec = s.m_fuelPerProduct / per * mult;
                    soon = Mathf.Min(soon, Mathf.Max(0f, fuel - threshold) / perSec);
                }
                else if (queue > 0 || s.m_maxOre <= 0)
                    soon = Mathf.Min(soon, Backoff);
            }
            return Mathf.Clamp(soon, MinInterval, MaxInterval);
        }

        private static ItemDrop.ItemData FindOre(Dictionary<string, string> allowed, Inventory inv)
        {
            // Returns the first non-empty stack whose shared name is allowed, in inventory order.
            if (allowed.Count == 0)
                return null;
            System.Collections.Generic.List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it != null && it.m_shared != null && it.m_stack > 0
                    && allowed.ContainsKey(it.m_shared.m_name))
                    return it;
            }
            return null;
        }

        /// <summary>
        /// Walks Buffer until want is met, skipping containers without allowed ore or that refuse
        /// PrepareWrite. Each stack is bounded by the space left, its size and the output's
        /// remaining limit. Items are removed first and then queued one by one; if queueing throws,
        /// finally returns the unqueued rest before the exception propagates.
        /// </summary>
        private static int PullOre(StationState st, int want,
            Dictionary<string, string> allowed, bool ruled)
        {
            if (want <= 0 || GameAccess.SmelterQueueOre == null)
                return 0;
            int sent = 0;
            for (int ci = 0; ci < Buffer.Count && sent < want; ci++)
            {
                Container c = Buffer[ci];
                Inventory inv = c.GetInventory();
                if (inv == null || FindOre(allowed, inv) == null)
                    continue;
                if (!ContainerRegistry.PrepareWrite(c))
                    continue;
                while (sent < want)
                {
                    ItemDrop.ItemData src = FindOre(allowed, inv);
                    if (src == null)
                        break;
                    string prefab = allowed[src.m_shared.m_name];
                    int take = Mathf.Min(want - sent, src.m_stack);
                    string outPrefab = null;
                    int limit = int.MaxValue;
                    int cap;
                    if (ruled && st.OutputByOre.TryGetValue(prefab, out outPrefab)
                        && Remaining.TryGetValue(outPrefab, out cap))
                    {
                        limit = cap;
                        take = Mathf.Min(take, limit);
                    }
                    // Under rules, a zero take means this ore's output limit is used up, so the
                    // ore is removed from AllowedOre and the search continues with other ores.
                    if (take <= 0)
                    {
                        if (!ruled)
                            break;
                        allowed.Remove(src.m_shared.m_name);
                        continue;
                    }
                    bool cheated = src.m_cheated;
                    if (!inv.RemoveItem(src, take))
                        break;
                    int done = 0;
                    try
                    {
                        for (int i = 0; i < take; i++)
                        {
                            GameAccess.SmelterQueueOre(st.Station, prefab, cheated);
                            done++;
                        }
                    }
                    finally
                    {
                        if (done < take)
                            ReturnOre(st, c, prefab, cheated, take - done);
                    }
                    sent += done;
                    // Remaining is updated at once so later stacks sharing the output see the
                    // reduced limit; once the limit reaches 0, every ore feeding that output is
                    // dropped.
                    if (ruled && outPrefab != null && limit != int.MaxValue)
                    {
                        Remaining[outPrefab] = limit - done;
                        if (limit - done <= 0)
                            DropReached(st);
                    }
                    // A partial queue means the station stopped accepting ore, so pulling from
                    // this container stops.
                    if (done < take)
                        break;
                }
            }
            return sent;
        }

        /// <summary>
        /// Rebuilds the source item from its recipe and adds it back to the container; any failure
        /// is only logged so it cannot mask the original exception.
        /// </summary>
        private static void ReturnOre(StationState st, Container container, string prefab,
            bool cheated, int amount)
        {
            try
            {
                Smelter.ItemConversion c;
                if (!st.ConversionByPrefab.TryGetValue(prefab, out c) || c.m_from == null)
                    return;
                ContainerRegistry.AddExact(container.GetInventory(),
                    ContainerTransfer.Template(c.m_from, cheated), amount);
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not return ore to its container: " + e.Message);
            }
        }

        /// <summary>
        /// Returns how many products are still to be spawned normally. Unknown ore or a recipe
        /// without a result returns the whole stack. The item is marked cheated if either cheat
        /// flag is set on the ZDO.
        /// </summary>
        internal static int StoreOutput(StationState st, string ore, int stack)
        {
            Smelter.ItemConversion c;
            if (!st.ConversionByPrefab.TryGetValue(ore ?? "", out c) || c.m_to == null)
                return stack;
            ZDO z = st.NView.GetZDO();
            bool cheated = z.GetBool(ZDOVars.s_cheatedQueued, false)
                || z.GetBool(ZDOVars.s_cheated, false);
            ItemDrop.ItemData template = ContainerTransfer.Template(c.m_to, cheated);
            int left;
            ContainerEvents.Suppress = true;
            try
            {
                ContainerRegistry.Query(st.Station.transform.position, st.Def.Range.Value,
                    true, 0L, Buffer);
                left = stack - ContainerTransfer.Store(Buffer, template, stack,
                    false);
            }
            finally
            {
                Buffer.Clear();
                ContainerEvents.Suppress = false;
            }
            // Produce effects play only when at least one item was stored, and a failing effect
            // never affects the returned count.
            if (left < stack)
            {
                try
                {
                    Transform t = st.Station.transform;
                    st.Station.m_produceEffects.Create(t.position, t.rotation, null, 1f, -1, ZDOID.None);
                }
                catch { }
            }
            return left;
        }

        internal static string HoverLine(StationState st)
        {
            float now = Time.time;
            // Cached for one second so repeated hover calls do not rebuild the text every frame.
            if (st.HoverLine != null && now - st.HoverBuiltAt < 1f)
                return st.HoverLine;
            st.HoverBuiltAt = now;

            Smelter s = st.Station;
            ZNetView nv = st.NView;
            if (nv == null || !nv.IsValid())
                return st.HoverLine = "";
            ZDO z = nv.GetZDO();
            int queue = z.GetInt(ZDOVars.s_queued, 0);
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);

            string state;
            // Precedence: no input, then no fuel, then no roof or blocked smoke, then no wind,
            // then time to the next product. Example: 30 s per product, timer 12 and power 0.5
            // gives (30 − 12)/0.5 = 36 s.
            if (queue <= 0 && s.m_maxOre > 0)
                state = Translation.T("time_waiting_input");
            else if (s.m_maxFuel > 0 && fuel <= 0f)
                state = Translation.T("time_waiting_fuel");
            else if ((s.m_requiresRoof && GameAccess.SmelterHaveRoof != null
                        && !GameAccess.SmelterHaveRoof(s))
                || (GameAccess.SmelterBlockedSmoke != null && GameAccess.SmelterBlockedSmoke(s)))
                state = Translation.T("time_paused");
            else
            {
                float mult = s.m_windmill != null ? s.m_windmill.GetPowerOutput() : 1f;
                if (mult <= 0.01f)
                    state = Translation.T("time_waiting_wind");
                else
                {
                    float timer = z.GetFloat(ZDOVars.s_bakeTimer, 0f);
                    float left = Mathf.Max(0f, s.m_secPerProduct - timer) / mult;
                    state = Translation.T("time_next", Duration(left));
                }
            }
            return st.HoverLine = "\n<color=#FFB81A>" + state + "</color>";
        }

        internal static string Duration(float seconds)
        {
            // Rounds up. Under a minute it shows "45s", under an hour "2m 05s", and otherwise
            // hours and minutes with seconds dropped: 3725 s gives "1h 02m".
            int t = Mathf.CeilToInt(seconds);
            if (t < 60)
                return t.ToString(CultureInfo.InvariantCulture) + "s";
            int m = t / 60;
            int ss = t % 60;
            if (m < 60)
                return m.ToString(CultureInfo.InvariantCulture) + "m " + ss.ToString("00", CultureInfo.InvariantCulture) + "s";
            return (m / 60).ToString(CultureInfo.InvariantCulture) + "h "
                + (m % 60).ToString("00", CultureInfo.InvariantCulture) + "m";
        }
    }

    [HarmonyPatch(typeof(Windmill), "GetPowerOutput")]
    internal static class WindmillPowerPatch
    {
        /// <summary>
        /// When the global setting is on, every windmill reports full output 1, whether or not
        /// automation is enabled.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            BoolSetting ignore = Cfg.IgnoreWind;
            if (ignore != null && ignore.Value)
                __result = 1f;
        }
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterAwakePatch
    {
        /// <summary>
        /// Registration errors are logged so they never break the game's own Awake.
        /// </summary>
        private static void Postfix(Smelter __instance)
        {
            try { AutomationSystem.Register(__instance); }
            catch (Exception e) { Plugin.Warn("Station setup failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    internal static class SmelterUpdatePatch
    {
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null)
                return;
            long t = Perf.Begin();
            // Tick runs after the game's own update; a failure backs this station off for 60 s
            // instead of failing again every frame.
            try { AutomationSystem.Tick(st); }
            catch (Exception e)
            {
                st.NextCheck = Time.time + 60f;
                Plugin.Warn("Station automation error (" + st.Def.Id + "): " + e.Message);
            }
            finally { Perf.End(Prof.StationTick, t); }
        }
    }

    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    internal static class SmelterAddOreWakePatch
    {
        /// <summary>
        /// A manual ore insert wakes the station so its next check comes early.
        /// </summary>
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st != null)
                st.Wake();
        }
    }

    [HarmonyPatch(typeof(Smelter), "RPC_AddFuel")]
    internal static class SmelterAddFuelWakePatch
    {
        /// <summary>
        /// A manual fuel insert wakes the station in the same way.
        /// </summary>
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st != null)
                st.Wake();
        }
    }

    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class SmelterSpawnPatch
    {
        /// <summary>
        /// Runs only on the owner with automation, storing and rules all enabled. It stores what it
        /// can and reduces stack to the rest; returning false skips the game's spawn when
        /// everything was stored. On error the full game spawn runs.
        /// </summary>
        private static bool Prefix(Smelter __instance, string ore, ref int stack)
        {
            if (stack <= 0)
                return true;
            StationState st = AutomationSystem.Get(__instance);
            if (st == null || !st.Def.Enabled.Value || st.Def.StoreOutput == null
                || !st.Def.StoreOutput.Value)
                return true;
            if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner())
                return true;
            if (AutomationSystem.Rules(st).Off)
                return true;
            try
            {
                stack = AutomationSystem.StoreOutput(st, ore, stack);
                return stack > 0;
            }
            catch (Exception e)
            {
                Plugin.Warn("Storing station output failed: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    internal static class SmelterHoverOrePatch
    {
        private static void Postfix(Smelter __instance, ref string __result)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null)
                return;
            try
            {
                // The time line depends on ShowTime, and the rule lines only on the station being
                // enabled.
                if (st.Def.ShowTime != null && st.Def.ShowTime.Value)
                    __result += AutomationSystem.HoverLine(st);
                if (st.Def.Enabled.Value)
                    __result += PieceConfig.HoverLines(st.NView);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    internal static class SmelterHoverFuelPatch
    {
        private static void Postfix(Smelter __instance, ref string __result)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null)
                return;
            try
            {
                // Stations with an ore switch show the time only on the ore hover, so the same
                // line is not added twice.
                if (st.Def.ShowTime != null && st.Def.ShowTime.Value
                    && __instance.m_addOreSwitch == null)
                    __result += AutomationSystem.HoverLine(st);
                if (st.Def.Enabled.Value)
                    __result += PieceConfig.HoverLines(st.NView);
            }
            catch { }
        }
    }
}
