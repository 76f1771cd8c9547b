using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// The world save, made to not stutter.
//
// The game takes its save copy of every object in one go, on the main thread. Here the
// chunks to save are selected once, and their objects are then copied a few milliseconds
// per frame. When the game's own save step runs, every chunk that has not changed since
// (same objects, same revisions, same prefab and position) is handed the copy already
// taken; the others are copied right then. The files themselves are written by the game.

/// <summary>The world save, in parts — see the comment above.</summary>
internal static class SmoothSave
{
    /// <summary>
    /// The phases run Idle, then Waiting for the previous save to end, then Copying, and then back
    /// to Idle through Forget or Abort.
    /// </summary>
    private enum Phase { Idle, Waiting, Copying }

    // Everything about the game that is not public. Read once, at start.
    private static readonly FieldInfo F_saveData = AccessTools.Field(typeof(ZDOMan), "m_saveData");
    private static readonly FieldInfo F_dirty = AccessTools.Field(typeof(ZDOMan), "m_dirtyChunks");
    private static readonly FieldInfo F_dirtyPortal = AccessTools.Field(typeof(ZDOMan), "m_dirtyPortalObjects");
    private static readonly FieldInfo F_state = AccessTools.Field(typeof(ZDOMan), "m_currentSaveState");
    private static readonly FieldInfo F_endSave = AccessTools.Field(typeof(ZDOMan), "m_endSave");
    private static readonly MethodInfo M_beginSave = GameAccess.FindMethod(typeof(ZDOMan), "BeginSave");
    private static readonly MethodInfo M_selectChunks = GameAccess.FindMethod(typeof(ZDOMan), "GetSaveClonePerChunk");
    private static readonly FieldInfo F_saveThread = AccessTools.Field(typeof(ZNet), "m_saveThread");
    private static readonly MethodInfo M_saveWorld =
        AccessTools.Method(typeof(ZNet), "SaveWorld", new[] { typeof(bool) });
    private static readonly FieldInfo F_chunkPortal = AccessTools.Field(typeof(ZoneSystem), "ChunkPortal");
    private static readonly MethodInfo M_regenConnections =
        GameAccess.FindMethod(typeof(ZDOExtraData), "RegenerateConnectionHashData");
    private static readonly FieldInfo F_connections = AccessTools.Field(typeof(ZDOExtraData), "s_connectionsHashData");
    private static readonly FieldInfo F_saveConnections = AccessTools.Field(typeof(ZDOExtraData), "s_saveConnections");

    private static MethodInfo _cloneConnections;
    private static FieldInfo _sdObjects;
    private static PropertyInfo _item1;
    private static PropertyInfo _item2;
    private static Type _tupleType;
    private static MethodInfo _unionWith;
    private static MethodInfo _clear;

    /// <summary>False when the game's save could not be taken apart this way — then the
    /// game's own save is left entirely alone.</summary>
    internal static bool Available;
    /// <summary>Clone calls swapped for CloneOrRef by the transpiler.</summary>
    internal static int SwappedClones;

    /// <summary>
    /// The feature is on only when the setting is on, the game's save could be taken apart, and the
    /// transpiler replaced at least one clone call.
    /// </summary>
    internal static bool Enabled => Cfg.SmoothSave != null && Cfg.SmoothSave.Value && Available && SwappedClones > 0;

    /// <summary>A game version that saves per chunk with its own save mapping.</summary>
    private static bool NewSaveModel() =>
        AccessTools.Field(typeof(ZDOMan), "m_chunkSaveMapping") != null ||
        GameAccess.FindMethod(typeof(ZDOMan), "UpdateSaveState") != null;

