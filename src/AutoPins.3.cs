/*
 * Tracks game objects handed to Register by category and turns them into map pins when the player
 * walks near one, enters an interior beside one, or hits or uses one, depending on the category's
 * mode. Tick drives the work once a second. It resets when the Minimap instance changes, loads the
 * store for the current world and character, adopts saved boss pins, and brings shown pins in line
 * with the enabled, legend-visible categories. It then recounts and writes the store at most every
 * five seconds. Every new pin goes through Place, which declines spots already covered. KnownList
 * is the single record behind pins, counts and the store file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Automatic map pins for ores, plants, dungeons, runestones and bosses. Objects are
    /// registered by category and pinned when the player comes near, enters, or works
    /// them, depending on the category's mode. Persistent places and the categories
    /// discovered so far are kept in one file per world and character. Places that are
    /// not persistent are checked again while the player is near, and moved or removed
    /// when the object is gone.
    /// </summary>
    internal static class AutoPins
    {
        /// <summary>
        /// Length of every per-category array and the exclusive upper bound of every category loop,
        /// which all start at 1. Categories double as bit positions in ulong masks, so each index
        /// below this fits in 64 bits.
        /// </summary>
        private const int Kinds = 31;

        /// <summary>
        /// Compared with PinCats.Group to choose the option switch in AdminOn and the spacing in
        /// SpacingOf.
        /// </summary>
        private const int GroupOre = 1;
        private const int GroupPlant = 2;
        private const int GroupDungeon = 3;

        /// <summary>
        /// Compared with PinCats.ModeOf. Seek entries go on Watch and are pinned by distance in
        /// Tick. Enter entries are pinned by EnteredDungeon. Hit entries are pinned by Swung, and
        /// Interacted checks its mode argument against the entry's mode.
        /// </summary>
        private const int ModeSeek = 0;
        private const int ModeEnter = 1;
        private const int ModeHit = 2;

        // Where an automatic pin may go: far enough from every existing pin to keep the map
        // legible, near enough that the player has actually been there.
        private const float PlaceSpacing = 20f;
        /// <summary>
        /// Horizontal radius around the player within which non-persistent known places are
        /// rechecked against live objects on each tick.
        /// </summary>
        private const float JudgeRange = 30f;

        /// <summary>
        /// A null config entry falls back to PlaceSpacing, 20 m.
        /// </summary>
        private static float OreSpacing { get { return Cfg.AutoPinOreSpacing != null ? Cfg.AutoPinOreSpacing.Value : PlaceSpacing; } }
        /// <summary>
        /// A null config entry falls back to 6 m, so plant pins may sit much closer together than
        /// ore pins.
        /// </summary>
        private static float PlantSpacing { get { return Cfg.AutoPinPlantSpacing != null ? Cfg.AutoPinPlantSpacing.Value : 6f; } }

        /// <summary>At most this many new pins are cut in one pass.</summary>
        private const int MaxPerStep = 3;

        /// <summary>
        /// Largest horizontal distance from the last outdoor position to an Enter-mode object for
        /// EnteredDungeon to pin it.
        /// </summary>
        private const float EnterRange = 30f;

        /// <summary>
        /// Every registered entry, indexed by category. Destroyed targets are dropped by PruneDead,
        /// at most every ten seconds.
        /// </summary>
        private static readonly List<Entry>[] ByCat = MakeLists();
        /// <summary>
        /// Seek-mode entries not yet pinned. Tick walks it backwards and swap-removes pinned or
        /// destroyed entries, so the order is not kept.
        /// </summary>
        private static readonly List<Entry> Watch = new List<Entry>(32);
        /// <summary>
        /// Keyed by Unity instance id. It stops a target from being registered twice and lets
        /// Interacted find the entry from the component it is handed.
        /// </summary>
        private static readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>(512);
        private static float _nextPrune;
        /// <summary>
        /// Discovered categories as bits, with bit (int)cat set once any place of that category is
        /// known. It is saved as "#kind" lines.
        /// </summary>
        private static ulong _disc;
        /// <summary>
        /// Last position seen while not in an interior. _hasOut tells whether one has been recorded
        /// since the session reset.
        /// </summary>
        private static Vector3 _lastOut;
        private static bool _hasOut;
        /// <summary>
        /// Interior state on the previous tick. It is needed to see the single tick on which the
        /// player goes from outside to inside.
        /// </summary>
        private static bool _wasInside;

        /// <summary>
        /// One registered object. Pinned is set before Place is tried, so an object whose pin was
        /// declined is not offered again.
        /// </summary>
        private sealed class Entry
        {
            internal Component Target;
            internal PinCat Cat;
            internal bool Pinned;
            internal int Id;
        }

        /// <summary>
        /// Places the player has already been to: category, position, name, and the pin
        /// currently shown for it.
        /// </summary>
        private sealed class Known
        {
            internal PinCat Cat;
            internal Vector3 Pos;
            internal string Name = "";
            /// <summary>
            /// Null while the place is hidden. It is set only by Show and cleared by Hide and
            /// OnMapDataReset.
            /// </summary>
            internal Minimap.PinData Pin;
            /// <summary>
            /// True while the pin's icon is one for which PinCats.IsFallback reported true.
            /// RefreshFallbackIcons later swaps it.
            /// </summary>
            internal bool Fallback;
        }
        /// <summary>
        /// All known places, shown or not, persistent or not.
        /// </summary>
        private static readonly List<Known> KnownList = new List<Known>(64);

        /// <summary>Every pin this class put on the map, so one is never taken for a real discovery.</summary>
        private static readonly HashSet<Minimap.PinData> Own = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Rebuilt from KnownList on every tick by Recount and read by CountOf.
        /// </summary>
        private static readonly int[] Counts = new int[Kinds];

        /// <summary>
        /// The Minimap's private pin list, read by reflection. If the field is absent this is null,
        /// GamePins returns null, and the foreign-pin, take-over and adoption steps do nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        /// <summary>
        /// Forces Reconcile to walk every known place even when the wanted mask has not changed.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Asks the next tick to run AdoptBossPins if the boss option is on. It is set on reset, on
        /// map data reset, when the boss option turns on, and by OnDiscover.
        /// </summary>
        private static bool _adopt = true;
        /// <summary>
        /// Mask last applied by Reconcile. A computed mask only ever sets bits 1 to 30, so MaxValue
        /// never matches it, and the first Reconcile after a reset always runs.
        /// </summary>
        private static ulong _mask = ulong.MaxValue;
        // Category fields never change on a type, so each is looked up once.
        private static readonly Dictionary<System.Type, System.Reflection.FieldInfo> FieldCache = new Dictionary<System.Type, System.Reflection.FieldInfo>();
        /// <summary>
        /// Minimap instance the current state belongs to. Interacted and Swung ignore calls until
        /// Tick has caught up with a new instance.
        /// </summary>
        private static Minimap _map;
        /// <summary>
        /// Time of the next allowed Tick pass. OnDiscover sets it to 0 so the next frame runs at
        /// once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Boss option state on the previous tick, used to see it switch on.
        /// </summary>
        private static bool _bossWas;

        // One file per world, named by the world and the character.
        private static string _storeKey;
        /// <summary>
        /// Set when discovered bits or persistent places change. It is cleared only once a write
        /// has been attempted, and set again if that write fails.
        /// </summary>
        private static bool _storeDirty;
        private static float _nextSave;

        // Pins whose icon is still a stand-in rather than the loaded sprite.
        private static bool _fallbackLeft;
        /// <summary>
        /// Passes of RefreshFallbackIcons are spaced three seconds apart. _fallbackTries counts
        /// passes that still left icons unresolved.
        /// </summary>
        private static float _nextFallback;
        private static int _fallbackTries;

        /// <summary>
        /// Slot 0 stays null, so ByCat is only ever indexed with categories from 1 up. Categories
        /// from 22 up start with a larger capacity.
        /// </summary>
        private static List<Entry>[] MakeLists()
        {
            List<Entry>[] lists = new List<Entry>[Kinds];
            for (int i = 1; i < lists.Length; i++) lists[i] = new List<Entry>(i >= 22 ? 128 : 16);
            return lists;
        }

        /// <summary>
        /// Removes in O(1) by moving the last element into slot i. Callers walk backwards so the
        /// moved element, which they have already visited, is not skipped. When i is the last
        /// index, the assignment is a no-op before the removal.
        /// </summary>
        private static void SwapRemove(List<Entry> l, int i)
        {
            int last = l.Count - 1;
            l[i] = l[last];
            l.RemoveAt(last);
        }

        /// <summary>
        /// Needs the master AutoPinsOn switch plus the switch for the category's group, or the
        /// category's own switch for Runestone and Boss. Any null config entry counts as off, and a
        /// category outside these cases is always off.
        /// </summary>
        internal static bool AdminOn(PinCat c)
        {
            if (c == PinCat.None || Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return false;
            switch (PinCats.Group(c))
            {
                case GroupDungeon: return Cfg.AutoPinDungeons != null && Cfg.AutoPinDungeons.Value;
                case GroupOre: return Cfg.AutoPinOres != null && Cfg.AutoPinOres.Value;
                case GroupPlant: return Cfg.AutoPinPlants != null && Cfg.AutoPinPlants.Value;
            }
            if (c == PinCat.Runestone) return Cfg.AutoPinRunestones != null && Cfg.AutoPinRunestones.Value;
            if (c == PinCat.Boss) return Cfg.AutoPinBosses != null && Cfg.AutoPinBosses.Value;
            return false;
        }

        /// <summary>True only while this run's option is on AND its legend switch is on.</summary>
        private static bool Wanted(PinCat c)
        {
            // A place can be known yet hidden: AdminOn decides whether new places are recorded,
            // and the legend switch only decides display.
            return AdminOn(c) && MapLegend.IsShown(c);
        }

        /// <summary>True whenever any of this run's options is on at all.</summary>
        internal static bool LegendActive
        {
            // Returns at the first category whose option is on, so the loop costs at most 30
            // AdminOn calls.
            get
            {
                if (Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return false;
                for (int i = 1; i < Kinds; i++) if (AdminOn((PinCat)i)) return true;
                return false;
            }
        }

        /// <summary>
        /// Counts come from the last Recount and include hidden places.
        /// </summary>
        internal static int CountOf(PinCat c) { return Counts[(int)c]; }

        /// <summary>
        /// Null targets, PinCat.None, and ids already registered are ignored. Nothing here
        /// unregisters an entry; PruneDead drops it once the target is destroyed.
        /// </summary>
        internal static void Register(Component target, PinCat cat)
        {
            if (target == null || cat == PinCat.None) return;
            int id = target.GetInstanceID();
            if (ById.ContainsKey(id)) return;
            Entry e = new Entry();
            e.Target = target;
            e.Cat = cat;
            e.Id = id;
            ById[id] = e;
            ByCat[(int)cat].Add(e);
            if (PinCats.ModeOf(cat) == ModeSeek) Watch.Add(e);
        }

        // ---------------------------------------------------------- tick

        internal static void Tick()
        {
            // Unscaled time keeps the once-a-second rhythm going when the game's time scale
            // changes.
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 1f;

            Minimap mm = Minimap.instance;
            // Also runs when the instance becomes null, which clears the session before the early
            // return below.
            if (mm != _map) ResetSession(mm);

            Player p = Player.m_localPlayer;
            if (mm == null || p == null) return;

            // The key is rebuilt every tick, but the file is only reread when the world or
            // character name gives a different key.
            EnsureStore(p);

            bool on = Cfg.AutoPinsOn != null && Cfg.AutoPinsOn.Value;

            // Boss pins already on the map are taken over when the boss option goes on.
            bool boss = AdminOn(PinCat.Boss);
            // Adoption is requested only on the off-to-on edge, so boss pins are not swept up
            // again on every tick.
            if (boss != _bossWas) { _bossWas = boss; if (boss) _adopt = true; }
            if (_adopt && boss) { _adopt = false; AdoptBossPins(mm); }

            // Runs even when the master switch is off. The mask is then 0 and every shown pin is
            // hidden, while KnownList keeps the places.
            Reconcile(mm, on);
            if (_fallbackLeft) RefreshFallbackIcons(now);
            Recount();
            FlushStore(now, false);

            // Walking into an interior pins the nearest entrance to the last outdoor spot.
            bool inside = p.InInterior();
            // True only on the tick the player passes from outside to inside, and only if an
            // outdoor position was recorded this session. At one tick a second, _lastOut is at
            // most about a second old.
            bool entered = inside && !_wasInside && _hasOut;
            _wasInside = inside;

            Vector3 at = p.transform.position;
            // Interior tracking runs before the master-switch check, so switching the option on
            // while inside does not count as an entry.
            if (!inside) { _lastOut = at; _hasOut = true; }

            if (!on) return;
            if (entered) EnteredDungeon(mm, _lastOut);

            if (inside) return;
            PruneDead(now);

            float range = Cfg.AutoPinRange.Value;
            int placed = 0;
            // Walks backwards because SwapRemove moves the last element into the current slot.
            for (int i = Watch.Count - 1; i >= 0; i--)
            {
                Entry e = Watch[i];
                if (e.Target == null || e.Pinned) { SwapRemove(Watch, i); continue; }
                // Not placed while the category's own option is off. The entity stays on
                // Watch, so switching the option on later still picks it up.
                if (placed >= MaxPerStep || !AdminOn(e.Cat)) continue;

                // The effective radius is the smaller of the configured range and the category's
                // own limit. For example, a range of 50 and a limit of 30 give 30.
                float limit = Mathf.Min(range, PinCats.NearLimit(e.Cat));
                Vector3 t = e.Target.transform.position;
                float dx = t.x - at.x, dz = t.z - at.z;
                // Horizontal distance only, plus a 100 m height cut. With limit 30, a target 20 m
                // east and 25 m north gives 400 + 625 = 1025, more than 900, so it is skipped.
                if (dx * dx + dz * dz > limit * limit || Mathf.Abs(t.y - at.y) > 100f) continue;

                // Marked and removed before Place, so a declined spot is not retried. Only
                // accepted pins count toward MaxPerStep.
                e.Pinned = true;
                SwapRemove(Watch, i);
                if (Place(mm, e.Cat, t)) placed++;
            }

            // Places that are not persistent are revisited near the player: moved when the
            // object stands a little off, removed when it is gone.
            for (int i = KnownList.Count - 1; i >= 0; i--)
            {
                Known k = KnownList[i];
                // Persistent places stay even when no object is registered near them.
                if (PinCats.Persistent(k.Cat)) continue;
                float ex = k.Pos.x - at.x;
                float ez = k.Pos.z - at.z;
                if (ex * ex + ez * ez > JudgeRange * JudgeRange) continue;
                Vector3 spot;
                if (StillThere(k.Cat, k.Pos, out spot))
                {
                    // The pin is moved in place. If the new spot now lies within spacing of
                    // another place of the same category, this place is dropped as a duplicate.
                    if (spot != k.Pos)
                    {
                        k.Pos = spot;
                        if (k.Pin != null) k.Pin.m_pos = spot;
                        if (DuplicateOf(k)) { Hide(mm, k); KnownList.RemoveAt(i); }
                    }
                }
                else
                {
                    // No live object of the category within spacing, so both the pin and the place
                    // go.
                    Hide(mm, k);
                    KnownList.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------- placing

        /// <summary>
        /// Places one pin, or declines. Every new pin goes through here.
        /// </summary>
        private static bool Place(Minimap mm, PinCat cat, Vector3 t)
        {
            // A known place of a comparable category within spacing blocks the new one, with
            // FindKnown deciding which categories compare.
            float spacing = SpacingOf(cat);
            Known near = FindKnown(cat, t, spacing);
            if (near != null)
            {
                // A bare dungeon entrance already known here is re-tagged with the named kind.
                if (near.Cat == PinCat.Dungeon && cat != PinCat.Dungeon) Retag(near, cat);
                return false;
            }

            if (PinCats.TakesOldPins(cat)) TakeOverOldPin(mm, t);
            // Plants skip the check for other pins. Other kinds use at most 8 m, so with ore
            // spacing 20 a pin that did not come from this class within 8 m blocks the placement.
            if (PinCats.Group(cat) != GroupPlant && ForeignPinNear(mm, t, Mathf.Min(spacing, 8f))) return false;

            // fresh is true, so a first discovery of the category also reveals it in the legend.
            Known k = AddKnown(cat, t, "", true);
            // The place is recorded even if not shown now. Reconcile shows it once the legend
            // switch allows.
            if (Wanted(cat)) Show(mm, k);
            return true;
        }

        /// <summary>
        /// Chooses the nearest entry of any enabled Enter-mode category within 30 m of the last
        /// outdoor point. Entrances at 12 m and 25 m give 144 against 625, so the 12 m one wins.
        /// Pinned is not checked; FindKnown in Place stops a second pin.
        /// </summary>
        private static void EnteredDungeon(Minimap mm, Vector3 from)
        {
            Entry best = null;
            float bestSq = EnterRange * EnterRange;
            for (int i = 1; i < Kinds; i++)
            {
                PinCat c = (PinCat)i;
                if (PinCats.ModeOf(c) != ModeEnter || !AdminOn(c)) continue;
                List<Entry> list = ByCat[i];
                for (int j = 0; j < list.Count; j++)
                {
                    Entry e = list[j];
                    if (e.Target == null) continue;
                    Vector3 pos = e.Target.transform.position;
                    float dx = pos.x - from.x;
                    float dz = pos.z - from.z;
                    float sq = dx * dx + dz * dz;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        best = e;
                    }
                }
            }
            if (best != null) Place(mm, best.Cat, best.Target.transform.position);
        }

        /// <summary>
        /// Exceptions are swallowed so a failure here never interrupts the game call that triggered
        /// it. Pinned is set even when Place declines.
        /// </summary>
        internal static void Interacted(Component c, int mode)
        {
            try
            {
                if (c == null) return;
                Entry e;
                if (!ById.TryGetValue(c.GetInstanceID(), out e))
                {
                    // For Hit mode, the registered component may be the object's DropOnDestroyed
                    // rather than the component passed in, so its id is tried as well.
                    DropOnDestroyed drop = mode == ModeHit ? c.GetComponent<DropOnDestroyed>() : null;
                    if (drop == null || !ById.TryGetValue(drop.GetInstanceID(), out e)) return;
                }
                if (e.Pinned || e.Target == null || PinCats.ModeOf(e.Cat) != mode || !AdminOn(e.Cat)) return;
                Minimap mm = Minimap.instance;
                // Ignores calls made before Tick has adopted the current Minimap instance.
                if (mm == null || mm != _map || Player.m_localPlayer == null) return;
                e.Pinned = true;
                Place(mm, e.Cat, e.Target.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Finds the closest unpinned Hit-mode object within 6.5 m horizontally (42.25 is 6.5
        /// squared) and 8 m vertically that lies ahead of the flattened facing, and pins it.
        /// </summary>
        internal static void Swung(Vector3 from, Vector3 forward)
        {
            try
            {
                if (Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return;
                Minimap mm = Minimap.instance;
                if (mm == null || mm != _map || Player.m_localPlayer == null) return;
                forward.y = 0f;
                // A facing pointing straight up or down leaves no horizontal direction, so nothing
                // is chosen.
                if (forward.sqrMagnitude < 0.0001f) return;
                forward.Normalize();

                Entry best = null;
                float bestSq = 42.25f;
                for (int i = 1; i < ByCat.Length; i++)
                {
                    PinCat c = (PinCat)i;
                    if (PinCats.ModeOf(c) != ModeHit || !AdminOn(c)) continue;
                    List<Entry> list = ByCat[i];
                    for (int j = 0; j < list.Count; j++)
                    {
                        Entry e = list[j];
                        if (e.Target == null || e.Pinned) continue;
                        Vector3 pos = e.Target.transform.position;
                        float dx = pos.x - from.x;
                        float dz = pos.z - from.z;
                        float sq = dx * dx + dz * dz;
                        if (sq >= bestSq || Mathf.Abs(pos.y - from.y) > 8f) continue;
                        // Only what lies ahead of the swing counts, unless it is right at hand.
                        float dist = Mathf.Sqrt(sq);
                        // Beyond 1.5 m, the cosine between the facing and the direction to the
                        // object must be at least 0.35, roughly within 69.5 degrees either side.
                        // Closer objects count from any side.
                        if (dist > 1.5f && (dx * forward.x + dz * forward.z) / dist < 0.35f) continue;
                        bestSq = sq;
                        best = e;
                    }
                }
                if (best == null) return;
                best.Pinned = true;
                Place(mm, best.Cat, best.Target.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Runs at most every ten seconds. Removing from ById as well lets a later object that gets
        /// the same instance id register again. Watch is cleaned separately in Tick.
        /// </summary>
        private static void PruneDead(float now)
        {
            if (now < _nextPrune) return;
            _nextPrune = now + 10f;
            for (int i = 1; i < ByCat.Length; i++)
            {
                List<Entry> list = ByCat[i];
                for (int j = list.Count - 1; j >= 0; j--)
                {
                    Entry e = list[j];
                    if (e.Target != null) continue;
                    ById.Remove(e.Id);
                    SwapRemove(list, j);
                }
            }
        }

        private static float SpacingOf(PinCat c)
        {
            switch (PinCats.Group(c))
            {
                case GroupOre: return OreSpacing;
                case GroupPlant: return PlantSpacing;
            }
            return PlaceSpacing;
        }

        // ---------------------------------------------------------- session

        private static void ResetSession(Minimap mm)
        {
            // The old key's store is written out first, with force, because _storeKey is cleared
            // just below. ByCat and ById are left as they are.
            FlushStore(Time.unscaledTime, true);
            _map = mm;
            KnownList.Clear();
            Own.Clear();
            Array.Clear(Counts, 0, Counts.Length);
            _storeKey = null;
            _storeDirty = false;
            _dirty = true;
            _adopt = true;
            _mask = ulong.MaxValue;
            _hasOut = false;
            _wasInside = false;
            _disc = 0ul;
        }

        /// <summary>
        /// Keeps the places but forgets their pin objects. _dirty then makes the next Reconcile
        /// show them again, and _adopt picks up boss pins again.
        /// </summary>
        internal static void OnMapDataReset()
        {
            for (int i = 0; i < KnownList.Count; i++) KnownList[i].Pin = null;
            Own.Clear();
            _dirty = true;
            _adopt = true;
        }

        internal static void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// Needs the option on as well as a recorded discovery.
        /// </summary>
        internal static bool Discovered(PinCat c)
        {
            return AdminOn(c) && (_disc & (1ul << (int)c)) != 0ul;
        }

        // ---------------------------------------------------------- known places

        private static Known AddKnown(PinCat cat, Vector3 pos, string name)
        {
            // Used for loaded and adopted places. These set the discovered bit but do not reveal
            // the category in the legend.
            return AddKnown(cat, pos, name, false);
        }

        private static Known AddKnown(PinCat cat, Vector3 pos, string name, bool fresh)
        {
            Known k = new Known();
            k.Cat = cat;
            k.Pos = pos;
            k.Name = name ?? "";
            KnownList.Add(k);
            ulong bit = 1ul << (int)cat;
            if ((_disc & bit) == 0ul)
            {
                _disc |= bit;
                _storeDirty = true;
                if (fresh) MapLegend.Reveal(cat);
            }
            // Any persistent place marks the store for writing, even when the category was already
            // discovered.
            if (PinCats.Persistent(cat)) _storeDirty = true;
            return k;
        }

        /// <summary>
        /// Compares only with places of exactly the same category, using strict less-than against
        /// spacing squared.
        /// </summary>
        private static bool DuplicateOf(Known self)
        {
            float spacing = SpacingOf(self.Cat);
            float sq = spacing * spacing;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k == self || k.Cat != self.Cat) continue;
                float dx = k.Pos.x - self.Pos.x;
                float dz = k.Pos.z - self.Pos.z;
                if (dx * dx + dz * dz < sq) return true;
            }
            return false;
        }

        private static bool KnownNear(PinCat cat, Vector3 at, float spacing)
        {
            return FindKnown(cat, at, spacing) != null;
        }

        /// <summary>Dungeon kinds are compared with each other, every other kind only with itself.</summary>
        private static Known FindKnown(PinCat cat, Vector3 at, float spacing)
        {
            // A dungeon kind matches a known place of any dungeon kind; other kinds match only
            // their own category. For example, with spacing 20, a place 12 m east and 15 m north
            // gives 144 + 225 = 369, less than 400, so it matches.
            float sq = spacing * spacing;
            bool dungeon = PinCats.IsDungeon(cat);
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k.Cat != cat && (!dungeon || !PinCats.IsDungeon(k.Cat))) continue;
                float dx = k.Pos.x - at.x;
                float dz = k.Pos.z - at.z;
                if (dx * dx + dz * dz < sq) return k;
            }
            return null;
        }

        /// <summary>
        /// Marks the map dirty so Reconcile hides the pin if the new category is not wanted. If the
        /// category is new, it is revealed in the legend.
        /// </summary>
        private static void Retag(Known k, PinCat cat)
        {
            k.Cat = cat;
            _storeDirty = true;
            _dirty = true;
            ulong bit = 1ul << (int)cat;
            if ((_disc & bit) == 0ul)
            {
                _disc |= bit;
                MapLegend.Reveal(cat);
            }
            if (k.Pin != null)
            {
                // A shown pin keeps its object and only its icon is swapped. Fallback retries
                // restart if the new icon is a fallback.
                k.Pin.m_icon = PinCats.SpriteOf(cat);
                k.Fallback = PinCats.IsFallback(cat);
                if (k.Fallback)
                {
                    _fallbackLeft = true;
                    _fallbackTries = 0;
                }
            }
        }

        /// <summary>
        /// Counts every known place, shown or hidden, by category.
        /// </summary>
        private static void Recount()
        {
            Array.Clear(Counts, 0, Counts.Length);
            for (int i = 0; i < KnownList.Count; i++) Counts[(int)KnownList[i].Cat]++;
        }

        // ---------------------------------------------------------- map pins

        private static void Reconcile(Minimap mm, bool on)
        {
            // Bit i is set for each wanted category. With the master switch off the mask stays 0.
            ulong mask = 0ul;
            if (on)
            {
                for (int i = 1; i < Kinds; i++) if (Wanted((PinCat)i)) mask |= 1ul << i;
            }
            // Skips the walk when nothing has changed since the last pass.
            if (!_dirty && mask == _mask) return;
            _dirty = false;
            _mask = mask;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                bool want = (mask & (1ul << (int)k.Cat)) != 0ul;
                if (want && k.Pin == null) Show(mm, k);
                else if (!want && k.Pin != null) Hide(mm, k);
            }
        }

        /// <summary>
        /// A SavedType of None adds the pin with saving off. The game's icon for the type is noted
        /// before it is replaced with the category sprite. If AddPin returns null, the place stays
        /// hidden until the next dirty pass or mask change.
        /// </summary>
        private static void Show(Minimap mm, Known k)
        {
            if (k.Pin != null) return;
            Minimap.PinType type = PinCats.SavedType(k.Cat);
            bool save = type != Minimap.PinType.None;
            // The player's old markers on the spot are removed before the new pin is added.
            if (PinCats.TakesOldPins(k.Cat)) TakeOverOldPin(mm, k.Pos);
            Minimap.PinData pin = PortalPins.AddPin(mm, k.Pos, k.Name, type, save);
            if (pin == null) return;
            PinCats.NotePinSprite(type, pin.m_icon);
            pin.m_icon = PinCats.SpriteOf(k.Cat);
            k.Pin = pin;
            k.Fallback = PinCats.IsFallback(k.Cat);
            if (k.Fallback)
            {
                _fallbackLeft = true;
                _fallbackTries = 0;
            }
            // Recorded so the checks for other pins, the take-over and the adoption all skip this
            // pin.
            Own.Add(pin);
        }

        /// <summary>Swaps stand-in icons for the real ones once they are loaded, giving up after a few tries.</summary>
        private static void RefreshFallbackIcons(float now)
        {
            // A pass runs every three seconds. After eight passes that still leave fallback icons,
            // about 24 seconds, the retries stop until Show or Retag resets them.
            if (now < _nextFallback) return;
            _nextFallback = now + 3f;
            bool left = false;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (!k.Fallback || k.Pin == null) continue;
                Sprite sprite = PinCats.SpriteOf(k.Cat);
                if (!PinCats.IsFallback(k.Cat))
                {
                    k.Pin.m_icon = sprite;
                    k.Fallback = false;
                }
                else left = true;
            }
            if (left && ++_fallbackTries >= 8) left = false;
            _fallbackLeft = left;
        }

        /// <summary>
        /// The reference is cleared first, so the place counts as hidden even if RemovePin throws.
        /// </summary>
        private static void Hide(Minimap mm, Known k)
        {
            Minimap.PinData pin = k.Pin;
            k.Pin = null;
            if (pin == null) return;
            Own.Remove(pin);
            try
            {
                if (mm != null) mm.RemovePin(pin);
            }
            catch { }
        }

        /// <summary>
        /// GetValue returns the Minimap's own list object, so removals through RemovePin can change
        /// it while it is being walked.
        /// </summary>
        private static List<Minimap.PinData> GamePins(Minimap mm)
        {
            return PinsField != null && mm != null ? PinsField.GetValue(mm) as List<Minimap.PinData> : null;
        }

        /// <summary>
        /// Only pins that this class did not add count. The match uses horizontal distance,
        /// strictly below spacing.
        /// </summary>
        private static bool ForeignPinNear(Minimap mm, Vector3 at, float spacing)
        {
            List<Minimap.PinData> pins = GamePins(mm);
            if (pins == null) return false;
            float sq = spacing * spacing;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (Own.Contains(pin)) continue;
                Vector3 pos = pin.m_pos;
                float dx = pos.x - at.x;
                float dz = pos.z - at.z;
                if (dx * dx + dz * dz < sq) return true;
            }
            return false;
        }

        /// <summary>Removes the player's own unnamed marker pins lying right on this spot.</summary>
        private static void TakeOverOldPin(Minimap mm, Vector3 at)
        {
            List<Minimap.PinData> pins = GamePins(mm);
            if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = pins[i];
                if (Own.Contains(pin) || !pin.m_save || !string.IsNullOrEmpty(pin.m_name)) continue;
                if (pin.m_type != Minimap.PinType.Icon2 && pin.m_type != Minimap.PinType.Icon4) continue;
                float dx = pin.m_pos.x - at.x;
                float dz = pin.m_pos.z - at.z;
                if (dx * dx + dz * dz > 2.25f) continue;
                try { mm.RemovePin(pin); }
                catch { }
            }
        }

        /// <summary>Replaces the game's saved boss pins with boss places of this class.</summary>
        private static void AdoptBossPins(Minimap mm)
        {
            List<Minimap.PinData> pins = GamePins(mm);
            if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = pins[i];
                if (pin == null || Own.Contains(pin) || pin.m_type != Minimap.PinType.Boss || !pin.m_save) continue;
                Vector3 pos = pin.m_pos;
                string name = pin.m_name;
                try { mm.RemovePin(pin); }
                catch { continue; }
                if (!KnownNear(PinCat.Boss, pos, 2f)) AddKnown(PinCat.Boss, pos, name);
            }
            // Set so the next Reconcile shows the adopted places as pins of this class.
            _dirty = true;
        }

        /// <summary>
        /// Scans the argument array for its first Vector3 and first PinType. Only a Boss type
        /// counts, and the position itself is not used. It requests adoption and zeroes _next so
        /// the next Tick runs at once.
        /// </summary>
        internal static void OnDiscover(Minimap mm, object[] args)
        {
            if (mm == null || args == null || !AdminOn(PinCat.Boss)) return;
            bool hasPos = false;
            bool hasType = false;
            Minimap.PinType type = Minimap.PinType.None;
            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                if (arg is Vector3 && !hasPos)
                {
                    hasPos = true;
                }
                else if (arg is Minimap.PinType && !hasType)
                {
                    type = (Minimap.PinType)arg;
                    hasType = true;
                }
            }
            if (!hasPos || !hasType || type != Minimap.PinType.Boss) return;
            _adopt = true;
            _next = 0f;
        }

        #region AutoPins resume

        private static string StorePath(string key)
        {
            return Path.Combine(ModPaths.Sub("AutoPins"), key + ".txt");
        }

        /// <summary>World and character together.</summary>
        private static string MakeKey(Player p)
        {
            string world = "";
            try { if (ZNet.instance != null) world = ZNet.instance.GetWorldName(); }
            catch { }
            string who = "";
            try { who = p.GetPlayerName(); }
            catch { }
            StringBuilder sb = new StringBuilder();
            string raw = world + "_" + who;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "world";
        }

        /// <summary>
        /// The previous key's store is written before the switch, and the discovered bits restart
        /// from zero. Lines are either "#kind|Category" or "Category|x|y|z" with an optional name
        /// field. Malformed lines and non-persistent categories are skipped. If reading throws
        /// partway, a warning is logged and places already read stay.
        /// </summary>
        private static void EnsureStore(Player p)
        {
            string key = MakeKey(p);
            if (key == _storeKey) return;
            FlushStore(Time.unscaledTime, true);
            _storeKey = key;
            _storeDirty = false;
            _disc = 0ul;
            try
            {
                string path = StorePath(key);
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('|');
                    // A "#kind" line only restores a discovered bit. An unknown category name is
                    // ignored.
                    if (f.Length == 2 && f[0] == "#kind")
                    {
                        try
                        {
                            PinCat fk = (PinCat)Enum.Parse(typeof(PinCat), f[1]);
                            if (fk != PinCat.None) _disc |= 1ul << (int)fk;
                        }
                        catch { }
                        continue;
                    }
                    if (f.Length < 4) continue;
                    PinCat c;
                    try { c = (PinCat)Enum.Parse(typeof(PinCat), f[0]); }
                    catch { continue; }
                    if (c == PinCat.None || !PinCats.Persistent(c)) continue;
                    float x, y, z;
                    if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                    if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    Vector3 pos = new Vector3(x, y, z);
                    // A place within 1 m of one already known for the category is not loaded
                    // twice.
                    if (KnownNear(c, pos, 1f)) continue;
                    AddKnown(c, pos, f.Length > 4 ? f[4] : "");
                }
                // AddKnown marks the store dirty for every loaded place, so this undoes that,
                // while _dirty makes Reconcile show what was loaded.
                _storeDirty = false;
                _dirty = true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Auto pins: the file of discovered places could not be read: " + e.Message);
            }
        }

        /// <summary>Writes the known places once every five seconds at most, which is
        /// often enough that little is lost to a crash, and rarely enough that sitting
        /// somewhere long is not a stream of disk writes.</summary>
        private static void FlushStore(float now, bool force)
        {
            // With force, a write happens regardless of the five-second gap, as on a session or
            // key change.
            if (!_storeDirty || _storeKey == null) return;
            if (!force && now < _nextSave) return;
            _nextSave = now + 5f;
            // Cleared before writing, and set again in the catch so a failed write is retried no
            // sooner than five seconds later.
            _storeDirty = false;
            try
            {
                Directory.CreateDirectory(ModPaths.Sub("AutoPins"));
                StringBuilder sb = new StringBuilder();
                for (int i = 1; i < Kinds; i++)
                    if ((_disc & (1ul << i)) != 0ul)
                        sb.Append("#kind|").Append(((PinCat)i).ToString()).Append('\n');
                for (int i = 0; i < KnownList.Count; i++)
                {
                    Known k = KnownList[i];
                    if (!PinCats.Persistent(k.Cat)) continue;
                    // '|' and line breaks in the name would break the field and line split on
                    // reading, so they become spaces.
                    string n = (k.Name ?? "").Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ');
                    // The "R" format with the invariant culture lets EnsureStore parse back the
                    // same float values.
                    sb.Append(k.Cat.ToString()).Append('|')
                      .Append(k.Pos.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(k.Pos.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(k.Pos.z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(n).Append('\n');
                }
                File.WriteAllText(StorePath(_storeKey), sb.ToString());
            }
            catch (Exception e)
            {
                _storeDirty = true;
                Plugin.Warn("Auto pins: the file of discovered places could not be written: " + e.Message);
            }
        }

        #endregion

        // ---------------------------------------------------------- objects

        /// <summary>True when an object of this category still stands at or near the place;
        /// moveTo is then the nearest one.</summary>
        private static bool StillThere(PinCat cat, Vector3 at, out Vector3 moveTo)
        {
            // Within 4 m (16 squared) an object counts as the place itself and moveTo stays at the
            // place. Otherwise the nearest live object must lie within spacing. With plant spacing
            // 6 and objects at 5 m and 12 m, bestSq is 25, which is below 36, so it returns true
            // and moveTo becomes the 5 m object.
            moveTo = at;
            float bestSq = float.MaxValue;
            float spacing = SpacingOf(cat);
            List<Entry> list = ByCat[(int)cat];
            for (int i = 0; i < list.Count; i++)
            {
                Entry e = list[i];
                if (e.Target == null) continue;
                Vector3 pos = e.Target.transform.position;
                float dx = pos.x - at.x;
                float dz = pos.z - at.z;
                float sq = dx * dx + dz * dz;
                if (sq < 16f) return true;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    moveTo = pos;
                }
            }
            return bestSq < spacing * spacing;
        }

        /// <summary>The ore category of an object, read from the drop table in the named field.</summary>
        internal static PinCat OreCategory(object owner, string fieldName)
        {
            try
            {
                System.Type type = owner.GetType();
                System.Reflection.FieldInfo field;
                if (!FieldCache.TryGetValue(type, out field))
                {
                    field = AccessTools.Field(type, fieldName);
                    FieldCache[type] = field;
                }
                DropTable table = field != null ? field.GetValue(owner) as DropTable : null;
                if (table == null || table.m_drops == null) return PinCat.None;
                for (int i = 0; i < table.m_drops.Count; i++)
                {
                    GameObject item = table.m_drops[i].m_item;
                    if (item == null) continue;
                    PinCat c = OreOfName(item.name);
                    if (c != PinCat.None) return c;
                }
            }
            catch { }
            return PinCat.None;
        }

        /// <summary>
        /// Order matters: exact names are checked first, then the "Flametal" prefix, then any name
        /// ending in "Ore" falls to OreOther. "GoldOre" therefore maps to Bloodgold before the
        /// suffix rule is reached.
        /// </summary>
        private static PinCat OreOfName(string name)
        {
            if (string.IsNullOrEmpty(name)) return PinCat.None;
            if (name == "CopperOre" || name == "CopperScrap") return PinCat.Copper;
            if (name == "TinOre") return PinCat.Tin;
            if (name == "IronScrap" || name == "IronOre") return PinCat.Iron;
            if (name == "SilverOre") return PinCat.Silver;
            if (name == "Obsidian") return PinCat.Obsidian;
            if (name.StartsWith("Flametal", StringComparison.Ordinal)) return PinCat.Flametal;
            if (name == "BlackMarble") return PinCat.BlackMarble;
            if (name == "GoldOre") return PinCat.Bloodgold;
            if (name.EndsWith("Ore", StringComparison.Ordinal)) return PinCat.OreOther;
            return PinCat.None;
        }

        /// <summary>
        /// Matches whole names, case-sensitively. Several spellings share one category, and any
        /// other name gives None.
        /// </summary>
        internal static PinCat PlantOfName(string item)
        {
            if (string.IsNullOrEmpty(item)) return PinCat.None;
            switch (item)
            {
                case "Raspberry":
                    return PinCat.Raspberry;
                case "Blueberries":
                case "Blueberry":
                    return PinCat.Blueberry;
                case "Cloudberry":
                    return PinCat.Cloudberry;
                case "Thistle":
                    return PinCat.Thistle;
                case "Dandelion":
                    return PinCat.Dandelion;
                case "Fiddleheadfern":
                    return PinCat.Fiddlehead;
                case "MushroomSmokePuff":
                    return PinCat.SmokePuff;
                case "Lingonberry":
                    return PinCat.Lingonberry;
                case "Mushroom":
                case "MushroomYellow":
                case "MushroomBlue":
                case "MushroomMagecap":
                case "Magecap":
                case "JotunPuffs":
                    return PinCat.Mushroom;
            }
            return PinCat.None;
        }
    }
}
