/*
 * Pins world targets on the minimap automatically and remembers them. Targets are registered by
 * instance id and grouped per category. A once-per-second Tick pins nearby ones, while external
 * hooks pin targets that are struck, used, or entered as dungeons. Marks live in KnownList: single
 * marks hold one position, while ore, plant and farm marks are clustered patches of member
 * positions. Reconcile keeps the drawn pins in step with the config and map-filter switches.
 * Persistent single marks go to a text file per world and character. Patches go into the player's
 * custom data, loaded through EnsureStore, which Tick must run before anything can be saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal static class AutoPins
    {
        /// <summary>
        /// One registered world target. Id is its instance id and the key in ById. Pinned is set
        /// once the target has been placed or claimed, and is cleared again only by RearmAt or
        /// TryRemoveOwn.
        /// </summary>
        private sealed class Entry
        {
            internal Component Target;
            internal PinCat Cat;
            internal bool Pinned;
            internal int Id;
        }
        /// <summary>
        /// One mark, placed or remembered. Single marks use only Pos, Name and Pin. Patch marks
        /// also hold Members, whose bounding box MinX..MaxZ is kept by ResetBox, Join and
        /// RebuildBox. Kinds runs parallel to Members, one byte per planting, and only farm patches
        /// have it. IconSig caches the last composite icon choice. ScaledEl and ScaledFor record
        /// which element last got which scale, so the scale is not reapplied each step.
        /// </summary>
        private sealed class Known
        {
            internal PinCat Cat;
            internal Vector3 Pos;
            internal Minimap.PinData Pin;
            internal string Name = "";
            internal List<Vector3> Members;
            internal List<byte> Kinds;
            internal long IconSig;
            internal float MinX, MaxX, MinZ, MaxZ;
            internal bool Fallback;
            internal float Scale = 1f;
            internal Transform ScaledEl;
            internal float ScaledFor;
        }
        /// <summary>
        /// Indexed by (int)PinCat. Slot 0, the None category, stays null, so every loop over it
        /// starts at 1.
        /// </summary>
        private static readonly List<Entry>[] ByCat = MakeLists();
        /// <summary>
        /// Near-mode entries still waiting to be pinned. Tick scans it backwards and drops entries
        /// that are pinned or destroyed.
        /// </summary>
        private static readonly List<Entry> Watch = new List<Entry>(32);
        /// <summary>
        /// Lets Register ignore a target it already holds, and lets Interacted find an entry from
        /// the component that was hit.
        /// </summary>
        private static readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>(512);
        private static readonly List<Known> KnownList = new List<Known>(64);
        /// <summary>
        /// Pins created by this class. ForeignPinNear, TakeOverOldPin and AdoptBossPins skip these,
        /// so they only act on other pins.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> Own = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Per-category mark counts, rebuilt by Recount on every step and read through CountOf.
        /// </summary>
        private static readonly int[] Counts = new int[37];
        /// <summary>
        /// Per-type cache of the drop-table field that OreCategory reads, including a null result
        /// when the field is missing.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> FieldCache = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Reflection handle to Minimap's pin list. GamePins returns null when it cannot be
        /// resolved, and the code that uses it then does nothing.
        /// </summary>
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        private static float _nextPrune;
        /// <summary>
        /// Last position seen outside an interior. EnteredDungeon searches from here, and _hasOut
        /// says whether it has been set this session.
        /// </summary>
        private static Vector3 _lastOut;
        private static bool _hasOut;
        private static bool _wasInside;
        /// <summary>
        /// The map this session's state belongs to. A different Minimap.instance triggers
        /// ResetSession, and Swung and Interacted refuse to act until Tick has adopted the current
        /// map.
        /// </summary>
        private static Minimap _map;
        /// <summary>
        /// Earliest unscaled time of the next Tick step. OnDiscover zeroes it to force an immediate
        /// step.
        /// </summary>
        private static float _next;
        private static bool _bossWas;
        /// <summary>
        /// Key of the loaded text store. While it is null, FlushStore writes nothing.
        /// </summary>
        private static string _storeKey;
        private static bool _storeDirty;
        private static float _nextSave;
        private static bool _zoneOn;
        private static float _nextJudge;
        private static FieldInfo _iconElementField;
        private static PropertyInfo _imageSprite;
        /// <summary>
        /// Player object the store key was built for. A new player object forces MakeKey to run
        /// again.
        /// </summary>
        private static Player _keyPlayer;
        /// <summary>
        /// Custom-data key that was current when patches were loaded. SaveToCharacter writes only
        /// under this same key.
        /// </summary>
        private static string _charKey;
        /// <summary>
        /// Forces Reconcile to walk every mark even when the shown-category mask has not changed.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Requests AdoptBossPins on the next step while bosses are switched on.
        /// </summary>
        private static bool _adopt = true;
        /// <summary>
        /// Spacing for single marks, and the ore spacing when no config entry exists.
        /// </summary>
        private const float PlaceSpacing = 20f;
        /// <summary>
        /// Used as the default plant spacing, the radius around the player in which patch members
        /// are re-checked, and the pruning interval in seconds.
        /// </summary>
        private const float JudgeRange = 10f;
        /// <summary>
        /// Largest extent, along x and along z separately, that a patch's box may reach.
        /// </summary>
        private const float PatchSpan = 60f;
        /// <summary>
        /// Cap on proximity pins placed in one Tick step. Entries over the cap are simply retried
        /// on a later step.
        /// </summary>
        private const int MaxPerStep = 12;
        /// <summary>
        /// Member counts at which wild-plant and farm patch icons are drawn larger. See SizeOf.
        /// </summary>
        private const int WildBig = 3;
        private const int FarmBig = 10;
        /// <summary>
        /// Horizontal radius around the last outside position in which a dungeon target counts as
        /// the entrance just used.
        /// </summary>
        private const float EnterRange = 30f;
        /// <summary>
        /// Upper bound on the radius of the foreign-pin check. The check uses the smaller of this
        /// and the category spacing.
        /// </summary>
        private const float ForeignClear = 8f;
        /// <summary>
        /// Compared against PinCats.Group results.
        /// </summary>
        private const int GroupOre = 1;
        private const int GroupPlant = 2;
        private const int GroupDungeon = 3;
        private const int GroupFarm = 4;
        /// <summary>
        /// Compared against PinCats.ModeOf. Near targets are pinned by proximity in Tick, inside
        /// targets by entering an interior, and strike targets through Swung or Interacted.
        /// </summary>
        private const int ModeNear = 0;
        private const int ModeInside = 1;
        private const int ModeStrike = 2;
        /// <summary>
        /// Decides whether a wild-plant kind counts as a planting for the farm patches. Anything
        /// without a Piece, and any exception, counts as not placed.
        /// </summary>
        private static bool PlacedByPlayer(Component c)
        {
            try
            {
                var p = c != null ? c.GetComponent<Piece>() : null;
                return p != null && p.IsPlacedByPlayer();
            }
            catch { return false; }
        }
        /// <summary>
        /// Config entries may be null, for example before config binding, so fixed defaults stand
        /// in.
        /// </summary>
        private static float OreSpacing => Cfg.AutoPinOreSpacing == null ? PlaceSpacing : Cfg.AutoPinOreSpacing.Value;
        private static float PlantSpacing => Cfg.AutoPinPlantSpacing == null ? JudgeRange : Cfg.AutoPinPlantSpacing.Value;

        /// <summary>
        /// Builds one list per category index 1..36. Index 0 is left null.
        /// </summary>
        private static List<Entry>[] MakeLists()
        {
            var a = new List<Entry>[37];
            for (int i = 1; i < a.Length; i++) a[i] = new List<Entry>(i >= 22 ? 128 : 16);
            return a;
        }
        /// <summary>
        /// Removes in O(1) by moving the last item into slot i, which changes the order. Callers
        /// walk backwards, so the moved item has already been visited.
        /// </summary>
        private static void SwapRemove(List<Entry> l, int i)
        {
            int last = l.Count - 1; l[i] = l[last]; l.RemoveAt(last);
        }

        // ------------------------------------------------------------------
        // A category is on when the pins are on and its own switch is on.
        // ------------------------------------------------------------------
        internal static bool AdminOn(PinCat c)
        {
            // With None, or with the master switch missing or off, every category reports off.
            if (c == PinCat.None || Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return false;
            // Group switches are checked first. Runestone and Boss are only reached when the
            // category is in none of the four groups.
            switch (PinCats.Group(c))
            {
                case GroupDungeon: return Cfg.AutoPinDungeons != null && Cfg.AutoPinDungeons.Value;
                case GroupOre: return Cfg.AutoPinOres != null && Cfg.AutoPinOres.Value;
                case GroupPlant: return Cfg.AutoPinPlants != null && Cfg.AutoPinPlants.Value;
                case GroupFarm: return Cfg.AutoPinFarms != null && Cfg.AutoPinFarms.Value;
            }
            if (c == PinCat.Runestone) return Cfg.AutoPinRunestones != null && Cfg.AutoPinRunestones.Value;
            if (c == PinCat.Boss) return Cfg.AutoPinBosses != null && Cfg.AutoPinBosses.Value;
            return false;
        }

        // Switched on, and shown by the map filter.
        private static bool Wanted(PinCat c) { return AdminOn(c) && MapLegend.IsShown(c); }

        // True while any category is switched on, so the legend has rows to offer.
        internal static bool LegendActive
        {
            get
            {
                if (Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return false;
                // Any single enabled category is enough.
                for (int i = 1; i < 37; i++) if (AdminOn((PinCat)i)) return true;
                return false;
            }
        }
        internal static int CountOf(PinCat c) { return Counts[(int)c]; }

        // ------------------------------------------------------------------
        // Learning.
        // ------------------------------------------------------------------
        internal static void Register(Component target, PinCat cat)
        {
            // The first registration of a target wins. A later call with another category for the
            // same instance id is ignored.
            if (target == null || cat == PinCat.None) return;
            int id = target.GetInstanceID();
            if (ById.ContainsKey(id)) return;
            var e = new Entry { Target = target, Cat = cat, Id = id };
            ById[id] = e;
            ByCat[(int)cat].Add(e);
            // Only near-mode targets are polled each step. The other modes wait for their own
            // hook.
            if (PinCats.ModeOf(cat) == ModeNear) Watch.Add(e);
        }

        // ------------------------------------------------------------------
        // The heartbeat.
        // ------------------------------------------------------------------
        internal static void Tick()
        {
            // Unscaled time keeps the once-per-second pace independent of game time scale and
            // pause.
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 1f;
            // A new session building a new map: the old pin objects are gone, so
            // everything this class believes is still pinned has to be re-asked.
            Minimap mm = Minimap.instance;
            if (mm != _map) ResetSession(mm);
            // Nothing below runs without both a map and a local player. The session reset above
            // still happens.
            Player p = Player.m_localPlayer;
            if (mm == null || p == null) return;
            // Must precede Reconcile and FlushStore, since it loads the marks they act on and sets
            // the key FlushStore needs.
            EnsureStore(p);
            bool on = Cfg.AutoPinsOn != null && Cfg.AutoPinsOn.Value;
            bool bosses = AdminOn(PinCat.Boss);
            // Turning the boss switch on re-requests adoption, so saved boss pins made while it
            // was off are taken over.
            if (bosses != _bossWas)
            {
                _bossWas = bosses;
                if (bosses) _adopt = true;
            }
            if (_adopt && bosses) { _adopt = false; AdoptBossPins(mm); }
            // Runs even with the master switch off, so that every drawn pin is hidden.
            Reconcile(mm, on);
            if (_fallbackLeft) RefreshFallbackIcons(now);
            Recount();
            FlushStore(now, false);

            // justEntered needs the previous step to have been outside with a known outside
            // position. _lastOut is only refreshed outside, so on entry it still holds the spot
            // from the step before.
            bool inside = p.InInterior();
            bool justEntered = inside && !_wasInside && _hasOut;
            _wasInside = inside;
            Vector3 pos = p.transform.position;
            if (!inside) { _lastOut = pos; _hasOut = true; }
            // With the master switch off, only the bookkeeping above runs.
            if (!on) return;
            if (justEntered) EnteredDungeon(mm, _lastOut);
            // No proximity pinning or patch judging happens while the player is inside an
            // interior.
            if (inside) return;

            PruneDead(now);
            float range = Cfg.AutoPinRange.Value;
            int placed = 0;
            // Whether a ward is hiding plant pins anywhere, tested once for the
            // whole step rather than once per candidate.
            _zoneOn = WardSystem.AnyHidesPlantPins();
            // Destroyed and already pinned entries are still cleared after MaxPerStep is reached.
            // Only the placing stops.
            for (int i = Watch.Count - 1; i >= 0; i--)
            {
                Entry e = Watch[i];
                if (e.Target == null || e.Pinned) { SwapRemove(Watch, i); continue; }
                if (placed >= MaxPerStep) continue;
                // Cheap early skip when neither the entry's category nor the farm group is
                // tracked. The exact row is checked again once planted is known.
                if (!Tracks(e.Cat) && !Tracks(PinCat.Farm)) continue;
                // Squared horizontal distance is compared to the smaller of the config range and
                // the category's own limit. Example: a range of 50 and a category limit of 30 give
                // 30, so a target at dx 20, dz 25 (1025 > 900) is skipped.
                float limit = Mathf.Min(range, PinCats.NearLimit(e.Cat));
                Vector3 t = e.Target.transform.position;
                float dx = t.x - pos.x, dz = t.z - pos.z;
                if (dx * dx + dz * dz > limit * limit) continue;
                if (Mathf.Abs(t.y - pos.y) > 100f) continue;
                // A farm-group kind, or a wild plant placed by the player, counts as a planting.
                // Plantings go into a Farm patch and are filtered by their FarmRow.
                bool planted = PinCats.Group(e.Cat) == GroupFarm
                               || (PinCats.Group(e.Cat) == GroupPlant && PlacedByPlayer(e.Target));
                if (planted ? !Tracks(FarmRow(e.Cat)) : !Tracks(e.Cat)) continue;
                if (_zoneOn && InNoPinZone(planted ? PinCat.Farm : e.Cat, t)) continue;
                // The entry is marked and removed before Place, so a Place that declines, for a
                // duplicate or a foreign pin, still leaves it pinned. Only successful places count
                // toward MaxPerStep.
                e.Pinned = true;
                SwapRemove(Watch, i);
                if (planted) { if (Place(mm, PinCat.Farm, t, e.Cat)) placed++; }
                else if (Place(mm, e.Cat, t)) placed++;
            }
            JudgePatches(mm, pos, now);
        }

        // ------------------------------------------------------------------
        // Patches.
        // ------------------------------------------------------------------
        private static bool IsPatchKind(PinCat c) { int g = PinCats.Group(c); return g == GroupOre || g == GroupPlant || g == GroupFarm; }

        /// <summary>
        /// Collapses the box onto one point. Used when a patch gets its first member.
        /// </summary>
        private static void ResetBox(Known k, Vector3 p)
        { k.MinX = k.MaxX = p.x; k.MinZ = k.MaxZ = p.z; }
        /// <summary>
        /// Also records the planting kind when the patch keeps kinds, and registers that kind as
        /// discovered.
        /// </summary>
        private static void Join(Known k, Vector3 p, PinCat kind)
        {
            k.Members.Add(p);
            if (k.Kinds != null) { k.Kinds.Add((byte)kind); NoteFarmKind(kind, true); }
            if (p.x < k.MinX) k.MinX = p.x; if (p.x > k.MaxX) k.MaxX = p.x;
            if (p.z < k.MinZ) k.MinZ = p.z; if (p.z > k.MaxZ) k.MaxZ = p.z;
        }
        /// <summary>
        /// Needs at least one member. JudgePatches and LoadFromCharacter only call it with a
        /// non-empty list.
        /// </summary>
        private static void RebuildBox(Known k)
        {
            ResetBox(k, k.Members[0]);
            for (int i = 1; i < k.Members.Count; i++)
            {
                Vector3 p = k.Members[i];
                if (p.x < k.MinX) k.MinX = p.x; if (p.x > k.MaxX) k.MaxX = p.x;
                if (p.z < k.MinZ) k.MinZ = p.z; if (p.z > k.MaxZ) k.MaxZ = p.z;
            }
        }
        /// <summary>
        /// Tests the box as it would be with the new point added. Example: a box spanning x 0..50
        /// and a point at x 65 gives an extent of 65, over 60, so the check fails.
        /// </summary>
        private static bool SpanOk(Known k, float x, float z)
        {
            return Mathf.Max(k.MaxX, x) - Mathf.Min(k.MinX, x) <= PatchSpan
                && Mathf.Max(k.MaxZ, z) - Mathf.Min(k.MinZ, z) <= PatchSpan;
        }
        /// <summary>
        /// Same test as SpanOk, applied to the combined boxes of two patches before they merge.
        /// </summary>
        private static bool UnionSpanOk(Known a, Known b)
        {
            return Mathf.Max(a.MaxX, b.MaxX) - Mathf.Min(a.MinX, b.MinX) <= PatchSpan
                && Mathf.Max(a.MaxZ, b.MaxZ) - Mathf.Min(a.MinZ, b.MinZ) <= PatchSpan;
        }
        /// <summary>
        /// Moves the patch's single pin onto the member nearest the centroid rather than the
        /// centroid itself, so the pin sits on a real target. Example: members at x 0, 10 and 40
        /// give a centroid of 16.7, so x 10 is chosen.
        /// </summary>
        private static void Refresh(Minimap mm, Known k)
        {
            int n = k.Members.Count;
            if (n == 0) return;
            float cx = 0f, cz = 0f;
            for (int i = 0; i < n; i++) { cx += k.Members[i].x; cz += k.Members[i].z; }
            cx /= n; cz /= n;
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                float dx = k.Members[i].x - cx, dz = k.Members[i].z - cz;
                float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = i; }
            }
            k.Pos = k.Members[best];
            // An existing pin is moved and resized, and a farm pin gets a new composite icon only
            // when its signature has changed. A patch without a pin is drawn if it should be
            // shown.
            if (k.Pin != null)
            {
                k.Pin.m_pos = k.Pos;
                SetPinSize(k);
                if (k.Cat == PinCat.Farm && !k.Fallback)
                {
                    var sig = IconSigOf(k);
                    if (sig != k.IconSig) { k.IconSig = sig; SetPinSprite(k.Pin, IconOf(k)); }
                }
            }
            else if (ShouldShow(k)) Show(mm, k);
        }

        // The up to four planted kinds a patch holds the most of, most first. The
        // icon reads this order, so the symbol drawn first is always the dominant
        // one.
        private static int TopKinds(Known k, PinCat[] top)
        {
            // KindCount is shared scratch indexed by kind byte, so it is cleared on every call.
            int[] cnt = KindCount;
            Array.Clear(cnt, 0, cnt.Length);
            // Only the kinds the player lets show are counted.
            for (int i = 0; i < k.Kinds.Count; i++)
                if (Wanted(FarmRow((PinCat)k.Kinds[i]))) cnt[k.Kinds[i]]++;
            int u = 0;
            // Picks the highest count up to four times, zeroing each winner. Strict > means ties
            // go to the lower kind index. Returns 0 when no held kind is wanted.
            for (; u < 4; u++)
            {
                int best = -1, bm = 0;
                for (int i = 1; i < cnt.Length; i++)
                    if (cnt[i] > bm) { bm = cnt[i]; best = i; }
                if (best < 0) break;
                top[u] = (PinCat)best;
                cnt[best] = 0;
            }
            return u;
        }
        private static long IconSigOf(Known k)
        {
            // Only farm patches with kinds have a signature. Every other mark yields 0.
            if (k.Cat != PinCat.Farm || k.Kinds == null || k.Kinds.Count == 0) return 0;
            var top = TopScratch;
            int u = TopKinds(k, top);
            long sig = u;
            // Packs the count and the ordered kinds in base 64. Example: two kinds a, b give
            // (2*64+a)*64+b. Kind indexes below 37 fit into 6 bits, so differing orders or sets
            // give different signatures.
            for (int i = 0; i < u; i++) sig = sig * 64 + (int)top[i];
            return sig;
        }
        private static Sprite IconOf(Known k)
        {
            if (k.Cat != PinCat.Farm || k.Kinds == null || k.Kinds.Count == 0)
                return PinCats.SpriteOf(k.Cat);
            var top = TopScratch;
            int u = TopKinds(k, top);
            // Falls back to the category's own sprite when no composite can be built, for example
            // when TopKinds returned 0.
            var s = PinCats.Composite(top, u);
            return s != null ? s : PinCats.SpriteOf(k.Cat);
        }

        // Swapping m_icon alone does not repaint a pin already drawn; the image
        // the game built from it gets the sprite too.
        private static void SetPinSprite(Minimap.PinData pin, Sprite sp)
        {
            if (pin == null) return;
            pin.m_icon = sp;
            try
            {
                // The field handle and the sprite property are resolved once and reused. The
                // property is taken from the type of the first element seen, and any reflection
                // error is swallowed.
                if (_iconElementField == null) _iconElementField = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");
                object el = _iconElementField != null ? _iconElementField.GetValue(pin) : null;
                if (el == null) return;
                if (_imageSprite == null)
                    _imageSprite = el.GetType().GetProperty("sprite");
                if (_imageSprite != null) _imageSprite.SetValue(el, sp, null);
            }
            catch { }
        }
        private static float SizeOf(Known k)
        {
            // Single marks have no members and stay at normal size.
            if (k.Members == null) return 1f;
            switch (PinCats.Group(k.Cat))
            {
                // Example: a farm patch with 10 or more plantings is drawn at double size. A
                // wild-plant patch with 3 or more is drawn at 1.5. Ore patches stay at 1.
                case GroupFarm: return k.Members.Count >= FarmBig ? 2f : 1f;
                case GroupPlant: return k.Members.Count >= WildBig ? 1.5f : 1f;
                default: return 1f;
            }
        }
        // Records the size, and applies it once the pin element exists.
        private static void SetPinSize(Known k) { k.Scale = SizeOf(k); ApplyScale(k); }
        private static void ApplyScale(Known k)
        {
            if (k.Pin == null) return;
            var el = k.Pin.m_uiElement;
            // ReferenceEquals avoids Unity's overloaded null test. An element already scaled to
            // the same value is skipped so localScale is not touched each step.
            if (ReferenceEquals(el, null) || (ReferenceEquals(el, k.ScaledEl) && k.ScaledFor == k.Scale)) return;
            // Unity's == reports destroyed objects as null, so a destroyed element is left alone.
            if (el == null) return;
            var want = new Vector3(k.Scale, k.Scale, 1f);
            if (el.localScale != want) el.localScale = want;
            k.ScaledEl = el; k.ScaledFor = k.Scale;
        }
        // Re-applies the recorded size to the pins already on the map.
        internal static void ApplyScales()
        {
            // Only pins with a non-default scale are visited. ApplyScale's own check keeps repeat
            // calls cheap.
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k.Pin != null && k.Scale != 1f) ApplyScale(k);
            }
        }

        private static bool PlacePatch(Minimap mm, PinCat cat, Vector3 t, PinCat kind)
        {
            // The pin-free zone for this kind stops a new mark here too.
            if (InNoPinZone(cat, t)) return false;
            // NearPatches is shared scratch and is cleared on every exit path.
            float sp = SpacingOf(cat);
            float spSq = sp * sp;
            NearPatches.Clear();
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k.Cat != cat || k.Members == null) continue;
                // Quick box test widened by the spacing, before the per-member distance loop.
                if (t.x < k.MinX - sp || t.x > k.MaxX + sp || t.z < k.MinZ - sp || t.z > k.MaxZ + sp) continue;
                for (int j = 0; j < k.Members.Count; j++)
                {
                    float dx = k.Members[j].x - t.x, dz = k.Members[j].z - t.z;
                    float d = dx * dx + dz * dz;
                    // 0.09 is 0.3 squared. A member within 0.3 units of t means this spot is
                    // already in a patch, so nothing is added.
                    if (d < 0.09f) { NearPatches.Clear(); return false; } // duplicate
                    if (d < spSq) { NearPatches.Add(k); break; }
                }
            }
            Known best = null;
            for (int i = 0; i < NearPatches.Count; i++)
                if (SpanOk(NearPatches[i], t.x, t.z)) { best = NearPatches[i]; break; }
            if (best == null)
            {
                // A pin that is not ours sitting right on this spot already marks
                // it, so no new ore spot is added.
                if (PinCats.Group(cat) == GroupOre && ForeignPinNear(mm, t, Mathf.Min(sp, ForeignClear)))
                { NearPatches.Clear(); return false; }
                // A new patch, starting with the kind of its first planting.
                best = AddKnown(cat, t, "", true);
                best.Members = new List<Vector3>(8);
                // Only Farm patches keep a per-member kind list. Ore and wild-plant patches leave
                // Kinds null.
                if (cat == PinCat.Farm) { best.Kinds = new List<byte>(8) { (byte)kind }; NoteFarmKind(kind, true); }
                ResetBox(best, t);
                best.Members.Add(t);
            }
            else
            {
                // Join the patch this close to, and any other patch standing
                // within reach, as long as the whole thing still fits one clump.
                Join(best, t, kind);
                // Other nearby patches are merged into best when the combined box fits. Their
                // members join with their own kinds, and their pins and marks are dropped.
                for (int i = 0; i < NearPatches.Count; i++)
                {
                    Known k = NearPatches[i];
                    if (k == best || !UnionSpanOk(best, k)) continue;
                    for (int j = 0; j < k.Members.Count; j++)
                        Join(best, k.Members[j], k.Kinds != null ? (PinCat)k.Kinds[j] : kind);
                    Hide(mm, k);
                    KnownList.Remove(k);
                }
            }
            NearPatches.Clear();
            // Positions the pin, or draws it if shown.
            Refresh(mm, best);
            return true;
        }
        private static void JudgePatches(Minimap mm, Vector3 pos, float now)
        {
            // Runs at most every 3 seconds, and only from Tick while outside.
            if (now < _nextJudge) return;
            _nextJudge = now + 3f;
            const float refindR2 = JudgeRange * JudgeRange;
            // Fills Hiders with the wards currently hiding plant pins. BoxNearHider and InHider
            // read it.
            WardSystem.CollectPlantHiders(Hiders);
            // Walks backwards so a patch emptied here can be removed at ki without skipping one.
            for (int ki = KnownList.Count - 1; ki >= 0; ki--)
            {
                Known k = KnownList[ki];
                if (k.Members == null) continue;
                bool changed = false;
                // Computed once per patch, so the per-member ward test runs only for plant and
                // farm patches whose box reaches a hiding ward.
                bool mayHide = Hiders.Count > 0 && IsPlantPatch(k) && BoxNearHider(k);
                for (int i = k.Members.Count - 1; i >= 0; i--)
                {
                    Vector3 m = k.Members[i];
                    PinCat mk = k.Kinds != null ? (PinCat)k.Kinds[i] : k.Cat;
                    // A memory inside a ward is a planting the ward now hides: it is
                    // dropped, and its spot re-armed so it is found again once the
                    // ward no longer hides it.
                    if (mayHide && InHider(m)) { RearmAt(mk, m); k.Members.RemoveAt(i); if (k.Kinds != null) k.Kinds.RemoveAt(i); changed = true; continue; }
                    float dx = m.x - pos.x, dz = m.z - pos.z;
                    // Only members within JudgeRange (10) of the player are checked against live
                    // targets, since more distant targets may not be loaded.
                    if (dx * dx + dz * dz > refindR2) continue;
                    Vector3 refind;
                    // A member with no live target near it is forgotten. One whose target is found
                    // slightly off is moved onto it.
                    if (!StillThere(mk, m, out refind))
                    {
                        k.Members.RemoveAt(i);
                        if (k.Kinds != null) k.Kinds.RemoveAt(i);
                        changed = true;
                    }
                    else if ((refind - m).sqrMagnitude > 0.0001f)
                    {
                        k.Members[i] = refind;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // An emptied patch loses its pin and its mark. Otherwise the box is rebuilt,
                    // since a removed or moved member may have been its edge.
                    if (k.Members.Count == 0)
                    {
                        Hide(mm, k);
                        KnownList.RemoveAt(ki);
                    }
                    else
                    {
                        RebuildBox(k);
                        Refresh(mm, k);
                    }
                }
            }
        }
        private static bool IsPlantPatch(Known k) { int g = PinCats.Group(k.Cat); return g == GroupPlant || g == GroupFarm; }
        /// <summary>
        /// True when a ward centre lies within the ward's Bounding distance of the patch box.
        /// </summary>
        private static bool BoxNearHider(Known k)
        {
            for (int i = 0; i < Hiders.Count; i++)
            {
                Vector3 c = Hiders[i].Center; float b = Hiders[i].Bounding;
                if (c.x >= k.MinX - b && c.x <= k.MaxX + b && c.z >= k.MinZ - b && c.z <= k.MaxZ + b) return true;
            }
            return false;
        }
        private static bool InHider(Vector3 p)
        {
            for (int i = 0; i < Hiders.Count; i++)
                if (Hiders[i] != null && Hiders[i].Contains(p, 0f)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Singles.
        // ------------------------------------------------------------------
        private static bool Place(Minimap mm, PinCat cat, Vector3 t)
        { return Place(mm, cat, t, cat); }
        /// <summary>
        /// Patch categories are handed to PlacePatch. Single marks return true only when a new mark
        /// was added.
        /// </summary>
        private static bool Place(Minimap mm, PinCat cat, Vector3 t, PinCat kind)
        {
            if (IsPatchKind(cat)) return PlacePatch(mm, cat, t, kind);
            float sp = SpacingOf(cat);
            // A curiosity of this very kind is already known close by.
            var near = FindKnown(cat, t, sp);
            if (near != null)
            {
                // A piece of the dungeon being found is better information than
                // a vague marker of the dungeon itself: it takes over the pin.
                if (near.Cat == PinCat.Dungeon && cat != PinCat.Dungeon) Retag(near, cat);
                return false;
            }
            // An unnamed pin the game left right here is taken over by this one.
            if (PinCats.TakesOldPins(cat)) TakeOverOldPin(mm, t);
            if (PinCats.Group(cat) != GroupPlant
                && ForeignPinNear(mm, t, Mathf.Min(sp, ForeignClear)))
                return false;
            // The mark is kept even when it is not wanted now. Reconcile draws it once its
            // category is switched on and shown.
            var k = AddKnown(cat, t, "", true);
            if (Wanted(cat)) Show(mm, k);
            return true;
        }

        // ------------------------------------------------------------------
        // Dungeons: the entrance is in one place, what is below it in another,
        // so the entrance nearest to where the player last stood outside is
        // the one pinned.
        // ------------------------------------------------------------------
        private static void EnteredDungeon(Minimap mm, Vector3 from)
        {
            // from is _lastOut. The nearest target of any enabled inside-mode category within 30
            // units horizontally is chosen.
            Entry best = null; float bd = EnterRange * EnterRange;
            for (int i = 1; i < 37; i++)
            {
                PinCat c = (PinCat)i;
                if (PinCats.ModeOf(c) != ModeInside || !AdminOn(c)) continue;
                var l = ByCat[i];
                for (int j = 0; j < l.Count; j++)
                {
                    Entry e = l[j];
                    if (e.Target == null) continue;
                    Vector3 t = e.Target.transform.position;
                    float dx = t.x - from.x, dz = t.z - from.z;
                    float d = dx * dx + dz * dz;
                    if (d < bd) { bd = d; best = e; }
                }
            }
            // Place's FindKnown check keeps repeated entries through the same door from adding a
            // second mark.
            if (best != null) Place(mm, best.Cat, best.Target.transform.position);
        }

        // A tool swing: the nearest unpinned target within reach and in front of
        // the player is pinned.
        internal static void Swung(Vector3 from, Vector3 forward)
        {
            try
            {
                if (Cfg.AutoPinsOn == null || !Cfg.AutoPinsOn.Value) return;
                Minimap mm = Minimap.instance;
                // mm != _map blocks hits before Tick has adopted the current map.
                if (mm == null || mm != _map || Player.m_localPlayer == null) return;
                // Direction is flattened to the ground plane. A straight up or down swing gives no
                // direction and is ignored.
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.0001f) return;
                forward.Normalize();
                Entry best = null;
                // Reach is 6.5 units horizontally and 8 vertically, and the nearest qualifying
                // target wins.
                float bd = 6.5f * 6.5f;
                for (int i = 1; i < ByCat.Length; i++)
                {
                    PinCat c = (PinCat)i;
                    if (PinCats.ModeOf(c) != ModeStrike || !Tracks(c)) continue;
                    var l = ByCat[i];
                    for (int j = 0; j < l.Count; j++)
                    {
                        Entry e = l[j];
                        if (e.Target == null || e.Pinned) continue;
                        Vector3 t = e.Target.transform.position;
                        float dx = t.x - from.x, dz = t.z - from.z;
                        float d = dx * dx + dz * dz;
                        if (d >= bd) continue;
                        if (Mathf.Abs(t.y - from.y) > 8f) continue;
                        float dist = Mathf.Sqrt(d);
                        // Past 1.5 units the target must lie in front. 0.35 is the cosine of the
                        // angle to forward, about 69.5 degrees to either side. Within 1.5 units
                        // any direction counts.
                        if (dist > 1.5f && (dx * forward.x + dz * forward.z) / dist < 0.35f) continue;
                        bd = d;
                        best = e;
                    }
                }
                if (best == null) return;
                // Marked before Place, so a target rejected as a duplicate is not picked again on
                // the next swing.
                best.Pinned = true;
                Place(mm, best.Cat, best.Target.transform.position);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // A target that was used or struck is pinned at once.
        // ------------------------------------------------------------------
        internal static void Interacted(Component c, int mode)
        {
            try
            {
                if (c == null) return;
                Entry e;
                // The hit component may not be the registered one.
                if (!ById.TryGetValue(c.GetInstanceID(), out e))
                {
                    // A struck piece may be registered by the part that drops its loot.
                    var dod = mode == ModeStrike ? c.GetComponent<DropOnDestroyed>() : null;
                    // For a strike, the entry may be registered under the DropOnDestroyed
                    // component's instance id instead.
                    if (dod == null || !ById.TryGetValue(dod.GetInstanceID(), out e)) return;
                }
                // The entry's mode must match the caller's mode, so a use never pins a strike-mode
                // target.
                if (e.Pinned || e.Target == null || PinCats.ModeOf(e.Cat) != mode) return;
                if (!Tracks(e.Cat)) return;
                Minimap mm = Minimap.instance;
                if (mm == null || mm != _map || Player.m_localPlayer == null) return;
                e.Pinned = true;
                Place(mm, e.Cat, e.Target.transform.position);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Pruning: registered targets that no longer exist are forgotten.
        // ------------------------------------------------------------------
        private static void PruneDead(float now)
        {
            // Runs every JudgeRange (10) seconds. Watch is cleaned separately, inside Tick.
            if (now < _nextPrune) return;
            _nextPrune = now + JudgeRange;
            for (int i = 1; i < ByCat.Length; i++)
            {
                List<Entry> l = ByCat[i];
                for (int j = l.Count - 1; j >= 0; j--)
                {
                    Entry e = l[j];
                    // Removed from ById too, so a new object reusing the instance id can register
                    // again.
                    if (e.Target == null) { ById.Remove(e.Id); SwapRemove(l, j); }
                }
            }
        }

        // ------------------------------------------------------------------
        // A patch category's own spacing; everything else uses the place spacing.
        private static float SpacingOf(PinCat c)
        {
            // Plants and farms share the plant spacing, ore has its own, and single marks use
            // PlaceSpacing.
            switch (PinCats.Group(c))
            {
                case GroupPlant:
                case GroupFarm: return PlantSpacing;
                case GroupOre: return OreSpacing;
                default: return PlaceSpacing;
            }
        }

        // ------------------------------------------------------------------
        private static void ResetSession(Minimap mm)
        {
            // Forced flush first, while _storeKey still names the old store.
            FlushStore(Time.unscaledTime, true);
            _map = mm;
            KnownList.Clear();
            Own.Clear();
            Array.Clear(Counts, 0, Counts.Length);
            _storeKey = null;
            _storeDirty = false;
            _charKey = null;
            _dirty = true;
            _adopt = true;
            // Together with _dirty, guarantees the next Reconcile walks every mark.
            _mask = ulong.MaxValue;
            _hasOut = false;
            _wasInside = false;
            // Discovered kinds are reloaded by EnsureStore for the new session.
            _disc = 0UL;
        }

        // The map just restarted; its pin objects belong to the dead one. The
        // places are kept, and re-drawn, because the world did not change.
        internal static void OnMapDataReset()
        {
            // The old pins are only dropped, not removed through the map, since they belong to the
            // restarted map. Reconcile draws new ones because _dirty is set.
            for (int i = 0; i < KnownList.Count; i++) KnownList[i].Pin = null;
            Own.Clear();
            _dirty = true;
            _adopt = true;
        }

        internal static void MarkDirty() { _dirty = true; }

        // ------------------------------------------------------------------
        // Every kind ever found in this world. A fresh world starts with nothing
        // discovered, and a kind's filter row appears when it is first met.
        private static ulong _disc;
        internal static bool Discovered(PinCat c)
        { return AdminOn(c) && (_disc & (1UL << (int)c)) != 0UL; }

        private static Known AddKnown(PinCat cat, Vector3 pos, string name)
        { return AddKnown(cat, pos, name, false); }
        // A mark is added when it is really found, which is the only moment its
        // row may be unlocked; the world record passes false, so an old save never
        // floods its remembered places onto the map before being asked.
        private static Known AddKnown(PinCat cat, Vector3 pos, string name, bool fresh)
        {
            var k = new Known { Cat = cat, Pos = pos, Name = name ?? "" };
            KnownList.Add(k);
            ulong b = 1UL << (int)cat;
            // Farm never gets a bit of its own: its rows are the planted kinds, noted by
            // NoteFarmKind.
            if (cat != PinCat.Farm && (_disc & b) == 0)
            {
                _disc |= b;
                _storeDirty = true;
                // Only real finds reveal a legend row. Loading from disk sets the bit silently.
                if (fresh) MapLegend.Reveal(cat);
            }
            // A mark reaches the world record the moment it is really found, never on
            // the next tick: a session ended inside that tick left the places gone.
            if (PinCats.Persistent(cat)) _storeDirty = true;
            return k;
        }

        // Farms are a group on the map; the filter rows belong to the planted
        // kinds inside it. Other categories filter by themselves.
        internal static PinCat FarmRow(PinCat kind)
        { return PinCats.Group(kind) == GroupFarm ? kind : PinCat.Farm; }
        // Recorded the instant a planted kind is seen, so its row can decide to
        // light up while the patch is still being judged.
        private static void NoteFarmKind(PinCat kind, bool fresh)
        {
            PinCat row = FarmRow(kind);
            ulong b = 1UL << (int)row;
            // Already-known kinds return at once, so repeated plantings do not keep marking the
            // store dirty.
            if ((_disc & b) != 0) return;
            _disc |= b;
            _storeDirty = true;
            if (fresh) MapLegend.Reveal(row);
        }

        private static bool ShouldShow(Known k)
        {
            // Single marks, ore and wild-plant patches follow their own category's switch.
            if (k.Cat != PinCat.Farm || k.Kinds == null || k.Kinds.Count == 0)
                return Wanted(k.Cat);
            // A planted patch shows while any of its kinds is on.
            for (int i = 0; i < k.Kinds.Count; i++)
                if (Wanted(FarmRow((PinCat)k.Kinds[i]))) return true;
            return false;
        }

        private static bool KnownNear(PinCat cat, Vector3 at, float spacing)
        { return FindKnown(cat, at, spacing) != null; }
        private static Known FindKnown(PinCat cat, Vector3 at, float spacing)
        {
            float sp2 = spacing * spacing;
            // Dungeon categories match each other, so any dungeon mark within spacing blocks or
            // finds another dungeon kind.
            bool dun = PinCats.IsDungeon(cat);
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k.Cat != cat && !(dun && PinCats.IsDungeon(k.Cat))) continue;
                float dx = k.Pos.x - at.x, dz = k.Pos.z - at.z;
                // Compares against the mark's pin position, Pos, not every patch member, and
                // returns the first match in list order.
                if (dx * dx + dz * dz < sp2) return k;
            }
            return null;
        }

        // Promote a dungeon pin in place: same position, same pin, only the
        // kind - and with it the drawn icon - changes.
        private static void Retag(Known k, PinCat cat)
        {
            // Store and Reconcile are flagged, so the new category is saved and filtered.
            k.Cat = cat;
            _storeDirty = true;
            _dirty = true;
            ulong b = 1UL << (int)cat;
            // The first mark of a kind unlocks its row, even when the pin that
            // brings it is already drawn and so AddKnown is never called.
            if ((_disc & b) == 0) { _disc |= b; MapLegend.Reveal(cat); }
            if (k.Pin == null) return;
            // The icon is set on the data only. A fallback icon is queued for
            // RefreshFallbackIcons.
            k.Pin.m_icon = PinCats.SpriteOf(cat);
            k.Fallback = PinCats.IsFallback(cat);
            if (k.Fallback) { _fallbackLeft = true; _fallbackTries = 0; }
        }
        private static void Recount()
        {
            Array.Clear(Counts, 0, Counts.Length);
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                // Single marks, ore and wild-plant patches, and any farm patch without kinds count
                // once on their own category.
                if (k.Cat != PinCat.Farm || k.Kinds == null) { Counts[(int)k.Cat]++; continue; }
                // A planted patch counts once on each row of the kinds it holds,
                // not once per planting.
                ulong seen = 0;
                for (int j = 0; j < k.Kinds.Count; j++)
                {
                    PinCat row = FarmRow((PinCat)k.Kinds[j]);
                    ulong bb = 1UL << (int)row;
                    if ((seen & bb) != 0) continue;
                    seen |= bb; Counts[(int)row]++;
                }
            }
        }
        private static void Reconcile(Minimap mm, bool on)
        {
            // One bit per wanted category. With the master switch off the mask is 0, so every mark
            // hides.
            ulong mask = 0;
            if (on)
                for (int i = 1; i < 37; i++) if (Wanted((PinCat)i)) mask |= 1UL << i;
            // Skips the walk when no switch changed and nothing flagged _dirty.
            if (!_dirty && mask == _mask) return;
            _dirty = false;
            _mask = mask;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                bool show = on && ShouldShow(k);
                if (show && k.Pin == null) Show(mm, k);
                else if (!show && k.Pin != null) Hide(mm, k);
                else if (show && k.Cat == PinCat.Farm && !k.Fallback)
                {
                    // A switch turning on reveals kinds never shown through this
                    // patch before; the icon follows. A change between two kinds
                    // that were both already shown leaves it exactly as it was.
                    var sig = IconSigOf(k);
                    if (sig != k.IconSig) { k.IconSig = sig; SetPinSprite(k.Pin, IconOf(k)); }
                }
            }
        }

        private static void Show(Minimap mm, Known k)
        {
            if (k.Pin != null) return;
            // A category whose SavedType is None is passed as not shared.
            var type = PinCats.SavedType(k.Cat);
            bool shared = type != Minimap.PinType.None;
            if (PinCats.TakesOldPins(k.Cat)) TakeOverOldPin(mm, k.Pos);
            // A null result leaves the mark undrawn. Reconcile retries on the next dirty or mask
            // change.
            var pin = PortalPins.AddPin(mm, k.Pos, k.Name, type, shared);
            if (pin == null) return;
            MapIcons.TagAuto(pin);
            // The game's own sprite for this pin type is handed to PinCats before it is replaced
            // with ours.
            PinCats.NotePinSprite(type, pin.m_icon);
            pin.m_icon = IconOf(k);
            // The signature is stored so Reconcile and Refresh can tell when the composite needs
            // redrawing.
            k.IconSig = IconSigOf(k);
            k.Pin = pin;
            SetPinSize(k);
            k.Fallback = PinCats.IsFallback(k.Cat);
            // A new fallback pin resets the retry count, giving all fallback pins another eight
            // rounds.
            if (k.Fallback) { _fallbackLeft = true; _fallbackTries = 0; }
            Own.Add(pin);
        }

        // A pin drawn with a fallback icon is retried every few seconds, up to
        // eight times, until its own icon can be had.
        private static bool _fallbackLeft;
        private static float _nextFallback;
        private static int _fallbackTries;
        private static void RefreshFallbackIcons(float now)
        {
            if (now < _nextFallback) return;
            // Checks every 3 seconds. Pins whose category no longer reports a fallback get their
            // real icon.
            _nextFallback = now + 3f;
            bool still = false;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (!k.Fallback || k.Pin == null) continue;
                if (!PinCats.IsFallback(k.Cat)) { SetPinSprite(k.Pin, IconOf(k)); k.IconSig = IconSigOf(k); k.Fallback = false; continue; }
                still = true;
            }
            // After eight rounds that still left fallback pins, retrying stops until Show or Retag
            // queues another.
            if (still && ++_fallbackTries >= 8) still = false;
            _fallbackLeft = still;
        }

        private static void Hide(Minimap mm, Known k)
        {
            // The mark drops its pin first, so even if RemovePin throws, the mark counts as
            // hidden.
            var pin = k.Pin; k.Pin = null;
            if (pin == null) return;
            Own.Remove(pin);
            try { if (mm != null) mm.RemovePin(pin); }
            catch { }
        }

        private static List<Minimap.PinData> GamePins(Minimap mm)
        {
            if (PinsField == null || mm == null) return null;
            // The map's live list, not a copy. Callers that remove pins while looping walk it
            // backwards.
            return PinsField.GetValue(mm) as List<Minimap.PinData>;
        }
        // A pin that is not ours lies this close.
        private static bool ForeignPinNear(Minimap mm, Vector3 at, float spacing)
        {
            var pins = GamePins(mm); if (pins == null) return false;
            float sp2 = spacing * spacing;
            for (int i = 0; i < pins.Count; i++)
            {
                // Our own pins never count as foreign.
                var p = pins[i]; if (Own.Contains(p)) continue;
                Vector3 at2 = p.m_pos;
                float dx = at2.x - at.x, dz = at2.z - at.z;
                if (dx * dx + dz * dz < sp2) return true;
            }
            return false;
        }
        // Removes unnamed saved icon pins lying right where one of ours goes.
        private static void TakeOverOldPin(Minimap mm, Vector3 at)
        {
            var pins = GamePins(mm); if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var p = pins[i];
                // Only saved, unnamed pins of type Icon2 or Icon4 are taken over. Named or unsaved
                // pins stay.
                if (Own.Contains(p) || !p.m_save || !string.IsNullOrEmpty(p.m_name)) continue;
                bool weak = p.m_type == Minimap.PinType.Icon2 || p.m_type == Minimap.PinType.Icon4;
                if (!weak) continue;
                float dx = p.m_pos.x - at.x, dz = p.m_pos.z - at.z;
                // 2.25 is 1.5 squared, so only pins within 1.5 units horizontally are removed.
                if (dx * dx + dz * dz > 2.25f) continue;
                try { mm.RemovePin(p); } catch { }
            }
        }
        // The bosses are taken over where they are found, ones that outlive the
        // session included - so a mod restart never stacks a second skull over
        // one already saved.
        private static void AdoptBossPins(Minimap mm)
        {
            var pins = GamePins(mm);
            if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var p = pins[i];
                // Each saved boss pin not ours is removed and replaced by a Boss mark that keeps
                // its name.
                if (p == null || Own.Contains(p) || p.m_type != Minimap.PinType.Boss || !p.m_save) continue;
                Vector3 at = p.m_pos; string nm = p.m_name;
                try { mm.RemovePin(p); } catch { continue; }
                // A mark already within 2 units of the pin absorbs it, so repeated adoption does
                // not duplicate bosses.
                if (!KnownNear(PinCat.Boss, at, 2f))
                    AddKnown(PinCat.Boss, at, nm);
            }
            // Reconcile then draws our own pin for the adopted marks.
            _dirty = true;
        }
        // A boss pin reported by the game is taken over on the next step.
        internal static void OnDiscover(Minimap mm, object[] args)
        {
            if (mm == null || args == null || !AdminOn(PinCat.Boss)) return;
            bool hasPos = false, hasT = false; Vector3 pos = Vector3.zero;
            Minimap.PinType pt = Minimap.PinType.None; string nm = "";
            // Arguments are matched by type. Only the first position, the first pin type and the
            // first non-empty string are taken.
            for (int i = 0; i < args.Length; i++)
            {
                object a = args[i];
                if (a is Vector3 && !hasPos) { pos = (Vector3)a; hasPos = true; }
                else if (a is Minimap.PinType && !hasT) { pt = (Minimap.PinType)a; hasT = true; }
                else if (a is string && nm.Length == 0) nm = (string)a;
            }
            if (!hasPos || !hasT || pt != Minimap.PinType.Boss) return;
            _adopt = true; // the pin exists now; take it over at once
            _next = 0f;    // and do not wait out the running step for it
        }

        // ------------------------------------------------------------------
        // The place record: its own file per world and character.
        // ------------------------------------------------------------------
        private static string StorePath(string key)
        { return Path.Combine(ModPaths.Sub("AutoPins"), key + ".txt"); }
        private static string MakeKey(Player p)
        {
            // Each part stays empty if the game throws, so the key falls back to what could be
            // read.
            string world = "";
            try { if (ZNet.instance != null) world = ZNet.instance.GetWorldName(); } catch { }
            string pl = "";
            try { pl = p.GetPlayerName(); } catch { }
            var sb = new StringBuilder();
            string raw = world + "_" + pl;
            // Anything other than a letter, digit, underscore or hyphen becomes '_'. Example:
            // world "My World", player "P1" give "My_World_P1".
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "world";
        }

        // The store is keyed to world and character, so switching either flushes
        // the old record and loads the new one; the key is rebuilt whenever the
        // player object changes.
        private static void EnsureStore(Player p)
        {
            // The same player object with a key already set skips rebuilding the key.
            if (_storeKey != null && ReferenceEquals(p, _keyPlayer)) return;
            _keyPlayer = p;
            string key = MakeKey(p);
            // A new player object with the same world and name keeps the loaded store.
            if (key == _storeKey) return;
            FlushStore(Time.unscaledTime, true);
            _storeKey = key;
            _storeDirty = false;
            // Discovery bits are per store. The patches and legend from the character are loaded
            // before the text file.
            _disc = 0UL;
            LoadFromCharacter(p);
            try
            {
                string f = StorePath(key);
                // FlushStore writes through Background.Run, so Background.Wait is called before
                // the file is read.
                Background.Wait(1000);
                if (!File.Exists(f)) return;
                foreach (string line in File.ReadAllLines(f))
                {
                    // Lines are "#kind|Name" or "Category|x|y|z|name", written by FlushStore.
                    // Malformed lines are skipped one at a time.
                    var parts = line.Split('|');
                    // A kind that was found in this world lights its row.
                    if (parts.Length == 2 && parts[0] == "#kind")
                    {
                        try
                        {
                            var kd = (PinCat)Enum.Parse(typeof(PinCat), parts[1]);
                            if (kd != PinCat.None) _disc |= 1UL << (int)kd;
                        }
                        catch { }
                        continue;
                    }
                    if (parts.Length < 4) continue;
                    PinCat cat;
                    try { cat = (PinCat)Enum.Parse(typeof(PinCat), parts[0]); }
                    catch { continue; }
                    // Marks of kinds that are not kept on disk are dropped.
                    if (cat == PinCat.None || !PinCats.Persistent(cat)) continue;
                    float x, y, z;
                    if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                    if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    var at = new Vector3(x, y, z);
                    // A mark already within 1 unit, for example one from the character data, keeps
                    // this line from adding a duplicate.
                    if (KnownNear(cat, at, 1f)) continue;
                    AddKnown(cat, at, parts.Length > 4 ? parts[4] : "");
                }
                // The AddKnown calls above marked the store dirty. What was just read needs no
                // rewrite.
                _storeDirty = false;
                _dirty = true;
            }
            catch (Exception e)
            { Plugin.Warn("Auto pins: the file of discovered places could not be read: " + e.Message); }
        }
        private static void FlushStore(float now, bool force)
        {
            // Without a loaded key there is no file to write.
            if (!_storeDirty || _storeKey == null) return;
            if (!force && now < _nextSave) return;
            // Without force, writes happen at most every 5 seconds. The dirty flag is cleared
            // before the write and set again if it fails.
            _nextSave = now + 5f;
            _storeDirty = false;
            try
            {
                Directory.CreateDirectory(ModPaths.Sub("AutoPins"));
                var sb = new StringBuilder();
                // Found kinds first.
                for (int i = 1; i < 37; i++)
                    if ((_disc & (1UL << i)) != 0)
                        sb.Append("#kind|").Append(((PinCat)i).ToString()).Append('\n');
                for (int i = 0; i < KnownList.Count; i++)
                {
                    Known k = KnownList[i];
                    if (!PinCats.Persistent(k.Cat)) continue; // never written: no more planting pins on disk
                    // Separators and line breaks are blanked so a name cannot break the line
                    // format that EnsureStore reads.
                    string name = (k.Name ?? "").Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ');
                    // "R" with the invariant culture writes floats so they parse back to the same
                    // value whatever the locale.
                    sb.Append(k.Cat.ToString()).Append('|')
                      .Append(k.Pos.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(k.Pos.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(k.Pos.z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                      .Append(name).Append('\n');
                }
                string path = StorePath(_storeKey);
                string data = sb.ToString();
                // The text is built on the calling thread. Only the file write is moved to the
                // background, using UTF-8 without a byte order mark.
                Background.Run(() =>
                {
                    try { ModPaths.WriteSafe(path, data, new UTF8Encoding(false)); }
                    catch (Exception e) { _storeDirty = true;
                        Plugin.Warn("Auto pins: the file of discovered places could not be written: " + e.Message); }
                });
            }
            catch (Exception e) { _storeDirty = true;
                Plugin.Warn("Auto pins: the file of discovered places could not be written: " + e.Message); }
        }

        // A patch is kept with the character only when it holds something; a
        // farm patch only when each of its plantings knows its kind.
        private static bool Saved(Known k)
        {
            // Single marks have no members, so only non-empty patches pass, with Leviathan
            // excluded.
            if (k.Members == null || k.Members.Count == 0 || k.Cat == PinCat.Leviathan) return false;
            return k.Cat != PinCat.Farm || (k.Kinds != null && k.Kinds.Count == k.Members.Count);
        }

        // Plants and farms are not marked where a ward hides plant pins.
        private static bool InNoPinZone(PinCat cat, Vector3 at)
        {
            int g = PinCats.Group(cat);
            // Only plant and farm categories have such zones. An exception in the ward check
            // counts as no zone.
            if (g != GroupPlant && g != GroupFarm) return false;
            try { return WardSystem.PlantPinsHiddenAt(at); }
            catch { return false; }
        }

        // A patch kind the map filter hides is not searched for at all.
        private static bool Muted(PinCat c)
        {
            int g = PinCats.Group(c);
            // Ore, plant and farm kinds hidden on the map are not searched for. Other categories
            // are still tracked while hidden, and just not drawn.
            return (g == GroupPlant || g == GroupOre || g == GroupFarm) && !MapLegend.IsShown(c);
        }
        private static bool Tracks(PinCat c) { return AdminOn(c) && !Muted(c); }

        // ------------------------------------------------------------------
        // Patches are saved with the character, keyed by the world.
        // ------------------------------------------------------------------
        private static string CharKey()
        {
            try
            {
                // Keyed by the world's numeric id under the character's custom data. Null when no
                // world is loaded.
                if (ZNet.instance == null || ZNet.instance.GetWorldName() == null) return null;
                return "UQOL.Pins." + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }
        private static short Clamp16(float v)
        { return (short)Mathf.Clamp(Mathf.RoundToInt(v), short.MinValue, short.MaxValue); }

        internal static void SaveToCharacter(Player p)
        {
            try
            {
                // Only the local player's own data is written.
                if (p == null || p != Player.m_localPlayer || p.m_customData == null) return;
                string key = CharKey();
                // Writes only under the key loaded this session, so one world's patches never
                // overwrite another's.
                if (key == null || key != _charKey) return;
                p.m_customData[LegendKey] = MapLegend.Export();
                int count = 0;
                for (int i = 0; i < KnownList.Count; i++) if (Saved(KnownList[i])) count++;
                // With nothing worth saving, the old record is deleted rather than left stale. The
                // legend was written already.
                if (count == 0) { p.m_customData.Remove(key); return; }
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms))
                {
                    // Format 2 is a version byte and the patch count. Each patch then has a
                    // category byte, a ushort member count, the origin as three floats, three
                    // shorts per member, and for farms one kind byte per member.
                    w.Write((byte)2);
                    w.Write(count);
                    for (int i = 0; i < KnownList.Count; i++)
                    {
                        Known k = KnownList[i];
                        if (!Saved(k)) continue;
                        int n = Mathf.Min(k.Members.Count, ushort.MaxValue);
                        Vector3 origin = k.Members[0];
                        w.Write((byte)k.Cat);
                        w.Write((ushort)n);
                        w.Write(origin.x); w.Write(origin.y); w.Write(origin.z);
                        // Members as offsets from the first: centimetres across, two
                        // centimetres up.
                        for (int j = 0; j < n; j++)
                        {
                            Vector3 m = k.Members[j];
                            // Example: a member 1.234 east and 0.5 above the origin is stored as
                            // 123 and 25. Offsets beyond about ±327 units across or ±655 up are
                            // clamped.
                            w.Write(Clamp16((m.x - origin.x) * 100f));
                            w.Write(Clamp16((m.y - origin.y) * 50f));
                            w.Write(Clamp16((m.z - origin.z) * 100f));
                        }
                        if (k.Cat == PinCat.Farm && k.Kinds != null && k.Kinds.Count == k.Members.Count)
                            for (int j = 0; j < n; j++) w.Write(k.Kinds[j]);
                    }
                    w.Flush();
                    p.m_customData[key] = Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception e)
            { Plugin.Warn("Auto pins: the patches could not be saved with the character: " + e.Message); }
        }

        private static void LoadFromCharacter(Player p)
        {
            // Cleared first, so a failed load leaves SaveToCharacter disabled for this session.
            _charKey = null;
            string key = CharKey();
            if (key == null || p == null || p.m_customData == null) return;
            _charKey = key;
            string legend;
            // Without a saved legend choice, MapLegend is told there is none.
            if (p.m_customData.TryGetValue(LegendKey, out legend)) MapLegend.Import(legend);
            else MapLegend.NoCharacterChoice();
            string data;
            if (!p.m_customData.TryGetValue(key, out data) || string.IsNullOrEmpty(data)) return;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(data)))
                using (var r = new BinaryReader(ms))
                {
                    int version = r.ReadByte();
                    // Unknown versions are ignored, and the count is bounded before any
                    // allocation.
                    if (version != 1 && version != 2) return;
                    int count = r.ReadInt32();
                    if (count < 0 || count > 500000) return;
                    for (int i = 0; i < count; i++)
                    {
                        int cat = r.ReadByte();
                        int n = r.ReadUInt16();
                        var origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        // A non-finite origin is taken as corrupt data, and reading stops at that
                        // record. Patches read so far stay.
                        if (float.IsNaN(origin.x) || float.IsInfinity(origin.x)
                            || float.IsNaN(origin.y) || float.IsInfinity(origin.y)
                            || float.IsNaN(origin.z) || float.IsInfinity(origin.z)) break;
                        var members = new List<Vector3>(n);
                        for (int j = 0; j < n; j++)
                            members.Add(new Vector3(origin.x + r.ReadInt16() / 100f, origin.y + r.ReadInt16() / 50f, origin.z + r.ReadInt16() / 100f));
                        List<byte> kinds = null;
                        // Version 1 records have no kind bytes, so old farm patches are skipped
                        // below.
                        if (cat == (int)PinCat.Farm && version >= 2)
                        {
                            kinds = new List<byte>(n);
                            for (int j = 0; j < n; j++) kinds.Add(r.ReadByte());
                        }
                        // The whole record is read before validation, so skipping an invalid one
                        // keeps the stream aligned on the next record.
                        if (cat <= 0 || cat >= 37 || n == 0) continue;
                        var pc = (PinCat)cat;
                        if (!IsPatchKind(pc)) continue;
                        // An old farm record without kinds cannot be drawn.
                        if (pc == PinCat.Farm && kinds == null) continue;
                        bool bad = false;
                        if (kinds != null)
                            for (int j = 0; j < kinds.Count; j++)
                                if (kinds[j] <= 0 || kinds[j] >= 37) bad = true;
                        if (bad) continue;
                        // fresh is false: loaded patches set discovery bits without revealing
                        // legend rows.
                        var k = AddKnown(pc, members[0], "", false);
                        k.Members = members;
                        k.Kinds = kinds;
                        if (kinds != null)
                            for (int j = 0; j < kinds.Count; j++) NoteFarmKind((PinCat)kinds[j], false);
                        RebuildBox(k);
                        k.Pos = members[0];
                        // Draws the patch now when the map is already known. Otherwise the _dirty
                        // flag lets Reconcile draw it.
                        if (_map != null) Refresh(_map, k);
                    }
                }
                _dirty = true;
            }
            catch (Exception e)
            { Plugin.Warn("Auto pins: the patches saved with the character could not be read: " + e.Message); }
        }

        // The target standing at this spot may be pinned again.
        private static void RearmAt(PinCat kind, Vector3 at)
        {
            // Finds pinned targets of this kind within 0.3 units of the spot and unpins them.
            // Near-mode ones go back to Watch.
            var l = ByCat[(int)kind];
            if (l == null) return;
            for (int i = 0; i < l.Count; i++)
            {
                Entry e = l[i];
                if (e.Target == null || !e.Pinned) continue;
                Vector3 t = e.Target.transform.position;
                float dx = at.x - t.x, dz = at.z - t.z;
                if (dx * dx + dz * dz >= 0.09f) continue;
                e.Pinned = false;
                if (PinCats.ModeOf(e.Cat) == ModeNear) Watch.Add(e);
            }
        }

        // Removes the patch pin of ours nearest to a spot, unless a saved pin lies
        // even closer; the targets it held may be pinned again.
        internal static bool TryRemoveOwn(Minimap mm, Vector3 pos, float radius)
        {
            Known best = null;
            // radius is compared to plain distance, not its square. The patch pin nearest the spot
            // wins.
            float bd = radius;
            for (int i = 0; i < KnownList.Count; i++)
            {
                Known k = KnownList[i];
                if (k.Members == null || k.Pin == null) continue;
                float dx = k.Pin.m_pos.x - pos.x, dz = k.Pin.m_pos.z - pos.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < bd) { bd = d; best = k; }
            }
            if (best == null) return false;
            var pins = GamePins(mm);
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    var p = pins[i];
                    if (p == null || !p.m_save) continue;
                    float dx = p.m_pos.x - pos.x, dz = p.m_pos.z - pos.z;
                    // Any saved pin closer to the spot than our patch pin keeps ours in place and
                    // returns false.
                    if (Mathf.Sqrt(dx * dx + dz * dz) < bd) return false;
                }
            }
            // For each category the patch holds, whether its own category or one of its farm
            // kinds, pinned targets within 0.3 units of any member become pinnable again.
            for (int c = 1; c < 37; c++)
            {
                bool held = false;
                if (best.Kinds == null) held = c == (int)best.Cat;
                else
                    for (int j = 0; j < best.Kinds.Count; j++)
                        if (best.Kinds[j] == c) { held = true; break; }
                if (!held) continue;
                var l = ByCat[c];
                if (l == null) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    Entry e = l[i];
                    if (e.Target == null || !e.Pinned) continue;
                    Vector3 t = e.Target.transform.position;
                    for (int j = 0; j < best.Members.Count; j++)
                    {
                        float dx = best.Members[j].x - t.x, dz = best.Members[j].z - t.z;
                        if (dx * dx + dz * dz >= 0.09f) continue;
                        e.Pinned = false;
                        if (PinCats.ModeOf(e.Cat) == ModeNear) Watch.Add(e);
                        break;
                    }
                }
            }
            // The mark is removed after its targets are re-armed. Returns true only when a patch
            // was removed.
            Hide(mm, best);
            KnownList.Remove(best);
            _dirty = true;
            return true;
        }

        // Whether a target of this kind still stands at a remembered spot; one
        // found close by moves the memory onto it.
        private static bool StillThere(PinCat cat, Vector3 at, out Vector3 moveTo)
        {
            moveTo = at;
            // Reach is 1 unit, except for Leviathan, which uses its category spacing.
            float reach = cat == PinCat.Leviathan ? SpacingOf(cat) : 1f;
            float bd = reach * reach;
            bool found = false;
            var l = ByCat[(int)cat];
            for (int i = 0; i < l.Count; i++)
            {
                Entry e = l[i];
                if (e.Target == null) continue;
                Vector3 t = e.Target.transform.position;
                float dx = t.x - at.x, dz = t.z - at.z;
                float d = dx * dx + dz * dz;
                // 0.0004 is 0.02 squared. A target that close confirms the memory with no move.
                if (d < 0.0004f) return true;
                // Otherwise the nearest target within reach becomes the new position for the
                // member.
                if (d < bd) { bd = d; moveTo = t; found = true; }
            }
            return found;
        }

        // ------------------------------------------------------------------
        // Naming what a target yields.
        // ------------------------------------------------------------------
        internal static PinCat OreCategory(object owner, string fieldName)
        {
            try
            {
                // The field is looked up once per owner type and cached, including a null when it
                // is not found.
                Type type = owner.GetType();
                FieldInfo field;
                if (!FieldCache.TryGetValue(type, out field))
                {
                    field = AccessTools.Field(type, fieldName);
                    FieldCache[type] = field;
                }
                var table = field != null ? field.GetValue(owner) as DropTable : null;
                if (table == null || table.m_drops == null) return PinCat.None;
                // The first drop whose item name maps to an ore decides the category.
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
        private static PinCat OreOfName(string name)
        {
            if (string.IsNullOrEmpty(name)) return PinCat.None;
            if (name == "CopperOre" || name == "CopperScrap") return PinCat.Copper;
            if (name == "TinOre") return PinCat.Tin;
            if (name == "IronScrap" || name == "IronOre") return PinCat.Iron;
            if (name == "SilverOre") return PinCat.Silver;
            if (name == "Obsidian") return PinCat.Obsidian;
            // Flametal matches any name with that prefix. Names not listed above that end in "Ore"
            // fall to OreOther, which is why that test comes last.
            if (name.StartsWith("Flametal", StringComparison.Ordinal)) return PinCat.Flametal;
            if (name == "BlackMarble") return PinCat.BlackMarble;
            if (name == "GoldOre") return PinCat.Bloodgold;
            if (name.EndsWith("Ore", StringComparison.Ordinal)) return PinCat.OreOther;
            return PinCat.None;
        }
        internal static PinCat PlantOfName(string item)
        {
            if (string.IsNullOrEmpty(item)) return PinCat.None;
            switch (item)
            {
                case "Raspberry": return PinCat.Raspberry;
                case "Blueberry":
                case "Blueberries": return PinCat.Blueberry;
                case "Cloudberry": return PinCat.Cloudberry;
                case "Thistle": return PinCat.Thistle;
                case "Dandelion": return PinCat.Dandelion;
                case "Fiddleheadfern": return PinCat.Fiddlehead;
                case "MushroomSmokePuff": return PinCat.SmokePuff;
                case "Lingonberry": return PinCat.Lingonberry;
                case "Carrot": return PinCat.Carrot;
                case "Turnip": return PinCat.Turnip;
                case "Onion": return PinCat.Onion;
                case "Barley": return PinCat.Barley;
                case "Flax": return PinCat.Flax;
                // Several mushroom names all map to the one Mushroom category.
                case "JotunPuffs":
                case "Magecap":
                case "MushroomYellow":
                case "Mushroom":
                case "MushroomBlue":
                case "MushroomMagecap": return PinCat.Mushroom;
                default: return PinCat.None;
            }
        }

        // Its own key under m_customData for the map filter choice.
        private const string LegendKey = "UQOL.PinsOff";

        /// <summary>
        /// Starts at all bits set, which no computed mask can equal, since only bits 1..36 are ever
        /// set. The first Reconcile therefore always runs.
        /// </summary>
        private static ulong _mask = ulong.MaxValue;

        /// <summary>
        /// Scratch buffers reused across calls. They are only valid inside the call that fills
        /// them.
        /// </summary>
        private static readonly List<Known> NearPatches = new List<Known>(4);
        private static readonly List<WardState> Hiders = new List<WardState>(4);
        private static readonly int[] KindCount = new int[37];
        private static readonly PinCat[] TopScratch = new PinCat[4];
    }
}