    internal static void Initialize()
    {
        try
        {
            // If the game has a per-chunk save mapping or UpdateSaveState, the feature is switched
            // off before anything else is looked up.
            if (NewSaveModel())
            {
                // The engine's save works differently there. The game's own save is left alone.
                Available = false;
                Plugin.Log("Smooth world save: this game version saves the world a new way; " +
                           "the game's own save is used.");
                return;
            }

            Available = F_saveData != null && F_dirty != null && F_dirtyPortal != null && F_state != null
                       && F_endSave != null && M_beginSave != null && M_selectChunks != null
                       && F_saveThread != null && M_saveWorld != null
                       && F_chunkPortal != null && M_regenConnections != null && F_connections != null
                       && F_saveConnections != null && Extra.Ready;
            if (!Available)
            {
                return;
            }

            // ZDOHelper.Clone(ZDOConnections), for the connection table of the chunk copy.
            // Looked up by shape, not by name — see GameAccess.
            var helper = AccessTools.TypeByName("ZDOHelper");
            if (helper != null)
            {
                foreach (var m in helper.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var p = m.GetParameters();
                    // Only a public static, non-generic Clone that takes the connection table type
                    // is accepted. If several match, the last one found is used.
                    if (m.Name == "Clone" && !m.IsGenericMethodDefinition && p.Length == 1
                        && p[0].ParameterType == F_connections.FieldType)
                    {
                        _cloneConnections = m;
                    }
                }
            }

            _sdObjects = AccessTools.Field(F_saveData.FieldType, "m_objectsByChunk");
            var ret = M_selectChunks.ReturnType;
            // The element type of the generic list the selection returns is the chunk tuple type,
            // which holds the key in Item1 and the objects in Item2.
            _tupleType = ret.IsGenericType ? ret.GetGenericArguments()[0] : null;
            if (_tupleType != null)
            {
                _item1 = _tupleType.GetProperty("Item1");
                _item2 = _tupleType.GetProperty("Item2");
            }

            // Each element of the dirty array is one set, which is why UnionWith and Clear are
            // looked up on the element type.
            var dirtyElem = F_dirty.FieldType.GetElementType();
            if (dirtyElem != null)
            {
                _unionWith = dirtyElem.GetMethod("UnionWith");
                _clear = dirtyElem.GetMethod("Clear");
            }

            Available = _cloneConnections != null && _sdObjects != null && _item1 != null
                       && _item2 != null && _unionWith != null && _clear != null;
            if (!Available)
            {
                Plugin.Warn("Smooth save unavailable: this game version saves differently (vanilla save is used).");
            }
        }
        catch (Exception e)
        {
            Available = false;
            Plugin.Warn("Smooth save unavailable: " + e.Message);
        }
    }

    /// <summary>Swapped in for ZDO.Clone while the game is selecting the chunks to save —
    /// see SmoothSaveSelectPatch. While the selection is only used to find the objects,
    /// the live ZDO is handed on uncopied; otherwise it is a real clone.
    ///
    /// Never store a result of this method in a field, a list or any static state: it may
    /// be the live object, whose values keep changing.</summary>
    internal static ZDO CloneOrRef(ZDO zdo) => _refsMode ? zdo : zdo.Clone();

    /// <summary>While true, CloneOrRef hands back the live ZDO itself.</summary>
    private static bool _refsMode;

    // ------- during a save -------

    /// <summary>True while a save is being put together.</summary>
    internal static bool Busy => _phase != Phase.Idle;

    /// <summary>True while the game's own save call goes through unchanged.</summary>
    internal static bool Final => _final;

    private static Phase _phase = Phase.Idle;
    private static ZNet _net;
    private static ZDOMan _man;
    /// <summary>BeginSave has been called for this save — so there is something to put right
    /// if the save is stopped before it can be finished.</summary>
    private static bool _begun;
    /// <summary>This is the game asking for its own save — set only around my call of
    /// SaveWorld(false) and read by the prefix, so it goes through, unchanged.</summary>
    private static bool _final;
    private static float _since;
    private static int _frames;

    /// <summary>Chunks of objects put on one side for this save, and how far I have got with
    /// each.</summary>
    private static readonly List<Work> Queue = new();
    private static readonly Dictionary<object, Work> ByKey = new();
    private static int _cursor;

