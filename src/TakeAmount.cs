/*
 * Opens an amount dialog for one item type and starts a timed pull with ChestTake when it is
 * confirmed. Open takes one live stack from the chests in reach and measures how many copies those
 * chests hold and how many fit in the backpack; the chosen value always stays between 1 and the
 * smaller of the two. OnGui draws the dialog while its host surface is shown, measures again every
 * half second, and closes it when the item is gone or the backpack is full. The three Harmony
 * prefixes at the end skip InventoryGui's click, right-click and drop handlers while the dialog is
 * open.
 */
using UnityEngine;
using HarmonyLib;

namespace UltimateQOL
{
    // Amount picker for one item type, opened by double-clicking its row.
    // Typing is shielded from the game for the same reason ChestSearch shields
    // it: with a chest open the game keeps its own keyboard handling on and
    // Left/Right/space would arrive as movement and action hotkeys.
    internal static class TakeAmount
    {
        /// <summary>
        /// Raised by Open and again on every OnGui call while open; lowered by Close and by any
        /// OnGui call made while the dialog is closed.
        /// </summary>
        internal static bool Typing;

        /// <summary>
        /// Control name of the amount field, so Close can tell whether this field holds keyboard
        /// focus.
        /// </summary>
        private const string Control = "uq_take_amount";

        private static bool _open;
        private static string _key;
        private static string _name;
        private static Sprite _icon;
        private static int _source;
        private static int _value;
        /// <summary>
        /// Smaller of _avail and _room; the slider, the field and Confirm are all clamped to it.
        /// </summary>
        private static int _max;
        private static int _avail;
        private static int _room;
        /// <summary>
        /// True when backpack room, not chest holdings, sets the limit; the info line then shows
        /// the room in gold.
        /// </summary>
        private static bool _short;
        private static string _info = "";
        private static string _text = "";
        /// <summary>
        /// Unscaled time of the next Recheck, kept half a second apart.
        /// </summary>
        private static float _checkAt;

        internal static bool IsOpen { get { return _open; } }

        // The slider top is what is in reach and also fits in the backpack.
        internal static void Open(string token, string name, Sprite icon, int source = ChestTake.FromPanel)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(token)) return;

            // Room is measured against this stack, so the dialog cannot open without one in reach.
            ItemDrop.ItemData sample = ChestTake.Sample(p, token);
            if (sample == null) { ChestTake.Say(Translation.T("ta_gone"), 3f); return; }

