/*
 * Builds the settings panel's server-management pages and runs the panel's open, close and
 * per-frame lifecycle, plus a cached slot texture and text-fitting helpers. Every Mg drawing
 * routine takes a rect, a running y and a draw flag; with draw false it only measures and returns
 * the next y, so one pass can size the page and another can paint it. The lists come from
 * Management.Data, and buttons send numbered actions through Management.Do, with destructive ones
 * gated by a two-click arm held in _mgConfirm and _mgConfirmUntil. The panel opens either directly
 * or through RequestOpen, a hello and then OnSnapshot. Update times out that wait, drops server
 * requests older than 10 seconds and closes the panel when the player or edit rights go away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // ================================================================
    // 设置面板
    // ================================================================
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ---- 成就格子：圆角边框 + 竖向渐变 + 顶端亮边 ----

        // 成就格子贴图：外圆角边框→底色→内板，形状作用于像素 alpha
        static Texture2D SlotTexture()
        {
            // The texture is built once and reused from _slotTex; HideAndDontSave keeps it out of
            // scene saves and unloads.
            if (_slotTex != null) return _slotTex;
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color top = new Color(0.22f, 0.185f, 0.14f, 0.96f);
            Color bottom = new Color(0.11f, 0.095f, 0.075f, 0.96f);
            Color frame = new Color(0.45f, 0.36f, 0.22f, 1f);

            Color32[] px = new Color32[size * size];
            // Unity textures start at the bottom row, so y = 0 takes the bottom colour and y = 63
            // takes the top colour.
            for (int y = 0; y < size; y++)
            {
                // 竖向渐变底色
                Color base0 = Color.Lerp(bottom, top, y / (float)(size - 1));
                for (int x = 0; x < size; x++)
                {
                    // 总盖度：外圆角边（抗锯齿）
                    float outer = SlotCover(x + 0.5f, y + 0.5f, size, 0f, 7f);
                    // 内板盖度：收进且小圆角
                    float inner = SlotCover(x + 0.5f, y + 0.5f, size, 1.5f, 5.5f);
                    // Inner coverage 1 gives the gradient fill and 0 gives the frame colour, so
                    // the 1.5 px band between the two shapes becomes the border.
                    Color c = Color.Lerp(frame, base0, inner);
                    // 内板顶端亮边
                    if (y >= 60 && inner > 0.5f) c = Color.Lerp(c, Color.white, 0.04f);
                    // Alpha comes only from the outer shape times the fill's 0.96 alpha, so the
                    // frame colour's own alpha of 1 is discarded.
                    c.a = outer * base0.a;
                    px[y * size + x] = c;
                }
            }
            tex.SetPixels32(px);
            // No mipmaps, and makeNoLongerReadable drops the CPU copy, so the pixels cannot be
            // read back afterwards.
            tex.Apply(false, true);
            _slotTex = tex;
            return tex;
        }

        // 圆角矩形在像素处的覆盖度（含 0.5 像素抗锯齿带）
        static float SlotCover(float px, float py, int size, float inset, float radius)
        {
            // left and right are the centre lines of the corner circles, so the clamped point is
            // the nearest point of the shrunken square and the distance is zero along straight
            // edges. For size 64, inset 0 and radius 7: at (0.5, 32.5) dx = -6.5 and cover = 7 -
            // 6.5 + 0.5 = 1, while at the corner (0.5, 0.5) the distance is about 9.19 and the
            // cover is 0.
            float left = inset + radius, right = size - inset - radius;
            float dx = px - Mathf.Clamp(px, left, right), dy = py - Mathf.Clamp(py, left, right);
            return Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
        }

        // ---- 集成列表：有能力的条目两行 ------------------------
        // 按宽度与布局版本缓存裁剪结果，不逐帧二分
        static void FitIntegrationText(IntegrationEntry e, float width)
        {
            // The cached fit is reused while the width is within 0.5 px and LayoutVersion is
            // unchanged; a null FitName forces the first computation.
            int version = LayoutVersion;
            if (Mathf.Abs(e.FitWidth - width) < 0.5f && e.FitVersion == version && e.FitName != null) return;
            e.FitWidth = width;
            e.FitVersion = version;
            e.FitName = FitLine(e.Name ?? "", _sName, width);
            // The height of three sample lines is the cap, so descriptions are cut to at most
            // three lines.
            float lineH = HeightOf("Ag\nAg\nAg", _sDesc, width);
            e.FitDesc = FitLines(e.Description ?? "", _sDesc, width, lineH);
            // An empty description takes no height; otherwise the height is the smaller of the
            // three-line cap and the real height, plus 2 px of scaled spacing.
            e.FitDescH = string.IsNullOrEmpty(e.FitDesc) ? 0 : Mathf.Min(lineH, HeightOf(e.FitDesc, _sDesc, width)) + 2f * _scale;
            string version2 = (e.Version ?? "").Trim();
            // A "v" prefix is added only when missing in either case: "1.2" becomes "v1.2", "V1.2"
            // is kept and blank stays "".
            e.FitVersionText = version2.Length == 0 ? "" : version2.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? version2 : "v" + version2;
        }

        static string FitLine(string text, GUIStyle style, float width)
        {
            text = text.Trim();
            // Text that already fits, or is blank after trimming, is returned unchanged and never
            // gets an ellipsis.
            if (text.Length == 0 || Measure(text, style).x <= width) return text;
            // A binary search finds the longest prefix that still fits with "..." appended. lo
            // starts at 1, so at least one character survives even when nothing fits, and the
            // search relies on the width growing with the prefix length.
            int lo = 1, hi = text.Length;
            while (lo < hi)
            {
                // The upper midpoint lets lo = mid always make progress. For 10 characters where 6
                // fit: mid 6 fits, mid 8 fails, mid 7 fails, and the result is the first 6
                // characters plus "...".
                int mid = (lo + hi + 1) / 2;
                if (Measure(text.Substring(0, mid).TrimEnd() + "...", style).x <= width) lo = mid; else hi = mid - 1;
            }
            // The prefix is trimmed before the ellipsis is added so no space is left in front of
            // it.
            return text.Substring(0, lo).TrimEnd() + "...";
        }

        static string FitLines(string text, GUIStyle style, float width, float maxH)
        {
            text = text.Trim();
            // This is the same search as FitLine, but it measures wrapped height against maxH with
            // a 0.5 px tolerance.
            if (text.Length == 0 || HeightOf(text, style, width) <= maxH + 0.5f) return text;
            int lo = 1, hi = text.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (HeightOf(text.Substring(0, mid).TrimEnd() + "...", style, width) <= maxH + 0.5f) lo = mid; else hi = mid - 1;
            }
            return text.Substring(0, lo).TrimEnd() + "...";
        }


        // 管理页的页面定义
        static void BuildManagementPages()
        {
            // Results of management actions are shown as panel toasts.
            Management.OnResult = (t, l) => Toast(t, l);
            // Only this first management page carries the sidebar section key.
            PanelPage players = AddPage("mg_players", "page_mg_players", "page_mg_players_intro", "TrophyDraugr",
                true, null, "side_management");
            players.Custom = MgPlayers;
            // Staff lets this page appear in viewer mode for local staff even though it is not
            // otherwise public (see Open).
            players.Staff = true;

            PanelPage whitelist = AddPage("mg_whitelist", "page_mg_whitelist", "page_mg_whitelist_intro", "ShieldWood",
                true, null, null);
            whitelist.Custom = MgWhitelist;

            PanelPage staff = AddPage("mg_staff", "page_mg_staff", "page_mg_staff_intro", "HelmetDverger",
                true, null, null);
            staff.Custom = MgStaff;
            // The Cfg toggles are attached to the staff and mods pages alongside their custom
            // drawing.
            Toggle(staff, Cfg.MgAdminManage);

            PanelPage mods = AddPage("mg_mods", "page_mg_mods", "page_mg_mods_intro", "MechanicalSpring",
                true, null, null);
            mods.Custom = MgMods;
            Toggle(mods, Cfg.KickWithoutMod);
            Toggle(mods, Cfg.MgModCheck);
            Toggle(mods, Cfg.MgPatcherCheck);
        }

        // ---- 绘制 ----

        static float DrawManagement(int page, Rect r, bool draw)
        {
            // A data request is made only on the painting pass, not while measuring.
            if (draw) Management.Request(false);
            MgData d = Management.Data;
            float s = _scale;
            float y = r.y;
            // Until data arrives, the page shows a loading line and reports a fixed height of 50
            // px before scaling.
            if (d == null)
            {
                if (draw) Label(new Rect(r.x, y + 6 * s, r.width, 40 * s), Translation.T("mg_loading"), _sIntro);
                return 50 * s;
            }
            MgRole me = (MgRole)d.Role;
            switch (page)
            {
                case MgPlayers: y = MgDrawPlayers(r, y, d, me, draw); break;
                case MgWhitelist: y = MgDrawWhitelist(r, y, d, me, draw); break;
                case MgStaff: y = MgDrawStaff(r, y, d, me, draw); break;
                case MgMods: y = MgDrawMods(r, y, d, me, draw); break;
            }
            // The returned height is the space used plus 12 px of bottom padding; an unknown page
            // id yields just the padding.
            return y - r.y + 12 * s;
        }

        // ---- 组件 ----

        static float MgTitle(Rect r, float y, string text, bool draw)
        {
            float s = _scale;
            // The title adds 8 px of space above, a 24 px label and a divider at least one pixel
            // high, for a total advance of 40 px before scaling.
            y += 8 * s;
            if (draw)
            {
                Label(new Rect(r.x, y, r.width, 24 * s), text, _sName);
                Fill(new Rect(r.x, y + 25 * s, r.width, Mathf.Max(1f, s)), _texLine);
            }
            return y + 32 * s;
        }

        static float MgText(Rect r, float y, string text, GUIStyle style, bool draw)
        {
            // The height is measured at the full rect width, so the wrapped text and the reserved
            // space match, with 6 px of gap after.
            float h = HeightOf(text, style, r.width);
            if (draw) Label(new Rect(r.x, y, r.width, h), text, style);
            return y + h + 6 * _scale;
        }

        static float MgWarn(Rect r, float y, string text, bool draw)
        {
            // The text is wrapped inside 12 px padding on each side, and the orange-framed card
            // adds 8 px of gap below it.
            float s = _scale, pad = 12 * s;
            float h = HeightOf(text, _sBox, r.width - pad * 2f);
            if (draw)
            {
                Rect card = new Rect(r.x, y, r.width, h + pad * 2f);
                Fill(card, _texCard);
                Frame(card, 2f, _texOrange);
                Label(new Rect(card.x + pad, card.y + pad, card.width - pad * 2f, h), text, _sBox);
            }
            return y + h + pad * 2f + 8 * s;
        }

        static string MgField(Rect f, string value, string control, string placeholder, int max, bool draw)
        {
            // During the measuring pass the value is returned untouched; callers advance y
            // themselves.
            if (!draw) return value;
            Fill(f, _texBox);
            Frame(f, 1f, _texLine);
            // Naming the control lets the focus check below tell whether this field is being typed
            // in.
            GUI.SetNextControlName(control);
            value = GUI.TextField(new Rect(f.x + 8 * _scale, f.y + 6 * _scale, f.width - 16 * _scale, f.height - 10 * _scale),
                value ?? "", max, _sField);
            // The placeholder appears only while the field is empty and unfocused.
            if (string.IsNullOrEmpty(value) && GUI.GetNameOfFocusedControl() != control)
                Label(new Rect(f.x + 10 * _scale, f.y + 7 * _scale, f.width - 20 * _scale, 22 * _scale), placeholder, _sMeta);
            return value;
        }

        static Rect MgRow(Rect r, float y, string main, string sub, string tag, bool draw, out float next)
        {
            float s = _scale, h = 44 * s;
            Rect row = new Rect(r.x, y, r.width, h);
            if (draw)
            {
                Fill(row, _texCard);
                Frame(row, 1f, _texLine);
                float x = row.x + 10 * s;
                Vector2 nm = Measure(main, _sBox);
                // The name label is capped at 45% of the row so the role tag placed after it stays
                // on the row.
                Label(new Rect(x, row.y + 4 * s, Mathf.Min(nm.x + 2f, row.width * 0.45f), 20 * s), main, _sBox);
                if (!string.IsNullOrEmpty(tag))
                    Label(new Rect(x + Mathf.Min(nm.x + 2f, row.width * 0.45f) + 8 * s, row.y + 5 * s, row.width * 0.3f, 20 * s),
                        tag, _sGold);
                Label(new Rect(x, row.y + 24 * s, row.width * 0.6f, 18 * s), sub, _sMeta);
            }
            // Rows are a fixed 44 px plus 4 px of gap, and the rect is returned even when not
            // drawing so callers can place buttons.
            next = y + h + 4 * _scale;
            return row;
        }

        static bool MgRowButton(Rect row, int indexFromRight, string text, int kind, bool enabled)
        {
            float s = _scale, bw = 112 * s, bh = 30 * s, gap = 8 * s;
            // Buttons line up from the right edge, and index 0 is the rightmost. With xMax 800 at
            // scale 1, index 0 starts at 680 and index 1 at 560.
            Rect b = new Rect(row.xMax - 8 * s - (indexFromRight + 1) * bw - indexFromRight * gap,
                row.y + (row.height - bh) * 0.5f, bw, bh);
            return Button(b, text, kind, enabled);
        }

        // 二次确认：5 秒内再点同一按钮才生效
        static bool MgConfirmed(string key)
        {
            // A second click on the same key within 5 unscaled seconds confirms it and clears the
            // arm. Any other key re-arms for itself and replaces the previous one.
            if (_mgConfirm == key && Time.unscaledTime < _mgConfirmUntil)
            {
                _mgConfirm = null;
                return true;
            }
            _mgConfirm = key;
            _mgConfirmUntil = Time.unscaledTime + 5f;
            Toast(Translation.T("mg_click_again"), 0);
            return false;
        }

        static string MgArmedText(string key, string text)
        {
            // While a key is armed, its button shows the confirm label instead of its normal text.
            return _mgConfirm == key && Time.unscaledTime < _mgConfirmUntil ? Translation.T("mg_confirm") : text;
        }

        static string RoleName(int role)
        {
            switch (role)
            {
                case 3: return Translation.T("mg_role_master");
                case 2: return Translation.T("mg_role_admin");
                case 1: return Translation.T("mg_role_mod");
                // Role 0 and unknown values give an empty string, which MgRow treats as no tag.
                default: return "";
            }
        }

        static string MgName(MgEntry e)
        {
            return string.IsNullOrEmpty(e.Name) ? Translation.T("mg_unknown_name") : e.Name;
        }

        static bool CanKick(MgRole me, int target)
        {
            // Master can kick anyone, Admin anyone except role 3, and Moderator only role 0; no
            // other role can kick.
            if (me == MgRole.Master) return true;
            if (me == MgRole.Admin) return target != 3;
            if (me == MgRole.Moderator) return target == 0;
            return false;
        }

        static bool CanBan(MgRole me, int target)
        {
            // Only Master, or Admin against a target other than role 3, may ban; moderators cannot
            // ban.
            if (me == MgRole.Master) return true;
            return me == MgRole.Admin && target != 3;
        }

        static float MgDrawPlayers(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            float s = _scale;
            y = MgText(r, y, Translation.T("mg_your_role", RoleName(d.Role)), _sGold, draw);
            if (draw) Label(new Rect(r.x, y, r.width, 20 * s), Translation.T("mg_reason_label"), _sMeta);
            y += 22 * s;
            // The reason is kept in a static field so it persists across frames and is sent with
            // kicks and bans.
            _mgReason = MgField(new Rect(r.x, y, r.width, 34 * s), _mgReason, "UQ_MgReason", Translation.T("mg_reason_hint"), 200, draw);
            y += 42 * s;
            // A reason made only of whitespace counts as missing and disables kick and ban.
            bool hasReason = !string.IsNullOrEmpty(_mgReason) && _mgReason.Trim().Length > 0;

            y = MgTitle(r, y, Translation.T("mg_online", d.Online.Count), draw);
            if (d.Online.Count == 0) y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Online.Count; i++)
            {
                MgEntry e = d.Online[i];
                float ny;
                Rect row = MgRow(r, y, MgName(e), e.Id, RoleName(e.Role), draw, out ny);
                if (draw)
                {
                    int slot = 0;
                    // The ban button takes slot 0 only for role 2 and above, which pushes kick to
                    // slot 1. Because && short-circuits, MgConfirmed runs only after a click.
                    // Action 2 bans and action 1 kicks.
                    if ((int)role >= 2 && MgRowButton(row, slot++, MgArmedText("ban" + e.Id, Translation.T("mg_ban")),
                            3, hasReason && CanBan(role, e.Role)) && MgConfirmed("ban" + e.Id))
                        Management.Do(2, e.Id, _mgReason);
                    if (MgRowButton(row, slot, Translation.T("mg_kick"), 0, hasReason && CanKick(role, e.Role)))
                        Management.Do(1, e.Id, _mgReason);
                }
                y = ny;
            }
            // The hint explaining the disabled buttons is shown only when there are players to act
            // on.
            if (!hasReason && d.Online.Count > 0) y = MgText(r, y, Translation.T("mg_reason_needed"), _sMeta, draw);

            // Roles below Admin stop here and never see ban-by-ID, recent players, the ban list or
            // the log.
            if ((int)role < 2) return y;
            y = MgTitle(r, y, Translation.T("mg_ban_id"), draw);
            float bw = 150 * _scale;
            _mgBanId = MgField(new Rect(r.x, y, r.width - bw - 10 * _scale, 34 * _scale), _mgBanId, "UQ_MgBanId",
                Translation.T("mg_id_hint"), 64, draw);
            if (draw && Button(new Rect(r.xMax - bw, y, bw, 34 * _scale), MgArmedText("banid", Translation.T("mg_ban")), 3,
                    hasReason && !string.IsNullOrEmpty(_mgBanId)) && MgConfirmed("banid"))
            {
                // The typed ID is trimmed before it is sent, and the field is cleared only after a
                // confirmed send.
                Management.Do(2, _mgBanId.Trim(), _mgReason);
                _mgBanId = "";
            }
            y += 42 * _scale;

            y = MgTitle(r, y, Translation.T("mg_recent", d.Recent.Count), draw);
            if (d.Recent.Count == 0) y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Recent.Count; i++)
            {
                MgEntry e = d.Recent[i];
                float ny;
                // Recent rows show the ID followed by the entry's Extra text.
                Rect row = MgRow(r, y, MgName(e), e.Id + "   ·   " + e.Extra, RoleName(e.Role), draw, out ny);
                if (draw && MgRowButton(row, 0, MgArmedText("banr" + e.Id, Translation.T("mg_ban")), 3,
                        hasReason && CanBan(role, e.Role)) && MgConfirmed("banr" + e.Id))
                    Management.Do(2, e.Id, _mgReason);
                y = ny;
            }

            y = MgTitle(r, y, Translation.T("mg_banned_list", d.Banned.Count), draw);
            if (d.Banned.Count == 0) y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Banned.Count; i++)
            {
                MgEntry e = d.Banned[i];
                float ny;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out ny);
                // Unbanning (action 3) needs neither confirmation nor a reason.
                if (draw && MgRowButton(row, 0, Translation.T("mg_unban"), 2, true))
                    Management.Do(3, e.Id, "");
                y = ny;
            }

            y = MgTitle(r, y, Translation.T("mg_log"), draw);
            if (d.Log.Count == 0) y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Log.Count; i++) y = MgText(r, y, d.Log[i], _sMeta, draw);
            return y;
        }

        static float MgDrawWhitelist(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            float s = _scale;
            bool empty = d.Whitelist.Count == 0;
            // A non-empty whitelist is shown in the ok style with its count.
            y = MgText(r, y, empty ? Translation.T("") : Translation.T("mg_wl_on", d.Whitelist.Count),
                empty ? _sMeta : _sOk, draw);
            if (empty) y = MgWarn(r, y, Translation.T("mg_wl_warning"), draw);

            float button = 150 * s, gap = 10 * s;
            // The space left after the button and two gaps is split 55/45. For width 800 at scale
            // 1: 630 remains, the ID gets 346.5 and the nickname 283.5.
            float idW = (r.width - button - gap * 2f) * 0.55f, nickW = r.width - button - gap * 2f - idW;
            _mgWlId = MgField(new Rect(r.x, y, idW, 34 * s), _mgWlId, "UQ_MgWlId", Translation.T("mg_id_hint"), 64, draw);
            _mgWlName = MgField(new Rect(r.x + idW + gap, y, nickW, 34 * s), _mgWlName, "UQ_MgWlName",
                Translation.T("mg_nick_hint"), 40, draw);
            // The armed label is used only while the list is empty, because only then does the add
            // need confirmation.
            if (draw && Button(new Rect(r.xMax - button, y, button, 34 * s), empty ? MgArmedText("wladd", Translation.T("mg_add")) : Translation.T("mg_add"),
                    1, !string.IsNullOrEmpty(_mgWlId)))
            {
                if (!empty || MgConfirmed("wladd"))   // 白名单为空时添加首个 ID 会启用白名单，先请求确认
                {
                    Management.Do(4, _mgWlId.Trim(), _mgWlName);
                    _mgWlId = "";
                    _mgWlName = "";
                }
            }
            y += 44 * s;

            float half = (r.width - gap) * 0.5f;
            // Action 5 needs someone online and asks for confirmation only when the list is empty.
            if (draw && Button(new Rect(r.x, y, half, 34 * s), empty ? MgArmedText("wlall", Translation.T("")) : Translation.T(""),
                    0, d.Online.Count > 0))
                if (!empty || MgConfirmed("wlall")) Management.Do(5, "", "");
            // Clearing the whole list (action 7) is allowed only for Master on a non-empty list
            // and always needs confirmation.
            if (draw && Button(new Rect(r.x + half + gap, y, half, 34 * s),
                    MgArmedText("wlclear", Translation.T("mg_wl_clear")), 3,
                    role == MgRole.Master && !empty) && MgConfirmed("wlclear"))
                Management.Do(7, "", "");
            y += 42 * s;
            if (role != MgRole.Master) y = MgText(r, y, Translation.T("mg_wl_clear_master"), _sMeta, draw);

            y = MgTitle(r, y, Translation.T("mg_wl_list", d.Whitelist.Count), draw);
            for (int i = 0; i < d.Whitelist.Count; i++)
            {
                MgEntry e = d.Whitelist[i];
                float ny;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out ny);
                // Each removal (action 6) is confirmed per ID through its own "wlrm" key.
                if (draw && MgRowButton(row, 0, MgArmedText("wlrm" + e.Id, Translation.T("mg_remove")), 3, true)
                    && MgConfirmed("wlrm" + e.Id)) Management.Do(6, e.Id, "");
                y = ny;
            }
            return y;
        }

        static float MgDrawStaff(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            float s = _scale;
            // Every role other than Master gets the admin line.
            y = MgText(r, y, role == MgRole.Master ? Translation.T("mg_you_master") : Translation.T("mg_you_admin"),
                _sGold, draw);
            // The admin list can be edited only by Master, and only while the server reports
            // AdminManage.
            bool editAdmins = role == MgRole.Master && d.AdminManage;

            y = MgTitle(r, y, Translation.T("mg_admins", d.Admins.Count), draw);
            if (!editAdmins) y = MgText(r, y, Translation.T(role == MgRole.Master ? "mg_admins_off" : "mg_admins_master_only"), _sMeta, draw);
            for (int i = 0; i < d.Admins.Count; i++)
            {
                MgEntry e = d.Admins[i];
                float ny;
                // The role-3 entry is tagged as master and gets no remove button below.
                Rect row = MgRow(r, y, MgName(e), e.Id, e.Role == 3 ? Translation.T("mg_role_master") : null,
                    draw, out ny);
                // Action 9 removes an admin; the button stays visible but disabled when editing is
                // off.
                if (draw && e.Role != 3 && MgRowButton(row, 0, MgArmedText("adrm" + e.Id, Translation.T("mg_remove")), 3, editAdmins)
                    && MgConfirmed("adrm" + e.Id))
                    Management.Do(9, e.Id, "");
                y = ny;
            }
            y = MgAddLine(r, y, ref _mgAdminId, ref _mgAdminName, "UQ_MgAdId", "UQ_MgAdName",
                Translation.T("mg_add_admin"), editAdmins, 8, draw);

            y = MgTitle(r, y, Translation.T("mg_mods_staff", d.Moderators.Count), draw);
            y = MgText(r, y, Translation.T("mg_mods_staff_info"), _sMeta, draw);
            for (int i = 0; i < d.Moderators.Count; i++)
            {
                MgEntry e = d.Moderators[i];
                float ny;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out ny);
                // Moderators can be removed (action 11) by Admin or Master.
                if (draw && MgRowButton(row, 0, MgArmedText("mdrm" + e.Id, Translation.T("mg_remove")), 3, (int)role >= 2)
                    && MgConfirmed("mdrm" + e.Id))
                    Management.Do(11, e.Id, "");
                y = ny;
            }
            y = MgAddLine(r, y, ref _mgModId, ref _mgModName, "UQ_MgMdId", "UQ_MgMdName",
                Translation.T("mg_add_mod"), (int)role >= 2, 10, draw);
            return y;
        }

        /// <summary>
        /// The id and name are ref fields so the typed text lives in the caller's static fields
        /// between frames.
        /// </summary>
        static float MgAddLine(Rect r, float y, ref string id, ref string name, string idCtrl, string nameCtrl,
            string button, bool enabled, int action, bool draw)
        {
            float s = _scale, bw = 190 * s, gap = 10 * s;
            float idW = (r.width - bw - gap * 2f) * 0.55f, nickW = r.width - bw - gap * 2f - idW;
            y += 4 * s;
            id = MgField(new Rect(r.x, y, idW, 34 * s), id, idCtrl, Translation.T("mg_id_hint"), 64, draw);
            name = MgField(new Rect(r.x + idW + gap, y, nickW, 34 * s), name, nameCtrl, Translation.T("mg_nick_hint"), 40, draw);
            // The button needs a non-empty ID; the ID is trimmed, the name is sent as typed, and
            // both are cleared after sending.
            if (draw && Button(new Rect(r.xMax - bw, y, bw, 34 * s), button, 1, enabled && !string.IsNullOrEmpty(id)))
            {
                Management.Do(action, id.Trim(), name);
                id = "";
                name = "";
            }
            // With the 4 px lead-in, the line advances y by 48 px before scaling.
            return y + 44 * s;
        }

        static float MgDrawMods(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            y = MgText(r, y, Translation.T("mg_mods_info"), _sMeta, draw);
            // These ID sets are edited in place below and written back to config as ';'-joined
            // strings through Commit.
            HashSet<string> optional = Management.GuidSet(Cfg.MgOptionalMods);
            HashSet<string> admins = Management.GuidSet(Cfg.MgAdminMods);
            y = MgTitle(r, y, Translation.T("mg_server_mods", d.Mods.Count), draw);
            for (int i = 0; i < d.Mods.Count; i++)
            {
                MgEntry e = d.Mods[i];
                float ny;
                // 标签写明这一项的效果；管理者标记优先于可选标记
                bool optionalMod = optional.Contains(e.Id), admin = admins.Contains(e.Id);
                // A mod marked as both admin and optional is labelled admin.
                string tag = admin ? Translation.T("mg_tag_admin") : optionalMod ? Translation.T("mg_tag_optional") : Translation.T("mg_tag_required");
                // Extra is shown as the mod's version.
                Rect row = MgRow(r, y, e.Name + "  v" + e.Extra, e.Id, tag, draw, out ny);
                // 本模组自身永远必需，不能设为可选或管理者
                if (draw)
                {
                    // Slot 0 toggles the admin mark and slot 1 toggles the optional mark. Style 2
                    // shows the mark as active, and both are disabled below Admin role and for the
                    // hard-coded ID.
                    if (MgRowButton(row, 0, Translation.T("mg_btn_admin"), admin ? 2 : 0,
                        (int)role >= 2 && e.Id != "Cynotix.UltimateQOL"))
                    {
                        if (admin) admins.Remove(e.Id); else admins.Add(e.Id);
                        Commit(Cfg.MgAdminMods, string.Join(";", new List<string>(admins).ToArray()));
                    }
                    if (MgRowButton(row, 1, Translation.T("mg_btn_optional"), optionalMod ? 2 : 0,
                        (int)role >= 2 && e.Id != "Cynotix.UltimateQOL"))
                    {
                        if (optionalMod) optional.Remove(e.Id); else optional.Add(e.Id);
                        Commit(Cfg.MgOptionalMods, string.Join(";", new List<string>(optional).ToArray()));
                    }
                }
                y = ny;
            }
            y = MgTitle(r, y, Translation.T("mg_server_patchers", d.Patchers.Count), draw);
            if (d.Patchers.Count == 0) y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Patchers.Count; i++)
            {
                float ny;
                // Patcher rows have no buttons, and an empty Extra shows no version.
                MgRow(r, y, d.Patchers[i].Id,
                    string.IsNullOrEmpty(d.Patchers[i].Extra) ? "" : "v" + d.Patchers[i].Extra, null, draw, out ny);
                y = ny;
            }
            return y;
        }

        // ---- 面板状态 ----

        static List<PanelPage> View => _viewer ? ViewerPages : Pages;
        internal static bool Capturing => _capture != null;
        /// <summary>
        /// The panel counts as open only while the component instance still exists.
        /// </summary>
        internal static bool IsOpen => _open && Instance != null;

        // ---- 生命周期 ----

        internal static void Ensure(GameObject host)
        {
            // Calling this again does nothing; Open and RequestOpen rely on Instance existing.
            if (Instance != null) return;
            Instance = host.AddComponent<ConfigPanel>();
            // The component starts disabled, and turning off useGUILayout skips Unity's layout
            // pass for OnGUI.
            Instance.useGUILayout = false;
            Instance.enabled = false;
            ConfigSync.OnReply = OnReply;
            ConfigSync.OnSnapshot = OnSnapshot;
        }

        internal static string RequestOpen()
        {
            // Each return value is a message for the caller to show; null means the panel opened
            // or a request is pending.
            if (Player.m_localPlayer == null || ZNet.instance == null) return Translation.T("console_no_world");
            if (ConfigSync.IsRemoteClient && !ConfigSync.ServerHasMod)
            {
                // A hello is sent again so the server's mod presence can be re-detected before the
                // next try.
                ConfigSync.SendHello();
                return Translation.T("console_server_no_mod");
            }
            if (ConfigSync.LocalCanEdit)
            {
                Open();
                return null;
            }
            // Without edit rights, the open waits for a server snapshot. The component is enabled
            // so Update can enforce the 6 second timeout.
            _openWhenAllowed = true;
            _openRequestedAt = Time.unscaledTime;
            if (Instance != null) Instance.enabled = true;
            ConfigSync.SendHello();
            return null;
        }

        // 收到快照后打开等待中的面板
        static void OnSnapshot()
        {
            // A snapshot opens the panel only if an open was requested; Open itself decides
            // between edit and viewer mode.
            if (!_openWhenAllowed) return;
            _openWhenAllowed = false;
            Open();
        }

        internal static void Open()
        {
            if (Instance == null || Player.m_localPlayer == null) return;
            // Reopening an open panel is ignored, so its state is not reset.
            if (_open) return;
            try
            {
                Translation.Refresh();
                _integrationWanted = true;
                // If pages were built without integration entries, they are cleared and rebuilt
                // together with the field-name index.
                if (Pages.Count > 0 && _integrationWanted != _integrationBuilt)
                {
                    Pages.Clear();
                    ByFieldName.Clear();   // 清页面时同步清索引
                    _pageIndex = 0;
                }
                BuildModel();
                ResolvePageData();
                _viewer = !ConfigSync.LocalCanEdit;
                if (_viewer)
                {
                    // The current page is kept if it is visible to the viewer, otherwise the first
                    // is used. If Pages[5] is ViewerPages[2], the index becomes 2; a page not in
                    // the list gives -1, which Max turns into 0.
                    int opened = _pageIndex;
                    ViewerPages.Clear();
                    for (int i = 0; i < Pages.Count; i++)
                        if (Pages[i].Public || Pages[i].Staff && Management.LocalIsStaff) ViewerPages.Add(Pages[i]);
                    // With nothing visible, the panel is not opened at all.
                    if (ViewerPages.Count == 0)
                    {
                        _viewer = false;
                        GameAccess.Center(Translation.T("console_not_admin"));
                        return;
                    }
                    _pageIndex = opened >= 0 && opened < Pages.Count ? Math.Max(0, ViewerPages.IndexOf(Pages[opened])) : 0;
                }
                _open = true;
                _openedAt = Time.unscaledTime;
                _scroll = 0f;
                _dragCard = null;
                _capture = null;
                _focused = null;
                FieldText.Clear();
                Pending.Clear();
                ResetSearch();   // 打开时清搜索
                _toast = "";
                // The opening resets scroll, drag, capture, focus, typed field text, pending
                // requests, search and toast.
                _localVersion++;
                // The index is clamped again because View may have changed with viewer mode.
                if (_pageIndex < 0 || _pageIndex >= View.Count) _pageIndex = 0;
                Instance.enabled = true;
                ResetFocus();
                // 把背包和聊天收掉
                try
                {
                    // Each hide is wrapped separately so a failure there cannot stop the panel
                    // from opening.
                    if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();
                }
                catch { }
                try
                {
                    if (Console.instance != null && Console.IsVisible()) Console.instance.m_chatWindow.gameObject.SetActive(false);
                }
                catch { }
            }
            catch (Exception e)
            {
                // Any failure while opening is logged, and Close resets the partial state.
                Plugin.Warn("The settings panel could not open: " + e);
                Close();
            }
        }

        internal static void Close()
        {
            // Close leaves the Pending requests and the toast in place; the next Open clears them.
            _open = false;
            ResetSearch();
            _dragCard = null;
            _capture = null;
            _focused = null;
            FieldText.Clear();
            ResetFocus();   // 关闭时清掉残留的键盘焦点
            if (Instance != null) Instance.enabled = false;
        }

        static void ResetFocus()
        {
            try
            {
                // Clearing keyboard and hot control stops a text field from keeping input focus
                // after the panel goes away.
                GUIUtility.keyboardControl = 0;
                GUIUtility.hotControl = 0;
            }
            catch { }
        }

        void Update()
        {
            // A requested open with no snapshot after 6 seconds is dropped with a message.
            if (_openWhenAllowed && Time.unscaledTime - _openRequestedAt > 6f)
            {
                _openWhenAllowed = false;
                GameAccess.Center(Translation.T("console_no_answer"));
            }
            if (!_open)
            {
                // When nothing is open or pending, the component disables itself so Update stops
                // running.
                if (!_openWhenAllowed) enabled = false;
            }
            else
            {
                if (_openAfterClose != null)
                {
                    // 先关闭面板再打开集成页
                    IntegrationEntry pending = _openAfterClose;
                    _openAfterClose = null;
                    Close();
                    if (!IntegrationHub.Open(pending, ConfigSync.LocalCanEdit))
                        GameAccess.Center(Translation.T("ig_failed", pending.Name));
                    return;
                }
                // Animal pages are rebuilt only in edit mode.
                if (_animalDirty && !_viewer) RebuildAnimalPages();
                Player local = Player.m_localPlayer;
                // The panel closes as soon as the player is gone or dead or the network object is
                // missing.
                if (local == null || local.IsDead() || ZNet.instance == null)
                {
                    Close();
                    return;
                }
                // An editor who loses edit rights while the panel is open is closed out with a
                // message.
                if (!_viewer && !ConfigSync.LocalCanEdit)
                {
                    Close();
                    GameAccess.Center(Translation.T("console_not_admin"));
                    return;
                }
                // Pending maps request id to send time. Ids older than 10 seconds are collected
                // first, because the dictionary cannot change during foreach, and then removed
                // with a single toast.
                if (Pending.Count > 0)
                {
                    float now = Time.unscaledTime;
                    List<int> dead = null;
                    foreach (KeyValuePair<int, float> p in Pending)
                        if (now - p.Value > 10f)
                        {
                            if (dead == null) dead = new List<int>();
                            dead.Add(p.Key);
                        }
                    if (dead != null)
                    {
                        for (int i = 0; i < dead.Count; i++) Pending.Remove(dead[i]);
                        Toast(Translation.T("toast_no_answer"), 2);
                    }
                }
            }
        }

        // 服务器回执
        static void OnReply(int id, int status, string message)
        {
            // Replies for unknown ids, or ids already expired by Update, are ignored.
            if (!Pending.Remove(id)) return;
            // Status 0 means saved and 1 means not admin; any other value is reported as invalid.
            if (status == 0) Toast(Translation.T("toast_saved_server"), 1);
            else if (status == 1) Toast(Translation.T("toast_not_admin"), 2);
            else Toast(Translation.T("toast_invalid"), 2);
        }

        static void Toast(string text, int level)
        {
            // A new toast replaces the current one, lasts 5 unscaled seconds, and null text
            // becomes an empty string.
            _toast = text ?? "";
            _toastLevel = level;
            _toastUntil = Time.unscaledTime + 5f;
        }
    }
}