    /// <summary>The chunk with the portal objects is set aside — it is not in the queue.</summary>
    private static object _portalKey;

    /// <summary>Asked for, on the main thread.</summary>
    internal static void Request(ZNet net)
    {
        // Only one save is built at a time, and a request made meanwhile is ignored.
        if (_phase != Phase.Idle)
        {
            return;                       // one at a time
        }
        _net = net;
        _man = ZDOMan.instance;
        _phase = Phase.Waiting;
        _since = Time.realtimeSinceStartup;
        _frames = 0;
    }

    internal static void Tick()
    {
        if (_phase == Phase.Idle)
        {
            return;
        }
        // The world can be gone or replaced: then this save is dropped.
        if (ZNet.instance == null || ZNet.instance != _net || ZDOMan.instance != _man || _man == null)
        {
            Forget();
            return;
        }
        try
        {
            if (_phase == Phase.Waiting)
            {
                var thread = F_saveThread.GetValue(_net) as Thread;
                // A non-null end-save value or a non-zero save state means the game's previous
                // save is still in progress.
                var held = (bool?)F_endSave.GetValue(_man) != null || Convert.ToInt32(F_state.GetValue(_man)) != 0;
                if ((thread != null && thread.IsAlive) || held)
                {
                    // The wait for the previous save lasts at most 120 seconds.
                    if (Time.realtimeSinceStartup - _since > 120f)
                    {
                        // Only Forget is needed here, because BeginSave has not run in the Waiting
                        // phase and there is no dirty state to put back. The game's save then runs
                        // directly instead of this one.
                        Forget();
                        RunVanilla();
                    }
                    return;
                }
                Begin();
                _phase = Phase.Copying;
            }
            else
            {
                _frames++;
                if (Copy(AutoBudget()))
                {
                    Finish();
                }
            }
        }
        catch (Exception e)
        {
            // Give the game its own save instead.
            Plugin.Warn("Smooth save failed, using the game's save: " + e.Message);
            // Abort goes first so that the dirty state is back and Busy is false. The PrepareSave
            // reached from RunVanilla then takes the game's own path.
            Abort();
            RunVanilla();
        }
    }

    /// <summary>How many milliseconds I give to the copying each frame: less when a frame
    /// has come out late, more once the save has been going for a long while, so it still
    /// gets there.</summary>
    private static int AutoBudget()
    {
        // A dedicated server gets more than a player's machine.
        float budget = (_net != null && _net.IsDedicated()) ? 8f : 3f;

        // A frame longer than 50 ms halves this frame's budget.
        if (Time.unscaledDeltaTime > 0.05f)         // that frame already came late
        {
            budget *= 0.5f;
        }
        if (_frames > 300)
        {
            // After 300 frames the budget grows linearly and is capped at three times the base.
            // For example, at frame 600 the factor is 1 + 300/300 = 2, so a player's 3 ms becomes
            // 6 ms. From frame 900 on, a dedicated server gets 8 × 3 = 24 ms.
            budget *= Mathf.Min(3f, 1f + (_frames - 300) / 300f);
        }
        // The budget is at least 1 ms, and Copy clones one object before it first checks the
        // clock, so every copy step makes progress.
        return Mathf.Clamp(Mathf.RoundToInt(budget), 1, 24);
    }

    private static void Begin()
    {
        Queue.Clear();
        ByKey.Clear();
        _cursor = 0;
        _portalKey = F_chunkPortal.GetValue(null);

        // The chunks to save, as the game's own selection picks them.
        var selected = SelectChunks();
        // The game is told a save has begun.
        M_beginSave.Invoke(_man, null);
        // This is set only after BeginSave has returned. If BeginSave throws, Abort therefore
        // leaves the dirty sets alone.
        _begun = true;
        foreach (var t in selected)
        {
            var key = _item1.GetValue(t, null);
            // The portal chunk is never queued, so BuildFinal always copies it afresh.
            if (Equals(key, _portalKey))
            {
                continue;                  // set apart, saved on its own
            }
            var refs = _item2.GetValue(t, null) as List<ZDO>;
            if (refs == null)
            {
                continue;
            }
            var work = new Work
            {
                Key = key, Refs = refs, Clones = new List<ZDO>(refs.Count), Data = new Extra.Bag()
            };
            Queue.Add(work);
            ByKey[key] = work;
        }
    }

