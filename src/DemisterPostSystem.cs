/*
 * Builds a placeable Hammer piece at runtime by cloning a black-marble column, optionally swapping
 * its visuals for a marble post, and mounting a cloned Dvergr demister on top. The clone is added
 * to ZNetScene's prefab list and to its int-keyed prefab dictionaries through reflection. A
 * Harmony postfix on ZNetScene.Awake starts an early build. Tick, throttled to every two seconds,
 * rebuilds after a scene change and keeps the Hammer table, name, Wisp recipe and icon in step
 * with the settings. It also pushes the radius percentage to every tracked instance, and each
 * placed copy's marker fits the lamp and registers itself. All state is static and is cleared by
 * ResetScene whenever a different ZNetScene appears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL {
    /// <summary>
    /// Runs after every ZNetScene.Awake so the post is built and registered as soon as the scene
    /// exists, without waiting for the next Tick.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class DemisterPostNetworkRegistrationPatch {
        static void Postfix(ZNetScene __instance) { DemisterPostSystem.OnSceneAwake(__instance); }
    }

    // DVERGR MIST POST
    // A build-menu-only Dvergr Demister lamp on a black-marble post. Crafted in
    // the Hammer. The lamp range follows the vanilla Dvergr Demister's radius
    // fields, so slider values above 100% truly extend the mist-clearing area.
    internal static class DemisterPostSystem {
        /// <summary>
        /// This name's GetStableHashCode is the key written into the scene's hash registries, so
        /// renaming it changes the lookup key for the prefab.
        /// </summary>
        internal const string PrefabName = "Cynotix_UQ_DemisterPost";
        /// <summary>
        /// Each candidate list is tried in order by FindFirst, and the first name found in the
        /// scene wins. A base and a demister are required for a build, while a post is optional.
        /// </summary>
        static readonly string[] BaseNames = { "blackmarble_column_3", "blackmarble_column_2", "blackmarble_column_1", "blackmarble_1x1" };
        static readonly string[] PostNames = { "blackmarble_post01", "blackmarble_post_01", "dvergrprops_pole" };
        static readonly string[] DemisterNames = { "dverger_demister_large", "dverger_demister", "piece_demister", "demister" };
        const string WispItem = "Wisp";
        /// <summary>
        /// Set once the two-item recipe is assigned; BuildPrefab clears it so each new template
        /// gets the recipe again.
        /// </summary>
        static bool _wispAdded;
        /// <summary>
        /// -1 never equals a clamped percent, so the next Tick reapplies the radius to all tracked
        /// instances.
        /// </summary>
        static int _appliedPercent = -1;
        /// <summary>
        /// Live placed copies, added by DemisterPostMarker.Start and removed in OnDestroy; Tick
        /// also prunes entries Unity has already destroyed.
        /// </summary>
        static readonly List<DemisterPostMarker> Instances = new List<DemisterPostMarker>();
        /// <summary>
        /// _parent is an inactive holder kept across scene loads, so the template built under it
        /// stays inactive in the hierarchy.
        /// </summary>
        static GameObject _prefab, _parent;
        static PieceTable _hammer;
        static ZNetScene _scene; static ObjectDB _db;
        static float _nextCheck;
        /// <summary>
        /// Only one of these range routes is used. _rangeOwner is the Demister field holding the
        /// object that carries the range when Demister has no range member itself.
        /// </summary>
        static FieldInfo _rangeField;
        static PropertyInfo _rangeProperty;
        static FieldInfo _rangeOwner;
        /// <summary>
        /// The lamp's unscaled radius read from the template; while it is 0, Configure changes
        /// nothing.
        /// </summary>
        static float _baseRange;
        static bool _warned;
        /// <summary>
        /// Last logged status string, so the catalog line is written only when something in it
        /// changes.
        /// </summary>
        static string _lastCatalogStatus;
        static int _translatedVersion = -1;
        static float _nextDiagnostic;
        /// <summary>
        /// Fraction of the post's rendered height at which FitLamp centres the lamp.
        /// </summary>
        const float LampHeight = 0.755f;
        static bool _iconDone;

        /// <summary>
        /// Any settings change zeroes the throttle and the applied percent, so the next Tick runs
        /// at once and resizes every instance.
        /// </summary>
        internal static void Initialize() { Cfg.Changed += OnSettingsChanged; }
        static void OnSettingsChanged() { _nextCheck = 0f; _appliedPercent = -1; }

        /// <summary>
        /// Duplicates are ignored, so a marker is never listed twice.
        /// </summary>
        internal static void Track(DemisterPostMarker marker) {
            if (marker != null && !Instances.Contains(marker)) Instances.Add(marker);
        }
        internal static void Untrack(DemisterPostMarker marker) { Instances.Remove(marker); }

        internal static void Tick() {
            // Checks run at most every two seconds of unscaled time, so pausing does not stop
            // them.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 2f;
            Translation.Refresh();

            // A different scene destroys the old template and clears all cached state before
            // anything else uses it.
            if ((UnityEngine.Object)ZNetScene.instance != (UnityEngine.Object)_scene) ResetScene(ZNetScene.instance);
            var db = ObjectDB.instance;
            if ((UnityEngine.Object)db != (UnityEngine.Object)_db) {
                // The piece is removed from the old Hammer table before the reference is dropped,
                // so that table does not keep offering it.
                if ((UnityEngine.Object)_hammer != (UnityEngine.Object)null && _prefab != null) _hammer.m_pieces.Remove(_prefab);
                _hammer = null;
                _db = db;
            }
            // Order matters: a scene is needed to find templates, the prefab is built lazily, and
            // the ObjectDB is needed only for the Hammer and the recipe.
            if ((UnityEngine.Object)_scene == (UnityEngine.Object)null) return;
            if (_prefab == null && !BuildPrefab()) return;
            if ((UnityEngine.Object)_db == (UnityEngine.Object)null) return;

            if ((UnityEngine.Object)_hammer == (UnityEngine.Object)null) {
                // Tries the ObjectDB item first, then the scene prefab list. A missing ItemDrop or
                // shared data leaves _hammer null, so the next Tick tries again.
                GameObject hammer = _db.GetItemPrefab("Hammer") ?? FindVanillaPrefab("Hammer");
                var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                _hammer = (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
            }
            // A missing config entry counts as disabled.
            bool enabled = Cfg.DemisterPostEnabled != null && Cfg.DemisterPostEnabled.Value;
            var prefabPiece = _prefab.GetComponent<Piece>();
            if ((UnityEngine.Object)prefabPiece != (UnityEngine.Object)null) {
                prefabPiece.m_enabled = enabled;
                ApplyLocalizedName(prefabPiece);
                EnsureWispRequirement(prefabPiece);
                EnsureIcon(prefabPiece);
            }
            if ((UnityEngine.Object)_hammer != (UnityEngine.Object)null) {
                // Keeps the Hammer table in step with the setting both ways, adding at most one
                // copy of the prefab.
                if (enabled && !_hammer.m_pieces.Contains(_prefab)) _hammer.m_pieces.Add(_prefab);
                else if (!enabled) _hammer.m_pieces.Remove(_prefab);
            }
            // Summarises whether the setting is on, whether the scene resolves the name to this
            // template, whether the Hammer lists it, and whether a Piece and icon exist.
            string catalogStatus = "setting=" + enabled
                + ", network=" + ((UnityEngine.Object)_scene.GetPrefab(PrefabName) == (UnityEngine.Object)_prefab)
                + ", hammer=" + ((UnityEngine.Object)_hammer != (UnityEngine.Object)null && _hammer.m_pieces.Contains(_prefab))
                + ", piece=" + ((UnityEngine.Object)prefabPiece != (UnityEngine.Object)null)
                + ", icon=" + ((UnityEngine.Object)prefabPiece != (UnityEngine.Object)null && prefabPiece.m_icon != null);
            if (catalogStatus != _lastCatalogStatus) {
                _lastCatalogStatus = catalogStatus;
                Plugin.Log("Dvergr mist post catalog: " + catalogStatus
                    + ". Re-equip the hammer after turning this option on.");
            } else if (enabled && (UnityEngine.Object)_hammer == (UnityEngine.Object)null
                && Time.unscaledTime > _nextDiagnostic) {
                _nextDiagnostic = Time.unscaledTime + 30f;
                Plugin.Warn("Dvergr mist post: Hammer piece table unavailable; will retry.");
            }

            // Clamped to 0–1000, with 100 when unconfigured; for example, a slider value of 1500
            // is applied as 1000.
            int percent = Cfg.DemisterPostRange != null
                ? Mathf.Clamp(Cfg.DemisterPostRange.Value, 0, 1000) : 100;
            if (percent != _appliedPercent) {
                _appliedPercent = percent;
                // Walks backwards so RemoveAt does not skip the entry after a removed one.
                for (int i = Instances.Count - 1; i >= 0; i--) {
                    var marker = Instances[i];
                    // The Unity null check also catches markers whose objects were destroyed
                    // without OnDestroy reaching Untrack.
                    if (marker == null) { Instances.RemoveAt(i); continue; }
                    Configure(marker.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs only when Translation.Version has moved on. A lookup that returns its own key is
        /// treated as missing, and the English text is used instead.
        /// </summary>
        static void ApplyLocalizedName(Piece piece) {
            if (piece == null || _translatedVersion == Translation.Version) return;
            string name = Translation.T("build_mist_piece");
            string desc = Translation.T("build_mist_piece_desc");
            piece.m_name = name == "build_mist_piece" ? "Black Marble Dvergr Mist Post" : name;
            piece.m_description = desc == "build_mist_piece_desc"
                ? "Black marble pillar with a Dvergr mist-clearing lamp on top." : desc;
            _translatedVersion = Translation.Version;
        }

        // Builds and registers the post as soon as the network scene wakes.
        internal static void OnSceneAwake(ZNetScene scene) {
            if (scene == null) return;
            // Errors are logged, not thrown. If the build fails, _prefab stays null and Tick
            // retries BuildPrefab.
            try {
                if (scene != _scene) ResetScene(scene);
                if (_prefab == null) BuildPrefab();
            } catch (Exception ex) { Plugin.Warn("Mist post early registration: " + ex.Message); }
        }

        /// <summary>
        /// Removes the piece from the Hammer and unregisters and destroys the old template. It then
        /// forgets all cached reflection, range, status and throttle state for the new scene. The
        /// recipe and icon flags are reset by BuildPrefab instead.
        /// </summary>
        static void ResetScene(ZNetScene scene) {
            if ((UnityEngine.Object)_hammer != (UnityEngine.Object)null && _prefab != null) _hammer.m_pieces.Remove(_prefab);
            _hammer = null;
            if (_prefab != null) {
                // Uses the previous _scene on purpose; it is overwritten only a few lines later.
                UnregisterNetworkPrefab(_scene, _prefab);
                UnityEngine.Object.Destroy(_prefab);
            }
            _prefab = null;
            _scene = scene; _db = ObjectDB.instance; _baseRange = 0;
            _rangeField = null; _rangeProperty = null; _rangeOwner = null;
            _appliedPercent = -1; _warned = false; _lastCatalogStatus = null;
            _translatedVersion = -1; _nextDiagnostic = 0f;
        }

        static GameObject FindFirst(string[] names) {
            for (int i = 0; i < names.Length; i++) { var p = FindVanillaPrefab(names[i]); if (p != null) return p; }
            return null;
        }

        /// <summary>
        /// Replaces the whole recipe with 20 BlackMarble and 10 Wisp, both returned on removal. If
        /// either item is not yet in the ObjectDB, it returns without setting the flag, so each
        /// Tick retries.
        /// </summary>
        static void EnsureWispRequirement(Piece piece) {
            if (_wispAdded || piece == null || _db == null) return;
            var wisp = _db.GetItemPrefab(WispItem);
            var marble = _db.GetItemPrefab("BlackMarble");
            var wispDrop = wisp != null ? wisp.GetComponent<ItemDrop>() : null;
            var marbleDrop = marble != null ? marble.GetComponent<ItemDrop>() : null;
            if (wispDrop == null || marbleDrop == null) return;
            _wispAdded = true;
            piece.m_resources = new Piece.Requirement[] {
                new Piece.Requirement { m_resItem = marbleDrop, m_amount = 20, m_recover = true },
                new Piece.Requirement { m_resItem = wispDrop, m_amount = 10, m_recover = true }
            };
        }

        // Moves the nested `DvergrDemisterOnTop` lamp so that its centre sits on
        // the top of the visible post.
        internal static void FitLamp(GameObject root) {
            if (root == null) return;
            Transform lampT = root.transform.Find("DvergrDemisterOnTop");
            if (lampT == null) return;

            // Joins the bounds of enabled renderers in the placed copy, skipping the lamp's
            // subtree and any renderer whose type name contains "Particle".
            Bounds b = new Bounds();
            bool have = false;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++) {
                var r = renderers[i];
                if (r == null || !r.enabled) continue;
                // Skip the lamp and its own glow/particle children.
                if (r.transform.IsChildOf(lampT)) continue;
                if (r.GetType().Name.IndexOf("Particle", StringComparison.Ordinal) >= 0) continue;
                if (!have) { b = r.bounds; have = true; }
                else b.Encapsulate(r.bounds);
            }
            // Nothing moves if no renderer qualifies or the rendered height is under 0.5.
            if (!have || b.size.y < 0.5f) return;

            // Top of the post = 0.755 of the column height above resting surface.
            Vector3 topCenter = new Vector3(b.center.x, b.min.y + b.size.y * LampHeight, b.center.z);
            // Prefer the child Light when present; otherwise the origin marker.
            Vector3 lampCenter = lampT.position;
            // Inactive Lights are included. With no Light, the centre of the lamp's non-particle
            // renderers is used, and failing that, the lamp's own position.
            Light light = lampT.GetComponentInChildren<Light>(true);
            if (light != null) lampCenter = light.transform.position;
            else {
                bool haveLamp = false; Bounds lampBounds = new Bounds();
                Renderer[] inner = lampT.GetComponentsInChildren<Renderer>(false);
                for (int i = 0; i < inner.Length; i++) {
                    var rr = inner[i];
                    if (rr == null || rr.GetType().Name.IndexOf("Particle", StringComparison.Ordinal) >= 0) continue;
                    if (!haveLamp) { lampBounds = rr.bounds; haveLamp = true; }
                    else lampBounds.Encapsulate(rr.bounds);
                }
                if (haveLamp) lampCenter = lampBounds.center;
            }

            // A world-space shift by the difference. For instance, a lamp centre at 13.5 with a
            // target of 13.02 moves the lamp down 0.48.
            lampT.position += topCenter - lampCenter;
        }

        /// <summary>
        /// One attempt per template. The flag is set before rendering, so a failed render is not
        /// retried. If both the render and the fallback fail, the icon set by BuildPrefab stays.
        /// </summary>
        static void EnsureIcon(Piece piece) {
            if (_iconDone || piece == null || _prefab == null) return;
            // Wait until a camera exists before rendering the icon.
            if ((UnityEngine.Object)Camera.main == (UnityEngine.Object)null) return;
            _iconDone = true;
            Sprite s = null;
            try { s = PostIcon.Render(_prefab); } catch (Exception ex) { Plugin.Warn("Mist post icon: " + ex.Message); }
            if (s == null) {
                // Fall back to the lamp's own icon.
                var demister = FindVanillaPrefab("piece_demister");
                var lampPiece = demister != null ? demister.GetComponent<Piece>() : null;
                if (lampPiece != null && lampPiece.m_icon != null) s = lampPiece.m_icon;
            }
            if (s != null) piece.m_icon = s;
        }

        /// <summary>
        /// Asks GetPrefab first, then scans m_prefabs by object name; returns null when no scene is
        /// known.
        /// </summary>
        static GameObject FindVanillaPrefab(string name) {
            if (_scene == null) return null;
            GameObject direct = _scene.GetPrefab(name);
            if (direct != null) return direct;
            var prefabs = _scene.m_prefabs;
            if (prefabs == null) return null;
            for (int i = 0; i < prefabs.Count; i++) {
                var p = prefabs[i];
                if (p != null && p.name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// Assembles the template, reads the lamp's base radius, and registers the result with the
        /// network scene. It returns false, leaving _prefab null, whenever the build or
        /// registration fails.
        /// </summary>
        static bool BuildPrefab() {
            GameObject baseObj = FindFirst(BaseNames);
            GameObject post = FindFirst(PostNames);
            GameObject demister = FindFirst(DemisterNames);
            if (baseObj == null || demister == null) {
                // The missing-template warning is written only once per scene, since ResetScene
                // clears _warned.
                if (!_warned) Plugin.Warn("Mist post unavailable: missing " + (baseObj == null ? "black marble column " : "") + (demister == null ? "Dvergr demister" : ""));
                _warned = true; return false;
            }
            if (_parent == null) {
                _parent = new GameObject("Cynotix_UQ_PrefabStorage");
                _parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_parent);
            }

            // The clone keeps the base's components, including its Piece. Parenting it under the
            // inactive holder keeps it out of the live world.
            _prefab = UnityEngine.Object.Instantiate(baseObj, _parent.transform);
            _prefab.name = PrefabName;
            _prefab.transform.localPosition = Vector3.zero;
            _prefab.transform.localRotation = Quaternion.identity;

            var piece = _prefab.GetComponent<Piece>();
            if (piece == null) { Plugin.Warn("Dvergr mist post: the marble-column template has no Piece component."); UnityEngine.Object.Destroy(_prefab); _prefab = null; return false; }
            // If the base has no icon, it borrows the icon of blackmarble_1x1.
            if (piece.m_icon == null) {
                var blackFallback = FindVanillaPrefab("blackmarble_1x1");
                Piece blackPiece = blackFallback != null ? blackFallback.GetComponent<Piece>() : null;
                if (blackPiece != null) piece.m_icon = blackPiece.m_icon;
            }
            piece.m_enabled = Cfg.DemisterPostEnabled != null && Cfg.DemisterPostEnabled.Value;
            ApplyLocalizedName(piece);

            GameObject visualParent = _prefab;
            // With a post template, the base's renderers and colliders are turned off and the post
            // becomes the visible model. The base still supplies the Piece and other root
            // components.
            if (post != null) {
                foreach (var r in _prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (var c in _prefab.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                GameObject marblePost = UnityEngine.Object.Instantiate(post, _prefab.transform);
                marblePost.name = "BlackMarblePostVisual";
                marblePost.transform.localPosition = Vector3.zero;
                marblePost.transform.localRotation = Quaternion.identity;
                StripWorldOnlyComponents(marblePost);
                visualParent = marblePost;
            }
            // Lamp sits on top of the model's top surface (use the local meshes only).
            float lampHeight = 3f; bool haveBounds = false;
            foreach (var r in visualParent.GetComponentsInChildren<Renderer>(true)) {
                if (!r.enabled) continue;
                float top = r.bounds.max.y - _prefab.transform.position.y;
                if (!haveBounds || top > lampHeight) { lampHeight = top; haveBounds = true; }
            }
            if (!haveBounds || lampHeight < 0.5f) lampHeight = 3f;

            // The name is set before stripping because StripWorldOnlyComponents checks for this
            // name when disabling colliders.
            GameObject lamp = UnityEngine.Object.Instantiate(demister, _prefab.transform);
            lamp.name = "DvergrDemisterOnTop";
            StripWorldOnlyComponents(lamp);
            lamp.transform.localPosition = new Vector3(0f, lampHeight, 0f);
            lamp.transform.localRotation = Quaternion.identity;
            // Added to the template so every placed copy carries the marker and runs its Start.
            var marker = _prefab.AddComponent<DemisterPostMarker>();

            // Reads the range member and base radius from this clone; all later instances reuse
            // the same reflection data.
            FindRangeMember(lamp);
            if (marker == null || _baseRange <= 0f) Plugin.Warn("Mist post built, but the Demister radius field was not found; custom radius may not work.");
            // On failure, removes any registry entries already written for this template and
            // destroys it; Tick then retries the build.
            if (!RegisterNetworkPrefab()) {
                Plugin.Warn("Dvergr mist post: network registration failed; no unsafe build recipe will be exposed.");
                UnregisterNetworkPrefab(_scene, _prefab);
                UnityEngine.Object.Destroy(_prefab); _prefab = null;
                return false;
            }
            Plugin.Log("Registered buildable Dvergr mist post: " + PrefabName
                + " (base " + baseObj.name + ", post " + (post != null ? post.name : "column")
                + ", mist " + demister.name + ")");
            // Clears the one-shot flags so the new template gets its recipe and icon on later
            // Ticks.
            _wispAdded = false; _iconDone = false;
            return true;
        }

        /// <summary>
        /// Removes the prefab from m_prefabs and from every int-to-GameObject dictionary field or
        /// readable unindexed property on the scene type and its base types. An entry is removed
        /// only when its name-hash slot holds this exact prefab; errors are logged.
        /// </summary>
        static void UnregisterNetworkPrefab(ZNetScene scene, GameObject prefab) {
            if (scene == null || prefab == null) return;
            try {
                var official = scene.m_prefabs;
                if (official != null) official.Remove(prefab);
                int prefabHash = PrefabName.GetStableHashCode();
                var type = scene.GetType();
                for (Type cursor = type; cursor != null; cursor = cursor.BaseType) {
                    foreach (var field in cursor.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(field.FieldType)) continue;
                        var registry = field.GetValue(scene) as IDictionary<int, GameObject>;
                        GameObject registered;
                        if (registry != null && registry.TryGetValue(prefabHash, out registered) && (UnityEngine.Object)registered == (UnityEngine.Object)prefab) registry.Remove(prefabHash);
                    }
                    foreach (var prop in cursor.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(prop.PropertyType)
                            || !prop.CanRead || prop.GetIndexParameters().Length != 0) continue;
                        IDictionary<int, GameObject> registry = null;
                        try { registry = prop.GetValue(scene, null) as IDictionary<int, GameObject>; }
                        catch { continue; }
                        GameObject registered;
                        if (registry != null && registry.TryGetValue(prefabHash, out registered) && (UnityEngine.Object)registered == (UnityEngine.Object)prefab) registry.Remove(prefabHash);
                    }
                }
            } catch (Exception ex) { Plugin.Warn("Mist post cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Succeeds only if GetPrefab resolves the name to this template, either at once after the
        /// list add or after writing the hash into every reachable int-to-GameObject dictionary.
        /// </summary>
        static bool RegisterNetworkPrefab() {
            if (_scene == null || _prefab == null) return false;
            ModCatalog.MarkOwn(_prefab);
            // Add the prefab to the official list as well as to the hash lookup.
            if (_scene.m_prefabs != null && !_scene.m_prefabs.Contains(_prefab)) _scene.m_prefabs.Add(_prefab);
            if (_scene.GetPrefab(PrefabName) == _prefab) return true;
            int hash = PrefabName.GetStableHashCode();
            try {
                var type = _scene.GetType();
                for (Type cursor = type; cursor != null; cursor = cursor.BaseType) {
                    foreach (var field in cursor.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(field.FieldType)) continue;
                        var registry = field.GetValue(_scene) as IDictionary<int, GameObject>;
                        if (registry == null) continue;
                        GameObject existing;
                        // A slot already holding a different object stops registration and returns
                        // false, leaving the name with its existing owner.
                        if (registry.TryGetValue(hash, out existing) && existing != null && (UnityEngine.Object)existing != (UnityEngine.Object)_prefab) {
                            Plugin.Warn("Dvergr mist post: prefab hash collision with " + existing.name);
                            return false;
                        }
                        registry[hash] = _prefab;
                    }
                    foreach (var property in cursor.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(property.PropertyType)
                            || !property.CanRead || property.GetIndexParameters().Length != 0) continue;
                        IDictionary<int, GameObject> registry = null;
                        try { registry = property.GetValue(_scene, null) as IDictionary<int, GameObject>; }
                        catch { continue; }
                        if (registry == null) continue;
                        GameObject existing;
                        if (registry.TryGetValue(hash, out existing) && existing != null && (UnityEngine.Object)existing != (UnityEngine.Object)_prefab) {
                            Plugin.Warn("Dvergr mist post: prefab hash collision with " + existing.name);
                            return false;
                        }
                        registry[hash] = _prefab;
                    }
                }
            } catch (Exception ex) { Plugin.Warn("Dvergr mist post prefab registry: " + ex.Message); }
            // Final check after the reflection writes, since the list and dictionary edits alone
            // do not prove the lookup works.
            if (_scene.GetPrefab(PrefabName) == _prefab) return true;
            Plugin.Warn("Dvergr mist post: custom prefab is listed, but ZNetScene.GetPrefab cannot resolve it. Network registry format may have changed in this Valheim version.");
            return false;
        }

        /// <summary>
        /// Removes WearNTear and several components matched by type name, plus every ZNetView in
        /// the cloned subtree, so only the root's components remain. DestroyImmediate removes them
        /// at once, so later bounds and component searches in the same build do not see them.
        /// </summary>
        static void StripWorldOnlyComponents(GameObject visual) {
            foreach (var comp in visual.GetComponentsInChildren<Component>(true)) {
                if (comp == null) continue;
                string name = comp.GetType().Name;
                if (comp is WearNTear || name == "Destructible" || name == "DropOnDestroyed" || name == "StaticPhysics" || name == "TimedDestruction")
                    UnityEngine.Object.DestroyImmediate(comp);
            }
            foreach (var z in visual.GetComponentsInChildren<ZNetView>(true)) if (z != null) UnityEngine.Object.DestroyImmediate(z);
            // The name test is on the passed root, so only the lamp clone's colliders are
            // disabled; the post keeps its colliders.
            foreach (var c in visual.GetComponentsInChildren<Collider>(true))
                if (visual.name == "DvergrDemisterOnTop") c.enabled = false;
        }

        /// <summary>
        /// Uses the first component named Demister. It tries the m_endRange field, then an endRange
        /// field and an endRange property. If none exists, it reads a public endRange property on
        /// the m_forceField object or a sibling ParticleSystemForceField, then stores the current
        /// value as _baseRange.
        /// </summary>
        static void FindRangeMember(GameObject lamp) {
            foreach (var comp in lamp.GetComponentsInChildren<Component>(true)) {
                if (comp == null || comp.GetType().Name != "Demister") continue;
                Type type = comp.GetType();
                _rangeField = type.GetField("m_endRange", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? type.GetField("endRange", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _rangeProperty = type.GetProperty("endRange", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _rangeOwner = null;
                try {
                    object target = comp;
                    if (_rangeField == null && _rangeProperty == null) {
                        _rangeOwner = type.GetField("m_forceField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        target = RangeTarget(comp);
                        if (target != null) _rangeProperty = target.GetType().GetProperty("endRange", BindingFlags.Instance | BindingFlags.Public);
                    }
                    if (target == null) break;
                    if (_rangeField != null) _baseRange = Convert.ToSingle(_rangeField.GetValue(target));
                    else if (_rangeProperty != null && _rangeProperty.CanRead) _baseRange = Convert.ToSingle(_rangeProperty.GetValue(target, null));
                } catch (Exception ex) { Plugin.Warn("Mist radius read failed: " + ex.Message); }
                break;
            }
        }

        /// <summary>
        /// Prefers the m_forceField value, cast so a destroyed Unity object counts as null, and
        /// otherwise returns the first ParticleSystemForceField on the Demister's own GameObject.
        /// </summary>
        static object RangeTarget(Component demister) {
            var owner = _rangeOwner != null ? _rangeOwner.GetValue(demister) as UnityEngine.Object : null; // Unity null-safe
            if (owner != null) return owner;
            foreach (var comp in demister.GetComponents<Component>())
                if (comp != null && comp.GetType().Name == "ParticleSystemForceField") return comp;
            return null;
        }

        /// <summary>
        /// Scales the first Demister in the copy to _baseRange × percent / 100, so a base of 20 at
        /// 150% becomes 30. At 0% the Demister behaviour is switched off rather than given a zero
        /// radius.
        /// </summary>
        internal static void Configure(GameObject root) {
            if (root == null || _baseRange <= 0f) return;
            Component demister = null;
            foreach (var comp in root.GetComponentsInChildren<Component>(true))
                if (comp != null && comp.GetType().Name == "Demister") { demister = comp; break; }
            if (demister == null) return;

            int percent = Cfg.DemisterPostRange != null ? Mathf.Clamp(Cfg.DemisterPostRange.Value, 0, 1000) : 100;
            var behaviour = demister as Behaviour;
            if (behaviour != null) behaviour.enabled = percent > 0;
            float range = _baseRange * percent / 100f;
            try {
                // The target is resolved on this instance, while the field or property info comes
                // from the template's lamp.
                object target = _rangeOwner != null ? RangeTarget(demister) : demister;
                if (target == null) return;
                if (_rangeField != null) _rangeField.SetValue(target, range);
                else if (_rangeProperty != null && _rangeProperty.CanWrite) _rangeProperty.SetValue(target, range, null);
            } catch (Exception ex) { Plugin.Warn("Mist radius change failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Placed copies fit their lamp in Start; only copies with a valid ZNetView are tracked and
    /// given the configured radius.
    /// </summary>
    internal sealed class DemisterPostMarker : MonoBehaviour {
        void Start() {
            try { DemisterPostSystem.FitLamp(gameObject); }
            catch (Exception ex) { Plugin.Warn("Mist post lamp: " + ex.Message); }
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            DemisterPostSystem.Track(this);
            DemisterPostSystem.Configure(gameObject);
        }
        void OnDestroy() { DemisterPostSystem.Untrack(this); }
    }
}
