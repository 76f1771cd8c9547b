/*
 * Draws an IMGUI overlay on the game's start menu, showing at most one panel per GUI event. A
 * disconnect notice wins over an error box, and the error box wins over the quick-connect panel,
 * which appears only while the main menu is active. The quick-connect panel lists recent servers
 * from QuickConnect and Steam friends from SteamBridge, with Connect/Join buttons that call
 * QuickConnect.Join. Styles are rebuilt whenever QolUi.Scale changes, and buttons and panels use
 * GameSkin when it is available, falling back to the class's own flat textures. Addresses stay
 * masked unless the mouse is over their row, and the composed row strings are cached per slot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Every drawing method lays out fixed Rects scaled by _scale, so Styles must have run earlier
    /// in the same OnGUI call.
    /// </summary>
    internal sealed class MenuPanels : MonoBehaviour
    {
        /// <summary>
        /// While this is non-null, only the notice panel draws; its Close button sets it back to
        /// null.
        /// </summary>
        internal static DisconnectNotice Notice;
        /// <summary>
        /// Shown only when Notice is null; its Close button clears it.
        /// </summary>
        internal static string Error;
        private static Vector2 _noticeScroll;
        private static string _noticeText;
        /// <summary>
        /// The notice that _noticeText and _noticeScroll were built for; a different instance,
        /// compared by reference, resets both.
        /// </summary>
        private static DisconnectNotice _noticeFor;

        /// <summary>
        /// Scale the styles were last built for; with _bg still null, the first Styles call always
        /// builds.
        /// </summary>
        private float _scale = -1f;
        private GUIStyle _bg, _title, _text, _meta, _gold, _btn, _btnOff, _btnPrimary, _ok;
        private Texture2D _texBg, _texBtn, _texBtnHover, _texPrimary, _texPrimaryHover, _texLine;

        private void Awake()
        {
            // Only GUI calls with explicit Rects are used, so Unity can skip the layout pass for
            // this component.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // FejdStartup.instance is null outside the start scene, so nothing is drawn in game.
            var start = FejdStartup.instance;
            if (start == null)
            {
                return;
            }
            // A failure is logged as a warning instead of escaping OnGUI; because OnGUI runs for
            // several events per frame, a persistent fault warns repeatedly.
            try
            {
                Styles();
                if (Notice != null)
                {
                    DrawNotice();
                    return;
                }
                if (Error != null)
                {
                    DrawError();
                    return;
                }
                if (start.m_mainMenu != null && start.m_mainMenu.activeInHierarchy)
                {
                    DrawQuick(start);
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Menu panel: " + ex.Message);
            }
        }

        private void Styles()
        {
            var s = QolUi.Scale;
            // Styles are rebuilt only when the scale moves by 0.01 or more, so going from 1.0 to
            // 1.005 keeps the current styles.
            if (Mathf.Abs(s - _scale) < 0.01f && _bg != null)
            {
                return;
            }
            _scale = s;
            // Textures do not depend on scale, so they are created once and reused on every
            // rebuild.
            if (_texBg == null)
            {
                _texBg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.92f));
                _texBtn = Solid(new Color(0.2f, 0.17f, 0.13f, 1f));
                _texBtnHover = Solid(new Color(0.3f, 0.25f, 0.18f, 1f));
                _texPrimary = Solid(new Color(0.78f, 0.52f, 0.08f, 1f));
                _texPrimaryHover = Solid(new Color(0.92f, 0.63f, 0.12f, 1f));
                _texLine = Solid(new Color(0.55f, 0.42f, 0.2f, 1f));
            }
            _bg = new GUIStyle { normal = { background = _texBg }, border = new RectOffset(1, 1, 1, 1) };
            _title = Make(18, new Color(1f, 0.72f, 0.1f), false, FontStyle.Bold);
            _text = Make(14, new Color(0.92f, 0.89f, 0.82f), true, FontStyle.Normal);
            _meta = Make(12, new Color(0.8f, 0.76f, 0.68f), true, FontStyle.Normal);
            _gold = Make(14, new Color(1f, 0.8f, 0.35f), true, FontStyle.Bold);
            _ok = Make(13, new Color(0.55f, 0.9f, 0.45f), true, FontStyle.Normal);
            _btn = Make(14, new Color(0.92f, 0.89f, 0.82f), false, FontStyle.Normal);
            _btn.alignment = TextAnchor.MiddleCenter;
            _btn.normal.background = _texBtn;
            _btn.hover.background = _texBtnHover;
            _btn.hover.textColor = new Color(1f, 0.8f, 0.35f);
            _btn.active.background = _texBtnHover;
            // The copy takes over _btn's alignment, font size and textures, then overrides only
            // the colours and weight.
            _btnPrimary = new GUIStyle(_btn);
            _btnPrimary.normal.background = _texPrimary;
            _btnPrimary.hover.background = _texPrimaryHover;
            _btnPrimary.normal.textColor = Color.white;
            _btnPrimary.hover.textColor = Color.white;
            _btnPrimary.fontStyle = FontStyle.Bold;
            // Hover uses the same texture and colour as normal, so a disabled button never reacts
            // to the mouse.
            _btnOff = new GUIStyle(_btn);
            _btnOff.normal.textColor = new Color(0.5f, 0.5f, 0.5f);
            _btnOff.hover.background = _texBtn;
            _btnOff.hover.textColor = new Color(0.5f, 0.5f, 0.5f);
        }

        /// <summary>
        /// Font size is scaled and rounded, so 14 at scale 1.5 gives 21; rich text is on so the
        /// &lt;size&gt; tags from RowText render.
        /// </summary>
        private GUIStyle Make(float size, Color color, bool wrap, FontStyle style)
        {
            return new GUIStyle
            {
                fontSize = Mathf.RoundToInt(size * _scale),
                normal = { textColor = color },
                wordWrap = wrap,
                richText = true,
                fontStyle = style
            };
        }

        /// <summary>
        /// A 1x1 texture stretched to fill any rect; HideAndDontSave keeps it from being saved or
        /// unloaded as an unused asset.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Returns true when GameSkin drew the panel; otherwise it draws the fallback box and
        /// returns false, which lets callers add the gold top line.
        /// </summary>
        private bool Panel(Rect box)
        {
            if (GameSkin.Panel(box))
            {
                return true;
            }
            GUI.Box(box, GUIContent.none, _bg);
            return false;
        }

        /// <summary>
        /// Returns true only for a click on an enabled button. With GameSkin ready, visuals are
        /// drawn only on Repaint, while an invisible GUI.Button handles input on every event.
        /// </summary>
        private bool Btn(Rect r, string text, bool enabled, bool primary)
        {
            if (GameSkin.Ready)
            {
                // Disabled buttons are drawn dimmed and never show hover.
                var hover = enabled && r.Contains(Event.current.mousePosition);
                if (Event.current.type == EventType.Repaint)
                {
                    var color = GUI.color;
                    if (!enabled)
                    {
                        // Dimming multiplies the current alpha by 0.45, so a GUI.color of 1
                        // becomes 0.45.
                        GUI.color = new Color(color.r, color.g, color.b, color.a * 0.45f);
                    }
                    // If GameSkin cannot draw this button, the class's own flat style is drawn
                    // instead.
                    if (!GameSkin.Button(r, primary ? GameSkin.Primary : GameSkin.Plain, hover))
                    {
                        GUI.Box(r, GUIContent.none, primary ? _btnPrimary : _btn);
                    }
                    TextFit.Label(r, text ?? "", GameSkin.ButtonText);
                    // Restoring GUI.color keeps the dimming from spreading to later controls.
                    GUI.color = color;
                }
                return enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
            }
            // Without GameSkin, a disabled button is drawn as a Box, which cannot report a click.
            if (!enabled)
            {
                GUI.Box(r, text, _btnOff);
                return false;
            }
            return GUI.Button(r, text, primary ? _btnPrimary : _btn);
        }

        private float TextHeight(string text, GUIStyle style, float width)
        {
            return QolUi.Height(style, text, width);
        }

        /// <summary>
        /// First adds up the panel height with the same step sizes used to draw it, then draws top
        /// to bottom. QuickConnect.Load and SteamBridge.Refresh are called on every GUI event.
        /// </summary>
        private void DrawQuick(FejdStartup start)
        {
            QuickConnect.Load();
            SteamBridge.Refresh();

            var s = _scale;
            var width = 380 * s;
            var pad = 14 * s;
            var inner = width - pad * 2;
            var list = QuickConnect.Shown;
            var friends = SteamBridge.Friends;

            // For example, at scale 1 with no recent servers and no Steam: 14 + 26 + text height +
            // 6 + 40 + 12 + 22 + 22 + 14.
            var height = pad + 26 * s;
            if (list.Count == 0)
            {
                height += TextHeight(Translation.T("qc_none"), _text, inner) + 6 * s + 40 * s;
            }
            else
            {
                // Adds the "last" label (20), the name, the address line (20) and the button row
                // (40).
                height += 20 * s + TextHeight(list[0].Name, _gold, inner) + 20 * s + 40 * s;
                if (list.Count > 1)
                {
                    // With three servers this adds 22 for the heading plus 2 × 36 for the two
                    // extra rows, which is 94 at scale 1.
                    height += 22 * s + (list.Count - 1) * 36 * s;
                }
            }
            // 12 covers the 6 above and 6 below the separator; 22 is the friends heading.
            height += 12 * s + 22 * s;
            if (!SteamBridge.Available || friends.Count == 0)
            {
                height += 22 * s;
            }
            else
            {
                height += friends.Count * 36 * s;
            }
            height += pad;

            var box = new Rect(26 * s, 26 * s, width, height);
            if (!Panel(box))
            {
                GUI.DrawTexture(new Rect(box.x, box.y, box.width, Mathf.Max(1, 2 * s)), _texLine);
            }
            var x = box.x + pad;
            var y = box.y + pad;

            TextFit.Label(new Rect(x, y, inner, 26 * s), Translation.T("qc_title"), _title);
            y += 26 * s;

            if (list.Count == 0)
            {
                var msg = Translation.T("qc_none");
                var mh = TextHeight(msg, _text, inner);
                TextFit.Label(new Rect(x, y, inner, mh), msg, _text);
                y += mh + 6 * s;
                // With no servers, the Connect button is shown disabled, and its result is
                // ignored.
                Btn(new Rect(x, y, inner, 34 * s), Translation.T("qc_connect"), false, true);
                y += 40 * s;
            }
            else
            {
                // The first entry in QuickConnect.Shown is presented as the last server.
                var last = list[0];
                TextFit.Label(new Rect(x, y, inner, 20 * s), Translation.T("qc_last"), _meta);
                y += 20 * s;
                var shown = string.IsNullOrEmpty(last.Name) ? last.Address : last.Name;
                // Height is measured on the unmasked text, so the label does not change size when
                // the mouse reveals the address.
                var sh = TextHeight(shown, _gold, inner);
                // The hover area covers both the name and the address line below it.
                var reveal = Reveal(new Rect(x, y, inner, sh + 20 * s));
                var masked = string.IsNullOrEmpty(last.Name) ? Masked(last.Address, reveal) : last.Name;
                TextFit.Label(new Rect(x, y, inner, sh), masked, _gold);
                y += sh;
                // Slot 0 with size -1 gives one line: the address, joined by " · " to the password
                // note when a password is stored.
                TextFit.Label(new Rect(x, y, inner, 20 * s), RowText(0, Masked(last.Address, reveal), string.IsNullOrEmpty(last.Password) ? null : Translation.T("qc_has_password"), -1), _meta);
                y += 20 * s;
                if (Btn(new Rect(x, y, inner, 34 * s), Translation.T("qc_connect"), true, true))
                {
                    QuickConnect.Join(last);
                }
                y += 40 * s;

                if (list.Count > 1)
                {
                    TextFit.Label(new Rect(x, y, inner, 20 * s), Translation.T("qc_recent"), _meta);
                    y += 22 * s;
                    // Index 0 is already shown above, so the recent list starts at 1 and uses the
                    // index as its cache slot.
                    for (var i = 1; i < list.Count; i++)
                    {
                        var one = list[i];
                        var bw = 100 * s;
                        var labelRect = new Rect(x, y + 2 * s, inner - bw - 8 * s, 30 * s);
                        var oneReveal = Reveal(labelRect);
                        TextFit.Label(labelRect, RowText(i, string.IsNullOrEmpty(one.Name) ? Masked(one.Address, oneReveal) : one.Name, Masked(one.Address, oneReveal), Mathf.RoundToInt(11 * s)), _text);
                        if (Btn(new Rect(x + inner - bw, y, bw, 30 * s), Translation.T("qc_connect_short"), true, false))
                        {
                            QuickConnect.Join(one);
                        }
                        y += 36 * s;
                    }
                }
            }

            y += 6 * s;
            GUI.DrawTexture(new Rect(x, y, inner, Mathf.Max(1, s)), _texLine);
            y += 6 * s;
            TextFit.Label(new Rect(x, y, inner, 22 * s), Translation.T("qc_friends"), _title);
            y += 22 * s;

            // These early returns end the panel, and the height sum reserved one 22-unit line for
            // either message.
            if (!SteamBridge.Available)
            {
                TextFit.Label(new Rect(x, y, inner, 22 * s), Translation.T("qc_no_steam"), _meta);
                return;
            }
            if (friends.Count == 0)
            {
                TextFit.Label(new Rect(x, y, inner, 22 * s), Translation.T("qc_no_friends"), _meta);
                return;
            }
            for (var i = 0; i < friends.Count; i++)
            {
                var f = friends[i];
                var bw = 100 * s;
                var labelRect = new Rect(x, y + 2 * s, inner - bw - 8 * s, 30 * s);
                var publicReveal = Reveal(labelRect);
                // Slots start at 100 so friend rows use different cache entries from recent rows,
                // as long as there are fewer than 100 recent entries.
                TextFit.Label(labelRect, RowText(100 + i, f.Friend, string.IsNullOrEmpty(f.Server) ? Masked(f.Target.Address, publicReveal) : f.Server, Mathf.RoundToInt(11 * s)), _text);
                if (Btn(new Rect(x + inner - bw, y, bw, 30 * s), Translation.T("qc_join_friend"), true, true))
                {
                    // The stored password for the friend's target is filled in before joining.
                    f.Target.Password = QuickConnect.PasswordFor(f.Target);
                    QuickConnect.Join(f.Target);
                }
                y += 36 * s;
            }
        }

        // Mouse-over reveal for screenshots and streams.
        private static bool Reveal(Rect r)
        {
            // Event.current can be null outside a GUI event, and in that case the address stays
            // hidden.
            var e = Event.current;
            return e != null && r.Contains(e.mousePosition);
        }

        /// <summary>
        /// A null or empty address is returned unchanged; otherwise the real address appears only
        /// while revealed, and a translated placeholder is shown the rest of the time.
        /// </summary>
        private static string Masked(string address, bool reveal)
        {
            return string.IsNullOrEmpty(address) ? address : reveal ? address : Translation.T("qc_ip_hidden");
        }

        // Each row's composed text is cached and rebuilt only when its parts change.
        private static readonly Dictionary<int, RowLine> RowLines = new Dictionary<int, RowLine>();

        private sealed class RowLine
        {
            internal string Top, Sub, Text;
            internal int Size;
        }

        /// <summary>
        /// With size -1, top "A" and sub "B" give "A   · B", and a null sub gives just "A". With
        /// size 11 the result is "A\n&lt;size=11&gt;B&lt;/size&gt;".
        /// </summary>
        private static string RowText(int slot, string top, string sub, int size)
        {
            RowLine line;
            if (!RowLines.TryGetValue(slot, out line))
            {
                // When a new slot arrives after the cache already holds more than 256, the whole
                // cache is cleared to keep it bounded, and every row rebuilds on its next call.
                if (RowLines.Count > 256)
                {
                    RowLines.Clear();
                }
                line = new RowLine();
                RowLines[slot] = line;
            }
            // The string is rebuilt only when a part changes, which avoids new allocations on
            // every GUI event.
            if (line.Text == null || line.Size != size || !string.Equals(line.Top, top) || !string.Equals(line.Sub, sub))
            {
                line.Top = top;
                line.Sub = sub;
                line.Size = size;
                line.Text = size < 0 ? top + (sub == null ? "" : "   · " + sub) : top + "\n<size=" + size + ">" + sub + "</size>";
            }
            return line.Text;
        }

        private void DrawNotice()
        {
            var s = _scale;
            // Notice.Text(false) is computed once per notice rather than on every event.
            if (!ReferenceEquals(_noticeFor, Notice))
            {
                _noticeFor = Notice;
                _noticeText = Notice.Text(false);
                _noticeScroll = Vector2.zero;
            }
            // Width is 680 scaled, capped at the screen width minus 40.
            var width = Mathf.Min(Screen.width - 40f, 680 * s);
            var pad = 18 * s;
            var inner = width - pad * 2;
            var bodyHeight = TextHeight(_noticeText, _text, inner - 20 * s);
            // The visible body is capped at 60% of the screen height, and longer text scrolls; the
            // 20-unit reduction leaves room for the scrollbar.
            var bodyView = Mathf.Min(bodyHeight, Screen.height * 0.6f);
            var height = pad + 30 * s + bodyView + 14 * s + 38 * s + pad;
            // The box sits at 40% of the free vertical space, never closer than 20 to the top.
            var box = new Rect((Screen.width - width) * 0.5f, Mathf.Max(20, (Screen.height - height) * 0.4f), width, height);
            if (!Panel(box))
            {
                GUI.Box(box, GUIContent.none, _bg);
                GUI.DrawTexture(new Rect(box.x, box.y, box.width, Mathf.Max(1, 2 * s)), _texLine);
            }
            var x = box.x + pad;
            var y = box.y + pad;
            // The title key is chosen from the notice kind, with kick as the default for any other
            // kind.
            var title = Translation.T(Notice.Kind == DisconnectReason.ModMismatch ? "dn_title_mods" : Notice.Kind == DisconnectReason.Banned ? "dn_title_ban" : "dn_title_kick");
            TextFit.Label(new Rect(x, y, inner, 28 * s), title, _title);
            y += 30 * s;
            _noticeScroll = GUI.BeginScrollView(new Rect(x, y, inner, bodyView), _noticeScroll, new Rect(0, 0, inner - 20 * s, bodyHeight));
            TextFit.Label(new Rect(0, 0, inner - 20 * s, bodyHeight), _noticeText, _text);
            GUI.EndScrollView();
            y += bodyView + 14 * s;
            var half = (inner - 10 * s) * 0.5f;
            if (Btn(new Rect(x, y, half, 36 * s), Translation.T("dn_copy"), true, true))
            {
                // The clipboard receives Notice.Text(true), not the displayed Text(false).
                GUIUtility.systemCopyBuffer = Notice.Text(true);
                MenuPanelsToast.Show(Translation.T("dn_copied"));
            }
            if (Btn(new Rect(x + half + 10 * s, y, half, 36 * s), Translation.T("close"), true, false))
            {
                Notice = null;
            }
            // The toast is drawn just below the box, so it sits outside the panel.
            MenuPanelsToast.Draw(new Rect(x, box.yMax + 6 * s, inner, 24 * s), _ok);
        }

        private void DrawError()
        {
            var s = _scale;
            var width = Mathf.Min(420 * s, Screen.width - 24);
            var pad = 16 * s;
            var inner = width - pad * 2;
            var msgHeight = TextHeight(Error, _text, inner);
            // Placed 35% down the screen; the height adds 46 for the 10 gap, the 34 button and 2
            // spare.
            var box = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.35f, width, pad * 2 + msgHeight + 46 * s);
            Panel(box);
            TextFit.Label(new Rect(box.x + pad, box.y + pad, inner, msgHeight), Error, _text);
            if (Btn(new Rect(box.x + pad, box.y + pad + msgHeight + 10 * s, inner, 34 * s), Translation.T("close"), true, false))
            {
                Error = null;
            }
        }

    }

    /// <summary>
    /// Holds one message for 3 seconds; each Show call replaces the text and restarts the timer.
    /// </summary>
    internal static class MenuPanelsToast
    {
        private static string _text;
        private static float _until;

        internal static void Show(string text)
        {
            _text = text;
            // Unscaled time keeps the countdown running even when the game's time scale is
            // changed.
            _until = Time.unscaledTime + 3f;
        }

        internal static void Draw(Rect r, GUIStyle style)
        {
            if (_text != null && Time.unscaledTime < _until)
            {
                TextFit.Label(r, _text, style);
            }
        }
    }
}
