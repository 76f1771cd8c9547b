/*
 * Automates placed fireplaces and torches, cooking stations, fermenters, beehives, sap collectors,
 * shield generators and ballistas by moving fuel, ammo, inputs and finished products between them
 * and containers in range. Register attaches a DeviceState to each target, Prepare records the
 * unmodified values, and Apply writes the configured values over them and schedules the device on
 * a heap ordered by due time. Sweep smooths the frame time on every call but only works once its
 * adaptive interval has passed. It then wakes waiting devices near container changes and pops due
 * devices within a millisecond budget. RunOne checks ownership and rules, dispatches by kind to a
 * Tick method and reschedules the device with the delay that method returns. The static scratch
 * collections (Buffer, Filtered, Remaining, Pending, Scratch) are shared by all devices, which
 * works because each device is processed to completion before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class DeviceSystem
    {
        // Retry spacing while waiting for inputs; container changes nearby wake waiting devices earlier
        private const float Backoff = 60f;
        // Schedule bounds: nothing waits less than the minimum, and nothing more than the maximum
        private const float MinDelay = 2f;
        /// <summary>
        /// Upper clamp in RunOne, and the delay used to park devices that have nothing to do until
        /// a setting, a wake call or a container change brings them back.
        /// </summary>
        private const float MaxDelay = 600f;
        // Scheduler limits: per-cycle budget in milliseconds and the sweep interval in seconds
        private const float MinBudgetMs = 0.25f;
        /// <summary>
        /// Adapt keeps the per-cycle budget between the minimum and maximum and drifts it back
        /// toward this base when load is normal.
        /// </summary>
        private const float BaseBudgetMs = 0.5f;
        private const float MaxBudgetMs = 2f;
        private const float MinInterval = 1f;
        private const float BaseInterval = 2f;
        /// <summary>
        /// Adapt keeps the sweep interval between MinInterval and MaxInterval, drifting it back
        /// toward BaseInterval.
        /// </summary>
        private const float MaxInterval = 4f;

        // Registered devices ordered by next check time; only due ones are looked at each cycle
        private static readonly DueHeap Heap = new DueHeap();
        // All devices currently being watched
        private static readonly List<DeviceState> All = new List<DeviceState>(128);
        // Registered targets by runtime instance ID
        private static readonly Dictionary<int, DeviceState> ByTarget = new Dictionary<int, DeviceState>();
        // Time of the next scheduler cycle
        private static float _nextSweep;
        /// <summary>
        /// Starts at BaseInterval and is changed only by Adapt.
        /// </summary>
        private static float _interval = 2f;
        /// <summary>
        /// Starts at BaseBudgetMs and is changed only by Adapt; Sweep converts it to Stopwatch
        /// ticks.
        /// </summary>
        private static float _budgetMs = 0.5f;
        // Devices waiting for resources; container changes nearby wake them early
        private static readonly HashSet<DeviceState> Waiting = new HashSet<DeviceState>();
        // Containers in range of the device being checked
        private static readonly List<Container> Buffer = new List<Container>(32);
        // True while the frame time is high
        private static bool _pressure;
        // Current and worst lateness (seconds) and recent and typical frame time (seconds)
        private static float _lateNow, _lateMax;
        /// <summary>
        /// Exponential moving averages of unscaled frame time, starting at 16 ms; the fast one
        /// reacts within a few frames, the slow one over hundreds.
        /// </summary>
        private static float _frameFast = 0.016f, _frameSlow = 0.016f;
        // Counters shown by the status command
        private static long _sweeps, _ticks;
        /// <summary>
        /// Milliseconds spent in the last sweep, summed over all sweeps (for the average) and the
        /// highest single sweep.
        /// </summary>
        private static double _msTotal, _msMax, _msLast;
        private static int _lastTicks;

        // True while automation itself adds items to a station, so hooks can tell it from a player
        internal static bool Internal;

        /// <summary>
        /// Reflection handles into station internals; each is null when the member cannot be found,
        /// and every use checks for that before invoking.
        /// </summary>
        private static readonly FieldInfo CookSlotsField = AccessTools.Field(typeof(CookingStation), "m_slots");
        private static readonly MethodInfo CookGetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly MethodInfo CookSetSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
        /// <summary>
        /// SetSlot's fourth parameter is the slot status enum; its type is kept so a status value
        /// of the right enum type can be built with Enum.ToObject.
        /// </summary>
        private static readonly Type CookStatusType = CookSetSlot != null && CookSetSlot.GetParameters().Length > 3
            ? CookSetSlot.GetParameters()[3].ParameterType : null;
        private static readonly MethodInfo CookFreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        /// <summary>
        /// The RPC_AddItem overload is chosen by its exact parameter list: sender id, item prefab
        /// name, and the quality flag of the taken unit.
        /// </summary>
        private static readonly MethodInfo CookAddItem = AccessTools.Method(typeof(CookingStation),
            "RPC_AddItem", new Type[] { typeof(long), typeof(string), typeof(bool) });
        /// <summary>
        /// The fermenter's RPC_AddItem takes the stable hash of the item prefab name instead of the
        /// name itself.
        /// </summary>
        private static readonly MethodInfo FermentAddItem = AccessTools.Method(typeof(Fermenter),
            "RPC_AddItem", new Type[] { typeof(long), typeof(int), typeof(bool) });
        private static readonly MethodInfo FermentTime = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
        private static readonly MethodInfo TurretVisual = AccessTools.Method(typeof(Turret), "UpdateVisualBolt");
        // The sap collector's own level reader and capacity field
        private static readonly MethodInfo SapReadLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");
        private static readonly FieldInfo SapMaxLevelField = AccessTools.Field(typeof(SapCollector), "m_maxLevel");

        // Filter/limit dictionaries reused by every pass (devices tick one at a time on the main thread)
        private static readonly Dictionary<string, string> Filtered =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Room left under each capped product, keyed by product prefab name; products without a
        /// cap have no entry here.
        /// </summary>
        private static readonly Dictionary<string, int> Remaining =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> Names = new List<string>(8);

        // Time scale already applied to a station's slot timers
        private const string CookScaleKey = "Cynotix.UQ.cookscale";

        // Items currently inside a station, output product names with multiplicity (limit accounting)
        private static readonly Dictionary<string, int> Pending =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // One-time setup: changed settings are pushed to the affected devices
        internal static void Initialize()
        {
            // OnSettingsChanged compares settings signatures, so devices whose own settings did
            // not change are left alone.
            Cfg.Changed += OnSettingsChanged;
        }

        /// <summary>
        /// Sap collectors are never left unchecked longer than this, even when a full load is far
        /// away.
        /// </summary>
        private const float SapMaxCheckInterval = 60f;
        /// <summary>
        /// Subtracted from the predicted fill time so the check lands before the collector reaches
        /// capacity.
        /// </summary>
        private const float SapCheckSafetySeconds = 5f;

        /// <summary>
        /// Looks the state up by the component's instance ID; returns null for a null or
        /// unregistered component.
        /// </summary>
        internal static DeviceState Get(Component c)
        {
            return c != null && ByTarget.TryGetValue(c.GetInstanceID(), out DeviceState st) ? st : null;
        }

        /// <summary>
        /// Registration needs a network view with a ZDO, a Piece in the parents and a DeviceDef
        /// from Cfg; if any is missing, or the instance ID is already registered, nothing happens.
        /// </summary>
        internal static void Register(Component target, DeviceKind kind)
        {
            if (target == null || ByTarget.ContainsKey(target.GetInstanceID())) return;
            ZNetView view = target.GetComponentInParent<ZNetView>();
            if (view == null || view.GetZDO() == null) return;
            Piece piece = target.GetComponentInParent<Piece>();
            if (piece == null) return;
            DeviceDef def = Cfg.DeviceFor(kind, target);
            if (def == null) return;

            // The state lives as a component on the target's own game object.
            var st = target.gameObject.AddComponent<DeviceState>();
            st.Def = def;
            st.Target = target;
            st.NView = view;
            st.Piece = piece;
            // Prepare must run before Apply so the unmodified values are captured before Apply
            // overwrites the fields.
            Prepare(st);
            st.TargetKey = target.GetInstanceID();
            ByTarget[st.TargetKey] = st;
            // The list position is stored so Unregister can remove the state in constant time by
            // swapping with the tail.
            st.AllIndex = All.Count;
            All.Add(st);
            PieceConfig.RegisterRpc(view);
            // Forced so the first Apply runs even if the signature happens to match the state's
            // initial value.
            Apply(st, true);
        }

        /// <summary>
        /// Removes the state from the heap, the waiting set, the ID map and the list; calling it
        /// again is harmless because each step checks membership first.
        /// </summary>
        internal static void Unregister(DeviceState st)
        {
            if (st == null) return;
            Heap.Remove(st);
            Waiting.Remove(st);
            // The ID entry is removed only if it still points to this state, so a different state
            // registered under the same key is not dropped.
            if (st.TargetKey != -1 && ByTarget.TryGetValue(st.TargetKey, out DeviceState lookedUp) && lookedUp == st)
                ByTarget.Remove(st.TargetKey);
            int index = st.AllIndex;
            // Swap-remove: with All = [A, B, C], removing A moves C to index 0, sets C.AllIndex =
            // 0 and drops the last slot, leaving [C, B]; when the state is the tail it is simply
            // removed.
            if (index >= 0 && index < All.Count && All[index] == st)
            {
                int last = All.Count - 1;
                DeviceState tail = All[last];
                All[index] = tail;
                tail.AllIndex = index;
                All.RemoveAt(last);
            }
            // -1 marks the state as out of the list, which makes the index check above fail on a
            // later call.
            st.AllIndex = -1;
        }

        // ---- Static setup; only runs once per placed device ----
        //
        // Adding an item whose name is already known again overwrites it with the same value

        private static void AddInput(DeviceState st, ItemDrop item)
        {
            // Keyed by the item's shared name, the value is its prefab name; FilterInputs passes
            // the values to rules.Accepts and to OutputByInput, which are keyed by prefab names.
            if (item == null) return;
            // Keyed by the item's shared name, mapping to its prefab name
            st.InputByShared[item.m_itemData.m_shared.m_name] = item.gameObject.name;
        }

        private static void AddOutput(DeviceState st, ItemDrop from, ItemDrop to)
        {
            if (to == null) return;
            // Output comparisons use product names, stored batches use product prefab names
            string shared = to.gameObject.name;
            st.OutputShared[shared] = to.m_itemData.m_shared.m_name;
            // Collectors pass no input, so their products have a cap but never block an input.
            if (from != null) st.OutputByInput[from.gameObject.name] = shared;
        }

        /// <summary>
        /// Passes the device's cached CfgRaw and Cfg by reference, so PieceConfig.Read can update
        /// the copy stored on the device.
        /// </summary>
        internal static PieceSettings Rules(DeviceState st)
        {
            return PieceConfig.Read(st.NView, ref st.CfgRaw, ref st.Cfg);
        }

        // Input names the station accepts right now, by the player's rules and output limits
        private static Dictionary<string, string> FilterInputs(DeviceState st, PieceSettings rules)
        {
            // Without rules the device's own map is returned without copying; with rules the
            // result is the shared Filtered map, which the next call overwrites.
            if (!rules.HasRules) return st.InputByShared;
            Filtered.Clear();
            foreach (var kv in st.InputByShared)
            {
                if (!rules.Accepts(kv.Value)) continue;
                // An input is dropped only when its product has a cap entry in Remaining with no
                // room left; uncapped products have no entry and pass.
                if (st.OutputByInput.TryGetValue(kv.Value, out string product)
                    && Remaining.TryGetValue(product, out int room) && room <= 0) continue;
                Filtered[kv.Key] = kv.Value;
            }
            return Filtered;
        }

        // Free amount left under each output cap, with items already in the station counting
        private static void PrepareLimits(DeviceState st, PieceSettings rules, Dictionary<string, int> pending)
        {
            // Reads Buffer, so Containers must have filled it for this device first; with no
            // limits Remaining stays empty and nothing is blocked by caps.
            Remaining.Clear();
            if (rules.Limits.Count == 0) return;
            foreach (var kv in st.OutputShared)
            {
                int cap = rules.Limit(kv.Key);
                if (cap <= 0) continue;
                int inside = pending != null && pending.TryGetValue(kv.Key, out int n) ? n : 0;
                // Example: cap 20, 3 of the product inside the station and 15 in nearby containers
                // gives 20 - 3 - 15 = 2 more allowed; the value can go negative.
                Remaining[kv.Key] = cap - inside - PieceConfig.Count(Buffer, kv.Value);
            }
        }

        /// <summary>
        /// Returns 0 when no capped product is full, 1 when some are full but at least one accepted
        /// input still has room or no cap, and 2 when every accepted input leads to a full product.
        /// </summary>
        private static int LimitStatus(DeviceState st, PieceSettings rules)
        {
            int closed = 0;
            foreach (KeyValuePair<string, int> kv in Remaining) if (kv.Value <= 0) closed++;
            if (closed == 0) return 0;
            foreach (KeyValuePair<string, string> kv in st.InputByShared)
            {
                if (!rules.Accepts(kv.Value)) continue;
                // An accepted input without a product mapping counts as open, so a station with
                // such an input never reports 2.
                if (!st.OutputByInput.TryGetValue(kv.Value, out string product) || !Remaining.TryGetValue(product, out int room) || room > 0)
                    return 1;
            }
            return 2;
        }

        /// <summary>
        /// Reads the unmodified values once per device; Apply and ApplySpeed always derive from
        /// these, so repeated setting changes never compound.
        /// </summary>
        private static void Prepare(DeviceState st)
        {
            switch (st.Def.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire:
                {
                    var fp = (Fireplace)st.Target;
                    // The fireplace capacity is a float and is rounded to a whole number for
                    // comparison with the integer MaxFuel setting.
                    st.VanillaMax = Mathf.RoundToInt(fp.m_maxFuel);
                    st.VanillaInfiniteFuel = fp.m_infiniteFuel;
                    if (fp.m_fuelItem != null) st.FuelShared = fp.m_fuelItem.m_itemData.m_shared.m_name;
                    break;
                }
                case DeviceKind.Cooking:
                {
                    var cs = (CookingStation)st.Target;
                    st.VanillaMax = cs.m_maxFuel;
                    if (cs.m_useFuel && cs.m_fuelItem != null)
                        st.FuelShared = cs.m_fuelItem.m_itemData.m_shared.m_name;
                    if (cs.m_conversion != null)
                    {
                        // VanillaCook is indexed in step with m_conversion, so ApplySpeed can
                        // rescale each entry from its original cook time.
                        st.VanillaCook = new float[cs.m_conversion.Count];
                        for (int i = 0; i < cs.m_conversion.Count; i++)
                        {
                            CookingStation.ItemConversion conv = cs.m_conversion[i];
                            if (conv == null) continue;
                            st.VanillaCook[i] = conv.m_cookTime;
                            if (conv.m_from == null) continue;
                            AddInput(st, conv.m_from);
                            AddOutput(st, conv.m_from, conv.m_to);
                            // CookTime keeps the unscaled time per input prefab; TickCooking
                            // multiplies it by TimeScale when predicting when a slot is done.
                            st.CookTime[conv.m_from.gameObject.name] = conv.m_cookTime;
                        }
                    }
                    break;
                }
                case DeviceKind.Fermenter:
                {
                    var fm = (Fermenter)st.Target;
                    st.VanillaFerment = fm.m_fermentationDuration;
                    if (fm.m_conversion != null)
                        foreach (Fermenter.ItemConversion conv in fm.m_conversion)
                        {
                            if (conv == null || conv.m_from == null) continue;
                            AddInput(st, conv.m_from);
                            AddOutput(st, conv.m_from, conv.m_to);
                            // Keyed by the stable hash of the input prefab name, the same value
                            // TickFermenter writes as barrel content and later reads back.
                            st.FermentByHash[conv.m_from.gameObject.name.GetStableHashCode()] = conv;
                        }
                    break;
                }
                case DeviceKind.Beehive:
                {
                    var b = (Beehive)st.Target;
                    st.VanillaSec = b.m_secPerUnit;
                    AddOutput(st, null, b.m_honeyItem);
                    break;
                }
                case DeviceKind.SapCollector:
                {
                    var sc = (SapCollector)st.Target;
                    st.VanillaSec = sc.m_secPerUnit;
                    AddOutput(st, null, sc.m_spawnItem);
                    // Used as the capacity when the field is missing or unreadable; a readable
                    // value replaces it, raised to at least 1.
                    st.VanillaMax = 10;
                    if (SapMaxLevelField != null)
                    {
                        try
                        {
                            object ml = SapMaxLevelField.GetValue(st.Target);
                            if (ml != null) st.VanillaMax = Mathf.Max(1, Convert.ToInt32(ml));
                        }
                        catch (Exception e) { Plugin.Warn("Sap capacity read failed: " + e.Message); }
                    }
                    break;
                }
                case DeviceKind.Shield:
                {
                    var sh = (ShieldGenerator)st.Target;
                    // Shields and ballistas get inputs only, no outputs, so output caps never
                    // apply to them.
                    st.VanillaMax = sh.m_maxFuel;
                    if (sh.m_fuelItems != null)
                        foreach (ItemDrop item in sh.m_fuelItems) AddInput(st, item);
                    break;
                }
                case DeviceKind.Ballista:
                {
                    var tu = (Turret)st.Target;
                    st.VanillaMax = tu.m_maxAmmo;
                    if (tu.m_allowedAmmo != null)
                        foreach (Turret.AmmoType at in tu.m_allowedAmmo) AddInput(st, at.m_ammo);
                    break;
                }
            }
        }

        // ---- Settings ----

        private static int SignatureOf(DeviceDef d)
        {
            // Each setting is folded in with a factor of 31; absent optional settings contribute a
            // fixed value (0, -1 or 100), so a def without them still gets a repeatable result.
            int sig = d.Enabled.Value ? 1 : 0;
            sig = sig * 31 + (d.InfiniteFuel != null && d.InfiniteFuel.Value ? 1 : 0);
            sig = sig * 31 + (d.MaxFuel != null ? d.MaxFuel.Value : -1);
            sig = sig * 31 + (d.MaxAmmo != null ? d.MaxAmmo.Value : -1);
            sig = sig * 31 + (d.Fill != null && d.Fill.Value ? 1 : 0);
            sig = sig * 31 + (d.StoreOutput != null && d.StoreOutput.Value ? 1 : 0);
            // Range counts in tenths, so a change smaller than about 0.05 gives the same signature
            // and is skipped.
            sig = sig * 31 + Mathf.RoundToInt(d.Range.Value * 10f);
            sig = sig * 31 + (d.Speed != null ? d.Speed.Value : 100);
            return sig;
        }

        private static void OnSettingsChanged()
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                DeviceState st = All[i];
                // Devices whose target has been destroyed are skipped.
                if (st == null || st.Target == null) continue;
                Apply(st, false);
            }
        }

        // Pushes the settings into the vanilla fields and reschedules the device
        private static void Apply(DeviceState st, bool force)
        {
            DeviceDef d = st.Def;
            int signature = SignatureOf(d);
            // Unforced calls stop here when none of the settings in the signature changed.
            if (!force && signature == st.Signature) return;
            st.Signature = signature;
            bool on = d.Enabled.Value;
            int wanted = d.MaxFuel != null ? d.MaxFuel.Value : d.MaxAmmo != null ? d.MaxAmmo.Value : 0;
            // The configured amount can only raise the capacity: vanilla 10 with 30 wanted gives
            // 30, 5 wanted keeps 10, and turning automation off restores 10.
            int newMax = on && wanted > st.VanillaMax ? wanted : st.VanillaMax;
            switch (d.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire:
                {
                    var fp = (Fireplace)st.Target;
                    // Devices without a vanilla capacity keep their field untouched.
                    if (st.VanillaMax > 0) fp.m_maxFuel = newMax;
                    Piece fuelPiece = fp.GetComponent<Piece>();
                    bool playerPlaced = fuelPiece != null && fuelPiece.IsPlacedByPlayer();
                    // Infinite fuel stays on if the vanilla piece had it, and is added only for
                    // pieces a player placed.
                    fp.m_infiniteFuel = st.VanillaInfiniteFuel
                        || (playerPlaced && d.InfiniteFuel != null && d.InfiniteFuel.Value);
                    break;
                }
                case DeviceKind.Cooking:
                    if (st.VanillaMax > 0) ((CookingStation)st.Target).m_maxFuel = newMax;
                    break;
                case DeviceKind.Shield:
                    if (st.VanillaMax > 0) ((ShieldGenerator)st.Target).m_maxFuel = newMax;
                    break;
                case DeviceKind.Ballista:
                    if (st.VanillaMax > 0) ((Turret)st.Target).m_maxAmmo = newMax;
                    break;
            }
            ApplySpeed(st);
            // Any earlier retry wait is dropped, because the new settings may let the device act
            // now.
            st.RetryAt = 0f;
            SetWaiting(st, false);
            if (!on)
            {
                // A disabled device leaves the heap; WakeNow and WakeSoon also check Enabled, so
                // it stays out until re-enabled.
                Heap.Remove(st);
                return;
            }
            // The first check lands at a random point in a window that grows with the device
            // count: 100 devices give 5 s, 10 devices the 2 s minimum, 1000 devices the 30 s
            // maximum.
            Schedule(st, UnityEngine.Random.value * SpreadWindow());
        }

        // The station's own delay settings are multiplied by 100/speed, so 200% halves every delay.
        // Cooking stations keep their timers in their slots, so those are rescaled when the station
        // is next synced.
        private static void ApplySpeed(DeviceState st)
        {
            if (st.Def.Speed == null) return;
            // Speed is clamped to 1..500 percent: 200 gives TimeScale 0.5, 50 gives 2, 500 gives
            // 0.2.
            int percent = Mathf.Clamp(st.Def.Speed.Value, 1, 500);
            st.TimeScale = 100f / percent;
            if (st.Def.Kind == DeviceKind.Fermenter)
            {
                var fm = (Fermenter)st.Target;
                if (st.VanillaFerment > 0f) fm.m_fermentationDuration = st.VanillaFerment * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.Beehive)
            {
                var beehive = (Beehive)st.Target;
                if (st.VanillaSec > 0f) beehive.m_secPerUnit = st.VanillaSec * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.SapCollector)
            {
                var sap = (SapCollector)st.Target;
                if (st.VanillaSec > 0f) sap.m_secPerUnit = st.VanillaSec * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.Cooking)
            {
                var cooking = (CookingStation)st.Target;
                // Cook times are set from VanillaCook for every conversion both arrays cover;
                // timers already in the slots are handled later by SyncCookScale through
                // CookDirty.
                if (cooking.m_conversion == null || st.VanillaCook == null) return;
                for (int i = 0; i < cooking.m_conversion.Count && i < st.VanillaCook.Length; i++)
                    if (cooking.m_conversion[i] != null) cooking.m_conversion[i].m_cookTime = st.VanillaCook[i] * st.TimeScale;
                st.CookDirty = true;
            }
        }

        // Catches a station's loaded timers up to the current speed; only the owner writes, exactly once
        internal static void SyncCookScale(CookingStation c)
        {
            // Only the owner rescales; other clients return with CookDirty still set and try again
            // on a later call.
            DeviceState st = Get(c);
            if (st == null || !st.CookDirty) return;
            ZNetView nv = st.NView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;
            // The ZDO holds the scale already applied to the slot timers, 1 when none was;
            // non-positive values are treated as 1 so the division below stays valid.
            float done = zdo.GetFloat(CookScaleKey, 1f);
            if (done <= 0f) done = 1f;
            if (!Mathf.Approximately(done, st.TimeScale))
            {
                // The slot timers count elapsed time, so scaling them keeps the fraction done: at
                // scale 1 an item with 60 s cook time and 30 s elapsed is half done; switching to
                // 0.5 gives a factor of 0.5, so 15 of 30 s, still half.
                RescaleSlots(c, st.TimeScale / done);
                zdo.Set(CookScaleKey, st.TimeScale);
            }
            st.CookDirty = false;
        }

        /// <summary>
        /// Reads each slot through GetSlot's out parameters and writes it back with the same item
        /// and status and a scaled timer; empty slots are skipped.
        /// </summary>
        private static void RescaleSlots(CookingStation c, float factor)
        {
            var slots = CookSlotsField != null ? CookSlotsField.GetValue(c) as Transform[] : null;
            if (slots == null || CookGetSlot == null || CookSetSlot == null) return;
            var args = new object[5];
            for (int i = 0; i < slots.Length; i++)
            {
                // The argument array is reused, so every out slot is reset before each read to
                // keep values from the previous slot from leaking through.
                args[0] = i; args[1] = ""; args[2] = 0f; args[3] = null; args[4] = false;
                CookGetSlot.Invoke(c, args);
                string item = args[1] as string ?? "";
                if (item.Length == 0) continue;
                float timer = args[2] is float t ? t : 0f;
                bool q = args[4] is bool && (bool)args[4];
                CookSetSlot.Invoke(c, new object[] { i, item, timer * factor, args[3], q });
            }
        }

        // ---- Scheduling ----

        private static float SpreadWindow()
        {
            // Spreads the first checks over a few seconds instead of stacking them on a few frames
            return Mathf.Clamp(All.Count * 0.05f, MinDelay, 30f);
        }

        /// <summary>
        /// A negative HeapIndex means the state is not in the heap; otherwise Update moves it to
        /// match the new due time.
        /// </summary>
        private static void Schedule(DeviceState st, float delay)
        {
            st.Due = Time.time + delay;
            if (st.HeapIndex < 0) Heap.Push(st);
            else Heap.Update(st);
        }

        /// <summary>
        /// Keeps the device's flag and the Waiting set in step; setting the same value again does
        /// nothing.
        /// </summary>
        private static void SetWaiting(DeviceState st, bool waiting)
        {
            if (st.Waiting == waiting) return;
            st.Waiting = waiting;
            if (waiting) Waiting.Add(st);
            else Waiting.Remove(st);
        }

        // Moves a device to the front of the queue, to run on the next cycle
        internal static void WakeNow(DeviceState st)
        {
            // Due 0 puts the device at the top of the heap, and Urgent lets it run even after
            // Sweep's budget is spent; it still waits for the next sweep cycle.
            if (st == null || !st.Def.Enabled.Value) return;
            st.RetryAt = 0f;
            SetWaiting(st, false);
            st.Urgent = true;
            st.Due = 0f;
            if (st.HeapIndex < 0) Heap.Push(st);
            else Heap.Update(st);
        }

        /// <summary>
        /// Respects an active retry wait and only moves a check earlier: if the device is already
        /// due before the random point within the next second, it is left as is.
        /// </summary>
        internal static void WakeSoon(DeviceState st)
        {
            if (st == null || !st.Def.Enabled.Value || st.RetryAt > Time.time) return;
            float when = Time.time + UnityEngine.Random.value;
            if (st.HeapIndex >= 0 && st.Due <= when) return;
            Schedule(st, when - Time.time);
        }

        // Wakes a ballista or shield whose ammo or fuel has dropped to the refill threshold
        internal static void WakeIfLow(Component c)
        {
            // Both branches use 10% of the configured amount as the threshold, the same one the
            // Tick methods refill at: 50 wanted wakes the device at 5 or less.
            DeviceState st = Get(c);
            if (st == null || !st.Def.Enabled.Value || st.NView == null || !st.NView.IsValid()) return;
            ZDO zdo = st.NView.GetZDO();
            if (st.Def.Kind == DeviceKind.Ballista)
            {
                int wanted = st.Def.MaxAmmo != null ? st.Def.MaxAmmo.Value : 0;
                if (wanted > 0 && ((Turret)c).GetAmmo() <= wanted * 0.1f) WakeSoon(st);
            }
            else if (st.Def.Kind == DeviceKind.Shield)
            {
                int wanted = st.Def.MaxFuel != null ? st.Def.MaxFuel.Value : 0;
                var sh = (ShieldGenerator)c;
                // The fuel read uses the generator's default as fallback and the same small
                // tolerance as TickShield, so the two agree at the boundary.
                if (wanted > 0 && zdo.GetFloat(ZDOVars.s_fuel, sh.m_defaultFuel) <= wanted * 0.1f + 0.0001f) WakeSoon(st);
            }
        }

        // ---- The pass ----

        internal static void Sweep()
        {
            // Both averages update on every call, even when no sweep is due; the fast one weights
            // the newest frame at 10%, the slow one at 0.2%.
            float dt = Time.unscaledDeltaTime;
            _frameFast += (dt - _frameFast) * 0.1f;
            _frameSlow += (dt - _frameSlow) * 0.002f;
            float now = Time.time;
            if (now < _nextSweep) return;
            _nextSweep = now + _interval;
            // Pressure: the frame time is high, or well above its typical value. The averages keep
            // a single slow frame from counting.
            _pressure = _frameFast > 0.05f
                || (_frameFast > 0.022f && _frameFast > _frameSlow * 1.5f);

            long start = Stopwatch.GetTimestamp();
            int done = 0;
            // The flag stays set for the whole pass and is cleared in finally even if waking or a
            // tick escapes with an exception.
            ContainerEvents.Suppress = true;
            try
            {
                // Runs first, so devices woken by container changes are rescheduled before the
                // heap is drained.
                WakeNearChanges(now);
                // The budget in Stopwatch ticks: 0.5 ms times the tick frequency.
                long limit = (long)(_budgetMs * 0.001 * Stopwatch.Frequency);
                while (Heap.Count > 0)
                {
                    DeviceState st = Heap.Peek();
                    if (st.Due > now) break;
                    // Urgent devices may run past the budget; at least one device runs per cycle
                    if (done > 0 && !st.Urgent && Stopwatch.GetTimestamp() - start > limit) break;
                    Heap.Pop();
                    // Popped devices with a destroyed target are not rescheduled, so they drop out
                    // of the heap here.
                    if (st.Target == null) continue; // destroyed between passes
                    RunOne(st, now);
                    done++;
                }
            }
            finally { ContainerEvents.Suppress = false; }
            // How long the next device has been overdue, 0 when none is due; Adapt reacts to it
            // and Report shows it.
            _lateNow = Heap.Count > 0 && Heap.Peek().Due <= now ? now - Heap.Peek().Due : 0f;
            Adapt(_lateNow);
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            _sweeps++;
            _ticks += done;
            _lastTicks = done;
            _msLast = ms;
            _msTotal += ms;
            if (ms > _msMax) _msMax = ms;
            if (_lateNow > _lateMax) _lateMax = _lateNow;
        }

        /// <summary>
        /// Under pressure the budget falls by 40% per cycle (0.5, 0.3, then the 0.25 floor) and the
        /// interval grows by 50% (2, 3, then the 4 s cap). A backlog over 60 s keeps the budget at
        /// least at base. Running more than 3 s late without pressure raises the budget (0.5 to
        /// 0.7) and shortens the interval (2 to 1.6). Otherwise both move 10% of the way back to
        /// base each cycle.
        /// </summary>
        private static void Adapt(float late)
        {
            // Pressure: back off quickly and hard so the game gets the frame back
            if (_pressure)
            {
                _budgetMs = Mathf.Max(MinBudgetMs, _budgetMs * 0.6f);
                _interval = Mathf.Min(MaxInterval, _interval * 1.5f);
                if (late > 60f) _budgetMs = Mathf.Max(_budgetMs, BaseBudgetMs);
            }
            else if (late > 3f)
            {
                _budgetMs = Mathf.Min(MaxBudgetMs, _budgetMs * 1.3f + 0.05f);
                _interval = Mathf.Max(MinInterval, _interval * 0.8f);
            }
            else
            {
                _budgetMs += (BaseBudgetMs - _budgetMs) * 0.1f;
                _interval += (BaseInterval - _interval) * 0.1f;
            }
        }

        /// <summary>
        /// Holds devices to wake, because SetWaiting removes them from Waiting and changing the set
        /// while enumerating it would break the loop.
        /// </summary>
        private static readonly List<DeviceState> Scratch = new List<DeviceState>(32);

        private static void WakeNearChanges(float now)
        {
            // Reports how many devices of both systems are waiting, this system's set plus the
            // count AutomationSystem gives for this time.
            ContainerEvents.Waiting = Waiting.Count + AutomationSystem.CountWaiting(now);
            // With no recorded container changes there is nothing to match against, so neither
            // system is woken.
            if (ContainerEvents.Count == 0) return;
            if (Waiting.Count > 0)
            {
                Scratch.Clear();
                foreach (DeviceState st in Waiting)
                    if (st.Target != null && ContainerEvents.NearChange(st.Target.transform.position, st.Def.Range.Value))
                        Scratch.Add(st);
                for (int i = 0; i < Scratch.Count; i++)
                {
                    DeviceState st = Scratch[i];
                    st.RetryAt = 0f;
                    SetWaiting(st, false);
                    // Woken devices spread over the next 1.5 s instead of all running on the same
                    // cycle.
                    Schedule(st, UnityEngine.Random.value * 1.5f);
                }
                Scratch.Clear();
            }
            AutomationSystem.WakeNearChanges(now);
            // Cleared only after both systems have matched their waiting devices against the
            // changes.
            ContainerEvents.Clear();
        }

        /// <summary>
        /// Guards run in order: disabled devices are dropped, pieces not placed by a player are
        /// rechecked every 30 s, devices owned by another client every 5 s, and devices whose rules
        /// are off get status 0 and the longest wait.
        /// </summary>
        private static void RunOne(DeviceState st, float now)
        {
            bool urgent = st.Urgent;
            st.Urgent = false;
            try
            {
                if (!st.Def.Enabled.Value) return; // disabled since it was scheduled
                if (st.Piece == null || !st.Piece.IsPlacedByPlayer())
                {
                    Schedule(st, 30f);
                    return;
                }
                ZNetView nv = st.NView;
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    // Another client owns it; check again soon
                    Schedule(st, 5f);
                    return;
                }
                PieceSettings rules = Rules(st);
                if (rules.Off)
                {
                    PieceConfig.SetStatus(nv.GetZDO(), 0);
                    st.RetryAt = 0f;
                    SetWaiting(st, false);
                    Schedule(st, MaxDelay);
                    return;
                }
                ContainerRegistry.ClaimPending = false;
                float next = Tick(st, now, rules);
                // The negated comparison also sends NaN to the minimum: 0.3 becomes 2, NaN becomes
                // 2, 900 becomes 600.
                next = !(next >= MinDelay) ? MinDelay : Mathf.Min(next, MaxDelay);
                // Jitter keeps long waits from lining up; sap collectors stay capped at their check interval
                if (next > 10f)
                {
                    // Jitter is up to 10% of the delay, at most 5 s: a 20 s delay gains up to 2 s,
                    // a 100 s delay up to 5 s.
                    float jitter = UnityEngine.Random.value * Mathf.Min(5f, next * 0.1f);
                    next = st.Def.Kind == DeviceKind.SapCollector ? Mathf.Min(SapMaxCheckInterval, next + jitter) : next + jitter;
                }
                // A device counts as waiting only when a tick set a retry time that is still in
                // the future.
                SetWaiting(st, st.RetryAt > now);
                Schedule(st, next);
            }
            catch (Exception e)
            {
                // A failing tick is retried after the fixed backoff instead of leaving the heap.
                Schedule(st, Backoff);
                Plugin.Warn("Device automation error (" + st.Def.Id + "): " + e.Message);
            }
            finally
            {
                // Buffer and Internal are reset after every device, whatever path the tick took,
                // so the next device starts from a clean state.
                Buffer.Clear();
                Internal = false;
                if (urgent) st.Urgent = false;
            }
        }

        private static void Containers(DeviceState st)
        {
            // Fills the shared Buffer with the containers within the device's range around its
            // position.
            ContainerRegistry.Query(st.Target.transform.position, st.Def.Range.Value, true, 0L, Buffer);
        }

        // ---- Per-device checks; each returns the seconds until the next check ----

        private static float Tick(DeviceState st, float now, PieceSettings rules)
        {
            // Collectors read their current per-unit time from the target, which ApplySpeed has
            // already scaled.
            switch (st.Def.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire: return TickFireplace(st, now);
                case DeviceKind.Cooking: return TickCooking(st, now, rules);
                case DeviceKind.Fermenter: return TickFermenter(st, now, rules);
                case DeviceKind.Beehive:
                    return TickCollector(st, now, ((Beehive)st.Target).m_honeyItem, ((Beehive)st.Target).m_secPerUnit, false, rules);
                case DeviceKind.SapCollector:
                    return TickCollector(st, now, ((SapCollector)st.Target).m_spawnItem, ((SapCollector)st.Target).m_secPerUnit, true, rules);
                case DeviceKind.Shield: return TickShield(st, now, rules);
                case DeviceKind.Ballista: return TickBallista(st, now, rules);
                default: return MaxDelay; // unreachable; every registered kind has a branch above
            }
        }

        /// <summary>
        /// Sets the device's retry time from the delay ContainerRegistry gives for the backoff;
        /// Tick methods honour that time and RunOne uses it to mark the device as waiting.
        /// </summary>
        private static float Retry(DeviceState st, float now)
        {
            float delay = ContainerRegistry.RetryDelay(Backoff);
            st.RetryAt = now + delay;
            return delay;
        }

        // Whatever could not be placed goes back to a container, then to the ground at the device
        private static void ReturnOrDrop(DeviceState st, ItemDrop.ItemData template, int amount)
        {
            // Store's result is treated as the number of units placed; whatever it could not place
            // is dropped one unit above the device.
            if (amount <= 0) return;
            int left = ContainerTransfer.Store(Buffer, template, amount, false);
            int overflow = amount - left;
            if (overflow > 0)
            {
                try
                {
                    ItemDrop.DropItem(template, overflow, st.Target.transform.position + Vector3.up, Quaternion.identity);
                }
                catch (Exception e) { Plugin.Warn("Could not return items: " + e.Message); }
            }
        }

        private static ItemDrop ItemPrefab(string prefabName)
        {
            // Returns null when ObjectDB is not ready or the name is unknown.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private static float TickFireplace(DeviceState st, float now)
        {
            var fp = (Fireplace)st.Target;
            int wanted = st.Def.MaxFuel.Value;
            // With infinite fuel configured Apply has already made the fireplace infinite, so
            // there is nothing to top up.
            if (st.Def.InfiniteFuel != null && st.Def.InfiniteFuel.Value) return MaxDelay; // vanilla never drains it
            if (wanted <= 0 || fp.m_infiniteFuel || !fp.m_canRefill || st.FuelShared == null) return MaxDelay;
            ZDO zdo = st.NView.GetZDO();
            float current = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            float threshold = wanted * 0.1f; // refill at 10% of the wanted amount
            if (current <= threshold + 0.0001f)
            {
                if (now < st.RetryAt) return st.RetryAt - now;
                // Example: 10 wanted, capacity 10, current 0.8 is under the 1.0 threshold, so
                // floor(9.2) = 9 units are requested; taking 9 gives 9.8.
                int add = Mathf.FloorToInt(Mathf.Min((float)wanted, fp.m_maxFuel) - current);
                int taken = 0;
                if (add > 0)
                {
                    Containers(st);
                    taken = ContainerTransfer.TakeByShared(Buffer, st.FuelShared, add);
                }
                if (taken <= 0) return Retry(st, now);
                current = Mathf.Min(fp.m_maxFuel, current + taken);
                // Plain ZDO write
                zdo.Set(ZDOVars.s_fuel, current);
                st.RetryAt = 0f;
            }
            // An unlit fireplace or one that burns no fuel is checked again after five minutes.
            if (!fp.IsBurning() || fp.m_secPerFuel <= 0f) return 5 * 60f;
            // Sleeps until fuel burns down to the threshold: 9.8 with threshold 1 and 100 s per
            // unit gives 880 s, which RunOne caps at 600.
            return (current - threshold) * fp.m_secPerFuel;
        }

        private static void AddPending(string product)
        {
            // Counts one unit per call; null or empty names are ignored.
            if (string.IsNullOrEmpty(product)) return;
            Pending.TryGetValue(product, out int n);
            Pending[product] = n + 1;
        }

        /// <summary>
        /// First scans every slot: empty ones are counted, finished ones are moved out when output
        /// storing is on, and cooking ones mark their product as pending and set the next check
        /// time. With limits and filters from that scan it refills empty slots from containers,
        /// then tops up fuel while the station is in use. The result is the earliest time anything
        /// needs attention, 300 s when nothing does.
        /// </summary>
        private static float TickCooking(DeviceState st, float now, PieceSettings rules)
        {
            var cs = (CookingStation)st.Target;
            DeviceDef d = st.Def;
            var slots = CookSlotsField != null ? CookSlotsField.GetValue(cs) as Transform[] : null;
            // Without the slot array or slot accessors the station cannot be read, so it is
            // parked.
            if (slots == null || CookGetSlot == null || CookSetSlot == null) return MaxDelay;

            Containers(st);
            float next = 300f;
            bool blocked = false;  // finished item that could not be stored
            int empty = 0, occupied = 0;
            Pending.Clear();             // products of everything in the station, for limit accounting
            var args = new object[5];
            for (int i = 0; i < slots.Length; i++)
            {
                args[0] = i; args[1] = ""; args[2] = 0f; args[3] = null; args[4] = false;
                CookGetSlot.Invoke(cs, args);
                string item = args[1] as string ?? "";
                float timer = args[2] is float t ? t : 0f;
                object s = args[3];
                // The status enum is read as an integer; 1 is a finished item, 0 an item still
                // cooking.
                int status = s != null ? Convert.ToInt32(s) : 0;
                bool q = args[4] is bool && (bool)args[4];
                if (item.Length == 0) { empty++; continue; }
                if (status == 1)
                {
                    // Done; only collected when output storing is on
                    if (d.StoreOutput == null || !d.StoreOutput.Value) continue;
                    ItemDrop prefab = ItemPrefab(item);
                    if (prefab == null || CookStatusType == null) continue;
                    // The slot is cleared before storing; if Store does not take exactly one unit
                    // or throws, the finally block writes the original slot back, so the item is
                    // neither lost nor duplicated.
                    CookSetSlot.Invoke(cs, new object[] { i, "", 0f, Enum.ToObject(CookStatusType, 0), false });
                    int stored = 0;
                    try { stored = ContainerTransfer.Store(Buffer, ContainerTransfer.Template(prefab, q), 1, true); }
                    finally { if (stored != 1) CookSetSlot.Invoke(cs, new object[] { i, item, timer, s, q }); }
                    // A slot emptied by storing can be refilled in the same tick.
                    if (stored == 1) empty++;
                    else { blocked = true; AddPending(item); }
                }
                else if (status == 0)
                {
                    // Still cooking; other statuses stay where they are
                    occupied++;
                    string product;
                    if (st.OutputByInput.TryGetValue(item, out product)) AddPending(product);
                    // Example: 60 s base time at scale 0.5 with 10 s elapsed gives 30 - 10 + 0.5 =
                    // 20.5 s.
                    if (st.CookTime.TryGetValue(item, out float baseTime))
                        next = Mathf.Min(next, Mathf.Max(0f, baseTime * st.TimeScale - timer) + 0.5f);
                }
            }
            // Finished items left in the station still count towards the limits
            if (d.StoreOutput == null || !d.StoreOutput.Value)
                for (int i = 0; i < slots.Length; i++)
                {
                    // Only in this case do finished items stay in the slots, so they are counted
                    // here; unstorable finished items of the storing case were counted during the
                    // scan.
                    args[0] = i; args[1] = ""; args[2] = 0f; args[3] = null; args[4] = false;
                    CookGetSlot.Invoke(cs, args);
                    string it = args[1] as string ?? "";
                    if (it.Length > 0 && args[3] != null && Convert.ToInt32(args[3]) == 1) AddPending(it);
                }

            // Limits are computed only after Pending includes everything inside the station.
            PrepareLimits(st, rules, Pending);
            Dictionary<string, string> inputs = FilterInputs(st, rules);
            if (d.Fill != null && d.Fill.Value && empty > 0 && CookAddItem != null && CookFreeSlot != null
                && now >= st.RetryAt && inputs.Count > 0)
            {
                int added = 0;
                for (int k = 0; k < empty; k++)
                {
                    // Each pass asks the station for a free slot and takes one accepted unit from
                    // the containers; either failing ends the loop.
                    int slot = (int)CookFreeSlot.Invoke(cs, null);
                    if (slot < 0) break;
                    string cinput; bool cquality;
                    if (inputs.Count == 0 || ContainerTransfer.TakeAccepted(Buffer, inputs, null, 1, out cinput, out cquality) != 1) break;
                    // Marks the add as automation's own, not a player's
                    Internal = true;
                    try
                    {
                        // Sender id 0 is passed with the prefab name and quality flag of the taken
                        // unit.
                        CookAddItem.Invoke(cs, new object[] { 0L, cinput, cquality });
                    }
                    catch (Exception e) { Plugin.Warn("Cooking station refused an item: " + e.Message); }
                    finally { Internal = false; }
                    // The slot is read again to confirm the station kept the item; if still empty,
                    // the unit goes back to a container or the ground and refilling stops.
                    args[0] = slot; args[1] = ""; args[2] = 0f; args[3] = null; args[4] = false;
                    CookGetSlot.Invoke(cs, args);
                    string now2 = args[1] as string ?? "";
                    if (now2.Length == 0)
                    {
                        ItemDrop ip = ItemPrefab(cinput);
                        if (ip != null) ReturnOrDrop(st, ContainerTransfer.Template(ip, cquality), 1);
                        break;
                    }
                    added++;
                    occupied++;
                    string outProduct;
                    // Each added unit uses up one unit of room; when the room reaches 0 the inputs
                    // are filtered again, so cap 20 with 2 left allows exactly two more of that
                    // input.
                    if (st.OutputByInput.TryGetValue(cinput, out outProduct)
                        && Remaining.TryGetValue(outProduct, out int room))
                    {
                        Remaining[outProduct] = room - 1;
                        if (room - 1 <= 0) inputs = FilterInputs(st, rules);
                    }
                    // A newly added item needs its full scaled cook time plus half a second.
                    if (st.CookTime.TryGetValue(cinput, out float bt))
                        next = Mathf.Min(next, bt * st.TimeScale + 0.5f);
                }
                // Free slots but nothing added means the containers ran dry, so the device retries
                // later.
                if (added == 0) next = Mathf.Min(next, Retry(st, now));
            }
            else if (d.Fill != null && d.Fill.Value && empty > 0 && inputs.Count == 0 && rules.HasRules)
                // Nothing matches the player's settings; retry instead of waiting with a free slot
                next = Mathf.Min(next, Retry(st, now));

            // Without limits the status is 0; otherwise LimitStatus reports whether some or all
            // capped products are full.
            PieceConfig.SetStatus(st.NView.GetZDO(), rules.Limits.Count > 0 ? LimitStatus(st, rules) : 0);
            // Idle: nothing cooking and nothing the rules accept
            bool waiting = rules.HasRules && occupied == 0 && inputs.Count == 0;
            // Refuel unless idle
            if (!waiting && d.MaxFuel != null && d.MaxFuel.Value > 0 && st.FuelShared != null
                && cs.m_secPerFuel > 0)
            {
                int wanted = d.MaxFuel.Value;
                ZDO zdo = st.NView.GetZDO();
                float cur = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                float threshold = wanted * 0.1f;
                if (cur <= threshold + 0.0001f)
                {
                    // Same top-up rule as fireplaces: fill toward the smaller of the configured
                    // amount and the station's capacity, whole units only.
                    int add = Mathf.FloorToInt(Mathf.Min(wanted, cs.m_maxFuel) - cur);
                    int taken = add > 0 ? ContainerTransfer.TakeByShared(Buffer, st.FuelShared, add) : 0;
                    if (taken > 0)
                    {
                        cur = Mathf.Min(cs.m_maxFuel, cur + taken);
                        zdo.Set(ZDOVars.s_fuel, cur);
                        st.RetryAt = 0f;
                    }
                    else next = Mathf.Min(next, Retry(st, now));
                }
                // The fuel check is never sooner than 2 s, even when the fuel is already at or
                // under the threshold.
                next = Mathf.Min(next, Mathf.Max(2f, (cur - threshold) * cs.m_secPerFuel));
            }
            // A finished item that could not be stored forces a retry so it is tried again soon.
            if (blocked) next = Mathf.Min(next, Retry(st, now));
            return next;
        }

        /// <summary>
        /// Content 0 means an empty barrel, which is filled with one accepted input; otherwise the
        /// batch is waited on and, when storing is on, its whole output is moved to containers and
        /// the barrel cleared.
        /// </summary>
        private static float TickFermenter(DeviceState st, float now, PieceSettings rules)
        {
            var fm = (Fermenter)st.Target;
            DeviceDef d = st.Def;
            ZDO zdo = st.NView.GetZDO();
            // The content value is the stable hash of the input prefab name.
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            if (content == 0)
            {
                if (!(d.Fill != null && d.Fill.Value) || FermentAddItem == null) return MaxDelay;
                if (now < st.RetryAt) return st.RetryAt - now;
                Containers(st);
                PrepareLimits(st, rules, null);
                Dictionary<string, string> inputs = FilterInputs(st, rules);
                // Status is set before taking anything, so it reflects the caps even when no input
                // is found.
                PieceConfig.SetStatus(zdo, rules.Limits.Count > 0 ? LimitStatus(st, rules) : 0);
                string gotInput; bool gotQuality;
                if (inputs.Count == 0 || ContainerTransfer.TakeAccepted(Buffer, inputs, null, 1, out gotInput, out gotQuality) != 1) return Retry(st, now);
                int hash = gotInput.GetStableHashCode();
                Internal = true;
                try
                {
                    FermentAddItem.Invoke(fm, new object[] { 0L, hash, gotQuality });
                }
                catch (Exception e) { Plugin.Warn("Fermenter refused an item: " + e.Message); }
                finally { Internal = false; }
                // The barrel accepted the item only if its content now equals the hash of the
                // added input.
                if (zdo.GetInt(ZDOVars.s_content, 0) != hash)
                {
                    // The barrel did not take it; give the unit back
                    ItemDrop ip = ItemPrefab(gotInput);
                    if (ip != null) ReturnOrDrop(st, ContainerTransfer.Template(ip, gotQuality), 1);
                    return Retry(st, now);
                }
                // Check again when the batch is done
                return fm.m_fermentationDuration + 1f;
            }
            // Still fermenting: check again when the timer ends
            double elapsed = FermentTime != null ? Convert.ToDouble(FermentTime.Invoke(fm, null)) : 0;
            if (elapsed <= fm.m_fermentationDuration)
                return (float)(fm.m_fermentationDuration - elapsed) + 1f;
            if (d.StoreOutput == null || !d.StoreOutput.Value) return MaxDelay;
            if (!st.FermentByHash.TryGetValue(content, out Fermenter.ItemConversion conv) || conv.m_to == null)
                return MaxDelay;
            Containers(st);
            // A cheated or queued-cheated batch passes that flag to the product template.
            bool cheated = zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false);
            int make = Mathf.Max(1, conv.m_producedItems);
            // All produced units must fit at once; partial stores are not done, so the barrel
            // keeps the whole batch until there is room.
            if (ContainerTransfer.Store(Buffer, ContainerTransfer.Template(conv.m_to, cheated), make, true) != make) return Retry(st, now);
            // Empty the barrel with plain ZDO writes
            zdo.Set(ZDOVars.s_content, 0, false);
            zdo.Set(ZDOVars.s_startTime, 0, false);
            zdo.Set(ZDOVars.s_cheatedQueued, false);
            // A short delay lets the next check refill the emptied barrel.
            return 2f;
        }

        /// <summary>
        /// Aims the next check one unit before the collector is full. Example: capacity 10 at level
        /// 3 with 60 s per unit leaves 6 units, 360 - 5 = 355 s, capped at 60. At level 8 with 5 s
        /// per unit that is 1 unit, 5 - 5 = 0, raised to 2. Invalid or non-positive times give the
        /// minimum.
        /// </summary>
        private static float SapNextCheck(DeviceState st, int currentLevel, float secPerUnit)
        {
            int maxUnits = Mathf.Max(1, st.VanillaMax);
            int missing = Mathf.Max(1, maxUnits - Mathf.Clamp(currentLevel, 0, maxUnits) - 1);
            if (float.IsNaN(secPerUnit) || float.IsInfinity(secPerUnit) || secPerUnit <= 0f) return MinDelay;
            float sleep = missing * secPerUnit - SapCheckSafetySeconds;
            return Mathf.Clamp(sleep, MinDelay, SapMaxCheckInterval);
        }

        // Collects honey or sap into nearby containers; returns the seconds until the next check
        private static float TickCollector(DeviceState st, float now, ItemDrop item, float secPerUnit, bool sap, PieceSettings rules)
        {
            // Beehives are checked at least a minute apart; they are collected whether or not
            // StoreOutput is set, while sap needs it.
            float step = Mathf.Max(60f, secPerUnit);
            if (item == null) return MaxDelay;
            ZDO zdo = st.NView.GetZDO();
            if (sap && (st.Def.StoreOutput == null || !st.Def.StoreOutput.Value)) return 60f;

            // Level from the ZDO; for sap it must match the collector's own GetLevel
            int level = zdo.GetInt(ZDOVars.s_level, 0);
            if (sap)
            {
                // Sap is only collected when the collector's own level reader is available and
                // agrees with the ZDO; otherwise nothing is issued and the device retries.
                if (SapReadLevel == null)
                {
                    // Without the game's level reader nothing is issued
                    Plugin.Warn("Sap automation skipped: game GetLevel API not found; no items issued.");
                    return Retry(st, now);
                }
                try
                {
                    level = (int)SapReadLevel.Invoke(st.Target, null);
                    if (level != zdo.GetInt(ZDOVars.s_level, 0))
                    {
                        Plugin.Warn("Sap automation skipped: level backing field differs from ZDO ("
                            + level + "/" + zdo.GetInt(ZDOVars.s_level, 0) + ").");
                        return Retry(st, now);
                    }
                }
                catch (Exception e) { Plugin.Warn("Sap level read failed: " + e.Message); return Retry(st, now); }
            }

            if (level <= 0) return sap ? SapNextCheck(st, level, secPerUnit) : step;

            // The level is converted to an item count through the game's drop scaling; without a
            // game instance one item per unit is assumed.
            int wanted = Game.instance != null ? Game.instance.ScaleDrops(item.m_itemData, level) : level;
            if (wanted <= 0) return sap ? SapNextCheck(st, level, secPerUnit) : step;
            Containers(st);
            int room = int.MaxValue;
            // The cap is looked up by product prefab name, and the containers are counted by its
            // shared name.
            int cap = rules.Limit(item.gameObject.name);
            if (cap > 0)
            {
                room = cap - PieceConfig.Count(Buffer, item.m_itemData.m_shared.m_name);
                PieceConfig.SetStatus(zdo, room <= 0 ? 2 : 0);
                if (room <= 0) return Retry(st, now);
            }
            else PieceConfig.SetStatus(zdo, 0);

            if (sap)
            {
                ItemDrop.ItemData template = ContainerTransfer.Template(item, false);
                int perUnit = Mathf.Max(1, Game.instance != null ? Game.instance.ScaleDrops(item.m_itemData, 1) : 1);
                // With one item per unit, partial stores are allowed up to the remaining room:
                // level 7, room 4 and space for 3 takes 3 units and leaves level 4. With scaled
                // drops, the whole amount must fit, and then all units are taken.
                int space = perUnit == 1 && wanted == level
                    ? ContainerTransfer.Store(Buffer, template, Mathf.Min(level, room), false)
                    : ContainerTransfer.Store(Buffer, template, wanted, true);
                int taken = perUnit == 1 && wanted == level ? Mathf.Min(level, space) : (space == wanted ? level : 0);
                if (taken <= 0) return Retry(st, now);
                // Take the stored units off the collector
                zdo.Set(ZDOVars.s_level, level - taken, false);
                st.NView.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
                st.RetryAt = 0f;
                return SapNextCheck(st, level - taken, secPerUnit);
            }

            // The whole batch must fit
            if (ContainerTransfer.Store(Buffer, ContainerTransfer.Template(item, false), wanted, true) != wanted)
                return Retry(st, now);
            // The whole batch was stored, so the hive is emptied.
            zdo.Set(ZDOVars.s_level, 0, false);
            return step;
        }

        private static float TickShield(DeviceState st, float now, PieceSettings rules)
        {
            var sh = (ShieldGenerator)st.Target;
            int wanted = st.Def.MaxFuel.Value;
            // Parked when no fuel amount is configured or the generator has no fuel items.
            if (wanted <= 0 || st.InputByShared.Count == 0) return MaxDelay;
            ZDO zdo = st.NView.GetZDO();
            float current = zdo.GetFloat(ZDOVars.s_fuel, sh.m_defaultFuel);
            float threshold = wanted * 0.1f;
            // Above the threshold the generator is parked; WakeIfLow brings it back once its fuel
            // falls that low.
            if (current > threshold + 0.0001f) return MaxDelay;
            if (now < st.RetryAt) return st.RetryAt - now;
            Containers(st);
            // Shields have no output caps, so Remaining is cleared and only the player's rules
            // filter fuel.
            Remaining.Clear();
            Dictionary<string, string> inputs = FilterInputs(st, rules);

            // Example: 40 wanted, capacity 40, current 3 is under the threshold of 4, so floor(37)
            // = 37 units are needed.
            int needed = Mathf.FloorToInt(Mathf.Min(wanted, sh.m_maxFuel) - current);
            int taken = 0;
            // TakeAccepted can return less than asked, so it is called again until the need is met
            // or nothing more is found.
            while (taken < needed)
            {
                string takenItem; bool takenQuality;
                int n = inputs.Count > 0 ? ContainerTransfer.TakeAccepted(Buffer, inputs, null, needed - taken, out takenItem, out takenQuality) : 0;
                if (n <= 0) break;
                taken += n;
            }
            if (taken <= 0) return Retry(st, now);
            // Plain ZDO write
            zdo.Set(ZDOVars.s_fuel, Mathf.Min(sh.m_maxFuel, current + taken));
            st.RetryAt = 0f;
            return MaxDelay;
        }

        private static float TickBallista(DeviceState st, float now, PieceSettings rules)
        {
            var tu = (Turret)st.Target;
            int wanted = st.Def.MaxAmmo.Value;
            if (wanted <= 0 || st.InputByShared.Count == 0) return MaxDelay;
            // Compares the turret's own ammo count against 10% of the configured amount.
            int current = tu.GetAmmo();
            float threshold = wanted * 0.1f;
            if (current > threshold) return MaxDelay;
            if (now < st.RetryAt) return st.RetryAt - now;
            Containers(st);
            // When bolts are still loaded, their type is passed to TakeAccepted as the type to
            // take.
            string loaded = current > 0 ? tu.GetAmmoType() : null; // keep the loaded type
            // Tops up to the smaller of the configured amount and the turret's capacity.
            int add = Mathf.Min(wanted, tu.m_maxAmmo) - current;
            if (add <= 0) return MaxDelay;
            string ammoItem = null;
            bool ammoQuality = false;
            Remaining.Clear();
            Dictionary<string, string> inputs = FilterInputs(st, rules);
            int taken = inputs.Count > 0 ? ContainerTransfer.TakeAccepted(Buffer, inputs, loaded, add, out ammoItem, out ammoQuality) : 0;
            if (taken <= 0) return Retry(st, now);
            // Plain ZDO writes, then refresh the loaded bolt's look
            ZDO zdo = st.NView.GetZDO();
            zdo.Set(ZDOVars.s_ammo, current + taken);
            // The ammo type is set to the item actually taken.
            zdo.Set(ZDOVars.s_ammoType, ammoItem);
            // Refreshes the loaded bolt's look after the ZDO writes, when the method was found.
            if (TurretVisual != null) TurretVisual.Invoke(tu, null);
            st.RetryAt = 0f;
            return MaxDelay;
        }

        // ---- Status command ----

        internal static void GetState(out float budgetMs, out float interval, out bool pressure, out int queued)
        {
            // Scheduler values for the status command: current budget, interval, pressure flag and
            // heap size.
            budgetMs = _budgetMs;
            interval = _interval;
            pressure = _pressure;
            queued = Heap.Count;
        }

        internal static string Report()
        {
            var sb = new StringBuilder(256);
            int on = 0;
            // Counts devices whose automation is enabled; entries without a def are skipped.
            for (int i = 0; i < All.Count; i++) if (All[i] != null && All[i].Def != null && All[i].Def.Enabled.Value) on++;
            float now = Time.time;
            sb.Append("Devices: ").Append(All.Count).Append(" (automation on: ").Append(on)
                .Append("), waiting for resources: ").Append(Waiting.Count)
                .Append(", stations: ").Append(AutomationSystem.Count).AppendLine();
            sb.Append("Queue: ").Append(Heap.Count).Append(" scheduled, next in ")
                .Append(Heap.Count > 0 ? Mathf.Max(0f, Heap.Peek().Due - now).ToString("0.0") : "-").Append(" s")
                .Append(_lateNow > 0f ? " (running late: " + _lateNow.ToString("0.0") + " s)" : "").AppendLine();
            sb.Append("Scheduler: budget ").Append(_budgetMs.ToString("0.00")).Append(" ms, cycle every ")
                .Append(_interval.ToString("0.0")).Append(" s, load pressure: ")
                .Append(_pressure ? "yes" : "no").AppendLine();
            sb.Append("Cycles: ").Append(_sweeps).Append(", checks done: ").Append(_ticks)
                .Append(", last ").Append(_lastTicks).Append(" checks in ").Append(_msLast.ToString("0.000")).Append(" ms")
                .Append(", average ").Append(_sweeps > 0 ? (_msTotal / _sweeps).ToString("0.000") : "0").Append(" ms")
                .Append(", worst ").Append(_msMax.ToString("0.000")).Append(" ms")
                .Append(", worst lateness ").Append(_lateMax.ToString("0.0")).AppendLine(" s");
            sb.Append("Frame time: ").Append((_frameFast * 1000f).ToString("0.0"))
                .Append(" ms (typical ").Append((_frameSlow * 1000f).ToString("0.0")).Append(" ms)");
            return sb.ToString();
        }
    }
}
