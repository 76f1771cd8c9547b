using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace UltimateQOL
{
    // A character save ends in Minimap.GetMapData, which serializes the
    // explored bitmaps on the main thread. This copies those bitmaps and the
    // pin list, runs GetMapData on a worker thread, then runs the real save
    // with the genuine result. Only autosaves and RPC-requested saves take
    // this path; every other save, and any state it cannot copy, is vanilla.
    internal static class SmoothProfile
    {
        /// <summary>
        /// Every handle must resolve or Wanted is false and saving stays vanilla; a failed lookup
        /// turns the feature off, never half on.
        /// </summary>
        private static readonly MethodInfo M_getMapData =
            GameAccess.FindMethod(typeof(Minimap), "GetMapData");
        private static readonly FieldInfo F_explored =
            AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly FieldInfo F_exploredOthers =
            AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        private static readonly FieldInfo F_pins =
            AccessTools.Field(typeof(Minimap), "m_pins");

        /// <summary>
        /// Set only for the span of Game.UpdateSaving, by the patch below.
        /// </summary>
        private static bool _autosave;
        /// <summary>
        /// True only while Tick re-runs SavePlayerProfile, so both prefixes let that call through
        /// and SaveMapData uses the worker's bytes.
        /// </summary>
        private static bool _replay;

        internal static bool InAutosave { set { _autosave = value; } }
        internal static bool Replaying { get { return _replay; } }

        private sealed class Job
        {
            internal Game Game;
            internal PlayerProfile Profile;
            internal bool SetLogout;
            internal bool FromRpc;
            internal byte[] Bytes;
            internal string Error;
            /// <summary>
            /// The worker writes Bytes or Error before this volatile write, and Tick reads Done
            /// first, so a true Done means the result is visible.
            /// </summary>
            internal volatile bool Done;
        }

        private static Job _job;
        private static byte[] _ready;

        internal static bool Wanted(bool isFromRpc)
        {
            return M_getMapData != null && F_explored != null &&
                F_exploredOthers != null && F_pins != null &&
                (_autosave || isFromRpc);
        }

        /// <summary>
        /// The worker still finishes, but its job is no longer _job, so Tick never saves it.
        /// </summary>
        internal static void Cancel()
        {
            // Dropping the job means a save that already ran is not followed by an older copy.
            _job = null;
            _ready = null;
        }

        // False means the caller must save now on the main thread (no usable
        // map, or the copy failed); both paths behave exactly as vanilla.
        internal static bool Start(Game game, bool setLogoutPoint, bool isFromRpc)
        {
            if (_job != null)
            {
                // A save is already running and covers this request.
                game.m_saveTimer = 0f;
                return true;
            }
            Minimap map = Minimap.instance;
            if (map == null) return false;
            Minimap copy;
            try { copy = Snapshot(map); }
            catch (Exception e)
            {
                Plugin.Warn("Character save: map copy failed (" + e.Message +
                    "); the game saves now.");
                return false;
            }
            // Take the timer now: if anything else saves while the worker runs,
            // nothing stacks up.
            game.m_saveTimer = 0f;
            Job job = new Job
            {
                Game = game, Profile = game.GetPlayerProfile(),
                SetLogout = setLogoutPoint, FromRpc = isFromRpc
            };
            _job = job;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try { job.Bytes = (byte[])M_getMapData.Invoke(copy, null); }
                catch (Exception e)
                { job.Error = e.InnerException != null ?
                    e.InnerException.Message : e.Message; }
                finally { job.Done = true; }
            });
            return true;
        }

        private static Minimap Snapshot(Minimap map)
        {
            // No constructor runs, so this object only carries fields for GetMapData to read.
            Minimap copy = (Minimap)System.Runtime.Serialization
                .FormatterServices.GetUninitializedObject(typeof(Minimap));
            // The finalizer is suppressed because the object was never constructed.
            GC.SuppressFinalize(copy);
            copy.m_textureSize = map.m_textureSize;
            BitArray explored = F_explored.GetValue(map) as BitArray;
            BitArray exploredOthers = F_exploredOthers.GetValue(map) as BitArray;
            IList live = F_pins.GetValue(map) as IList;
            if (explored == null || exploredOthers == null || live == null)
                throw new InvalidOperationException("map not ready");

            // Clones keep the worker off the live bitmaps.
            F_explored.SetValue(copy, explored.Clone());
            F_exploredOthers.SetValue(copy, exploredOthers.Clone());
            // A new list of the same type; the pin objects inside are shared, but later adds or
            // removals on the live list cannot reach the worker.
            IList snapshot = (IList)Activator.CreateInstance(F_pins.FieldType);
            for (int i = 0; i < live.Count; i++) snapshot.Add(live[i]);
            F_pins.SetValue(copy, snapshot);
            return copy;
        }

        internal static void Tick()
        {
            Job job = _job;
            if (job == null || !job.Done) return;
            // Cleared before the replayed save, so a job is saved at most once.
            _job = null;
            Game game = Game.instance;
            if (game == null || game != job.Game ||
                !ReferenceEquals(game.GetPlayerProfile(), job.Profile))
                return; // left the world while it ran; nothing to save
            if (job.Error != null)
                Plugin.Warn("Character save: map data on a worker thread failed (" +
                    job.Error + "); the game builds it now.");
            // With no bytes the SaveMapData prefix falls back to vanilla, which builds the data on
            // the main thread.
            _ready = job.Error == null ? job.Bytes : null;
            _replay = true;
            try { game.SavePlayerProfile(job.SetLogout, job.FromRpc); }
            catch (Exception e) { Plugin.Warn("Character save: " + e.Message); }
            finally { _replay = false; _ready = null; }
        }

        internal static byte[] TakeReady()
        {
            byte[] bytes = _ready;
            _ready = null;
            return bytes;
        }
    }

    [HarmonyPatch(typeof(Game), "UpdateSaving")]
    internal static class SmoothProfileAutosaveFlag
    {
        private static void Prefix() { SmoothProfile.InAutosave = true; }
        private static void Postfix() { SmoothProfile.InAutosave = false; }
        /// <summary>
        /// Clears the flag even when UpdateSaving throws, so a later manual save is not mistaken
        /// for an autosave; the exception is still rethrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            SmoothProfile.InAutosave = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    internal static class SmoothProfileSave
    {
        private static bool Prefix(Game __instance, bool setLogoutPoint, bool isFromRpc)
        {
            if (SmoothProfile.Replaying) return true;
            if (Cfg.SmoothSave == null || !Cfg.SmoothSave.Value || !SmoothProfile.Wanted(isFromRpc))
            {
                // This save runs vanilla and covers everything, so any pending job is discarded.
                SmoothProfile.Cancel();
                return true;
            }
            if (Minimap.instance == null || Player.m_localPlayer == null) return true;
            // True from Start means the worker or a running job owns this save, so the original is
            // skipped.
            return !SmoothProfile.Start(__instance, setLogoutPoint, isFromRpc);
        }
    }

    // Consuming the result here keeps a stale copy out of any later save.
    [HarmonyPatch(typeof(Minimap), "SaveMapData")]
    internal static class SmoothProfileMapData
    {
        private static bool Prefix()
        {
            if (!SmoothProfile.Replaying) return true;
            byte[] bytes = SmoothProfile.TakeReady();
            // Skipping the original is only right once the worker's bytes have been stored.
            if (bytes == null || Game.instance == null) return true;
            Game.instance.GetPlayerProfile().SetMapData(bytes);
            return false;
        }
    }
}
