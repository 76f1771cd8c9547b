/*
 * Maps game item types to a fixed set of filter categories with translated names, and draws icons
 * and clickable buttons from one embedded sprite sheet. The sheet is decoded lazily from an
 * embedded PNG on first use. Every drawing path goes through DrawSheet, which falls back to a
 * one-letter label when the sheet could not be loaded. Buttons draw only in repaint events, and
 * they report a click on a left mouse-down inside their rect, consuming that event. A generated
 * soft circular halo texture sits behind the unframed button styles.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ItemCategories
    {
        /// <summary>
        /// Each enum value serves as an index into NameKeys and as a sheet column in DrawIcon, so
        /// its order must stay aligned with both.
        /// </summary>
        internal enum Cat
        {
            All,
            Food,
            Weapon,
            Ammo,
            Armor,
            Shield,
            Material,
            Tool,
            Misc,
        }

        internal static readonly Cat[] Order =
        {
            Cat.All, Cat.Food, Cat.Weapon, Cat.Ammo, Cat.Armor, Cat.Shield, Cat.Material, Cat.Tool, Cat.Misc,
        };

        private static readonly string[] NameKeys =
        {
            "cat_all", "cat_food", "cat_weapon", "cat_ammo", "cat_armor", "cat_shield",
            "cat_material", "cat_tool", "cat_misc",
        };

        /// <summary>
        /// Values outside the key table return an empty string instead of indexing past the array.
        /// </summary>
        internal static string Name(Cat c)
        {
            int i = (int)c;
            if (i < 0 || i >= NameKeys.Length) return "";
            return Translation.T(NameKeys[i]);
        }

        internal static Cat Of(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Consumable: return Cat.Food;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return Cat.Weapon;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Cat.Ammo;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility: return Cat.Armor;
                case ItemDrop.ItemData.ItemType.Shield: return Cat.Shield;
                case ItemDrop.ItemData.ItemType.Material: return Cat.Material;
                case ItemDrop.ItemData.ItemType.Tool: return Cat.Tool;
                // Any item type not listed above falls into Misc.
                default: return Cat.Misc;
            }
        }

        internal static bool Matches(Cat filter, ItemDrop.ItemData.ItemType t)
        {
            // The All filter accepts every type; any other filter requires an exact category
            // match.
            return filter == Cat.All || Of(t) == filter;
        }

        private const string Resource = "UltimateQOL.Assets.category_icons.png";
        /// <summary>
        /// The sheet is one row of 22 equal-width columns: 0–8 are the categories in enum order, 9
        /// is repair, and 10–21 are the named icon indices below.
        /// </summary>
        private const int SheetIcons = 22;
        internal const int RepairIndex = 9;
        internal const int IconHealth = 10, IconStamina = 11, IconEitr = 12, IconBalanced = 13;
        internal const int IconFlask = 14, IconFlaskHealth = 15, IconFlaskStamina = 16;
        internal const int IconFlaskEitr = 17, IconFlaskResist = 18, IconFlaskEffect = 19;
        internal const int IconFeast = 20, IconBait = 21;
        private static Texture2D _sheet;
        /// <summary>
        /// _tried limits loading to a single attempt, so a missing resource or a failed decode is
        /// not retried on every draw.
        /// </summary>
        private static bool _tried;

        private static Texture2D Sheet()
        {
            if (_sheet != null || _tried) return _sheet;
            _tried = true;
            try
            {
                // In batch mode no texture is built and callers get the letter fallback.
                if (Application.isBatchMode) return null;
                byte[] data;
                using (Stream s = typeof(ItemCategories).Assembly.GetManifestResourceStream(Resource))
                {
                    if (s == null) return null;
                    data = new byte[s.Length];
                    int off = 0;
                    // Reading loops because a stream may return fewer bytes than requested; a zero
                    // read stops early.
                    while (off < data.Length)
                    {
                        int n = s.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                }
                // LoadImage is found by reflection in the image conversion module; if it cannot be
                // resolved, the sheet stays null.
                Type ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                MethodInfo load = ic != null ? ic.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null) : null;
                if (load == null) return null;
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                object r = load.Invoke(null, new object[] { tex, data });
                // A false result means decoding failed, so the placeholder texture is destroyed
                // and null is returned.
                if (r is bool && !(bool)r) { UnityEngine.Object.Destroy(tex); return null; }
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                _sheet = tex;
            }
            catch (Exception e)
            {
                // Any exception is only logged; _sheet stays null and later draws use the fallback
                // label.
                Plugin.Warn("Category icons: " + e.Message);
            }
            return _sheet;
        }

        internal static void DrawIcon(Rect r, Cat c, Color tint)
        {
            if (Event.current.type != EventType.Repaint) return;
            DrawSheet(r, (int)c, tint, Name(c));
        }

        internal static void DrawIndex(Rect r, int i, Color tint, string fallback)
        {
            if (Event.current.type != EventType.Repaint) return;
            DrawSheet(r, i, tint, fallback);
        }

        private static void DrawSheet(Rect r, int i, Color tint, string fallback)
        {
            Texture2D sheet = Sheet();
            Color prev = GUI.color;
            // The tint's alpha is multiplied by the current GUI alpha, so an enclosing fade still
            // applies.
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * prev.a);
            if (sheet != null)
            {
                float w = 1f / SheetIcons;
                // The UV rect selects column i; for example, index 9 spans u from 9/22 ≈ 0.409 to
                // 10/22 ≈ 0.455.
                GUI.DrawTextureWithTexCoords(r, sheet, new Rect(i * w, 0f, w, 1f));
            }
            else
            {
                // The fallback shows the first character of the name, "R" for the repair index, or
                // "?" when the name is empty.
                string t = i == RepairIndex ? "R" : fallback;
                GUI.Label(r, string.IsNullOrEmpty(t) ? "?" : t.Substring(0, 1), QolUi.Title);
            }
            GUI.color = prev;
        }

        internal static readonly Color Bone = new Color(0.93f, 0.86f, 0.72f, 1f);
        internal static readonly Color BoneHover = new Color(1f, 0.95f, 0.84f, 1f);
        internal static readonly Color GoldIcon = new Color(1f, 0.74f, 0.27f, 1f);

        /// <summary>
        /// Draws a category tab and returns true when it is left-clicked. The plain dark fill is
        /// used unless the game look is on and GameSkin.Sunken draws the background. Hover shading
        /// applies only to inactive tabs. An active tab gets a gold wash and a four-sided gold
        /// frame, and the icon is inset 12% on each side.
        /// </summary>
        internal static bool Button(Rect r, Cat c, bool active, out bool hover)
        {
            float s = QolUi.Scale;
            Event e = Event.current;
            hover = r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                if (!QolUi.GameLook || !GameSkin.Sunken(r, active)) QolUi.Fill(r, new Color(0f, 0f, 0f, 0.45f));
                if (hover && !active) QolUi.Fill(r, GameSkin.HoverFill);
                if (active)
                {
                    QolUi.Fill(r, new Color(1f, 0.7f, 0.16f, 0.14f));
                    // The frame thickness is 2 pixels scaled and rounded, with a minimum of 1; for
                    // example, scale 1.3 gives round(2.6) = 3.
                    float edge = Mathf.Max(1f, Mathf.Round(2f * s));
                    QolUi.Fill(new Rect(r.x, r.y, r.width, edge), GoldFrame);
                    QolUi.Fill(new Rect(r.x, r.yMax - edge, r.width, edge), GoldFrame);
                    QolUi.Fill(new Rect(r.x, r.y, edge, r.height), GoldFrame);
                    QolUi.Fill(new Rect(r.xMax - edge, r.y, edge, r.height), GoldFrame);
                }
                float pad = Mathf.Round(r.width * 0.12f);
                DrawIcon(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f), c, active ? GoldIcon : (hover ? BoneHover : Bone));
            }
            if (e.type == EventType.MouseDown && e.button == 0 && hover)
            {
                e.Use();
                return true;
            }
            return false;
        }

        private static readonly Color GoldFrame = new Color(1f, 0.7f, 0.16f, 1f);
        private static Texture2D _halo;

        /// <summary>
        /// Builds, once, a 64x64 white texture whose alpha fades from the centre to the edge with a
        /// smoothstep curve. The centre 31.5 keeps the falloff symmetric on the even grid. At half
        /// the radius, alpha stays 0.5; at 0.75 of the radius, a = 0.25 becomes 0.156; the corners
        /// are fully transparent.
        /// </summary>
        private static Texture2D Halo()
        {
            if (_halo != null) return _halo;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color32[] px = new Color32[64 * 64];
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            t.SetPixels32(px);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply(false, false);
            _halo = t;
            return _halo;
        }

        /// <summary>
        /// The halo's alpha is scaled by both the colour's alpha and the current GUI alpha.
        /// </summary>
        private static void Shade(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, Halo());
            GUI.color = prev;
        }

        /// <summary>
        /// When framed and GameSkin.Button draws a skinned button, the icon is inset 16% inside it.
        /// Otherwise a dark halo is drawn behind the icon, darker on hover and with a gold layer
        /// when active, and the icon fills the rect.
        /// </summary>
        internal static bool IconButton(Rect r, int icon, string name, bool active, bool framed, out bool hover)
        {
            Event e = Event.current;
            hover = r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                if (framed && GameSkin.Button(r, active ? 1 : 0, hover))
                {
                    float pad = Mathf.Round(r.width * 0.16f);
                    DrawSheet(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f), icon,
                            active ? GoldIcon : (hover ? BoneHover : Bone), name);
                }
                else
                {
                    float bs = r.width * 0.30f;
                    // The halo extends 30% of the width beyond each side; for example, a 40 px
                    // icon gets a 64 px square halo centred on it.
                    Rect halo = new Rect(r.x - bs, r.y - bs, r.width + bs * 2f, r.height + bs * 2f);
                    Shade(halo, new Color(0f, 0f, 0f, hover ? 0.62f : 0.38f));
                    if (active) Shade(halo, new Color(1f, 0.62f, 0.10f, 0.40f));
                    DrawSheet(r, icon,
                            active ? GoldIcon : (hover ? BoneHover : Bone),
                            name);
                }
            }
            if (e.type == EventType.MouseDown && e.button == 0 && hover)
            {
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draw-only repair icon; the caller handles clicks. A flash above 0.5 shows the framed
        /// button pressed, and any flash above 0 blends the icon toward gold. In the unframed style
        /// it also adds an orange halo. When not ready, the icon is drawn at 45% alpha and ignores
        /// hover.
        /// </summary>
        internal static void RepairIcon(Rect r, bool ready, bool hover, float flash, bool framed)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (framed && GameSkin.Button(r, flash > 0.5f ? 1 : 0, hover && ready))
            {
                float pad = Mathf.Round(r.width * 0.16f);
                Color col = ready ? (hover ? BoneHover : Bone) : new Color(Bone.r, Bone.g, Bone.b, 0.45f);
                if (flash > 0f) col = Color.Lerp(col, GoldIcon, flash);
                DrawSheet(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f), RepairIndex, col, "R");
                return;
            }
            float bs = r.width * 0.30f;
            Rect halo = new Rect(r.x - bs, r.y - bs, r.width + bs * 2f, r.height + bs * 2f);
            Shade(halo, new Color(0f, 0f, 0f, (hover && ready) ? 0.62f : 0.38f));
            if (flash > 0f) Shade(halo, new Color(1f, 0.7f, 0.2f, 0.65f * flash));
            Color c = ready ? (hover ? BoneHover : Bone) : new Color(Bone.r, Bone.g, Bone.b, 0.45f);
            if (flash > 0f) c = Color.Lerp(c, GoldIcon, flash);
            DrawSheet(r, RepairIndex, c, "R");
        }
    }
}