            _key = token;
            _name = name;
            _icon = icon;
            _source = source;
            Measure(p, sample);
            // Room is checked before _max, so a full backpack reports "full" rather than "gone"
            // even though both leave _max at 0.
            if (_room <= 0) { ChestTake.Say(Translation.T("sp_full"), 3f); return; }
            if (_max <= 0) { ChestTake.Say(Translation.T("ta_gone"), 3f); return; }
            // Starts at one full stack, capped at _max. For example, a stack size of 50 with _max
            // 30 gives 30. A stack size of 0 counts as 1.
            _value = Mathf.Min(Mathf.Max(1, sample.m_shared.m_maxStackSize), _max);
            _text = _value.ToString();
            _checkAt = Time.unscaledTime + 0.5f;
            _open = true;
            Typing = true;
            // Drops whatever control held keyboard focus, so the amount field does not open
            // already focused.
            GUIUtility.keyboardControl = 0;
        }

        internal static void Close()
        {
            if (!_open) return;
            _open = false;
            Typing = false;
            // Focus is cleared only when this field holds it, so focus in another field is left
            // alone.
            try { if (QolUi.HasFocus(Control)) GUIUtility.keyboardControl = 0; }
            catch { }
        }

        // One surface closing closes the picker layered on it - nothing waits.
        internal static void CloseFor(int source = ChestTake.FromPanel)
        {
            // Only a picker opened from this source closes; a picker over the other surface stays
            // open.
            if (_open && _source == source) Close();
        }

        // Holdings and room drift while the dialog sits open - a clamp keeps
        // Confirm from acting on an amount that is no longer there.
        private static void Measure(Player p, ItemDrop.ItemData sample)
        {
            _avail = ChestTake.Available(p, _key);
            _room = ChestTake.Room(p, sample);
            // For example, 120 copies in reach and room for 80 gives _max 80 and _short true, so
            // the info line reads as a fit of 80.
            _max = Mathf.Min(_avail, _room);
            _short = _room < _avail;
            _info = _short ? Translation.T("ta_fit", QolUi.Num(_room)) : Translation.T("ta_avail", QolUi.Num(_avail));
        }

        private static bool Recheck(Player p)
        {
            ItemDrop.ItemData sample = ChestTake.Sample(p, _key);
            if (sample == null) { Close(); ChestTake.Say(Translation.T("ta_gone"), 3f); return false; }
            Measure(p, sample);
            // With nothing left to take, the message tells a full backpack apart from an item that
            // is gone.
            if (_max <= 0) { Close(); ChestTake.Say(Translation.T(_room <= 0 ? "sp_full" : "ta_gone"), 3f); return false; }
            if (_value > _max)
            {
                _value = _max;
                _text = _value.ToString();
            }
            return true;
        }

        private static void Confirm(Player p)
        {
            // No second pull starts while one is running. An empty field is refused, and a fresh
            // Recheck may close the dialog instead.
            if (ChestTake.Key != null || _text.Length == 0 || !Recheck(p)) return;
            // Clamped again in case Recheck lowered _max after the value was set.
            int amount = Mathf.Clamp(_value, 1, _max);
            string key = _key;
            int source = _source;
            Close();
            ChestTake.Begin(key, amount, source);

            // A search-launched pull closes the search box.
            if (source == ChestTake.FromSearch) ChestSearch.CloseKeepTake();
        }

        private static void SetValue(int v)
        {
            // The upper bound never drops below 1, so the clamp range stays valid when _max is 0.
            v = Mathf.Clamp(v, 1, Mathf.Max(1, _max));
            if (v == _value) return;
            _value = v;
            _text = v.ToString();
        }

        // Draws the dialog; called once per GUI event.
        internal static void OnGui()
        {
            if (!_open) { Typing = false; return; }
            Player p = Player.m_localPlayer;
            // The dialog belongs to the surface it was opened from and closes as soon as that
            // surface is hidden or the player dies.
            bool host = _source == ChestTake.FromPanel ? StoragePanel.Shown : ChestSearch.Open;
            if (p == null || p.IsDead() || !host) { Close(); return; }

            // Keep the game's keyboard input shielded while open.
            Typing = true;

            if (Time.unscaledTime >= _checkAt)
            {
                _checkAt = Time.unscaledTime + 0.5f;
                // A failed Recheck has already closed the dialog, so nothing more is drawn.
                if (!Recheck(p)) return;
            }

            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                // Keys are handled and consumed before layout, so Escape and Enter act only on the
                // dialog.
                if (e.keyCode == KeyCode.Escape) { e.Use(); Close(); return; }
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.Use(); Confirm(p); return; }
            }

            float k = QolUi.Scale;
            float w = Mathf.Min(Mathf.Round(380f * k), Screen.width - 16f);
            float pad = Mathf.Round(14f * k);
            float titleH = Mathf.Round(30f * k);
            float iconH = Mathf.Round(40f * k);
            float infoH = Mathf.Round(22f * k);
            float sliderH = Mathf.Round(26f * k);
            float fieldH = Mathf.Round(32f * k);
            float btnH = Mathf.Round(34f * k);
            float gap = Mathf.Round(8f * k);
            // Sums every row plus five gaps, then caps the total at the screen height minus a
            // margin.
            float h = Mathf.Min(pad * 2f + titleH + iconH + infoH + sliderH + fieldH + btnH + gap * 5f, Screen.height - 16f);

            float x = (Screen.width - w) * 0.5f;
            float y = (Screen.height - h) * 0.5f;
            Rect shownRect = StoragePanel.ShownRect;
            // A pull from the panel centres the dialog over the panel, but only while the panel
            // reports a real rect.
            if (_source == ChestTake.FromPanel && shownRect.width > 0f)
            {
                x = shownRect.center.x - w * 0.5f;
                y = shownRect.center.y - h * 0.5f;
            }
            // Keeps an 8-pixel margin; the inner Max stops the range inverting when the dialog is
            // wider than the screen.
            x = Mathf.Round(Mathf.Clamp(x, 8f, Mathf.Max(8f, Screen.width - w - 8f)));
            y = Mathf.Round(Mathf.Clamp(y, 8f, Mathf.Max(8f, Screen.height - h - 8f)));
            Rect rect = new Rect(x, y, w, h);

            float cx = x + pad;
            float inner = w - pad * 2f;
            float cy = y + pad;
            QolUi.Window(rect);
            QolUi.Label(new Rect(cx, cy, inner, titleH), Translation.T("ta_title"), QolUi.Title);
            cy += titleH + gap;

            // The sprite is drawn only on Repaint events.
            if (_icon != null && e.type == EventType.Repaint)
                ChestSearch.DrawSprite(new Rect(cx, cy, iconH, iconH), _icon);
            QolUi.Label(new Rect(cx + iconH + 10f * k, cy, inner - iconH - 10f * k, iconH), _name ?? "", QolUi.Name);
            cy += iconH + gap * 0.5f;

            if (e.type == EventType.Repaint)
            {
                Color prev = GUI.contentColor;
                if (_short) GUI.contentColor = QolUi.Gold;
                QolUi.Label(new Rect(cx, cy, inner, infoH), _info, QolUi.Desc);
                GUI.contentColor = prev;
            }
            cy += infoH + gap;

            bool sliderMoved;
            int sv = Mathf.RoundToInt(PiecePanel.Slider(new Rect(cx, cy, inner, sliderH), _value, 1f, Mathf.Max(1, _max), out sliderMoved));
            // Moving the slider takes keyboard focus off the amount field.
            if (sv != _value) { SetValue(sv); GUIUtility.keyboardControl = 0; }
            cy += sliderH + gap;

            float maxW = Mathf.Round(90f * k);
            float fw = Mathf.Min(Mathf.Round(120f * k), inner - maxW - gap);
            // The field accepts at most 6 characters, so the digits kept always parse as an int.
            string before = QolUi.TextField(new Rect(cx, cy, fw, fieldH), Control, _text, 6);
            if (!string.Equals(before, _text, System.StringComparison.Ordinal))
            {
                // Keeps digits only. For example, "12a5" becomes "125"; with _max 80 the value
                // clamps to 80 and the text is rewritten to "80". An empty result leaves _value
                // unchanged, but Take is disabled.
                string clean = "";
                for (int i = 0; i < (before ?? "").Length; i++)
                    if (before[i] >= '0' && before[i] <= '9') clean += before[i];
                _text = clean;
                int parsed;
                if (clean.Length > 0 && int.TryParse(clean, out parsed))
                {
                    _value = Mathf.Clamp(parsed, 1, Mathf.Max(1, _max));
                    if (parsed != _value) _text = _value.ToString();
                }
            }
            QolUi.Label(new Rect(cx + fw + gap, cy, inner - fw - maxW - gap * 2f, fieldH), "/ " + QolUi.Num(_max), QolUi.Desc);
            // Enabled only while the value is below _max.
            if (QolUi.Button(new Rect(cx + inner - maxW, cy, maxW, fieldH), Translation.T("ta_max"), 0, _value < _max))
            {
                SetValue(_max);
                GUIUtility.keyboardControl = 0;
            }
            cy += fieldH + gap;

            float half = Mathf.Floor((inner - gap) * 0.5f);
            if (QolUi.Button(new Rect(cx, cy, half, btnH), Translation.T("ta_cancel"), 0, true)) { Close(); return; }
            // Mirrors Confirm's own checks, so the Take button is disabled exactly when Confirm
            // would do nothing.
            bool can = ChestTake.Key == null && _text.Length > 0 && _value >= 1 && _value <= _max;
            if (QolUi.Button(new Rect(cx + inner - half, cy, half, btnH), Translation.T("ta_take"), 1, can)) { Confirm(p); return; }

            // Nothing behind the dialog may see the mouse.
            if (e.type == EventType.MouseDown || e.type == EventType.ScrollWheel)
                if (rect.Contains(e.mousePosition)) e.Use();
        }
    }

    // While the dialog is open, clicks on the inventory grids must not reach
    // the game.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class TakeAmountSelectGuardPatch
    {
        // With the dialog open the click must not reach the game, which would
        // move, equip or use the item under the cursor.
        static bool Prefix()
        {
            // Returning false makes Harmony skip the original handler while the dialog is open.
            return !TakeAmount.IsOpen;
        }
    }

    /// <summary>
    /// Same guard for right-clicks, which would otherwise act on the item under the cursor.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class TakeAmountRightClickGuardPatch
    {
        static bool Prefix()
        {
            return !TakeAmount.IsOpen;
        }
    }

    /// <summary>
    /// Same guard for dropping a dragged item outside the grids.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    internal static class TakeAmountDropGuardPatch
    {
        static bool Prefix()
        {
            return !TakeAmount.IsOpen;
        }
    }
}
