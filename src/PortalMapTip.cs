/*
 * Shows a card on the large map when a click lands on portal pins. The OnMapLeftClick prefix
 * passes the ids picked under the cursor to Click, which either returns one portal to open or
 * fills Entries (up to eight rows, recycled through Spare) and sets _id so the card shows. Draw
 * lays the card out beside the first pin, outlines each listed pin, and opens a row's portal on
 * left click. OverCard lets the click prefix swallow map clicks that land on the card. Other
 * patches block ZInput key and button queries while any text box is typed in, let the pin code
 * veto pin removal, and tell it when map data resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Telepad overlap card.
    internal static class PortalMapTip
    {
        /// <summary>
        /// One card row. Name and distance are formatted once when the card is built and are not
        /// refreshed while it stays open.
        /// </summary>
        sealed class Entry
        {
            internal ZDOID Id;
            internal Vector3 World;
            internal string Name;
            internal string Dist;
        }

        const int MaxRows = 8;
        /// <summary>
        /// Rows move between Entries and Spare instead of being reallocated on each click.
        /// </summary>
        static readonly List<Entry> Entries = new List<Entry>(MaxRows);
        static readonly List<Entry> Spare = new List<Entry>(MaxRows);
        /// <summary>
        /// Holds the first row's id; ZDOID.None means no card.
        /// </summary>
        static ZDOID _id = ZDOID.None;
        static GUIStyle _nameStyle, _distStyle, _titleStyle;
        static float _scale = -1f;
        static Font _font;
        static readonly Color Mark = new Color(1.00f, 0.78f, 0.25f, 1f);
        static readonly Color RowHover = new Color(1f, 1f, 1f, 0.08f);
        static string _title;
        static int _titleLang = -1;
        static Rect _card;
        static bool _cardShown;
        /// <summary>
        /// True only while the last Draw laid out the card. The pointer's y is flipped because
        /// ZInput measures from the bottom of the screen and GUI rects from the top.
        /// </summary>
        internal static bool OverCard
        {
            get
            {
                if (!_cardShown || _id.IsNone()) return false;
                Vector3 c = ZInput.pointerPosition;
                return _card.Contains(new Vector2(c.x, Screen.height - c.y));
            }
        }

        /// <summary>
        /// For example, 1534 m passes "1.5" (invariant culture, so always a dot) to the km text,
        /// and 742.6 m passes 743 to the metre text. With no local player the distance is 0.
        /// </summary>
        static string Distance(Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            float d = me != null ? Vector3.Distance(me.transform.position, pos) : 0f;
            return d >= 1000f
                ? Translation.T("ptu_dist_km", (d / 1000f).ToString("0.0",
                    CultureInfo.InvariantCulture))
                : Translation.T("ptu_dist_m", Mathf.RoundToInt(d));
        }

        // Returns true when a single portal should open; false when there is
        // nothing to open or the group card is shown instead.
        // out receives the single portal to open.
        internal static bool Click(List<ZDOID> ids, out ZDOID open)
        {
            open = ZDOID.None;
            if (ids == null || ids.Count == 0) return false;
            // A second click whose first pick is the card's first pin, or any pin already listed
            // in a group card, opens that pick at once. A one-row card matches only on _id.
            if (ids[0] == _id || (Entries.Count > 1 && Contains(ids[0])))
            {
                // The first picked id opens.
                open = ids[0];
                Hide();
                return true;
            }
            // Otherwise the card is rebuilt from scratch, and the old rows go back to Spare.
            Clear();
            // Ids missing from the registry are skipped, and at most eight rows are built.
            for (int i = 0; i < ids.Count && Entries.Count < MaxRows; i++)
            {
                PortalInfo e;
                if (!PortalSystem.Reg.TryGetValue(ids[i], out e)) continue;
                Entry r = Spare.Count > 0 ? Spare[Spare.Count - 1] : new Entry();
                if (Spare.Count > 0) Spare.RemoveAt(Spare.Count - 1);
                r.Id = ids[i];
                r.World = e.Pos;
                r.Name = PortalSystem.Shown(e);
                r.Dist = Distance(e.Pos);
                Entries.Add(r);
            }
            // If no picked id is registered, the first pick opens directly and no card is shown.
            // One registered id yields a one-row card and false, so that pin opens on the next
            // click.
            if (Entries.Count == 0) { open = ids[0]; return true; }
            _id = Entries[0].Id;
            return false;
        }

        static bool Contains(ZDOID id) { for (int i = 0; i < Entries.Count; i++) if (Entries[i].Id == id) return true; return false; }
        static void Clear() { for (int i = 0; i < Entries.Count; i++) Spare.Add(Entries[i]); Entries.Clear(); }
        /// <summary>
        /// Also clears _cardShown, so OverCard stops swallowing clicks at once.
        /// </summary>
        internal static void Hide() { _id = ZDOID.None; _cardShown = false; Clear(); }

        /// <summary>
        /// The styles are rebuilt only when the scale moves by 0.01 or more or the font changes.
        /// Sizes scale, so the name font is 34 at scale 2.
        /// </summary>
        static void Styles()
        {
            float s = QolUi.Scale;
            Font font = GameSkin.Font;
            if (_nameStyle != null && Mathf.Abs(s - _scale) < 0.01f && font == _font) return;
            _scale = s; _font = font;
            _nameStyle = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(17 * s) };
            _nameStyle.normal.textColor = new Color(1.00f, 0.63f, 0.24f, 1f);
            _distStyle = new GUIStyle(QolUi.Right) { fontSize = Mathf.RoundToInt(15 * s) };
            _distStyle.normal.textColor = new Color(0.88f, 0.88f, 0.88f, 1f);
            _titleStyle = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(15 * s) };
            _titleStyle.normal.textColor = QolUi.Gold;
            if (font != null) { _nameStyle.font = font; _distStyle.font = font; _titleStyle.font = font; }
        }

        /// <summary>
        /// Outlines a 38*s square centred on the pin: a dark backing one pixel larger, then four
        /// edges at least two pixels thick.
        /// </summary>
        static void Square(Vector2 pin, float s)
        {
            float r = 19 * s, o = Mathf.Max(2f, 2 * s);
            Rect c = new Rect(pin.x - r, pin.y - r, r * 2, r * 2);
            QolUi.Fill(new Rect(c.x - 1, c.y - 1, c.width + 2, c.height + 2), new Color(0, 0, 0, 0.35f));
            QolUi.Fill(new Rect(c.x, c.y, c.width, o), Mark);
            QolUi.Fill(new Rect(c.x, c.yMax - o, c.width, o), Mark);
            QolUi.Fill(new Rect(c.x, c.y, o, c.height), Mark);
            QolUi.Fill(new Rect(c.xMax - o, c.y, o, c.height), Mark);
        }

        /// <summary>
        /// Resets _cardShown on every call, so OverCard reflects only the latest layout; only
        /// Repaint and MouseDown events go on.
        /// </summary>
        internal static void Draw()
        {
            _cardShown = false;
            if (_id.IsNone()) return;
            Event e = Event.current;
            if (e.type != EventType.Repaint && e.type != EventType.MouseDown) return;
            Minimap m = Minimap.instance;
            // A closed map, any modal, the config panel, a disabled option, no rows, or a first
            // portal that has left the registry removes the card entirely.
            if (m == null || m.m_mode != Minimap.MapMode.Large || QolUi.Modal || ConfigPanel.IsOpen
                || !Cfg.PortalsEnabled.Value || !Cfg.PortalMapPins.Value
                || Entries.Count == 0 || !PortalSystem.Reg.ContainsKey(_id)) { Hide(); return; }
            Vector2 pin;
            // If the first pin cannot be placed, nothing is drawn this pass, but the rows are kept
            // for later passes.
            if (!WardMap.MapToGui(Entries[0].World, out pin)) return;

            QolUi.Ensure(); Styles();
            float s = QolUi.Scale;
            bool group = Entries.Count > 1;
            float pad = 9 * s, rowH = 26 * s, titleH = 22 * s;
            float nameW = 0f, distW = 0f;
            for (int i = 0; i < Entries.Count; i++)
            {
                nameW = Mathf.Max(nameW, QolUi.Width(_nameStyle, Entries[i].Name));
                distW = Mathf.Max(distW, QolUi.Width(_distStyle, Entries[i].Dist));
            }
            if (group)
            {
                if (_title == null || _titleLang != Translation.Version)
                { _title = Translation.T("ptu_group_title"); _titleLang = Translation.Version; }
                // The title spans the whole inner width, so the name column grows by however much
                // the title needs beyond the distance column and the titleH gap.
                nameW = Mathf.Max(nameW, QolUi.Width(_titleStyle, _title) - distW - titleH);
            }
            // Width is the widest name plus the widest distance plus a titleH gap plus padding on
            // both sides, capped at the screen width less 16.
            float w = Mathf.Min(Screen.width - 16, nameW + distW + titleH + pad * 2);
            float titleHeight = group ? 24 * s : 0f;
            float h = titleHeight + rowH * Entries.Count + pad * 2;
            float pinR = 19 * s;
            float x = pin.x + pinR + 10 * s;
            // The card sits right of the pin and flips to the left when it would pass eight pixels
            // from the screen's right edge.
            if (x + w > Screen.width - 8) x = pin.x - pinR - 10 * s - w;
            // For a group, the first row's centre lines up with the pin: at scale 1 the top is
            // pin.y - (24 + 13 + 9) = pin.y - 46, and the first row runs from top+33 to top+59,
            // centred at top+46. A single row is centred on the pin. Both are kept eight pixels
            // from the top and bottom edges.
            float y = Mathf.Clamp(pin.y - (group ? titleHeight + rowH * 0.5f + pad : h * 0.5f), 8, Screen.height - h - 8);
            // Max(8, x) keeps a flipped card from leaving the screen on the left.
            Rect r = new Rect(Mathf.Max(8, x), y, w, h);
            // Recorded before the mouse branch, so OverCard works during both event types.
            _card = r; _cardShown = true;
            if (e.type == EventType.MouseDown)
            {
                // One-row cards, buttons other than left, and clicks outside the card are left for
                // the map click patch.
                if (!group || e.button != 0 || !r.Contains(e.mousePosition)) return;
                float ty = r.y + pad + titleHeight;
                for (int i = 0; i < Entries.Count; i++)
                {
                    if (new Rect(r.x, ty + i * rowH, r.width, rowH).Contains(e.mousePosition))
                    {
                        ZDOID open = Entries[i].Id; Hide(); e.Use();
                        PortalUi.OpenFromMap(open); return;
                    }
                }
                // Clicks on the title or padding are consumed so the map does not receive them.
                e.Use(); return;
            }

            // The first pin reuses the position computed above; the other pins are outlined only
            // if they map onto the screen.
            for (int i = 0; i < Entries.Count; i++)
            {
                if (i == 0) Square(pin, s);
                else { Vector2 p; if (WardMap.MapToGui(Entries[i].World, out p)) Square(p, s); }
            }
            // GameLook is on only while this card draws; finally turns it off even if drawing
            // throws.
            QolUi.GameLook = true;
            try
            {
                QolUi.Window(r); float ty = r.y + pad;
                if (group)
                {
                    QolUi.Label(new Rect(r.x + pad, ty, w - pad * 2, titleHeight), _title, _titleStyle);
                    ty += titleHeight;
                }
                Vector2 mp = e.mousePosition;
                for (int i = 0; i < Entries.Count; i++)
                {
                    Rect rw = new Rect(r.x + pad, ty, w - pad * 2, rowH);
                    // Rows highlight under the mouse only in group cards, where rows can be
                    // clicked.
                    if (group && rw.Contains(mp)) QolUi.Fill(rw, RowHover);
                    // The name column leaves room for the distance column plus a 10*s gap.
                    QolUi.Label(new Rect(rw.x, rw.y, rw.width - distW - 10 * s, rowH), Entries[i].Name, _nameStyle);
                    QolUi.Label(new Rect(rw.xMax - distW, rw.y, distW, rowH), Entries[i].Dist, _distStyle);
                    ty += rowH;
                }
            }
            finally { QolUi.GameLook = false; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class PortalMapClickPatch
    {
        static readonly List<ZDOID> Ids = new List<ZDOID>(8);

        /// <summary>
        /// Returning false skips the game's click handling. A click over the card is swallowed,
        /// because Draw handles it. No pin under the cursor hides the card and lets the game
        /// proceed. Otherwise Click decides between opening a portal and showing the card.
        /// </summary>
        static bool Prefix(Minimap __instance)
        {
            if (!Cfg.PortalsEnabled.Value || !Cfg.PortalMapPins.Value || !PortalPins.HasPins) return true;
            try
            {
                if (PortalMapTip.OverCard) return false;
                if (!PortalPins.TryPickAllAtCursor(__instance, Ids))
                {
                    PortalMapTip.Hide();
                    return true;
                }
                ZDOID open;
                if (PortalMapTip.Click(Ids, out open)) PortalUi.OpenFromMap(open);
                // Ids is a shared static list, so it is emptied after each use.
                Ids.Clear();
                return false;
            }
            catch { Ids.Clear(); return true; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
    internal static class PortalPinRemovePatch
    {
        // When AllowRemove returns false the game's removal is skipped; an error lets the removal
        // proceed.
        static bool Prefix(Minimap.PinData pin)
        {
            if (!PortalPins.HasPins) return true;
            try { return PortalPins.AllowRemove(pin); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    internal static class PortalMapDataPatch
    {
        static void Postfix()
        {
            if (!Cfg.PortalsEnabled.Value) return;
            try { PortalPins.OnMapDataReset(); } catch { }
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) })]
    internal static class PortalTypingButtonPatch
    {
        // Skipping the original with __result false makes the query report "not pressed" while any
        // typing flag is set. The three patches below apply the same rule to the other ZInput
        // queries.
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetKeyDown", new Type[] { typeof(KeyCode), typeof(bool) })]
    internal static class PortalTypingKeyPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }

    // Typing into any text box must not also move the character / fire
    // toolbar slots.
    internal static class TypingGuard
    {
        /// <summary>
        /// True while any listed text box has focus or the AntiAfk challenge is active.
        /// </summary>
        internal static bool Any
        {
            get
            {
                return PortalUi.Typing || SignEditor.Typing || RecipeSearch.Typing || ChestSearch.Typing
                    || StoragePanel.Typing || TakeAmount.Typing || ConfigPanel.Typing || AntiAfk.Challenge;
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetButton", new Type[] { typeof(string) })]
    internal static class TypingHeldButtonPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetKey", new Type[] { typeof(KeyCode), typeof(bool) })]
    internal static class TypingHeldKeyPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }
}
