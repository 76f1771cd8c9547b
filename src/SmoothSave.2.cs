using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The vanilla save copies the world in one go, and the game pauses while every saved object is copied.
    // We copy the same objects over many frames instead, while the game moves on. When the copy is
    // finished, the game's own save runs. Chunks that changed after we copied them, and the portal chunk,
    // are copied again at that moment. Every other chunk takes our copy, so the latest version is saved.
    internal static class SmoothSave
    {
        // Game internals, all reached through reflection:
        private static readonly FieldInfo F_saveData = AccessTools.Field(typeof(ZDOMan), "m_saveData");
        private static readonly FieldInfo F_dirty = AccessTools.Field(typeof(ZDOMan), "m_dirtyChunks");
        private static readonly FieldInfo F_dirtyPortal = AccessTools.Field(typeof(ZDOMan), "m_dirtyPortalObjects");
        private static readonly FieldInfo F_state = AccessTools.Field(typeof(ZDOMan), "m_currentSaveState");
        private static readonly FieldInfo F_endSave = AccessTools.Field(typeof(ZDOMan), "m_endSave");
        private static readonly MethodInfo M_beginSave = AccessTools.Method(typeof(ZDOMan), "BeginSave");
        private static readonly MethodInfo M_selectChunks = AccessTools.Method(typeof(ZDOMan), "GetSaveClonePerChunk");
        private static readonly FieldInfo F_saveThread = AccessTools.Field(typeof(ZNet), "m_saveThread");
        private static readonly MethodInfo M_saveWorld = AccessTools.Method(typeof(ZNet), "SaveWorld", new[] { typeof(bool) });
        private static readonly FieldInfo F_chunkPortal = AccessTools.Field(typeof(ZoneSystem), "ChunkPortal");
        private static readonly MethodInfo M_regenConnections = AccessTools.Method(typeof(ZDOExtraData),
            "RegenerateConnectionHashData");
        private static readonly FieldInfo F_connections = AccessTools.Field(typeof(ZDOExtraData), "s_connectionsHashData");
        private static readonly FieldInfo F_saveConnections = AccessTools.Field(typeof(ZDOExtraData), "s_saveConnections");

        private static MethodInfo _cloneConnections;
        private static FieldInfo _sdObjects;
        private static PropertyInfo _item1, _item2;
        private static Type _tupleType;
        private static MethodInfo _unionWith, _clear;

        internal static bool Available;
        internal static int SwappedClones; // how many clone call sites the transpiler replaced

        // While SelectChunks runs, the replaced clone calls hand out the ZDOs themselves instead of copies
        private static bool _refsMode;

        private static ZNet _net;
        private static ZDOMan _man;
        private static bool _begun;
        private static bool _final;
        private static float _since;
        private static int _frames;
        private static int _cursor;
        private static object _portalKey;

        /// <summary>
        /// SwappedClones above zero means the transpiler did patch a clone call. Without it,
        /// SelectChunks would return copies, not live objects.
        /// </summary>
        internal static bool Enabled { get { return Cfg.SmoothSave != null && Cfg.SmoothSave.Value && Available && SwappedClones > 0; } }

        // Looks up the game's save internals once. If the game is an unknown version, smooth saving
        // switches itself off and the vanilla save stays as it was
        internal static void Initialize()
        {
            try
            {
                Available = F_saveData != null && F_dirty != null && F_dirtyPortal != null && F_state != null &&
                            F_endSave != null && M_beginSave != null && M_selectChunks != null &&
                            F_saveThread != null && M_saveWorld != null && F_chunkPortal != null &&
                            M_regenConnections != null && F_connections != null && F_saveConnections != null &&
                            Extra.Ready;
                if (!Available) return;
                // ZDOHelper.Clone copies the connections table for the save.
                Type helper = AccessTools.TypeByName("ZDOHelper");
                if (helper != null)
                    foreach (MethodInfo m in helper.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        // The overload whose one parameter has the type of the connections table field.
                        if (m.Name == "Clone" && !m.IsGenericMethodDefinition && ps.Length == 1 &&
                            ps[0].ParameterType == F_connections.FieldType) _cloneConnections = m;
                    }
                _sdObjects = AccessTools.Field(F_saveData.FieldType, "m_objectsByChunk");
                Type t = M_selectChunks.ReturnType;
                // The element type of the selection's returned list is the (key, objects) tuple
                // used when building the result.
                _tupleType = t.IsGenericType ? t.GetGenericArguments()[0] : null;
                if (_tupleType != null)
                {
                    _item1 = _tupleType.GetProperty("Item1");
                    _item2 = _tupleType.GetProperty("Item2");
                }
                // The dirty chunk field is an array of collections; UnionWith and Clear are taken
                // from its element type.
                Type arr = F_dirty.FieldType.GetElementType();
                if (arr != null)
                {
                    _unionWith = arr.GetMethod("UnionWith");
                    _clear = arr.GetMethod("Clear");
                }
                // Every reflected member must resolve; a single one missing leaves smooth saving
                // off.
                Available = _cloneConnections != null && _sdObjects != null && _item1 != null && _item2 != null &&
                            _unionWith != null && _clear != null;
                if (!Available) Plugin.Warn("Smooth save unavailable: this game version saves differently (vanilla save is used).");
            }
            catch (Exception ex) { Available = false; Plugin.Warn("Smooth save unavailable: " + ex.Message); }
        }

        // The replacement for the clone call: the object itself while we select chunks, otherwise a real copy
        internal static ZDO CloneOrRef(ZDO zdo) { return _refsMode ? zdo : zdo.Clone(); }

        // A smooth save is waiting or copying
        internal static bool Busy { get { return _phase != Phase.Idle; } }
        // True while our own call of SaveWorld runs - the patches let it through
        internal static bool Final { get { return _final; } }

        // Called from the SaveWorld patch
        internal static void Request(ZNet net)
        {
            // A request that comes in while a pass is running is dropped, since the running pass
            // will save anyway.
            if (_phase != Phase.Idle) return; // already in progress
            _net = net;
            _man = ZDOMan.instance;
            _phase = Phase.Waiting;
            _since = Time.realtimeSinceStartup;
            _frames = 0;
        }

        // Every frame on the main thread
        internal static void Tick()
        {
            if (_phase == Phase.Idle) return;
            // The game's instances changed under us (server stopped, world left): drop the pass.
            if (ZNet.instance == null || ZNet.instance != _net || ZDOMan.instance != _man || _man == null)
            {
                Forget();
                return;
            }
            try
            {
                if (_phase == Phase.Waiting)
                {
                    // The pass waits until the game's save thread has ended and no save is pending
                    // or mid-state. Starting earlier would overlap a save still in progress.
                    var thread = F_saveThread.GetValue(_net) as Thread;
                    bool busy = thread != null && thread.IsAlive;
                    bool pending = F_endSave.GetValue(_man) != null ||
                                   Convert.ToInt32(F_state.GetValue(_man)) != 0;
                    if (busy || pending)
                    {
                        // After two minutes (120 s) of waiting, the pass is given up and the
                        // vanilla save runs, so the world is still saved.
                        if (Time.realtimeSinceStartup - _since > 2 * 60) { Forget(); RunVanilla(); }
                        return;
                    }
                    Begin();
                    _phase = Phase.Copying;
                    return;
                }

                _frames++;
                if (Copy(AutoBudget())) Finish();
            }
            catch (Exception ex)
            {
                Plugin.Warn("Smooth save failed, using the game's save: " + ex.Message);
                // Abort runs before RunVanilla, so the vanilla save sees the restored dirty lists.
                Abort();         // puts the game's dirty lists back
                RunVanilla();
            }
        }

        // Automatic speed control: calmly at first, faster the longer the save takes.
        // Dedicated servers get 8 ms per frame, others 3 ms
        private static int AutoBudget()
        {
            float b = (_net != null && _net.IsDedicated()) ? 8f : 3f;
            // Frames slower than 1/20 s (50 ms) halve the budget. For example, a non-dedicated
            // budget of 3 ms becomes 1.5 ms, which rounds to 2.
            if (Time.unscaledDeltaTime > 1f / 20f) b *= 0.5f; // a slow frame already: spend less on this one
            // After 300 frames the budget grows linearly up to three times at 900 frames. Example:
            // 8 ms at frame 600 gives 8 × 2 = 16 ms. The result is clamped to the 1–24 ms range.
            if (_frames > 300) b *= Mathf.Min(3f, 1f + (_frames - 300) / 300f);
            return Mathf.Clamp(Mathf.RoundToInt(b), 1, 24);
        }

        private static void Begin()
        {
            Queue.Clear(); ByKey.Clear(); _cursor = 0;
            _portalKey = F_chunkPortal.GetValue(null);

            IList mine = SelectChunks(); // the chunks with their live objects
            M_beginSave.Invoke(_man, null); // the game's own start of a save
            // This is set only after BeginSave returns. An exception inside SelectChunks or
            // BeginSave leaves it false, so Abort does not touch the dirty lists.
            _begun = true; // from here aborting must put the dirty lists back
            foreach (object it in mine)
            {
                object key = _item1.GetValue(it, null);
                // The portal chunk is skipped here; BuildFinal always copies it again.
                if (object.Equals(key, _portalKey)) continue; // the portal chunk is always copied at the end
                var refs = _item2.GetValue(it, null) as List<ZDO>; // the chunk's objects themselves, for the copying
                if (refs == null) continue;
                var w = new Work();
                w.Key = key;
                w.Refs = refs;
                w.Clones = new List<ZDO>(refs.Count);
                w.Data = new Extra.Bag();
                Queue.Add(w);
                ByKey[key] = w;
            }
        }

        // Runs the game's chunk selection against a fresh, empty save register while the clone calls hand out
        // the live objects; the register that was active before is put back afterwards
        private static IList SelectChunks()
        {
            // Selection runs against a throwaway register so the save data in use stays untouched.
            // The finally block restores it even when selection throws.
            object register = Activator.CreateInstance(F_saveData.FieldType);
            object active = F_saveData.GetValue(_man);
            F_saveData.SetValue(_man, register);
            _refsMode = true;
            try { return (IList)M_selectChunks.Invoke(_man, null); }
            finally { _refsMode = false; F_saveData.SetValue(_man, active); }
        }

        /// <summary>
        /// Copies queued chunks in order until the frame budget is spent. Returns true once every
        /// chunk is copied, false if work is left for the next frame.
        /// </summary>
        private static bool Copy(int budgetMs)
        {
            // Every ZDO is copied and the extra data belonging to it is taken in the same step.
            // A stopwatch bounds the work of this frame.
            var sw = Stopwatch.StartNew();
            Extra.Fetch();
            while (_cursor < Queue.Count)
            {
                Work w = Queue[_cursor];
                while (w.Next < w.Refs.Count)
                {
                    ZDO z = w.Refs[w.Next++];
                    if (z != null)
                    {
                        ZDO copy = z.Clone();
                        w.Clones.Add(copy);
                        Extra.Capture(copy.m_uid, w.Data);
                    }
                    // The clock is read only every 64 objects, when Next is a multiple of 64, to
                    // keep the Stopwatch cost low. The frame can run past the budget by up to that
                    // many clones.
                    if ((w.Next & 63) == 0 && sw.ElapsedMilliseconds >= budgetMs) return false;
                }
                w.Done = true;
                _cursor++;
                // Checked after each chunk as well, so small chunks cannot run the frame far past
                // the budget. This still reports completion if the chunk just finished was the
                // last one.
                if (sw.ElapsedMilliseconds >= budgetMs) return _cursor >= Queue.Count;
            }
            return true;
        }

        private static void Finish()
        {
            // With Final set, our SaveWorld call passes the prefix, and PrepareSave is routed to
            // BuildFinal. Forget runs only after the save call returns.
            _final = true;
            try
            {
                M_saveWorld.Invoke(_net, new object[] { false });
            }
            catch (Exception ex)
            {
                Plugin.Warn("Smooth save: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
            finally
            {
                _final = false;
                Forget();
            }
        }

        // The game's own, uninterrupted save - when smooth saving cannot be used this time
        private static void RunVanilla()
        {
            ZNet net = ZNet.instance;
            if (net == null || M_saveWorld == null) return;
            _final = true;
            try { M_saveWorld.Invoke(net, new object[] { false }); }
            catch (Exception ex) { Plugin.Warn("World save: " + ex.Message); }
            finally { _final = false; }
        }

        private static void Forget()
        {
            _phase = Phase.Idle; _begun = false;
            Queue.Clear(); ByKey.Clear(); _cursor = 0;
            _net = null; _man = null;
        }

        // Stops a running pass and puts the game's dirty lists back
        internal static void Abort()
        {
            // The dirty lists are restored only after Begin has called BeginSave, and only if the
            // same ZDOMan is still live. Otherwise there is nothing of ours to undo.
            try { if (_begun && _man != null && ZDOMan.instance == _man) RestoreDirtyState(_man); }
            catch (Exception ex) { Plugin.Warn("Smooth save cancel: " + ex.Message); }
            Forget();
        }

        // Merges the dirty chunks collected since the pass began back into the current list, the same for the
        // portal flag, and resets the save state and the save data.
        private static void RestoreDirtyState(ZDOMan man)
        {
            object dirty = F_dirty.GetValue(man);
            Array arr = dirty as Array;
            // Index 0 is the current dirty list and index 1 holds the chunks dirtied since
            // BeginSave. Both are merged back so no change is lost when the pass is dropped.
            object current = arr.GetValue(0), collection = arr.GetValue(1);
            _unionWith.Invoke(current, new object[] { collection }); // back into the current list
            _clear.Invoke(collection, null);
            var dp = F_dirtyPortal.GetValue(man) as bool[];
            // The portal flag is kept the same way: if either slot was set, it stays set in the
            // current slot.
            if (dp != null && dp.Length > 1) { dp[0] = dp[0] || dp[1]; dp[1] = false; }
            SetState(man, 0); // the game never gets to its own prepare for this pass
            // The save data cleared here is the one BeginSave set up for this pass.
            F_saveData.SetValue(man, null);
        }

        private static void SetState(ZDOMan man, int value)
        {
            F_state.SetValue(man, Enum.ToObject(F_state.FieldType, value));
        }

        // Builds the game's save data from our copies; chunks that changed since are copied again now
        internal static void BuildFinal(ZDOMan man)
        {
            var sw = Stopwatch.StartNew();
            object dirty = F_dirty.GetValue(man);
            Array arr = dirty as Array;
            object current = arr.GetValue(0);
            var src = new HashSet<object>();
            // The dirty chunks are snapshotted into a set before they are merged. The merge leaves
            // that collection in place, and the lookup below needs exactly the chunks dirtied
            // during our pass.
            foreach (object k in (IEnumerable)arr.GetValue(1)) src.Add(k);
            // These chunks go back into the current list, so they stay dirty for the next save as
            // well as being copied again here.
            _unionWith.Invoke(current, new object[] { arr.GetValue(1) }); // the chunks dirtied during our pass go into the current list
            var dp = F_dirtyPortal.GetValue(man) as bool[];
            if (dp != null && dp.Length > 1) dp[0] = dp[0] || dp[1];
            // The state goes back to its starting value so the chunk selection and BeginSave below
            // run as for a fresh save.
            SetState(man, 0);
            object register = Activator.CreateInstance(F_saveData.FieldType);
            F_saveData.SetValue(man, register);
            // The selection hands out live objects, not copies. Only the chunks that are not
            // reused are cloned, in the loop below.
            _refsMode = true;
            IList sel;
            try { sel = (IList)M_selectChunks.Invoke(man, null); }
            finally { _refsMode = false; }
            Extra.Fetch();
            // A list of the same concrete type as the game's selection result, so the save data
            // field accepts it.
            IList refs = (IList)Activator.CreateInstance(sel.GetType());
            var bags = new List<Extra.Bag>(sel.Count);
            int copied = 0, reused = 0, objects = 0;
            foreach (object it in sel)
            {
                object key = _item1.GetValue(it, null);
                var list = _item2.GetValue(it, null) as List<ZDO> ?? new List<ZDO>();
                Work w;
                List<ZDO> clones; Extra.Bag data;
                // Our copy is reused only if all of these hold: the chunk is not the portal chunk,
                // and it was not dirtied during the pass. Its copy must also have finished and
                // still hold the same objects at the same revision. Any other chunk is copied
                // again now.
                if (!object.Equals(key, _portalKey) && !src.Contains(key) && ByKey.TryGetValue(key, out w) && w.Done && SameObjects(w, list))
                { clones = w.Clones; data = w.Data; reused++; } // unchanged since our copy - reuse
                else
                {
                    // The live objects must not go into the save as they are - they keep changing with the game.
                    // So copy them now, and take the extra data that belongs to each copy in the same step.
                    clones = new List<ZDO>(list.Count);
                    data = new Extra.Bag();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] == null) continue;
                        ZDO c = list[i].Clone();
                        clones.Add(c);
                        Extra.Capture(c.m_uid, data);
                    }
                    copied++;
                }
                objects += clones.Count;
                // Each entry pairs the chunk key with its copies, in the tuple type the game's
                // selection returns.
                refs.Add(Activator.CreateInstance(_tupleType, new object[] { key, clones }));
                bags.Add(data);
            }
            _sdObjects.SetValue(register, refs);
            // Replaces the game's save-side extra-data tables with the data captured alongside
            // each copy. Copies and their data therefore describe the same moment per chunk.
            Extra.Install(bags);
            // The connection hash data is regenerated and then cloned into the save field, so
            // connections reflect the world at this final moment.
            M_regenConnections.Invoke(null, null);
            F_saveConnections.SetValue(null, _cloneConnections.Invoke(null, new object[] { F_connections.GetValue(null) }));
            // BeginSave runs last, after the save data and extra tables are fully in place.
            M_beginSave.Invoke(man, null);
            Plugin.Log("Smooth save: " + sel.Count + " chunks, " + objects + " objects, copied over " + _frames +
                " frames; last frame " + sw.ElapsedMilliseconds + " ms (" + reused + " reused, " + copied + " copied now).");
        }

        // True if the object list of a chunk still has exactly the objects of its copying (and their data copy is current)
        private static bool SameObjects(Work w, List<ZDO> live)
        {
            List<ZDO> refs = w.Refs, clones = w.Clones;
            // A count mismatch in either list means objects were added or removed, or a null was
            // skipped while copying. The copy is then stale.
            if (refs == null || clones == null || live == null || refs.Count != live.Count || clones.Count != live.Count) return false;
            for (int i = 0; i < refs.Count; i++)
            {
                ZDO z = live[i];
                // Matching is by position and by reference. A reordered list counts as changed
                // even if it holds the same objects.
                if (z == null || !ReferenceEquals(refs[i], z)) return false;
                ZDO c = clones[i];
                // Our copy stops being valid the moment the object changed after the copying
                if (c.m_uid != z.m_uid || c.DataRevision != z.DataRevision || c.GetPrefab() != z.GetPrefab()
                    || c.GetPosition() != z.GetPosition()) return false;
            }
            return true;
        }

        private enum Phase { Idle, Waiting, Copying }

        // One chunk for the copying: the ZDO references, where the copy goes, how far it is.
        private sealed class Work
        {
            internal object Key;
            internal List<ZDO> Refs;             // the chunk's objects themselves, for the copying
            internal int Next;
            internal List<ZDO> Clones;           // our copies
            internal Extra.Bag Data;             // the objects' extra data, taken in the same step
            internal bool Done;                  // copied up to its last member
        }

        private static Phase _phase = Phase.Idle;
        private static readonly List<Work> Queue = new List<Work>();
        private static readonly Dictionary<object, Work> ByKey = new Dictionary<object, Work>();

        // The extra data, taken in the same step as the ZDO: floats, vectors, quaternions, ints, longs, strings and byte arrays.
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

            internal static bool Ready
            {
                get
                {
                    // Only the float and byte-array table types are checked; the remaining five
                    // are cast directly in Fetch.
                    return LF != null && LV != null && LQ != null && LI != null && LL != null && LS != null && LB != null &&
                           SF != null && SV != null && SQ != null && SI != null && SL != null && SS != null && SB != null &&
                           LF.FieldType == typeof(Dictionary<ZDOID, BinarySearchDictionary<int, float>>) &&
                           LB.FieldType == typeof(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>);
                }
            }

            private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> _f;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> _v;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> _q;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> _i;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> _l;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> _s;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> _b;

            // Takes the game's live extra-data tables of this moment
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
                BinarySearchDictionary<int, T> d;
                // Only objects that have an entry are captured. The table is cloned so later
                // changes to the live data do not reach the snapshot.
                if (live != null && live.TryGetValue(id, out d) && d != null)
                    into.Add(new KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>(id, (BinarySearchDictionary<int, T>)d.Clone()));
            }

            // Builds the final tables, the whole content of the snapshot in one piece out of several chunks' captured copies
            internal static void Install(List<Bag> bags)
            {
                SF.SetValue(null, Merge(bags, delegate (Bag b) { return b.F; }));
                SV.SetValue(null, Merge(bags, delegate (Bag b) { return b.V; }));
                SQ.SetValue(null, Merge(bags, delegate (Bag b) { return b.Q; }));
                SI.SetValue(null, Merge(bags, delegate (Bag b) { return b.I; }));
                SL.SetValue(null, Merge(bags, delegate (Bag b) { return b.L; }));
                SS.SetValue(null, Merge(bags, delegate (Bag b) { return b.S; }));
                SB.SetValue(null, Merge(bags, delegate (Bag b) { return b.B; }));
            }

            /// <summary>
            /// Capacity is the total entry count across all bags. A duplicate ZDOID in a later bag
            /// overwrites the earlier one.
            /// </summary>
            private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Merge<T>(List<Bag> bags,
                Func<Bag, List<KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>>> pick)
            {
                int n = 0;
                for (int k = 0; k < bags.Count; k++) n += pick(bags[k]).Count;
                var d = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(n);
                for (int k = 0; k < bags.Count; k++)
                {
                    List<KeyValuePair<ZDOID, BinarySearchDictionary<int, T>>> l = pick(bags[k]);
                    for (int j = 0; j < l.Count; j++) d[l[j].Key] = l[j].Value;
                }
                return d;
            }

            // The extra data of one chunk's objects, taken in the same step as their copies.
            // An object without an entry is simply left out.
            internal sealed class Bag
            {
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, float>>> F = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, float>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Vector3>>> V = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Vector3>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Quaternion>>> Q = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, Quaternion>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, int>>> I = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, int>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, long>>> L = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, long>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, string>>> S = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, string>>>();
                internal readonly List<KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>>> B = new List<KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>>>();
            }
        }
    }

    // --- Patches ---------------------------------------------------------------------------------

    // Routes the clone calls of the game's chunk selection through CloneOrRef
    [HarmonyPatch]
    internal static class SmoothSaveSelectPatch
    {
        // GetSaveClonePerChunk and AddObjectsPerChunk hold the clone calls
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo a = AccessTools.Method(typeof(ZDOMan), "GetSaveClonePerChunk");
            MethodInfo b = AccessTools.Method(typeof(ZDOMan), "AddObjectsPerChunk");
            if (a != null) yield return a;
            if (b != null) yield return b;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo clone = AccessTools.Method(typeof(ZDO), "Clone");
            MethodInfo ours = AccessTools.Method(typeof(SmoothSave), "CloneOrRef");
            foreach (CodeInstruction ins in instructions)
            {
                // Both direct and virtual call sites are replaced
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) &&
                    ins.operand is MethodInfo && (MethodInfo)ins.operand == clone)
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = ours;
                    SmoothSave.SwappedClones++;
                }
                yield return ins;
            }
        }
    }

    // Saving moves to the next frame(s) instead of stopping this one; the final save runs as usual
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class SmoothSaveWorldPatch
    {
        private static bool Prefix(ZNet __instance, bool sync)
        {
            // Our own SaveWorld call must reach the game's save; this check comes before the rest
            // so it is never deferred again.
            if (SmoothSave.Final) return true;            // our own call - the game's own way
            if (sync || !SmoothSave.Enabled)
            {
                // A synchronous save, or one with smoothing off, makes the game save on its own. A
                // pass still running is dropped first, with its dirty lists restored.
                if (SmoothSave.Busy) SmoothSave.Abort();  // a synchronous or unsmoothed save drops a pass still running
                return true;
            }
            SmoothSave.Request(__instance);
            return false;
        }
    }

    // During our final save the save data is built from our copies instead of the game's own
    [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
    internal static class SmoothSavePreparePatch
    {
        private static bool Prefix(ZDOMan __instance)
        {
            // BuildFinal is used only while our own final save runs with a pass active. Every
            // other PrepareSave call keeps the game's own behavior.
            if (!SmoothSave.Final || !SmoothSave.Busy) return true;
            try
            {
                SmoothSave.BuildFinal(__instance);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Warn("Smooth save, using the game's copy this time: " + e.Message);
                // If BuildFinal fails, the dirty state is restored and the game's own PrepareSave
                // runs for this save.
                SmoothSave.Abort();
                return true;
            }
        }
    }
}
