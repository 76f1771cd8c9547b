/*
 * Holds a fixed table of auto-mark pin categories and answers lookups against it by PinCat index:
 * text key, colour, group, marking mode, distance limit, persistence and saved pin type. SpriteOf
 * supplies each category's icon. It takes the icon of a named item via GameAccess.ItemIcon, or a
 * minimap symbol found by reflection over Minimap.m_icons, optionally recoloured by Painted. Until
 * that art is available it returns a drawn disc and retries every three seconds of unscaled time.
 * Sprites, Discs, NextTry and PinBase are static caches shared by all calls, and NotePinSprite can
 * seed PinBase before any search runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Pin categories for the "auto-mark" tools. Every category has its own minimap
    /// icon: ore and plant categories are painted with the icon of a real item through
    /// GameAccess.ItemIcon, while dungeons, runestones and bosses take a symbol of the
    /// game's own minimap, tinted where asked. A drawn disc stands in until art loads.
    /// </summary>
    internal static class PinCats
    {
        /// <summary>
        /// Group ids index nothing directly; they are compared against Info.Group and mapped to
        /// keys by GroupKey. GroupPlaces is 0, so a table slot Build leaves unset reads as a place.
        /// </summary>
        internal const int GroupPlaces = 0;
        internal const int GroupOres = 1;
        internal const int GroupPlants = 2;
        internal const int GroupDungeons = 3;

        /// <summary>
        /// Values returned by ModeOf; this class only hands them out and never acts on them.
        /// </summary>
        internal const int ModeNear = 0;
        internal const int ModeEnter = 1;
        internal const int ModeMine = 2;
        internal const int ModePick = 3;

        /// <summary>
        /// One row of the category table; a default instance has a null Key, clear black Color,
        /// group 0, style 0, no Item and UsePin false.
        /// </summary>
        private struct Info
        {
            internal string Key;
            internal Color Color;
            internal int Group;
            /// <summary>
            /// Selects the look MakeDisc draws: 0 is a shaded fill, 1 is rim, dark band and centre,
            /// 2 is a shaded fill with a light inner ring.
            /// </summary>
            internal int Style;
            internal string Item;
            // Icons come in two flavours. When UsePin is set, pin drives a symbol that
            // exists in the game for this category (dungeon, rune, boss). When it is
            // not set, Item names the icon of a real item of that kind, so an ore looks
            // exactly like it does when you hold it. Tint says whether the category's
            // colour is painted on top of that symbol to mark the category apart.
            internal bool UsePin;
            internal Minimap.PinType Pin;
            internal bool Tint;
        }

        // Ores and plants name the item the pin stands for; places carry a symbol that
        // already exists in the game. The colour tells categories apart.
        private static Info PinInfo(string key, float r, float g, float b, int group, Minimap.PinType pin, bool tint)
        {
            // Every pin-based category gets Style 2, so its fallback disc shows the light ring,
            // and Item stays null.
            return new Info
            {
                Key = key, Color = new Color(r, g, b, 1f), Group = group, Style = 2,
                UsePin = true, Pin = pin, Tint = tint
            };
        }

        /// <summary>
        /// UsePin, Pin and Tint stay at their defaults, so SpriteOf takes the item path for these
        /// rows.
        /// </summary>
        private static Info ItemInfo(string key, float r, float g, float b, int group, int style, string item)
        {
            return new Info { Key = key, Color = new Color(r, g, b, 1f), Group = group, Style = style, Item = item };
        }

        /// <summary>
        /// Fills 30 of the 31 slots, indexed by the PinCat cast to int, so every PinCat used with
        /// this class must be below 31; the slot left unfilled keeps a default Info.
        /// </summary>
        private static Info[] Build()
        {
            Info[] x = new Info[31];

            // dungeons
            x[(int)PinCat.Dungeon]     = PinInfo("ap_cat_dungeon",    0.86f, 0.86f, 0.9f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunBurial]   = PinInfo("ap_cat_dun_burial", 1f, 0.82f, 0.16f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunSunken]   = PinInfo("ap_cat_dun_sunken", 0.24f, 0.86f, 0.38f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunFrost]    = PinInfo("ap_cat_dun_frost",  0.42f, 0.78f, 1f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunMine]     = PinInfo("ap_cat_dun_mine",   0.78f, 0.4f, 1f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunTroll]    = PinInfo("ap_cat_dun_troll",  0.8f, 0.52f, 0.28f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunPutrid]   = PinInfo("ap_cat_dun_putrid", 1f, 0.4f, 0.1f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunTunnels]  = PinInfo("ap_cat_dun_tunnels", 1f, 0.36f, 0.66f, GroupDungeons, Minimap.PinType.Icon2, true);
            x[(int)PinCat.DunMork]     = PinInfo("ap_cat_dun_mork",   0.36f, 0.34f, 0.95f, GroupDungeons, Minimap.PinType.Icon2, true);

            // places that are not dungeons
            x[(int)PinCat.Runestone]   = PinInfo("ap_cat_rune",       0.2f, 0.88f, 0.98f, GroupPlaces, Minimap.PinType.Icon4, true);
            // The boss symbol is used as the game draws it; Tint false skips Painted for it.
            x[(int)PinCat.Boss]        = PinInfo("ap_cat_boss",       0.9f, 0.1f, 0.18f, GroupPlaces, Minimap.PinType.Boss, false);

            // ores: the icon of the ore item
            x[(int)PinCat.Copper]      = ItemInfo("ap_cat_copper",      0.82f, 0.5f, 0.28f,  GroupOres, 0, "CopperOre");
            x[(int)PinCat.Tin]         = ItemInfo("ap_cat_tin",         0.18f, 0.76f, 0.7f,  GroupOres, 0, "TinOre");
            x[(int)PinCat.Iron]        = ItemInfo("ap_cat_iron",        0.45f, 0.52f, 0.62f, GroupOres, 0, "IronScrap");
            x[(int)PinCat.Silver]      = ItemInfo("ap_cat_silver",      0.86f, 0.89f, 1f,    GroupOres, 0, "SilverOre");
            x[(int)PinCat.Obsidian]    = ItemInfo("ap_cat_obsidian",    0.4f, 0.14f, 0.66f,  GroupOres, 0, "Obsidian");
            // Alternatives are separated by '|' and tried left to right by ItemSprite, so the
            // first item name that yields an icon wins.
            x[(int)PinCat.Flametal]    = ItemInfo("ap_cat_flametal",    1f, 0.45f, 0.04f,    GroupOres, 0, "FlametalOreNew|FlametalOre");
            x[(int)PinCat.BlackMarble] = ItemInfo("ap_cat_blackmarble", 0.22f, 0.23f, 0.28f, GroupOres, 0, "BlackMarble");
            x[(int)PinCat.Bloodgold]   = ItemInfo("ap_cat_bloodgold",   0.78f, 0.1f, 0.16f,  GroupOres, 0, "GoldOre");
            x[(int)PinCat.Leviathan]   = ItemInfo("ap_cat_leviathan",   0.25f, 0.65f, 0.8f,  GroupOres, 0, "Chitin");
            // With a null Item and UsePin false, SpriteOf never tries to load art for this
            // category and it always shows its disc.
            x[(int)PinCat.OreOther]    = ItemInfo("ap_cat_oreother",    0.78f, 0.78f, 0.78f, GroupOres, 0, null);

            // plants
            x[(int)PinCat.Raspberry]   = ItemInfo("ap_cat_raspberry",   0.98f, 0.3f, 0.56f,  GroupPlants, 1, "Raspberry");
            x[(int)PinCat.Blueberry]   = ItemInfo("ap_cat_blueberry",   0.3f, 0.45f, 1f,     GroupPlants, 1, "Blueberries");
            x[(int)PinCat.Cloudberry]  = ItemInfo("ap_cat_cloudberry",  1f, 0.74f, 0.1f,     GroupPlants, 1, "Cloudberry");
            x[(int)PinCat.Thistle]     = ItemInfo("ap_cat_thistle",     0.3f, 0.8f, 0.36f,   GroupPlants, 1, "Thistle");
            x[(int)PinCat.Mushroom]    = ItemInfo("ap_cat_mushroom",    0.76f, 0.56f, 0.36f, GroupPlants, 1, "Mushroom");
            x[(int)PinCat.Dandelion]   = ItemInfo("ap_cat_dandelion",   1f, 0.96f, 0.55f,    GroupPlants, 1, "Dandelion");
            x[(int)PinCat.Fiddlehead]  = ItemInfo("ap_cat_fiddlehead",  0.8f, 0.22f, 0.2f,   GroupPlants, 1, "Fiddleheadfern");
            x[(int)PinCat.SmokePuff]   = ItemInfo("ap_cat_smokepuff",   0.95f, 0.8f, 0.2f,   GroupPlants, 1, "MushroomSmokePuff");
            x[(int)PinCat.Lingonberry] = ItemInfo("ap_cat_lingonberry", 0.85f, 0.15f, 0.3f,  GroupPlants, 1, "Lingonberry");
            return x;
        }

        /// <summary>
        /// Built once at type initialisation; Build reads no other static field, so the order of
        /// static initialisers does not matter for it.
        /// </summary>
        private static readonly Info[] Table = Build();

        /// <summary>
        /// Group display order, matching the group sequence of Order below.
        /// </summary>
        internal static readonly int[] GroupOrder = { GroupDungeons, GroupPlaces, GroupOres, GroupPlants };

        // Display order: dungeons, the other places, ores, then plants.
        internal static readonly PinCat[] Order =
        {
            PinCat.DunBurial, PinCat.DunSunken, PinCat.DunFrost, PinCat.DunMine,
            PinCat.DunTroll, PinCat.DunPutrid, PinCat.DunTunnels, PinCat.DunMork,
            PinCat.Dungeon, PinCat.Runestone, PinCat.Boss,
            PinCat.Copper, PinCat.Tin, PinCat.Iron, PinCat.Silver, PinCat.Obsidian,
            PinCat.Flametal, PinCat.BlackMarble, PinCat.Bloodgold, PinCat.Leviathan, PinCat.OreOther,
            PinCat.Raspberry, PinCat.Blueberry, PinCat.Cloudberry, PinCat.Thistle,
            PinCat.Mushroom, PinCat.Dandelion, PinCat.Fiddlehead, PinCat.SmokePuff, PinCat.Lingonberry,
        };

        /// <summary>
        /// Loaded art per category index; once set it is returned forever and IsFallback turns
        /// false.
        /// </summary>
        private static readonly Sprite[] Sprites = new Sprite[31];
        private static readonly Sprite[] Discs = new Sprite[31];
        /// <summary>
        /// Earliest unscaled time of the next load attempt per index; zero at start, so the first
        /// call tries at once.
        /// </summary>
        private static readonly float[] NextTry = new float[31];
        /// <summary>
        /// Base minimap symbol per PinType, keyed by its int value and filled by NotePinSprite or
        /// BaseSprite.
        /// </summary>
        private static readonly Dictionary<int, Sprite> PinBase = new Dictionary<int, Sprite>();

        /// <summary>
        /// Seeds the symbol cache from outside. The first non-null sprite seen for a type is kept
        /// and later ones are ignored.
        /// </summary>
        internal static void NotePinSprite(Minimap.PinType type, Sprite sprite)
        {
            // None is never cached, so BaseSprite cannot return a symbol for it.
            if (type == Minimap.PinType.None || sprite == null) return;
            if (PinBase.ContainsKey((int)type)) return;
            PinBase[(int)type] = sprite;
        }

        internal static string Key(PinCat c) { return Table[(int)c].Key; }

        internal static Color ColorOf(PinCat c) { return Table[(int)c].Color; }

        internal static int Group(PinCat c) { return Table[(int)c].Group; }

        /// <summary>
        /// Dungeons need entering, ores other than Leviathan need mining, plants and Leviathan only
        /// need being near, and in the places group Runestone is picked while Boss falls to Near.
        /// </summary>
        internal static int ModeOf(PinCat c)
        {
            if (c == PinCat.None) return ModeNear;
            switch (Table[(int)c].Group)
            {
                case GroupDungeons: return ModeEnter;
                case GroupPlants: return ModeNear;
                // Leviathan sits in the ores group yet is checked by proximity like the plants.
                case GroupOres: return c == PinCat.Leviathan ? ModeNear : ModeMine;
            }
            // Reached only by the places group, since every other group returned in the switch.
            return c == PinCat.Runestone ? ModePick : ModeNear;
        }

        /// <summary>
        /// Distance limit for proximity checks: 40 for Leviathan, 10 for any plant, and no
        /// effective limit for the rest.
        /// </summary>
        internal static float NearLimit(PinCat c)
        {
            if (c == PinCat.Leviathan) return 40f;
            if (Table[(int)c].Group == GroupPlants) return 10f;
            return float.MaxValue;
        }

        internal static bool IsDungeon(PinCat c) { return c != PinCat.None && Table[(int)c].Group == GroupDungeons; }

        // Places and dungeons keep their pins.
        internal static bool Persistent(PinCat c)
        {
            int g = Table[(int)c].Group;
            return g == GroupPlaces || g == GroupDungeons;
        }

        /// <summary>
        /// Dungeons and Runestone, not Boss, although Persistent keeps Boss pins as well.
        /// </summary>
        internal static bool TakesOldPins(PinCat c) { return IsDungeon(c) || c == PinCat.Runestone; }

        /// <summary>
        /// Item-based categories report None, so only pin-based rows map to a game pin type.
        /// </summary>
        internal static Minimap.PinType SavedType(PinCat c)
        {
            Info info = Table[(int)c];
            return info.UsePin ? info.Pin : Minimap.PinType.None;
        }

        /// <summary>
        /// Any group number outside the first three, including invalid ones, gets the plants key.
        /// </summary>
        internal static string GroupKey(int group)
        {
            switch (group)
            {
                case GroupDungeons: return "ap_grp_dungeons";
                case GroupPlaces: return "ap_grp_places";
                case GroupOres: return "ap_grp_ores";
                default: return "ap_grp_plants";
            }
        }

        /// <summary>
        /// Case-insensitive prefix match, so "SunkenCrypt4" gives DunSunken and "crypt2" gives
        /// DunBurial. The generic Dungeon category is never returned here.
        /// </summary>
        internal static PinCat DungeonOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return PinCat.None;
            // "SunkenCrypt" does not start with "Crypt", so this test and the next cannot both
            // match a name.
            if (Starts(prefab, "SunkenCrypt")) return PinCat.DunSunken;
            if (Starts(prefab, "Crypt") || Starts(prefab, "Hildir_crypt")) return PinCat.DunBurial;
            if (Starts(prefab, "MountainCave") || Starts(prefab, "Hildir_cave")) return PinCat.DunFrost;
            if (Starts(prefab, "Mistlands_DvergrTownEntrance") || Starts(prefab, "Mistlands_DvergrBossEntrance")) return PinCat.DunMine;
            if (Starts(prefab, "TrollCave")) return PinCat.DunTroll;
            if (Starts(prefab, "MorgenHole")) return PinCat.DunPutrid;
            if (Starts(prefab, "TheHole")) return PinCat.DunTunnels;
            if (Starts(prefab, "MorkBorg")) return PinCat.DunMork;
            return PinCat.None;
        }

        /// <summary>
        /// Ordinal comparison ignores culture, so the result does not depend on the player's
        /// locale.
        /// </summary>
        private static bool Starts(string s, string prefix)
        {
            return s.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------------
        // source art
        // ---------------------------------------------------------------------

        internal static bool IsFallback(PinCat c) { return Sprites[(int)c] == null; }

        /// <summary>
        /// Returns cached art, otherwise tries to load it at most once every three seconds,
        /// otherwise returns the disc. Any exception while loading counts as a failed try and is
        /// retried after the wait.
        /// </summary>
        internal static Sprite SpriteOf(PinCat c)
        {
            int i = (int)c;
            if (Sprites[i] != null) return Sprites[i];
            Info info = Table[i];
            // Rows with neither an item nor a pin, like OreOther, skip loading and go straight to
            // the disc.
            if (info.Item != null || info.UsePin)
            {
                if (Time.unscaledTime >= NextTry[i])
                {
                    NextTry[i] = Time.unscaledTime + 3f; // until the art has had time to load
                    Sprite loaded = null;
                    try
                    {
                        if (info.UsePin)
                        {
                            Sprite pinOnly = BaseSprite(info.Pin);
                            // Tinted symbols are recoloured copies made by Painted, while untinted
                            // ones share the game's own sprite object.
                            if (pinOnly != null) { loaded = info.Tint ? Painted(pinOnly, info.Color) : pinOnly; }
                        }
                        else { loaded = ItemSprite(info.Item); }
                    }
                    catch { loaded = null; }
                    // Clearing the disc slot means IsFallback and later calls see only the loaded
                    // art.
                    if (loaded != null) { Sprites[i] = loaded; Discs[i] = null; return loaded; }
                }
            }
            // The disc is built once per index and reused across failed retries.
            if (Discs[i] == null) Discs[i] = MakeDisc(info);
            return Discs[i];
        }

        /// <summary>
        /// Returns null when no alternative yields an icon, and SpriteOf then keeps the disc.
        /// </summary>
        private static Sprite ItemSprite(string names)
        {
            string[] alts = names.Split('|');
            for (int i = 0; i < alts.Length; i++)
            {
                Sprite s = GameAccess.ItemIcon(alts[i]);
                if (s != null) return s;
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // the vanilla symbols
        // ---------------------------------------------------------------------

        private static readonly FieldInfo IconsField = AccessTools.Field(typeof(Minimap), "m_icons");
        /// <summary>
        /// Field handles for the icon entry type, resolved from the first entry met and reused for
        /// all later searches.
        /// </summary>
        private static FieldInfo _spriteName;
        private static FieldInfo _spriteIcon;

        /// <summary>
        /// A cached null is not trusted and triggers a fresh search, and only a found sprite is
        /// stored, so a failed search repeats on the next call.
        /// </summary>
        private static Sprite BaseSprite(Minimap.PinType type)
        {
            Sprite cached;
            if (PinBase.TryGetValue((int)type, out cached) && cached != null) return cached;
            cached = FindInMinimap(type);
            if (cached != null) PinBase[(int)type] = cached;
            return cached;
        }

        /// <summary>
        /// Scans the minimap's icon list by reflection and returns the icon whose m_name equals the
        /// requested PinType. It returns null when no minimap instance exists, a field is missing,
        /// or anything throws.
        /// </summary>
        private static Sprite FindInMinimap(Minimap.PinType type)
        {
            try
            {
                Minimap map = Minimap.instance;
                if (map == null || IconsField == null) return null;
                // Read as a non-generic IList so the element type need not be known at compile
                // time.
                IList list = IconsField.GetValue(map) as IList;
                if (list == null) return null;
                for (int i = 0; i < list.Count; i++)
                {
                    object s = list[i];
                    if (s == null) continue;
                    // If the entry type lacks either field the whole search gives up instead of
                    // checking other entries.
                    if (_spriteName == null || _spriteIcon == null)
                    {
                        System.Type t = s.GetType();
                        _spriteName = AccessTools.Field(t, "m_name");
                        _spriteIcon = AccessTools.Field(t, "m_icon");
                        if (_spriteName == null || _spriteIcon == null) return null;
                    }
                    object name = _spriteName.GetValue(s);
                    // Boxed enum check: m_name must actually hold a PinType before it is compared.
                    if (name is Minimap.PinType && (Minimap.PinType)name == type)
                        return _spriteIcon.GetValue(s) as Sprite;
                }
            }
            catch { }
            return null;
        }

        // ---------------------------------------------------------------------
        // painted icons and the fallback discs
        // ---------------------------------------------------------------------

        private static Sprite Painted(Sprite src, Color tint)
        {
            RenderTexture scaratch = null;
            // The active render texture is saved so the finally block can restore it whatever path
            // is taken.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Texture2D source = src.texture;
                if (source == null) return null;
                Rect r = src.textureRect;
                // Output size is the sprite's own rect rounded, never below 1x1, so a sheet
                // holding many icons yields only this one.
                int outW = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int outH = Mathf.Max(1, Mathf.RoundToInt(r.height));

                // Read the whole bitmap back through a render texture; some importer
                // settings refuse a direct read, and the resolve works either way.
                scaratch = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, scaratch);
                RenderTexture.active = scaratch;

                Texture2D pixels = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render texture, which is why scaratch was made
                // active first; the rect picks the sprite's slot out of the whole sheet.
                pixels.ReadPixels(new Rect(r.x, r.y, outW, outH), 0, 0);
                pixels.Apply(false);

                // From here the work is done on a CPU copy of the pixels, then written back in one
                // go.
                Color32[] buf = pixels.GetPixels32();

                // normalise against the brightest solid pixel actually present
                float ref_ = 0.01f;
                // ref_ becomes the highest channel value among pixels at least half opaque,
                // starting from 0.01 so a fully dark or transparent icon never divides by zero.
                for (int i = 0; i < buf.Length; i++)
                {
                    // Faint edge pixels are left out so their colour cannot set the reference
                    // brightness.
                    if (buf[i].a < 128) continue;
                    float l = Mathf.Max(buf[i].r, Mathf.Max(buf[i].g, buf[i].b)) / 255f;
                    if (l > ref_) ref_ = l;
                }
                for (int i = 0; i < buf.Length; i++)
                {
                    // Unlike the first pass, every pixel is recoloured here, including transparent
                    // ones; their alpha is kept below.
                    float l = Mathf.Max(buf[i].r, Mathf.Max(buf[i].g, buf[i].b)) / 255f;
                    // Example: with ref_ 0.8 a pixel whose brightest channel is 0.4 gives w 0.5,
                    // raised to 0.85 about 0.555, so a tint red of 1 becomes byte 141.
                    float w = Mathf.Clamp01(l / ref_);
                    // An exponent below 1 lifts mid tones, so darker parts of the symbol stay
                    // visible after tinting.
                    w = Mathf.Pow(w, 0.85f);
                    buf[i] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.r * w) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.g * w) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.b * w) * 255f),
                        buf[i].a);
                }
                pixels.SetPixels32(buf);
                pixels.Apply(false, false);
                // HideAndDontSave keeps the texture out of the hierarchy and out of scene saving
                // and unused-asset unloading, so it lives as long as the cache holds it.
                pixels.hideFlags = HideFlags.HideAndDontSave;
                pixels.wrapMode = TextureWrapMode.Clamp;
                pixels.filterMode = FilterMode.Bilinear;

                // Pivot at the centre and 100 pixels per unit, the same as the discs.
                Sprite result = Sprite.Create(pixels, new Rect(0, 0, outW, outH),
                    new Vector2(0.5f, 0.5f), 100f);
                result.hideFlags = HideFlags.HideAndDontSave;
                return result;
            }
            catch { return null; }
            finally
            {
                // Restoring first and releasing afterwards means the temporary texture is never
                // left as the active target.
                RenderTexture.active = prev;
                if (scaratch != null) RenderTexture.ReleaseTemporary(scaratch);
            }
        }

        // only the sprite's own rect; an icon's texture can be a slot in a bigger sheet
        internal static void DrawIcon(Rect where, Sprite sprite)
        {
            // Draws with IMGUI, so this only has an effect when called from inside OnGUI.
            if (sprite == null) return;
            Texture2D t = sprite.texture;
            if (t == null || t.width <= 0 || t.height <= 0) return;
            Rect rect = sprite.textureRect;
            // Texture coordinates are the sprite rect divided by the sheet size. A 32x32 sprite at
            // x 64 in a 256x128 sheet maps to 0.25, 0, 0.125, 0.25.
            GUI.DrawTextureWithTexCoords(where, t, new Rect(
                rect.x / t.width, rect.y / t.height,
                rect.width / t.width, rect.height / t.height));
        }

        private static Sprite MakeDisc(Info info)
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[32 * 32];
            // Centre and radius of 15.5 put the circle exactly between pixel centres 0 and 31.
            const float cx = 15.5f, r = 15.5f;
            Color col = info.Color;
            // Weighted luminance. BlackMarble gives about 0.23 and gets the light outline, while
            // Copper gives about 0.57 and gets the dark one.
            float lum = col.r * 0.3f + col.g * 0.59f + col.b * 0.11f;
            // light outline on a dark fill, dark outline on a light one
            Color ring = lum < 0.32f
                ? new Color(0.90f, 0.90f, 0.95f, 1f)
                : new Color(0.07f, 0.05f, 0.04f, 1f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = x - cx, dy = y - cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color p = new Color(0f, 0f, 0f, 0f);
                    // Alpha falls from 1 to 0 over the last pixel inside the radius, which softens
                    // the disc's edge.
                    float alpha = Mathf.Clamp01(r - d);
                    if (alpha > 0f)
                    {
                        Color c;
                        if (d >= 12.5f) c = ring;                       // 3px outline
                        else if (info.Style == 1)                        // coloured rim and centre with a dark band between
                        {
                            if (d >= 8.5f) { c = col; }                  // 4px coloured rim
                            else if (d <= 4.5f) { c = col; }             // the same colour in the centre
                            else { c = new Color(0.08f, 0.07f, 0.06f, 0.78f); } // dark band
                        }
                        else                                             // shaded fill; the pin style adds a light ring
                        {
                            // a flat fill lightened a touch toward one corner
                            float shade = Mathf.Clamp01(0.5f - (dx + dy) / 50f) * 0.28f;
                            c = new Color(Mathf.Clamp01(col.r + shade),
                                          Mathf.Clamp01(col.g + shade),
                                          Mathf.Clamp01(col.b + shade), 1f);
                            // For Style 2 the light ring covers distances 6.5 to 8.5, inside the
                            // outline and over the shaded fill. Shade is 0.28 at the x=0,y=0
                            // corner, 0.14 at the centre and 0 once dx+dy reaches 25.
                            if (info.Style == 2 && d >= 6.5f && d <= 8.5f) { c = new Color(0.97f, 0.96f, 0.92f, 1f); }
                        }
                        // The zone colour's own alpha is kept and scaled by the edge alpha, so the
                        // dark band stays partly see-through.
                        p = new Color(c.r, c.g, c.b, c.a * alpha);
                    }
                    // Row-major layout with y as the row, matching what SetPixels32 expects for a
                    // 32 pixel wide texture.
                    px[y * 32 + x] = p;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}