    /// <summary>Runs the game's own chunk selection with CloneOrRef handing back the live
    /// objects, on a fresh save data object; the game's one is put back the moment the
    /// select is done.</summary>
    private static IList SelectChunks()
    {
        var old = F_saveData.GetValue(_man);
        // The selection runs on a throwaway save data instance. The finally block puts the game's
        // own instance back, even if the selection throws.
        F_saveData.SetValue(_man, Activator.CreateInstance(F_saveData.FieldType));
        // In this mode Refs holds the live objects, not copies. They serve only to find what to
        // clone, and Copy takes the real clones later.
        _refsMode = true;
        try
        {
            return (IList)M_selectChunks.Invoke(_man, null);
        }
        finally
        {
            _refsMode = false;
            F_saveData.SetValue(_man, old);
        }
    }

    /// <summary>One step: copies the objects of the queued chunks, with their extra tables,
    /// until the budget is used up. Returns true when every chunk is done.</summary>
    private static bool Copy(int budgetMs)
    {
        var start = Stopwatch.GetTimestamp();
        // This is the budget converted to Stopwatch ticks. For example, with a frequency of
        // 10,000,000 ticks per second, 3 ms is 30,000 ticks.
        var limit = budgetMs * Stopwatch.Frequency / 1000L;

        // The table references are fetched on every step, because they can be replaced between
        // frames.
        Extra.Fetch();                     // the live tables, once a turn

        while (_cursor < Queue.Count)
        {
            var w = Queue[_cursor];
            while (w.Next < w.Refs.Count)
            {
                var z = w.Refs[w.Next++];
                if (z != null)
                {
                    var copy = z.Clone();
                    w.Clones.Add(copy);
                    // The extra tables are captured at the same moment as the clone, so the object
                    // and its tables match.
                    Extra.Capture(copy.m_uid, w.Data);
                }
                // The clock is read only once every 64 objects, because reading it per object
                // would cost about as much as a small clone. A step can therefore run past its
                // budget by up to 63 clones. Next has already been advanced, so the next frame
                // picks up at the following object.
                if ((w.Next & 63) == 0 && Stopwatch.GetTimestamp() - start >= limit)
                {
                    return false;
                }
            }
            w.Done = true;
            _cursor++;
            if (Stopwatch.GetTimestamp() - start >= limit)
            {
                // Once the budget is used up after a chunk is finished, the step ends. It reports
                // done only if that was the last chunk.
                return _cursor >= Queue.Count;
            }
        }
        return true;
    }

