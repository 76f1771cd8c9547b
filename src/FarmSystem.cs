/*
 * Adds farming helpers built on shared static state: a grid that lays out several copies of the
 * selected crop piece, queued planting of that grid, area harvest with optional replanting, and
 * extra crop hover text and yield. Tick runs every frame: it advances any running plant or harvest
 * queue, keeps the grid cells around the placement ghost, judges a few cells at a time under a
 * stopwatch budget with CheckCell, and rebuilds HUD text that OnGui only draws. HandlePlace starts
 * the plant queue; the queue pays each plant from the inventory and then nearby containers through
 * Pay, and SpawnPaid refunds the payment if the spawn fails. Harvest jobs are sorted by distance
 * and picked in batches, and jobs marked for replant wait until the picked object is gone before
 * CheckCell and Pay run again. Game members are reached through reflection accessors that are null
 * when a name cannot be resolved, and YieldBegin must be followed by YieldEnd around a pick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    // =====================================================================
    // Grid cultivation, queued crop placement and queued harvesting.
    // =====================================================================

    static class FarmSystem
    {
        // =================================================================
        // Limited game accessors. Names are looked up at runtime instead of
        // being compiled as direct references.
        // =================================================================
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef =
            Field<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Reads the humanoid's right-hand item; RightItem wraps it with the null checks, and
        /// IsCultivator and StartQueue use the result to choose grid mode and the skill trained.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef =
            Field<Humanoid, ItemDrop.ItemData>("m_rightItem");

        /// <summary>
        /// Animation component of the character; ChargeOnce fires the tool's attack animation
        /// through it once per grid and skips that step while this accessor is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
            Field<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// Counter read in Spawn: while it is above zero, each placement lowers it by one instead
        /// of raising the placement skill.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> RemoveDebtRef =
            Field<Player, int>("m_buildRemoveDebt");

        /// <summary>
        /// Creator id field of a piece; the fallback path in SetCreator writes it only while it is
        /// still zero and the local view owns the object.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, long> CreatorRef =
            Field<Piece, long>("m_creator");

        /// <summary>
        /// Network views of pieces, plants and pickables; every use checks both the accessor and
        /// the returned view for null, and checks IsValid where the ZDO is read.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceViewRef =
            Field<Piece, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantViewRef =
            Field<Plant, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Pickable, ZNetView> PickViewRef =
            Field<Pickable, ZNetView>("m_nview");

        /// <summary>
        /// Open-instance delegates to game methods, built by Method; each is null when its lookup
        /// fails, and ChargeOnce and PlantHover test them before calling.
        /// </summary>
        private static readonly Func<Player, float> BuildStamina =
            Method<Func<Player, float>>(typeof(Player), "GetBuildStamina");

        private static readonly Func<Player, ItemDrop.ItemData, float> PlaceDurability =
            Method<Func<Player, ItemDrop.ItemData, float>>(typeof(Player), "GetPlaceDurability", new Type[] { typeof(ItemDrop.ItemData) });

        private static readonly Func<Plant, float> GrowTime =
            Method<Func<Plant, float>>(typeof(Plant), "GetGrowTime");

        private static readonly Func<Plant, double> SincePlanted =
            Method<Func<Plant, double>>(typeof(Plant), "TimeSincePlanted");

        /// <summary>
        /// Looks the field up before building the reference, so a missing name logs which type and
        /// field were absent; both failure paths return null, and every user of these accessors
        /// must tolerate that.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            // Optional field: absent in a game build must degrade this one piece
            // of UI rather than throwing at class initialization (which would
            // disable every module in the plugin).
            try
            {
                if (AccessTools.Field(typeof(T), name) == null)
                {
                    Plugin.Warn("Farming: game field not found: " + typeof(T).Name + "." + name);
                    return null;
                }
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception ex) { Plugin.Warn("Farming: game field unavailable: " + typeof(T).Name + "." + name + " (" + ex.Message + ")"); return null; }
        }

        /// <summary>
        /// Resolves an instance method by name and optional parameter types, then binds it without
        /// a target object, so the delegate's first parameter supplies the instance, as in
        /// BuildStamina(player); any failure logs a warning and returns null.
        /// </summary>
        private static D Method<D>(Type type, string name, params Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, name, args);
                if (method == null) { Plugin.Warn("Farming: game method not found: " + type.Name + "." + name); return null; }
                return AccessTools.MethodDelegate<D>(method, null, true);
            }
            catch (Exception ex) { Plugin.Warn("Farming: game method unavailable: " + type.Name + "." + name + " (" + ex.Message + ")"); return null; }
        }

        /// <summary>
        /// Null when either the player or the accessor is null.
        /// </summary>
        private static ItemDrop.ItemData RightItem(Player p)
        {
            return (p != null && RightItemRef != null) ? RightItemRef(p) : null;
        }

        private static ZNetView PickView(Pickable pk)
        {
            return (pk != null && PickViewRef != null) ? PickViewRef(pk) : null;
        }

        // ---------------------------------------------------------------- layer masks
        private static int _downMask, _downWaterMask, _terrainMask, _spaceMask, _roofMask, _pieceMask;
        /// <summary>
        /// Set before the masks are filled, so EnsureMasks does its layer lookups only once.
        /// </summary>
        private static bool _masksReady;

        /// <summary>
        /// Builds the layer masks on first use rather than at type initialization. GetInfo calls
        /// this before Extent, which filters colliders by _spaceMask and would skip every collider
        /// while that mask was still zero.
        /// </summary>
        private static void EnsureMasks()
        {
            if (_masksReady) return;
            _masksReady = true;
            // _downMask is what a cell may stand on; the water variant lets water-related pieces
            // detect water, _terrainMask serves replant ground rays, _spaceMask the clearance
            // probe, _roofMask the overhead ray and _pieceMask the blocking-piece probe.
            _downMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            _downWaterMask = _downMask | LayerMask.GetMask("Water");
            _terrainMask = LayerMask.GetMask("terrain");
            _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            _pieceMask = LayerMask.GetMask("piece");
            _waterLayer = LayerMask.NameToLayer("Water");
        }

        /// <summary>
        /// Converts milliseconds to Stopwatch ticks so they can be compared with differences of
        /// Now(); at a frequency of 10,000,000 ticks per second, 1.5 ms becomes 15,000 ticks.
        /// </summary>
        private static long Ticks(float ms)
        {
            return (long)(Stopwatch.Frequency * (ms / 1000d));
        }

        private static long Now()
        {
            return Stopwatch.GetTimestamp();
        }

        // ---------------------------------------------------------------- piece metadata

        sealed class PieceInfo
        {
            public Piece Piece;
            public Plant Plant;
            /// <summary>
            /// Distance between neighbouring grid cells along both axes; GetInfo keeps it within
            /// 0.25–20 m for plants and 0.5–20 m otherwise.
            /// </summary>
            public float Spacing;
            /// <summary>
            /// Radius of the sphere CheckCell uses to reject a cell when anything solid is near it.
            /// </summary>
            public float SpaceRadius;
            /// <summary>
            /// True for cultivated-only, ground-piece and ground-only pieces; CheckCell then
            /// rejects a ground hit that is not on a heightmap.
            /// </summary>
            public bool NeedHeightmap;
            public bool NeedCultivated;
        }

        /// <summary>
        /// Stays -1 until EnsureMasks runs; CheckCell compares the layer of the ground hit with it.
        /// </summary>
        private static int _waterLayer = -1;
        /// <summary>
        /// Shared scratch buffer for both overlap queries in CheckCell; OverlapSphereNonAlloc fills
        /// at most 256 slots, and each slot is nulled as it is read or later by ClearOverlap.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[256];
        /// <summary>
        /// Scratch buffer for RayBlocked; hits beyond 32 are not reported.
        /// </summary>
        private static readonly RaycastHit[] RayHits = new RaycastHit[32];
        /// <summary>
        /// Per-piece metadata cache keyed by Unity instance id.
        /// </summary>
        private static readonly Dictionary<int, PieceInfo> Infos = new Dictionary<int, PieceInfo>();

        /// <summary>
        /// Returns cached metadata, or computes it for pieces that carry a Plant or a Pickable; any
        /// other piece yields null, and UpdateGrid remembers such a piece in _nonPlantPiece.
        /// </summary>
        private static PieceInfo GetInfo(Piece piece)
        {
            if (piece == null) return null;
            int id = piece.GetInstanceID();
            PieceInfo info;
            // Reuses an entry only while its stored piece still exists by Unity's null test.
            if (Infos.TryGetValue(id, out info) && info != null && info.Piece != null) return info;

            Plant plant = piece.GetComponent<Plant>();
            // A Pickable is only looked for when there is no Plant, so a piece that has both is
            // treated as a plant.
            Pickable pick = plant == null ? piece.GetComponent<Pickable>() : null;
            // With neither component nothing is cached, so the same piece is inspected again on
            // the next call.
            if (plant == null && pick == null) return null;
            EnsureMasks();

            info = new PieceInfo { Piece = piece, Plant = plant };
            if (plant != null)
            {
                // Spacing = grow radius plus the widest footprint of the sapling and
                // its grown variants, with a small tolerance.
                float field = Mathf.Max(plant.m_growRadius, plant.m_growRadiusVines);
                // ext starts as the sapling's own footprint at scale 1; grown variants are
                // measured with their root scale removed and the plant's maximum growth scale
                // applied instead.
                float ext = Extent(plant.gameObject, 1f, false);
                if (plant.m_grownPrefabs != null)
                {
                    float scale = plant.m_maxScale > 0f ? plant.m_maxScale : 1f;
                    for (int i = 0; i < plant.m_grownPrefabs.Length; i++)
                        if (plant.m_grownPrefabs[i] != null)
                            ext = Mathf.Max(ext, Extent(plant.m_grownPrefabs[i], scale, true));
                }
                // Example: grow radius 0.5 and footprint 0.3 give max(0.8, 0.55) + 0.02 = 0.82 m;
                // a footprint of 0.02 gives max(0.52, 0.55) + 0.02 = 0.57 m. Spacing is therefore
                // at least 1.1 times the grow radius plus 0.02, within the clamp.
                info.Spacing = Mathf.Clamp(Mathf.Max(field + ext, field * 1.1f) + 0.02f, 0.25f, 20f);
                // The clearance probe uses the plain grow radius, not the vine radius, with a 5 cm
                // floor.
                info.SpaceRadius = Mathf.Max(0.05f, plant.m_growRadius);
                info.NeedCultivated = piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround;
            }
            else
            {
                // Pickables without a Plant: their own footprint or their harvest reach,
                // clamped to a sane range.
                float ext = Extent(piece.gameObject, 1f, false);
                // The harvest radius only counts when it is positive, and it is clamped to 0.5–4
                // m.
                float reach = piece.m_harvestRadius > 0f ? Mathf.Clamp(piece.m_harvestRadius, 0.5f, 4f) : 0f;
                // Example: footprint 0.3 m and no harvest radius give max(0, 0.65, 0.5) = 0.65 m
                // spacing, and the next line makes the clearance radius 0.2925 m.
                info.Spacing = Mathf.Clamp(Mathf.Max(new float[] { reach, ext * 2f + 0.05f, 0.5f }), 0.5f, 20f);
                info.SpaceRadius = info.Spacing * 0.45f;
                info.NeedCultivated = piece.m_cultivatedGroundOnly;
            }
            // Cultivated ground also requires a heightmap, because IsCultivated is read from one.
            info.NeedHeightmap = info.NeedCultivated || piece.m_groundPiece || piece.m_groundOnly;
            Infos[id] = info;
            return info;
        }

        // Horizontal (XZ) footprint of a prefab around its own root: the widest horizontal
        // excursion over its solid colliders. Sphere/capsule: centre excursion + radius;
        // box and mesh colliders: the XZ half-diagonal of their scaled extents. Capped at 10 m.
        private static float Extent(GameObject prefab, float scaleMul, bool ignoreRootScale)
        {
            // Starts at zero, so a prefab with no qualifying collider has no footprint; an
            // exception keeps the widest value measured up to that point.
            float e = 0f;
            try
            {
                Transform root = prefab.transform;
                Vector3 rs = root.lossyScale;
                float rootH = Mathf.Max(Mathf.Abs(rs.x), Mathf.Abs(rs.z));
                Collider[] cols = prefab.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null) continue;
                    // Only colliders on the clearance layers count, the same layers CheckCell
                    // probes for free space.
                    if ((_spaceMask & (1 << c.gameObject.layer)) == 0) continue;
                    Transform t = c.transform;
                    Vector3 s = t.lossyScale;
                    float cH = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                    Vector3 centre; float rad;
                    SphereCollider sc = c as SphereCollider;
                    CapsuleCollider cc = c as CapsuleCollider;
                    BoxCollider bc = c as BoxCollider;
                    MeshCollider mc = c as MeshCollider;
                    // A sphere scales with its largest axis, so its vertical scale can widen it
                    // too.
                    if (sc != null) { centre = sc.center; rad = sc.radius * Mathf.Max(cH, Mathf.Abs(s.y)); }
                    else if (cc != null) { centre = cc.center; rad = cc.radius * cH; if (cc.direction != 1) rad = Mathf.Max(rad, cc.height * 0.5f * cH); }
                    else if (bc != null)
                    {
                        centre = bc.center;
                        // The half size is scaled by the collider's world scale; the XZ
                        // half-diagonal covers the box at any yaw, so a 1 × 1 m box gives about
                        // 0.71 m.
                        Vector3 sh = Vector3.Scale(bc.size * 0.5f, s);
                        rad = Mathf.Sqrt(sh.x * sh.x + sh.z * sh.z);
                    }
                    else if (mc != null && mc.sharedMesh != null)
                    {
                        // Mesh colliders use the local bounds of their shared mesh; mesh colliders
                        // without a mesh and all other collider types fall through to the final
                        // continue.
                        Bounds bs = mc.sharedMesh.bounds;
                        centre = bs.center;
                        Vector3 sh = Vector3.Scale(bs.extents, s);
                        rad = Mathf.Sqrt(sh.x * sh.x + sh.z * sh.z);
                    }
                    else continue;
                    // Offset of the collider centre from the prefab root in world space; only its
                    // XZ part counts in the next line.
                    Vector3 o = t.TransformPoint(centre) - root.position;
                    float r = Mathf.Sqrt(o.x * o.x + o.z * o.z) + Mathf.Abs(rad);
                    // Removes the root's own horizontal scale so that scaleMul replaces it: r =
                    // 1.2 with root scale 2 and scaleMul 1.5 gives 0.6 × 1.5 = 0.9.
                    if (ignoreRootScale && rootH > 0.001f) r /= rootH;
                    e = Mathf.Max(e, r * scaleMul);
                }
            }
            catch { }
            // The 10 m cap bounds the spacing even for very large prefabs.
            return Mathf.Min(e, 10f);
        }

        internal static void Initialize() { /* layer masks built lazily on first use */ }

        // ---------------------------------------------------------------- per-frame

        private static bool _hudVisible;
        private static int _hudLines;

        /// <summary>
        /// Advances or cancels the running queues first, then updates grid mode, then looks for a
        /// new harvest chord only while no harvest is running, and finally rebuilds the HUD text if
        /// anything is shown.
        /// </summary>
        internal static void Tick()
        {
            bool grid = Cfg.GridEnabled.Value;
            bool harvest = Cfg.HarvestEnabled.Value;
            // Returns early while every feature is off and nothing runs; _hudVisible lets one more
            // frame through, so the HUD is cleared after the last job ends.
            if (!grid && !harvest && !_qActive && !_hActive && !_gridMode && !_hudVisible) return;

            Player player = Player.m_localPlayer;
            // No player, a dead player or no scene cancels everything, so a queue never continues
            // without its player.
            if (player == null || ZNetScene.instance == null || player.IsDead())
            {
                ResetAll();
                return;
            }

            // A frame longer than 50 ms halves both budgets: validation drops from 1 ms to 0.5 ms,
            // and queued placement and harvest drop from 1.5 ms to 0.75 ms.
            bool slowFrame = Time.unscaledDeltaTime > (1f / 20f);
            long placeBudget = Ticks(slowFrame ? 0.5f : 1f);
            long busyBudget = Ticks(slowFrame ? 0.75f : 1.5f);

            if (_qActive)
            {
                // Turning the grid option off or a change of local player cancels the queue
                // without a message.
                if (!grid || player != _qPlayer) StopQueue(null);
                else ProcessPlantQueue(player, busyBudget);
            }
            if (_hActive)
            {
                if (!harvest || player != _hPlayer) StopHarvest(null);
                else ProcessHarvest(player, busyBudget);
            }

            if (grid) UpdateGrid(player, placeBudget);
            else if (_gridMode) LeaveGridMode();

            // A new harvest can't start while one runs, so Jobs is never rebuilt in the middle of
            // a run.
            if (harvest && !_hActive) CheckHarvestKeys(player);

            // Computed after all work is done, so a queue that finished this frame hides the HUD
            // in the same frame unless grid mode is still on.
            _hudVisible = _gridMode || _qActive || _hActive;
            if (_hudVisible) BuildHud(); else _hudLines = 0;
        }

        /// <summary>
        /// Cancels each running feature without a message and clears the HUD state; Tick calls it
        /// when the player or scene is gone.
        /// </summary>
        private static void ResetAll()
        {
            if (_qActive) StopQueue(null);
            if (_hActive) StopHarvest(null);
            if (_gridMode) LeaveGridMode();
            _hudVisible = false;
            _hudLines = 0;
        }

        /// <summary>
        /// True while any mod or game UI has focus; an exception from the game checks is ignored
        /// and counts as no menu.
        /// </summary>
        private static bool MenuOpen()
        {
            if (QolUi.Modal || ConfigPanel.IsOpen || GameAccess.KeyboardBusy()) return true;
            try { if (InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Minimap.IsOpen()) return true; } catch { }
            return false;
        }

        // =================================================================
        // GRID CULTIVATION — ghost cell layout
        // =================================================================

        private static bool _gridMode;
        /// <summary>
        /// Grid size; 1 × 1 means ordinary single placement, and no cells are laid out.
        /// </summary>
        private static int _rows = 1, _cols = 1;
        /// <summary>
        /// The selected plant piece that _info describes; it is compared by reference each frame to
        /// detect a new selection.
        /// </summary>
        private static Piece _piece;
        /// <summary>
        /// The last selected piece that GetInfo rejected, so a non-crop selection is not inspected
        /// every frame; only another rejected selection replaces it.
        /// </summary>
        private static Piece _nonPlantPiece;
        private static PieceInfo _info;

        /// <summary>
        /// False forces UpdateLayout to rebuild every cell; a change of size, selection or ghost
        /// clears it.
        /// </summary>
        private static bool _hasAnchor;
        private static Vector3 _anchor;
        private static Vector3 _fwd = Vector3.forward, _right = Vector3.right;
        private static Vector3[] _cellPos = new Vector3[0];
        private static byte[] _cellState = new byte[0]; // 0 pending, 1 valid, 2 invalid
        /// <summary>
        /// Ghost rotation captured at layout time; StartQueue copies it for the first planted cell.
        /// </summary>
        private static Quaternion _ghostRot = Quaternion.identity;
        /// <summary>
        /// Number of active entries in _cellPos and _cellState, equal to rows × cols capped at
        /// MaxCells after each layout.
        /// </summary>
        private static int _cellCount;
        /// <summary>
        /// Upper bound on the cell count and on the array lengths EnsureCells allocates.
        /// </summary>
        private const int MaxCells = 10000;

        // Ctrl+arrows resizes; remember if it was used this cycle so a crouch
        // is only swallowed AFTER a resize.
        private static bool _ctrlUsed;
        // After a resize, a crouch press is swallowed until Ctrl is released.
        private static bool _crouchGate;
        // Validation spreads its cost over several frames; cells already judged
        // stay while new ones fill in behind.
        private static int _validateNext;
        /// <summary>
        /// Counts of cells judged so far; they reach their final totals only when _validateNext
        /// equals _cellCount.
        /// </summary>
        private static int _validCount;
        private static int _invalidCount;

        /// <summary>
        /// Time at which the next auto-repeat step fires; all four arrow keys share it.
        /// </summary>
        private static float _repeatAt;

        /// <summary>
        /// Recognises the farming tool either by its fixed shared name token or by a build table
        /// whose skill is Farming.
        /// </summary>
        private static bool IsCultivator(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            if (item.m_shared.m_name == "$item_cultivator") return true;
            PieceTable table = item.m_shared.m_buildPieces;
            return table != null && table.m_skill == Skills.SkillType.Farming;
        }

        // Crouch while Ctrl is held in grid mode: the press is swallowed, and stays
        // swallowed until Ctrl is released.
        public static bool CrouchButton(string name)
        {
            // Trace: a crouch press while Ctrl is held in grid mode arms the gate and returns
            // false, and every later frame with Ctrl down also returns false. On the first frame
            // after Ctrl is released the gate opens: if no arrow resize happened in that Ctrl
            // cycle, it returns true once even without a held button; otherwise only a real hold
            // passes.
            bool held = ZInput.GetButton(name);
            if (_crouchGate)
            {
                // Wait for Ctrl to be released, then crouch is usable again.
                if (GameAccess.KeyHeld(KeyCode.LeftControl)) return false;
                _crouchGate = false;
                return !_ctrlUsed || held;
            }
            // Ctrl + arrow resizes the grid; do not let the crouch through.
            if (held && _gridMode && GameAccess.KeyHeld(KeyCode.LeftControl))
            {
                _crouchGate = true;   // swallow through the Ctrl release
                return false;         // and the pending crouch press on its edge
            }
            return held;
        }

        // The button press is swallowed when it belongs to a harvest or replant chord.
        public static bool HideButtonDown(string name)
        {
            // Trace: only a press made this frame, with harvesting enabled, is examined; if the
            // modifier is held (or none is set) and the harvest or replant key also went down this
            // frame, the press is reported as not happening.
            bool held = ZInput.GetButtonDown(name);
            if (!held || !Cfg.HarvestEnabled.Value) return held;
            KeyCode mod = Cfg.HarvestModifier.Value;
            if (mod != KeyCode.None && !GameAccess.KeyHeld(mod)) return held;
            if (GameAccess.KeyDown(Cfg.ReplantKey.Value) || GameAccess.KeyDown(Cfg.HarvestKey.Value)) return false;
            return held;
        }

        // Crops tolerated anywhere: the toggle clears the plant's biome requirement.
        public static Heightmap.Biome PlantBiome(Plant plant)
        {
            // Casting -1 sets every bit of the biome flags, so any mask test against the result
            // succeeds.
            return Cfg.CropsAnyBiome.Value ? unchecked((Heightmap.Biome)(-1)) : plant.m_biome;
        }

        // Pieces owning a Plant, or matching the selected plant piece, lose their
        // biome restriction while crops are allowed anywhere.
        public static Heightmap.Biome PieceBiome(Piece piece)
        {
            // Returns 0, the value for no biome restriction, for a null piece.
            if (piece == null) return 0;
            // With the option off, or with no restriction to clear, the piece's own value passes
            // through.
            if (!Cfg.CropsAnyBiome.Value || piece.m_onlyInBiome == 0) return piece.m_onlyInBiome;
            if (piece.GetComponent<Plant>() != null) return 0;
            Player p = Player.m_localPlayer;
            Piece selected = p != null ? p.GetSelectedPiece() : null;
            // A piece without a Plant still loses its restriction when it has the same name as the
            // currently selected piece and that selected piece has a Plant.
            if (selected != null && selected.m_name == piece.m_name && selected.GetComponent<Plant>() != null)
                return 0;
            return piece.m_onlyInBiome;
        }

        /// <summary>
        /// Each frame, enters grid mode when the player is in place mode with a farming tool, no
        /// menu is open and the selected piece has crop metadata; it then handles resize keys, lays
        /// the cells out around the ghost, validates some of them and refreshes the resource
        /// counts.
        /// </summary>
        private static void UpdateGrid(Player p, long budget)
        {
            bool cultivatorHeld = p.InPlaceMode() && IsCultivator(RightItem(p));
            if (!cultivatorHeld || MenuOpen())
            {
                if (_gridMode) LeaveGridMode();
                return;
            }
            Piece sel = p.GetSelectedPiece();
            if (sel == null || sel == _nonPlantPiece) { if (_gridMode) LeaveGridMode(); return; }

            // A new selection, or lost metadata, recomputes the info and the requirement lists and
            // drops the anchor, so the cells are laid out again with the new spacing.
            if (sel != _piece || _info == null)
            {
                PieceInfo info = GetInfo(sel);
                if (info == null) { _nonPlantPiece = sel; if (_gridMode) LeaveGridMode(); return; }
                _piece = sel;
                _info = info;
                _hasAnchor = false;
                BuildRequirements();
            }

            _gridMode = true;

            // A fresh Ctrl press starts a new cycle for the resize tracking that CrouchButton
            // reads.
            if (GameAccess.KeyDown(KeyCode.LeftControl)) _ctrlUsed = false;
            HandleSizeKeys();
            int maxR = Mathf.Max(1, Cfg.GridMaxRows.Value), maxC = Mathf.Max(1, Cfg.GridMaxCols.Value);
            // If the configured maximum shrank, the size follows it and the layout is rebuilt.
            if (_rows > maxR || _cols > maxC) { _rows = Mathf.Min(_rows, maxR); _cols = Mathf.Min(_cols, maxC); _hasAnchor = false; }

            GameObject ghost = GhostRef != null ? GhostRef(p) : null;
            // Cells are laid out only for a grid larger than one cell with an active placement
            // ghost; otherwise the anchor is dropped and nothing is validated.
            if (_rows * _cols > 1 && ghost != null && ghost.activeInHierarchy)
            {
                UpdateLayout(p, ghost);
                ValidateSome(p, budget);
            }
            else _hasAnchor = false;

            // Runs even for a 1 × 1 grid, so the HUD's requirement lines stay current.
            UpdateCounts(p);
        }

        /// <summary>
        /// Clears _piece and _info so metadata is recomputed on the next entry; _nonPlantPiece and
        /// the grid size are kept.
        /// </summary>
        private static void LeaveGridMode()
        {
            _gridMode = false;
            _hasAnchor = false;
            _piece = null;
            _info = null;
        }

        // Ctrl+arrows resize the grid; held keys repeat.
        private static bool StepKey(KeyCode k)
        {
            // A held key steps once on press, again 0.35 s later and then every 0.07 s, giving
            // steps at 0, 0.35, 0.42 and 0.49 s.
            if (GameAccess.KeyDown(k)) { _repeatAt = Time.unscaledTime + 0.35f; return true; }
            if (GameAccess.KeyHeld(k) && Time.unscaledTime >= _repeatAt) { _repeatAt = Time.unscaledTime + 0.07f; return true; }
            return false;
        }

        private static void HandleSizeKeys()
        {
            // Resizing only works while Ctrl is held.
            if (!GameAccess.KeyHeld(KeyCode.LeftControl)) return;
            int r = _rows, c = _cols;
            if (StepKey(KeyCode.UpArrow)) r++;
            if (StepKey(KeyCode.DownArrow)) r--;
            if (StepKey(KeyCode.RightArrow)) c++;
            if (StepKey(KeyCode.LeftArrow)) c--;
            // Each dimension stays between 1 and its configured maximum, and the maximum itself is
            // treated as at least 1.
            r = Mathf.Clamp(r, 1, Mathf.Max(1, Cfg.GridMaxRows.Value));
            c = Mathf.Clamp(c, 1, Mathf.Max(1, Cfg.GridMaxCols.Value));
            // Any held arrow marks this Ctrl cycle as a resize, even when the size is already at
            // its limit and does not change.
            if (GameAccess.KeyHeld(KeyCode.UpArrow) || GameAccess.KeyHeld(KeyCode.DownArrow) ||
                GameAccess.KeyHeld(KeyCode.LeftArrow) || GameAccess.KeyHeld(KeyCode.RightArrow)) _ctrlUsed = true;
            if (r == _rows && c == _cols) return;
            _rows = r;
            _cols = c;
            _hasAnchor = false;
            // The -100 sentinel makes the next UpdateCounts pass both of its time throttles.
            _countsAt = -100f;
        }

        /// <summary>
        /// Grows both arrays together and discards their contents; this holds because UpdateLayout
        /// writes every cell right after calling it.
        /// </summary>
        private static void EnsureCells(int count)
        {
            if (_cellPos.Length >= count) return;
            // The new length is the largest of the request, 16 and double the current length,
            // capped at MaxCells: 0 → 16 for 6 cells, 16 → 32 for 20 cells, 16 → 40 for 40 cells.
            int grow = Mathf.Min(MaxCells, Mathf.Max(count, Mathf.Max(16, _cellPos.Length * 2)));
            _cellPos = new Vector3[grow];
            _cellState = new byte[grow];
        }

        /// <summary>
        /// Lays the cells out starting at the ghost, with rows going away from the builder and
        /// columns to the right; the stored layout is kept while the ghost and the direction barely
        /// move.
        /// </summary>
        private static void UpdateLayout(Player p, GameObject ghost)
        {
            Vector3 g = ghost.transform.position;
            _ghostRot = ghost.transform.rotation;

            // Rows extend AWAY from the builder: direction of the
            // player->ghost ray, horizontal only.
            Vector3 f = g - p.transform.position;
            f.y = 0f;
            // Under 10 cm of horizontal distance the player-to-ghost direction is too unreliable
            // to use.
            if (f.sqrMagnitude < 0.01f)
            {
                // Ghost right at the player: follow the player's facing.
                f = p.transform.forward;
                f.y = 0f;
            }
            // Last fallback, for when even the player's facing has no horizontal part.
            if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
            f.Normalize();

            int count = Mathf.Min(_rows * _cols, MaxCells);
            // The layout is kept when the cell count is unchanged, the ghost moved no more than 25
            // cm and the direction turned by less than about 2 degrees (cosine 0.9994); otherwise
            // validation restarts from cell 0.
            if (_hasAnchor && count == _cellCount
                && (g - _anchor).sqrMagnitude <= (0.25f * 0.25f)
                && Vector3.Dot(f, _fwd) >= 0.9994f) return;

            _anchor = g;
            _fwd = f;
            // Right is forward turned a quarter turn clockwise seen from above: forward (0,0,1)
            // gives (1,0,0).
            _right = new Vector3(f.z, 0f, -f.x);
            EnsureCells(count);
            float spacing = _info.Spacing;
            int idx = 0;
            for (int i = 0; i < _rows && idx < count; i++)
                for (int j = 0; j < _cols && idx < count; j++, idx++)
                {
                    // Cells are stored row by row with cell 0 at the ghost: at 0.82 m spacing, row
                    // 2 column 1 lies 1.64 m ahead and 0.82 m to the right. Heights come from the
                    // ghost, and CheckCell later moves each cell down to the ground.
                    _cellPos[idx] = g + (f * (i * spacing)) + (_right * (j * spacing));
                    // Every cell starts as pending (0) until ValidateSome judges it.
                    _cellState[idx] = 0;
                }
            _cellCount = count;
            _validateNext = 0;
            _validCount = 0;
            _invalidCount = 0;
            _hasAnchor = true;
        }

        // Validation is spread out over several frames within a time budget;
        // each call continues from the first unjudged cell.
        private static bool _free;
        /// <summary>
        /// Set by a strict container refresh when a nearby container was not ready;
        /// ProcessPlantQueue then retries a failed payment instead of stopping.
        /// </summary>
        private static bool _payWaiting;

        /// <summary>
        /// Judges cells in order from _validateNext until the stopwatch budget runs out; the
        /// do-while judges at least one cell per call, however small the budget.
        /// </summary>
        private static void ValidateSome(Player p, long budget)
        {
            if (_validateNext >= _cellCount) return;
            EnsureMasks();
            long start = Now();
            do
            {
                int i = _validateNext++;
                Vector3 pos = _cellPos[i];
                // Uses the anchor height as the reference for the downward ray and writes the
                // snapped ground position back into the cell.
                bool ok = CheckCell(ref pos, _info, false, _anchor.y);
                // Cell 0 sits where the ghost is, so it must also pass the game's own placement
                // check.
                if (ok && i == 0) ok = p.GetPlacementStatus() == Player.PlacementStatus.Valid;
                _cellPos[i] = pos;
                _cellState[i] = ok ? (byte)1 : (byte)2;
                if (ok) _validCount++; else _invalidCount++;
            }
            while (_validateNext < _cellCount && Now() - start < budget);
        }

        /// <summary>
        /// Drops the cell onto the ground, then checks ground type, biome, climate, roof, attach
        /// point, protected areas, blocking pieces and clearance in that order, returning false at
        /// the first failure. pos is moved to the ground hit even when a later check fails. With
        /// replant set, only terrain counts as ground and standing crops do not block.
        /// </summary>
        private static bool CheckCell(ref Vector3 pos, PieceInfo info, bool replant, float refY)
        {
            if (info == null || info.Piece == null) return false;
            EnsureMasks();
            Piece piece = info.Piece;
            Plant plant = info.Plant;

            // --- ground: raycast down from above the cell ---
            // Replanting samples terrain only, from the cell's own height.
            Vector3 groundRef = new Vector3(pos.x, Mathf.Max(refY, pos.y) + 40f, pos.z);
            RaycastHit hit;
            Heightmap hm;
            if (replant)
            {
                // Replanting only accepts terrain as ground.
                if (!Physics.Raycast(groundRef, Vector3.down, out hit, 120f, _terrainMask)) return false;
                hm = hit.collider.GetComponent<Heightmap>();
            }
            else
            {
                // For water-related pieces the ray also hits water, and a water hit rejects the
                // cell.
                bool water = piece.m_waterPiece || piece.m_noInWater;
                if (!Physics.Raycast(groundRef, Vector3.down, out hit, 120f, water ? _downWaterMask : _downMask)) return false;
                Collider col = hit.collider;
                // A hit on a collider that has a rigidbody rejects the cell.
                if (col == null || col.attachedRigidbody != null) return false;
                if (water && col.gameObject.layer == _waterLayer) return false;
                hm = col.GetComponent<Heightmap>();
            }
            // From here on pos is the ground point, which the caller stores.
            pos = hit.point;

            if (info.NeedHeightmap && hm == null) return false;
            if (info.NeedCultivated && (hm == null || !hm.IsCultivated(pos))) return false;
            if (piece.m_vegetationGroundOnly)
            {
                if (hm == null) return false;
                Heightmap.Biome b = hm.GetBiome(pos, 0.02f, false);
                float veg = hm.GetVegetationMask(pos);
                // Vegetation-ground pieces need a vegetation mask of at least 0.25 outside
                // AshLands and at most 0.1 inside it.
                if (b == Heightmap.Biome.AshLands ? veg > 0.1f : veg < 0.25f) return false;
            }

            // --- placement limits ---
            // With crops-any-biome on, a plant's biome requirement is skipped; heat,
            // cold and cultivation needs still apply.
            bool anyBiome = Cfg.CropsAnyBiome.Value && plant != null;
            // A piece's biome restriction applies unless crops-any-biome is on and the piece is a
            // plant.
            if (!anyBiome && piece.m_onlyInBiome != Heightmap.Biome.None
                && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == Heightmap.Biome.None) return false;

            if (plant != null)
            {
                // When the ray hit something other than a heightmap, the heightmap under the point
                // is looked up; if none is found, the plant climate checks are skipped.
                Heightmap plantGround = hm != null ? hm : Heightmap.FindHeightmap(pos);
                if (plantGround != null)
                {
                    Heightmap.Biome b = plantGround.GetBiome(pos, 0.02f, false);
                    if (!anyBiome && (b & plant.m_biome) == Heightmap.Biome.None) return false;
                    if (plant.m_needCultivatedGround && !plantGround.IsCultivated(pos)) return false;
                    // The heat and cold limits are lifted inside a shield generator's area.
                    if (!plant.m_tolerateHeat && b == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(pos)) return false;
                    if (!plant.m_tolerateCold && (b == Heightmap.Biome.DeepNorth || b == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(pos)) return false;
                }
                // Anything on the roof layers within 100 m overhead blocks a plant; when
                // replanting, crop pickables overhead do not.
                if (RayBlocked(pos, Vector3.up, 100f, _roofMask, replant)) return false;
                // A plant with an attach distance needs an attach point near the cell; an
                // exception during that lookup leaves the cell allowed.
                if (plant.m_attachDistance > 0f)
                {
                    try
                    {
                        Vector3 ap; Vector3 an; Quaternion ar;
                        if (!plant.GetClosestAttachPosRot(pos, out ap, out ar, out an)) return false;
                    }
                    catch { }
                }
            }

            // Unless the piece allows deep snow, a DeepNorth cell is rejected when its cultivation
            // mask exceeds the player's deep-snow build height.
            if (!piece.m_allowedInDeepSnow && hm != null && Player.m_localPlayer != null
                && hm.GetBiome(pos, 0.02f, false) == Heightmap.Biome.DeepNorth
                && hm.GetCultivationMask(pos) > Player.m_localPlayer.m_deepSnowBuildHeight) return false;
            if (Location.IsInsideNoBuildLocation(pos)) return false;
            // A cell inside a no-build location, or one that fails PrivateArea.CheckAccess, is
            // rejected.
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return false;

            // Rejects the cell when any piece within the block radius has the same name as one of
            // this piece's blocking pieces; names are compared, not prefabs.
            if (piece.m_blockRadius > 0f && piece.m_blockingPieces != null && piece.m_blockingPieces.Count > 0)
            {
                int m = Physics.OverlapSphereNonAlloc(pos, piece.m_blockRadius, Overlap, _pieceMask);
                for (int i = 0; i < m; i++)
                {
                    Collider c = Overlap[i];
                    // Each slot is nulled as it is read, so the shared buffer keeps no references
                    // after the call.
                    Overlap[i] = null;
                    if (c == null) continue;
                    Piece other = c.gameObject.GetComponentInParent<Piece>();
                    if (other == null) continue;
                    for (int j = 0; j < piece.m_blockingPieces.Count; j++)
                    {
                        Piece blocker = piece.m_blockingPieces[j];
                        // On this early return the unread rest of the buffer is cleared as well.
                        if (blocker != null && blocker.m_name == other.m_name) { ClearOverlap(i + 1, m); return false; }
                    }
                }
            }

            // Any collider on the clearance layers within SpaceRadius rejects the cell, including
            // the colliders of pieces already planted nearby.
            int n = Physics.OverlapSphereNonAlloc(pos, info.SpaceRadius, Overlap, _spaceMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = Overlap[i];
                Overlap[i] = null;
                if (c == null) continue;
                if (replant)
                {
                    // A still-standing crop does not block a replanted cell.
                    Pickable pk = c.GetComponentInParent<Pickable>();
                    if (pk != null && IsCropPickable(pk)) continue;
                }
                ClearOverlap(i + 1, n);
                return false;
            }
            return true;
        }

        // Clear the static scratch buffer for the overlaps this call never got to look at,
        // so it does not keep dead collider references.
        private static void ClearOverlap(int from, int to)
        {
            // Also bounded by the buffer length.
            for (int i = from; i < to && i < Overlap.Length; i++) Overlap[i] = null;
        }

        // Raycast that can ignore crop pickables: with ignoreCrops, every hit along the
        // ray is checked and only a non-crop collider counts as blocking.
        private static bool RayBlocked(Vector3 origin, Vector3 dir, float dist, int mask, bool ignoreCrops)
        {
            // Without ignoreCrops, a single raycast answers directly.
            if (!ignoreCrops) return Physics.Raycast(origin, dir, dist, mask);
            int n = Physics.RaycastNonAlloc(origin, dir, RayHits, dist, mask);
            bool blocked = false;
            // The loop keeps going after a blocking hit, so every returned slot is cleared.
            for (int r = 0; r < n; r++)
            {
                Collider col = RayHits[r].collider;
                if (!blocked && col != null)
                {
                    Pickable pk = col.GetComponentInParent<Pickable>();
                    if (pk == null || !IsCropPickable(pk)) blocked = true;
                }
                RayHits[r] = default(RaycastHit);
            }
            return blocked;
        }

        // =================================================================
        // RESOURCES
        //
        // Placement resources are paid from the player's inventory and then
        // from nearby containers.
        // =================================================================

        private static readonly List<Piece.Requirement> Reqs = new List<Piece.Requirement>(4);
        /// <summary>
        /// Index-aligned with Reqs: localized names, then inventory counts and container counts for
        /// the same requirement.
        /// </summary>
        private static readonly List<string> ReqLabel = new List<string>(4);
        private static readonly List<int> ReqInv = new List<int>(4);
        private static readonly List<int> ReqCont = new List<int>(4);
        /// <summary>
        /// Translation version the labels were built for; UpdateCounts rebuilds them when it
        /// changes.
        /// </summary>
        private static int _reqLangVersion = -1;
        /// <summary>
        /// Time of the last count refresh; -100 is a sentinel that forces the next refresh.
        /// </summary>
        private static float _countsAt = -100f;
        /// <summary>
        /// Container registry version at the last count refresh.
        /// </summary>
        private static int _countsVersion = -1;
        /// <summary>
        /// Containers usable for payment; RefreshPayContainers fills the list, and ContainerCount
        /// and Take read it.
        /// </summary>
        private static readonly List<Container> PayContainers = new List<Container>(32);
        /// <summary>
        /// _payVersion, _payAt and _payPos are the keys of the cache for non-forced container
        /// queries.
        /// </summary>
        private static int _payVersion = -1;
        private static float _payAt = -100f;
        private static Vector3 _payPos;
        /// <summary>
        /// Amount actually taken per requirement index during the last Pay; Refund reads it.
        /// </summary>
        private static readonly List<int> Taken = new List<int>(4);
        /// <summary>
        /// Scratch list for Prewarm, cleared after each use.
        /// </summary>
        private static readonly List<Container> PrewarmList = new List<Container>(16);

        /// <summary>
        /// Amount needed per placement: 0 for a missing requirement or item, for upgrade-only
        /// resources and for negative amounts.
        /// </summary>
        private static int Need(Piece.Requirement r)
        {
            if (r == null || r.m_resItem == null || r.m_upgraderResource) return 0;
            return Mathf.Max(0, r.GetAmount(0));
        }

        /// <summary>
        /// Shared item name, used for counting and for removal.
        /// </summary>
        private static string ResName(Piece.Requirement r)
        {
            return r.m_resItem.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Keeps, in piece order, at most four requirements with a positive amount, for the HUD and
        /// for the affordability check in HandlePlace; Pay and Affordable read the piece's full
        /// resource array instead.
        /// </summary>
        private static void BuildRequirements()
        {
            Reqs.Clear();
            ReqLabel.Clear();
            ReqInv.Clear();
            ReqCont.Clear();
            _countsAt = -100f;
            if (_piece == null || _piece.m_resources == null) return;
            for (int i = 0; i < _piece.m_resources.Length && Reqs.Count < 4; i++)
            {
                Piece.Requirement req = _piece.m_resources[i];
                if (Need(req) <= 0) continue;
                Reqs.Add(req);
                ReqLabel.Add(GameAccess.Localize(ResName(req)));
                ReqInv.Add(0);
                ReqCont.Add(0);
            }
            _reqLangVersion = Translation.Version;
        }

        /// <summary>
        /// Free when the player has placement cost disabled or the piece's free-build global key is
        /// set; any error counts as not free.
        /// </summary>
        private static bool IsFree(Player p, Piece piece)
        {
            if (p.PlacementCostDisabled) return true;
            try
            {
                return ZoneSystem.instance != null && piece != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            }
            catch { return false; }
        }

        /// <summary>
        /// Refreshes the free state, the containers and the counts for each requirement, with
        /// throttling: within 0.5 s a refresh runs only if the registry version changed, and within
        /// 0.1 s it never runs. After a refresh at 10.0 s, one at 10.3 s runs only on a version
        /// change, one at 10.05 s never runs and one at 10.6 s always runs.
        /// </summary>
        private static void UpdateCounts(Player p)
        {
            if (_reqLangVersion != Translation.Version) BuildRequirements();
            float now = Time.unscaledTime;
            if (now - _countsAt < 0.5f && _countsVersion == ContainerRegistry.Version) return;
            if (now - _countsAt >= 0f && now - _countsAt < 0.1f) return;
            _countsAt = now;
            _free = IsFree(p, _piece);
            Inventory inv = p.GetInventory();
            RefreshPayContainers(p, true, false);
            _countsVersion = ContainerRegistry.Version;
            for (int i = 0; i < Reqs.Count; i++)
            {
                string name = ResName(Reqs[i]);
                // Uses the same CountItems arguments as Pay and Take, so the HUD and the payment
                // count alike.
                ReqInv[i] = inv != null ? inv.CountItems(name, -1, true) : 0;
                ReqCont[i] = ContainerCount(name);
            }
        }

        /// <summary>
        /// Plants the HUD asks resources for: 1 for a single cell; with valid-only placement and a
        /// layout, every cell not yet marked invalid, so pending cells still count. Example: 20
        /// cells with 3 invalid and 5 pending give 17.
        /// </summary>
        private static int PlantsRequired()
        {
            int total = _rows * _cols;
            if (total <= 1) return 1;
            if (Cfg.GridValidOnly.Value && _hasAnchor) return Mathf.Max(0, _cellCount - _invalidCount);
            return total;
        }

        /// <summary>
        /// Queries the containers within building range. Strict mode also drops every container
        /// ContainerRegistry.PlayerReady rejects, records that in _payWaiting and marks the cache
        /// stale, so the filtered list is not reused.
        /// </summary>
        private static void RefreshPayContainers(Player p, bool force, bool strict = false)
        {
            Vector3 pos = p.transform.position;
            if (!force && !strict && _payVersion == ContainerRegistry.Version && Time.unscaledTime - _payAt < 1f
                && (pos - _payPos).sqrMagnitude < 4f) return;
            ContainerRegistry.Query(pos, Cfg.BuildingRange.Value, false, p.GetPlayerID(), PayContainers);
            // Cleared on every query; only strict mode can set it again.
            _payWaiting = false;
            if (strict)
            {
                for (int i = PayContainers.Count - 1; i >= 0; i--)
                {
                    if (ContainerRegistry.PlayerReady(PayContainers[i])) continue;
                    PayContainers.RemoveAt(i);
                    _payWaiting = true;
                }
                _payAt = -100f;
                return;
            }
            _payVersion = ContainerRegistry.Version;
            _payAt = Time.unscaledTime;
            _payPos = pos;
        }

        /// <summary>
        /// Sums an item over the pay containers; with KeepOne, each container holds one back, so
        /// stocks of 5, 1 and 0 give 4 + 0 + 0 = 4.
        /// </summary>
        private static int ContainerCount(string name)
        {
            int total = 0;
            for (int i = 0; i < PayContainers.Count; i++)
            {
                Container c = PayContainers[i];
                if (c == null) continue;
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                int n = inv.CountItems(name, -1, true);
                if (ChestTake.KeepOne && n > 0) n--;
                if (n > 0) total += n;
            }
            return total;
        }

        /// <summary>
        /// Returns how many placements the combined inventory and container stock covers, at most
        /// cap: the smallest have / need over the requirements. It also reports the need and the
        /// stock of the limiting requirement. Example: cap 12, one seed per plant and 7 seeds give
        /// 7, with 1 and 7 reported. With no positive requirement it returns cap.
        /// </summary>
        private static int Affordable(Player p, Piece.Requirement[] reqs, int cap, out int limitNeedPer, out int limitHave)
        {
            limitNeedPer = 0;
            limitHave = 0;
            if (reqs == null) return cap;
            Inventory inv = p.GetInventory();
            RefreshPayContainers(p, true, false);
            int result = cap;
            bool any = false;
            for (int i = 0; i < reqs.Length; i++)
            {
                int need = Need(reqs[i]);
                if (need <= 0) continue;
                string name = ResName(reqs[i]);
                int have = (inv != null ? inv.CountItems(name, -1, true) : 0) + ContainerCount(name);
                int times = have / need;
                // The first positive requirement always sets the result; later ones only lower it.
                if (!any || times < result)
                {
                    result = Mathf.Min(cap, times);
                    limitNeedPer = need;
                    limitHave = have;
                    any = true;
                }
            }
            return any ? result : cap;
        }

        /// <summary>
        /// Pays for one placement: checks the total for every requirement first, then takes each in
        /// order and records the amounts in Taken; a short take refunds what was taken so far. On
        /// success, Taken stays filled until SpawnPaid clears it, so no other Pay may run between
        /// this call and SpawnPaid.
        /// </summary>
        private static bool Pay(Player p, Piece.Requirement[] reqs)
        {
            Taken.Clear();
            if (reqs == null || reqs.Length == 0) return true;
            Inventory inv = p.GetInventory();
            if (inv == null) return false;
            // Strict refresh: containers that are not ready are left out, and _payWaiting records
            // that.
            RefreshPayContainers(p, true, true);
            for (int i = 0; i < reqs.Length; i++)
            {
                int need = Need(reqs[i]);
                if (need <= 0) continue;
                string name = ResName(reqs[i]);
                if (inv.CountItems(name, -1, true) + ContainerCount(name) < need) return false;
            }
            Taken.Clear();
            bool ok = true;
            for (int i = 0; i < reqs.Length; i++)
            {
                int need = Need(reqs[i]);
                int got = need > 0 ? Take(inv, ResName(reqs[i]), need) : 0;
                // Zero-need entries record 0, so Taken's indexes match reqs for Refund.
                Taken.Add(got);
                if (got < need) { ok = false; break; }
            }
            // After a break, Taken holds the entries up to and including the short one, and Refund
            // returns them.
            if (!ok) Refund(p, reqs);
            // Forces the HUD counts to refresh, since the stock changed.
            _countsAt = -100f;
            return ok;
        }

        /// <summary>
        /// Removes up to amount, from the own inventory first and then from the containers in list
        /// order; each removal is measured by counting again rather than assumed, and the real
        /// total is returned.
        /// </summary>
        private static int Take(Inventory own, string name, int amount)
        {
            int got = 0;
            int have = own.CountItems(name, -1, true);
            if (have > 0)
            {
                own.RemoveItem(name, Mathf.Min(amount, have), -1, true);
                got += Mathf.Max(0, have - own.CountItems(name, -1, true));
            }
            int keep = ChestTake.KeepOne ? 1 : 0;
            for (int i = 0; i < PayContainers.Count && got < amount; i++)
            {
                Container c = PayContainers[i];
                if (c == null) continue;
                Inventory inv = c.GetInventory();
                // A container is skipped when it holds no more than the kept unit or when
                // ContainerRegistry.PrepareWrite refuses it.
                if (inv == null || inv.CountItems(name, -1, true) <= keep || !ContainerRegistry.PrepareWrite(c)) continue;
                int before = inv.CountItems(name, -1, true);
                // Example: 5 needed, 2 taken from the inventory, a container holding 4 with
                // KeepOne gives min(3, 3) = 3, for a total of 5.
                int take = Mathf.Min(amount - got, before - keep);
                if (take <= 0) continue;
                inv.RemoveItem(name, take, -1, true);
                got += Mathf.Max(0, before - inv.CountItems(name, -1, true));
            }
            return got;
        }

        /// <summary>
        /// Returns every amount recorded in Taken: into the inventory as far as AddExact fits, with
        /// the rest dropped 1 m above the player in stacks no larger than the item's max stack. An
        /// error for one requirement is logged and the others continue.
        /// </summary>
        private static void Refund(Player p, Piece.Requirement[] reqs)
        {
            Inventory inv = p.GetInventory();
            for (int i = 0; i < Taken.Count && i < reqs.Length; i++)
            {
                int amount = Taken[i];
                if (amount <= 0 || reqs[i] == null || reqs[i].m_resItem == null) continue;
                try
                {
                    ItemDrop.ItemData item = ContainerTransfer.Template(reqs[i].m_resItem, false);
                    int added = inv != null ? ContainerRegistry.AddExact(inv, item, amount) : 0;
                    int left = amount - added;
                    int stack = Mathf.Max(1, item.m_shared.m_maxStackSize);
                    while (left > 0)
                    {
                        int drop = Mathf.Min(stack, left);
                        // Example: 130 left with a stack size of 50 drops 50, 50 and 30.
                        ItemDrop.DropItem(item, drop, p.transform.position + Vector3.up, Quaternion.identity);
                        left -= drop;
                    }
                }
                catch (Exception ex) { Plugin.Warn("Farming refund error: " + ex.Message); }
            }
            Taken.Clear();
        }

        // =================================================================
        // PLACEMENT
        // =================================================================

        private static MethodInfo _setCreator;
        /// <summary>
        /// Platform user id passed to the game's two-argument creator setter when both are found.
        /// </summary>
        private static object _platformUserId;
        /// <summary>
        /// Resolution is retried at most every 30 s until an id is found.
        /// </summary>
        private static float _creatorTriedAt = -100f;
        /// <summary>
        /// Time of the last logged placement warning, for WarnLimited.
        /// </summary>
        private static float _lastWarn = -100f;
        /// <summary>
        /// Scratch list for the IPlaced callbacks in Spawn.
        /// </summary>
        private static readonly List<IPlaced> PlacedBuffer = new List<IPlaced>(4);

        /// <summary>
        /// Follows properties by reflection from the platform manager type named below to the local
        /// user's platform id; any missing link leaves _platformUserId null, and SetCreator then
        /// uses its fallback.
        /// </summary>
        private static void ResolveCreator()
        {
            if (_platformUserId != null || Time.unscaledTime - _creatorTriedAt < 30f) return;
            _creatorTriedAt = Time.unscaledTime;
            try
            {
                if (_setCreator == null) _setCreator = GameAccess.FindMethod(typeof(Piece), "SetCreator");
                Type manager = AccessTools.TypeByName("Splatform.PlatformManager");
                PropertyInfo platformProp = manager != null
                    ? manager.GetProperty("DistributionPlatform", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    : null;
                object platform = platformProp != null ? platformProp.GetValue(null, null) : null;
                if (platform == null) return;
                PropertyInfo userProp = platformProp.PropertyType.GetProperty("LocalUser");
                object user = userProp != null ? userProp.GetValue(platform, null) : null;
                if (user == null) return;
                PropertyInfo idProp = userProp.PropertyType.GetProperty("PlatformUserID");
                _platformUserId = idProp != null ? idProp.GetValue(user, null) : null;
            }
            catch { _platformUserId = null; }
        }

        /// <summary>
        /// Prefers the game's creator setter with the player and platform ids; if that is
        /// unavailable or throws, it writes the creator field and the ZDO directly, only on the
        /// owning view and only while no creator is set yet.
        /// </summary>
        private static void SetCreator(Piece piece, Player p)
        {
            long id = p.GetPlayerID();
            if (_setCreator != null && _platformUserId != null)
            {
                try
                {
                    GameAccess.Call(_setCreator, piece, new object[] { id, _platformUserId });
                    return;
                }
                catch { }
            }
            try
            {
                ZNetView view = PieceViewRef != null ? PieceViewRef(piece) : null;
                if (CreatorRef == null || view == null || !view.IsOwner() || view.GetZDO() == null || CreatorRef(piece) != 0L) return;
                CreatorRef(piece) = id;
                view.GetZDO().Set(ZDOVars.s_creator, id);
            }
            catch { }
        }

        /// <summary>
        /// Instantiates the piece and then runs the placement side effects one by one: creator,
        /// wear setup, item-drop piece state, IPlaced callbacks, optional effect, cheat flag, build
        /// stats and skill gain. An exception in those steps is logged, and the object still counts
        /// as placed.
        /// </summary>
        private static GameObject Spawn(Player p, Piece prefab, Vector3 pos, Quaternion rot, bool effect, bool cheated, Skills.SkillType skill)
        {
            // The terrain-modifier placement trigger is switched on just around Instantiate;
            // finally switches it off even when Instantiate throws.
            TerrainModifier.SetTriggerOnPlaced(true);
            GameObject obj;
            try { obj = UnityEngine.Object.Instantiate(prefab.gameObject, pos, rot); }
            finally { TerrainModifier.SetTriggerOnPlaced(false); }
            if (obj == null) return null;
            try
            {
                Piece placed = obj.GetComponent<Piece>();
                if (placed != null) SetCreator(placed, p);
                WearNTear wear = obj.GetComponent<WearNTear>();
                if (wear != null) wear.OnPlaced();
                ItemDrop drop = obj.GetComponent<ItemDrop>();
                if (drop != null) drop.MakePiece(true);
                PlacedBuffer.Clear();
                obj.GetComponents<IPlaced>(PlacedBuffer);
                for (int i = 0; i < PlacedBuffer.Count; i++) PlacedBuffer[i].OnPlaced();
                PlacedBuffer.Clear();
                // The effect plays only when requested; the queues request it for every 25th
                // planted or every 20th replanted crop.
                if (effect && prefab.m_placeEffect != null)
                    prefab.m_placeEffect.Create(pos, rot, obj.transform, 1f, -1, p.GetZDOID());
                if (cheated)
                {
                    ZNetView view = obj.GetComponent<ZNetView>();
                    if (view != null && view.GetZDO() != null) view.GetZDO().Set(ZDOVars.s_cheated, true);
                }
                Game game = Game.instance;
                if (game != null)
                {
                    game.IncrementPlayerStat(PlayerStatType.Builds, 1f, cheated);
                    PlayerProfile profile = game.GetPlayerProfile();
                    if (profile != null) profile.IncrementStatBuildPiecePlaced(prefab.m_name, 1f, cheated);
                }
                if (skill != Skills.SkillType.None)
                {
                    int debt = RemoveDebtRef != null ? RemoveDebtRef(p) : 0;
                    // A positive debt is paid off, one per placement, instead of a skill raise.
                    if (debt > 0) RemoveDebtRef(p) = debt - 1;
                    else p.RaiseSkill(skill, 1f);
                }
            }
            catch (Exception ex) { WarnLimited("Farming: plant setup error: " + ex.Message); }
            return obj;
        }

        /// <summary>
        /// Runs after a successful Pay: on success the payment is kept by clearing Taken, and on
        /// failure it is refunded unless the placement was free.
        /// </summary>
        private static bool SpawnPaid(Player p, Piece prefab, Vector3 pos, Quaternion rot, bool effect, bool cheated, Skills.SkillType skill, bool free)
        {
            GameObject obj = null;
            try { obj = Spawn(p, prefab, pos, rot, effect, cheated, skill); }
            catch (Exception ex) { WarnLimited("Farming: plant could not be created: " + ex.Message); }
            if (obj != null)
            {
                Taken.Clear();
                return true;
            }
            if (!free) Refund(p, prefab.m_resources);
            return false;
        }

        /// <summary>
        /// At most one warning per 30 s; warnings in between are dropped.
        /// </summary>
        private static void WarnLimited(string text)
        {
            if (Time.unscaledTime - _lastWarn < 30f) return;
            _lastWarn = Time.unscaledTime;
            Plugin.Warn(text);
        }

        /// <summary>
        /// Cheated when the inventory reports the resources as cheated or the player has the
        /// no-cost cheat, unless cheat checks are bypassed; any error counts as not cheated.
        /// </summary>
        private static bool Cheated(Player p, Piece piece)
        {
            try
            {
                Inventory inv = p.GetInventory();
                return ((inv != null && inv.ItemCheated(piece.m_resources, -1, true)) || p.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
            }
            catch { return false; }
        }

        /// <summary>
        /// True only for the local player placing exactly the selected grid piece in a grid of more
        /// than one cell.
        /// </summary>
        internal static bool GridArmed(Player p, Piece piece)
        {
            return _gridMode && _info != null && piece != null && piece == _piece && p == Player.m_localPlayer && _rows * _cols > 1;
        }

        /// <summary>
        /// Returns false only when the grid is not armed; every armed case returns true, including
        /// refusals that only show a message. The checks run in order: queue busy, validation
        /// unfinished, invalid cells without valid-only mode, no valid cell, then enough resources
        /// for every valid cell.
        /// </summary>
        internal static bool HandlePlace(Player p, Piece piece)
        {
            if (!GridArmed(p, piece)) return false;
            if (_qActive) { GameAccess.Center(Translation.T("fmu_msg_busy")); return true; }
            if (!_hasAnchor || _validateNext < _cellCount) { GameAccess.Center(Translation.T("fmu_msg_validating")); return true; }
            if (_invalidCount > 0 && !Cfg.GridValidOnly.Value) { GameAccess.Center(Translation.T("fmu_msg_invalid", _invalidCount)); return true; }
            if (_validCount <= 0) { GameAccess.Center(Translation.T("fmu_msg_no_valid")); return true; }
            _countsAt = -100f;
            UpdateCounts(p);
            // Resources are checked for the valid cells only, since the queue receives only those.
            int plants = _validCount;
            if (!_free)
            {
                for (int i = 0; i < Reqs.Count; i++)
                {
                    // Example: 1 seed per plant and 17 valid cells need 17; 10 carried plus 5 in
                    // containers reports 17 needed against 15.
                    int need = Need(Reqs[i]) * plants;
                    int have = ReqInv[i] + ReqCont[i];
                    if (have < need)
                    {
                        GameAccess.Center(Translation.T("fmu_msg_not_enough", ReqLabel[i], need, have));
                        return true;
                    }
                }
            }
            StartQueue(p, piece);
            return true;
        }

        // =================================================================
        // PLANT QUEUE
        // =================================================================

        private static bool _qActive;
        /// <summary>
        /// Player the queue belongs to; Tick stops the queue if the local player changes.
        /// </summary>
        private static Player _qPlayer;
        private static Piece _qPiece;
        private static PieceInfo _qInfo;
        /// <summary>
        /// Ground positions of the valid cells, copied at start, so a new layout does not change a
        /// running queue.
        /// </summary>
        private static Vector3[] _qPos = new Vector3[0];
        private static int _qCount;
        private static int _qNext;
        private static int _qPlanted;
        private static int _qSkipped;
        private static Quaternion _qRot;
        private static bool _qRandomRot;
        private static bool _qCheated;
        private static bool _qFree;
        private static Skills.SkillType _qSkill;
        /// <summary>
        /// Game time before which the queue pauses after a container wait.
        /// </summary>
        private static float _qWaitUntil;
        /// <summary>
        /// Consecutive payment waits; reset after each successful payment.
        /// </summary>
        private static int _qWaits;
        private const int MaxPlantsPerFrame = 40;

        /// <summary>
        /// Copies everything the queue needs (valid cells in layout order, piece, metadata,
        /// rotation, free and cheat state, skill), so grid changes after the start do not reach it;
        /// then charges the tool once and activates the queue.
        /// </summary>
        private static void StartQueue(Player p, Piece piece)
        {
            // The position buffer only grows, and holds at least 16 entries.
            if (_qPos.Length < _validCount) _qPos = new Vector3[Mathf.Max(_validCount, 16)];
            int n = 0;
            for (int i = 0; i < _cellCount; i++)
                if (_cellState[i] == 1) _qPos[n++] = _cellPos[i];
            _qCount = n;
            _qNext = 0;
            _qWaits = 0;
            _qWaitUntil = 0f;
            Prewarm(p);
            _qPlanted = 0;
            _qSkipped = 0;
            _qPlayer = p;
            _qPiece = piece;
            _qInfo = _info;
            _qRot = _ghostRot;
            _qRandomRot = piece.m_randomInitBuildRotation;
            // The free state is the one UpdateCounts last computed.
            _qFree = _free;
            _qCheated = Cheated(p, piece);
            ItemDrop.ItemData tool = RightItem(p);
            // The skill comes from the held tool's build table, with Farming as the default.
            _qSkill = (tool != null && tool.m_shared.m_buildPieces != null) ? tool.m_shared.m_buildPieces.m_skill : Skills.SkillType.Farming;
            ResolveCreator();
            ChargeOnce(p, tool);
            _qActive = true;
            GameAccess.Message(Translation.T("fmu_msg_started", n));
        }

        // Stamina, durability, animation and noise are charged once per grid.
        private static void ChargeOnce(Player p, ItemDrop.ItemData tool)
        {
            // Each charge step has its own try, so a failure in one does not skip the others.
            try { if (BuildStamina != null) p.UseStamina(BuildStamina(p)); } catch { }
            try
            {
                if (tool != null && tool.m_shared.m_useDurability && PlaceDurability != null)
                    tool.m_durability = Mathf.Max(0f, tool.m_durability - PlaceDurability(p, tool) * Game.m_durabilityRate);
            }
            catch { }
            try
            {
                p.FaceLookDirection();
                ZSyncAnimation zanim = ZanimRef != null ? ZanimRef(p) : null;
                if (zanim != null && tool != null && tool.m_shared.m_attack != null && !string.IsNullOrEmpty(tool.m_shared.m_attack.m_attackAnimation))
                    zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                p.AddNoise(50f);
            }
            catch { }
        }

        private static int PlantsPerFrame
        {
            // 12 placements per frame in multiplayer, 40 otherwise.
            get { return Multiplayer() ? 12 : MaxPlantsPerFrame; }
        }

        /// <summary>
        /// A client always counts as multiplayer, and a server only while peers are connected; no
        /// network instance, or an error, counts as single player.
        /// </summary>
        internal static bool Multiplayer()
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            try { return net.IsServer() ? net.GetPeers().Count > 0 : true; }
            catch { return false; }
        }

        /// <summary>
        /// Places queued cells within the frame budget and the per-frame cap: each cell is checked
        /// again, paid for and spawned, and the end of the queue brings a summary. A skipped cell
        /// does not stop the queue; a failed payment or spawn does.
        /// </summary>
        private static void ProcessPlantQueue(Player p, long budget)
        {
            // Time.time stops with a zero time scale, and so does this wait.
            if (Time.time < _qWaitUntil) return;
            long start = Now();
            int planted = 0;
            while (_qNext < _qCount)
            {
                if (_qPiece == null)
                {
                    StopQueue(Translation.T("fmu_msg_stopped", _qPlanted));
                    return;
                }
                Vector3 pos = _qPos[_qNext++];
                // The stored position is already on the ground, so its own height is the
                // reference; the cell is judged again because conditions may have changed since
                // validation.
                if (!CheckCell(ref pos, _qInfo, false, pos.y))
                {
                    _qSkipped++;
                }
                else
                {
                    if (!_qFree && !Pay(p, _qPiece.m_resources))
                    {
                        // The payment failed while some container was not ready: the same cell is
                        // retried after 1.7 s, up to four waits in a row, and a fifth consecutive
                        // failure stops the queue.
                        if (_payWaiting && _qWaits < 4)
                        {
                            // Containers still loading: retry this cell shortly.
                            _qNext--;
                            _qWaits++;
                            _qWaitUntil = Time.time + 1.5f + 0.2f;
                            return;
                        }
                        StopQueue(Translation.T("fmu_msg_out_of_resources", _qPlanted));
                        return;
                    }
                    _qWaits = 0;
                    // The first plant keeps the ghost rotation; with random rotation, each later
                    // plant gets one of 16 yaw steps of 22.5 degrees.
                    Quaternion rot = _qRandomRot && _qPlanted > 0 ? Quaternion.Euler(0f, 22.5f * UnityEngine.Random.Range(0, 16), 0f) : _qRot;
                    // The placement effect plays for the 1st, 26th, 51st and each further 25th
                    // plant.
                    if (!SpawnPaid(p, _qPiece, pos, rot, _qPlanted % 25 == 0, _qCheated, _qSkill, _qFree))
                    {
                        StopQueue(Translation.T("fmu_msg_stopped", _qPlanted));
                        return;
                    }
                    _qPlanted++;
                    planted++;
                }
                // Checked after every cell, skipped ones included, so each call handles at least
                // one cell.
                if (planted >= PlantsPerFrame || Now() - start >= budget) break;
            }
            // Reaching the end reports the planted count, and the skipped count if any cells were
            // skipped.
            if (_qNext >= _qCount)
                StopQueue(_qSkipped > 0
                    ? Translation.T("fmu_msg_done_skipped", _qPlanted, _qSkipped)
                    : Translation.T("fmu_msg_done", _qPlanted));
        }

        /// <summary>
        /// Ends the queue, forces the next count refresh and shows the message if one is given; the
        /// copied position buffer stays allocated and StartQueue reuses it.
        /// </summary>
        private static void StopQueue(string message)
        {
            _qActive = false;
            _qPlayer = null;
            _qPiece = null;
            _qInfo = null;
            _qCount = 0;
            _qNext = 0;
            _countsAt = -100f;
            if (!string.IsNullOrEmpty(message)) GameAccess.Message(message);
        }

        // =================================================================
        // GRID OVERLAY AND HUD
        // =================================================================

        private static Material _mat;
        /// <summary>
        /// Set once the shader lookup failed, so the lookup is not retried and no overlay is drawn.
        /// </summary>
        private static bool _matFailed;
        private static readonly Color ColValid = new Color(0.35f, 0.95f, 0.35f, 0.75f);
        private static readonly Color ColInvalid = new Color(1f, 0.25f, 0.2f, 0.8f);
        private static readonly Color ColPending = new Color(0.95f, 0.85f, 0.3f, 0.55f);
        /// <summary>
        /// Fixed HUD line buffer; Line drops anything beyond 12 lines.
        /// </summary>
        private static readonly string[] HudText = new string[12];
        private static readonly byte[] HudKind = new byte[12]; // 0 title, 1 normal, 2 dim, 3 good, 4 bad
        /// <summary>
        /// Hash of the inputs the HUD text was last built from.
        /// </summary>
        private static int _hudStamp = int.MinValue;
        private static GUIStyle _sTitle, _sNormal, _sDim, _sGood, _sBad;
        /// <summary>
        /// Scale the styles were built for; -1 forces the first build.
        /// </summary>
        private static float _stylesScale = -1f;

        /// <summary>
        /// Creates an unlit colour material once: alpha blending, no culling, no depth writes and a
        /// less-or-equal depth test, so diamonds behind terrain are hidden.
        /// </summary>
        private static bool EnsureMaterial()
        {
            if (_mat != null) return true;
            if (_matFailed) return false;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) { _matFailed = true; return false; }
            _mat = new Material(shader);
            _mat.hideFlags = HideFlags.HideAndDontSave;
            _mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            _mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            _mat.SetInt("_Cull", (int)CullMode.Off);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            return true;
        }

        // Draws a small diamond per cell, coloured by its validation state.
        internal static void OnRender()
        {
            // Draws only with a laid-out grid of more than one cell, and only for the main camera.
            if (!_gridMode || !_hasAnchor || _cellCount <= 1 || _info == null) return;
            Camera cam = Camera.current;
            if (cam == null || cam != Utils.GetMainCamera()) return;
            if (!EnsureMaterial()) return;
            // Diamond half-size is 30% of the spacing within 0.08–0.45 m: spacing 0.82 gives 0.246
            // m.
            float size = Mathf.Clamp(_info.Spacing * 0.3f, 0.08f, 0.45f);
            Vector3 f = _fwd * size;
            Vector3 r = _right * size;
            // Lifted 6 cm above the ground point each cell was moved to.
            Vector3 lift = new Vector3(0f, 0.06f, 0f);
            _mat.SetPass(0);
            GL.PushMatrix();
            GL.MultMatrix(Matrix4x4.identity);
            GL.Begin(GL.QUADS);
            byte last = 255;
            for (int i = 0; i < _cellCount; i++)
            {
                byte state = _cellState[i];
                // The colour is sent again only when the state differs from the previous cell's.
                if (state != last)
                {
                    GL.Color(state == 2 ? ColInvalid : state == 1 ? ColValid : ColPending);
                    last = state;
                }
                Vector3 c = _cellPos[i] + lift;
                GL.Vertex(c + f);
                GL.Vertex(c + r);
                GL.Vertex(c - f);
                GL.Vertex(c - r);
            }
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Appends one HUD line; lines beyond the buffer are dropped.
        /// </summary>
        private static void Line(byte kind, string text)
        {
            if (_hudLines >= HudText.Length) return;
            HudText[_hudLines] = text;
            HudKind[_hudLines] = kind;
            _hudLines++;
        }

        /// <summary>
        /// Rebuilds the HUD lines only when a hash of everything they show changes, so
        /// Translation.T runs only then. The status lines follow the refusal order of HandlePlace,
        /// so the HUD names the reason a click would be refused.
        /// </summary>
        private static void BuildHud()
        {
            int required = _gridMode ? PlantsRequired() : 0;
            int stamp = 17;
            stamp = stamp * 31 + (_gridMode ? 1 : 0);
            stamp = stamp * 31 + _rows;
            stamp = stamp * 31 + _cols * 7;
            stamp = stamp * 31 + required;
            stamp = stamp * 31 + (_hasAnchor ? 1 : 0);
            stamp = stamp * 31 + _validateNext;
            stamp = stamp * 31 + _cellCount;
            stamp = stamp * 31 + _invalidCount;
            stamp = stamp * 31 + (_free ? 1 : 0);
            stamp = stamp * 31 + (Cfg.GridValidOnly.Value ? 1 : 0);
            // The counts feed the stamp, so a change in stock rebuilds the text.
            for (int i = 0; i < Reqs.Count; i++) stamp = stamp * 31 + ReqInv[i] * 3 + ReqCont[i] * 5;
            stamp = stamp * 31 + (_qActive ? _qNext + 1 : 0);
            stamp = stamp * 31 + _qCount;
            stamp = stamp * 31 + (_hActive ? _jobNext + _waitNext + 1 : 0);
            stamp = stamp * 31 + Jobs.Count;
            stamp = stamp * 31 + Translation.Version;
            if (stamp == _hudStamp && _hudLines > 0) return;
            _hudStamp = stamp;
            _hudLines = 0;

            if (_gridMode)
            {
                if (_rows * _cols > 1) Line(0, Translation.T("fmu_grid_size", _rows, _cols, required));
                Line(2, Translation.T("fmu_grid_hint"));
                bool short_ = false;
                for (int i = 0; i < Reqs.Count; i++)
                {
                    if (_free)
                    {
                        Line(1, Translation.T("fmu_req_free", ReqLabel[i]));
                    }
                    else
                    {
                        // Example: 1 per plant and 17 required shows 17 needed against carried
                        // plus container stock.
                        int need = Need(Reqs[i]) * required;
                        int have = ReqInv[i] + ReqCont[i];
                        bool missing = need > have;
                        short_ |= missing;
                        Line(missing ? (byte)4 : (byte)1, Translation.T("fmu_req_line", ReqLabel[i], need, have, ReqInv[i], ReqCont[i]));
                    }
                }
                if (_rows * _cols > 1)
                {
                    if (!_hasAnchor) Line(2, Translation.T("fmu_status_no_ghost"));
                    else if (_validateNext < _cellCount)
                        Line(2, Translation.T("fmu_status_validating", _cellCount > 0 ? _validateNext * 100 / _cellCount : 0));
                    else if (_invalidCount > 0 && !Cfg.GridValidOnly.Value)
                        Line(4, Translation.T("fmu_status_invalid_block", _invalidCount));
                    else if (_validCount <= 0)
                        Line(4, Translation.T("fmu_status_no_valid"));
                    else
                    {
                        // In valid-only mode, invalid cells are only mentioned and do not block.
                        if (_invalidCount > 0) Line(2, Translation.T("fmu_status_invalid_skip", _invalidCount));
                        if (short_) Line(4, Translation.T("fmu_status_not_enough"));
                        else if (_qActive) Line(2, Translation.T("fmu_status_busy"));
                        else Line(3, Translation.T("fmu_status_ready", _validCount));
                    }
                }
            }
            if (_qActive) Line(1, Translation.T("fmu_queue", _qNext, _qCount));
            // The index is capped at the job count for display.
            if (_hActive) Line(1, Translation.T("fmu_harvest_queue", Mathf.Min(_jobNext, Jobs.Count), Jobs.Count));
        }

        private static GUIStyle MakeStyle(int size, Color color, FontStyle fs)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                normal = { textColor = color },
                alignment = TextAnchor.MiddleLeft,
                fontStyle = fs,
                wordWrap = false,
                clipping = TextClipping.Clip,
                richText = false
            };
        }

        /// <summary>
        /// Styles are rebuilt when the UI scale changes by 0.01 or more; at scale 1.2 the title,
        /// normal, dim, good and bad sizes are 20, 17, 16, 17 and 17.
        /// </summary>
        private static void EnsureStyles()
        {
            float scale = QolUi.Scale;
            if (_sTitle != null && Mathf.Abs(scale - _stylesScale) < 0.01f) return;
            _stylesScale = scale;
            _sTitle = MakeStyle(Mathf.RoundToInt(17f * scale), QolUi.Gold, FontStyle.Bold);
            _sNormal = MakeStyle(Mathf.RoundToInt(14f * scale), QolUi.Text, FontStyle.Normal);
            _sDim = MakeStyle(Mathf.RoundToInt(13f * scale), QolUi.Dim, FontStyle.Normal);
            _sGood = MakeStyle(Mathf.RoundToInt(14f * scale), QolUi.Ok, FontStyle.Bold);
            _sBad = MakeStyle(Mathf.RoundToInt(14f * scale), QolUi.Bad, FontStyle.Bold);
        }

        /// <summary>
        /// Only draws the lines BuildHud prepared, and only on repaint events.
        /// </summary>
        internal static void OnGui()
        {
            if (!_hudVisible || _hudLines <= 0) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            float scale = QolUi.Scale;
            float lineH = 21f * scale;
            float pad = 9f * scale;
            float width = Mathf.Min(560f * scale, Screen.width - 20f);
            // A centred box 9% down the screen, at most 560 scaled pixels wide; at scale 1, five
            // lines make it 18 + 105 = 123 pixels tall.
            Rect box = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.09f, width, pad * 2f + _hudLines * lineH);
            // GameLook is on only while the frame is drawn, and finally resets it even if drawing
            // throws.
            QolUi.GameLook = true;
            try
            {
                if (GameSkin.Ready) QolUi.Window(box);
                else
                {
                    QolUi.Card(box);
                    QolUi.Frame(box, 1f);
                }
            }
            finally { QolUi.GameLook = false; }
            float y = box.y + pad;
            for (int i = 0; i < _hudLines; i++)
            {
                GUIStyle style;
                switch (HudKind[i])
                {
                    case 0: style = _sTitle; break;
                    case 2: style = _sDim; break;
                    case 3: style = _sGood; break;
                    case 4: style = _sBad; break;
                    default: style = _sNormal; break;
                }
                // Null text draws as an empty label.
                TextFit.Label(new Rect(box.x + pad, y, width - pad * 2f, lineH), HudText[i] ?? "", style);
                y += lineH;
            }
        }

        // =================================================================
        // AREA HARVEST AND REPLANT
        // =================================================================

        sealed class CropInfo
        {
            /// <summary>
            /// Piece that plants this grown crop; its PieceInfo is computed on first use through
            /// Info.
            /// </summary>
            public Piece Piece;
            private PieceInfo _info;

            public PieceInfo Info
            {
                get
                {
                    if (_info == null) _info = GetInfo(Piece);
                    return _info;
                }
            }
        }

        sealed class HarvestJob
        {
            public Pickable Pick;
            public ZNetView View;
            /// <summary>
            /// Network id, used as the tie-breaker when two jobs are equally distant.
            /// </summary>
            public ZDOID Id;
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// Squared distance from the aimed crop; jobs are sorted nearest first.
            /// </summary>
            public float Dist;
            /// <summary>
            /// Set on the first affordable jobs when replanting was chosen.
            /// </summary>
            public bool Replant;
            /// <summary>
            /// Game time of the pick, for the replant wait.
            /// </summary>
            public float PickedAt;
        }

        /// <summary>
        /// Scene and prefab count the crop map was built for; a change in either rebuilds the map.
        /// </summary>
        private static ZNetScene _cropsScene;
        private static int _cropsPrefabCount = -1;
        /// <summary>
        /// Grown crop prefabs keyed by the stable hash of their name, looked up with
        /// zdo.GetPrefab().
        /// </summary>
        private static readonly Dictionary<int, CropInfo> Crops = new Dictionary<int, CropInfo>();

        private static bool _hActive;
        /// <summary>
        /// Free state captured when a replant run starts.
        /// </summary>
        private static bool _hFree;
        private static bool _hCheated;
        /// <summary>
        /// Set after a failed replant payment or spawn; every later waiting job is then counted as
        /// skipped.
        /// </summary>
        private static bool _hReplantStopped;
        private static Player _hPlayer;
        private static CropInfo _hCrop;
        /// <summary>
        /// Next index into Jobs; _waitNext is the next index into Waiting.
        /// </summary>
        private static int _jobNext;
        private static int _waitNext;
        private static int _hHarvested;
        private static int _hReplanted;
        private static int _hReplantSkipped;
        private const int MaxHarvestPerFrame = 25;
        /// <summary>
        /// Seconds a replant job waits for the picked object to disappear before it is skipped.
        /// </summary>
        private const float ReplantWait = 5f;
        private static readonly List<HarvestJob> Jobs = new List<HarvestJob>();
        /// <summary>
        /// Replant jobs in pick order, handled strictly first in, first out.
        /// </summary>
        private static readonly List<HarvestJob> Waiting = new List<HarvestJob>();
        /// <summary>
        /// Instance ids already queued, so a pickable with several colliders is queued once.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Overlap buffer for the area search; StartHarvest doubles it when a query fills it, up to
        /// 32768 slots.
        /// </summary>
        private static Collider[] _hBuffer = new Collider[1024];
        private static readonly Comparison<HarvestJob> JobOrder = (x, y) =>
        {
            int c = x.Dist.CompareTo(y.Dist);
            return c != 0 ? c : x.Id.CompareTo(y.Id);
        };

        /// <summary>
        /// Snapshot of the last valid aimed crop, kept after the hover leaves it.
        /// </summary>
        private static GameObject _aimObj;
        private static Pickable _aimPick;
        private static ZNetView _aimView;
        private static int _aimPrefab;
        /// <summary>
        /// Layers of the aimed crop's active colliders; the area search only looks on these layers.
        /// </summary>
        private static int _aimMask;
        private static Vector3 _aimPos;
        private static Quaternion _aimRot;
        private static ZDOID _aimId;
        /// <summary>
        /// Last time the aim was confirmed; a chord more than 0.3 s later is ignored.
        /// </summary>
        private static float _aimSeenAt = -100f;
        private static readonly List<Collider> OwnCols = new List<Collider>(8);

        // Map every grown crop prefab to the piece that plants it.
        private static void EnsureCrops()
        {
            // Scans every registered prefab for plants whose grown variants carry a Pickable and
            // maps each such variant to the plant's piece.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            if (scene == _cropsScene && scene.m_prefabs.Count == _cropsPrefabCount) return;
            _cropsScene = scene;
            _cropsPrefabCount = scene.m_prefabs.Count;
            Crops.Clear();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null) continue;
                Plant plant = prefab.GetComponent<Plant>();
                if (plant == null || plant.m_grownPrefabs == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                for (int j = 0; j < plant.m_grownPrefabs.Length; j++)
                {
                    GameObject grown = plant.m_grownPrefabs[j];
                    if (grown == null || grown.GetComponent<Pickable>() == null) continue;
                    int hash = grown.name.GetStableHashCode();
                    // When several plants grow the same prefab, the first one scanned is kept.
                    if (!Crops.ContainsKey(hash)) Crops[hash] = new CropInfo { Piece = piece };
                }
            }
        }

        /// <summary>
        /// Rebuilds the map if needed; null for prefabs that no plant grows.
        /// </summary>
        private static CropInfo CropOf(int prefabHash)
        {
            EnsureCrops();
            CropInfo crop;
            return Crops.TryGetValue(prefabHash, out crop) ? crop : null;
        }

        /// <summary>
        /// True when the pickable's network object is a grown crop in the map.
        /// </summary>
        private static bool IsCropPickable(Pickable pk)
        {
            ZNetView view = PickView(pk);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && CropOf(zdo.GetPrefab()) != null;
        }

        private static int HarvestPerFrame
        {
            // 10 picks per frame in multiplayer, 25 otherwise.
            get { return Multiplayer() ? 10 : MaxHarvestPerFrame; }
        }

        // Remember the last aimed pickable so the chord still works after the
        // hover moves off it for a moment (onto nothing or something that is no pickable).
        private static void TrackAim(Player p)
        {
            GameObject hover = p.GetHoverObject();
            // A hover on nothing or on a non-pickable keeps the last aim, which then ages out
            // after 0.3 s.
            if (hover == null || hover.GetComponentInParent<Pickable>() == null) return;
            // A new hover object clears the aim first, so a pickable that can't be picked, or has
            // no ZDO, leaves no stale aim.
            if (hover != _aimObj)
            {
                _aimObj = hover;
                _aimPick = null;
                _aimView = null;
                Pickable pick = hover.GetComponentInParent<Pickable>();
                ZNetView view = PickView(pick);
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || !pick.CanBePicked()) return;
                int mask = 0;
                OwnCols.Clear();
                // Inactive colliders are left out of the layer mask.
                pick.GetComponentsInChildren<Collider>(false, OwnCols);
                for (int i = 0; i < OwnCols.Count; i++)
                    if (OwnCols[i] != null) mask |= 1 << OwnCols[i].gameObject.layer;
                OwnCols.Clear();
                _aimPick = pick;
                _aimView = view;
                _aimPrefab = zdo.GetPrefab();
                _aimMask = mask;
                _aimPos = pick.transform.position;
                _aimRot = pick.transform.rotation;
                _aimId = zdo.m_uid;
            }
            // Only a valid aim refreshes the timestamp.
            if (_aimPick != null) _aimSeenAt = Time.unscaledTime;
        }

        private static void CheckHarvestKeys(Player p)
        {
            // Aim tracking runs every frame before the key test, so a chord sees a fresh aim.
            TrackAim(p);
            KeyCode mod = Cfg.HarvestModifier.Value;
            if (mod != KeyCode.None && !GameAccess.KeyHeld(mod)) return;
            bool harvest = GameAccess.KeyDown(Cfg.HarvestKey.Value);
            // Harvest wins when both keys go down in the same frame.
            bool replant = !harvest && GameAccess.KeyDown(Cfg.ReplantKey.Value);
            if (!harvest && !replant) return;
            if (MenuOpen()) return;
            StartHarvest(p, replant);
        }

        private static void Prewarm(Player p)
        {
            // Asks ContainerRegistry.PlayerReady about every container in building range and
            // discards the answers, ahead of the strict readiness check in Pay.
            if (p == null) return;
            ContainerRegistry.Query(p.transform.position, Cfg.BuildingRange.Value, false, p.GetPlayerID(), PrewarmList);
            for (int i = 0; i < PrewarmList.Count; i++) ContainerRegistry.PlayerReady(PrewarmList[i]);
            PrewarmList.Clear();
        }

        private static void StartHarvest(Player p, bool replant)
        {
            // Replanting prewarms even when the aim check below then rejects the chord.
            if (replant) Prewarm(p);
            // ReferenceEquals tests the managed reference, so an aimed object destroyed since then
            // passes here and is handled by aimedValid below.
            if (ReferenceEquals(_aimObj, null) || ReferenceEquals(_aimPick, null) || Time.unscaledTime - _aimSeenAt > 0.3f) return;

            Pickable aimed = _aimPick;
            ZNetView aimedView = _aimView;
            int prefab = _aimPrefab;
            bool aimedValid = aimed != null && aimedView != null && aimedView.IsValid() && aimedView.GetZDO() != null && aimed.CanBePicked();
            int mask = _aimMask;
            Vector3 origin = p.transform.position;
            float radius = Mathf.Max(0.5f, Cfg.HarvestRadius.Value);
            int found = 0;
            // A zero mask skips the area search, and only the aimed crop is queued.
            if (mask != 0)
            {
                while (true)
                {
                    found = Physics.OverlapSphereNonAlloc(origin, radius, _hBuffer, mask);
                    // A full buffer may mean the results were cut off, so the query is repeated
                    // with a doubled buffer, up to 32768 slots.
                    if (found < _hBuffer.Length || _hBuffer.Length >= 32768) break;
                    _hBuffer = new Collider[_hBuffer.Length * 2];
                }
            }

            Jobs.Clear();
            Waiting.Clear();
            Seen.Clear();
            Vector3 aimPos = _aimPos;
            float radiusSq = radius * radius;
            if (aimedValid)
            {
                // The aimed crop is queued before the area results, measured against its own
                // remembered position.
                AddJob(aimed, aimedView, aimPos);
            }
            else
            {
                // An aimed crop that can no longer be picked still gets a job at its remembered
                // spot; with replant chosen, that spot is replanted once the object is gone.
                if (aimed != null) Seen.Add(aimed.GetInstanceID());
                Jobs.Add(new HarvestJob { Pick = aimed, View = aimedView, Id = _aimId, Pos = _aimPos, Rot = _aimRot, Dist = 0f });
            }
            _aimObj = null;

            for (int i = 0; i < found; i++)
            {
                Collider c = _hBuffer[i];
                _hBuffer[i] = null;
                if (c == null) continue;
                Pickable pk = c.GetComponentInParent<Pickable>();
                if (pk == null || Seen.Contains(pk.GetInstanceID())) continue;
                ZNetView view = PickView(pk);
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                // Only still-pickable instances of exactly the aimed prefab are queued.
                if (zdo == null || zdo.GetPrefab() != prefab || !pk.CanBePicked()) continue;
                // Distance is measured from the pickable's root, because the overlap can hit a
                // collider that only reaches into the sphere.
                if ((pk.transform.position - origin).sqrMagnitude > radiusSq) continue;
                AddJob(pk, view, aimPos);
            }
            Seen.Clear();
            // Nearest to the aimed crop first, ties broken by network id.
            Jobs.Sort(JobOrder);

            _hCrop = null;
            _hReplantStopped = false;
            if (replant)
            {
                CropInfo crop = CropOf(prefab);
                if (crop == null || crop.Piece == null || crop.Info == null)
                {
                    GameAccess.Message(Translation.T("fmu_msg_no_replant"));
                }
                else
                {
                    int total = Jobs.Count;
                    _hFree = IsFree(p, crop.Piece);
                    int needPer = 0, have = 0;
                    // Without free placement, replanting is limited to what the stock covers.
                    int affordable = _hFree ? total : Affordable(p, crop.Piece.m_resources, total, out needPer, out have);
                    // With the all-seeds option, a shortfall cancels the whole chord: 12 crops at
                    // 1 seed each with 7 seeds reports 12 needed against 7.
                    if (!_hFree && affordable < total && Cfg.ReplantNeedAllSeeds.Value)
                    {
                        GameAccess.Center(Translation.T("fmu_msg_seeds", total * Mathf.Max(1, needPer), have));
                        Jobs.Clear();
                        return;
                    }
                    // Replanting goes to the nearest affordable jobs; the rest are only harvested.
                    for (int i = 0; i < affordable && i < Jobs.Count; i++) Jobs[i].Replant = true;
                    _hCrop = crop;
                    _hCheated = Cheated(p, crop.Piece);
                    ResolveCreator();
                }
            }

            _jobNext = 0;
            _waitNext = 0;
            _hHarvested = 0;
            _hReplanted = 0;
            _hReplantSkipped = 0;
            _hPlayer = p;
            // A run with no jobs does not start.
            _hActive = Jobs.Count > 0;
        }

        private static void AddJob(Pickable pk, ZNetView view, Vector3 aimed)
        {
            // HashSet.Add returns false for an instance already queued.
            if (!Seen.Add(pk.GetInstanceID())) return;
            Vector3 pos = pk.transform.position;
            Jobs.Add(new HarvestJob
            {
                Pick = pk,
                View = view,
                Id = view.GetZDO().m_uid,
                Pos = pos,
                Rot = pk.transform.rotation,
                Dist = (pos - aimed).sqrMagnitude
            });
        }

        /// <summary>
        /// Picks jobs in order within the per-frame cap and the time budget, then replants waiting
        /// jobs whose picked object is gone, and finishes with a summary once both lists are done.
        /// </summary>
        private static void ProcessHarvest(Player p, long budget)
        {
            long start = Now();
            int picked = 0;
            while (_jobNext < Jobs.Count && picked < HarvestPerFrame)
            {
                HarvestJob job = Jobs[_jobNext++];
                // A job whose crop vanished or was already picked is not interacted with, but
                // still goes to the wait list if it is marked for replant.
                if (job.Pick != null && job.View != null && job.View.IsValid() && job.Pick.CanBePicked())
                {
                    job.Pick.Interact(p, false, false);
                    _hHarvested++;
                    picked++;
                }
                if (job.Replant)
                {
                    job.PickedAt = Time.time;
                    Waiting.Add(job);
                }
                if (Now() - start >= budget) break;
            }

            // Replant once the harvested crop is gone, or give up on it after a wait.
            int handled = 0;
            // The first eligible waiting job is handled regardless of budget; processing stops at
            // the first job still waiting, so later jobs never jump ahead.
            while (_waitNext < Waiting.Count && (handled == 0 || Now() - start < budget))
            {
                HarvestJob job = Waiting[_waitNext];
                // The picked object itself: its collider stands until it is gone, and would refuse the replant.
                bool gone = job.Pick == null;
                // A standing object holds the wait list until 5 s after its pick.
                if (!gone && Time.time - job.PickedAt < ReplantWait) break;
                _waitNext++;
                handled++;
                // After the wait a standing object is skipped; after a replant stop, every
                // remaining job is skipped.
                if (!gone || _hReplantStopped) _hReplantSkipped++;
                else Replant(p, job);
            }

            if (_jobNext >= Jobs.Count && _waitNext >= Waiting.Count)
                StopHarvest(_hCrop != null
                    ? Translation.T("fmu_msg_harvest_replant", _hHarvested, _hReplanted)
                    : Translation.T("fmu_msg_harvest_done", _hHarvested));
        }

        private static void Replant(Player p, HarvestJob job)
        {
            // Checks the harvested spot with replant rules, pays and spawns; a failed payment or
            // spawn sets _hReplantStopped, so the remaining replants are skipped.
            CropInfo crop = _hCrop;
            if (crop == null || crop.Piece == null || crop.Info == null) { _hReplantSkipped++; return; }
            Vector3 pos = job.Pos;
            // The job's own position is the height reference.
            if (!CheckCell(ref pos, crop.Info, true, pos.y)) { _hReplantSkipped++; return; }
            if (!_hFree && !Pay(p, crop.Piece.m_resources))
            {
                _hReplantStopped = true;
                _hReplantSkipped++;
                GameAccess.Message(Translation.T("fmu_msg_replant_stopped"));
                return;
            }
            // Keeps only the yaw of the harvested crop.
            Quaternion rot = Quaternion.Euler(0f, job.Rot.eulerAngles.y, 0f);
            // The effect plays on the 1st, 21st, 41st and each further 20th replant.
            if (!SpawnPaid(p, crop.Piece, pos, rot, _hReplanted % 20 == 0, _hCheated, Skills.SkillType.Farming, _hFree))
            {
                _hReplantStopped = true;
                _hReplantSkipped++;
                return;
            }
            _hReplanted++;
        }

        private static void StopHarvest(string message)
        {
            // Clears the job lists and reports if a message is given; the counters are reset by
            // the next StartHarvest.
            _hActive = false;
            _hPlayer = null;
            _hCrop = null;
            Jobs.Clear();
            Waiting.Clear();
            _jobNext = 0;
            _waitNext = 0;
            if (!string.IsNullOrEmpty(message)) GameAccess.Message(message);
        }

        // =================================================================
        // HOVER TEXT
        // =================================================================

        private static string _legend;
        /// <summary>
        /// Key stamp the cached legend was built for.
        /// </summary>
        private static int _legendStamp = int.MinValue;
        /// <summary>
        /// The _hv fields form a single cached hover result, keyed by instance id, second stamp,
        /// language version and the exact input text.
        /// </summary>
        private static int _hvId;
        private static long _hvSec = long.MinValue;
        private static int _hvLang = -1;
        private static string _hvIn;
        private static string _hvOut;

        private static string KeyName(KeyCode k)
        {
            // Left and right modifier keys share one label; None gives an empty name.
            switch (k)
            {
                case KeyCode.None: return "";
                case KeyCode.RightShift:
                case KeyCode.LeftShift: return "Shift";
                case KeyCode.RightControl:
                case KeyCode.LeftControl: return "Ctrl";
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt: return "Alt";
                default: return k.ToString();
            }
        }

        private static string Combo(KeyCode mod, KeyCode key)
        {
            // Example: LeftShift with E gives "Shift+E"; with no modifier it is just "E".
            string m = KeyName(mod);
            return m.Length > 0 ? m + "+" + KeyName(key) : KeyName(key);
        }

        private static string Legend()
        {
            // Builds the key hint lines for crop hover text, cached until a binding or the
            // language changes.
            KeyCode mod = Cfg.HarvestModifier.Value;
            KeyCode harvest = Cfg.HarvestKey.Value;
            KeyCode replant = Cfg.ReplantKey.Value;
            int stamp = ((int)mod * 397 ^ (int)harvest * 31 ^ (int)replant * 7919) + Translation.Version * 1000003;
            if (_legend != null && stamp == _legendStamp) return _legend;
            _legendStamp = stamp;
            string text = "";
            // An unbound key leaves its line out; with both unbound the legend is empty.
            if (harvest != KeyCode.None)
                text += "\n[<color=yellow><b>" + Combo(mod, harvest) + "</b></color>] " + Translation.T("fmu_harvest_area");
            if (replant != KeyCode.None)
                text += "\n[<color=yellow><b>" + Combo(mod, replant) + "</b></color>] " + Translation.T("fmu_harvest_replant");
            _legend = text;
            return text;
        }

        private static string Clock(double seconds)
        {
            // Formats the remaining time as mm:ss, or h:mm:ss from one hour on, rounding up;
            // negative or NaN becomes 0 and the value is capped. Example: 3725.2 s becomes 3726
            // and shows "1:02:06"; 59.1 s shows "01:00".
            if (seconds < 0d || double.IsNaN(seconds)) seconds = 0d;
            if (seconds > 3.6e8) seconds = 3.6e8;
            long total = (long)Math.Ceiling(seconds);
            long hours = total / 3600L;
            long minutes = total % 3600L / 60L;
            long secs = total % 60L;
            if (hours <= 0L) return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minutes, secs);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, secs);
        }

        private static long WholeSeconds(double left)
        {
            // Whole seconds left, rounded up and capped; every non-positive value maps to -1, so
            // the cache key changes once per second and stays fixed once the time is up.
            return left > 0d ? (long)Math.Ceiling(Math.Min(left, 3.6e8)) : -1L;
        }

        private static bool HoverCached(int id, long sec, string text, out string result)
        {
            result = null;
            // A hit needs the id, second, language and exact input text to match; any other hover
            // replaces the single entry.
            if (id != _hvId || sec != _hvSec || _hvLang != Translation.Version || !string.Equals(text, _hvIn)) return false;
            result = _hvOut;
            return true;
        }

        private static string HoverStore(int id, long sec, string text, string result)
        {
            _hvId = id;
            _hvSec = sec;
            _hvLang = Translation.Version;
            _hvIn = text;
            _hvOut = result;
            return result;
        }

        internal static string PlantHover(Plant plant, string text)
        {
            // Adds a ready time to a healthy plant's hover text, reusing the cached line within
            // the same second.
            if (string.IsNullOrEmpty(text) || plant == null || GrowTime == null || SincePlanted == null) return text;
            ZNetView view = PlantViewRef != null ? PlantViewRef(plant) : null;
            if (view == null || !view.IsValid() || ZNet.instance == null) return text;
            if (plant.GetStatus() != Plant.Status.Healthy) return text;
            // Example: a grow time of 3000 s with the plant planted 1200 s ago leaves 1800 s,
            // shown as 30:00.
            double left = GrowTime(plant) - SincePlanted(plant);
            int id = plant.GetInstanceID();
            long sec = WholeSeconds(left);
            string cached;
            if (HoverCached(id, sec, text, out cached)) return cached;
            return HoverStore(id, sec, text, text + "\n" + (left > 0d
                ? Translation.T("fmu_ready_in", Clock(left))
                : Translation.T("fmu_ready_soon")));
        }

        internal static string PickableHover(Pickable pk, string text, bool legend, bool timer)
        {
            // Two cases: a pickable crop gets the ready line and the key legend; a picked pickable
            // with a respawn time gets a countdown.
            ZNetView view = PickView(pk);
            if (view == null || !view.IsValid()) return text;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return text;

            if (pk.CanBePicked())
            {
                if (string.IsNullOrEmpty(text) || CropOf(zdo.GetPrefab()) == null) return text;
                string keys = legend ? Legend() : "";
                // These stamps sit near long.MinValue, far below any WholeSeconds result (-1 or
                // positive), so this entry never matches a countdown entry of the same object.
                long stamp = long.MinValue + (timer ? 1 : 0) + (legend ? 2 : 0) + (keys.GetHashCode() & 0xFFFF) * 4L;
                string cached;
                if (HoverCached(pk.GetInstanceID(), stamp, text, out cached)) return cached;
                string result = text;
                if (timer) result += "\n" + Translation.T("fmu_ready_harvest");
                if (legend) result += keys;
                return HoverStore(pk.GetInstanceID(), stamp, text, result);
            }

            // A countdown needs the timer option, a picked pickable with a positive respawn time
            // and a network time source.
            if (!timer || !pk.GetPicked() || pk.m_respawnTimeMinutes <= 0f || ZNet.instance == null) return text;
            long pickedTicks = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            // Rejects unset values and values beyond DateTime's range before a DateTime is built
            // from them.
            if (pickedTicks <= 1L || pickedTicks > DateTime.MaxValue.Ticks) return text;
            double elapsed = (ZNet.instance.GetTime() - new DateTime(pickedTicks)).TotalSeconds;
            // Example: a 5-minute respawn with 100 s elapsed leaves 200 s, shown as 03:20.
            double left = pk.m_respawnTimeMinutes * 60d - elapsed;
            int id = pk.GetInstanceID();
            long sec = WholeSeconds(left);
            string hit;
            if (HoverCached(id, sec, text, out hit)) return hit;
            string line = left > 0d ? Translation.T("fmu_respawn_in", Clock(left)) : Translation.T("fmu_ready_soon");
            // With no game text, the localized hover name heads the countdown.
            if (string.IsNullOrEmpty(text))
                return HoverStore(id, sec, text, GameAccess.Localize(pk.GetHoverName()) + "\n" + line);
            return HoverStore(id, sec, text, text + "\n" + line);
        }

        // =================================================================
        // CROP YIELD
        // =================================================================

        private static Pickable _yieldTarget;
        /// <summary>
        /// Amount to restore in YieldEnd; it matters only while _yieldTarget is set.
        /// </summary>
        private static int _yieldOriginal;

        internal static void YieldBegin(Pickable pk)
        {
            // Cleared first, so every early return leaves YieldEnd with nothing to restore.
            _yieldTarget = null;
            float factor = Cfg.PlantYield.Value;
            if (Mathf.Approximately(factor, 1f) || pk == null || pk.GetPicked()) return;
            ZNetView view = PickView(pk);
            // Only the owner of the view scales the amount.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null || CropOf(zdo.GetPrefab()) == null) return;
            int amount = pk.m_amount;
            if (amount <= 0) return;
            _yieldOriginal = amount;
            _yieldTarget = pk;
            // Never below 1: an amount of 3 at factor 2 gives 6, and at factor 0.1 gives max(1, 0)
            // = 1.
            pk.m_amount = Mathf.Max(1, Mathf.RoundToInt(amount * factor));
        }

        internal static void YieldEnd()
        {
            // Restores the saved amount once and forgets the target; ReferenceEquals lets a
            // destroyed pickable still be attempted, with any error ignored.
            if (ReferenceEquals(_yieldTarget, null)) return;
            Pickable target = _yieldTarget;
            _yieldTarget = null;
            try { target.m_amount = _yieldOriginal; } catch { }
        }
    }
}
