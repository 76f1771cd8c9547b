/*
 * Builds a custom stone piece by cloning one of the game's stone building prefabs, hiding its own
 * renderers and colliders, and adding new box colliders and a generated look. The result is then
 * registered in the network scene so the game can find it by name and hash. OnSceneAwake and the
 * throttled Tick share the static state below: the current scene, object database, Hammer piece
 * table and version counters. Tick drives the rest of the work. It rebuilds the piece after a
 * scene change, reapplies the recipe and station when the config version changes, and reapplies
 * the text when the translation version changes. It also adds or removes the piece from the
 * Hammer's build list and refreshes the local player's list. Once per process it also writes a
 * text file of spawner prefab names on a background job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    internal static class UStonePrefab
    {
        /// <summary>
        /// The built piece, a child of the inactive _parent; null until Build succeeds, and set
        /// back to null when Reset destroys it or registration fails.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Holder that is created once and kept inactive across scene loads, so every copy placed
        /// under it is itself inactive in the hierarchy.
        /// </summary>
        private static GameObject _parent;
        /// <summary>
        /// Scene the current prefab was registered in; it is compared by reference to notice that a
        /// new scene has started.
        /// </summary>
        private static ZNetScene _scene;
        /// <summary>
        /// Object database the recipe was resolved against; when ObjectDB.instance differs, Tick
        /// re-resolves the recipe and looks up the Hammer again.
        /// </summary>
        private static ObjectDB _db;
        /// <summary>
        /// Cached build piece table of the Hammer item; null means Tick looks it up again on its
        /// next run.
        /// </summary>
        private static PieceTable _hammer;
        private static float _nextTick;
        /// <summary>
        /// Set on the first failed Build and never cleared here, so the missing-base warning
        /// appears at most once per process.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Never cleared, so the spawner file is written at most once per process, even across
        /// scenes.
        /// </summary>
        private static bool _listWritten;
        /// <summary>
        /// Player whose build list was last refreshed while the piece was shown; a different local
        /// player makes Tick refresh again.
        /// </summary>
        private static Player _listedFor;
        private static MethodInfo _refreshList;
        /// <summary>
        /// Marks that the reflection lookup has been tried, so a missing method is not searched for
        /// again on every refresh.
        /// </summary>
        private static bool _refreshLookedUp;

        internal static GameObject Prefab
        {
            get { return _prefab; }
        }

        internal static void OnSceneAwake(ZNetScene scene)
        {
            // A null scene is ignored; any failure while resetting or building is only logged, so
            // scene start-up carries on.
            if (scene == null)
                return;
            try
            {
                if (scene != _scene)
                    Reset(scene);
                if (_prefab == null)
                    Build();
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone registration: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the piece from the old Hammer table before destroying it, so the table never
        /// keeps a destroyed object. Setting both version counters to -1 and clearing _db makes the
        /// next Tick re-resolve the recipe and text for the new prefab.
        /// </summary>
        private static void Reset(ZNetScene scene)
        {
            if (_hammer != null && _prefab != null)
                _hammer.m_pieces.Remove(_prefab);
            _hammer = null;
            if (_prefab != null)
                UnityEngine.Object.Destroy(_prefab);
            _prefab = null;
            _scene = scene;
            _db = null;
            _recipeVersion = -1;
            _translated = -1;
        }

        internal static void Tick()
        {
            // Runs at most once per two seconds of unscaled time: a call at 10.0 runs and sets the
            // next run to 12.0, so calls at 11.5 return at once. Unscaled time keeps it running
            // while the game is paused.
            if (Time.unscaledTime < _nextTick)
                return;
            _nextTick = Time.unscaledTime + 2f;

            // When the scene has gone (instance is null), Reset destroys the piece and the check
            // below stops the tick.
            if (ZNetScene.instance != _scene)
                Reset(ZNetScene.instance);
            if (_scene == null)
                return;
            // A failed Build is tried again on the next tick, two seconds later; _warned keeps the
            // log quiet.
            if (_prefab == null && !Build())
                return;

            WriteSpawnerList();

            // Item prefabs come from the object database, so a new database means removing the
            // piece from the old Hammer table and re-resolving the recipe.
            if (ObjectDB.instance != _db)
            {
                if (_hammer != null)
                    _hammer.m_pieces.Remove(_prefab);
                _hammer = null;
                _db = ObjectDB.instance;
                _recipeVersion = -1;
            }
            if (_db == null)
                return;

            Piece piece = _prefab.GetComponent<Piece>();
            if (piece == null)
                return;

            // Recipe and station are rebuilt only when the config version moves. A missing config
            // entry is passed as an empty string, which yields no requirements and no station.
            if (_recipeVersion != Cfg.Version)
            {
                _recipeVersion = Cfg.Version;
                piece.m_resources = Recipe(Cfg.StoneRecipe != null ? Cfg.StoneRecipe.Value : "");
                piece.m_craftingStation = Station(Cfg.StoneStation != null ? Cfg.StoneStation.Value : "");
            }
            if (_translated != Translation.Version)
            {
                _translated = Translation.Version;
                piece.m_name = "Ultimate Stone";
                // If the lookup returns the key itself, no translation exists and the English text
                // below is used.
                string desc = Translation.T("us_piece_desc");
                piece.m_description = desc == "us_piece_desc"
                    ? "An ancient rune stone. Lit and fed with fuel, it keeps the zones around it running while nobody is near."
                    : desc;
            }

            if (_hammer == null)
            {
                GameObject hammer = _db.GetItemPrefab("Hammer");
                ItemDrop hammerItem = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                // Any missing link in the Hammer item chain leaves _hammer null, so the lookup is
                // retried on the next tick.
                _hammer = hammerItem != null && hammerItem.m_itemData != null && hammerItem.m_itemData.m_shared != null
                    ? hammerItem.m_itemData.m_shared.m_buildPieces : null;
            }
            // The piece is offered when the feature is on and either the admin-only option is off
            // or the local player may edit the config.
            bool show = UStone.Enabled
                && (Cfg.StoneAdminsBuild == null || !Cfg.StoneAdminsBuild.Value || ConfigSync.LocalCanEdit);
            piece.m_enabled = show;
            if (_hammer != null)
            {
                bool changed = false;
                // Add and remove are guarded by Contains, so the table holds the piece at most
                // once.
                if (show && !_hammer.m_pieces.Contains(_prefab))
                {
                    _hammer.m_pieces.Add(_prefab);
                    changed = true;
                }
                else if (!show && _hammer.m_pieces.Contains(_prefab))
                {
                    _hammer.m_pieces.Remove(_prefab);
                    changed = true;
                }
                Player me = Player.m_localPlayer;
                // The casts to object compare references and bypass Unity's overloaded ==, so a
                // new Player instance always counts as a different player.
                if (changed || (show && me != null && (object)me != (object)_listedFor))
                    RefreshBuildList(me, show);
            }
        }

        private static void RefreshBuildList(Player me, bool show)
        {
            // Clearing _listedFor while hidden makes the next shown tick refresh the list again,
            // even for the same player.
            _listedFor = show ? me : null;
            if (me == null)
                return;
            try
            {
                if (!_refreshLookedUp)
                {
                    _refreshLookedUp = true;
                    // Looks up the parameterless instance method by name once. If the game has no
                    // such method, the value stays null and refreshes do nothing.
                    _refreshList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);
                }
                if (_refreshList != null)
                    _refreshList.Invoke(me, null);
            }
            catch (Exception ex)
            {
                // A failed refresh is logged only; the piece table itself has already been
                // changed.
                Plugin.Warn("Ultimate Stone: the build list was not refreshed (" + ex.Message + ").");
            }
        }

        private static GameObject FindPrefab(string name)
        {
            // Tries the scene's own lookup first, then a linear scan of the prefab list by exact
            // name. Returns null for no scene or an empty name.
            if (_scene == null || string.IsNullOrEmpty(name))
                return null;
            GameObject direct = _scene.GetPrefab(name);
            if (direct != null)
                return direct;
            if (_scene.m_prefabs != null)
            {
                for (int i = 0; i < _scene.m_prefabs.Count; i++)
                {
                    if (_scene.m_prefabs[i] != null && _scene.m_prefabs[i].name == name)
                        return _scene.m_prefabs[i];
                }
            }
            return null;
        }

        private static Piece.Requirement[] Recipe(string text)
        {
            // Parses a comma list of Item or Item:amount. For example "Stone:20, Wood" gives Stone
            // 20 and Wood 1, while an empty text or missing database gives an empty array.
            List<Piece.Requirement> list = new List<Piece.Requirement>(6);
            if (!string.IsNullOrEmpty(text) && _db != null)
            {
                string[] parts = text.Split(new char[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();
                    if (part.Length == 0)
                        continue;
                    int colon = part.IndexOf(':');
                    string item = (colon >= 0 ? part.Substring(0, colon) : part).Trim();
                    int amount = 1;
                    // A failed TryParse leaves amount at 0, so it is set back to 1. "Wood:" and
                    // "Wood:abc" both give 1.
                    if (colon >= 0 && !int.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                        amount = 1;
                    // Limits amounts to 1..9999: "Stone:0" and "Stone:-5" give 1, and
                    // "Stone:50000" gives 9999.
                    amount = Mathf.Clamp(amount, 1, 9999);
                    GameObject prefab = _db.GetItemPrefab(item);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        // WarnedItems ignores case, so each unknown item name is warned about only
                        // once per process.
                        if (WarnedItems.Add(item))
                            Plugin.Warn("Ultimate Stone recipe: unknown item '" + item + "' skipped.");
                        continue;
                    }
                    list.Add(new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = amount,
                        m_recover = true
                    });
                }
            }
            return list.ToArray();
        }

        private static CraftingStation Station(string name)
        {
            // An empty or null name means no station at all. The search includes inactive children
            // of the found prefab.
            name = (name ?? "").Trim();
            if (name.Length == 0)
                return null;
            GameObject prefab = FindPrefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
            // The "station:" prefix keeps station warnings apart from item names in the shared
            // warning set.
            if (station == null && WarnedItems.Add("station:" + name))
                Plugin.Warn("Ultimate Stone: crafting station '" + name + "' not found; the stone needs no station.");
            return station;
        }

        // -- Building the custom piece -------------------------------------------

        private static bool Build()
        {
            // Takes the first name in BaseNames whose prefab carries Piece, WearNTear and
            // ZNetView, the components configured below and needed for network placement. The
            // order of BaseNames is therefore the order of preference.
            GameObject source = null;
            for (int i = 0; i < BaseNames.Length && source == null; i++)
            {
                GameObject candidate = FindPrefab(BaseNames[i]);
                if (candidate != null
                    && candidate.GetComponent<Piece>() != null
                    && candidate.GetComponent<WearNTear>() != null
                    && candidate.GetComponent<ZNetView>() != null)
                    source = candidate;
            }
            if (source == null)
            {
                if (!_warned)
                    Plugin.Warn("Ultimate Stone unavailable: no stone piece of the game was found to build it from.");
                _warned = true;
                return false;
            }

            // Created once and kept through scene loads, so later builds reuse the same inactive
            // holder.
            if (_parent == null)
            {
                _parent = new GameObject("Cynotix_UQ_StoneStorage");
                _parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_parent);
            }
            // Instantiating under the inactive holder keeps the copy inactive, so its components
            // do not start running as a live object.
            GameObject p = UnityEngine.Object.Instantiate<GameObject>(source, _parent.transform);
            p.name = "UQOL_UltimateStone";
            p.transform.localPosition = Vector3.zero;
            p.transform.localRotation = Quaternion.identity;

            // Rebuild the visuals from scratch: the recolourable geometry is drawn by code below.
            Material masonry = null;
            // Keeps the first mesh material found as a fallback masonry source. All original
            // renderers and LOD groups are then switched off so only the new look is drawn.
            foreach (Renderer renderer in p.GetComponentsInChildren<Renderer>(true))
            {
                if (masonry == null && renderer is MeshRenderer
                    && renderer.sharedMaterial != null)
                    masonry = renderer.sharedMaterial;
                renderer.enabled = false;
            }
            foreach (LODGroup group in p.GetComponentsInChildren<LODGroup>(true))
                group.enabled = false;

            // The original colliders are switched off and replaced by the three boxes added below.
            foreach (Collider col in p.GetComponentsInChildren<Collider>(true))
                col.enabled = false;

            Piece piece = p.GetComponent<Piece>();
            piece.m_name = "Ultimate Stone";
            piece.m_category = Piece.PieceCategory.Misc;
            // Any exception from setting the usage tag is ignored, so the rest of the setup still
            // runs.
            try { piece.m_usage = Piece.UsageTagFlags.Misc; }
            catch { }
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_noInWater = true;
            piece.m_waterPiece = false;
            piece.m_notOnFloor = false;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            piece.m_comfort = 0;
            // Starts with no cost and not offered; Tick fills the recipe and decides visibility on
            // its next run.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_enabled = false;

            WearNTear wear = p.GetComponent<WearNTear>();
            wear.m_autoCreateFragments = false;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_supports = false;
            wear.m_materialType = WearNTear.MaterialType.Stone;

            // The new shape: a low two-step base topped by one tall stone monument.
            int layer = p.layer;
            // The boxes stack from the ground. The first step spans y 0 to 0.17, the second 0 to
            // 0.30, and the monument 0.30 to 2.90, so the monument sits exactly on the second step
            // where the Monolith mesh is placed.
            AddBox(p, "UQ_StepCollider", new Vector3(0f, 0.085f, 0f), new Vector3(2.0f, 0.17f, 2.0f), layer);
            AddBox(p, "UQ_Step2Collider", new Vector3(0f, 0.15f, 0f), new Vector3(1.55f, 0.30f, 1.55f), layer);
            AddBox(p, "UQ_StoneCollider", new Vector3(0f, 1.6f, 0f), new Vector3(0.92f, 2.6f, 0.49f), layer);

            // The look: dressed steps and one tall monument, glow decoration, thunder and flash.
            if (UStoneArt.Build())
            {
                // If the art fails to build, no look is added and the piece keeps only its
                // colliders. The glow stone material comes from the first model renderer of
                // Thunderstone that has one, else from the masonry fallback.
                Material glowStoneSource = null;
                GameObject src = FindPrefab("Thunderstone");
                if (src != null)
                    foreach (MeshRenderer mr in ModelRenderers(src))
                        if (mr != null && mr.sharedMaterial != null)
                        { glowStoneSource = mr.sharedMaterial; break; }

                AddLook(p, glowStoneSource ?? masonry, layer);
                if (UStoneArt.Icon != null)
                    piece.m_icon = UStoneArt.Icon;
            }

            // Added to the template, so every placed copy carries this component.
            p.AddComponent<UStoneMono>();

            // Assigned before Register because Register reads _prefab; on failure the copy is
            // destroyed and Build reports false.
            _prefab = p;
            if (!Register())
            {
                Plugin.Warn("Ultimate Stone: the network registration failed; the stone is not offered.");
                UnityEngine.Object.Destroy(_prefab);
                _prefab = null;
                return false;
            }
            Plugin.Log("Registered the Ultimate Stone (UQOL_UltimateStone, built from " + source.name + ").");
            return true;
        }

        private static void AddBox(GameObject root, string name, Vector3 centre, Vector3 size, int layer)
        {
            GameObject o = new GameObject(name);
            o.layer = layer;
            // SetParent with false keeps the given centre and size in the piece's local space.
            o.transform.SetParent(root.transform, false);
            BoxCollider col = o.AddComponent<BoxCollider>();
            col.center = centre;
            col.size = size;
        }

        private static GameObject Part(
            Transform parent,
            string name,
            Mesh mesh,
            Material mat,
            Vector3 pos,
            bool shadows,
            int layer)
        {
            GameObject o = new GameObject(name);
            o.layer = layer;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            // With no mesh the part is only an empty transform used to group children. The shadows
            // flag sets casting and receiving together.
            if (mesh != null)
            {
                o.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = o.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                mr.receiveShadows = shadows;
            }
            return o;
        }

        // One tall stone with steps, glow decoration, thunder, flash. Each layer its own
        // part, so every one can be recoloured on its own.
        private static void AddLook(GameObject p, Material stoneSource, int layer)
        {
            // Every layer is its own child of UQ_Look, so each can be found and recoloured
            // separately. The monolith, its glow and the letters all share the 0.30 offset that
            // matches the top of the second step.
            Transform look = Part(p.transform, "UQ_Look", null, null, Vector3.zero, false, layer).transform;
            Material masonry = UStoneArt.StoneMaterial(stoneSource);

            Part(look, "Step", UStoneArt.StepMesh, masonry, Vector3.zero, true, layer);
            Part(look, "Monolith", UStoneArt.StoneMesh, masonry, new Vector3(0f, 0.30f, 0f), true, layer);

            // The glow decoration on the stones (off while idle).
            Part(look, "StepGlow", UStoneArt.StepGlowMesh, UStoneArt.RuneGlowMat, Vector3.zero, false, layer)
                .GetComponent<Renderer>().enabled = false;
            Part(look, "StoneGlow", UStoneArt.StoneGlowMesh, UStoneArt.RuneGlowMat, new Vector3(0f, 0.30f, 0f), false, layer)
                .GetComponent<Renderer>().enabled = false;

            // The letters on the face and the rings.
            Part(look, "Letters", UStoneArt.LettersMesh, UStoneArt.LettersMat, new Vector3(0f, 0.30f, 0f), false, layer);
            Part(look, "OuterRing", UStoneArt.OuterMesh, UStoneArt.RunesMat, new Vector3(0f, 1.55f, 0f), false, layer);
            Part(look, "InnerRing", UStoneArt.InnerMesh, UStoneArt.RunesMat, new Vector3(0f, 0.85f, 0f), false, layer);
            // At 0.176 the circle sits just above the 0.17 top of the lower step box.
            Part(look, "Circle", UStoneArt.CircleMesh, UStoneArt.RunesMat, new Vector3(0f, 0.176f, 0f), false, layer);

            // The thunder: three stones, each with the original Thunderstone model
            // (shards when the model can't be read) and little sparks.
            Transform thunder = Part(look, "Thunder", null, null, Vector3.zero, false, layer).transform;
            GameObject thunderstoneSrc = FindPrefab("Thunderstone");
            // Three thunder holders all start at 3.20, above the 2.90 top of the monument. Each
            // gets the copied model, or a glow shard when copying fails.
            for (int i = 0; i < 3; i++)
            {
                GameObject ti = Part(thunder, "Thunder" + i.ToString(), null, null, new Vector3(0f, 3.20f, 0f), false, layer);
                if (!ThunderModel(thunderstoneSrc, ti.transform, 0.34f, layer))
                    Part(ti.transform, "Shard", UStoneArt.ShardMesh, UStoneArt.GlowMat, Vector3.zero, false, layer);
                GameObject tis = Part(ti.transform, "Sparks", null, null, Vector3.zero, false, layer);
                // Sparks failures are logged per stone, so one failure does not stop the rest of
                // the look.
                try { UStoneSparks.Setup(tis); }
                catch (Exception ex) { Plugin.Warn("Ultimate Stone sparks: " + ex.Message); }

                // The little arc around each stone (off).
                LineRenderer arc = Part(ti.transform, "Arc", null, null, Vector3.zero, false, layer)
                    .AddComponent<LineRenderer>();
                arc.sharedMaterial = UStoneArt.GlowMat;
                // The arc uses local space, so its six points follow the thunder stone it belongs
                // to; the points themselves are not set here.
                arc.useWorldSpace = false;
                arc.positionCount = 6;
                arc.widthMultiplier = 0.009f;
                arc.startColor = Color.white;
                arc.endColor = new Color(0.55f, 0.85f, 1f, 0.9f);
                arc.shadowCastingMode = ShadowCastingMode.Off;
                arc.receiveShadows = false;
                arc.enabled = false;
            }
            // The little sparks where the lightning strikes the stone.
            GameObject hit = Part(look, "HitSparks", null, null, Vector3.zero, false, layer);
            try { UStoneSparks.SetupHit(hit); }
            catch (Exception ex) { Plugin.Warn("Ultimate Stone sparks: " + ex.Message); }
            // The lightning bolt lines (all off).
            for (int i = 0; i < 4; i++)
            {
                LineRenderer bolt = Part(look, "Bolt" + i.ToString(), null, null, Vector3.zero, false, layer)
                    .AddComponent<LineRenderer>();
                bolt.sharedMaterial = UStoneArt.GlowMat;
                bolt.useWorldSpace = true;
                bolt.positionCount = 9;
                bool core = (i & 1) == 1;
                // Broad soft pass first, bright thin core second, like a hot filament.
                bolt.widthMultiplier = core ? 0.030f : 0.100f;
                Color c = core ? Color.white : new Color(0.5f, 0.85f, 1f, 0.9f);
                bolt.startColor = c;
                bolt.endColor = c;
                bolt.numCapVertices = 2;
                bolt.shadowCastingMode = ShadowCastingMode.Off;
                bolt.receiveShadows = false;
                bolt.enabled = false;
            }

            // A small light for the flash (off).
            Light flash = Part(look, "Flash", null, null, new Vector3(0f, 2.12f, 0f), false, layer).AddComponent<Light>();
            flash.type = LightType.Point;
            flash.range = 7f;
            flash.color = UStoneArt.FlashBlue;
            // The flash starts disabled at zero intensity, with a range of 7 and no shadows.
            flash.intensity = 0f;
            flash.shadows = LightShadows.None;
            flash.enabled = false;
        }

        // The mesh renderers of the original Thunderstone model.
        private static List<MeshRenderer> ModelRenderers(GameObject src)
        {
            // Prefers the renderers of the first LOD, skipping duplicates. If that gives none, it
            // takes every MeshRenderer including inactive ones.
            List<MeshRenderer> list = new List<MeshRenderer>(4);
            LODGroup group = src.GetComponentInChildren<LODGroup>(true);
            if (group != null)
            {
                LOD[] lods = group.GetLODs();
                if (lods != null && lods.Length != 0 && lods[0].renderers != null)
                    foreach (Renderer r in lods[0].renderers)
                    {
                        MeshRenderer mr = r as MeshRenderer;
                        if (mr != null && !list.Contains(mr))
                            list.Add(mr);
                    }
            }
            if (list.Count == 0)
                foreach (MeshRenderer mr in src.GetComponentsInChildren<MeshRenderer>(true))
                    list.Add(mr);
            return list;
        }

        // Copies the Thunderstone model into the stone, in its own scale, sized to
        // `size`, re-centred, with sharedMesh + sharedMaterials per part (the shared assets
        // are not changed, the game's own Thunderstone stays as it is).
        private static bool ThunderModel(GameObject src, Transform holder, float size, int layer)
        {
            // Returns false for a missing source, a model with no readable meshes, or any
            // exception, so the caller falls back to shards.
            if (src == null)
                return false;
            try
            {
                List<MeshRenderer> renderers = ModelRenderers(src);
                GameObject holderObj = new GameObject("Model");
                holderObj.layer = layer;
                holderObj.transform.SetParent(holder, false);
                // Multiplying by the source root's inverse gives each part's transform relative to
                // that root, so where Thunderstone sits in the world does not matter.
                Matrix4x4 srcInv = src.transform.worldToLocalMatrix;
                Bounds b = new Bounds();
                bool any = false;
                for (int i = 0; i < renderers.Count; i++)
                {
                    MeshRenderer mr = renderers[i];
                    MeshFilter mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null)
                        continue;
                    Matrix4x4 m = srcInv * mr.transform.localToWorldMatrix;
                    GameObject part = new GameObject("Part" + i.ToString());
                    part.layer = layer;
                    part.transform.SetParent(holderObj.transform, false);
                    // Column 3 of the matrix is the translation, and rotation and lossyScale are
                    // taken from the same matrix.
                    part.transform.localPosition = m.GetColumn(3);
                    part.transform.localRotation = m.rotation;
                    part.transform.localScale = m.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer nmr = part.AddComponent<MeshRenderer>();
                    nmr.sharedMaterials = mr.sharedMaterials;
                    nmr.shadowCastingMode = ShadowCastingMode.On;
                    nmr.receiveShadows = true;
                    // Bounds from the mesh's own corners through the transform.
                    Bounds mb = mf.sharedMesh.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        // The three low bits of c choose the sign per axis. For example c = 5
                        // (binary 101) gives the corner (+x, -y, +z), so all eight corners of each
                        // mesh box are visited.
                        Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                        Vector3 p = m.MultiplyPoint3x4(corner);
                        if (!any)
                        {
                            b = new Bounds(p, Vector3.zero);
                            any = true;
                        }
                        else
                            b.Encapsulate(p);
                    }
                }
                if (!any)
                {
                    UnityEngine.Object.Destroy(holderObj);
                    return false;
                }
                float extent = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                // Scales the largest side to size: an extent of 1.7 gives s = 0.34 / 1.7 = 0.2. A
                // near-zero extent keeps scale 1 to avoid dividing by zero.
                float s = extent > 0.0001f ? size / extent : 1f;
                holderObj.transform.localScale = Vector3.one * s;
                // Moving by minus the scaled centre puts the model's middle on the holder's
                // origin.
                holderObj.transform.localPosition = -b.center * s;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone: the Thunder Stone model could not be copied (" + ex.Message + "); simple shards are used.");
                return false;
            }
        }

        private static bool Register()
        {
            if (_scene == null || _prefab == null)
                return false;
            // Adds the prefab to the scene list once. If the scene's own name lookup already finds
            // it, nothing more is needed.
            ModCatalog.MarkOwn(_prefab);

            if (_scene.m_prefabs != null && !_scene.m_prefabs.Contains(_prefab))
                _scene.m_prefabs.Add(_prefab);

            if (_scene.GetPrefab("UQOL_UltimateStone") == _prefab)
                return true;
            try
            {
                // Walks the scene type and its base types, including private fields, and writes
                // the prefab into every int-to-GameObject dictionary under UStone.PrefabHash.
                for (Type t = _scene.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(field.FieldType))
                            continue;
                        IDictionary<int, GameObject> dict = field.GetValue(_scene) as IDictionary<int, GameObject>;
                        if (dict == null)
                            continue;
                        GameObject existing;
                        // Another object already stored under the same hash stops registration, so
                        // an existing prefab is never overwritten.
                        if (dict.TryGetValue(UStone.PrefabHash, out existing) && existing != null && existing != _prefab)
                        {
                            Plugin.Warn("Ultimate Stone: prefab name already used by " + existing.name);
                            return false;
                        }
                        dict[UStone.PrefabHash] = _prefab;
                    }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone prefab list: " + ex.Message);
            }
            // Success is judged only by the final name lookup, also after a reflection failure.
            return _scene.GetPrefab("UQOL_UltimateStone") == _prefab;
        }

        // -- Spawner name list for the config -------------------------------------

        // Writes every spawn area and spawner prefab of the game: copy the names from
        // the file into `SpawnerList` on the server and clients.
        private static void WriteSpawnerList()
        {
            // The flag is set before the work, so a failure is not retried. A prefab with both
            // component types appears in both lists.
            if (_listWritten || _scene == null || _scene.m_prefabs == null)
                return;
            _listWritten = true;
            try
            {
                List<string> nests = new List<string>(64);
                List<string> fixedSpawners = new List<string>(64);
                for (int i = 0; i < _scene.m_prefabs.Count; i++)
                {
                    GameObject prefab = _scene.m_prefabs[i];
                    if (prefab == null)
                        continue;
                    if (prefab.GetComponentInChildren<SpawnArea>(true) != null)
                        nests.Add(prefab.name);
                    if (prefab.GetComponentInChildren<CreatureSpawner>(true) != null)
                        fixedSpawners.Add(prefab.name);
                }
                // Sorting ignores case, so for example "Spawner_a" and "spawner_B" are ordered as
                // a, B.
                nests.Sort(System.StringComparer.OrdinalIgnoreCase);
                fixedSpawners.Sort(System.StringComparer.OrdinalIgnoreCase);

                StringBuilder sb = new StringBuilder(4096);
                sb.AppendLine("# Ultimate QOL - Ultimate Stone: spawner names of this game (copy names into SpawnerList, separated by commas).");
                sb.AppendLine("# Written again every time the game starts.");
                sb.AppendLine();
                sb.AppendLine("[Nests] (NestsWorkWithoutPlayers)");
                for (int i = 0; i < nests.Count; i++)
                    sb.AppendLine(nests[i]);
                sb.AppendLine();
                sb.AppendLine("[Fixed spawners] (FixedSpawnersWorkWithoutPlayers)");
                for (int i = 0; i < fixedSpawners.Count; i++)
                    sb.AppendLine(fixedSpawners[i]);

                // The text and path are built on the calling thread and captured, so the
                // background job only touches the file system. The file is UTF-8 without a byte
                // order mark.
                string text = sb.ToString();
                string path = Path.Combine(ModPaths.Root, "UltimateStone_spawners.txt");
                Background.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(ModPaths.Root);
                        File.WriteAllText(path, text, new UTF8Encoding(false));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Warn("Ultimate Stone spawner list: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone spawner list: " + ex.Message);
            }
        }

        /// <summary>
        /// Order of preference for the base piece used by Build.
        /// </summary>
        private static readonly string[] BaseNames = new string[] { "stone_pillar", "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2", "stone_wall_4x2" };
        /// <summary>
        /// -1 means the recipe or text has not been applied to the current prefab yet.
        /// </summary>
        private static int _recipeVersion = -1;
        private static int _translated = -1;
        /// <summary>
        /// Shared by item and station warnings and never cleared, so each warning is logged once
        /// per process.
        /// </summary>
        private static readonly HashSet<string> WarnedItems = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