    /// <summary>Hands over to the game's own ZNet.SaveWorld, which runs its PrepareSave
    /// (see SmoothSavePreparePatch) and writes the files.</summary>
    private static void Finish()
    {
        _final = true;
        try
        {
            M_saveWorld.Invoke(_net, new object[] { false });
        }
        catch (Exception e)
        {
            Plugin.Warn("Smooth save: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
        }
        finally
        {
            _final = false;
            Forget();
        }
    }

    private static void RunVanilla()
    {
        var net = ZNet.instance;
        if (net == null || M_saveWorld == null)
        {
            return;
        }
        // Final lets this call through SmoothSaveWorldPatch. Busy is false at this point, so
        // SmoothSavePreparePatch leaves the game's PrepareSave unchanged.
        _final = true;
        try
        {
            M_saveWorld.Invoke(net, new object[] { false });
        }
        catch (Exception e)
        {
            Plugin.Warn("World save: " + e.Message);
        }
        finally
        {
            _final = false;
        }
    }

    private static void Forget()
    {
        _phase = Phase.Idle;
        _begun = false;
        Queue.Clear();
        ByKey.Clear();
        _cursor = 0;
        _net = null;
        _man = null;
    }

    /// <summary>Stops a save that will not be completed this way. Once BeginSave has run,
    /// the dirty chunks it set aside are put back and the save state is reset, so that
    /// later saves are not held back.</summary>
    internal static void Abort()
    {
        try
        {
            if (_begun && _man != null && ZDOMan.instance == _man)
            {
                RestoreDirtyState(_man);
            }
        }
        catch (Exception e)
        {
            Plugin.Warn("Smooth save cancel: " + e.Message);
        }
        Forget();
    }

    private static void RestoreDirtyState(ZDOMan man)
    {
        var dirty = (Array)F_dirty.GetValue(man);
        // Element 0 of the dirty array is the set of marked chunks, and element 1 is the set
        // BeginSave took to work on. Putting the second back into the first means no marked chunk
        // is lost.
        var markers = dirty.GetValue(0);
        var work = dirty.GetValue(1);
        _unionWith.Invoke(markers, new[] { work });
        _clear.Invoke(work, null);
        var near = (bool[])F_dirtyPortal.GetValue(man);
        // The flags are changed only when both portal flags are present.
        if (near != null && near.Length > 1)
        {
            // The second portal flag is folded back into the first in the same way.
            near[0] |= near[1];
            near[1] = false;
        }
        SetState(man, 0);
        F_saveData.SetValue(man, null);
    }

    private static void SetState(ZDOMan man, int value) =>
        F_state.SetValue(man, Enum.ToObject(F_state.FieldType, value));

    /// <summary>Builds the save data in place of the game's PrepareSave. The game's own
    /// selection is run again; every chunk that did not change since my copy was taken
    /// gets that copy, the rest are copied now. Then the extra tables and the connection
    /// table are set up and BeginSave is called, as the game would.</summary>
    internal static void BuildFinal(ZDOMan man)
    {
        var sw = Stopwatch.StartNew();

        // Chunks changed since BeginSave: their copies cannot be reused.
        var dirty = (Array)F_dirty.GetValue(man);
        var markers = dirty.GetValue(0);
        var work = dirty.GetValue(1);
        var arrived = new HashSet<object>();
        foreach (var k in (IEnumerable)work)
        {
            arrived.Add(k);
        }
        // Here the work set is only merged into the markers and is not cleared. The portal flag at
        // index 1 is also kept.
        _unionWith.Invoke(markers, new[] { work });
        var near = (bool[])F_dirtyPortal.GetValue(man);
        if (near != null && near.Length > 1)
        {
            near[0] |= near[1];
        }
        // The save state is reset before the selection runs, and BeginSave sets it again at the
        // end, in the order the game uses.
        SetState(man, 0);
        var save = Activator.CreateInstance(F_saveData.FieldType);
        F_saveData.SetValue(man, save);

        // The selection is taken by the game's own code, with the live objects.
        _refsMode = true;
        IList selected;
        try
        {
            selected = (IList)M_selectChunks.Invoke(man, null);
        }
        finally
        {
            _refsMode = false;
        }

        // The table references are fetched again because BeginSave may have replaced them since
        // the last copy step.
        Extra.Fetch();                     // again: BeginSave may have replaced them
        // The new list has the same type as the selection result, so it fits the game's save data
        // field.
        var saveList = (IList)Activator.CreateInstance(selected.GetType());
        var groups = new List<Extra.Bag>(selected.Count);
        int reused = 0, copied = 0, count = 0;
        foreach (var t in selected)
        {
            var key = _item1.GetValue(t, null);
            var refs = _item2.GetValue(t, null) as List<ZDO> ?? new List<ZDO>();
            List<ZDO> clones;
            Extra.Bag bag;
            // A chunk's earlier copy is reused only if all of these hold: it is not the portal
            // chunk (which is never queued), it was not marked dirty since BeginSave, it was
            // queued and fully copied, and SameObjects agrees. Any other chunk is copied on this
            // frame.
            if (!Equals(key, _portalKey) && !arrived.Contains(key) && ByKey.TryGetValue(key, out var w)
                && w.Done && SameObjects(w, refs))
            {
                clones = w.Clones;
                bag = w.Data;
                reused++;
            }
            else
            {
                clones = new List<ZDO>(refs.Count);
                bag = new Extra.Bag();
                foreach (var z in refs)
                {
                    if (z != null)
                    {
                        var c = z.Clone();
                        clones.Add(c);
                        Extra.Capture(c.m_uid, bag);
                    }
                }
                copied++;
            }
            count += clones.Count;
            saveList.Add(Activator.CreateInstance(_tupleType, new object[] { key, clones }));
            groups.Add(bag);
        }
        _sdObjects.SetValue(save, saveList);
        // Bags are merged in chunk order, so the last entry wins when an id appears in more than
        // one chunk.
        Extra.Install(groups);

        // The copy of the connection table ZDOMan.PrepareSave would take next.
        M_regenConnections.Invoke(null, null);
        // The connection table is regenerated first, and then its current contents are cloned.
        F_saveConnections.SetValue(null, _cloneConnections.Invoke(null, new[] { F_connections.GetValue(null) }));

        // BeginSave is called last, once the save data, extra tables and connections are all in
        // place.
        M_beginSave.Invoke(man, null);
        Plugin.Log("Smooth save: " + selected.Count + " chunks, " + count + " objects, copied over " + _frames
                   + " frames; last frame " + sw.ElapsedMilliseconds + " ms (" + reused + " reused, "
                   + copied + " copied now).");
    }

    /// <summary>Are the copies taken over these frames of the same objects, unchanged, as
    /// the selection just made?</summary>
    private static bool SameObjects(Work w, List<ZDO> live)
    {
        var refs = w.Refs;
        var clones = w.Clones;
        // Copy skips null entries, so a chunk whose references held a null has fewer clones than
        // references. The count check then fails, and that chunk is copied again.
        if (refs == null || clones == null || live == null || refs.Count != live.Count
            || clones.Count != live.Count)
        {
            return false;
        }
        for (int i = 0; i < refs.Count; i++)
        {
            var z = live[i];
            // Objects are compared by reference and by position in the list. The same objects in a
            // different order are not reused.
            if (z == null || !ReferenceEquals(refs[i], z))
            {
                return false;
            }
            var v = clones[i];
            // A copy counts as unchanged only if its id, data revision, prefab and position all
            // still match the live object. A change that leaves all four the same is not detected
            // here.
            if (v.m_uid != z.m_uid || v.DataRevision != z.DataRevision
                || v.GetPrefab() != z.GetPrefab() || v.GetPosition() != z.GetPosition())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>One chunk of the save and how far its copy has got.</summary>
    private sealed class Work
    {
        internal object Key;
        internal List<ZDO> Refs;
        internal int Next;
        internal List<ZDO> Clones;
        internal Extra.Bag Data;
        internal bool Done;
    }

    /// <summary>The extra data tables of ZDOExtraData (floats, vectors, and the rest),
    /// copied per object and put together as the save tables.</summary>
    internal static class Extra
    {
        private static readonly FieldInfo LF = AccessTools.Field(typeof(ZDOExtraData), "s_floats");
        private static readonly FieldInfo LV = AccessTools.Field(typeof(ZDOExtraData), "s_vec3");
        private static readonly FieldInfo LQ = AccessTools.Field(typeof(ZDOExtraData), "s_quats");
        private static readonly FieldInfo LI = AccessTools.Field(typeof(ZDOExtraData), "s_ints");
        private static readonly FieldInfo LL = AccessTools.Field(typeof(ZDOExtraData), "s_longs");
        private static readonly FieldInfo LS = AccessTools.Field(typeof(ZDOExtraData), "s_strings");
        private static readonly FieldInfo LB = AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays");
        private static readonly FieldInfo SF = AccessTools.Field(typeof(ZDOExtraData), "s_saveFloats");
        private static readonly FieldInfo SV = AccessTools.Field(typeof(ZDOExtraData), "s_saveVec3s");
        private static readonly FieldInfo SQ = AccessTools.Field(typeof(ZDOExtraData), "s_saveQuats");
        private static readonly FieldInfo SI = AccessTools.Field(typeof(ZDOExtraData), "s_saveInts");
        private static readonly FieldInfo SL = AccessTools.Field(typeof(ZDOExtraData), "s_saveLongs");
        private static readonly FieldInfo SS = AccessTools.Field(typeof(ZDOExtraData), "s_saveStrings");
        private static readonly FieldInfo SB = AccessTools.Field(typeof(ZDOExtraData), "s_saveByteArrays");

        private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> _f;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> _v;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> _q;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> _i;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> _l;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> _s;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> _b;

        internal static bool Ready =>
            LF != null && LV != null && LQ != null && LI != null && LL != null && LS != null && LB != null
            && SF != null && SV != null && SQ != null && SI != null && SL != null && SS != null && SB != null
            && LF.FieldType == typeof(Dictionary<ZDOID, BinarySearchDictionary<int, float>>)
            && LB.FieldType == typeof(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>);

        /// <summary>Reads the live tables.</summary>
        internal static void Fetch()
        {
            _f = (Dictionary<ZDOID, BinarySearchDictionary<int, float>>)LF.GetValue(null);
            _v = (Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>)LV.GetValue(null);
            _q = (Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>)LQ.GetValue(null);
            _i = (Dictionary<ZDOID, BinarySearchDictionary<int, int>>)LI.GetValue(null);
            _l = (Dictionary<ZDOID, BinarySearchDictionary<int, long>>)LL.GetValue(null);
            _s = (Dictionary<ZDOID, BinarySearchDictionary<int, string>>)LS.GetValue(null);
            _b = (Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>)LB.GetValue(null);
        }

        /// <summary>Copies one object's entries of every table into the bag.</summary>
        internal static void Capture(ZDOID id, Bag bag)
        {
            Take(_f, id, bag.F);
            Take(_v, id, bag.V);
            Take(_q, id, bag.Q);
            Take(_i, id, bag.I);
            Take(_l, id, bag.L);
            Take(_s, id, bag.S);
            Take(_b, id, bag.B);
        }

        private static void Take<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> live, ZDOID id,
            List<KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>> into)
        {
            if (live != null && live.TryGetValue(id, out var values) && values != null)
            {
                // The value table is cloned so that later changes to the live object do not reach
                // the save.
                into.Add(new KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>(
                    id, (BinarySearchDictionary<int, T>)values.Clone()));
            }
        }

        /// <summary>Sets the save tables from the bags of all saved chunks.</summary>
        internal static void Install(List<Bag> bags)
        {
            SF.SetValue(null, Merge(bags, b => b.F));
            SV.SetValue(null, Merge(bags, b => b.V));
            SQ.SetValue(null, Merge(bags, b => b.Q));
            SI.SetValue(null, Merge(bags, b => b.I));
            SL.SetValue(null, Merge(bags, b => b.L));
            SS.SetValue(null, Merge(bags, b => b.S));
            SB.SetValue(null, Merge(bags, b => b.B));
        }

        private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Merge<T>(List<Bag> bags,
            Func<Bag, List<KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>>> pick)
        {
            int total = 0;
            for (int i = 0; i < bags.Count; i++)
            {
                total += pick(bags[i]).Count;
            }
            // The capacity is the sum over all bags, so the dictionary does not have to grow while
            // merging.
            var merged = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(total);
            for (int i = 0; i < bags.Count; i++)
            {
                var entries = pick(bags[i]);
                for (int j = 0; j < entries.Count; j++)
                {
                    // If an id is duplicated, the later entry overwrites the earlier one and the
                    // dictionary does not throw.
                    merged[entries[j].Key] = entries[j].Value;
                }
            }
            return merged;
        }

        /// <summary>The copied table entries of one chunk.</summary>
        internal sealed class Bag
        {
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, float>>> F = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Vector3>>> V = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Quaternion>>> Q = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, int>>> I = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, long>>> L = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, string>>> S = new();
            internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>>> B = new();
        }
    }
}

/// <summary>
/// Switches ZDO.Clone inside the game's save selection for SmoothSave.CloneOrRef.
/// </summary>
[HarmonyPatch]
internal static class SmoothSaveSelectPatch
{
    /// <summary>GetSaveClonePerChunk (the selection), and AddObjectsPerChunk as well.</summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var a = GameAccess.FindMethod(typeof(ZDOMan), "GetSaveClonePerChunk");
        var b = GameAccess.FindMethod(typeof(ZDOMan), "AddObjectsPerChunk");
        if (a != null)
        {
            yield return a;
        }
        if (b != null)
        {
            yield return b;
        }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var clone = GameAccess.FindMethod(typeof(ZDO), "Clone");
        var ours = AccessTools.Method(typeof(SmoothSave), nameof(SmoothSave.CloneOrRef));
        foreach (var ins in instructions)
        {
            // Both call and callvirt to ZDO.Clone are matched. CloneOrRef is static and takes the
            // instance as its argument, so the call opcode is used.
            if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                && ins.operand is MethodInfo mi && mi == clone)
            {
                ins.opcode = OpCodes.Call;
                ins.operand = ours;
                // The count covers both target methods. If it stays at 0, Enabled is false and the
                // game's save is used unchanged.
                SmoothSave.SwappedClones++;
            }
            yield return ins;
        }
    }
}

