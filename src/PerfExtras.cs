/*
 * Runs performance tweaks that are active only while PerfSystem.Active is true. Tick re-reads the
 * settings once a second into static fields, runs a one-time audio voice setup at the main menu,
 * pauses distant looping sounds and resumes them later, and triggers a cleanup after a set sailing
 * distance. The Harmony patches at the end read those fields to skip inventory grid rebuilds that
 * change nothing, to spread static physics checks apart, and to skip owner syncs of floating
 * objects that barely moved. InventoryVersion, bumped on every Inventory.Changed, links the
 * inventory patches together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace UltimateQOL
{
    // The remaining performance tweaks: VoyageClean, FarSounds, LightInv,
    // StaticPhysics, FloatSync, and the audio voice count.
    internal static class PerfExtras
    {
        /// <summary>
        /// Settings snapshots read by the patches; all of them read as off or zero while PerfSystem
        /// is inactive.
        /// </summary>
        internal static bool VoyageOn;
        internal static bool FarOn;
        internal static bool LightInvOn;
        internal static float StaticSeconds;
        internal static float FloatStep2;
        private static float _next;

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 1f;
            bool active = PerfSystem.Active;
            VoyageOn = active && Cfg.PfVoyageClean != null && Cfg.PfVoyageClean.Value;
            bool far = active && Cfg.PfFarSounds != null && Cfg.PfFarSounds.Value;
            LightInvOn = active && Cfg.PfLightInv != null && Cfg.PfLightInv.Value;
            StaticSeconds = active && Cfg.PfStaticCheck != null ? Cfg.PfStaticCheck.Value : 0;
            float f = active && Cfg.PfFloatStep != null ? Cfg.PfFloatStep.Value / 100f : 0f;
            // The setting is read in hundredths and squared so it can be compared with squared
            // distances: 25 gives 0.25 units and a stored 0.0625.
            FloatStep2 = f * f;
            try { Voices(active); } catch { }
            // FarSounds also runs on the first tick after the feature turns off, while FarOn is
            // still true, so every sound it paused gets resumed.
            try { if (far || FarOn) FarSounds(far, now); } catch { }
            FarOn = far;
            // Turning the feature off discards the distance already counted.
            try { if (VoyageOn) Voyage(); else _sailed = 0f; } catch { }
        }

        /// <summary>
        /// Distance counted since the last cleanup, plus the position from the previous one-second
        /// sample.
        /// </summary>
        private static float _sailed;
        private static Vector3 _lastPos;
        private static bool _havePos;

        // While the player is on a ship, count the distance sailed and run a
        // cleanup each time the configured number of kilometres is reached.
        private static void Voyage()
        {
            Player p = Player.m_localPlayer;
            Ship ship = p != null ? Ship.GetLocalShip() : null;
            // Leaving the ship forgets the last position, so the distance to where the player
            // boards again is not counted.
            if (ship == null) { _havePos = false; return; }
            Vector3 at = p.transform.position;
            if (_havePos)
            {
                // Only horizontal movement counts. Samples are one second apart, so any step of
                // 200 units or more is ignored, but it still becomes the new reference position.
                float dx = at.x - _lastPos.x, dz = at.z - _lastPos.z;
                float step = Mathf.Sqrt(dx * dx + dz * dz);
                if (step < 200f) _sailed += step;   // a large jump is not sailing
            }
            _lastPos = at; _havePos = true;
            // The kilometre setting is clamped to 1–20, with 3 when it is missing: 3 gives 3000
            // units before a cleanup runs.
            float span = (Cfg.PfVoyageKm != null
                ? Mathf.Clamp(Cfg.PfVoyageKm.Value, 1, 20) : 3) * 1000f;
            if (_sailed < span) return;
            _sailed = 0f;
            LoadingCleanup.Clean("long voyage");
        }

        // Applied once, at the main menu, before any world is loaded.
        private static bool _voicesDone;
        /// <summary>
        /// Can act only once per session. If a player or ZNetScene already exists when it first
        /// runs, it gives up for good. Otherwise it waits until the main menu instance exists.
        /// </summary>
        private static void Voices(bool active)
        {
            if (_voicesDone) return;
            if (Player.m_localPlayer != null || ZNetScene.instance != null) { _voicesDone = true; return; }
            if (FejdStartup.instance == null) return;
            _voicesDone = true;
            int want = active && Cfg.PfVoices != null ? Cfg.PfVoices.Value : 0;
            // Any requested count below 32, including the 0 used when inactive, leaves the audio
            // configuration unchanged.
            if (want < 32) return;
            // AudioConfiguration is a struct: read it, set the two fields, push it
            // back.
            Type t = Type.GetType("UnityEngine.AudioSettings, UnityEngine.AudioModule");
            MethodInfo get = t != null ? t.GetMethod("GetConfiguration", BindingFlags.Public | BindingFlags.Static) : null;
            object conf = get != null ? get.Invoke(null, null) : null;
            if (conf == null) return;
            FieldInfo real = conf.GetType().GetField("numRealVoices");
            FieldInfo vir = conf.GetType().GetField("numVirtualVoices");
            // Nothing is pushed when the real voice count already equals the requested one.
            if (real == null || (int)real.GetValue(conf) == want) return;
            real.SetValue(conf, want);
            // The virtual voice count is raised to at least the real count and is never lowered.
            if (vir != null && (int)vir.GetValue(conf) < want) vir.SetValue(conf, want);
            // SetValue changed the boxed copy held in conf, so that same box is handed to
            // AudioSettings.Reset to apply the new configuration.
            MethodInfo set = t.GetMethod("Reset", BindingFlags.Public | BindingFlags.Static, null, new[] { conf.GetType() }, null);
            if (set != null) set.Invoke(null, new[] { conf });
            Plugin.Log("Sound voices set to " + want + ".");
        }

        // --- Far sounds --------------------------------------------------------

        private static readonly FieldInfo SourceF = AccessTools.Field(typeof(ZSFX), "m_audioSource");
        /// <summary>
        /// Sounds this code paused; only these are ever resumed by it.
        /// </summary>
        private static readonly HashSet<ZSFX> Paused = new HashSet<ZSFX>();
        /// <summary>
        /// Scratch list. Entries are collected during the loop over Paused and removed afterwards,
        /// because a HashSet cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZSFX> Back = new List<ZSFX>(16);
        private static float _farNext;
        // The audio module is not referenced, so AudioSource members are
        // resolved reflectively once.
        private static PropertyInfo _maxDist, _playing;
        private static MethodInfo _pause, _unpause;

        /// <summary>
        /// Members are looked up on the first source's runtime type, and the cached results are
        /// reused for every later source.
        /// </summary>
        private static bool Resolve(object src)
        {
            if (_pause != null) return true;
            Type ST = src.GetType();
            _maxDist = ST.GetProperty("maxDistance");
            _playing = ST.GetProperty("isPlaying");
            _pause = ST.GetMethod("Pause", Type.EmptyTypes);
            _unpause = ST.GetMethod("UnPause", Type.EmptyTypes);
            return _maxDist != null && _playing != null && _pause != null && _unpause != null;
        }

        private static void FarSounds(bool on, float now)
        {
            // Runs every 2 seconds while on. When off, the timer is ignored so all paused sounds
            // are resumed on that call.
            if (on && now < _farNext) return;
            _farNext = now + 2f;
            Camera cam = Utils.GetMainCamera();
            Back.Clear();
            // Resumes and forgets every paused sound whose source is gone, or that is near again,
            // or all of them when the feature is off or there is no camera. Null entries are only
            // forgotten.
            foreach (ZSFX z in Paused)
            {
                if (z == null) { Back.Add(z); continue; }
                object src = SourceF != null ? SourceF.GetValue(z) : null;
                if (src == null || !on || cam == null || Near(z, src, cam.transform.position))
                {
                    if (src != null && _unpause != null) _unpause.Invoke(src, null);
                    Back.Add(z);
                }
            }
            for (int i = 0; i < Back.Count; i++) Paused.Remove(Back[i]);
            Back.Clear();
            if (!on || cam == null || SourceF == null) return;
            List<IMonoUpdater> all = ZSFX.Instances;
            if (all == null) return;
            Vector3 at = cam.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                ZSFX z = all[i] as ZSFX;
                // Pauses only looping sounds that are playing now, not already paused, and outside
                // the Near range.
                if (z == null || Paused.Contains(z) || !z.IsLooping()) continue;
                object src = SourceF.GetValue(z);
                if (src == null || !Resolve(src) || !(bool)_playing.GetValue(src, null)) continue;
                if (Near(z, src, at)) continue;
                _pause.Invoke(src, null);
                Paused.Add(z);
            }
        }

        /// <summary>
        /// The range is four times the source's maxDistance, at least 30: maxDistance 20 gives 80,
        /// maxDistance 5 gives 30, and 50 is used when the property is missing, giving 200.
        /// </summary>
        private static bool Near(ZSFX z, object src, Vector3 at)
        {
            float dist = _maxDist != null ? (float)_maxDist.GetValue(src, null) : 50f;
            float far = Mathf.Max(30f, dist * 4f);
            return (z.transform.position - at).sqrMagnitude < far * far;
        }

        // --- Inventory --------------------------------------------------------

        // Skip a grid rebuild when nothing changed within a quarter second.
        private sealed class GridState
        {
            /// <summary>
            /// What the grid showed at its last rebuild: the inventory, the dragged item, the
            /// InventoryVersion seen, and the unscaled time of the rebuild.
            /// </summary>
            internal Inventory Inv;
            internal ItemDrop.ItemData Drag;
            internal int Version;
            internal float At;
        }

        private static readonly FieldRef<InventoryGrid, Inventory> GridInv =
            GameFixes.Ref<InventoryGrid, Inventory>("m_inventory");
        /// <summary>
        /// Keyed by the grid's instance ID; once more than 32 grids are recorded, the whole table
        /// is cleared and their states start over.
        /// </summary>
        private static readonly Dictionary<int, GridState> Grids = new Dictionary<int, GridState>();
        /// <summary>
        /// Incremented by PerfInventoryChangedPatch on every Inventory.Changed call, so any
        /// inventory change forces the next rebuild.
        /// </summary>
        internal static int InventoryVersion;

        // Per grid, so one grid updating does not force another to rebuild.
        internal static bool GridDue(InventoryGrid grid, ItemDrop.ItemData drag)
        {
            // Without the field accessor every rebuild goes ahead.
            if (GridInv == null) return true;
            Inventory inv = GridInv(grid);
            int id = grid.GetInstanceID();
            GridState st;
            if (!Grids.TryGetValue(id, out st))
            {
                if (Grids.Count > 32) Grids.Clear(); // transient inventories, bounded
                st = new GridState();
                Grids[id] = st;
            }
            float now = Time.unscaledTime;
            // A rebuild is skipped only when all four values match and less than 0.25 s has
            // passed. A grid that keeps matching is still rebuilt once every quarter second, and
            // that rebuild restarts the window.
            if (ReferenceEquals(st.Inv, inv) && ReferenceEquals(st.Drag, drag)
                && st.Version == InventoryVersion && now - st.At < 0.25f)
                return false;
            st.Inv = inv; st.Drag = drag; st.Version = InventoryVersion; st.At = now;
            return true;
        }

        // Cached per instance: whether the object has a Floating component.
        private static readonly Dictionary<int, bool> FloatKnown = new Dictionary<int, bool>();
        /// <summary>
        /// Cached by instance ID; the cache is cleared completely once it holds more than 8192
        /// entries.
        /// </summary>
        internal static bool IsFloating(ZSyncTransform z)
        {
            int id = z.GetInstanceID();
            bool f;
            if (FloatKnown.TryGetValue(id, out f)) return f;
            if (FloatKnown.Count > 8192) FloatKnown.Clear(); // transient drops, bounded
            f = z.GetComponent<Floating>() != null;
            FloatKnown[id] = f;
            return f;
        }
    }

    [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
    internal static class PerfStaticPatch
    {
        /// <summary>
        /// The same m_updateTime accessor pattern as the plant patch, applied here to
        /// StaticPhysics.
        /// </summary>
        private static readonly FieldRef<StaticPhysics, float> Due =
            GameFixes.Ref<StaticPhysics, float>("m_updateTime");
        private static readonly FieldRef<StaticPhysics, bool> Falling =
            GameFixes.Ref<StaticPhysics, bool>("m_falling");

        // Spreads the support checks out to the configured interval.
        private static void Postfix(StaticPhysics __instance, float __0)
        {
            float step = PerfExtras.StaticSeconds;
            // A step of zero or less, which is always the case while PerfSystem is inactive,
            // leaves the original schedule unchanged.
            if (step <= 0f || Due == null || Falling == null) return;
            // Falling objects keep the original schedule.
            if (Falling(__instance)) return;
            ref float due = ref Due(__instance);
            if (__0 < due) return;
            // Runs only when the passed time has reached the due time. The jitter places the next
            // check between 85% and 115% of the step: a step of 10 gives 8.5–11.5 s later.
            due = __0 + step * UnityEngine.Random.Range(0.85f, 1.15f);
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
    internal static class PerfFloatSyncPatch
    {
        private static readonly FieldRef<ZSyncTransform, ZNetView> View =
            GameFixes.Ref<ZSyncTransform, ZNetView>("m_nview");
        private static readonly FieldRef<ZSyncTransform, bool> WasOwner =
            GameFixes.Ref<ZSyncTransform, bool>("m_wasOwner");
        private static readonly FieldRef<ZSyncTransform, Vector3> Sent =
            GameFixes.Ref<ZSyncTransform, Vector3>("m_positionCached");

        // Skips the owner's sync of a floating object that has moved less than the
        // configured step and turned no more than 6 degrees.
        private static bool Prefix(ZSyncTransform __instance)
        {
            // Returning true runs the original OwnerSync, and returning false skips it. Any
            // missing accessor, non-floating object, or object not owned on both this frame and
            // the last leaves the sync in place.
            float step2 = PerfExtras.FloatStep2;
            if (step2 <= 0f || View == null || WasOwner == null || Sent == null) return true;
            if (!PerfExtras.IsFloating(__instance)) return true;
            ZNetView nview = View(__instance);
            ZDO z = nview != null ? nview.GetZDO() : null;
            if (z == null || !z.IsOwner() || !WasOwner(__instance)) return true;
            Transform tr = __instance.transform;
            // Compares against m_positionCached. With a step of 0.25, a move of 0.3 units syncs
            // and a move of 0.2 is skipped.
            if ((tr.position - Sent(__instance)).sqrMagnitude >= step2) return true;
            if (Quaternion.Angle(tr.rotation, z.GetRotation()) > 6f) return true;
            // Both the position and the rotation are within their limits, so this sync is skipped.
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class PerfInventoryGridPatch
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData __1)
        {
            if (!PerfExtras.LightInvOn) return true;
            // With a gamepad active the grid always rebuilds; a failed gamepad check is ignored
            // and the throttle applies.
            try { if (ZInput.IsGamepadActive()) return true; } catch { }
            return PerfExtras.GridDue(__instance, __1);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class PerfInventoryChangedPatch
    {
        /// <summary>
        /// Any change to any inventory invalidates the cached state of every grid.
        /// </summary>
        private static void Postfix() { PerfExtras.InventoryVersion++; }
    }
}
