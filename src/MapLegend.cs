/*
 * Harmony patches report game objects and player actions to AutoPins, and MapLegend draws a panel
 * over the open map for hiding and showing pin categories and map icon kinds. Awake hooks on
 * locations, rocks, drop objects and pickables pass each object and its category to
 * AutoPins.Register. Damage, melee, pick and runestone hooks pass only the local player's actions
 * to AutoPins. Minimap and Player hooks forward discovery, map reset, pin removal, pin refresh and
 * save. MapLegend keeps the hidden categories in a static set that Load fills lazily. Other
 * patched methods call Load first, and MapLegendClickBlock stops map clicks while the pointer is
 * over the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// Runs after every Location.Awake, so each location that loads is checked once for a dungeon
    /// entrance and a runestone.
    /// </summary>
    [HarmonyPatch(typeof(Location), "Awake")]
    internal static class AutoPinsLocationPatch
    {
        private static void Postfix(Location __instance)
        {
            try
            {
                // Locations placed above a height of 3000 are ignored here, and the teleport
                // search below uses the same limit.
                if (__instance == null || __instance.transform.position.y > 3000) return;
                var cat = PinCats.DungeonOf(Utils.GetPrefabName(__instance.gameObject));
                Component tele = null;
                // The true argument includes inactive children, so a teleport under a disabled
                // object is still found.
                var teles = __instance.GetComponentsInChildren<Teleport>(true);
                for (var i = 0; i < teles.Length; i++)
                    if (teles[i].transform.position.y <= 3000)
                    {
                        tele = teles[i];
                        break;
                    }
                // The first teleport at or below 3000 gives the pin position. A location without a
                // dungeon category then counts as an unrecognised dungeon.
                if (tele != null) AutoPins.Register(tele, cat == PinCat.None ? PinCat.Dungeon : cat);
                else if (cat != PinCat.None) AutoPins.Register(__instance, cat);
                // A runestone is registered on its own, so one location can yield both a dungeon
                // pin and a runestone pin.
                var rune = __instance.GetComponentInChildren<RuneStone>(true);
                if (rune != null) AutoPins.Register(rune, PinCat.Runestone);
            }
            catch { }
        }
    }

    /// <summary>
    /// The targets are chosen at runtime, so a method that cannot be resolved is left out instead
    /// of failing the patch class.
    /// </summary>
    [HarmonyPatch]
    internal static class AutoPinsOrePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var list = new List<System.Reflection.MethodBase>(3);
            Add(list, typeof(MineRock5), "Awake");
            // MineRock is hooked on Start when that method exists, and on Awake only otherwise, so
            // it is patched at most once.
            if (!Add(list, typeof(MineRock), "Start")) Add(list, typeof(MineRock), "Awake");
            Add(list, typeof(DropOnDestroyed), "Awake");
            // Leviathan is looked up by name. If no such type exists, nothing is added for it.
            // Awake is tried before Start.
            var lev = AccessTools.TypeByName("Leviathan");
            if (lev != null && !Add(list, lev, "Awake")) Add(list, lev, "Start");
            return list;
        }

        /// <summary>
        /// Returns true only when the method was found and added. A lookup that throws counts as
        /// not found.
        /// </summary>
        private static bool Add(List<System.Reflection.MethodBase> list, Type type, string method)
        {
            try
            {
                var mi = AccessTools.Method(type, method, null, null);
                if (mi == null) return false;
                list.Add(mi);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// One postfix serves every target type, so the instance arrives as object and is cast to
        /// Component.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                var c = __instance as Component;
                if (c == null) return;
                // The Leviathan check compares the runtime type name, matching the by-name lookup
                // in TargetMethods, and it skips the ore check.
                if (c.GetType().Name == "Leviathan") { AutoPins.Register(c, PinCat.Leviathan); return; }
                // DropOnDestroyed keeps its drops in m_dropWhenDestroyed and the rock types in
                // m_dropItems, so OreCategory is given the right field name for the instance.
                var field = c is DropOnDestroyed ? "m_dropWhenDestroyed" : "m_dropItems";
                var cat = AutoPins.OreCategory(c, field);
                if (cat != PinCat.None) AutoPins.Register(c, cat);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class AutoPinsPlantPatch
    {
        /// <summary>
        /// Resolved once when the class loads. If the field is missing it stays null and the
        /// postfix returns at once.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ItemField = AccessTools.Field(typeof(Pickable), "m_itemPrefab");

        private static void Postfix(Pickable __instance)
        {
            try
            {
                if (__instance == null || ItemField == null) return;
                var prefab = ItemField.GetValue(__instance) as GameObject;
                if (prefab == null) return;
                // The category comes from the name of the item prefab the pickable yields, not
                // from the pickable's own name.
                var cat = AutoPins.PlantOfName(prefab.name);
                if (cat == PinCat.None) return;
                // Categories in group 4 are skipped when the pickable's object name contains
                // "Wild" in any case, so only pickables without that word are registered for that
                // group.
                if (PinCats.Group(cat) == 4 && __instance.name.IndexOf("Wild", StringComparison.OrdinalIgnoreCase) >= 0) return;
                AutoPins.Register(__instance, cat);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    internal static class AutoPinsMinePatch
    {
        /// <summary>
        /// Patches Damage(HitData) on MineRock5, MineRock and Destructible. A type without that
        /// exact overload is skipped.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var list = new List<System.Reflection.MethodBase>(3);
            Add(list, typeof(MineRock5));
            Add(list, typeof(MineRock));
            Add(list, typeof(Destructible));
            return list;
        }

        private static void Add(List<System.Reflection.MethodBase> list, Type type)
        {
            try
            {
                var mi = AccessTools.Method(type, "Damage", new[] { typeof(HitData) }, null);
                if (mi != null) list.Add(mi);
            }
            catch { }
        }

        /// <summary>
        /// The attacker's ZDOID is compared with the local player's, so hits from other players or
        /// creatures are not reported.
        /// </summary>
        private static void Postfix(object __instance, HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || hit == null || hit.m_attacker != p.GetZDOID()) return;
                // The instance is cast with as, so a target that is not a Component arrives as
                // null. Code 2 marks a hit, and the pick and runestone patches pass 3.
                AutoPins.Interacted(__instance as Component, 2);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    internal static class AutoPinsSwingPatch
    {
        /// <summary>
        /// Attack keeps its attacker in this non-public field. If it cannot be found, the postfix
        /// does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CharField = AccessTools.Field(typeof(Attack), "m_character");

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var list = new List<System.Reflection.MethodBase>(1);
            try
            {
                // GameAccess.FindMethod resolves DoMeleeAttack. If it returns null or throws, the
                // list stays empty.
                var mi = GameAccess.FindMethod(typeof(Attack), "DoMeleeAttack");
                if (mi != null) list.Add(mi);
            }
            catch { }
            return list;
        }

        private static void Postfix(object __instance)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || CharField == null || __instance == null) return;
                // Only swings by the local player are reported. Every other character's Attack is
                // ignored by the reference check.
                var ch = CharField.GetValue(__instance) as Humanoid;
                if (ch == null || ch != p) return;
                AutoPins.Swung(p.transform.position, p.transform.forward);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class AutoPinsPickPatch
    {
        /// <summary>
        /// Only interactions by the local player are passed on. Others, and a null character, are
        /// ignored.
        /// </summary>
        private static void Postfix(Pickable __instance, Humanoid character)
        {
            try
            {
                var h = character;
                if (h == null || Player.m_localPlayer == null || h != Player.m_localPlayer) return;
                AutoPins.Interacted(__instance, 3);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    internal static class AutoPinsRunePatch
    {
        private static void Postfix(RuneStone __instance, Humanoid character)
        {
            try
            {
                var h = character;
                if (h == null || Player.m_localPlayer == null || h != Player.m_localPlayer) return;
                AutoPins.Interacted(__instance, 3);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "DiscoverLocation")]
    internal static class AutoPinsDiscoverPatch
    {
        /// <summary>
        /// __args receives all original arguments as an array, so the postfix works whatever the
        /// method's parameter list is.
        /// </summary>
        private static void Postfix(Minimap __instance, object[] __args)
        {
            try { AutoPins.OnDiscover(__instance, __args); } catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    internal static class AutoPinsMapDataPatch
    {
        /// <summary>
        /// Called after the minimap loads its map data, so AutoPins can react to the map being
        /// replaced.
        /// </summary>
        private static void Postfix()
        {
            try { AutoPins.OnMapDataReset(); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class AutoPinsSavePatch
    {
        /// <summary>
        /// A prefix, so AutoPins writes its state to the character before Player.Save runs.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            AutoPins.SaveToCharacter(__instance);
        }
    }

    [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Vector3), typeof(float))]
    internal static class AutoPinsRemovePatch
    {
        /// <summary>
        /// If AutoPins removes a pin of its own near pos, __result is set to true and the game's
        /// RemovePin is skipped. Otherwise, or on any exception, the original runs.
        /// </summary>
        private static bool Prefix(Minimap __instance, Vector3 pos, float radius, ref bool __result)
        {
            try
            {
                if (!AutoPins.TryRemoveOwn(__instance, pos, radius)) return true;
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class AutoPinsSizePatch
    {
        /// <summary>
        /// Runs after each minimap pin refresh, so AutoPins can apply its scales to pins the game
        /// has just laid out.
        /// </summary>
        private static void Postfix()
        {
            try { AutoPins.ApplyScales(); } catch { }
        }
    }

    internal static class MapLegend
    {
        /// <summary>
        /// A row is a group header (IsGroup with Group), a map-icon row (IsIcon with Kind) or, when
        /// neither flag is set, a category row using Cat.
        /// </summary>
        private struct Row
        {
            internal bool IsGroup;
            internal int Group;
            internal PinCat Cat;
            internal bool IsIcon;
            internal int Kind;
        }

        /// <summary>
        /// Group value for the map-icon header and rows. The header test uses it to choose the icon
        /// label and ToggleAll over ToggleGroup.
        /// </summary>
        private const int IconGroup = -100;

        /// <summary>
        /// Categories the user turned off. A category not in the set counts as shown.
        /// </summary>
        private static readonly HashSet<PinCat> Hidden = new HashSet<PinCat>();
        private static readonly List<Row> Rows = new List<Row>(24);

        /// <summary>
        /// _loaded limits Load to one run, and _drawn says whether the panel was laid out in the
        /// latest OnGui call. _fileChoiceUsed is what NoCharacterChoice checks.
        /// </summary>
        private static bool _loaded, _collapsed, _drawn, _dragging, _fileChoiceUsed;
        private static Vector2 _offset;
        private static Rect _rect;
        private static GUIStyle _group, _row, _rowDim, _count, _arrow, _arrowDim;
        /// <summary>
        /// -1 never matches a real scale, so the first Styles call always builds the styles.
        /// </summary>
        private static float _builtScale = -1f;
        /// <summary>
        /// _scroll is the index of the first listed row. _rowsFrame starts at -1, so BuildRows runs
        /// on the first frame.
        /// </summary>
        private static int _scroll, _rowsFrame = -1;

        private static string FilePath { get { return Path.Combine(ModPaths.Root, "MapLegend.txt"); } }

        internal static bool IsShown(PinCat c)
        {
            Load();
            return !Hidden.Contains(c);
        }

        /// <summary>
        /// True only while the large map is open and the pointer is over the drawn panel.
        /// </summary>
        internal static bool WheelTaken
        {
            get
            {
                if (!_drawn) return false;
                var m = Minimap.instance;
                return m != null && m.m_mode == Minimap.MapMode.Large && OverLegend;
            }
        }

        internal static bool OverLegend
        {
            get
            {
                if (!_drawn) return false;
                var m = ZInput.pointerPosition;
                // The pointer position has its origin at the bottom left, while GUI rects start at
                // the top left, so y is flipped before testing _rect.
                return _rect.Contains(new Vector2(m.x, Screen.height - m.y));
            }
        }

        internal static void Reveal(PinCat c)
        {
            Load();
            // Remove returns false when the category was not hidden, and then nothing is saved or
            // marked dirty.
            if (!Hidden.Remove(c)) return;
            Save();
            AutoPins.MarkDirty();
        }

        /// <summary>
        /// Packs the hidden categories into one number with one bit per enum value. For example,
        /// hidden values 3 and 5 give 8 + 32 = 40, written as "40".
        /// </summary>
        internal static string Export()
        {
            Load();
            ulong bits = 0;
            foreach (var c in Hidden) bits |= 1UL << (int)c;
            return bits.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Import(string text)
        {
            Load();
            ulong bits;
            // NumberStyles.None accepts digits only, with no sign or spaces. On a parse failure
            // Hidden is left unchanged.
            if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out bits)) return;
            Hidden.Clear();
            // Only bits 1 to 36 are read back. Bit 0 and higher bits are ignored.
            for (var i = 1; i <= 36; i++)
                if ((bits & (1UL << i)) != 0) Hidden.Add((PinCat)i);
            _fileChoiceUsed = true;
            AutoPins.MarkDirty();
        }

        /// <summary>
        /// On a call when _fileChoiceUsed is not set, Hidden keeps what was loaded and the flag is
        /// set. On a call after the flag is set, such as after Import, every hidden category is
        /// shown again, and AutoPins is told only if something was hidden.
        /// </summary>
        internal static void NoCharacterChoice()
        {
            Load();
            if (!_fileChoiceUsed) { _fileChoiceUsed = true; return; }
            if (Hidden.Count == 0) return;
            Hidden.Clear();
            AutoPins.MarkDirty();
        }

        /// <summary>
        /// Reads key=value lines once per run. _loaded is set before reading, so a failed read is
        /// not retried, and unknown keys are skipped.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                var lines = File.ReadAllLines(FilePath);
                for (var i = 0; i < lines.Length; i++)
                {
                    var eq = lines[i].IndexOf('=');
                    // Skips lines with no '=' and lines that start with it, as these have no key.
                    if (eq <= 0) continue;
                    var k = lines[i].Substring(0, eq).Trim();
                    var v = lines[i].Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "hidden":
                            // Each hidden line adds one category, by enum name or number. A value
                            // that does not parse is ignored.
                            try { Hidden.Add((PinCat)Enum.Parse(typeof(PinCat), v)); } catch { }
                            break;
                        case "collapsed":
                            _collapsed = v == "1";
                            break;
                        case "icons":
                            MapIcons.Import(v);
                            break;
                        // When x or y appears more than once, the last valid value wins. An
                        // invalid value keeps the previous offset.
                        case "x":
                            float vx;
                            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out vx)) _offset.x = vx;
                            break;
                        case "y":
                            float vy;
                            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out vy)) _offset.y = vy;
                            break;
                    }
                }
            }
            catch (Exception ex) { Plugin.Warn("Map legend: the settings file could not be read: " + ex.Message); }
        }

        /// <summary>
        /// Writes the collapsed flag, the drag offset and the exported icon settings. The hidden
        /// categories are not part of this text.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(ModPaths.Root);
                var sb = new System.Text.StringBuilder();
                sb.Append("collapsed=").Append(_collapsed ? "1" : "0").Append('\n');
                // The "R" format round-trips the float, so Load's invariant parse restores the
                // exact offset.
                sb.Append("x=").Append(_offset.x.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("y=").Append(_offset.y.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("icons=").Append(MapIcons.Export()).Append('\n');
                var path = FilePath;
                var text = sb.ToString();
                // Path and text are captured before Background.Run, so the write uses this call's
                // snapshot and not later changes to the statics.
                Background.Run(delegate()
                {
                    try { File.WriteAllText(path, text); }
                    catch (Exception ex) { Plugin.Warn("Map legend: the settings file could not be written: " + ex.Message); }
                });
            }
            catch (Exception ex) { Plugin.Warn("Map legend: the settings file could not be written: " + ex.Message); }
        }

        /// <summary>
        /// Load comes first so that Save does not write the default collapse state and offset over
        /// file values that were never read.
        /// </summary>
        internal static void SaveIcons()
        {
            Load();
            Save();
        }

        internal static void EnsureLoaded()
        {
            Load();
        }

        private static void ToggleCat(PinCat c)
        {
            // Remove returns false when the category was shown, so the same call hides it instead.
            if (!Hidden.Remove(c)) Hidden.Add(c);
            Save();
            AutoPins.MarkDirty();
        }

        /// <summary>
        /// Only discovered categories in the group are considered. If any is shown, all are hidden.
        /// If all are hidden, all are shown. Undiscovered ones are left as they are.
        /// </summary>
        private static void ToggleGroup(int group)
        {
            int g = group;
            var anyShown = false;
            // Categories 1 to 36 are scanned, the same range Import reads.
            for (var i = 1; i <= 36; i++)
            {
                var c = (PinCat)i;
                if (PinCats.Group(c) == g && AutoPins.Discovered(c) && !Hidden.Contains(c)) { anyShown = true; break; }
            }
            for (var i = 1; i <= 36; i++)
            {
                var c = (PinCat)i;
                if (PinCats.Group(c) != g || !AutoPins.Discovered(c)) continue;
                if (anyShown) Hidden.Add(c); else Hidden.Remove(c);
            }
            Save();
            AutoPins.MarkDirty();
        }

        private static GUIStyle MakeStyle(int size, Color color, TextAnchor anchor, FontStyle style)
        {
            // Based on the skin's label style, with wrapping off and clipping on, so long names
            // are cut at the row edge.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size, normal = { textColor = color }, alignment = anchor,
                fontStyle = style, wordWrap = false, clipping = TextClipping.Clip
            };
        }

        private static void Styles(float s)
        {
            // Styles are rebuilt only when the scale moves by 0.01 or more. At scale 1.25, 13
            // becomes 16.25 and rounds to 16, and 15 becomes 18.75 and rounds to 19.
            if (Mathf.Abs(s - _builtScale) < 0.01f && _row != null) return;
            _builtScale = s;
            _group = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            _row = MakeStyle(Mathf.RoundToInt(15 * s), QolUi.Text, TextAnchor.MiddleLeft, FontStyle.Normal);
            _rowDim = MakeStyle(Mathf.RoundToInt(15 * s), QolUi.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
            _count = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Soft, TextAnchor.MiddleRight, FontStyle.Normal);
            _arrow = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            _arrowDim = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Dim, TextAnchor.MiddleCenter, FontStyle.Normal);
        }

        private static bool ShouldDraw()
        {
            if (Minimap.instance == null || Player.m_localPlayer == null) return false;
            if (!Minimap.IsOpen()) return false;
            if (ConfigPanel.IsOpen) return false;
            // The panel shows when either pin legend or map icons are active, and the rows follow
            // the same two flags.
            return AutoPins.LegendActive || MapIcons.On;
        }

        private static void BuildRows()
        {
            // OnGui runs once per GUI event, several times a frame, so the rows are built at most
            // once per frame and every event sees the same list.
            if (_rowsFrame == Time.frameCount) return;
            _rowsFrame = Time.frameCount;
            Rows.Clear();
            var showPins = AutoPins.LegendActive;
            // Groups follow PinCats.GroupOrder and categories follow PinCats.Order. A header is
            // added just before a group's first discovered category, so groups with none get no
            // header.
            for (var gi = 0; showPins && gi < PinCats.GroupOrder.Length; gi++)
            {
                var g = PinCats.GroupOrder[gi];
                var started = false;
                for (var ci = 0; ci < PinCats.Order.Length; ci++)
                {
                    var c = PinCats.Order[ci];
                    if (PinCats.Group(c) != g || !AutoPins.Discovered(c)) continue;
                    if (!started) { Rows.Add(new Row { IsGroup = true, Group = g }); started = true; }
                    Rows.Add(new Row { Cat = c, Group = g });
                }
            }
            if (!MapIcons.On) return;
            // Tally is called before Counts is read, so the counts belong to this frame.
            MapIcons.Tally(Minimap.instance);
            var iconStarted = false;
            for (var k = 0; k < MapIcons.Count; k++)
            {
                // An icon kind is listed when it has a count or is hidden, so a hidden kind with
                // no count stays listed and can be turned back on.
                var shown = MapIcons.Counts[k] > 0 || !MapIcons.IsShown(k);
                if (!shown) continue;
                if (!iconStarted)
                {
                    iconStarted = true;
                    Rows.Add(new Row { IsGroup = true, Group = IconGroup });
                }
                Rows.Add(new Row { IsIcon = true, Kind = k, Group = IconGroup });
            }
        }

        /// <summary>
        /// An inactive arrow is drawn dim and ignores hover and clicks. An active one consumes a
        /// left mouse down and returns true.
        /// </summary>
        private static bool ArrowRow(Rect r, string arrow, bool active, Event ev)
        {
            var hover = active && r.Contains(ev.mousePosition);
            if (hover) QolUi.Fill(r, new Color(1f, 1f, 1f, 0.07f));
            QolUi.Label(r, arrow, active ? _arrow : _arrowDim);
            if (hover && ev.type == EventType.MouseDown && ev.button == 0) { ev.Use(); return true; }
            return false;
        }

        private static readonly Dictionary<string, string> Upper = new Dictionary<string, string>(StringComparer.Ordinal);
        private static int _upperLang = -1;

        /// <summary>
        /// Caches the upper-case translation of each key. The cache is cleared when
        /// Translation.Version changes, so the labels follow a language switch.
        /// </summary>
        private static string UpperOf(string key)
        {
            if (_upperLang != Translation.Version)
            {
                Upper.Clear();
                _upperLang = Translation.Version;
            }
            string s;
            if (Upper.TryGetValue(key, out s)) return s;
            s = Translation.T(key).ToUpperInvariant();
            Upper[key] = s;
            return s;
        }

        internal static void OnGui()
        {
            // Cleared every call, so OverLegend and WheelTaken are false whenever the panel is not
            // drawn.
            _drawn = false;
            if (!ShouldDraw())
            {
                // Dragging is dropped when the panel hides, so reopening the map does not resume
                // an old drag.
                _dragging = false;
                return;
            }
            Load();
            QolUi.Ensure();
            var s = QolUi.Scale;
            Styles(s);
            BuildRows();
            if (Rows.Count == 0) return;

            var ev = Event.current;
            var width = 262f * s;
            var headerH = 34f * s;
            var pad = 8f * s;
            var avail = Screen.height * 0.9f - headerH - pad * 2f - 110f * s;
            // Worked example at scale 1 and a screen height of 1080: avail = 972 - 34 - 16 - 110 =
            // 812. For 20 rows, 40.6 is clamped to 25, visible is 32 and nothing scrolls. For 50
            // rows, rowH is 19 and visible is 42.
            var rowH = Mathf.Clamp(avail / Rows.Count, 19f * s, 25f * s);
            var visible = Mathf.Max(5, Mathf.FloorToInt(avail / rowH));
            var maxScroll = Rows.Count - visible;
            var scrolled = maxScroll > 0;
            // When scrolling, the top and bottom slots hold arrows, so first, the number of
            // content slots, is visible - 2. With 50 rows and 42 visible this gives 40, and
            // _scroll runs from 0 to 10, so the last slot can reach row 49.
            var first = scrolled ? visible - 2 : Rows.Count;
            _scroll = scrolled ? Mathf.Clamp(_scroll, 0, Rows.Count - first) : 0;
            // A collapsed panel keeps only the header. Otherwise the height is two paddings plus
            // one row height per slot, for example 34 + 16 + 42 × 19 = 848.
            var height = headerH + (_collapsed ? 0f : pad * 2f + (scrolled ? visible : Rows.Count) * rowH);
            // The drag offset is added to the default spot at (14, 110) × scale, and the result is
            // clamped to the screen. The stored offset itself is not clamped.
            var x = Mathf.Clamp(14f * s + _offset.x, 0f, Mathf.Max(0f, Screen.width - width));
            var y = Mathf.Clamp(110f * s + _offset.y, 0f, Mathf.Max(0f, Screen.height - height));
            var rect = new Rect(x, y, width, height);
            _rect = rect;
            _drawn = true;

            QolUi.Window(rect);

            // The drag area stops 34 × scale short of the right edge, so pressing the collapse
            // button does not start a drag.
            var header = new Rect(x, y, width - 34f * s, headerH);
            QolUi.Label(new Rect(x + pad, y, width - 48f * s, headerH), Translation.T("ap_legend_title"), QolUi.Name);
            // After a toggle the method returns at once. The rest of this event is skipped and the
            // next one uses the new height.
            if (QolUi.Button(new Rect(x + width - 30f * s, y + 5f * s, 24f * s, headerH - 10f * s), _collapsed ? "+" : "–", 0, true))
            {
                _collapsed = !_collapsed;
                Save();
                return;
            }

            // A left press in the header starts a drag, later drag events move the offset wherever
            // the pointer is, and the offset is saved only on release.
            if (ev.type == EventType.MouseDown && ev.button == 0 && header.Contains(ev.mousePosition))
            {
                _dragging = true;
                ev.Use();
            }
            else if (ev.type == EventType.MouseDrag && _dragging)
            {
                _offset = _offset + ev.delta;
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                Save();
                ev.Use();
            }

            if (_collapsed) return;

            // Each wheel step moves two rows and each arrow click three. Both are clamped to the
            // same range as _scroll.
            if (scrolled && ev.type == EventType.ScrollWheel && rect.Contains(ev.mousePosition))
            {
                _scroll = Mathf.Clamp(_scroll + (ev.delta.y > 0f ? 2 : -2), 0, Rows.Count - first);
                ev.Use();
            }

            QolUi.Fill(new Rect(x + pad, y + headerH - 1f, width - pad * 2f, 1f), new Color(0.34f, 0.28f, 0.2f, 1f));
            var top = y + headerH + pad;
            if (scrolled)
            {
                if (ArrowRow(new Rect(x + pad, top, width - pad * 2f, rowH), "▲", _scroll > 0, ev))
                    _scroll = Mathf.Max(0, _scroll - 3);
                // The down arrow sits in the last visible slot. After both arrows, top moves down
                // one row, so content slots start below the up arrow.
                if (ArrowRow(new Rect(x + pad, top + (visible - 1) * rowH, width - pad * 2f, rowH), "▼", _scroll < Rows.Count - first, ev))
                    _scroll = Mathf.Min(Rows.Count - first, _scroll + 3);
                top += rowH;
            }

            for (var slot = 0; slot < first; slot++)
            {
                // Slot plus _scroll stays below Rows.Count because _scroll is at most Rows.Count -
                // first.
                var row = Rows[slot + _scroll];
                var r = new Rect(x + pad, top + slot * rowH, width - pad * 2f, rowH);
                var hover = r.Contains(ev.mousePosition);
                if (hover) QolUi.Fill(r, new Color(1f, 1f, 1f, 0.07f));
                var click = ev.type == EventType.MouseDown && ev.button == 0 && hover;

                if (row.IsGroup)
                {
                    var label = row.Group == IconGroup ? UpperOf("mic_group") : UpperOf(PinCats.GroupKey(row.Group));
                    QolUi.Label(new Rect(r.x + 4f * s, r.y, r.width - 8f * s, r.height), label, _group);
                    if (click)
                    {
                        // The icon header toggles every map icon kind. Other headers toggle their
                        // discovered categories through ToggleGroup.
                        if (row.Group == IconGroup) MapIcons.ToggleAll(); else ToggleGroup(row.Group);
                        ev.Use();
                    }
                }
                else if (row.IsIcon)
                {
                    var show = MapIcons.IsShown(row.Kind);
                    var size = rowH - 8f * s;
                    var icon = new Rect(r.x + 6f * s, r.y + 4f * s, size, size);
                    // Icons are drawn only on Repaint. Hidden entries are drawn at 0.28 alpha, and
                    // GUI.color is restored so later drawing is not tinted.
                    if (ev.type == EventType.Repaint)
                    {
                        var old = GUI.color;
                        GUI.color = new Color(1f, 1f, 1f, show ? 1f : 0.28f);
                        PinCats.DrawIcon(icon, MapIcons.Icons[row.Kind]);
                        GUI.color = old;
                    }
                    QolUi.Label(new Rect(icon.xMax + 8f * s, r.y, r.width - size - 60f * s, r.height), Translation.T(MapIcons.Keys[row.Kind]), show ? _row : _rowDim);
                    var n = MapIcons.Counts[row.Kind];
                    // A count of zero is shown as "-".
                    QolUi.Label(new Rect(r.xMax - 44f * s, r.y, 40f * s, r.height), n > 0 ? QolUi.Num(n) : "-", _count);
                    if (click)
                    {
                        MapIcons.Toggle(row.Kind);
                        ev.Use();
                    }
                }
                else
                {
                    // Category rows use the same layout as icon rows, but visibility comes from
                    // Hidden and counts from AutoPins.CountOf.
                    var show = !Hidden.Contains(row.Cat);
                    var size = rowH - 8f * s;
                    var icon = new Rect(r.x + 6f * s, r.y + 4f * s, size, size);
                    if (ev.type == EventType.Repaint)
                    {
                        var old = GUI.color;
                        GUI.color = new Color(1f, 1f, 1f, show ? 1f : 0.28f);
                        PinCats.DrawIcon(icon, PinCats.SpriteOf(row.Cat));
                        GUI.color = old;
                    }
                    QolUi.Label(new Rect(icon.xMax + 8f * s, r.y, r.width - size - 60f * s, r.height), Translation.T(PinCats.Key(row.Cat)), show ? _row : _rowDim);
                    var n = AutoPins.CountOf(row.Cat);
                    QolUi.Label(new Rect(r.xMax - 44f * s, r.y, 40f * s, r.height), n > 0 ? QolUi.Num(n) : "-", _count);
                    if (click)
                    {
                        ToggleCat(row.Cat);
                        ev.Use();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Minimap click handlers that can be found are skipped while the pointer is over the legend,
    /// the StarBonus button or the PortalMapTip card, so a click there does not also act on the
    /// map.
    /// </summary>
    [HarmonyPatch]
    internal static class MapLegendClickBlock
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var names = new[] { "OnMapLeftClick", "OnMapDblClick", "OnMapMiddleClick", "OnMapLeftDown" };
            var list = new List<System.Reflection.MethodBase>(names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                try
                {
                    var mi = AccessTools.Method(typeof(Minimap), names[i], null, null);
                    if (mi != null) list.Add(mi);
                }
                catch { }
            }
            return list;
        }

        private static bool Prefix()
        {
            // Returning false skips the original handler. If a check throws, true is returned and
            // the map handles the click as usual.
            try { return !MapLegend.OverLegend && !StarBonus.OverButton && !PortalMapTip.OverCard; }
            catch { return true; }
        }
    }
}
