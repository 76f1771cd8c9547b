/*
 * Draws immediate-mode overlay panels on the startup screen on every GUI pass. A pending
 * disconnect notice comes first, then an error message, and the quick-connect panel appears only
 * when neither is set and the main menu object is active. The static Notice and Error fields are
 * shared state: other code sets them, and each panel's close button sets its field back to null.
 * Styles are rebuilt only when the screen-height scale changes. The Harmony patches at the end
 * pass the game's join, password, handshake and shutdown events on to QuickConnect.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Menu panels: a connect panel with the last server, recent servers and friends
    // playing on a server (Steam), and the full-text panels for a kick, a ban or missing mods.
    internal sealed class MenuPanels : MonoBehaviour
    {
        /// <summary>
        /// Set outside this class. While it is non-null the notice panel replaces every other
        /// panel, until its close button clears it.
        /// </summary>
        internal static DisconnectNotice Notice;
        /// <summary>
        /// Shown only when no notice is pending, and cleared by its own close button.
        /// </summary>
        internal static string Error;
        /// <summary>
        /// Notice text and scroll position are cached against the notice object they were built
        /// for, so Text(false) runs again only when a different object is assigned.
        /// </summary>
        private static Vector2 _noticeScroll;
        private static string _noticeText;
        private static DisconnectNotice _noticeFor;

        private GUIStyle _bg, _title, _text, _meta, _gold, _btn, _btnOff, _btnPrimary, _ok;
        private Texture2D _texBg, _texBtn, _texBtnHover, _texPrimary, _texPrimaryHover, _texLine;
        /// <summary>
        /// Starts at -1 so the first pass always builds the styles, because the real scale is
        /// clamped to at least 0.7.
        /// </summary>
        private float _scale = -1f;

        /// <summary>
        /// Any exception from drawing is logged as a warning and not rethrown, so one bad pass does
        /// not break later GUI passes.
        /// </summary>
        private void OnGUI()
        {
            FejdStartup start = FejdStartup.instance;
            if (start == null) return;
            try
            {
                // Must run before any drawing, since the draw methods read _scale and the style
                // fields it fills.
                Styles();
                if (Notice != null) { DrawNotice(); return; }
                if (Error != null) { DrawError(); return; }
                if (start.m_mainMenu != null && start.m_mainMenu.activeInHierarchy)
                    DrawQuick(start);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Menu panel: " + ex.Message);
            }
        }

        private void Styles()
        {
            // Scale is relative to a 1080-row screen. For example, 720 rows gives 0.667, which is
            // clamped to 0.7, and 2160 rows gives 2.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            // Changes under 0.01 keep the existing styles, so they are not reallocated on every
            // pass.
            if (Mathf.Abs(scale - _scale) < 0.01f && _bg != null) return;
            _scale = scale;

            // Textures are made once and kept across rebuilds, because only font sizes depend on
            // the scale.
            if (_texBg == null)
            {
                _texBg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.92f));
                _texBtn = Solid(new Color(0.20f, 0.17f, 0.13f, 1f));
                _texBtnHover = Solid(new Color(0.30f, 0.25f, 0.18f, 1f));
                _texPrimary = Solid(new Color(0.78f, 0.52f, 0.08f, 1f));
                _texPrimaryHover = Solid(new Color(0.92f, 0.63f, 0.12f, 1f));
                _texLine = Solid(new Color(0.55f, 0.42f, 0.20f, 1f));
            }

            _bg = new GUIStyle { normal = { background = _texBg }, border = new RectOffset(1, 1, 1, 1) };
            _title = Make(18, new Color(1f, 0.72f, 0.1f), false, FontStyle.Bold);
            _text = Make(14, new Color(0.92f, 0.89f, 0.82f), true, FontStyle.Normal);
            _meta = Make(12, new Color(0.65f, 0.61f, 0.53f), true, FontStyle.Normal);
            _gold = Make(14, new Color(1f, 0.80f, 0.35f), true, FontStyle.Bold);
            _ok = Make(13, new Color(0.55f, 0.9f, 0.45f), true, FontStyle.Normal);

            _btn = Make(14, new Color(0.92f, 0.89f, 0.82f), false, FontStyle.Normal);
            _btn.alignment = TextAnchor.MiddleCenter;
            _btn.normal.background = _texBtn;
            _btn.hover.background = _texBtnHover;
            _btn.hover.textColor = new Color(1f, 0.80f, 0.35f);
            _btn.active.background = _texBtnHover;

            _btnPrimary = new GUIStyle(_btn);
            _btnPrimary.normal.background = _texPrimary;
            _btnPrimary.hover.background = _texPrimaryHover;
            _btnPrimary.normal.textColor = Color.white;
            _btnPrimary.hover.textColor = Color.white;
            _btnPrimary.fontStyle = FontStyle.Bold;

            // Disabled buttons use grey text and the normal background on hover as well, so they
            // show no hover highlight.
            _btnOff = new GUIStyle(_btn);
            _btnOff.normal.textColor = new Color(0.5f, 0.5f, 0.5f);
            _btnOff.hover.background = _texBtn;
            _btnOff.hover.textColor = new Color(0.5f, 0.5f, 0.5f);
        }

        private GUIStyle Make(float size, Color color, bool wrap, FontStyle style)
        {
            // Font size follows the scale: 14 at scale 1.5 gives 21. richText is on, so the <size>
            // tags used in the list labels are honoured.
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
        /// A one-pixel texture that GUI styles stretch as a flat background. HideAndDontSave keeps
        /// it out of the hierarchy and from being unloaded with a scene.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// A disabled button is drawn as a plain box, so it cannot register a click, and it always
        /// returns false.
        /// </summary>
        private bool Btn(Rect r, string text, bool enabled, bool primary)
        {
            if (!enabled) { GUI.Box(r, text, _btnOff); return false; }
            return GUI.Button(r, text, primary ? _btnPrimary : _btn);
        }

        /// <summary>
        /// Height needed by the text when wrapped to the given width. Null is measured as an empty
        /// string.
        /// </summary>
        private float H(string text, GUIStyle style, float width)
        {
            return style.CalcHeight(new GUIContent(text ?? ""), width);
        }

        // The quick connect panel. Shown only while the main menu is active.
        private void DrawQuick(FejdStartup start)
        {
            QuickConnect.Load();
            SteamBridge.Refresh();
            float s = _scale;
            float width = 380f * s;
            float pad = 14f * s;
            float inner = width - pad * 2f;
            List<SavedServer> recent = QuickConnect.Recent;
            List<FriendServer> friends = SteamBridge.Friends;

            // The panel height is worked out first so the background can be sized, and it must
            // mirror the layout steps below. At scale 1 with one recent server and no Steam:
            // 14+26, +20+name height+20+40, +12+22, +22, +14, giving 190 plus the name height.
            float height = pad + 26f * s;
            if (recent.Count == 0)
                height += H(Translation.T("qc_none"), _text, inner) + 6f * s + 40f * s;
            else
            {
                height += 20f * s + H(recent[0].Name, _gold, inner) + 20f * s + 40f * s;
                // 22 for the "recent" heading plus 36 for each server after the first.
                if (recent.Count > 1) height += 22f * s + (recent.Count - 1) * 36f * s;
            }
            // 12 covers the two 6-pixel gaps around the divider, and 22 the friends heading.
            height += 12f * s + 22f * s;
            // A single 22-high message line replaces the friend list when Steam is unavailable or
            // the list is empty.
            if (!SteamBridge.Available || friends.Count == 0) height += 22f * s;
            else height += friends.Count * 36f * s;
            height += pad;

            Rect box = new Rect(20f * s, 20f * s, width, height);
            GUI.Box(box, GUIContent.none, _bg);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, Mathf.Max(1f, 2f * s)), _texLine);

            float x = box.x + pad;
            float y = box.y + pad;
            GUI.Label(new Rect(x, y, inner, 26f * s), Translation.T("qc_title"), _title);
            y += 26f * s;

            // With no saved server, the connect button is still drawn, but disabled.
            if (recent.Count == 0)
            {
                float th = H(Translation.T("qc_none"), _text, inner);
                GUI.Label(new Rect(x, y, inner, th), Translation.T("qc_none"), _text);
                y += th + 6f * s;
                Btn(new Rect(x, y, inner, 34f * s), Translation.T("qc_connect"), false, true);
                y += 40f * s;
            }
            else
            {
                SavedServer last = recent[0];
                GUI.Label(new Rect(x, y, inner, 20f * s), Translation.T("qc_last"), _meta);
                y += 20f * s;
                // Falls back to the address when the server has no name.
                string title = string.IsNullOrEmpty(last.Name) ? last.Address : last.Name;
                float th = H(title, _gold, inner);
                GUI.Label(new Rect(x, y, inner, th), title, _gold);
                y += th;
                GUI.Label(new Rect(x, y, inner, 20f * s), last.Address +
                    (string.IsNullOrEmpty(last.Password) ? "" : "   · " + Translation.T("qc_has_password")), _meta);
                y += 20f * s;
                if (Btn(new Rect(x, y, inner, 34f * s), Translation.T("qc_connect"), true, true))
                    QuickConnect.Join(last);
                y += 40f * s;

                if (recent.Count > 1)
                {
                    GUI.Label(new Rect(x, y, inner, 20f * s), Translation.T("qc_recent"), _meta);
                    y += 22f * s;
                    // Starts at 1 because entry 0 is already shown above as the last server.
                    for (int i = 1; i < recent.Count; i++)
                    {
                        SavedServer e = recent[i];
                        float bw = 100f * s;
                        // A two-line label with the name, then the address in a smaller rich-text
                        // size. The right 100*s of the row is left for the button.
                        GUI.Label(new Rect(x, y + 2f * s, inner - bw - 8f * s, 30f * s),
                            (string.IsNullOrEmpty(e.Name) ? e.Address : e.Name) +
                            "\n<size=" + Mathf.RoundToInt(11f * s) + ">" + e.Address + "</size>", _text);
                        if (Btn(new Rect(x + inner - bw, y, bw, 30f * s), Translation.T("qc_connect_short"), true, false))
                            QuickConnect.Join(e);
                        y += 36f * s;
                    }
                }
            }

            y += 6f * s;
            GUI.DrawTexture(new Rect(x, y, inner, Mathf.Max(1f, s)), _texLine);
            y += 6f * s;
            GUI.Label(new Rect(x, y, inner, 22f * s), Translation.T("qc_friends"), _title);
            y += 22f * s;

            if (!SteamBridge.Available)
                GUI.Label(new Rect(x, y, inner, 22f * s), Translation.T("qc_no_steam"), _meta);
            else if (friends.Count == 0)
                GUI.Label(new Rect(x, y, inner, 22f * s), Translation.T("qc_no_friends"), _meta);
            else
            {
                for (int i = 0; i < friends.Count; i++)
                {
                    FriendServer f = friends[i];
                    float bw = 100f * s;
                    GUI.Label(new Rect(x, y + 2f * s, inner - bw - 8f * s, 30f * s),
                        f.Friend + "\n<size=" + Mathf.RoundToInt(11f * s) + ">" +
                        (string.IsNullOrEmpty(f.Server) ? f.Target.Address : f.Server) + "</size>", _text);
                    if (Btn(new Rect(x + inner - bw, y, bw, 30f * s), Translation.T("qc_join_friend"), true, true))
                    {
                        // The friend's target gets the password QuickConnect has for it before the
                        // join.
                        f.Target.Password = QuickConnect.PasswordFor(f.Target);
                        QuickConnect.Join(f.Target);
                    }
                    y += 36f * s;
                }
            }
        }

        private void DrawNotice()
        {
            float s = _scale;
            // Compared by reference, so assigning a new notice object resets the text and scroll
            // even when its content is the same.
            if (!ReferenceEquals(_noticeFor, Notice))
            {
                _noticeFor = Notice;
                _noticeText = Notice.Text(false);
                _noticeScroll = Vector2.zero;
            }

            // At most 680*s wide, leaving 20 pixels in total on narrow screens.
            float width = Mathf.Min(Screen.width - 40f, 680f * s);
            float pad = 18f * s;
            float inner = width - pad * 2f;
            // Measured 20*s narrower than the panel to leave room for the vertical scrollbar.
            float textHeight = H(_noticeText, _text, inner - 20f * s);
            float maxList = Screen.height * 0.6f;
            // The visible list is capped at 60% of screen height, and longer text scrolls.
            float listHeight = Mathf.Min(textHeight, maxList);
            float height = pad + 30f * s + listHeight + 14f * s + 38f * s + pad;

            // Centred horizontally. Placed at 40% of the free vertical space, but never closer
            // than 20 pixels to the top.
            Rect box = new Rect((Screen.width - width) * 0.5f, Mathf.Max(20f, (Screen.height - height) * 0.4f), width, height);
            GUI.Box(box, GUIContent.none, _bg);
            GUI.Box(box, GUIContent.none, _bg);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, Mathf.Max(1f, 2f * s)), _texLine);

            float x = box.x + pad;
            float y = box.y + pad;
            // Kind 3 means missing mods and 2 means a ban. Any other value is shown as a kick.
            string heading = Translation.T(Notice.Kind == 3 ? "dn_title_mods" :
                             Notice.Kind == 2 ? "dn_title_ban" : "dn_title_kick");
            GUI.Label(new Rect(x, y, inner, 28f * s), heading, _title);
            y += 30f * s;

            Rect list = new Rect(x, y, inner, listHeight);
            // The content rect has the full text height, so the view scrolls whenever the text is
            // taller than listHeight.
            _noticeScroll = GUI.BeginScrollView(list, _noticeScroll, new Rect(0, 0, inner - 20f * s, textHeight));
            GUI.Label(new Rect(0, 0, inner - 20f * s, textHeight), _noticeText, _text);
            GUI.EndScrollView();
            y += listHeight + 14f * s;

            float half = (inner - 10f * s) * 0.5f;
            if (Btn(new Rect(x, y, half, 36f * s), Translation.T("dn_copy"), true, true))
            {
                // The clipboard gets Text(true), which can differ from the Text(false) shown in
                // the list.
                GUIUtility.systemCopyBuffer = Notice.Text(true);
                MenuPanelsToast.Show(Translation.T("dn_copied"));
            }
            if (Btn(new Rect(x + half + 10f * s, y, half, 36f * s), Translation.T("close"), true, false))
                Notice = null;

            MenuPanelsToast.Draw(new Rect(x, box.yMax + 6f * s, inner, 24f * s), _ok);
        }

        private void DrawError()
        {
            float s = _scale;
            float width = 420f * s;
            float pad = 16f * s;
            float inner = width - pad * 2f;
            float textHeight = H(Error, _text, inner);
            // Height is both paddings, the text, and 46*s for the 10*s gap and 34*s button below
            // it.
            Rect box = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.35f, width, pad * 2f + textHeight + 46f * s);
            GUI.Box(box, GUIContent.none, _bg);
            GUI.Label(new Rect(box.x + pad, box.y + pad, inner, textHeight), Error, _text);
            if (Btn(new Rect(box.x + pad, box.y + pad + textHeight + 10f * s, inner, 34f * s), Translation.T("close"), true, false))
                Error = null;
        }
    }

    /// <summary>
    /// A single message that Draw shows until 3 seconds after the latest Show. Each call to Show
    /// replaces the previous text.
    /// </summary>
    internal static class MenuPanelsToast
    {
        private static string _text;
        private static float _until;

        /// <summary>
        /// Uses unscaled time, so the countdown still runs when the game's time scale is zero.
        /// </summary>
        internal static void Show(string text) { _text = text; _until = Time.unscaledTime + 3f; }

        internal static void Draw(Rect r, GUIStyle style)
        {
            if (_text != null && Time.unscaledTime < _until) GUI.Label(r, _text, style);
        }
    }

    // Hooks that let quick connect remember the joined server and its password.
    [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
    internal static class QuickConnectJoinPatch
    {
        /// <summary>
        /// Runs before the game's JoinServer. Any exception is swallowed so the join itself goes
        /// ahead.
        /// </summary>
        private static void Prefix(FejdStartup __instance) { try { QuickConnect.OnJoinServer(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(ZNet), "OnPasswordEntered")]
    internal static class QuickConnectPasswordPatch
    {
        /// <summary>
        /// Passes the password the player typed to QuickConnect before the game handles it.
        /// </summary>
        private static void Prefix(string pwd) { try { QuickConnect.OnPasswordTyped(pwd); } catch { } }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
    internal static class QuickConnectHandshakePatch
    {
        /// <summary>
        /// Runs after the client handshake with its needPassword flag. Unlike the other hooks,
        /// failures here are logged.
        /// </summary>
        private static void Postfix(ZNet __instance, bool needPassword)
        {
            try { QuickConnect.OnHandshake(__instance, needPassword); }
            catch (Exception ex) { Plugin.Warn("Quick connect (password): " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class QuickConnectSessionPatch
    {
        /// <summary>
        /// Runs when the network object is destroyed, marking the end of the session for
        /// QuickConnect.
        /// </summary>
        private static void Postfix() { try { QuickConnect.OnSessionEnd(); } catch { } }
    }
}