/// <summary>
/// Catches the game's background world save and starts the save in parts instead. A
/// synchronous save, and any save while the feature is off, goes through unchanged.
/// </summary>
[HarmonyPatch(typeof(ZNet), "SaveWorld")]
internal static class SmoothSaveWorldPatch
{
    private static bool Prefix(ZNet __instance, bool sync)
    {
        // This check must come first, because Finish and RunVanilla both call SaveWorld(false)
        // while Final is set.
        if (SmoothSave.Final)
        {
            return true;                   // the game's own call, from Finish
        }
        if (sync || !SmoothSave.Enabled)
        {
            // A save of mine still going on is given up, so the game's save is not held back.
            if (SmoothSave.Busy)
            {
                SmoothSave.Abort();
            }
            return true;
        }
        // Returning false skips the game's background save. A request that arrives while a save is
        // still being built is dropped, not queued.
        SmoothSave.Request(__instance);
        return false;
    }
}

/// <summary>
/// Inside the game's own PrepareSave, when it was called from Finish: this is where what
/// BuildFinal prepares is handed over. If that fails, the game's own copy is taken.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
internal static class SmoothSavePreparePatch
{
    private static bool Prefix(ZDOMan __instance)
    {
        // The patch acts only on the SaveWorld call made from Finish. RunVanilla sets Final while
        // Busy is false, so its save passes through unchanged.
        if (!SmoothSave.Final || !SmoothSave.Busy)
        {
            return true;
        }
        try
        {
            SmoothSave.BuildFinal(__instance);
            return false;
        }
        catch (Exception e)
        {
            Plugin.Warn("Smooth save, using the game's copy this time: " + e.Message);
            // After Abort, returning true lets the game's PrepareSave take its own copy. Finish's
            // later call to Forget then finds nothing left to clear.
            SmoothSave.Abort();
            return true;
        }
    }
}
