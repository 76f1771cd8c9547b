using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Keeps one DeviceState per registered piece, held three ways: ByTarget by instance ID, All
    /// with swap-remove indices, and Heap ordered by Due. Sweep runs the due devices within a time
    /// budget.
    /// </summary>
    internal static class DeviceSystem
    {
        static readonly DueHeap Heap = new DueHeap();
        static readonly List<DeviceState> All = new List<DeviceState>(128);
        static readonly Dictionary<int, DeviceState> ByTarget = new Dictionary<int, DeviceState>();
        static readonly HashSet<DeviceState> Waiting = new HashSet<DeviceState>();
        static readonly List<DeviceState> Scratch = new List<DeviceState>(32);
        /// <summary>
        /// Filled by Containers and cleared at the end of every RunOne. Its contents are valid only
        /// inside one tick.
        /// </summary>
        static readonly List<Container> Buffer = new List<Container>(32);
        static float _interval = 2f;
        static float _budgetMs = 0.5f;
        static float _frameFast = 0.016f;
        static float _frameSlow = 0.016f;

        // Game members are resolved by name once.
        static readonly FieldInfo CookSlotsField = AccessTools.Field(typeof(CookingStation), "m_slots");
        static readonly MethodInfo CookGetSlot = GameAccess.FindMethod(typeof(CookingStation), "GetSlot");
        static readonly MethodInfo CookSetSlot = GameAccess.FindMethod(typeof(CookingStation), "SetSlot");
        /// <summary>
        /// Taken from the fourth parameter of SetSlot, and null when SetSlot has fewer. Finished
        /// food is then not moved to containers.
        /// </summary>
        static readonly Type CookStatusType = CookSetSlot != null && CookSetSlot.GetParameters().Length > 3 ? CookSetSlot.GetParameters()[3].ParameterType : null;
        static readonly MethodInfo CookFreeSlot = GameAccess.FindMethod(typeof(CookingStation), "GetFreeSlot");
        static readonly MethodInfo CookAddItem = GameAccess.FindMethod(typeof(CookingStation), "RPC_AddItem");
        static readonly MethodInfo FermentAddItem = GameAccess.FindMethod(typeof(Fermenter), "RPC_AddItem");
        static readonly ParameterInfo[] CookGetSlotParams = CookGetSlot != null ? CookGetSlot.GetParameters() : new ParameterInfo[0];
        static readonly ParameterInfo[] CookSetSlotParams = CookSetSlot != null ? CookSetSlot.GetParameters() : new ParameterInfo[0];
        static readonly ParameterInfo[] CookAddParams = CookAddItem != null ? CookAddItem.GetParameters() : new ParameterInfo[0];
        static readonly ParameterInfo[] FermentAddParams = FermentAddItem != null ? FermentAddItem.GetParameters() : new ParameterInfo[0];
        /// <summary>
        /// Shared by every ReadSlot call, so a read must be copied out before the next call. It
        /// always has at least one element for the slot index.
        /// </summary>
        static readonly object[] SlotArgs = new object[Math.Max(1, CookGetSlotParams.Length)];
        static readonly Dictionary<ParameterInfo, object> Defaults = new Dictionary<ParameterInfo, object>();
        static readonly MethodInfo FermentTime = GameAccess.FindMethod(typeof(Fermenter), "GetFermentationTime");
        static readonly MethodInfo TurretVisual = GameAccess.FindMethod(typeof(Turret), "UpdateVisualBolt");
        static readonly MethodInfo SapReadLevel = GameAccess.FindMethod(typeof(SapCollector), "GetLevel");
        static readonly FieldInfo SapMaxLevelField = AccessTools.Field(typeof(SapCollector), "m_maxLevel");

        static readonly FieldInfo CookFuelWhileEmpty = AccessTools.Field(typeof(CookingStation), "m_useFueldWhileEmpty");
        static readonly MethodInfo CookFireLit = GameAccess.FindMethod(typeof(CookingStation), "IsFireLit");

        static readonly MethodInfo CookGetFuel = GameAccess.FindMethod(typeof(CookingStation), "GetFuel");

        static readonly MethodInfo BeeBiome = GameAccess.FindMethod(typeof(Beehive), "CheckBiome");
        static readonly MethodInfo BeeSpace = GameAccess.FindMethod(typeof(Beehive), "HaveFreeSpace");
        static readonly MethodInfo BeeLevel = GameAccess.FindMethod(typeof(Beehive), "GetHoneyLevel");
        static readonly FieldInfo SapRootField = AccessTools.Field(typeof(SapCollector), "m_root");
        static readonly MethodInfo RootCanDrain = GameAccess.FindMethod(typeof(ResourceRoot), "CanDrain");

        // Time helpers, used only when a station is selected.
        static readonly StringBuilder TimeText = new StringBuilder(160);
        static readonly Dictionary<string, string> Filtered = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> Remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<string> Names = new List<string>(8);
        static readonly Dictionary<string, int> Pending = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly AccessTools.FieldRef<Turret, bool> AimPlayers = GameFixes.Ref<Turret, bool>("m_targetPlayers");
        static readonly AccessTools.FieldRef<Turret, bool> AimTamed = GameFixes.Ref<Turret, bool>("m_targetTamed");
        static readonly AccessTools.FieldRef<Turret, bool> AimTamedConfig = GameFixes.Ref<Turret, bool>("m_targetTamedConfig");
        static readonly AccessTools.FieldRef<Turret, Character> AimTarget = GameFixes.Ref<Turret, Character>("m_target");

        const float Backoff = 60f;
        const float MinDelay = 2f, MaxDelay = 600f;
        const float MinBudgetMs = 0.25f, BaseBudgetMs = 0.5f, MaxBudgetMs = 2f;
        const float MinInterval = 1f, BaseInterval = 2f, MaxInterval = 4f;
        static float _nextSweep;
        static bool _pressure;
        static long _sweeps, _ticks;
        static double _msTotal, _msMax, _msLast;
        static int _lastTicks;
        static float _lateNow, _lateMax;

        // Raw slot status values as stored by the cooking station.
        const int SlotCooking = 0;
        const int SlotDone = 1;

        internal static bool Internal;

        /// <summary>
        /// Cached per parameter. A value type gets its default instance, anything else null. A
        /// by-ref parameter uses its element type, so out parameters get a boxed default.
        /// </summary>
        static object DefaultArg(ParameterInfo p)
        {
            object v;
            if (Defaults.TryGetValue(p, out v)) return v;
            var t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
            v = t != null && t.IsValueType ? Activator.CreateInstance(t) : null;
            Defaults[p] = v;
            return v;
        }

        /// <summary>
        /// GetSlot is called through reflection with out parameters. Invoke writes them back into
        /// args, so positions 1 to 4 are read after the call. Missing or mistyped values give "",
        /// 0, null and false, so name is never null.
        /// </summary>
        static void ReadSlot(CookingStation c, int slot, out string name, out float time, out object status, out bool cheated)
        {
            var args = SlotArgs;
            for (int i = 0; i < args.Length; i++) args[i] = i < CookGetSlotParams.Length ? DefaultArg(CookGetSlotParams[i]) : null;
            args[0] = slot;
            CookGetSlot.Invoke(c, args);
            name = args.Length > 1 ? (args[1] as string) ?? "" : "";
            time = args.Length > 2 && args[2] is float ? (float)args[2] : 0f;
            status = args.Length > 3 ? args[3] : null;
            cheated = args.Length > 4 && args[4] is bool && (bool)args[4];
        }

        /// <summary>
        /// A boxed enum converts to its underlying value. Null or unconvertible input gives 0,
        /// which equals SlotCooking.
        /// </summary>
        static int StatusValue(object status)
        {
            try { return status != null ? Convert.ToInt32(status) : 0; } catch { return 0; }
        }

        static void WriteSlot(CookingStation c, int slot, string name, float time, object status, bool cheated)
        {
            int n = CookSetSlotParams.Length;
            var args = new object[n];
            for (int i = 0; i < n; i++) args[i] = DefaultArg(CookSetSlotParams[i]);
            if (n > 0) args[0] = slot;
            if (n > 1) args[1] = name;
            if (n > 2) args[2] = time;
            // A null status becomes the status enum's value 0.
            if (n > 3) args[3] = status ?? (CookStatusType != null ? Enum.ToObject(CookStatusType, 0) : args[3]);
            if (n > 4 && CookSetSlotParams[4].ParameterType == typeof(bool)) args[4] = cheated;
            CookSetSlot.Invoke(c, args);
        }

        /// <summary>
        /// Expects the RPC layout sender, item and an optional bool. The sender is 0 and the item
        /// goes in position 1.
        /// </summary>
        static void InvokeAdd(MethodInfo m, ParameterInfo[] ps, Component target, object item, bool cheated)
        {
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) args[i] = DefaultArg(ps[i]);
            if (ps.Length > 0) args[0] = 0L;
            if (ps.Length > 1) args[1] = item;
            if (ps.Length > 2 && ps[2].ParameterType == typeof(bool)) args[2] = cheated;
            m.Invoke(target, args);
        }

        const float SapMaxCheckInterval = 60f;
        const float SapCheckSafetySeconds = 5f;

        internal static void Initialize()
        {
            Cfg.Changed += OnSettingsChanged;
        }

        // Timer lines in the hover text, including only jobs that can really be produced.
        internal static string TimeLines(DeviceState st)
        {
            float now = Time.time;
            // Hover text is rebuilt at most once a second. TimeLineAt is set before the work, so a
            // throwing device is throttled too.
            if (st.TimeLine != null && now - st.TimeLineAt < 1f) return st.TimeLine;
            st.TimeLineAt = now;
            string text = "";
            try
            {
                var nview = st.NView;
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null || st.Target == null)
                {
                    return st.TimeLine = "";
                }
                TimeText.Length = 0;
                var zdo = nview.GetZDO();
                switch (st.Def.Kind)
                {
                    case DeviceKind.Cooking:
                        CookTimes((CookingStation)st.Target);
                        break;
                    case DeviceKind.Fermenter:
                        FermentTimes(st, (Fermenter)st.Target, zdo);
                        break;
                    case DeviceKind.Beehive:
                    {
                        var hive = (Beehive)st.Target;
                        // A missing game method counts as passed, and a missing level counts as 0.
                        if (AskInt(BeeLevel, hive, 0) < hive.m_maxHoney && AskBool(BeeBiome, hive, true) &&
                            AskBool(BeeSpace, hive, true))
                        {
                            // Time to next unit is seconds per unit minus accumulated product. For
                            // example, 1200 − 900 = 300 s. Negative values show as 0.
                            NextUnit(hive.m_honeyItem, hive.m_secPerUnit - zdo.GetFloat(ZDOVars.s_product, 0f));
                        }
                        break;
                    }
                    case DeviceKind.SapCollector:
                    {
                        var tap = (SapCollector)st.Target;
                        // Without the field the level is never treated as full.
                        int maxLevel = SapMaxLevelField != null
                            ? Convert.ToInt32(SapMaxLevelField.GetValue(tap))
                            : int.MaxValue;
                        var root = SapRootField != null ? SapRootField.GetValue(tap) as ResourceRoot : null;
                        if (root != null && AskInt(SapReadLevel, tap, 0) < maxLevel && AskBool(RootCanDrain, root, true, 1f))
                        {
                            NextUnit(tap.m_spawnItem, tap.m_secPerUnit - zdo.GetFloat(ZDOVars.s_product, 0f));
                        }
                        break;
                    }
                }
                text = TimeText.ToString();
            }
            catch (Exception ex)
            {
                ErrorGuards.Once("device_time", "Device remaining time: " + ex.Message);
                text = "";
            }
            return st.TimeLine = text;
        }

        static void CookTimes(CookingStation c)
        {
            var slots = CookSlotsField != null ? CookSlotsField.GetValue(c) as Array : null;
            if (CookGetSlot == null || slots == null || c.m_conversion == null) return;
            bool lit = c.m_requireFire && AskBool(CookFireLit, c, true);
            bool fed = c.m_useFuel && AskFloat(CookGetFuel, c, 1f) > 0f;
            bool hasFood = false;
            // Only asks whether any slot holds a known raw input, and stops at the first one.
            for (int i = 0; i < slots.Length && !hasFood; i++)
            {
                string inItem; float inTime; object inStatus; bool inCheated;
                ReadSlot(c, i, out inItem, out inTime, out inStatus, out inCheated);
                if (string.IsNullOrEmpty(inItem)) continue;
                for (int n = 0; n < c.m_conversion.Count; n++)
                {
                    var cv = c.m_conversion[n];
                    if (cv != null && cv.m_from != null && cv.m_from.gameObject.name == inItem) { hasFood = true; break; }
                }
            }
            bool running = fed && (hasFood || (CookFuelWhileEmpty != null && CookFuelWhileEmpty.GetValue(c) is bool && (bool)CookFuelWhileEmpty.GetValue(c)));
            if (!lit && !running)
            {
                if (c.m_requireFire && (!c.m_useFuel || fed)) TimeLine(Translation.T("dv_time_fire"));
                else if (c.m_useFuel && !fed) TimeLine(Translation.T("time_waiting_fuel"));
                return;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                string inItem; float inTime; object inStatus; bool inCheated;
                ReadSlot(c, i, out inItem, out inTime, out inStatus, out inCheated);
                if (string.IsNullOrEmpty(inItem) || StatusValue(inStatus) == 2) continue;
                for (int n = 0; n < c.m_conversion.Count; n++)
                {
                    var cv = c.m_conversion[n];
                    if (cv == null || cv.m_from == null || cv.m_to == null) continue;
                    if (cv.m_from.gameObject.name == inItem)
                    {
                        TimeLine(Translation.T("dv_time_left", ItemName(cv.m_to),
                            AutomationSystem.Duration(Mathf.Max(0f, cv.m_cookTime - inTime))));
                        break;
                    }
                    if (cv.m_to.gameObject.name == inItem)
                    {
                        // Without overcooking nothing is shown for cooked food.
                        if (!c.m_canOvercookItems) break;
                        TimeLine(Translation.T("dv_time_burn", ItemName(cv.m_to),
                            AutomationSystem.Duration(Mathf.Max(0f, cv.m_cookTime * 2f - inTime))));
                        break;
                    }
                }
            }
        }

        static void FermentTimes(DeviceState st, Fermenter f, ZDO zdo)
        {
            int hash = zdo.GetInt(ZDOVars.s_content, 0);
            // Content hash 0 means the fermenter is empty.
            if (hash == 0 || FermentTime == null) return;
            double age;
            try { age = Convert.ToDouble(GameAccess.Call(FermentTime, f)); }
            catch { return; }
            double left = f.m_fermentationDuration - age;
            // Nothing is shown before fermentation starts or once it is done.
            if (age < 0 || left <= 0) return;
            Fermenter.ItemConversion cv;
            var to = st.FermentByHash.TryGetValue(hash, out cv) && cv != null ? cv.m_to : null;
            TimeLine(Translation.T("dv_time_left",
                to != null ? ItemName(to) : Translation.T("dv_time_content"),
                AutomationSystem.Duration((float)left)));
        }

        static void NextUnit(ItemDrop item, float left)
        {
            if (item == null) return;
            TimeLine(Translation.T("dv_time_next", ItemName(item), AutomationSystem.Duration(Mathf.Max(0f, left))));
        }

        static void TimeLine(string text)
        {
            // Each entry starts on a new line, so it appends under the game's hover text.
            TimeText.Append("\n<color=#FFB81A>").Append(text).Append("</color>");
        }

        static string ItemName(ItemDrop d)
        {
            if (d == null) return "";
            string raw = d.m_itemData.m_shared.m_name;
            string loc = GameAccess.Localize(raw);
            // Falls back to the raw name token when localization yields nothing.
            return !string.IsNullOrEmpty(loc) ? loc : raw;
        }

        static bool AskBool(MethodInfo m, object target, bool fallback, params object[] args)
        {
            if (m == null) return fallback;
            var r = GameAccess.Call(m, target, args);
            // Missing methods and non-bool results both give the fallback.
            return r is bool ? (bool)r : fallback;
        }

        static int AskInt(MethodInfo m, object target, int fallback)
        {
            if (m == null) return fallback;
            var r = GameAccess.Call(m, target);
            try { return r != null ? Convert.ToInt32(r) : fallback; } catch { return fallback; }
        }

        static float AskFloat(MethodInfo m, object target, float fallback)
        {
            if (m == null) return fallback;
            var r = GameAccess.Call(m, target);
            try { return r != null ? Convert.ToSingle(r) : fallback; } catch { return fallback; }
        }

        // Registration.

        internal static DeviceState Get(Component c)
        {
            DeviceState st;
            return c != null && ByTarget.TryGetValue(c.GetInstanceID(), out st) ? st : null;
        }

        /// <summary>
        /// Duplicate instance IDs are ignored. A target without a ZDO-backed ZNetView, a Piece or a
        /// configured DeviceDef is silently skipped. Apply runs last, after indexing, and forces
        /// the first capacity change and schedule.
        /// </summary>
        internal static void Register(Component target, DeviceKind kind)
        {
            if (target == null || ByTarget.ContainsKey(target.GetInstanceID())) return;
            var nview = target.GetComponentInParent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            var piece = target.GetComponentInParent<Piece>();
            if (piece == null) return;
            var def = Cfg.DeviceFor(kind, target);
            if (def == null) return;
            var st = target.gameObject.AddComponent<DeviceState>();
            st.Def = def;
            st.Target = target;
            st.NView = nview;
            st.Piece = piece;
            // Vanilla values must be captured before Apply changes the game fields.
            PrepareDevice(st);
            st.TargetKey = target.GetInstanceID();
            ByTarget[st.TargetKey] = st;
            st.AllIndex = All.Count;
            All.Add(st);
            PieceConfig.RegisterRpc(nview);
            Apply(st, true);
        }

        /// <summary>
        /// Can be called more than once. The ByTarget entry is removed only if it still points to
        /// this state, so a newer state for the same ID is kept.
        /// </summary>
        internal static void Unregister(DeviceState st)
        {
            if (st == null) return;
            Heap.Remove(st);
            Waiting.Remove(st);
            DeviceState book;
            if (st.TargetKey != -1 && ByTarget.TryGetValue(st.TargetKey, out book) && ReferenceEquals(book, st))
            {
                ByTarget.Remove(st.TargetKey);
            }
            int i = st.AllIndex;
            if (i >= 0 && i < All.Count && ReferenceEquals(All[i], st))
            {
                // Swap-remove: the last device takes slot i and gets its index updated. If st is
                // itself last, the same item is written back and then removed.
                int last = All.Count - 1;
                var tail = All[last];
                All[i] = tail;
                tail.AllIndex = i;
                All.RemoveAt(last);
            }
            st.AllIndex = -1;
        }

        static void AddInput(DeviceState st, ItemDrop item)
        {
            if (item == null) return;
            // Maps shared name to prefab name. When two prefabs share a name, the last one wins.
            st.InputByShared[item.m_itemData.m_shared.m_name] = item.gameObject.name;
        }

        static void AddOutput(DeviceState st, ItemDrop from, ItemDrop to)
        {
            if (to == null) return;
            string prefab = to.gameObject.name;
            // Outputs are counted in containers by shared name. Hive and sap outputs have no input
            // entry.
            st.OutputShared[prefab] = to.m_itemData.m_shared.m_name;
            if (from != null)
            {
                st.OutputByInput[from.gameObject.name] = prefab;
            }
        }

        // Re-read every time so that GUI changes apply without waiting for the next poll.
        internal static PieceSettings Rules(DeviceState st)
        {
            return PieceConfig.Read(st.NView, ref st.CfgRaw, ref st.Cfg);
        }

        // Inputs still worth feeding. A set limit stops only what would push that
        // output past its limit, so a second limit can still be met later.
        static Dictionary<string, string> FilterInputs(DeviceState st, PieceSettings rules)
        {
            // Returns the live InputByShared without a copy when there are no rules. Otherwise it
            // returns the reused Filtered, which stays valid only until the next call.
            if (!rules.HasRules) return st.InputByShared;
            Filtered.Clear();
            foreach (var kv in st.InputByShared)
            {
                if (!rules.Accepts(kv.Value)) continue;
                string prefab;
                int left;
                // Remaining must be prepared or cleared first. Inputs with no known output or no
                // limit always pass.
                if (!st.OutputByInput.TryGetValue(kv.Value, out prefab) || !Remaining.TryGetValue(prefab, out left) || left > 0)
                {
                    Filtered[kv.Key] = kv.Value;
                }
            }
            return Filtered;
        }

        // Seeded from what is already stored or in progress in this cycle, so a
        // station started with one item left stops right after it.
        static void PrepareLimits(DeviceState st, PieceSettings rules, Dictionary<string, int> pending)
        {
            Remaining.Clear();
            if (rules.Limits.Count == 0) return;
            foreach (var kv in st.OutputShared)
            {
                int lim = rules.Limit(kv.Key);
                if (lim <= 0) continue;
                int made;
                if (pending == null || !pending.TryGetValue(kv.Key, out made)) made = 0;
                // Remaining is the limit minus units in progress minus units already in
                // containers. For example, 20 − 3 − 15 = 2. The value can go negative, and Buffer
                // must already hold the nearby containers.
                Remaining[kv.Key] = lim - made - PieceConfig.Count(Buffer, kv.Value);
            }
        }

        // 0 none, 1 paused at a limit, 2 nothing left to take at all.
        static int LimitStatus(DeviceState st, PieceSettings rules)
        {
            // Returns 2 also when no input is accepted at all.
            int paused = 0;
            foreach (var kv in Remaining) if (kv.Value <= 0) paused++;
            if (paused == 0) return 0;
            foreach (var kv in st.InputByShared)
            {
                if (!rules.Accepts(kv.Value)) continue;
                string prefab;
                int left;
                if (!st.OutputByInput.TryGetValue(kv.Value, out prefab) || !Remaining.TryGetValue(prefab, out left) || left > 0)
                {
                    return 1;
                }
            }
            return 2;
        }

        /// <summary>
        /// Snapshots the unmodified game values. Apply and ApplySpeed always scale from these, so
        /// repeated calls do not compound.
        /// </summary>
        static void PrepareDevice(DeviceState st)
        {
            switch (st.Def.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire:
                {
                    var f = (Fireplace)st.Target;
                    // A VanillaMax of 0 leaves the capacity untouched in Apply.
                    st.VanillaMax = Mathf.RoundToInt(f.m_maxFuel);
                    st.VanillaInfiniteFuel = f.m_infiniteFuel;
                    if (f.m_fuelItem != null) st.FuelShared = f.m_fuelItem.m_itemData.m_shared.m_name;
                    break;
                }
                case DeviceKind.Cooking:
                {
                    var c = (CookingStation)st.Target;
                    st.VanillaMax = c.m_maxFuel;
                    if (c.m_useFuel && c.m_fuelItem != null) st.FuelShared = c.m_fuelItem.m_itemData.m_shared.m_name;
                    if (c.m_conversion != null)
                    {
                        st.VanillaCook = new float[c.m_conversion.Count];
                        for (int i = 0; i < c.m_conversion.Count; i++)
                        {
                            var cv = c.m_conversion[i];
                            if (cv == null) continue;
                            st.VanillaCook[i] = cv.m_cookTime;
                            if (cv.m_from == null) continue;
                            AddInput(st, cv.m_from);
                            AddOutput(st, cv.m_from, cv.m_to);
                            // Stored unscaled. Ticks multiply it by TimeScale.
                            st.CookTime[cv.m_from.gameObject.name] = cv.m_cookTime;
                        }
                    }
                    break;
                }
                case DeviceKind.Fermenter:
                {
                    var f = (Fermenter)st.Target;
                    st.VanillaFerment = f.m_fermentationDuration;
                    if (f.m_conversion != null)
                    {
                        foreach (var cv in f.m_conversion)
                        {
                            if (cv == null || cv.m_from == null) continue;
                            AddInput(st, cv.m_from);
                            AddOutput(st, cv.m_from, cv.m_to);
                            // The ZDO keeps only the hash of the input.
                            st.FermentByHash[cv.m_from.gameObject.name.GetStableHashCode()] = cv;
                        }
                    }
                    break;
                }
                case DeviceKind.Beehive:
                    st.VanillaSec = ((Beehive)st.Target).m_secPerUnit;
                    AddOutput(st, null, ((Beehive)st.Target).m_honeyItem);
                    break;
                case DeviceKind.SapCollector:
                    st.VanillaSec = ((SapCollector)st.Target).m_secPerUnit;
                    AddOutput(st, null, ((SapCollector)st.Target).m_spawnItem);
                    // Defaults to 10 when the field is missing, and is never below 1.
                    st.VanillaMax = 10;
                    if (SapMaxLevelField != null)
                    {
                        try
                        {
                            var v = SapMaxLevelField.GetValue(st.Target);
                            if (v != null) st.VanillaMax = Mathf.Max(1, Convert.ToInt32(v));
                        }
                        catch (Exception ex) { Plugin.Warn("Sap capacity read failed: " + ex.Message); }
                    }
                    break;
                case DeviceKind.Shield:
                {
                    var g = (ShieldGenerator)st.Target;
                    st.VanillaMax = g.m_maxFuel;
                    if (g.m_fuelItems != null)
                    {
                        foreach (var item in g.m_fuelItems) AddInput(st, item);
                    }
                    break;
                }
                case DeviceKind.Ballista:
                {
                    var t = (Turret)st.Target;
                    st.VanillaMax = t.m_maxAmmo;
                    if (t.m_allowedAmmo != null)
                    {
                        foreach (var ammo in t.m_allowedAmmo) AddInput(st, ammo.m_ammo);
                    }
                    break;
                }
            }
        }

        static void ApplyAim(DeviceState st, Turret t, bool friendly)
        {
            if (t == null) return;
            if (AimPlayers != null)
            {
                // Vanilla flags are captured on first use (−1 means not yet), so turning Friendly
                // off restores them.
                if (st.VanillaAimPlayers < 0) st.VanillaAimPlayers = AimPlayers(t) ? 1 : 0;
                AimPlayers(t) = !friendly && st.VanillaAimPlayers == 1;
            }

            if (AimTamed != null)
            {
                if (st.VanillaAimTamed < 0) st.VanillaAimTamed = AimTamed(t) ? 1 : 0;
                AimTamed(t) = !friendly && st.VanillaAimTamed == 1;
            }

            if (AimTamedConfig != null)
            {
                if (st.VanillaAimTamedConfig < 0) st.VanillaAimTamedConfig = AimTamedConfig(t) ? 1 : 0;
                AimTamedConfig(t) = !friendly && st.VanillaAimTamedConfig == 1;
            }

            if (friendly && AimTarget != null)
            {
                var x = AimTarget(t);
                // A current target that is a player or tamed is dropped at once.
                if (x != null && (x is Player || x.IsTamed())) AimTarget(t) = null;
            }
        }

        /// <summary>
        /// Apply does nothing unless this value changes or it is forced. Range is counted in
        /// tenths, so 12.34 gives 123.
        /// </summary>
        static int SignatureOf(DeviceDef d)
        {
            unchecked
            {
                int h = d.Enabled.Value ? 1 : 0;
                h = h * 31 + (d.InfiniteFuel != null && d.InfiniteFuel.Value ? 1 : 0);
                h = h * 31 + (d.MaxFuel != null ? d.MaxFuel.Value : -1);
                h = h * 31 + (d.MaxAmmo != null ? d.MaxAmmo.Value : -1);
                h = h * 31 + (d.Fill != null && d.Fill.Value ? 1 : 0);
                h = h * 31 + (d.StoreOutput != null && d.StoreOutput.Value ? 1 : 0);
                h = h * 31 + Mathf.RoundToInt(d.Range.Value * 10f);
                h = h * 31 + (d.Speed != null ? d.Speed.Value : 100);
                h = h * 31 + (d.Capacity != null ? d.Capacity.Value : -1);
                h = h * 31 + (d.Friendly != null && d.Friendly.Value ? 1 : 0);
                return h;
            }
        }

        static void OnSettingsChanged()
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var st = All[i];
                if (st == null || st.Target == null) continue;
                Apply(st, false);
            }
        }

        // Called after every burning step so circulation never hides drained fuel.
        internal static void KeepFull(Fireplace f)
        {
            if (f == null) return;
            DeviceState st;
            if (!ByTarget.TryGetValue(f.GetInstanceID(), out st) || !st.MadeInfinite || !f.m_infiniteFuel) return;
            var nv = st.NView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || f.m_maxFuel <= 0f) return;
            var zdo = nv.GetZDO();
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < f.m_maxFuel - 0.001f) zdo.Set(ZDOVars.s_fuel, f.m_maxFuel);
        }

        static void Apply(DeviceState st, bool force)
        {
            var d = st.Def;
            int sig = SignatureOf(d);
            if (!force && sig == st.Signature) return;
            st.Signature = sig;
            bool on = d.Enabled.Value;
            // MaxFuel is used for fuel devices and MaxAmmo otherwise, or 0 when neither is set.
            int req = d.MaxFuel != null ? d.MaxFuel.Value : (d.MaxAmmo != null ? d.MaxAmmo.Value : 0);
            int vanilla = st.VanillaMax;
            // Never shrink below what the device already holds.
            if (d.Capacity != null && d.Capacity.Value > vanilla && st.VanillaMax > 0) vanilla = d.Capacity.Value;
            // For example, vanilla 10 with a request of 50 gives 50. When switched off, the target
            // falls back to the base, Capacity included.
            int target = on ? Mathf.Max(req, vanilla) : vanilla;
            switch (st.Def.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire:
                {
                    var f = (Fireplace)st.Target;
                    if (st.VanillaMax > 0) f.m_maxFuel = target;
                    // Locked to a piece a player built. World and prefab sources bypass this.
                    var own = st.Piece != null ? st.Piece : st.Target.GetComponentInParent<Piece>();
                    bool placedByPlayer = own != null && own.IsPlacedByPlayer();
                    // A prefab that already had infinite fuel keeps it. MadeInfinite records only
                    // the cases this mod turned on, which KeepFull requires.
                    f.m_infiniteFuel = st.VanillaInfiniteFuel || (placedByPlayer && d.InfiniteFuel != null && d.InfiniteFuel.Value);
                    st.MadeInfinite = f.m_infiniteFuel && !st.VanillaInfiniteFuel;
                    KeepFull(f);
                    break;
                }
                case DeviceKind.Cooking:
                    if (st.VanillaMax > 0) ((CookingStation)st.Target).m_maxFuel = target;
                    break;
                case DeviceKind.Shield:
                    if (st.VanillaMax > 0) ((ShieldGenerator)st.Target).m_maxFuel = target;
                    break;
                case DeviceKind.Ballista:
                    if (st.VanillaMax > 0) ((Turret)st.Target).m_maxAmmo = target;
                    ApplyAim(st, (Turret)st.Target, d.Friendly != null && d.Friendly.Value);
                    break;
            }
            ApplySpeed(st);
            // New settings clear any backoff. A disabled device leaves the heap; an enabled one
            // runs at a random time within SpreadWindow.
            st.RetryAt = 0f;
            SetWaiting(st, false);
            if (!on) { Heap.Remove(st); return; }
            // Spread new targets over the first cycle so a batch does not sweep together.
            Schedule(st, UnityEngine.Random.value * SpreadWindow());
        }

        static void ApplySpeed(DeviceState st)
        {
            if (st.Def.Speed == null) return;
            // TimeScale = 100 / percent. For example, 200% gives 0.5, which halves the durations.
            // The clamp keeps the scale between 0.2 and 100.
            int pct = Mathf.Clamp(st.Def.Speed.Value, 1, 500);
            st.TimeScale = 100f / pct;
            if (st.Def.Kind == DeviceKind.Fermenter)
            {
                var f = (Fermenter)st.Target;
                if (st.VanillaFerment > 0f) f.m_fermentationDuration = st.VanillaFerment * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.Beehive)
            {
                if (st.VanillaSec > 0f) ((Beehive)st.Target).m_secPerUnit = st.VanillaSec * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.SapCollector)
            {
                if (st.VanillaSec > 0f) ((SapCollector)st.Target).m_secPerUnit = st.VanillaSec * st.TimeScale;
            }
            else if (st.Def.Kind == DeviceKind.Cooking)
            {
                var c = (CookingStation)st.Target;
                if (c.m_conversion == null || st.VanillaCook == null) return;
                for (int i = 0; i < c.m_conversion.Count && i < st.VanillaCook.Length; i++)
                {
                    // Always computed from the vanilla copy, so the scale never stacks.
                    if (c.m_conversion[i] != null) c.m_conversion[i].m_cookTime = st.VanillaCook[i] * st.TimeScale;
                }
                // Vanilla reads cook time from these slot ZDOs, off the server.
                st.CookDirty = true;
            }
        }

        // Runs on the zone owner; clients do not sweep.
        internal static void SyncCookScale(CookingStation c)
        {
            DeviceState st = Get(c);
            if (st == null || !st.CookDirty) return;
            var nv = st.NView;
            // A non-owner returns with CookDirty still set, so the owner side retries on a later
            // call.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            if (zdo == null) return;
            float last = zdo.GetFloat(CookScaleKey, 1f);
            if (last <= 0f) last = 1f;
            if (!Mathf.Approximately(last, st.TimeScale))
            {
                RescaleSlots(c, st.TimeScale / last);
                zdo.Set(CookScaleKey, st.TimeScale);
            }
            // Cleared even when the scale did not change, so the slots are rescaled at most once
            // per ApplySpeed.
            st.CookDirty = false;
        }

        const string CookScaleKey = "Cynotix.UQ.cookscale";

        static void RescaleSlots(CookingStation c, float factor)
        {
            var slots = CookSlotsField != null ? CookSlotsField.GetValue(c) as Transform[] : null;
            if (slots == null || CookGetSlot == null || CookSetSlot == null) return;
            for (int i = 0; i < slots.Length; i++)
            {
                string name; float time; object status; bool cheated;
                ReadSlot(c, i, out name, out time, out status, out cheated);
                // Empty slots are not rewritten.
                if (name.Length == 0) continue;
                WriteSlot(c, i, name, time * factor, status, cheated);
            }
        }

        static float SpreadWindow()
        {
            // 0.05 s per device, within 2 to 30 s. For example, 100 devices give 5 s.
            return Mathf.Clamp(All.Count * 0.05f, MinDelay, 30f);
        }

        static void Schedule(DeviceState st, float delay)
        {
            st.Due = Time.time + delay;
            // HeapIndex < 0 means the device is not in the heap.
            if (st.HeapIndex < 0) Heap.Push(st);
            else Heap.Update(st);
        }

        static void SetWaiting(DeviceState st, bool waiting)
        {
            if (st.Waiting == waiting) return;
            st.Waiting = waiting;
            if (waiting) Waiting.Add(st);
            else Waiting.Remove(st);
        }

        // For events the devices observe directly, such as an item entering a pipe.
        internal static void WakeNow(DeviceState st)
        {
            if (st == null || !st.Def.Enabled.Value) return;
            st.RetryAt = 0f;
            SetWaiting(st, false);
            st.Urgent = true;
            st.Due = 0f;
            if (st.HeapIndex < 0) Heap.Push(st);
            else Heap.Update(st);
        }

        internal static void WakeSoon(DeviceState st)
        {
            // Runs within the next second, but never during a retry backoff and never later than
            // an existing Due.
            if (st == null || !st.Def.Enabled.Value || st.RetryAt > Time.time) return;
            float at = Time.time + UnityEngine.Random.value;
            if (st.HeapIndex >= 0 && st.Due <= at) return;
            Schedule(st, at - Time.time);
        }

        internal static void WakeIfLow(Component c)
        {
            var st = Get(c);
            if (st == null || !st.Def.Enabled.Value || st.NView == null || !st.NView.IsValid()) return;
            var zdo = st.NView.GetZDO();
            if (st.Def.Kind == DeviceKind.Ballista)
            {
                int req = st.Def.MaxAmmo != null ? st.Def.MaxAmmo.Value : 0;
                // Low means at most 10% of the configured maximum. For example, 5 of 50.
                if (req > 0 && ((Turret)c).GetAmmo() <= req * 0.1f) WakeSoon(st);
            }
            else if (st.Def.Kind == DeviceKind.Shield)
            {
                int req = st.Def.MaxFuel != null ? st.Def.MaxFuel.Value : 0;
                // The shield falls back to its vanilla maximum.
                if (req <= 0) req = st.VanillaMax;
                var sg = (ShieldGenerator)c;
                if (req > 0 && zdo.GetFloat(ZDOVars.s_fuel, sg.m_defaultFuel) <= req * 0.1f + 0.0001f) WakeSoon(st);
            }
        }

        // Top-level sweep, adjusted from real frame rate and lateness.
        internal static void Sweep()
        {
            float now = Time.time;
            float delta = Time.unscaledDeltaTime;
            _frameFast += (delta - _frameFast) * 0.1f;
            _frameSlow += (delta - _frameSlow) * 0.002f;
            if (now < _nextSweep) return;
            _nextSweep = now + _interval;
            // Pressure means frames over 50 ms, or over 22 ms and also 1.5 times the long-run
            // average.
            _pressure = _frameFast > 0.050f || (_frameFast > 0.022f && _frameFast > _frameSlow * 1.5f);

            // Client containers, read once to wake devices that are waiting.
            long start = Stopwatch.GetTimestamp();
            int handled = 0;
            // Transfers made during the sweep must not raise wake events of their own. The finally
            // block turns event tracking back on even if a device throws.
            ContainerEvents.Suppress = true;
            try
            {
                WakeNearChanges(now);
                // The budget is in stopwatch ticks. For example, 0.5 ms at a frequency of
                // 10,000,000 gives 5000 ticks.
                long ticksBudget = (long)(_budgetMs * 0.001 * Stopwatch.Frequency);
                while (Heap.Count > 0)
                {
                    var topst = Heap.Peek();
                    if (topst.Due > now) break;
                    // At least one device runs per sweep. Urgent devices ignore the budget.
                    if (handled > 0 && !topst.Urgent && Stopwatch.GetTimestamp() - start > ticksBudget) break;
                    Heap.Pop();
                    // A destroyed target has already been popped, so it leaves the heap and is
                    // never rescheduled.
                    if (topst.Target == null) continue;
                    RunOne(topst, now);
                    handled++;
                }
            }
            finally
            {
                ContainerEvents.Suppress = false;
            }

            // Lateness is how far past due the first waiting device is, and 0 when nothing is
            // overdue.
            _lateNow = Heap.Count > 0 && Heap.Peek().Due <= now ? (now - Heap.Peek().Due) : 0f;
            Adapt(_lateNow);
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            _sweeps++; _ticks += handled; _lastTicks = handled;
            _msLast = ms; _msTotal += ms; if (ms > _msMax) _msMax = ms; if (_lateNow > _lateMax) _lateMax = _lateNow;
        }

        /// <summary>
        /// Under pressure the budget shrinks ×0.6 (floor 0.25 ms) and the interval grows ×1.5 (cap
        /// 4 s). If work is more than 60 s late, the budget still stays at least the 0.5 ms base.
        /// When work is backing up, the budget grows ×1.3 + 0.05 (cap 2 ms) and the interval ×0.8
        /// (floor 1 s). Otherwise both move 10% toward the base each sweep.
        /// </summary>
        static void Adapt(float late)
        {
            if (_pressure)
            {
                // bad frames: do less, later
                _budgetMs = Mathf.Max(MinBudgetMs, _budgetMs * 0.6f);
                _interval = Mathf.Min(MaxInterval, _interval * 1.5f);
                if (late > MaxDelay * 0.1f) _budgetMs = Mathf.Max(_budgetMs, BaseBudgetMs);
            }
            else if (late > 3f)
            {
                // good frames, but work is backing up: more budget, shorter cycles
                _budgetMs = Mathf.Min(MaxBudgetMs, _budgetMs * 1.3f + 0.05f);
                _interval = Mathf.Max(MinInterval, _interval * 0.8f);
            }
            else
            {
                // drifting back to the comfortable base
                _budgetMs += (BaseBudgetMs - _budgetMs) * 0.1f;
                _interval += (BaseInterval - _interval) * 0.1f;
            }
        }

        /// <summary>
        /// The waiting count is published before events are checked. Matches are collected in
        /// Scratch first because SetWaiting removes from Waiting, which cannot change during the
        /// foreach. Events are cleared only after both systems have read them.
        /// </summary>
        static void WakeNearChanges(float now)
        {
            ContainerEvents.Waiting = Waiting.Count + AutomationSystem.CountWaiting(now);
            if (ContainerEvents.Count == 0) return;
            if (Waiting.Count > 0)
            {
                Scratch.Clear();
                foreach (var w in Waiting)
                {
                    if (w.Target != null && ContainerEvents.NearChange(w.Target.transform.position, w.Def.Range.Value)) Scratch.Add(w);
                }
                for (int i = 0; i < Scratch.Count; i++)
                {
                    var w = Scratch[i];
                    w.RetryAt = 0f;
                    SetWaiting(w, false);
                    // Small jitter so several devices do not all run in one frame.
                    Schedule(w, UnityEngine.Random.value * 1.5f);
                }
                Scratch.Clear();
            }
            AutomationSystem.WakeNearChanges(now);
            ContainerEvents.Clear();
        }

        /// <summary>
        /// Urgent is cleared before the tick, so a wake during the tick does not carry over.
        /// </summary>
        static void RunOne(DeviceState st, float now)
        {
            bool wasUrgent = st.Urgent;
            st.Urgent = false;
            try
            {
                if (!st.Def.Enabled.Value) return;
                if (st.Piece == null || !st.Piece.IsPlacedByPlayer())
                {
                    // Pieces not built by a player are checked again every 30 s without doing any
                    // work.
                    Schedule(st, 30f);
                    return;
                }
                var nv = st.NView;
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    // Ownership can move, so non-owners look again soon.
                    Schedule(st, 5f);
                    return;
                }
                var rules = Rules(st);
                if (rules.Off)
                {
                    PieceConfig.SetStatus(nv.GetZDO(), 0);
                    st.RetryAt = 0f;
                    SetWaiting(st, false);
                    Schedule(st, MaxDelay);
                    return;
                }
                ContainerRegistry.ClaimPending = false;
                float delay = Tick(st, now, rules);
                // The negated comparison also turns NaN into MinDelay. The result always lies
                // between 2 s and 600 s.
                delay = !(delay >= MinDelay) ? MinDelay : Mathf.Min(delay, MaxDelay);
                // Hives and trees refill slowly, so check in randomly to limit the herd.
                if (delay > 10f)
                {
                    // Jitter is up to 10% of the delay, at most 5 s. For example, 300 s becomes up
                    // to 305 s, and 20 s up to 22 s.
                    float jitter = UnityEngine.Random.value * Mathf.Min(5f, delay * 0.1f);
                    // Sap waits stay capped at the sap check interval, jitter included.
                    delay = st.Def.Kind == DeviceKind.SapCollector ? Mathf.Min(SapMaxCheckInterval, delay + jitter) : delay + jitter;
                }
                // A device with an active retry backoff goes into Waiting, where a nearby
                // container change can wake it early.
                SetWaiting(st, st.RetryAt > now);
                Schedule(st, delay);
            }
            catch (Exception ex)
            {
                // A throwing device is not dropped but tried again after 60 s.
                Schedule(st, Backoff);
                Plugin.Warn("Device automation error (" + st.Def.Id + "): " + ex.Message);
            }
            finally
            {
                // Buffer and Internal are only meaningful within one tick.
                Buffer.Clear();
                Internal = false;
                if (wasUrgent) st.Urgent = false;
            }
        }

        static void Containers(DeviceState st)
        {
            ContainerRegistry.Query(st.Target.transform.position, st.Def.Range.Value, true, 0L, Buffer);
        }

        // Returns when this device should next be looked at at the earliest.
        static float Tick(DeviceState st, float now, PieceSettings rules)
        {
            switch (st.Def.Kind)
            {
                case DeviceKind.Torch:
                case DeviceKind.Fire:
                    return TickFireplace(st, now);
                case DeviceKind.Cooking:
                    return TickCooking(st, now, rules);
                case DeviceKind.Fermenter:
                    return TickFermenter(st, now, rules);
                case DeviceKind.Beehive:
                    return TickCollector(st, now, ((Beehive)st.Target).m_honeyItem, ((Beehive)st.Target).m_secPerUnit, false, rules);
                case DeviceKind.SapCollector:
                    return TickCollector(st, now, ((SapCollector)st.Target).m_spawnItem, ((SapCollector)st.Target).m_secPerUnit, true, rules);
                case DeviceKind.Shield:
                    return TickShield(st, now, rules);
                case DeviceKind.Ballista:
                    return TickBallista(st, now, rules);
            }
            return MaxDelay;
        }

        // Container refills only when something it holds actually changes, so a dry
        // pipeline rescans itself at a fixed pace. The interval backs off while it stays dry.
        static float Retry(DeviceState st, float now)
        {
            float delay = ContainerRegistry.RetryDelay(Backoff);
            st.RetryAt = now + delay;
            return delay;
        }

        // Puts taken items back into nearby containers and drops what does not fit.
        static void ReturnOrDrop(DeviceState st, ItemDrop.ItemData template, int amount)
        {
            if (amount <= 0) return;
            int stored = ContainerTransfer.Store(Buffer, template, amount, false);
            int left = amount - stored;
            if (left > 0)
            {
                try
                {
                    // Leftovers drop in full stacks one unit above the device. For example, 120
                    // with a stack of 50 drops as 50, 50 and 20.
                    int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);
                    while (left > 0)
                    {
                        int drop = Mathf.Min(maxStack, left);
                        ItemDrop.DropItem(template, drop, st.Target.transform.position + Vector3.up, Quaternion.identity);
                        left -= drop;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Warn("Could not return items: " + ex.Message);
                }
            }
        }

        static ItemDrop ItemPrefab(string prefabName)
        {
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return p != null ? p.GetComponent<ItemDrop>() : null;
        }

        // Refills from nearby containers once the fuel drops to a tenth of the target.
        static float TickFireplace(DeviceState st, float now)
        {
            var f = (Fireplace)st.Target;
            int req = st.Def.MaxFuel.Value;
            if (req <= 0) req = st.VanillaMax;
            // With infinite fuel configured nothing needs refilling.
            if (st.Def.InfiniteFuel != null && st.Def.InfiniteFuel.Value) return MaxDelay;
            if (req <= 0 || f.m_infiniteFuel || !f.m_canRefill || st.FuelShared == null) return MaxDelay;
            var zdo = st.NView.GetZDO();
            // A fire switched off is not refilled.
            if (f.m_canTurnOff && zdo.GetInt(ZDOVars.s_state, 1) != 1) return MaxDelay;
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            float low = req * 0.1f;
            if (fuel <= low + 0.0001f)
            {
                if (now < st.RetryAt) return st.RetryAt - now;
                // Fills up to the smaller of request and capacity, in whole units. For example, 10
                // − 0.7 gives 9.
                int missing = Mathf.FloorToInt(Mathf.Min(req, f.m_maxFuel) - fuel);
                int taken = 0;
                if (missing > 0)
                {
                    Containers(st);
                    taken = ContainerTransfer.TakeByShared(Buffer, st.FuelShared, missing);
                }
                if (taken <= 0) return Retry(st, now);
                fuel = Mathf.Min(f.m_maxFuel, fuel + taken);
                f.SetFuel(fuel);
                st.RetryAt = 0f;
            }
            // Next look is when fuel burns down to the threshold. For example, (10 − 1) × 60 s per
            // unit = 540 s.
            if (!f.IsBurning() || f.m_secPerFuel <= 0f) return 300f;
            return (fuel - low) * f.m_secPerFuel;
        }

        static void AddPending(string product)
        {
            if (string.IsNullOrEmpty(product)) return;
            int v;
            Pending.TryGetValue(product, out v);
            Pending[product] = v + 1;
        }

        static float TickCooking(DeviceState st, float now, PieceSettings rules)
        {
            var c = (CookingStation)st.Target;
            var def = st.Def;
            var slots = CookSlotsField != null ? CookSlotsField.GetValue(c) as Transform[] : null;
            if (slots == null || CookGetSlot == null || CookSetSlot == null) return MaxDelay;
            Containers(st);
            float delay = 300f;
            bool emptySlot = false;
            int free = 0, cooking = 0;
            // Pending counts per output what is cooking or finished but not stored, for
            // PrepareLimits.
            Pending.Clear();
            for (int i = 0; i < slots.Length; i++)
            {
                string itemName; float time; object status; bool cheated;
                ReadSlot(c, i, out itemName, out time, out status, out cheated);
                int stv = StatusValue(status);
                if (itemName.Length == 0) free++;
                else if (stv >= SlotDone)
                {
                    if (def.StoreOutput != null && def.StoreOutput.Value)
                    {
                        var prefab = ItemPrefab(itemName);
                        if (prefab != null && CookStatusType != null)
                        {
                            // The slot is emptied before the item is stored. The finally block
                            // writes the old slot back whenever Store did not take exactly one
                            // item, including when Store throws.
                            WriteSlot(c, i, "", 0f, Enum.ToObject(CookStatusType, SlotCooking), false);
                            int put = 0;
                            try { put = ContainerTransfer.Store(Buffer, ContainerTransfer.Template(prefab, cheated), 1, true); }
                            finally { if (put != 1) WriteSlot(c, i, itemName, time, status, cheated); }
                            // A stored item frees the slot for feeding below. An item that could
                            // not be stored still counts toward its output limit.
                            if (put == 1) free++;
                            else { emptySlot = true; AddPending(itemName); }
                        }
                    }
                }
                else if (stv == SlotCooking)
                {
                    cooking++;
                    string prod;
                    if (st.OutputByInput.TryGetValue(itemName, out prod)) AddPending(prod);
                    float cookTime;
                    if (st.CookTime.TryGetValue(itemName, out cookTime))
                        delay = Mathf.Min(delay, Mathf.Max(0f, cookTime * st.TimeScale - time) + 0.5f);
                }
            }

            // Finished food waiting for a container is still on its way out.
            if (def.StoreOutput == null || !def.StoreOutput.Value)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    string itemName; float time; object status; bool cheated;
                    ReadSlot(c, i, out itemName, out time, out status, out cheated);
                    if (itemName.Length > 0 && StatusValue(status) >= SlotDone) AddPending(itemName);
                }
            }

            PrepareLimits(st, rules, Pending);
            var inputs = FilterInputs(st, rules);

            // Always feed slots that really are empty, and never steal the food back out from
            // under the game's own "add item" check.
            if (def.Fill != null && def.Fill.Value && free > 0 && CookAddItem != null && CookFreeSlot != null && now >= st.RetryAt && inputs.Count > 0)
            {
                int added = 0;
                // At most one item per free slot. GetFreeSlot tells which slot to read back,
                // because a slot that is still empty afterwards means the game did not take the
                // item.
                for (int i = 0; i < free; i++)
                {
                    int slot = (int)CookFreeSlot.Invoke(c, null);
                    if (slot < 0 || inputs.Count == 0) break;
                    string prefab; bool cheated;
                    if (ContainerTransfer.TakeAccepted(Buffer, inputs, null, 1, out prefab, out cheated) != 1) break;
                    Internal = true;
                    try { InvokeAdd(CookAddItem, CookAddParams, c, prefab, cheated); }
                    catch (Exception ex) { Plugin.Warn("Cooking station refused an item: " + ex.Message); }
                    finally { Internal = false; }
                    string checkName; float checkTime; object checkStatus; bool checkCheated;
                    ReadSlot(c, slot, out checkName, out checkTime, out checkStatus, out checkCheated);
                    if (checkName.Length == 0)
                    {
                        // The game refused without consuming: give the item back rather than
                        // repeatedly retrying the same failing prefab against every container.
                        var back = ItemPrefab(prefab);
                        if (back == null) break;
                        ReturnOrDrop(st, ContainerTransfer.Template(back, cheated), 1);
                        break;
                    }
                    added++; cooking++;
                    string prod;
                    if (st.OutputByInput.TryGetValue(prefab, out prod))
                    {
                        int left;
                        if (Remaining.TryGetValue(prod, out left))
                        {
                            // Each accepted input uses one unit of its output's limit. At zero the
                            // list is filtered again, so the same food is not added twice past the
                            // limit.
                            Remaining[prod] = left - 1;
                            if (left - 1 <= 0) inputs = FilterInputs(st, rules);
                        }
                    }
                    float cookTime;
                    // A new item needs its full scaled cook time plus half a second.
                    if (st.CookTime.TryGetValue(prefab, out cookTime)) delay = Mathf.Min(delay, cookTime * st.TimeScale + 0.5f);
                }
                // No slot could be filled, so back off until containers change.
                if (added == 0) delay = Mathf.Min(delay, Retry(st, now));
            }
            else if (def.Fill != null && def.Fill.Value && free > 0 && inputs.Count == 0 && rules.HasRules)
            {
                delay = Mathf.Min(delay, Retry(st, now));
            }

            PieceConfig.SetStatus(st.NView.GetZDO(), rules.Limits.Count > 0 ? LimitStatus(st, rules) : 0);
            if (rules.HasRules && cooking == 0 && inputs.Count == 0)
            {
                // Respecting your own limits is not a wait for fuel; no extra fuel needed.
            }
            else if (def.MaxFuel != null)
            {
                int req = def.MaxFuel.Value > 0 ? def.MaxFuel.Value : st.VanillaMax;
                if (req > 0 && st.FuelShared != null && c.m_secPerFuel > 0)
                {
                    var zdo = st.NView.GetZDO();
                    float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                    float low = req * 0.1f;
                    if (fuel <= low + 0.0001f)
                    {
                        int missing = Mathf.FloorToInt(Mathf.Min(req, c.m_maxFuel) - fuel);
                        int taken = missing > 0 ? ContainerTransfer.TakeByShared(Buffer, st.FuelShared, missing) : 0;
                        if (taken > 0) { fuel = Mathf.Min(c.m_maxFuel, fuel + taken); zdo.Set(ZDOVars.s_fuel, fuel); st.RetryAt = 0f; }
                        else delay = Mathf.Min(delay, Retry(st, now));
                    }
                    // Look again about when the fuel reaches the refill threshold.
                    delay = Mathf.Min(delay, Mathf.Max(2f, (fuel - low) * c.m_secPerFuel));
                }
            }

            // Finished food that found no room triggers a retry.
            if (emptySlot) delay = Mathf.Min(delay, Retry(st, now));
            return delay;
        }

        static float TickFermenter(DeviceState st, float now, PieceSettings rules)
        {
            var f = (Fermenter)st.Target;
            var def = st.Def;
            var zdo = st.NView.GetZDO();
            int hash = zdo.GetInt(ZDOVars.s_content, 0);

            if (hash == 0)
            {
                if (def.Fill == null || !def.Fill.Value || FermentAddItem == null) return MaxDelay;
                if (now < st.RetryAt) return st.RetryAt - now;
                Containers(st);
                PrepareLimits(st, rules, null);
                var inputs = FilterInputs(st, rules);
                // Record the limit decisions so a fully captive hopper is visible instead of merely idle.
                PieceConfig.SetStatus(zdo, rules.Limits.Count > 0 ? LimitStatus(st, rules) : 0);
                if (inputs.Count == 0) return Retry(st, now);
                string prefab; bool cheated;
                int took = ContainerTransfer.TakeAccepted(Buffer, inputs, null, 1, out prefab, out cheated);
                if (took != 1) return Retry(st, now);

                int newHash = prefab.GetStableHashCode();
                Internal = true;
                // The add RPC takes either the prefab name or its hash, depending on its declared
                // parameter type.
                object arg = FermentAddParams.Length > 1 && FermentAddParams[1].ParameterType == typeof(string) ? (object)prefab : newHash;
                try { InvokeAdd(FermentAddItem, FermentAddParams, f, arg, cheated); }
                catch (Exception ex) { Plugin.Warn("Fermenter refused an item: " + ex.Message); }
                finally { Internal = false; }

                // The content hash is compared in the ZDO; a mismatch means the item was not accepted.
                if (zdo.GetInt(ZDOVars.s_content, 0) != newHash)
                {
                    var refused = ItemPrefab(prefab);
                    if (refused != null) ReturnOrDrop(st, ContainerTransfer.Template(refused, cheated), 1);
                    return Retry(st, now);
                }
                // Looks again just after fermentation ends.
                return f.m_fermentationDuration + 1f;
            }

            double age = FermentTime != null ? Convert.ToDouble(FermentTime.Invoke(f, null)) : 0.0;
            if (age <= f.m_fermentationDuration)
            {
                return (float)(f.m_fermentationDuration - age) + 1f;
            }
            if (def.StoreOutput == null || !def.StoreOutput.Value) return MaxDelay;
            Fermenter.ItemConversion conv;
            if (!st.FermentByHash.TryGetValue(hash, out conv) || conv.m_to == null) return MaxDelay;
            Containers(st);
            // The cheated flag carries over to the stored items.
            bool cheatedFerment = zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false);
            int amount = Mathf.Max(1, conv.m_producedItems);
            // All produced items are stored or none. Only then is the fermenter cleared and
            // refilled 2 s later.
            if (ContainerTransfer.Store(Buffer, ContainerTransfer.Template(conv.m_to, cheatedFerment), amount, true) != amount) return Retry(st, now);
            zdo.Set(ZDOVars.s_content, 0, false);
            zdo.Set(ZDOVars.s_startTime, 0, false);
            zdo.Set(ZDOVars.s_cheatedQueued, false);
            return 2f;
        }

        static float SapNextCheck(DeviceState st, int currentLevel, float secPerUnit)
        {
            int max = Mathf.Max(1, st.VanillaMax);
            // For example, max 10 and level 4 give 5 units to go; at 30 s per unit that is 145 s,
            // capped to 60. Level 9 gives 1 unit, so 25 s.
            int missing = Mathf.Max(1, max - Mathf.Clamp(currentLevel, 0, max) - 1);
            if (float.IsNaN(secPerUnit) || float.IsInfinity(secPerUnit) || secPerUnit <= 0f) return MinDelay;
            return Mathf.Clamp(missing * secPerUnit - SapCheckSafetySeconds, MinDelay, SapMaxCheckInterval);
        }

        static float TickCollector(DeviceState st, float now, ItemDrop item, float secPerUnit, bool sap, PieceSettings rules)
        {
            float unitCheck = Mathf.Max(60f, secPerUnit);
            if (item == null) return MaxDelay;
            var zdo = st.NView.GetZDO();
            // Without StoreOutput, sap is only checked every 60 s.
            if (sap && (st.Def.StoreOutput == null || !st.Def.StoreOutput.Value)) return SapMaxCheckInterval;
            int level = zdo.GetInt(ZDOVars.s_level, 0);
            if (sap)
            {
                if (SapReadLevel == null)
                {
                    Plugin.Warn("Sap automation skipped: game GetLevel API not found; no items issued.");
                    return Retry(st, now);
                }
                try
                {
                    level = (int)SapReadLevel.Invoke(st.Target, null);
                    // Nothing is issued when the game's level and the ZDO disagree.
                    if (level != zdo.GetInt(ZDOVars.s_level, 0))
                    {
                        Plugin.Warn("Sap automation skipped: level backing field differs from ZDO (" + level + "/" + zdo.GetInt(ZDOVars.s_level, 0) + ").");
                        return Retry(st, now);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Warn("Sap level read failed: " + ex.Message);
                    return Retry(st, now);
                }
            }
            if (level <= 0) return sap ? SapNextCheck(st, level, secPerUnit) : unitCheck;
            // ScaleDrops mirrors the game's own conversion before any item is issued.
            int take = Game.instance != null ? Game.instance.ScaleDrops(item.m_itemData, level) : level;
            if (take <= 0) return sap ? SapNextCheck(st, level, secPerUnit) : unitCheck;
            Containers(st);
            int max = int.MaxValue;
            int lim = rules.Limit(item.gameObject.name);
            if (lim > 0)
            {
                max = lim - PieceConfig.Count(Buffer, item.m_itemData.m_shared.m_name);
                // Status 2 marks the limit as reached.
                PieceConfig.SetStatus(zdo, max <= 0 ? 2 : 0);
                if (max <= 0) return Retry(st, now);
            }
            else
            {
                PieceConfig.SetStatus(zdo, 0);
            }
            if (sap)
            {
                // Unscaled drops may be stored in part; scaled drops only all at once.
                var sapData = ContainerTransfer.Template(item, false);
                int oneUnitDrops = Mathf.Max(1, Game.instance != null ? Game.instance.ScaleDrops(item.m_itemData, 1) : 1);
                // When one unit gives one item and nothing is scaled, storage may be partial up to
                // the limit, and only what was stored is removed. For example, level 5 with room
                // for 2 leaves level 3. Otherwise it is all or nothing.
                int stored = oneUnitDrops == 1 && take == level
                    ? ContainerTransfer.Store(Buffer, sapData, Mathf.Min(level, max), false)
                    : ContainerTransfer.Store(Buffer, sapData, take, true);
                int consumed = oneUnitDrops == 1 && take == level
                    ? Mathf.Min(level, stored)
                    : (stored == take ? level : 0);
                if (consumed <= 0) return Retry(st, now);
                zdo.Set(ZDOVars.s_level, level - consumed, false);
                // Effects are refreshed everywhere so visuals match the lower level.
                st.NView.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
                // Space is back again, so the next unit may be issued on schedule.
                st.RetryAt = 0f;
                return SapNextCheck(st, level - consumed, secPerUnit);
            }
            else if (ContainerTransfer.Store(Buffer, ContainerTransfer.Template(item, false), take, true) != take)
            {
                return Retry(st, now);
            }
            zdo.Set(ZDOVars.s_level, 0, false);
            return unitCheck;
        }

        static float TickShield(DeviceState st, float now, PieceSettings rules)
        {
            var g = (ShieldGenerator)st.Target;
            int req = st.Def.MaxFuel.Value;
            if (req <= 0) req = st.VanillaMax;
            if (req <= 0 || st.InputByShared.Count == 0) return MaxDelay;
            var zdo = st.NView.GetZDO();
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, g.m_defaultFuel);
            float low = req * 0.1f;
            if (fuel > low + 0.0001f) return MaxDelay;
            if (now < st.RetryAt) return st.RetryAt - now;
            Containers(st);
            // Cleared so only accept rules apply, not output limits.
            Remaining.Clear();
            var inputs = FilterInputs(st, rules);
            int missing = Mathf.FloorToInt(Mathf.Min(req, g.m_maxFuel) - fuel);
            int taken = 0;
            // Takes across several fuel types until the gap is filled or nothing more comes.
            while (taken < missing)
            {
                string used; bool hot;
                int t = inputs.Count > 0 ? ContainerTransfer.TakeAccepted(Buffer, inputs, null, missing - taken, out used, out hot) : 0;
                if (t <= 0) break;
                taken += t;
            }
            if (taken <= 0) return Retry(st, now);
            zdo.Set(ZDOVars.s_fuel, Mathf.Min(g.m_maxFuel, fuel + taken));
            st.RetryAt = 0f;
            return MaxDelay;
        }

        static float TickBallista(DeviceState st, float now, PieceSettings rules)
        {
            var t = (Turret)st.Target;
            int req = st.Def.MaxAmmo.Value;
            if (req <= 0 || st.InputByShared.Count == 0) return MaxDelay;
            int ammo = t.GetAmmo();
            float low = req * 0.1f;
            if (ammo > low) return MaxDelay;
            if (now < st.RetryAt) return st.RetryAt - now;
            Containers(st);
            // When ammo is loaded, only the same type is taken, and the recorded type is what was
            // actually taken.
            string currentType = ammo > 0 ? t.GetAmmoType() : null;
            // For example, a request of 50 and a capacity of 40 with 3 loaded gives 37.
            int missing = Mathf.Min(req, t.m_maxAmmo) - ammo;
            if (missing <= 0) return MaxDelay;
            // Only a matching type is good once the turret already holds some, so the ammo
            // taken is recorded against what is really loaded.
            string loaded = null;
            bool hot = false;
            Remaining.Clear();
            var inputs = FilterInputs(st, rules);
            int taken = inputs.Count > 0 ? ContainerTransfer.TakeAccepted(Buffer, inputs, currentType, missing, out loaded, out hot) : 0;
            if (taken <= 0) return Retry(st, now);
            var zdo = st.NView.GetZDO();
            zdo.Set(ZDOVars.s_ammo, ammo + taken, false);
            zdo.Set(ZDOVars.s_ammoType, loaded);
            // Refreshes the bolt shown on the turret.
            if (TurretVisual != null) TurretVisual.Invoke(t, null);
            st.RetryAt = 0f;
            return MaxDelay;
        }

        internal static void GetState(out float budgetMs, out float interval, out bool pressure, out int queued)
        {
            budgetMs = _budgetMs;
            interval = _interval;
            pressure = _pressure;
            queued = Heap.Count;
        }

        internal static string Report()
        {
            var sb = new StringBuilder(256);
            int active = 0;
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i] != null && All[i].Def != null && All[i].Def.Enabled.Value) active++;
            }
            float now = Time.time;
            sb.Append("Devices: ").Append(All.Count).Append(" (automation on: ").Append(active).Append("), waiting for resources: ").Append(Waiting.Count)
                .Append(", stations: ").Append(AutomationSystem.Count).AppendLine();
            sb.Append("Queue: ").Append(Heap.Count).Append(" scheduled, next in ")
                .Append(Heap.Count > 0 ? Mathf.Max(0f, Heap.Peek().Due - now).ToString("0.0") : "-")
                .Append(" s").Append(_lateNow > 0f ? " (running late: " + _lateNow.ToString("0.0") + " s)" : "").AppendLine();
            sb.Append("Scheduler: budget ").Append(_budgetMs.ToString("0.00")).Append(" ms, cycle every ")
                .Append(_interval.ToString("0.0")).Append(" s, load pressure: ").Append(_pressure ? "yes" : "no").AppendLine();
            sb.Append("Cycles: ").Append(_sweeps).Append(", checks done: ").Append(_ticks).Append(", last ")
                .Append(_lastTicks).Append(" checks in ").Append(_msLast.ToString("0.000"))
                .Append(" ms").Append(", average ").Append(_sweeps > 0 ? (_msTotal / _sweeps).ToString("0.000") : "0")
                .Append(" ms, worst ").Append(_msMax.ToString("0.000"))
                .Append(" ms").Append(", worst lateness ").Append(_lateMax.ToString("0.0")).Append(" s").AppendLine();
            sb.Append("Frame time: ").Append((_frameFast * 1000f).ToString("0.0")).Append(" ms (typical ")
                .Append((_frameSlow * 1000f).ToString("0.0")).Append(" ms)");
            return sb.ToString();
        }
    }
}
