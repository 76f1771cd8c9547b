using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Large bases: remembers answers that the scene and every wall ask for again and again.
    //
    //  - ZNetScene.CreateDestroyObjects is skipped while nothing it depends on changed:
    //    same reference zone, same simulation distances, no ZDO sector change, nothing left
    //    waiting from the last pass. A full pass still runs every FullEvery seconds.
    //  - HaveRoof / HaveAshRoof answers are kept per piece until they expire or a piece is
    //    placed or destroyed nearby.
    //  - UpdateSupport is skipped while the piece has not moved and no support around it
    //    changed, as tracked by per-cell change stamps.
    internal static class BigBase
    {
        internal static bool On => Cfg.BuildBigBase != null && Cfg.BuildBigBase.Value;

        /// <summary>
        /// Null when the field is missing or access fails. CanSkip then never skips and the full
        /// pass always runs.
        /// </summary>
        private static AccessTools.FieldRef<ZNetScene, T> Ref<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(ZNetScene), name) == null ? null
                    : AccessTools.FieldRefAccess<ZNetScene, T>(name);
            }
            catch { return null; }
        }

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            Ref<Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Waiting =
            Ref<List<ZDO>>("m_tempCurrentObjects2");
        // While the loading screen is up every pass runs in full. A missing method just
        // disables the skip.
        private static readonly Func<ZNetScene, bool> InLoading = MakeLoading();

        private static Func<ZNetScene, bool> MakeLoading()
        {
            try
            {
                System.Reflection.MethodInfo m = GameAccess.FindMethod(typeof(ZNetScene), "InLoadingScreen");
                return m == null ? null : AccessTools.MethodDelegate<Func<ZNetScene, bool>>(m);
            }
            catch { return null; }
        }

        // Bumped whenever ZDOMan adds, removes or destroys a ZDO in a sector; a change
        // forces the next full scene pass.
        internal static int Version;

        private struct Memo
        {
            internal float At;
            internal bool Roof;
        }
        private sealed class Held
        {
            internal Vector3 Pos;
            internal int Sum;
            internal float Until;
        }
        // Recently changed build areas.
        private struct Spot
        {
            internal Vector3 Pos;
            internal float At;
        }

        /// <summary>
        /// Keyed by Unity instance ID, which is why Forget must drop entries on destroy.
        /// </summary>
        private static readonly Dictionary<int, Memo> Roofs = new Dictionary<int, Memo>(1024);
        private static readonly Dictionary<int, Memo> AshRoofs = new Dictionary<int, Memo>(256);
        // Per-cell change counters; a support memo holds their sum around its piece.
        private static readonly Dictionary<long, int> Stamps = new Dictionary<long, int>(2048);
        // Support memo, keyed by WearNTear id. Holds position, stamp sum and expiry; all
        // three are checked on every call.
        private static readonly Dictionary<int, Held> Supports = new Dictionary<int, Held>(2048);

        // Marks every cell within r of p as changed, voiding the support memos there.
        internal static void Touch(Vector3 p, float r)
        {
            // 4-unit cells. p.x = 10, r = 4: x0 = floor(6/4) = 1, x1 = floor(14/4) = 3, so 3
            // columns.
            int x0 = Mathf.FloorToInt((p.x - r) / 4f), x1 = Mathf.FloorToInt((p.x + r) / 4f);
            int z0 = Mathf.FloorToInt((p.z - r) / 4f), z1 = Mathf.FloorToInt((p.z + r) / 4f);
            // Over 1024 cells, or over 100000 stamps, every support memo is dropped together with
            // the stamps. A memo whose old sum was 0 would otherwise still match the reset
            // counters.
            if ((x1 - x0 + 1) * (z1 - z0 + 1) > 1024 || Stamps.Count > 100000)
            { Supports.Clear(); Stamps.Clear(); return; }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = CellKey(x, z);
                    Stamps.TryGetValue(k, out int c);
                    // Counters only grow, so any bump in range changes the sum a memo compares
                    // against.
                    Stamps[k] = c + 1;
                }
        }

        private static readonly List<Spot> Spots = new List<Spot>(32);
        private static bool _valid, _pending;
        private static Vector2s _zone;
        private static int _near, _far, _verAtPass;
        private static bool _classic;
        private static float _fullAt;
        private const float FullEvery = 0.5f; // a full pass still runs at least this often
        private const float SpotRange = 16f; // x/z distance within which a change voids a roof memo
        /// <summary>
        /// A roof memo lives at most 45 + 31 = 76 s, so pruned spots can no longer void one.
        /// </summary>
        private const float SpotKeep = 2 * 60f; // longer than any roof memo lives
        private const float CellSize = 4f;
        private const float Reach = 4f;

        // --- objects skipped ----------------------------------------------------

        internal static void Invalidate() => _valid = false;

        // True when vanilla's pass would change nothing.
        internal static bool CanSkip(ZNetScene scene)
        {
            ZNet net = ZNet.instance;
            if (net == null || Instances == null || Waiting == null || InLoading == null) return false;
            // Invalidated so the first pass after loading runs in full.
            if (InLoading.Invoke(scene)) { _valid = false; return false; }
            Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            float now = Time.unscaledTime;

            // Uses unscaled time, so time scale never stretches the gap. With _fullAt = 10.0, a
            // pass at 10.4 is skipped and one at 10.5 runs in full.
            if (_valid && !_pending && Version == _verAtPass && now - _fullAt < FullEvery
                && zone.x == _zone.x && zone.y == _zone.y
                && sim.NearSimulationDistance == _near && sim.FarSimulationDistance == _far
                && sim.IsClassic == _classic)
                return true;

            // Full body: record this pass as the answer everything else compares against
            _zone = zone; _near = sim.NearSimulationDistance; _far = sim.FarSimulationDistance;
            // Recorded only on a full pass. Skipped passes never move the baseline.
            _classic = sim.IsClassic; _verAtPass = Version; _fullAt = now; _valid = true;
            return false;
        }

        internal static int InstanceCount(ZNetScene scene)
        {
            Dictionary<ZDO, ZNetView> i = Instances != null ? Instances.Invoke(scene) : null;
            return i == null ? 0 : i.Count;
        }

        // A pass that created or destroyed instances, or left objects waiting, keeps the
        // next one from being skipped.
        internal static void AfterPass(ZNetScene scene, int countBefore)
        {
            List<ZDO> pending = Waiting.Invoke(scene);
            // Measured after vanilla ran. Any change, or anything still waiting, makes the next
            // pass full.
            _pending = InstanceCount(scene) != countBefore || (pending != null && pending.Count > 0);
        }

        // A roof memo expires on its own, with a small per-id jitter so a big structure
        // never recomputes in phase.
        private static float Life(int id) => 45f + (id & 31);

        // True when a memo answers for this wall. `roof` is then the verdict.
        internal static bool TryRoof(WearNTear w, bool ash, out bool roof)
        {
            roof = false;
            int id = w.GetInstanceID();
            if (!(ash ? AshRoofs : Roofs).TryGetValue(id, out Memo m)) return false;
            float now = Time.time;
            // A memo stamped later than now counts as stale. A change at or after the memo's time
            // within 16 units voids it.
            if (now - m.At > Life(id) || now < m.At || ChangedNear(w.transform.position, m.At))
                return false;
            roof = m.Roof;
            return true;
        }

        internal static void StoreRoof(WearNTear w, bool ash, bool roof)
        {
            (ash ? AshRoofs : Roofs)[w.GetInstanceID()] = new Memo { At = Time.time, Roof = roof };
        }

        // A destroyed piece must never be answered from its own old entry - InstanceIDs
        // are routinely reused.
        internal static void Forget(WearNTear w)
        {
            int id = w.GetInstanceID();
            Roofs.Remove(id);
            AshRoofs.Remove(id);
        }

        // A piece was placed or removed at pos.
        internal static void Changed(Vector3 pos)
        {
            float now = Time.time;
            for (int i = Spots.Count - 1; i >= 0; i--)
                if (now - Spots[i].At > SpotKeep || now < Spots[i].At) Spots.RemoveAt(i);
            // At most 64 spots. Spots are appended in time order, so index 0 is the oldest.
            if (Spots.Count >= 64) Spots.RemoveAt(0);
            Spots.Add(new Spot { Pos = pos, At = now });
        }

        private static bool ChangedNear(Vector3 p, float since)
        {
            for (int i = 0; i < Spots.Count; i++)
            {
                Spot s = Spots[i];
                // A square in x and z; height is ignored.
                if (s.At >= since && Mathf.Abs(s.Pos.x - p.x) < SpotRange && Mathf.Abs(s.Pos.z - p.z) < SpotRange)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// x in the high 32 bits, z in the low 32. The uint cast keeps a negative z from
        /// sign-extending over x: (0, -1) is 0x00000000FFFFFFFF, not -1.
        /// </summary>
        private static long CellKey(int x, int z) => ((long)x << 32) | (uint)z;

        private static int SumAround(Vector3 p)
        {
            // (p.x ± 4) / 4 differ by exactly 2, so this always sums a 3 × 3 block of cells.
            int x0 = Mathf.FloorToInt((p.x - Reach) / CellSize), x1 = Mathf.FloorToInt((p.x + Reach) / CellSize);
            int z0 = Mathf.FloorToInt((p.z - Reach) / CellSize), z1 = Mathf.FloorToInt((p.z + Reach) / CellSize);
            int sum = 0;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (Stamps.TryGetValue(CellKey(x, z), out int c)) sum += c;
            return sum;
        }

        // True when the last computed support still holds: not expired, not moved,
        // nothing changed around it.
        internal static bool KeepSupport(WearNTear w)
        {
            if (!Supports.TryGetValue(w.GetInstanceID(), out Held h)) return false;
            if (Time.time >= h.Until) return false;
            Vector3 pos = w.transform.position;
            // Moved more than 0.01 units, squared as 0.0001.
            if ((pos - h.Pos).sqrMagnitude > 0.0001f) return false;
            return SumAround(pos) == h.Sum;
        }

        // Support was just computed. A changed value voids the memos of its neighbours.
        internal static void Calculated(WearNTear w, float before, float after)
        {
            Vector3 pos = w.transform.position;
            // Touched before its own sum is taken. Its own memo records the bumped sum and stays
            // valid, while neighbours' memos now mismatch.
            if (Mathf.Abs(after - before) > 0.01f) Touch(pos, Reach);
            int id = w.GetInstanceID();
            if (!Supports.TryGetValue(id, out Held h))
            {
                h = new Held();
                Supports[id] = h;
            }
            h.Pos = pos;
            h.Sum = SumAround(pos);
            // Expiry between 8 and about 11.94 s. Id 100 gives 100 & 63 = 36, so 8 + 36/16 = 10.25
            // s.
            h.Until = Time.time + 8f + (id & 63) / 16f;
        }

        internal static void ForgetSupport(WearNTear w)
        {
            // Neighbours are touched only when this piece had a memo.
            if (Supports.Remove(w.GetInstanceID())) Touch(w.transform.position, Reach);
        }

        internal static void Clear()
        {
            Supports.Clear();
            Stamps.Clear();
            Roofs.Clear();
            AshRoofs.Clear();
            Spots.Clear();
            _valid = false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    internal static class BigBaseScenePatch
    {
        private static bool Prefix(ZNetScene __instance, out int __state)
        {
            // -1 means no pass was measured, and the Postfix does nothing.
            __state = -1;
            if (!BigBase.On)
            {
                // Invalidated while off, so turning it on starts with a full pass.
                BigBase.Invalidate();
                return true;
            }
            try
            {
                if (BigBase.CanSkip(__instance)) return false;
                __state = BigBase.InstanceCount(__instance);
            }
            catch { BigBase.Invalidate(); }
            return true;
        }

        private static void Postfix(ZNetScene __instance, int __state)
        {
            if (__state < 0) return;
            try { BigBase.AfterPass(__instance, __state); }
            catch { BigBase.Invalidate(); }
        }
    }

    [HarmonyPatch]
    internal static class BigBaseZdoPatch
    {
        /// <summary>
        /// Names not found on ZDOMan are skipped rather than failing the whole patch.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names =
            {
                "AddToSector", "InitialAddToSector", "RemoveFromSector", "ZDOSectorInvalidated",
                "DestroyZDO", "HandleDestroyedZDO", "ResetSectorArray"
            };
            List<System.Reflection.MethodBase> found = new List<System.Reflection.MethodBase>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    System.Reflection.MethodInfo m = AccessTools.Method(typeof(ZDOMan), names[i]);
                    if (m != null) found.Add(m);
                }
                catch { }
            }
            return found;
        }

        /// <summary>
        /// Bumped on every call to any target. Only compared for equality, so wrap-around does no
        /// harm.
        /// </summary>
        private static void Postfix() => BigBase.Version++;
    }

    [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
    internal static class BigBaseRoofPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, GameObject> RoofObj = MakeRef("m_roof");

        internal static AccessTools.FieldRef<WearNTear, GameObject> MakeRef(string name)
        {
            try
            {
                return AccessTools.Field(typeof(WearNTear), name) == null ? null
                    : AccessTools.FieldRefAccess<WearNTear, GameObject>(name);
            }
            catch { return null; }
        }

        /// <summary>
        /// __state is true only when the game computes the answer and the Postfix should store it.
        /// </summary>
        private static bool Prefix(WearNTear __instance, ref bool __result, out bool __state)
        {
            __state = false;
            if (!BigBase.On || RoofObj == null) return true;
            try
            {
                // When m_roof holds an object, the memo is bypassed and nothing is stored.
                if (RoofObj.Invoke(__instance) != null) return true;
                if (BigBase.TryRoof(__instance, false, out bool roof))
                {
                    __result = roof;
                    return false;
                }
                __state = true;
            }
            catch { }
            return true;
        }

        private static void Postfix(WearNTear __instance, bool __result, bool __state)
        {
            if (!__state) return;
            try { BigBase.StoreRoof(__instance, false, __result); } catch { }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "HaveAshRoof")]
    internal static class BigBaseAshRoofPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, GameObject> RoofObj = BigBaseRoofPatch.MakeRef("m_ashroof");

        private static bool Prefix(WearNTear __instance, ref bool __result, out bool __state)
        {
            __state = false;
            if (!BigBase.On || RoofObj == null) return true;
            try
            {
                if (RoofObj.Invoke(__instance) != null) return true;
                if (BigBase.TryRoof(__instance, true, out bool roof))
                {
                    __result = roof;
                    return false;
                }
                __state = true;
            }
            catch { }
            return true;
        }

        private static void Postfix(WearNTear __instance, bool __result, bool __state)
        {
            if (!__state) return;
            try { BigBase.StoreRoof(__instance, true, __result); } catch { }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    internal static class BigBaseForgetPatch
    {
        /// <summary>
        /// Runs even when the feature is off, so no entry outlives its piece.
        /// </summary>
        private static void Postfix(WearNTear __instance)
        {
            try
            {
                BigBase.Forget(__instance);
                BigBase.ForgetSupport(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Piece), "OnPlaced")]
    internal static class BigBasePlacedPatch
    {
        private static void Postfix(Piece __instance)
        {
            if (!BigBase.On || __instance == null) return;
            try { BigBase.Changed(__instance.transform.position); } catch { }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    internal static class BigBaseRemovedPatch
    {
        /// <summary>
        /// A prefix, so the position is read before the game handles the destroy.
        /// </summary>
        private static void Prefix(ZDO zdo)
        {
            if (!BigBase.On || zdo == null) return;
            try { BigBase.Changed(zdo.GetPosition()); } catch { }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class BigBaseSupportPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, float> Support = Make<float>("m_support");
        private static readonly AccessTools.FieldRef<WearNTear, bool> ClearAsked = Make<bool>("m_clearCachedSupport");

        private static AccessTools.FieldRef<WearNTear, T> Make<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(WearNTear), name) == null ? null
                    : AccessTools.FieldRefAccess<WearNTear, T>(name);
            }
            catch { return null; }
        }

        /// <summary>
        /// NaN means nothing to record in the Postfix.
        /// </summary>
        private static bool Prefix(WearNTear __instance, out float __state)
        {
            __state = float.NaN;
            if (!BigBase.On || Support == null || __instance == null) return true;
            try
            {
                // When m_clearCachedSupport is set, support is always recomputed.
                bool clearAsked = ClearAsked != null && ClearAsked.Invoke(__instance);
                if (!clearAsked && BigBase.KeepSupport(__instance)) return false;
                // The value before the update, compared in the Postfix to decide whether
                // neighbours are touched.
                __state = Support.Invoke(__instance);
            }
            catch { __state = float.NaN; }
            return true;
        }

        private static void Postfix(WearNTear __instance, float __state)
        {
            if (float.IsNaN(__state) || Support == null) return;
            try { BigBase.Calculated(__instance, __state, Support.Invoke(__instance)); } catch { }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Start")]
    internal static class BigBaseSupportNewPatch
    {
        private static void Postfix(WearNTear __instance)
        {
            if (!BigBase.On || __instance == null) return;
            // A new piece bumps the cells within 4 units, so support memos near it are recomputed.
            try { BigBase.Touch(__instance.transform.position, 4f); } catch { }
        }
    }
}
