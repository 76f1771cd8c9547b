/*
 * Adds six kinds of single-item drawer as buildable pieces. Each prefab is cloned from the game's
 * wooden chest, has its look and colliders switched off, gets a box collider and snap points of
 * its own, and is registered in the scene's prefab list and hash lookup. OnSceneAwake and the
 * two-second Tick keep those prefabs across scenes. Whenever the object database, the settings
 * version or the translation version changes, they refresh recipes, crafting stations, grid sizes,
 * icons, names and the hammer's build list. Boxes maps drawer inventories to their component, and
 * Refuse and RefuseSwap consult it to turn away a second, different item. The remaining helpers
 * resize and spill inventories, reach private game fields by reflection, and build generated
 * sprites and outlined TextMeshPro text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ItemDrawers
    {
        /// <summary>
        /// Every per-kind array below has this length, and index 0 to 5 names the same drawer in
        /// each of them.
        /// </summary>
        internal const int Kinds = 6;
        /// <summary>
        /// Size is the width and height of the drawer's face. Depth0 is the full depth that Build
        /// gives the collider and the snap points before FitShape changes them.
        /// </summary>
        internal const float Size = 2f / 3f, Depth0 = 4f / 3f;
        /// <summary>
        /// AutoRecipe appends one of this item to every recipe whose text does not already name it.
        /// </summary>
        internal const string Core = "SurtlingCore";
        /// <summary>
        /// Caps for both the configured grid and the grid read from a chest.
        /// </summary>
        internal const int MaxCols = 8, MaxRows = 10;

        internal static int LengthMode
        {
            get
            {
                // A missing setting counts as mode 0.
                int m = Cfg.DrawerLength != null ? Cfg.DrawerLength.Value : 0;
                // Clamps into 0..2, so -3 gives 0 and 5 gives 2.
                return m < 0 ? 0 : (m > 2 ? 2 : m);
            }
        }
        /// <summary>
        /// Mode 0 keeps the full 4/3 depth, mode 1 makes the drawer a 2/3 cube, and any other mode
        /// makes it a 0.2 slab.
        /// </summary>
        internal static float Depth { get { int m = LengthMode; return m == 0 ? Depth0 : m == 1 ? Size : 0.2f; } }
        /// <summary>
        /// Half of the depth removed, used as the collider's centre z so that the front face at
        /// Depth0/2 stays put. Mode 1 gives (4/3 - 2/3) / 2 = 1/3, so the box spans 0..2/3 instead
        /// of -2/3..2/3.
        /// </summary>
        internal static float Shift { get { return (Depth0 - Depth) * 0.5f; } }

        // Moves the collider and the snap points of a drawer already placed to the depth the settings hold now.
        internal static void FitShape(GameObject drawer)
        {
            if (drawer == null) return;
            var box = drawer.GetComponent<BoxCollider>();
            if (box == null) return;
            float depth = Depth;
            float shift = Shift;
            // The old centre is read before it is overwritten, because each snap point is placed
            // front, middle or back by comparing it against that centre.
            float oldShift = box.center.z;
            // When the size and centre already match within the tolerance, nothing is touched, so
            // repeated calls cost nothing.
            if (Mathf.Abs(box.size.z - depth) < 0.0001f && Mathf.Abs(oldShift - shift) < 0.0001f) return;
            box.center = new Vector3(0f, Size * 0.5f, shift);
            box.size = new Vector3(Size, Size, depth);
            var t = drawer.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                // Only the snap points that Build created carry this name, and any other child is
                // left where it is.
                if (c.name != "_snappoint") continue;
                var q = c.localPosition;
                // In mode 1, starting from the built layout where the old centre is 0: a front
                // point at z = 2/3 gets edge 1 and moves to 1/3 + 2/3 * 0.5 = 2/3. A back point at
                // -2/3 moves to 1/3 - 1/3 = 0, and a middle point at 0 moves to 1/3.
                float d = q.z - oldShift;
                // A small tolerance keeps middle points from being pushed to a face by float
                // error.
                int edge = d > 0.0001f ? 1 : d < -0.0001f ? -1 : 0;
                c.localPosition = new Vector3(q.x, q.y, shift + edge * depth * 0.5f);
            }
        }

        /// <summary>
        /// False while the setting is not bound.
        /// </summary>
        internal static bool Enabled { get { return Cfg.DrawersOn != null && Cfg.DrawersOn.Value; } }

        /// <summary>
        /// Keys hashed with GetStableHashCode, so every client derives the same int from the same
        /// string.
        /// </summary>
        internal static readonly int KSize = "UQOL_drw_size".GetStableHashCode();
        internal static readonly int KOldItem = "UQOL_drw_item".GetStableHashCode(), KOldCount = "UQOL_drw_n".GetStableHashCode();

        /// <summary>
        /// Instance names are matched by prefix in KindOf, so a suffixed clone name such as Unity's
        /// "(Clone)" still resolves. No name here is a prefix of another.
        /// </summary>
        internal static readonly string[] PrefabNames =
        {
            "Cynotix_UQ_Drawer_Wood", "Cynotix_UQ_Drawer_FineWood", "Cynotix_UQ_Drawer_Stone",
            "Cynotix_UQ_Drawer_BlackMetal", "Cynotix_UQ_Drawer_Marble", "Cynotix_UQ_Drawer_Grausten"
        };
        /// <summary>
        /// Translation keys for each kind's piece name, read in Tick.
        /// </summary>
        internal static readonly string[] NameKeys =
        {
            "dr_piece1", "dr_piece2", "dr_piece3", "dr_piece4", "dr_piece5", "dr_piece6"
        };
        /// <summary>
        /// Hashes of PrefabNames, which Register writes into the scene's hash lookup.
        /// </summary>
        private static readonly int[] PrefabHashes = Hashes(PrefabNames);
        // The chest whose recipe and bench the drawer takes, and the chest whose grid size it mirrors.
        private static readonly string[] Chests = { "piece_chest_wood", "piece_chest", null, "piece_chest_blackmetal", null, "piece_chest_grausten" };
        /// <summary>
        /// The chest whose container grid ReadChest copies. The stone drawer borrows one chest's
        /// grid and the marble drawer another's.
        /// </summary>
        private static readonly string[] SizeChests = { "piece_chest_wood", "piece_chest", "piece_chest", "piece_chest_blackmetal", "piece_chest_blackmetal", "piece_chest_grausten" };
        // What each drawer costs when its chest has no recipe to copy.
        private static readonly string[] OwnRecipes = { "Wood:10", "FineWood:10,Iron:2", "Stone:10", "FineWood:10,BlackMetal:6", "BlackMarble:10", "Grausten:10,Flametal:2" };
        /// <summary>
        /// Fallback bench names, used by StationOf only when a kind has no chest piece to copy.
        /// </summary>
        private static readonly string[] Stations = { "piece_workbench", "piece_workbench", "piece_stonecutter", "piece_workbench", "piece_stonecutter", "piece_workbench" };
        // The grid used until the chest has been read.
        private static readonly int[] DefaultCols = { 5, 6, 6, 8, 8, 8 };
        private static readonly int[] DefaultRows = { 2, 4, 4, 4, 4, 4 };
        /// <summary>
        /// Zero means not read yet. ReadChest fills them and Reset zeroes them again.
        /// </summary>
        private static readonly int[] ChestCols = new int[Kinds], ChestRows = new int[Kinds];
        private static readonly GameObject[] _prefabs = new GameObject[Kinds];
        private static readonly Sprite[] _icons = new Sprite[Kinds];
        /// <summary>
        /// Item names already warned about, compared without case, so each unknown name is reported
        /// once. Reset does not clear this set.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names parsed into WearNTear.MaterialType by Material(), which falls back when the enum
        /// lacks a name.
        /// </summary>
        private static readonly string[] Materials = { "Wood", "HardWood", "Stone", "Iron", "Marble", "Ashstone" };
        /// <summary>
        /// An inactive holder that survives scene loads, so the prefabs parented under it stay
        /// inactive and are kept.
        /// </summary>
        private static GameObject _parent;
        private static ZNetScene _scene;
        private static ObjectDB _db;
        private static PieceTable _hammer;
        /// <summary>
        /// -1 never equals a real version, so the first Tick after a reset reapplies sizes and
        /// names.
        /// </summary>
        private static int _recipeVersion = -1, _translated = -1;
        /// <summary>
        /// The ObjectDB for which recipes and stations were last computed. A mismatch makes Tick
        /// recompute them.
        /// </summary>
        private static ObjectDB _costFor;
        /// <summary>
        /// _shown is the visibility applied on the last Tick, and _warned limits the missing-chest
        /// warning to one report.
        /// </summary>
        private static bool _shown, _warned;
        /// <summary>
        /// Cleared together with Boxes whenever the scene changes.
        /// </summary>
        internal static readonly HashSet<WearNTear> Holders = new HashSet<WearNTear>();
        /// <summary>
        /// Refuse and RefuseSwap act only on inventories found here.
        /// </summary>
        internal static readonly Dictionary<Inventory, DrawerMono> Boxes = new Dictionary<Inventory, DrawerMono>();
        /// <summary>
        /// The player whose build list was last refreshed while drawers were shown.
        /// </summary>
        private static Player _listedFor;
        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// While true, Refuse and RefuseSwap let every move through.
        /// </summary>
        internal static bool Internal;

        /// <summary>
        /// Resolved by name at load time, so no compile-time reference to TextMeshPro is needed.
        /// When either is null, MakeText returns null.
        /// </summary>
        private static Type TmpType = AccessTools.TypeByName("TMPro.TextMeshPro");
        private static Type FontType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
        /// <summary>
        /// Cache of writable properties used by Set, keyed by property name. A stored null marks a
        /// name with no writable property.
        /// </summary>
        private static Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
        private static UnityEngine.Object _font;
        private static Material _outlined;
        /// <summary>
        /// With _nextFontTry, backs off the font search while no font has been found.
        /// </summary>
        private static int _fontTries;
        private static float _nextFontTry;

        private static AccessTools.FieldRef<Inventory, int> MakeRef(string field)
        {
            // Gives null when the field is absent or the accessor cannot be made, and Resize then
            // declines to do anything.
            try { return AccessTools.Field(typeof(Inventory), field) != null ? AccessTools.FieldRefAccess<Inventory, int>(field) : null; }
            catch { return null; }
        }
        /// <summary>
        /// The inventory screen's private open-container field, read by OpenOn.
        /// </summary>
        private static FieldInfo OpenContainerF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static AccessTools.FieldRef<Inventory, int> InvWidth = MakeRef("m_width"), InvHeight = MakeRef("m_height");

        private static int[] Hashes(string[] names)
        {
            var h = new int[names.Length];
            for (int i = 0; i < names.Length; i++) h[i] = names[i].GetStableHashCode();
            return h;
        }

        // The icon redrawn in plain white, keeping only its alpha.
        internal static Sprite Rim(Sprite icon)
        {
            if (icon == null) return null;
            // Both hits and misses come from this cache. It is emptied whole once it passes 256
            // entries, which bounds its memory.
            if (Rims.TryGetValue(icon, out var remembered)) return remembered;
            Sprite made = null;
            RenderTexture scratch = null;
            // Saved so the caller's render target is restored in finally, even when a step throws.
            var servedFrom = RenderTexture.active;
            // Any exception leaves made as null, and that null is cached like a miss.
            try
            {
                var tex = icon.texture;
                var rec = icon.textureRect;
                var off = icon.textureRectOffset;
                int sw = Mathf.RoundToInt(rec.width), sh = Mathf.RoundToInt(rec.height);
                // Icons that are empty or larger than 512 pixels on a side are not rendered and
                // yield null.
                if (tex != null && sw > 0 && sh > 0 && sw <= 512 && sh <= 512)
                {
                    scratch = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    // The scale and offset copy only the sprite's rectangle out of a possibly
                    // shared atlas. A 64x64 rect at (128, 0) in a 512x512 texture gives a scale of
                    // 0.125 and an offset of (0.25, 0).
                    Graphics.Blit(tex, scratch, new Vector2(rec.width / tex.width, rec.height / tex.height), new Vector2(rec.x / tex.width, rec.y / tex.height));
                    // ReadPixels reads from the active render texture, so the scratch target must
                    // be active first.
                    RenderTexture.active = scratch;
                    var light = new Texture2D(sw, sh, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                    };
                    light.ReadPixels(new Rect(0f, 0f, sw, sh), 0, 0, false);
                    var px = light.GetPixels32();
                    for (int j = 0; j < px.Length; j++)
                    {
                        // Colour is replaced by white while each pixel's alpha is kept, leaving a
                        // white silhouette.
                        px[j].r = 255;
                        px[j].g = 255;
                        px[j].b = 255;
                    }
                    light.SetPixels32(px);
                    // Uploads the pixels and drops the CPU copy, making the texture unreadable
                    // afterwards.
                    light.Apply(false, true);
                    // The original pivot is in pixels of the untrimmed sprite. Subtracting the
                    // trim offset and dividing by the cut size gives a normalised pivot in the new
                    // texture, so the white copy lines up with the source icon.
                    var pivot = new Vector2((icon.pivot.x - off.x) / sw, (icon.pivot.y - off.y) / sh);
                    made = Sprite.Create(light, new Rect(0f, 0f, sw, sh), pivot, icon.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                    made.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            catch { made = null; }
            finally
            {
                RenderTexture.active = servedFrom;
                if (scratch != null) RenderTexture.ReleaseTemporary(scratch);
            }
            // A miss is remembered too, so a read-protected icon is not re-rendered every time.
            if (Rims.Count > 256) Rims.Clear();
            // The key is the source sprite, so each icon is rendered at most once while it stays
            // cached.
            Rims[icon] = made;
            return made;
        }
        private static readonly Dictionary<Sprite, Sprite> Rims = new Dictionary<Sprite, Sprite>();

        // A grey-to-white vertical gradient for the fill bar.
        internal static Sprite BarSprite()
        {
            // Built once and reused by every caller.
            if (_bar != null) return _bar;
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var px = new Color32[256];
            for (int y = 0; y < 16; y++)
            {
                // Row 0 is the bottom in Unity textures, so the bar runs from grey 150 at the
                // bottom to white 255 at the top, eased by SmoothStep.
                float f = y / 15f;
                byte v = (byte)Mathf.RoundToInt(Mathf.Lerp(150f, 255f, Mathf.SmoothStep(0f, 1f, f)));
                // Row 14 would round to 254. Forcing it to 255 makes the top two rows both fully
                // white.
                if (y == 14) v = 255;
                for (int x = 0; x < 16; x++) px[y * 16 + x] = new Color32(v, v, v, 255);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // At 16 pixels per unit the sprite is one unit square.
            _bar = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
            _bar.hideFlags = HideFlags.HideAndDontSave;
            return _bar;
        }
        private static Sprite _bar;

        // A rounded square: an opaque border around a faint fill.
        internal static Sprite FrameSprite()
        {
            // Built once and reused by every caller.
            if (_frame != null) return _frame;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Each pixel centre is measured as an offset from a 0.34 half-extent box.
                    // Adding the 0.16 corner radius in the next line makes the shape reach the
                    // texture edge at 0.5.
                    float dx = Mathf.Abs((x + 0.5f) / 64f - 0.5f) - 0.34f, dy = Mathf.Abs((y + 0.5f) / 64f - 0.5f) - 0.34f;
                    // A signed distance to the rounded square, negative inside. The centre pixel
                    // gives about -0.34 - 0.16 = -0.5.
                    float d = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - 0.16f;
                    // Outside is transparent, the outer 0.075 band inside the edge is the opaque
                    // border, and the interior gets alpha 46.
                    byte a = d > 0f ? (byte)0 : d > -0.075f ? (byte)255 : (byte)46;
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _frame = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f, 0u, SpriteMeshType.FullRect);
            _frame.hideFlags = HideFlags.HideAndDontSave;
            return _frame;
        }
        private static Sprite _frame;

        // The soft round highlight behind the icon: brightest at the centre and gone at the edge.
        internal static Sprite GlowSprite()
        {
            // Built once and reused by every caller.
            if (_glow != null) return _glow;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1 on each axis.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    // r is 1 at the centre and 0 at radius 1 and beyond, so the corners are
                    // transparent.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Multiplying by 1.6 saturates SmoothStep at r = 0.625, so alpha is full out
                    // to a distance of 0.375 and then fades to 0 at the edge.
                    byte a = (byte)Mathf.RoundToInt(255f * Mathf.SmoothStep(0f, 1f, r * 1.6f));
                    px[y * 64 + x] = new Color32(255, 246, 228, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _glow = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f, 0u, SpriteMeshType.FullRect);
            _glow.hideFlags = HideFlags.HideAndDontSave;
            return _glow;
        }
        private static Sprite _glow;

        // Red when empty, gold at half and green when full.
        internal static Color FillColor(float fill)
        {
            var red = new Color(0.86f, 0.17f, 0.12f);
            var gold = new Color(0.96f, 0.76f, 0.16f);
            var green = new Color(0.30f, 0.80f, 0.22f);
            // Out-of-range input is clamped, so -1 reads as empty and 2 as full. For example, 0.25
            // lies halfway between red and gold, and 0.75 halfway between gold and green.
            fill = Mathf.Clamp01(fill);
            return fill < 0.5f ? Color.Lerp(red, gold, fill * 2f) : Color.Lerp(gold, green, (fill - 0.5f) * 2f);
        }

        internal static int KindOf(string name)
        {
            // Returns -1 for a null or empty name and for a name that matches no prefix.
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < Kinds; i++) if (name.StartsWith(PrefabNames[i], StringComparison.Ordinal)) return i;
            return -1;
        }
        // A setting left at zero mirrors the grid of the chest the drawer is sized after.
        internal static int Cols(int kind)
        {
            kind = Mathf.Clamp(kind, 0, Kinds - 1);
            // A missing setting array or entry counts as 0.
            int c = Cfg.DrawerCols != null && kind < Cfg.DrawerCols.Length && Cfg.DrawerCols[kind] != null ? Cfg.DrawerCols[kind].Value : 0;
            // A positive setting is clamped to 1..MaxCols, so 12 gives 8. Zero or less falls back
            // to the chest's grid.
            return c > 0 ? Mathf.Clamp(c, 1, MaxCols) : ChestCols0(kind);
        }
        internal static int Rows(int kind)
        {
            kind = Mathf.Clamp(kind, 0, Kinds - 1);
            // The same rule as Cols, with a cap of MaxRows.
            int r = Cfg.DrawerRows != null && kind < Cfg.DrawerRows.Length && Cfg.DrawerRows[kind] != null ? Cfg.DrawerRows[kind].Value : 0;
            return r > 0 ? Mathf.Clamp(r, 1, MaxRows) : ChestRows0(kind);
        }
        /// <summary>
        /// ReadChest may fill the cache first. Until a chest has been read, the per-kind default is
        /// used.
        /// </summary>
        internal static int ChestCols0(int kind) { ReadChest(kind); return ChestCols[kind] > 0 ? ChestCols[kind] : DefaultCols[kind]; }
        internal static int ChestRows0(int kind) { ReadChest(kind); return ChestRows[kind] > 0 ? ChestRows[kind] : DefaultRows[kind]; }
        private static void ReadChest(int kind)
        {
            // A cached width means the chest was already read for this scene. A read that fails is
            // retried on the next call.
            if (ChestCols[kind] > 0 || ZNetScene.instance == null) return;
            var chest = ZNetScene.instance.GetPrefab(SizeChests[kind]);
            var cc = chest != null ? chest.GetComponent<Container>() : null;
            // A missing chest or a chest with no grid leaves the cache at zero, so the defaults
            // remain in use.
            if (cc == null || cc.m_width <= 0 || cc.m_height <= 0) return;
            // Clamped so a chest's grid can never exceed the drawer caps.
            ChestCols[kind] = Mathf.Clamp(cc.m_width, 1, MaxCols);
            ChestRows[kind] = Mathf.Clamp(cc.m_height, 1, MaxRows);
        }

        // The chest's own resources, trophies left out, or the drawer's own list when there is none; a core is always added.
        internal static string AutoRecipe(int kind)
        {
            kind = Mathf.Clamp(kind, 0, Kinds - 1);
            string r = "";
            // Kinds with no chest name fall straight through to OwnRecipes.
            var chest = Chests[kind] != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Chests[kind]) : null;
            var piece = chest != null ? chest.GetComponent<Piece>() : null;
            if (piece != null && piece.m_resources != null)
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    var rq = piece.m_resources[i];
                    if (rq == null || rq.m_resItem == null || rq.m_amount <= 0) continue;
                    string n = rq.m_resItem.gameObject.name;
                    // Items whose prefab name starts with "Trophy" are left out of the copied
                    // cost.
                    if (n.StartsWith("Trophy", StringComparison.Ordinal)) continue;
                    // The invariant culture keeps the numbers in the form that Recipe parses.
                    r += (r.Length > 0 ? "," : "") + n + ":" + rq.m_amount.ToString(CultureInfo.InvariantCulture);
                }
            if (r.Length == 0) r = OwnRecipes[kind];
            // A chest costing 10 Wood yields "Wood:10,SurtlingCore:1". A text that already
            // mentions the core anywhere gets no second one.
            if (r.IndexOf(Core, StringComparison.Ordinal) < 0) r += "," + Core + ":1";
            return r;
        }
        /// <summary>
        /// Reads _scene without a null check, so it is called only from Tick after _scene has been
        /// checked.
        /// </summary>
        private static CraftingStation StationOf(int kind)
        {
            var chest = Chests[kind] != null ? _scene.GetPrefab(Chests[kind]) : null;
            var piece = chest != null ? chest.GetComponent<Piece>() : null;
            // When the chest piece exists, its station is taken as it is, even when that is null.
            // Only kinds without a chest piece fall back to the bench named in Stations.
            return piece != null ? piece.m_craftingStation : (_scene.GetPrefab(Stations[kind]) is GameObject w ? w.GetComponent<CraftingStation>() : null);
        }
        internal static ItemDrop Drop(string item)
        {
            // Null when the name is empty or no object database exists yet.
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Only drops with full item data are returned, so callers can read the shared data
            // without checks.
            return d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d : null;
        }

        // Drops what did not fit as stacks on the ground near the given point; returns what could not be dropped.
        internal static int SpillRemaining(ItemDrop drop, int amount, Vector3 at)
        {
            // A bad drop or a non-positive amount is returned unchanged, and nothing is spawned.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || amount <= 0) return amount;
            // At least 1, so a stack size of 0 still makes progress.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // At most 200 stacks are spawned, and anything left over is returned. For example, 250
            // items with a stack size of 100 drop as 100, 100 and 50, and 0 is returned.
            for (int k = 0; amount > 0 && k < 200; k++)
            {
                int n = Mathf.Min(amount, max);
                // Scattered up to 0.3 sideways, with the height stepping through 0 to 0.4 and
                // repeating every five stacks so the stacks overlap less.
                var p = at + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.1f * (k % 5), UnityEngine.Random.Range(-0.3f, 0.3f));
                GameObject go = null;
                try
                {
                    go = UnityEngine.Object.Instantiate(drop.gameObject, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    var made = go != null ? go.GetComponent<ItemDrop>() : null;
                    // When the spawn fails, the loop stops and the caller learns how much is still
                    // left.
                    if (made == null) { if (go != null) UnityEngine.Object.Destroy(go); break; }
                    made.SetStack(n);
                    amount -= n;
                }
                catch (Exception) { if (go != null) UnityEngine.Object.Destroy(go); break; }
            }
            return amount;
        }
        // A kept item and the one laid on it are one item when they name the same thing.
        internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Only the shared name is compared, so no other per-item field plays a part.
            return a != null && b != null && a.m_shared != null && b.m_shared != null && a.m_shared.m_name == b.m_shared.m_name;
        }
        // The kept item: any item but the one a move is about.
        internal static ItemDrop.ItemData Kept(Inventory inv, ItemDrop.ItemData except)
        {
            // Returns the first other item found, which stands for the drawer's item because a
            // drawer holds only one kind. Null when the inventory is empty or holds only except.
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++) if (all[i] != null && all[i].m_shared != null && all[i] != except) return all[i];
            return null;
        }
        private static float _lastSay;
        internal static bool OpenOn(DrawerMono d)
        {
            try
            {
                var gui = InventoryGui.instance;
                // True only while the inventory screen is visible and its open container is this
                // drawer's object. Any reflection failure gives false.
                if (gui == null || OpenContainerF == null || !InventoryGui.IsVisible()) return false;
                var open = OpenContainerF.GetValue(gui) as Container;
                return open != null && open.gameObject == d.gameObject;
            }
            catch { return false; }
        }
        // Whether a move into a drawer's inventory must be refused because the drawer already keeps another item.
        internal static bool Refuse(Inventory inv, ItemDrop.ItemData item, bool tell)
        {
            // Nothing is refused while Internal is set, for null input, or for an inventory that
            // is not a drawer.
            if (Internal || item == null || inv == null || Boxes.Count == 0) return false;
            if (!Boxes.TryGetValue(inv, out var d) || d == null) return false;
            // The item being moved is excluded, so a move within the same drawer is not blocked by
            // the item itself.
            var kept = Kept(inv, item);
            // An empty drawer, or one holding the same item, accepts the move.
            if (kept == null || Same(kept, item)) return false;
            // The message appears only when asked for and when this drawer is the one open on
            // screen.
            if (tell && OpenOn(d)) Say(kept);
            return true;
        }

        // A swap is refused when either side is a drawer that would end up holding two different items.
        internal static bool RefuseSwap(Inventory target, Inventory from, ItemDrop.ItemData dragged, ItemDrop.ItemData there)
        {
            // Both stacks must exist, because a move onto an empty slot is not a swap.
            if (Internal || Boxes.Count == 0 || dragged == null || there == null) return false;
            DrawerMono d;
            if (target != null && Boxes.TryGetValue(target, out d) && d != null)
            {
                // After the swap the target loses `there` and gains `dragged`, so anything else
                // left there must match `dragged`. A drawer holding two Wood stacks refuses a
                // Stone swapped onto one of them, while a drawer holding a single Wood stack
                // allows the swap.
                var kept = KeptExcept(target, there, dragged);
                if (kept != null && !Same(kept, dragged)) { if (OpenOn(d)) Say(kept); return true; }
            }
            // The check is skipped for a swap inside one inventory, since the target branch has
            // already covered it.
            if (from != null && from != target && Boxes.TryGetValue(from, out d) && d != null)
            {
                // The source loses `dragged` and gains `there`, so whatever else it keeps must
                // match `there`.
                var kept = KeptExcept(from, dragged, there);
                if (kept != null && !Same(kept, there)) { if (OpenOn(d)) Say(kept); return true; }
            }
            return false;
        }
        private static ItemDrop.ItemData KeptExcept(Inventory inv, ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++) if (all[i] != null && all[i].m_shared != null && all[i] != a && all[i] != b) return all[i];
            return null;
        }

        private static void Say(ItemDrop.ItemData kept)
        {
            // At most one message per second of unscaled time.
            if (Time.unscaledTime - _lastSay < 1f) return;
            _lastSay = Time.unscaledTime;
            var p = Player.m_localPlayer;
            // The translated refusal text with the kept item's localised name on the next line.
            if (p != null) p.Message(MessageHud.MessageType.Center, Translation.T("dr_other") + "\n" + GameAccess.Localize(kept.m_shared.m_name));
        }

        // The columns and rows actually occupied by items.
        internal static void Used(Inventory inv, out int cols, out int rows)
        {
            // An empty inventory gives 0 and 0.
            cols = 0; rows = 0;
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null) continue;
                // The furthest occupied slot plus one, so an item at (2, 3) needs at least 3
                // columns and 4 rows.
                if (it.m_gridPos.x + 1 > cols) cols = it.m_gridPos.x + 1;
                if (it.m_gridPos.y + 1 > rows) rows = it.m_gridPos.y + 1;
            }
        }
        // Sets the grid size, never smaller than what its items occupy. Returns whether anything changed.
        internal static bool Resize(Container box, Inventory inv, int cols, int rows)
        {
            // Does nothing when the private width or height field could not be reached.
            if (box == null || inv == null || InvWidth == null || InvHeight == null) return false;
            Used(inv, out int oc, out int orr);
            // The grid is never shrunk below the occupied extent, so no item loses its slot.
            // Asking for 2x2 while an item sits at (3, 0) gives 4x2.
            cols = Mathf.Max(cols, oc);
            rows = Mathf.Max(rows, orr);
            if (inv.GetWidth() == cols && inv.GetHeight() == rows) return false;
            // Writes the inventory's private fields directly, then the container's own size, so
            // that both agree.
            InvWidth.Invoke(inv) = cols;
            InvHeight.Invoke(inv) = rows;
            box.m_width = cols;
            box.m_height = rows;
            return true;
        }

        internal static void OnSceneAwake(ZNetScene scene)
        {
            // A null scene is ignored.
            if (scene == null) return;
            try
            {
                // A different scene first drops everything tied to the previous one.
                if (scene != _scene) Reset(scene);
                // Only missing prefabs are built, so calling this again for the same scene adds
                // nothing.
                for (int i = 0; i < Kinds; i++)
                    if (_prefabs[i] == null) Build(i);
            }
            catch (Exception ex) { Plugin.Warn("Item drawer registration: " + ex.Message); }
        }
        private static void Reset(ZNetScene scene)
        {
            // Each old prefab is removed from the previous hammer's list before being destroyed,
            // so the list keeps no destroyed entries.
            for (int i = 0; i < Kinds; i++)
            {
                if (_hammer != null && _prefabs[i] != null) _hammer.m_pieces.Remove(_prefabs[i]);
                if (_prefabs[i] != null) UnityEngine.Object.Destroy(_prefabs[i]);
                _prefabs[i] = null;
            }
            _hammer = null;
            _scene = scene;
            _db = null;
            _costFor = null;
            // Clearing these states makes the next Tick reapply recipes, sizes, names and
            // visibility from scratch.
            _recipeVersion = -1; _translated = -1;
            _shown = false;
            _listedFor = null;
            Boxes.Clear();
            Holders.Clear();
            // Chest grids are read again from the new scene.
            for (int i = 0; i < Kinds; i++) ChestCols[i] = ChestRows[i] = 0;
        }
        // Checked every two seconds: keeps the hammer's build list, recipes, sizes, icons and names in step with the settings.
        internal static void Tick()
        {
            // Runs at most every two seconds of unscaled time.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            // A changed scene, including one that has become null, resets all cached state.
            if (ZNetScene.instance != _scene) Reset(ZNetScene.instance);
            if (_scene == null) return;
            // When any prefab fails to build, this Tick stops and the build is retried two seconds
            // later.
            for (int i = 0; i < Kinds; i++) if (_prefabs[i] == null && !Build(i)) return;
            // A new object database means a new hammer, so the prefabs are taken off the old one's
            // list and the recipes are redone.
            if (ObjectDB.instance != _db)
            {
                if (_hammer != null)
                    for (int i = 0; i < Kinds; i++) _hammer.m_pieces.Remove(_prefabs[i]);
                _hammer = null;
                _db = ObjectDB.instance;
                _recipeVersion = -1;
                _shown = false;
            }
            if (_db == null) return;
            if (_hammer == null)
            {
                var hammer = _db.GetItemPrefab("Hammer");
                var h = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                // The hammer's build-piece table, or null when the hammer or its data is missing.
                // Without it the prefabs are still updated, but no list is changed.
                _hammer = h != null && h.m_itemData != null && h.m_itemData.m_shared != null ? h.m_itemData.m_shared.m_buildPieces : null;
            }
            var me = Player.m_localPlayer;
            // Drawers are offered only when the feature is on and a local player exists.
            bool show = Enabled && me != null;
            bool dirty = false;
            for (int i = 0; i < Kinds; i++)
            {
                var piece = _prefabs[i].GetComponent<Piece>();
                var cont = _prefabs[i].GetComponent<Container>();
                if (piece == null) continue;
                // Recipes and stations are recomputed only when the object database has changed
                // since they were last set.
                if (_costFor != _db)
                {
                    piece.m_resources = Recipe(AutoRecipe(i));
                    piece.m_craftingStation = StationOf(i);
                }
                // Only the prefab's grid is set here, on a settings change. Drawers already placed
                // are not resized by this line.
                if (_recipeVersion != Cfg.Version && cont != null) { cont.m_width = Cols(i); cont.m_height = Rows(i); }
                // The icon is made once per kind. While DrawerLook returns null, it is retried
                // each Tick.
                if (_icons[i] == null) _icons[i] = DrawerLook.MakeIcon(i);
                if (_icons[i] != null && piece.m_icon != _icons[i]) piece.m_icon = _icons[i];
                // Names are refreshed only when the translation version changes.
                if (_translated != Translation.Version)
                {
                    piece.m_name = Translation.T(NameKeys[i]);
                    piece.m_description = Translation.T("dr_piece_desc");
                    if (cont != null) cont.m_name = piece.m_name;
                }
                // The enabled flag is changed only when visibility flips or the database is new,
                // and newly built prefabs start disabled.
                if (show != _shown || _costFor != _db) piece.m_enabled = show;
                if (_hammer == null) continue;
                // Keeps each prefab's presence in the hammer list matching show, and marks the
                // list dirty when it changes.
                if (show && !_hammer.m_pieces.Contains(_prefabs[i])) { _hammer.m_pieces.Add(_prefabs[i]); dirty = true; }
                else if (!show && _hammer.m_pieces.Contains(_prefabs[i])) { _hammer.m_pieces.Remove(_prefabs[i]); dirty = true; }
            }
            // Recorded after the loop, so every kind has been brought up to these versions.
            _recipeVersion = Cfg.Version;
            _costFor = _db;
            _translated = Translation.Version;
            if (_hammer == null) return;
            // The player's build list is refreshed when the hammer list changed, when visibility
            // flipped, or when a different local player appears while drawers are shown.
            if (dirty || show != _shown || show && !ReferenceEquals(me, _listedFor)) RefreshBuildList(me, show);
            _shown = show;
        }
        private static bool _refreshLookedUp;
        private static MethodInfo _refreshList;
        // Rebuilds the player's list of buildable pieces through the game's own method.
        private static void RefreshBuildList(Player me, bool show)
        {
            // Recorded before the call, so a failing call is not retried every Tick for the same
            // player.
            _listedFor = show ? me : null;
            if (me == null) return;
            try
            {
                // The game method is looked up by name once. When it is not found, nothing is
                // refreshed.
                if (!_refreshLookedUp)
                {
                    _refreshLookedUp = true;
                    _refreshList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);
                }
                if (_refreshList != null) _refreshList.Invoke(me, null);
            }
            catch { }
        }
        // Reads "Item:amount,Item:amount"; unknown items are skipped with one warning each.
        private static Piece.Requirement[] Recipe(string text)
        {
            var list = new List<Piece.Requirement>(4);
            if (!string.IsNullOrEmpty(text) && _db != null)
                foreach (var part in text.Split(','))
                {
                    // Blank parts, such as those left by a trailing comma, are skipped.
                    string s = part.Trim();
                    if (s.Length == 0) continue;
                    int colon = s.IndexOf(':');
                    string item = (colon >= 0 ? s.Substring(0, colon) : s).Trim();
                    int amount = 1;
                    // A missing or unreadable amount counts as 1, so "Wood" and "Wood:x" both cost
                    // one Wood.
                    if (colon >= 0 && !int.TryParse(s.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) amount = 1;
                    var drop = Drop(item);
                    // Names with no valid item drop are skipped rather than failing the whole
                    // recipe.
                    if (drop == null)
                    {
                        if (Warned.Add(item)) Plugin.Warn("Item drawer recipe: unknown item '" + item + "' skipped.");
                        continue;
                    }
                    // The amount is clamped to 1..9999, so "Wood:0" costs one Wood. Resources are
                    // marked as recoverable.
                    list.Add(new Piece.Requirement { m_resItem = drop, m_amount = Mathf.Clamp(amount, 1, 9999), m_recover = true });
                }
            return list.ToArray();
        }
        private static WearNTear.MaterialType Material(int kind)
        {
            // The name must match an enum member exactly. Otherwise kinds 0 and 1 fall back to
            // Wood and the rest to Stone.
            try { return (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), Materials[kind]); }
            catch { return kind <= 1 ? WearNTear.MaterialType.Wood : WearNTear.MaterialType.Stone; }
        }
        // A drawer prefab made from a copy of the wooden chest: its look and colliders switched off, a box collider and snap points of its own added.
        private static bool Build(int kind)
        {
            // _scene must be set, which both callers ensure before calling.
            var chest = _scene.GetPrefab("piece_chest_wood");
            // Every component that later lines read without checks must exist on the chest.
            if (chest == null || chest.GetComponent<Piece>() == null || chest.GetComponent<WearNTear>() == null || chest.GetComponent<ZNetView>() == null || chest.GetComponent<Container>() == null)
            {
                if (!_warned) Plugin.Warn("Item drawers unavailable: the game's wooden chest was not found to build them from.");
                _warned = true;
                return false;
            }
            // The holder is inactive, so clones parented under it stay inactive in the hierarchy
            // and their components do not wake as live pieces.
            if (_parent == null)
            {
                _parent = new GameObject("Cynotix_UQ_DrawerStorage");
                _parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_parent);
            }
            var go = UnityEngine.Object.Instantiate(chest, _parent.transform);
            go.name = PrefabNames[kind];
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // The chest's visuals are hidden rather than removed.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            // DestroyImmediate removes the chest's colliders now, so the box collider added below
            // is the only one.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            var snaps = new List<GameObject>();
            // The chest's own snap points are collected and removed, making way for the drawer's
            // own set.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && t.CompareTag("snappoint")) snaps.Add(t.gameObject);
            for (int i = 0; i < snaps.Count; i++) UnityEngine.Object.DestroyImmediate(snaps[i]);
            int layer = go.layer;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, Size * 0.5f, 0f);
            // The box is built at full depth Depth0 and centred at z 0. FitShape later moves it
            // for the other length modes.
            box.size = new Vector3(Size, Size, Depth0);
            // 2 x 2 x 3 = 12 snap points: x at the left and right faces, y at the bottom and top,
            // and z at the back, middle and front.
            for (int x = -1; x <= 1; x += 2)
                for (int y = 0; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        // The name and tag are what FitShape and the game use to find snap points,
                        // and the layer matches the prefab's.
                        var snap = new GameObject("_snappoint") { tag = "snappoint", layer = layer };
                        snap.transform.SetParent(go.transform, false);
                        snap.transform.localPosition = new Vector3(x * Size * 0.5f, y * Size, z * Depth0 * 0.5f);
                    }
            var piece = go.GetComponent<Piece>();
            piece.m_name = "Item drawer";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_cultivatedGroundOnly = false;
            piece.m_vegetationGroundOnly = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_dlc = "";
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_waterPiece = false;
            piece.m_notOnFloor = false;
            piece.m_allowedInDungeons = false;
            piece.m_noClipping = false;
            piece.m_canBeRemoved = true;
            piece.m_comfort = 0;
            // The cost stays empty and the piece disabled until Tick sets the recipe and
            // visibility.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_enabled = false;
            var wear = go.GetComponent<WearNTear>();
            wear.m_autoCreateFragments = false;
            wear.m_materialType = Material(kind);
            wear.m_supports = true;
            wear.m_noSupportWear = false;
            var cont = go.GetComponent<Container>();
            cont.m_name = "Item drawer";
            cont.m_width = Cols(kind);
            cont.m_height = Rows(kind);
            // The chest's open and closed visuals are cleared.
            cont.m_open = null;
            cont.m_closed = null;
            // An emptied drawer is not destroyed automatically.
            cont.m_autoDestroyEmpty = false;
            new GameObject("UQ_Body") { layer = layer }.transform.SetParent(go.transform, false);
            go.AddComponent<DrawerMono>();
            _prefabs[kind] = go;
            // On failure the prefab is destroyed and its slot cleared, so a later Tick tries Build
            // again.
            if (!Register(kind))
            {
                Plugin.Warn("Item drawer: the network registration failed; the drawer is not offered.");
                UnityEngine.Object.Destroy(_prefabs[kind]);
                _prefabs[kind] = null;
                return false;
            }
            return true;
        }
        // Adds the prefab to the scene's prefab list and to its name-hash lookup; refuses when another prefab already holds the hash.
        private static bool Register(int kind)
        {
            var prefab = _prefabs[kind];
            if (_scene == null || prefab == null) return false;
            ModCatalog.MarkOwn(prefab);
            // Added to the scene's prefab list once.
            if (_scene.m_prefabs != null && !_scene.m_prefabs.Contains(prefab)) _scene.m_prefabs.Add(prefab);
            // When the name lookup already resolves to this prefab, nothing more is needed.
            if (_scene.GetPrefab(PrefabNames[kind]) == prefab) return true;
            try
            {
                // Every instance field on the scene type and its bases that implements
                // IDictionary<int, GameObject> is treated as a hash lookup and filled.
                for (var t = _scene.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(f.FieldType)) continue;
                        if (!(f.GetValue(_scene) is IDictionary<int, GameObject> dict)) continue;
                        // A different prefab already stored under the same hash is never
                        // overwritten, and registration fails instead.
                        if (dict.TryGetValue(PrefabHashes[kind], out var ours) && ours != null && !ReferenceEquals(ours, prefab)) return false;
                        dict[PrefabHashes[kind]] = prefab;
                    }
            }
            catch (Exception ex) { Plugin.Warn("Item drawer prefab list: " + ex.Message); }
            // Success means the scene's own name lookup returns this prefab. A reflection error is
            // only logged, and this check then decides the result.
            return _scene.GetPrefab(PrefabNames[kind]) == prefab;
        }

        // Sets a property by name when the component has a writable one, and does nothing when it does not; the lookup is cached.
        internal static void Set(Component c, string name, object value)
        {
            try
            {
                // A property that exists but cannot be written is cached as null, so later calls
                // return at once.
                if (!Props.TryGetValue(name, out var p)) { p = AccessTools.Property(c.GetType(), name); if (p != null && !p.CanWrite) p = null; Props[name] = p; }
                if (p == null) return;
                var t = p.PropertyType;
                // Enums are built from their underlying number and other types go through
                // Convert.ChangeType, so an int can set an enum-typed property. A failed
                // conversion is swallowed, and the value stays unset.
                if (value != null && !t.IsInstanceOfType(value)) value = t.IsEnum ? Enum.ToObject(t, value) : Convert.ChangeType(value, t);
                p.SetValue(c, value, null);
            }
            catch { }
        }
        // A TMP font already loaded by the game: a bold Averia font first, then any Averia font, then any font at all.
        internal static void LookFont()
        {
            // Does nothing once a font is found, and between retries.
            if (TmpType == null || FontType == null || _font != null || Time.unscaledTime < _nextFontTry) return;
            // The first four retries come 10 seconds apart and later ones 30 seconds apart.
            if (_fontTries < 5) _fontTries++;
            _nextFontTry = Time.unscaledTime + (_fontTries < 5 ? 10f : 30f);
            UnityEngine.Object found = null, bold = null, any = null;
            // FindObjectsOfTypeAll also sees font assets that are loaded but not used in the
            // scene.
            foreach (var f in Resources.FindObjectsOfTypeAll(FontType))
            {
                if (f == null) continue;
                if (any == null) any = f;
                if (f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (found == null) found = f;
                if (bold == null && f.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) bold = f;
            }
            _font = bold ?? found ?? any;
        }
        // A TextMeshPro component added with the game's font, or none when no font is available. The object is switched off while it is added.
        internal static Component MakeText(GameObject go)
        {
            // Null when TextMeshPro types are unavailable or no font has been found yet.
            if (TmpType == null || FontType == null) return null;
            LookFont();
            if (_font == null) return null;
            bool wasOn = go.activeSelf;
            // While the object is inactive, the new component does not wake, so its font is
            // assigned before it does.
            if (wasOn) go.SetActive(false);
            Component t;
            try { t = go.AddComponent(TmpType); Set(t, "font", _font); }
            finally { if (wasOn) go.SetActive(true); }
            if (t == null) return null;
            Set(t, "enableAutoSizing", true);
            Set(t, "fontSizeMin", 0.02f);
            Set(t, "fontSizeMax", 1.2f);
            // Both wrapping properties are set because Set ignores whichever one the loaded
            // TextMeshPro version lacks.
            Set(t, "enableWordWrapping", false);
            Set(t, "textWrappingMode", 0);
            Set(t, "alignment", 514);                                 // center, horizontally and vertically
            Set(t, "richText", false);
            Set(t, "color", new Color(1f, 1f, 1f, 1f));
            // The outlined material is made once, from the first text created, and shared by every
            // later text.
            if (_outlined == null)
            {
                try
                {
                    var pm = AccessTools.Property(TmpType, "fontSharedMaterial");
                    // The font's shared material is read from the newly added text and copied, so
                    // the original font material is left unchanged.
                    var shared = pm != null ? pm.GetValue(t, null) as Material : null;
                    if (shared != null)
                    {
                        // A copy of the font's own material wearing an outline and a small shadow.
                        _outlined = new Material(shared) { name = "UQ_DrawerAmount", hideFlags = HideFlags.HideAndDontSave };
                        // Each property is set only when the font's shader has it.
                        if (_outlined.HasProperty("_OutlineWidth")) _outlined.SetFloat("_OutlineWidth", 0.1f);
                        if (_outlined.HasProperty("_OutlineColor")) _outlined.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 1f));
                        if (_outlined.HasProperty("_FaceDilate")) _outlined.SetFloat("_FaceDilate", 0.18f);
                        if (_outlined.HasProperty("_UnderlayColor"))
                        {
                            _outlined.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.35f));
                            if (_outlined.HasProperty("_UnderlayOffsetX")) _outlined.SetFloat("_UnderlayOffsetX", 0.4f);
                            if (_outlined.HasProperty("_UnderlayOffsetY")) _outlined.SetFloat("_UnderlayOffsetY", -0.4f);
                            if (_outlined.HasProperty("_UnderlaySoftness")) _outlined.SetFloat("_UnderlaySoftness", 0.35f);
                            if (_outlined.HasProperty("_UnderlayDilate")) _outlined.SetFloat("_UnderlayDilate", 0.15f);
                            // The underlay shadow is drawn only with this keyword enabled.
                            _outlined.EnableKeyword("UNDERLAY_ON");
                        }
                    }
                }
                catch { _outlined = null; }
            }
            // When no material could be made, the text keeps the font's plain material.
            if (_outlined != null) Set(t, "fontSharedMaterial", _outlined);
            return t;
        }
    }
}
