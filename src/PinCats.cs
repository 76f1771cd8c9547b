/*
 * Maps each minimap pin category to its settings key, colour, sidebar group, dedup rules and icon,
 * and builds those icons. A table indexed by the PinCat value is built once, and every query
 * method reads from it. SpriteOf resolves icons lazily. It takes either a vanilla pin sprite
 * pulled from the Minimap's icon list by reflection (recoloured by Painted when Tint is set) or an
 * item icon from GameAccess. It retries every 3 seconds and serves a generated disc in the
 * meantime. Composite reads category sprites back into pixels through a render texture and packs
 * up to four of them into one 64x64 sprite, caching both the pixels and the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Categories of mod-made minimap pins. Each one reuses a vanilla look: dungeon entrances and
    // runestones a tinted vanilla pin icon, bosses the vanilla boss icon, ores and plants the item's
    // own icon from the game's ItemDrop assets. If no game icon is available, a generated circle
    // in the category's colour is used as a fallback.
    internal enum PinCat
    {
        /// <summary>
        /// Build never fills slot 0, so None keeps a default Info: null key, black transparent
        /// colour, group 0 (Places), no item and no pin.
        /// </summary>
        None = 0,
        Dungeon,                                     // entrances we don't recognise
        Runestone, Boss,
        // dungeons: one category per kind so each gets its own icon and colour
        DunBurial, DunSunken, DunFrost, DunMine, DunTroll, DunPutrid, DunTunnels, DunMork,
        // metals: one per game metal
        Copper, Tin, Iron, Silver, Obsidian, Flametal, BlackMarble, Bloodgold, Leviathan, OreOther,
        // plants: one category per pickable
        Raspberry, Blueberry, Cloudberry, Thistle, Mushroom, Dandelion, Fiddlehead, SmokePuff,
        Lingonberry, Carrot, Turnip, Onion, Barley, Flax,
        // farming: cultivated ground
        Farm,
    }

    internal static class PinCats
    {
        // Group order for the sidebar.
        internal static readonly int[] GroupOrder = { GroupDungeons, GroupPlaces, GroupOres, GroupPlants, GroupFarm };

        /// <summary>
        /// Group ids are plain ints. 0 doubles as the default of an unset Info.Group, so any entry
        /// Build leaves unset reads as Places.
        /// </summary>
        internal const int GroupPlaces = 0;
        internal const int GroupOres = 1;
        internal const int GroupPlants = 2;
        internal const int GroupDungeons = 3;
        internal const int GroupFarm = 4;

        // A category drawn with a game item's icon: its settings key, its colour, its group and style.
        private static Info ItemInfo(string key, float r, float g, float b, int group, int style, string item)
        {
            // Alpha is always 1. Item may hold several names separated by '|', tried in order by
            // ItemSprite, or null to skip the game-icon lookup entirely.
            return new Info { Key = key, Color = new Color(r, g, b, 1f), Group = group, Style = style, Item = item };
        }

        // A category that reuses a vanilla pin type's own icon, optionally tinted in its colour.
        private static Info PinInfo(string key, float r, float g, float b, int group, Minimap.PinType pin, bool tint)
        {
            // Style 2 is fixed here, so the fallback disc of every pin-based category gets the
            // light inner ring drawn by MakeDisc.
            return new Info { Key = key, Color = new Color(r, g, b, 1f), Group = group, Style = 2, UsePin = true, Pin = pin, Tint = tint };
        }

        private static Info[] Build()
        {
            // 37 is the number of PinCat values, None (0) through Farm (36). Sprites, Discs and
            // NextTry are sized the same way, so adding a category means growing all four arrays,
            // or indexing throws.
            Info[] t = new Info[37];
            // Every entry sets Group explicitly, because 0 is Place - an unset group would land an
            // entrance in the wrong section.
            t[(int)PinCat.DunBurial] = PinInfo("ap_cat_dun_burial", 1f, 0.82f, 0.16f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunSunken] = PinInfo("ap_cat_dun_sunken", 0.24f, 0.86f, 0.38f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunFrost] = PinInfo("ap_cat_dun_frost", 0.42f, 0.78f, 1f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunMine] = PinInfo("ap_cat_dun_mine", 0.78f, 0.4f, 1f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunTroll] = PinInfo("ap_cat_dun_troll", 0.8f, 0.52f, 0.28f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunPutrid] = PinInfo("ap_cat_dun_putrid", 1f, 0.4f, 0.1f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunTunnels] = PinInfo("ap_cat_dun_tunnels", 1f, 0.36f, 0.66f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.DunMork] = PinInfo("ap_cat_dun_mork", 0.36f, 0.34f, 0.95f, GroupDungeons, Minimap.PinType.Icon2, true);
            t[(int)PinCat.Dungeon] = PinInfo("ap_cat_dungeon", 0.86f, 0.86f, 0.9f, GroupDungeons, Minimap.PinType.Icon2, true);

            t[(int)PinCat.Runestone] = PinInfo("ap_cat_rune", 0.2f, 0.88f, 0.98f, GroupPlaces, Minimap.PinType.Icon4, true);
            // Tint false keeps the vanilla boss sprite as it is; Painted is never called for it.
            t[(int)PinCat.Boss] = PinInfo("ap_cat_boss", 0.9f, 0.1f, 0.18f, GroupPlaces, Minimap.PinType.Boss, false);

            // metals: tier order, each one's own palette.
            t[(int)PinCat.Copper] = ItemInfo("ap_cat_copper", 0.82f, 0.5f, 0.28f, GroupOres, 0, "CopperOre");
            t[(int)PinCat.Tin] = ItemInfo("ap_cat_tin", 0.18f, 0.76f, 0.7f, GroupOres, 0, "TinOre");
            t[(int)PinCat.Iron] = ItemInfo("ap_cat_iron", 0.45f, 0.52f, 0.62f, GroupOres, 0, "IronScrap");
            t[(int)PinCat.Silver] = ItemInfo("ap_cat_silver", 0.86f, 0.89f, 1f, GroupOres, 0, "SilverOre");
            t[(int)PinCat.Obsidian] = ItemInfo("ap_cat_obsidian", 0.4f, 0.14f, 0.66f, GroupOres, 0, "Obsidian");
            // Two candidate item names: FlametalOreNew is tried first, then FlametalOre if the
            // first yields no icon.
            t[(int)PinCat.Flametal] = ItemInfo("ap_cat_flametal", 1f, 0.45f, 0.04f, GroupOres, 0, "FlametalOreNew|FlametalOre");
            t[(int)PinCat.BlackMarble] = ItemInfo("ap_cat_blackmarble", 0.22f, 0.23f, 0.28f, GroupOres, 0, "BlackMarble");
            t[(int)PinCat.Bloodgold] = ItemInfo("ap_cat_bloodgold", 0.78f, 0.1f, 0.16f, GroupOres, 0, "GoldOre");
            t[(int)PinCat.Leviathan] = ItemInfo("ap_cat_leviathan", 0.25f, 0.65f, 0.8f, GroupOres, 0, "Chitin");
            // With no item and UsePin false, SpriteOf never tries a game icon for this category
            // and always serves the generated disc.
            t[(int)PinCat.OreOther] = ItemInfo("ap_cat_oreother", 0.78f, 0.78f, 0.78f, GroupOres, 0, null);

            t[(int)PinCat.Raspberry] = ItemInfo("ap_cat_raspberry", 0.98f, 0.3f, 0.56f, GroupPlants, 1, "Raspberry");
            t[(int)PinCat.Blueberry] = ItemInfo("ap_cat_blueberry", 0.3f, 0.45f, 1f, GroupPlants, 1, "Blueberries");
            t[(int)PinCat.Cloudberry] = ItemInfo("ap_cat_cloudberry", 1f, 0.74f, 0.1f, GroupPlants, 1, "Cloudberry");
            t[(int)PinCat.Thistle] = ItemInfo("ap_cat_thistle", 0.3f, 0.8f, 0.36f, GroupPlants, 1, "Thistle");
            t[(int)PinCat.Mushroom] = ItemInfo("ap_cat_mushroom", 0.76f, 0.56f, 0.36f, GroupPlants, 1, "Mushroom");
            t[(int)PinCat.Dandelion] = ItemInfo("ap_cat_dandelion", 1f, 0.96f, 0.55f, GroupPlants, 1, "Dandelion");
            t[(int)PinCat.Fiddlehead] = ItemInfo("ap_cat_fiddlehead", 0.8f, 0.22f, 0.2f, GroupPlants, 1, "Fiddleheadfern");
            t[(int)PinCat.SmokePuff] = ItemInfo("ap_cat_smokepuff", 0.95f, 0.8f, 0.2f, GroupPlants, 1, "MushroomSmokePuff");
            t[(int)PinCat.Lingonberry] = ItemInfo("ap_cat_lingonberry", 0.85f, 0.15f, 0.3f, GroupPlants, 1, "Lingonberry");
            // Farming crops.
            t[(int)PinCat.Carrot] = ItemInfo("ap_cat_carrot", 0.95f, 0.55f, 0.12f, GroupFarm, 1, "Carrot");
            t[(int)PinCat.Turnip] = ItemInfo("ap_cat_turnip", 0.8f, 0.45f, 0.75f, GroupFarm, 1, "Turnip");
            t[(int)PinCat.Onion] = ItemInfo("ap_cat_onion", 0.92f, 0.8f, 0.4f, GroupFarm, 1, "Onion");
            t[(int)PinCat.Barley] = ItemInfo("ap_cat_barley", 0.9f, 0.78f, 0.3f, GroupFarm, 1, "Barley");
            t[(int)PinCat.Flax] = ItemInfo("ap_cat_flax", 0.45f, 0.62f, 0.95f, GroupFarm, 1, "Flax");

            // Farm has no crop of its own and borrows the Cultivator item's icon.
            t[(int)PinCat.Farm] = ItemInfo("ap_cat_farm", 0.55f, 0.8f, 0.3f, GroupFarm, 1, "Cultivator");
            return t;
        }

        /// <summary>
        /// This static initializer only uses the Group constants, so it does not depend on the
        /// fields declared after it.
        /// </summary>
        private static readonly Info[] Table = Build();
        /// <summary>
        /// Resolved game icons per category. Once set, an entry is never replaced, and IsFallback
        /// tests it for null.
        /// </summary>
        private static readonly Sprite[] Sprites = new Sprite[37];
        /// <summary>
        /// Generated fallback discs per category. SpriteOf creates one on demand and drops it once
        /// a game icon has been found.
        /// </summary>
        private static readonly Sprite[] Discs = new Sprite[37];
        /// <summary>
        /// Unscaled time before which SpriteOf won't search again for a category's game icon. It
        /// starts at 0, so the first call searches at once.
        /// </summary>
        private static readonly float[] NextTry = new float[37];

        /// <summary>
        /// Style picks the fallback disc's look in MakeDisc: 0 is a shaded fill (ores), 1 is a ring
        /// with a dark gap (plants and farm), 2 is a shaded fill with a light inner ring (pin-based
        /// categories).
        /// </summary>
        private struct Info
        {
            internal string Key;
            internal Color Color;
            internal int Group;
            internal int Style;
            internal string Item;
            internal bool UsePin;
            internal Minimap.PinType Pin;
            internal bool Tint;
        }

        /// <summary>
        /// Each accessor indexes Table by the enum value. A value outside 0..36 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static string Key(PinCat c) { return Table[(int)c].Key; }
        internal static Color ColorOf(PinCat c) { return Table[(int)c].Color; }
        internal static int Group(PinCat c) { return Table[(int)c].Group; }

        // How the dedup check decides two pins are the same one.
        internal const int ModeNear = 0;
        internal const int ModeEnter = 1;
        internal const int ModeMine = 2;
        internal const int ModePick = 3;

        /// <summary>
        /// Dungeons give Enter. Plants give Near. Ores give Mine, except Leviathan, which gives
        /// Near. Of the rest, Runestone gives Pick, while Boss and the whole Farm group give Near.
        /// </summary>
        internal static int ModeOf(PinCat c)
        {
            if (c == PinCat.None) return ModeNear;
            switch (Table[(int)c].Group)
            {
                case GroupDungeons: return ModeEnter;
                case GroupPlants: return ModeNear;
                case GroupOres: return c == PinCat.Leviathan ? ModeNear : ModeMine;
                default: return c == PinCat.Runestone ? ModePick : ModeNear;
            }
        }

        /// <summary>
        /// Every category except None, laid out in GroupOrder's sequence (dungeons, places, ores,
        /// plants, farm): 36 entries in all.
        /// </summary>
        internal static readonly PinCat[] Order = {
            PinCat.DunBurial, PinCat.DunSunken, PinCat.DunFrost, PinCat.DunMine,
            PinCat.DunTroll, PinCat.DunPutrid, PinCat.DunTunnels, PinCat.DunMork, PinCat.Dungeon,
            PinCat.Runestone, PinCat.Boss,
            PinCat.Copper, PinCat.Tin, PinCat.Iron, PinCat.Silver, PinCat.Obsidian, PinCat.Flametal,
            PinCat.BlackMarble, PinCat.Bloodgold, PinCat.Leviathan, PinCat.OreOther,
            PinCat.Raspberry, PinCat.Blueberry, PinCat.Cloudberry, PinCat.Thistle, PinCat.Mushroom,
            PinCat.Dandelion, PinCat.Fiddlehead, PinCat.SmokePuff, PinCat.Lingonberry,
            PinCat.Carrot, PinCat.Turnip, PinCat.Onion, PinCat.Barley, PinCat.Flax, PinCat.Farm,
        };

        // Minimum distance from an existing pin of the same kind before a new one is added.
        internal static float NearLimit(PinCat c)
        {
            // Leviathan gets 40 units. Plants and Farm get 10. Every other category, None included
            // (group 0), gets float.MaxValue, so any finite distance is under its limit.
            if (c == PinCat.Leviathan) return 40f;
            int g = Table[(int)c].Group;
            if (g == GroupPlants || g == GroupFarm) return 10f;
            return float.MaxValue;
        }

        internal static bool IsDungeon(PinCat c)
        {
            return c != PinCat.None && Table[(int)c].Group == GroupDungeons;
        }

        // Categories of the places and dungeons groups.
        internal static bool Persistent(PinCat c)
        {
            // True for Runestone, Boss and the nine dungeon categories. None also has group 0 and
            // lands here.
            int g = Table[(int)c].Group;
            return g == GroupPlaces || g == GroupDungeons;
        }

        internal static bool TakesOldPins(PinCat c)
        {
            // The dungeon categories plus Runestone; Boss is left out, although it shares the
            // Places group.
            return IsDungeon(c) || c == PinCat.Runestone;
        }

        internal static Minimap.PinType SavedType(PinCat c)
        {
            // Pin-based categories return their vanilla type (Icon2, Icon4 or Boss). Item-drawn
            // categories return PinType.None.
            Info info = Table[(int)c];
            return info.UsePin ? info.Pin : Minimap.PinType.None;
        }

        // Settings section per sidebar group (the keys themselves stay global).
        internal static string GroupKey(int group)
        {
            // Any group value other than the four named cases, GroupPlants included, maps to the
            // plants key.
            switch (group)
            {
                case GroupDungeons: return "ap_grp_dungeons";
                case GroupPlaces: return "ap_grp_places";
                case GroupOres: return "ap_grp_ores";
                case GroupFarm: return "ap_grp_farm";
                default: return "ap_grp_plants";
            }
        }

        // Which dungeon category an entrance prefab belongs to, by its name prefix. The Hildir
        // caves are listed too.
        internal static PinCat DungeonOf(string prefab)
        {
            // Matching is a case-insensitive prefix test, so "crypt4" or "Crypt2" both give
            // DunBurial. A prefab matching no prefix gives None, not the generic Dungeon category.
            if (string.IsNullOrEmpty(prefab)) return PinCat.None;
            if (Starts(prefab, "SunkenCrypt")) return PinCat.DunSunken;
            if (Starts(prefab, "Crypt") || Starts(prefab, "Hildir_crypt")) return PinCat.DunBurial;
            if (Starts(prefab, "MountainCave") || Starts(prefab, "Hildir_cave")) return PinCat.DunFrost;
            if (Starts(prefab, "Mistlands_DvergrTownEntrance") || Starts(prefab, "Mistlands_DvergrBossEntrance"))
                return PinCat.DunMine;
            if (Starts(prefab, "TrollCave")) return PinCat.DunTroll;
            if (Starts(prefab, "MorgenHole")) return PinCat.DunPutrid;
            if (Starts(prefab, "TheHole")) return PinCat.DunTunnels;
            if (Starts(prefab, "MorkBorg")) return PinCat.DunMork;
            return PinCat.None;
        }

        private static bool Starts(string s, string prefix)
        {
            // Ordinal comparison keeps the result independent of the current culture.
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // Remembers the sprite a vanilla pin type uses, as soon as pinning code hands it over, so
        // FindInMinimap isn't needed again for it.
        internal static void NotePinSprite(Minimap.PinType type, Sprite sprite)
        {
            // The first sprite seen for a type wins; later calls for that type are ignored. None
            // and null sprites are never stored.
            if (type == Minimap.PinType.None || sprite == null || PinBase.ContainsKey((int)type)) return;
            PinBase[(int)type] = sprite;
        }

        // Whether the category has no game icon yet and is drawn as a generated circle.
        internal static bool IsFallback(PinCat c)
        {
            // True while only the disc is available, including before SpriteOf has ever been
            // called for the category.
            return Sprites[(int)c] == null;
        }

        // The game's vanilla pin icons, read from Minimap.m_icons and cached per pin type.
        private static readonly FieldInfo IconsField = AccessTools.Field(typeof(Minimap), "m_icons");
        /// <summary>
        /// The m_name and m_icon fields of the entry type in m_icons. They are resolved from the
        /// first non-null entry FindInMinimap meets and kept for every later call.
        /// </summary>
        private static FieldInfo _spriteName;
        private static FieldInfo _spriteIcon;
        /// <summary>
        /// Vanilla pin sprites keyed by the int value of Minimap.PinType. It is filled by
        /// NotePinSprite and BaseSprite, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, Sprite> PinBase = new Dictionary<int, Sprite>();

        // The named game item's own icon (GameAccess reads the game's ItemDrop assets), as used for the
        // ore and plant pins. Several candidate names may be listed; the first one that resolves is
        // taken.
        private static Sprite ItemSprite(string names)
        {
            // For "FlametalOreNew|FlametalOre", FlametalOreNew is asked first; FlametalOre is
            // asked only if that returns null. If no name resolves, the result is null.
            foreach (string name in names.Split('|'))
            {
                Sprite item = GameAccess.ItemIcon(name);
                if (item != null) return item;
            }
            return null;
        }

        // The game's own icon for a vanilla pin type, as found in Minimap.m_icons. Null until found.
        private static Sprite BaseSprite(Minimap.PinType type)
        {
            Sprite cached;
            // A hit is returned without touching the Minimap. On a miss the Minimap is searched,
            // and only a non-null result is cached, so a failed search is repeated on the next
            // call.
            if (PinBase.TryGetValue((int)type, out cached) && cached != null) return cached;
            cached = FindInMinimap(type);
            if (cached != null) PinBase[(int)type] = cached;
            return cached;
        }

        // The entries' two fields are looked up by reflection once and cached.
        private static Sprite FindInMinimap(Minimap.PinType type)
        {
            try
            {
                Minimap mp = Minimap.instance;
                // Without a live Minimap there is nothing to read; returning null makes SpriteOf
                // serve the disc and retry later.
                if (mp == null || IconsField == null) return null;
                IList list = IconsField.GetValue(mp) as IList;
                if (list == null) return null;
                for (int i = 0; i < list.Count; i++)
                {
                    object e = list[i];
                    if (e == null) continue;
                    // If the entry type lacks either field, the lookup gives up. The fields stay
                    // null, so the next call tries to resolve them again.
                    if (_spriteName == null || _spriteIcon == null)
                    {
                        Type st = e.GetType();
                        _spriteName = AccessTools.Field(st, "m_name");
                        _spriteIcon = AccessTools.Field(st, "m_icon");
                        if (_spriteName == null || _spriteIcon == null) return null;
                    }
                    object n = _spriteName.GetValue(e);
                    // m_name holds a PinType value, so an entry is skipped unless its boxed value
                    // equals the requested type. The first match wins.
                    if (!(n is Minimap.PinType) || (Minimap.PinType)n != type) continue;
                    return _spriteIcon.GetValue(e) as Sprite;
                }
            }
            catch
            {
            }
            // Reached when no entry matches, or after any reflection error, since the catch
            // swallows all exceptions.
            return null;
        }

        // Pixel data of a Sprite's own rect, assembled from its source texture through a blit so
        // non-readable textures are handled too. Cached per Sprite.
        private sealed class Pixels
        {
            internal Color32[] Px;
            internal int W, H;
        }

        private static readonly Dictionary<Sprite, Pixels> PixelCache = new Dictionary<Sprite, Pixels>();
        private static readonly Dictionary<string, Sprite> Composites = new Dictionary<string, Sprite>();

        private static bool ReadSprite(Sprite src, out Color32[] px, out int w, out int h)
        {
            Pixels p;
            // Cached pixels are handed back as the same array, so callers must only read from it.
            if (src != null && PixelCache.TryGetValue(src, out p))
            {
                px = p.Px; w = p.W; h = p.H;
                return true;
            }
            if (!CopySprite(src, out px, out w, out h)) return false;
            // Only successful reads are cached; a failed one is tried again on the next call.
            PixelCache[src] = new Pixels { Px = px, W = w, H = h };
            return true;
        }

        private static bool CopySprite(Sprite src, out Color32[] px, out int w, out int h)
        {
            px = null;
            w = h = 0;
            RenderTexture tmp = null;
            // The active render texture is remembered here and restored in finally, so the blit
            // below does not leave other rendering pointed at the temporary target.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Texture2D tex = src != null ? src.texture : null;
                if (tex == null) return false;
                Rect r = src.textureRect;
                w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                // The whole source texture is blitted into a temporary render target. Reading back
                // from that works even when the texture isn't CPU-readable, as atlas textures
                // often aren't.
                tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Only the sprite's own rect is read, so a sprite in an atlas yields just its own
                // pixels, w by h, rows from the bottom up.
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                copy.Apply(false);
                px = copy.GetPixels32();
                // The intermediate Texture2D is needed only to fetch the pixel array, so it is
                // destroyed at once.
                UnityEngine.Object.Destroy(copy);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                RenderTexture.active = prev;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        // Up to four category icons packed into one 64x64 pin icon, each shrunk to a 32x32 cell
        // with 2x2 supersampling. Cached per combination.
        internal static Sprite Composite(PinCat[] kinds, int n)
        {
            // A single kind needs no packing and returns its own sprite (game icon or disc). Kinds
            // past the fourth are ignored.
            if (n <= 0) return null;
            if (n == 1) return SpriteOf(kinds[0]);
            if (n > 4) n = 4;

            StringBuilder sb = new StringBuilder();
            // The key lists the int values in order: Copper then Tin gives "12.13.". Tin then
            // Copper is a different key and gets its own composite.
            for (int i = 0; i < n; i++) sb.Append((int)kinds[i]).Append('.');
            string key = sb.ToString();
            Sprite made;
            if (Composites.TryGetValue(key, out made) && made != null) return made;

            const int cell = 32;
            const int canvas = 64;
            Color32[] dst = new Color32[canvas * canvas];
            // Canvas position of each icon.
            int[] cx, cy;
            // Texture rows run from the bottom, so cy 32 is the top half. Two icons sit side by
            // side and are centred vertically. Three put one on top in the middle and two below.
            // Four fill a 2x2 grid. No two cells overlap in any layout.
            if (n == 2) { cx = new[] { 0, cell }; cy = new[] { 16, 16 }; }
            else if (n == 3) { cx = new[] { 16, 0, 32 }; cy = new[] { 32, 0, 0 }; }
            else { cx = new[] { 0, 32, 0, 32 }; cy = new[] { 32, 32, 0, 0 }; }

            for (int k = 0; k < n; k++)
            {
                // A kind still drawn as a disc gets one more lookup (subject to the 3-second
                // throttle). If that fails, the first kind's own sprite is returned uncached, so a
                // later call can build the composite once every icon has loaded.
                if (IsFallback(kinds[k]))
                {
                    SpriteOf(kinds[k]);
                    if (IsFallback(kinds[k])) return SpriteOf(kinds[0]);
                }
                Color32[] src;
                int sw, sh;
                // If any icon cannot be read back, the same fallback applies: the first kind's
                // sprite, with nothing cached.
                if (!ReadSprite(SpriteOf(kinds[k]), out src, out sw, out sh)) return SpriteOf(kinds[0]);

                for (int v = 0; v < cell; v++)
                {
                    for (int u = 0; u < cell; u++)
                    {
                        float a = 0f, rr = 0f, gg = 0f, bb = 0f;
                        for (int sv = 0; sv < 2; sv++)
                        {
                            for (int su = 0; su < 2; su++)
                            {
                                // Each cell pixel takes four samples at offsets 0.25 and 0.75. For
                                // a 64-px-wide source at u = 0: 0.25/32*64 = 0.5, giving x = 0,
                                // and 0.75/32*64 = 1.5, giving x = 1. The clamp keeps the indices
                                // inside the source.
                                int x = Mathf.Clamp((int)((u + 0.25f + 0.5f * su) / cell * sw), 0, sw - 1);
                                int y = Mathf.Clamp((int)((v + 0.25f + 0.5f * sv) / cell * sh), 0, sh - 1);
                                Color32 sample = src[y * sw + x];
                                float al = sample.a / 255f;
                                // Colours are weighted by their alpha, so transparent samples add
                                // no colour and dark halos around the icon's edge are avoided.
                                rr += sample.r * al; gg += sample.g * al; bb += sample.b * al; a += al;
                            }
                        }
                        // A cell pixel whose four samples are all fully transparent is left
                        // untouched.
                        if (a <= 0f) continue;
                        // Coverage is the mean alpha and the colour is the alpha-weighted mean.
                        // With two opaque red samples and two transparent ones, a = 2, rr = 255
                        // and coverage = 0.5, giving alpha 128 after rounding.
                        float coverage = a / 4f;
                        rr /= a; gg /= a; bb /= a;

                        int idx = (cy[k] + v) * canvas + cx[k] + u;
                        Color32 under = dst[idx];
                        float ua = under.a / 255f;
                        // Standard "over" blending onto what is already in the canvas. Since the
                        // cells never overlap, the pixel underneath still has alpha 0, so outA
                        // equals coverage and the sample is written as is.
                        float outA = coverage + ua * (1f - coverage);
                        if (outA <= 0f) continue;
                        float onTop = ua * (1f - coverage);
                        dst[idx] = new Color32(
                            (byte)Mathf.Clamp(Mathf.RoundToInt((rr * coverage + under.r * onTop) / outA), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt((gg * coverage + under.g * onTop) / outA), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt((bb * coverage + under.b * onTop) / outA), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(outA * 255f), 0, 255));
                    }
                }
            }

            // The composite is built without mipmaps, and Apply(false, false) leaves its pixel
            // copy readable on the CPU.
            Texture2D t = new Texture2D(canvas, canvas, TextureFormat.RGBA32, false);
            t.SetPixels32(dst);
            t.Apply(false, false);
            // HideAndDontSave keeps Unity from saving the generated texture and sprite or
            // unloading them as unused assets. They stay valid for as long as the cache holds
            // them.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // The pivot is centred and the scale is 100 pixels per unit, matching the sprites
            // Painted and MakeDisc create.
            Sprite s = Sprite.Create(t, new Rect(0f, 0f, canvas, canvas),
                new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.HideAndDontSave;
            Composites[key] = s;
            return s;
        }

        // The vanilla icon recoloured: each pixel's brightness scales the tint, its alpha is kept.
        private static Sprite Painted(Sprite src, Color tint)
        {
            RenderTexture tmp = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                // A null src would throw here. The catch turns that into a null result, and
                // SpriteOf then falls back to the disc.
                Texture2D tex = src.texture;
                if (tex == null) return null;
                Rect r = src.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                copy.Apply(false);
                Color32[] px = copy.GetPixels32();

                // Brightness is normalised to the brightest solid pixel, then lifted gently.
                float maxI = 0.01f;
                // Starting maxI at 0.01 avoids division by zero when no pixel reaches alpha 128.
                // Nearly transparent pixels are left out of the maximum so faint edges do not set
                // the scale.
                for (int i = 0; i < px.Length; i++)
                {
                    if (px[i].a < 128) continue;
                    float m = Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)) / 255f;
                    if (m > maxI) maxI = m;
                }
                for (int i = 0; i < px.Length; i++)
                {
                    // Brightness is the largest channel relative to the brightest solid pixel. If
                    // that pixel's largest channel is 200 (maxI about 0.784), a pixel whose
                    // largest channel is 100 gets t = 0.5, which the 0.85 power lifts to about
                    // 0.555 of the tint.
                    float t = Mathf.Clamp01(Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)) / 255f / maxI);
                    t = Mathf.Pow(t, 0.85f);
                    px[i] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.r * t) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.g * t) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.b * t) * 255f),
                        px[i].a);
                }
                // The pixels are written back into the same cropped copy, which becomes the new
                // sprite's texture. It is not destroyed here, unlike the copy in CopySprite.
                copy.SetPixels32(px);
                copy.Apply(false, false);
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.wrapMode = TextureWrapMode.Clamp;
                copy.filterMode = FilterMode.Bilinear;
                // The copy holds only the cropped rect, so the sprite spans the whole texture from
                // (0,0).
                Sprite s = Sprite.Create(copy, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
                s.hideFlags = HideFlags.HideAndDontSave;
                return s;
            }
            catch
            {
                return null;
            }
            finally
            {
                // This runs on every path, including early returns and exceptions, so the render
                // target is always restored and the temporary texture released.
                RenderTexture.active = prev;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        // Draws a pin icon, mapping the Sprite's texture rect into UV space.
        internal static void DrawIcon(Rect where, Sprite sprite)
        {
            // Null sprites and textures with no size are skipped, which also rules out dividing by
            // zero below.
            if (sprite == null) return;
            Texture2D tex = sprite.texture;
            if (tex == null || tex.width <= 0 || tex.height <= 0) return;
            Rect r = sprite.textureRect;
            // Pixel rect to UV: a 32x32 rect at (64,128) in a 256x256 texture becomes (0.25, 0.5,
            // 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(where, tex, new Rect(r.x / tex.width, r.y / tex.height,
                r.width / tex.width, r.height / tex.height));
        }

        // The game icon for this category, or a generated fallback circle of its shape and colour.
        // Game icons are looked up again at most every few seconds while none is found; the
        // fallback is cached meanwhile, so a blank shape never sticks.
        internal static Sprite SpriteOf(PinCat c)
        {
            int i = (int)c;
            // A found game icon is final and returned without any further lookups.
            if (Sprites[i] != null) return Sprites[i];
            Info info = Table[i];
            // Only categories with an item name or a vanilla pin type can have a game icon, and
            // each one is searched at most once every 3 seconds.
            if ((info.Item != null || info.UsePin) && Time.unscaledTime >= NextTry[i])
            {
                // The next attempt is scheduled before searching, so a search that fails or throws
                // still waits the full interval.
                NextTry[i] = Time.unscaledTime + 3f;
                Sprite vanilla = null;
                try
                {
                    if (info.UsePin)
                    {
                        Sprite src = BaseSprite(info.Pin);
                        if (src != null)
                            vanilla = info.Tint ? Painted(src, info.Color) : src;
                    }
                    else
                    {
                        vanilla = ItemSprite(info.Item);
                    }
                }
                catch
                {
                    vanilla = null;
                }
                if (vanilla != null)
                {
                    Sprites[i] = vanilla;
                    // The disc is dropped once a real icon exists, so IsFallback and later calls
                    // see only the game icon.
                    Discs[i] = null;
                    return vanilla;
                }
            }
            // One disc per category is made on first need and reused until a game icon replaces
            // it.
            if (Discs[i] == null) Discs[i] = MakeDisc(info);
            return Discs[i];
        }

        // Fallback only: a 32px circle with a colour ring and outline.
        private static Sprite MakeDisc(Info info)
        {
            const int N = 32;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[N * N];
            // The centre is 15.5, halfway between the two middle pixels, so the circle is
            // symmetric across the 32-px grid.
            float c = (N - 1) * 0.5f;
            Color t = info.Color;
            float lum = t.r * 0.3f + t.g * 0.59f + t.b * 0.11f;
            // Dark category colours get a light outline, light ones a dark outline. Obsidian (0.4,
            // 0.14, 0.66) has luminance of about 0.275, under 0.32, so its outline is light.
            // Copper's is about 0.57, so its outline is dark.
            Color edge = lum < 0.32f ? new Color(0.9f, 0.9f, 0.95f, 1f) : new Color(0.07f, 0.05f, 0.04f, 1f);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color o = new Color(0, 0, 0, 0);
                    // Coverage fades from 1 to 0 over the last pixel before radius 15.5, which
                    // antialiases the disc's edge. Pixels further out stay transparent.
                    float cover = Mathf.Clamp01((N * 0.5f - 0.5f) - d);
                    if (cover > 0f)
                    {
                        Color col;
                        // The outer 3 pixels, from distance 12.5 to the edge, form the outline
                        // ring in every style.
                        if (d >= N * 0.5f - 3.5f) col = edge;
                        else if (info.Style == 1)
                        {
                            // Style 1 has a colour ring between 8.5 and 12.5 and a colour centre
                            // up to 4.5, with a dark 78%-opaque gap between them.
                            if (d >= N * 0.5f - 7.5f)
                                col = t;
                            else if (d <= N * 0.5f - 11.5f)
                                col = t;
                            else
                                col = new Color(0.08f, 0.07f, 0.06f, 0.78f);
                        }
                        else
                        {
                            // x + y grows toward the top right (texture rows run bottom-up), so
                            // the shade adds up to 0.28 at the bottom-left corner (dx = dy = -15
                            // gives 0.5 + 0.6, clamped to 1) and falls to 0 toward the top right.
                            float shade = Mathf.Clamp01(0.5f - (dx + dy) / 50f) * 0.28f;
                            col = new Color(Mathf.Clamp01(t.r + shade), Mathf.Clamp01(t.g + shade),
                                Mathf.Clamp01(t.b + shade), 1f);
                            // Style 2 adds a light ring between distances 6.5 and 8.5 on top of
                            // the shaded fill.
                            if (info.Style == 2 && d >= N * 0.5f - 9.5f && d <= N * 0.5f - 7.5f)
                                col = new Color(0.97f, 0.96f, 0.92f, 1f);
                        }
                        o = new Color(col.r, col.g, col.b, col.a * cover);
                    }
                    // The Color is stored through Unity's implicit conversion to Color32, and the
                    // partial coverage has already been folded into its alpha.
                    px[y * N + x] = o;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}
