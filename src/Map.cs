/*
 * Harmony postfixes on object startup register dungeon entrances, runestones, ore sources,
 * leviathans and wild plants with AutoPins under a PinCat. Further patches pass the local player's
 * hits, melee swings, pickups and runestone reads to AutoPins, along with map discoveries and map
 * data loads. MapLegend draws a draggable, collapsible panel on the open map, listing only the
 * categories AutoPins has discovered. It saves hidden categories, the collapsed state and the
 * panel offset to a key=value text file, and calls AutoPins.MarkDirty after each visibility
 * change. MapLegendClickBlock uses the rectangle from the last OnGui to keep clicks on that panel
 * away from the map.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    // ================= Automatic pins =================

    [HarmonyPatch(typeof(Location), "Awake")]
    static class AutoPinsLocationPatch
    {
        /// <summary>
        /// A location placed above y 3000 is ignored entirely. Its first Teleport child at or below
        /// 3000 counts as the entrance and gets the pin; otherwise the location itself is pinned,
        /// but only if its prefab name maps to a dungeon category.
        /// </summary>
        static void Postfix(Location __instance)
        {
            try
            {
                if (__instance == null || __instance.transform.position.y > 3000f) return;

                // PinCat.None here means the prefab name is not a known dungeon; an entrance still
                // gets the generic Dungeon category, as chosen below.
                PinCat loc = PinCats.DungeonOf(Utils.GetPrefabName(__instance.gameObject));
                Component entrance = null;
                // The true argument includes inactive children, so entrances on disabled objects
                // are still found.
                Teleport[] ts = __instance.GetComponentsInChildren<Teleport>(true);
                for (int i = 0; i < ts.Length; i++)
                {
                    if (ts[i].transform.position.y > 3000f) continue; // dungeon interior, not the door
                    entrance = ts[i];
                    break;
                }
                if (entrance != null) AutoPins.Register(entrance, loc == PinCat.None ? PinCat.Dungeon : loc);
                else if (loc != PinCat.None) AutoPins.Register(__instance, loc);

                // A runestone is registered separately, so one location can yield both an entrance
                // pin and a runestone pin.
                RuneStone rs = __instance.GetComponentInChildren<RuneStone>(true);
                if (rs != null) AutoPins.Register(rs, PinCat.Runestone);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    static class AutoPinsOrePatch
    {
        /// <summary>
        /// Missing methods are skipped rather than failing the patch. MineRock is hooked on Start
        /// when it has one and on Awake otherwise, and Leviathan the other way round.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> list = new List<MethodBase>(3);
            Add(list, typeof(MineRock5), "Awake");
            if (!Add(list, typeof(MineRock), "Start")) Add(list, typeof(MineRock), "Awake");
            Add(list, typeof(DropOnDestroyed), "Awake");
            // Leviathan is looked up by name, so the patch still loads when that type is absent.
            Type lev = AccessTools.TypeByName("Leviathan");
            if (lev != null && !Add(list, lev, "Awake")) Add(list, lev, "Start");
            return list;
        }

        /// <summary>
        /// Returns whether a method was found, so the callers can fall back to a second method
        /// name.
        /// </summary>
        static bool Add(List<MethodBase> list, Type type, string method)
        {
            try { MethodBase m = AccessTools.Method(type, method); if (m == null) return false; list.Add(m); return true; }
            catch { return false; }
        }

        static void Postfix(object __instance)
        {
            try
            {
                Component comp = __instance as Component;
                if (comp == null) return;
                // Leviathans are matched by type name because the type is only known at runtime;
                // they are pinned without any drop check.
                if (__instance.GetType().Name == "Leviathan")
                {
                    AutoPins.Register(comp, PinCat.Leviathan);
                    return;
                }
                // DropOnDestroyed keeps its drop table in a different field from the mine rocks,
                // so OreCategory is told which field to read.
                string field = comp is DropOnDestroyed ? "m_dropWhenDestroyed" : "m_dropItems";
                PinCat cat = AutoPins.OreCategory(comp, field);
                if (cat != PinCat.None) AutoPins.Register(comp, cat);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    static class AutoPinsPlantPatch
    {
        /// <summary>
        /// Read reflectively; if the field is missing, the postfix does nothing.
        /// </summary>
        static readonly FieldInfo ItemField = AccessTools.Field(typeof(Pickable), "m_itemPrefab");

        static void Postfix(Pickable __instance)
        {
            try
            {
                if (__instance == null || ItemField == null) return;
                GameObject go = ItemField.GetValue(__instance) as GameObject;
                if (go == null) return;
                // Plants are classified by the name of the item they yield, not by the pickable's
                // own name.
                PinCat cat = AutoPins.PlantOfName(go.name);
                if (cat == PinCat.None) return;
                if (__instance.GetComponent<Piece>() != null) return; // player-placed, not wild
                AutoPins.Register(__instance, cat);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    static class AutoPinsMinePatch
    {
        /// <summary>
        /// Hooks the single-HitData Damage overload of each type, when it exists.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> list = new List<MethodBase>(3);
            Add(list, typeof(MineRock5));
            Add(list, typeof(MineRock));
            Add(list, typeof(Destructible));
            return list;
        }

        static void Add(List<MethodBase> list, Type type)
        {
            try { MethodBase m = AccessTools.Method(type, "Damage", new Type[] { typeof(HitData) }); if (m != null) list.Add(m); }
            catch { }
        }

        /// <summary>
        /// The hit is taken from __args[0] because the patch targets methods on several unrelated
        /// types.
        /// </summary>
        static void Postfix(object __instance, object[] __args)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || __args == null || __args.Length == 0) return;
                HitData hit = __args[0] as HitData;
                // Only hits whose attacker ZDOID is the local player count; hits from other
                // players and creatures are ignored.
                if (hit == null || hit.m_attacker != local.GetZDOID()) return;
                // Damage reports pass 2, while pickups and runestone reads below pass 3.
                AutoPins.Interacted(__instance as Component, 2);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    static class AutoPinsSwingPatch
    {
        /// <summary>
        /// The attacking character is read reflectively; if the field is missing, the postfix
        /// returns early.
        /// </summary>
        static readonly FieldInfo CharField = AccessTools.Field(typeof(Attack), "m_character");

        static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> list = new List<MethodBase>(1);
            try { MethodBase m = AccessTools.Method(typeof(Attack), "DoMeleeAttack"); if (m != null) list.Add(m); }
            catch { }
            return list;
        }

        /// <summary>
        /// Only the local player's own melee swings count, and AutoPins receives the player's
        /// position and facing rather than any target.
        /// </summary>
        static void Postfix(object __instance)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || CharField == null || __instance == null) return;
                Humanoid h = CharField.GetValue(__instance) as Humanoid;
                if (h == null || h != local) return;
                // Swung gets the swinger's transform, so anything the swing is meant to touch is
                // worked out inside AutoPins.
                AutoPins.Swung(local.transform.position, local.transform.forward);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    static class AutoPinsPickPatch
    {
        /// <summary>
        /// The first argument of Interact is the interacting Humanoid; interactions by anyone but
        /// the local player are dropped.
        /// </summary>
        static void Postfix(Pickable __instance, object[] __args)
        {
            try
            {
                Humanoid h = __args != null && __args.Length > 0 ? __args[0] as Humanoid : null;
                if (h == null || Player.m_localPlayer == null || h != Player.m_localPlayer) return;
                AutoPins.Interacted(__instance, 3);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    static class AutoPinsRunePatch
    {
        /// <summary>
        /// Uses the same local-player check as the pickable patch and the same value, 3.
        /// </summary>
        static void Postfix(RuneStone __instance, object[] __args)
        {
            try
            {
                Humanoid h = __args != null && __args.Length > 0 ? __args[0] as Humanoid : null;
                if (h == null || Player.m_localPlayer == null || h != Player.m_localPlayer) return;
                AutoPins.Interacted(__instance, 3);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "DiscoverLocation")]
    static class AutoPinsDiscoverPatch
    {
        /// <summary>
        /// The discovery arguments go through unchanged, so AutoPins must read them by position.
        /// </summary>
        static void Postfix(Minimap __instance, object[] __args)
        {
            try { AutoPins.OnDiscover(__instance, __args); } catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    static class AutoPinsMapDataPatch
    {
        /// <summary>
        /// Runs after the map's saved data has been loaded or replaced, so AutoPins can drop state
        /// tied to the old map.
        /// </summary>
        static void Postfix()
        {
            try { AutoPins.OnMapDataReset(); } catch { }
        }
    }

    /// <summary>
    /// The legend panel on the open map: a toggle per group and a per-entry toggle underneath.
    /// </summary>
    internal static class MapLegend
    {
        /// <summary>
        /// _loaded makes Load read the file only once; edits to the file made after that are not
        /// picked up.
        /// </summary>
        static bool _loaded, _collapsed;
        static Vector2 _offset;
        /// <summary>
        /// Only hidden categories are stored, so a newly discovered category starts out shown.
        /// </summary>
        static readonly HashSet<PinCat> Hidden = new HashSet<PinCat>();
        static Rect _rect;
        static bool _drawn, _dragging;

        static GUIStyle _group, _row, _rowDim, _count;
        /// <summary>
        /// -1 can never match a real scale, so the first Styles call always builds the styles.
        /// </summary>
        static float _builtScale = -1f;
        /// <summary>
        /// Rows are rebuilt at most once per Time.frameCount; repeated calls within one frame reuse
        /// the list.
        /// </summary>
        static int _rowsFrame = -1;
        static readonly List<Row> Rows = new List<Row>(24);

        static string FilePath { get { return Path.Combine(ModPaths.Root, "MapLegend.txt"); } }

        /// <summary>Whether a category is currently shown.</summary>
        internal static bool IsShown(PinCat c)
        {
            Load();
            return !Hidden.Contains(c);
        }

        /// <summary>The cursor is over the legend panel; used to stop its clicks reaching the map.</summary>
        internal static bool OverLegend
        {
            get
            {
                // _drawn is cleared at the start of each OnGui and set only once the panel is laid
                // out, so a closed map or an empty legend never blocks clicks.
                if (!_drawn) return false;
                Vector3 m = ZInput.pointerPosition;
                // The pointer's y is measured from the bottom and GUI rects from the top, so y is
                // flipped; at height 1080, pointer y 1000 becomes GUI y 80.
                return _rect.Contains(new Vector2(m.x, Screen.height - m.y));
            }
        }

        /// <summary>Shows a hidden category again.</summary>
        internal static void Reveal(PinCat c)
        {
            Load();
            // Remove returns false when the category was already shown, which skips the save and
            // the refresh.
            if (!Hidden.Remove(c)) return;
            Save();
            AutoPins.MarkDirty();
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    // Skips lines without '=' and lines that start with it, since they have no
                    // key.
                    if (eq <= 0) continue;
                    string key = lines[i].Substring(0, eq).Trim();
                    string val = lines[i].Substring(eq + 1).Trim();
                    switch (key)
                    {
                        // Names that are not PinCat values throw and are ignored, so stale entries
                        // do no harm.
                        case "hidden": try { Hidden.Add((PinCat)Enum.Parse(typeof(PinCat), val)); } catch { } break;
                        case "collapsed": _collapsed = val == "1"; break;
                        // Invariant culture matches the "R" format written by Save, so the offset
                        // round-trips even under a locale that uses decimal commas.
                        case "x": float x; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) _offset.x = x; break;
                        case "y": float y; if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) _offset.y = y; break;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Map legend: the settings file could not be read: " + e.Message); }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(ModPaths.Root);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Hidden is a set, so each category is written at most once.
                foreach (PinCat c in Hidden) sb.Append("hidden=").Append(c.ToString()).Append('\n');
                sb.Append("collapsed=").Append(_collapsed ? "1" : "0").Append('\n');
                sb.Append("x=").Append(_offset.x.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("y=").Append(_offset.y.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Plugin.Warn("Map legend: the settings file could not be written: " + e.Message); }
        }

        static void ToggleCat(PinCat c)
        {
            // Remove fails only when the category is shown, so this single line toggles either
            // way.
            if (!Hidden.Remove(c)) Hidden.Add(c);
            Save();
            AutoPins.MarkDirty();
        }

        static void ToggleGroup(int group)
        {
            // Mixed or fully visible means hide; only a fully hidden group turns back on.
            bool any = false;
            // Only undiscovered categories are left out, so categories with no rows cannot hold a
            // group open. Example: A shown and B hidden sets any, and one click hides both; a
            // second click shows both.
            for (int i = 1; i < 31; i++)
            {
                PinCat c = (PinCat)i;
                if (PinCats.Group(c) != group || !AutoPins.Discovered(c)) continue;
                if (!Hidden.Contains(c)) { any = true; break; }
            }
            for (int i = 1; i < 31; i++)
            {
                PinCat c = (PinCat)i;
                if (PinCats.Group(c) != group || !AutoPins.Discovered(c)) continue;
                if (any) Hidden.Add(c); else Hidden.Remove(c);
            }
            Save();
            AutoPins.MarkDirty();
        }

        static GUIStyle MakeStyle(int size, Color color, TextAnchor anchor, FontStyle style)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size; s.normal.textColor = color; s.alignment = anchor;
            s.fontStyle = style; s.wordWrap = false; s.clipping = TextClipping.Clip;
            return s;
        }

        static void Styles(float s)
        {
            // Styles are rebuilt only when the scale changes by 0.01 or more, or before the first
            // build.
            if (Mathf.Abs(s - _builtScale) < 0.01f && _row != null) return;
            _builtScale = s;
            _group = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            _row = MakeStyle(Mathf.RoundToInt(15 * s), QolUi.Text, TextAnchor.MiddleLeft, FontStyle.Normal);
            _rowDim = MakeStyle(Mathf.RoundToInt(15 * s), QolUi.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
            _count = MakeStyle(Mathf.RoundToInt(13 * s), QolUi.Dim, TextAnchor.MiddleRight, FontStyle.Normal);
        }

        static bool ShouldDraw()
        {
            if (Minimap.instance == null || Player.m_localPlayer == null) return false;
            if (!Minimap.IsOpen()) return false;                 // only while the map is open
            if (ConfigPanel.IsOpen) return false;                // keep clear of the config window
            return AutoPins.LegendActive;
        }

        // One vertical column: a group header, then one checkbox row per category underneath it.
        struct Row { internal bool IsGroup; internal int Group; internal PinCat Cat; }

        static void BuildRows()
        {
            int frame = Time.frameCount;
            // A frame that has already rebuilt returns early, keeping the row order stable across
            // the events drawn in that frame.
            if (_rowsFrame == frame) return;
            _rowsFrame = frame;
            Rows.Clear();
            for (int g = 0; g < PinCats.GroupOrder.Length; g++)
            {
                int group = PinCats.GroupOrder[g];
                bool addedHeader = false;
                for (int i = 0; i < PinCats.Order.Length; i++)
                {
                    PinCat c = PinCats.Order[i];
                    if (PinCats.Group(c) != group || !AutoPins.Discovered(c)) continue;
                    if (!addedHeader)
                    {
                        Rows.Add(new Row { IsGroup = true, Group = group });
                        addedHeader = true;
                    }
                    Rows.Add(new Row { Cat = c, Group = group });
                }
            }
        }

        internal static void OnGui()
        {
            _drawn = false;
            // Clearing the drag state here stops a drag that was cut off by closing the map from
            // resuming later.
            if (!ShouldDraw()) { _dragging = false; return; }
            Load();
            QolUi.Ensure();
            float s = QolUi.Scale;
            Styles(s);
            BuildRows();
            // With no discovered categories, nothing is drawn and _drawn stays false, so the map
            // keeps its clicks.
            if (Rows.Count == 0) return;
            Event e = Event.current;

            // rowH below is clamped between 19 and 25 scaled pixels: at height 1080, scale 1 and
            // 20 rows, (972-34-16-110)/20 = 40.6 gives 25; at 50 rows, 16.2 gives 19.
            float pw = 262f * s, header = 34f * s, pad = 8f * s;
            // Row height shrinks so the panel stays on screen.
            float rowH = Mathf.Clamp((Screen.height * 0.90f - header - pad * 2f - 110f * s) / Rows.Count, 19f * s, 25f * s);
            float ph = header + (_collapsed ? 0f : pad * 2f + Rows.Count * rowH);
            // The clamp happens only at draw time. With width 1920 and pw 262, x stays between 0
            // and 1658 however far the saved offset points.
            float x = Mathf.Clamp(14f * s + _offset.x, 0f, Mathf.Max(0f, Screen.width - pw));
            float y = Mathf.Clamp(110f * s + _offset.y, 0f, Mathf.Max(0f, Screen.height - ph));
            Rect panel = new Rect(x, y, pw, ph);
            _rect = panel; _drawn = true;

            QolUi.Window(panel);
            // The title strip stops one header width short of the right edge, so pressing the
            // collapse button does not start a drag.
            Rect title = new Rect(x, y, pw - header, header);
            QolUi.Label(new Rect(x + pad, y, pw - 48f * s, header), Translation.T("ap_legend_title"), QolUi.Name);
            // Returning right after the toggle skips drawing the rest of the panel for this event;
            // the next frame draws the new state.
            if (QolUi.Button(new Rect(x + pw - 30f * s, y + 5f * s, 24f * s, header - 10f * s), _collapsed ? "+" : "–", 0, true))
            {
                _collapsed = !_collapsed;
                Save();
                return;
            }
            // The offset is saved only on mouse release, not on every drag step.
            if (e.type == EventType.MouseDown && e.button == 0 && title.Contains(e.mousePosition)) { _dragging = true; e.Use(); }
            else if (e.type == EventType.MouseDrag && _dragging) { _offset += e.delta; e.Use(); }
            else if (e.type == EventType.MouseUp && _dragging) { _dragging = false; Save(); e.Use(); }

            // A collapsed panel shows only its header but still counts as drawn, so its rectangle
            // still blocks map clicks.
            if (_collapsed) return;
            QolUi.Fill(new Rect(x + pad, y + header - 1f, pw - pad * 2f, 1f), new Color(0.34f, 0.28f, 0.20f));

            float contentY = y + header + pad;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                Rect rowRect = new Rect(x + pad, contentY + i * rowH, pw - pad * 2f, rowH);
                // Hover uses the event's mouse position, which is already in GUI space, so no flip
                // is needed.
                bool hover = rowRect.Contains(e.mousePosition);
                if (hover) QolUi.Fill(rowRect, new Color(1f, 1f, 1f, 0.07f));
                bool click = e.type == EventType.MouseDown && e.button == 0 && hover;

                if (r.IsGroup)
                {
                    QolUi.Label(new Rect(rowRect.x + 4f * s, rowRect.y, rowRect.width - 8f * s, rowRect.height), Translation.T(PinCats.GroupKey(r.Group)).ToUpperInvariant(), _group);
                    if (click) { ToggleGroup(r.Group); e.Use(); }
                    continue;
                }

                bool on = !Hidden.Contains(r.Cat);
                float iconSize = rowH - 8f * s;
                Rect iconRect = new Rect(rowRect.x + 6f * s, rowRect.y + 4f * s, iconSize, iconSize);
                // The icon is drawn only during Repaint; hidden categories are faded to 0.28
                // alpha, and the previous GUI color is restored afterwards.
                if (e.type == EventType.Repaint)
                {
                    Color prev = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, on ? 1f : 0.28f);
                    PinCats.DrawIcon(iconRect, PinCats.SpriteOf(r.Cat));
                    GUI.color = prev;
                }
                QolUi.Label(new Rect(iconRect.xMax + 8f * s, rowRect.y, rowRect.width - iconSize - 60f * s, rowRect.height), Translation.T(PinCats.Key(r.Cat)), on ? _row : _rowDim);
                int shown = AutoPins.CountOf(r.Cat);
                // A category whose count is zero shows "-" instead of 0.
                QolUi.Label(new Rect(rowRect.xMax - 44f * s, rowRect.y, 40f * s, rowRect.height), shown > 0 ? shown.ToString(CultureInfo.InvariantCulture) : "-", _count);
                if (click) { ToggleCat(r.Cat); e.Use(); }
            }
        }
    }

    // The legend must not pass its clicks to the map underneath.
    [HarmonyPatch]
    static class MapLegendClickBlock
    {
        /// <summary>
        /// Click handlers that this game's Minimap lacks are skipped, so a missing name leaves the
        /// others patched.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = new string[] { "OnMapLeftClick", "OnMapDblClick", "OnMapMiddleClick", "OnMapLeftDown" };
            List<MethodBase> list = new List<MethodBase>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                try { MethodBase m = AccessTools.Method(typeof(Minimap), names[i]); if (m != null) list.Add(m); }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Returning false skips the map's handler while the cursor is over the legend; on an
        /// exception the click passes through, so the map stays usable.
        /// </summary>
        static bool Prefix()
        {
            try { return !MapLegend.OverLegend; }
            catch { return true; }
        }
    }
}
