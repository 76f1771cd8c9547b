/*
 * Builds the management and mod-conflict screens of the config panel with immediate-mode GUI
 * calls. Each Mg drawing method takes a Rect and a running y, lays out its rows top to bottom and
 * returns the y below its last element. With draw false they only measure, so the same code yields
 * the total height. The player, whitelist, staff and mod sections read an MgData snapshot and the
 * caller's MgRole, disable buttons the role may not use, and send a numeric action with an ID
 * through Management.Do. Destructive buttons need a second tap within five seconds, tracked in
 * shared static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // Fills _cfAreaText/_cfAreaH/_cfAreaState: one line per risky area,
        // then a grouped line with the low-risk areas and, if any area was
        // risky, a closing hint.
        private static void CfAreaLines(ModConflicts.ModEntry m, float width)
        {
            // The three lists are parallel shared statics, so they are cleared first. Otherwise
            // the previous mod's lines would leak into this card, including when the mod is
            // compatible and nothing new is added.
            _cfAreaText.Clear();
            _cfAreaH.Clear();
            _cfAreaState.Clear();
            if (m.Compatible)
                return;

            bool risky = false;
            System.Text.StringBuilder low = null;
            // Areas are walked in AreaOrder, but risk and keys are looked up by the area value
            // itself, so AreaRisk and AreaKeys must be indexable by every value in AreaOrder.
            for (int i = 0; i < m.AreaOrder.Count; i++)
            {
                int area = m.AreaOrder[i];
                int risk = m.AreaRisk[area];
                string name = Translation.T(ModConflicts.AreaKeys[area]);
                // Risk 1 or more gets its own line with help text, and the risk is kept as that
                // line's state for the dot colour and box style. Anything below 1 is only
                // collected into the grouped line.
                if (risk >= 1)
                {
                    risky = true;
                    CfAreaAdd(name + " — " + Translation.T(ModConflicts.AreaKeys[area] + "_help"), risk, width);
                }
                else
                {
                    // The builder is created lazily: the first low area starts it and later ones
                    // are joined with a middle dot, so areas A and B give "A · B".
                    if (low == null)
                        low = new System.Text.StringBuilder();
                    else
                        low.Append(" · ");
                    low.Append(name);
                }
            }
            // The grouped line and the closing hint use state -1, which the drawing loop treats as
            // no colour dot and meta style.
            if (low != null)
                CfAreaAdd(Translation.T("cf_areas_low", low.ToString()), -1, width);
            if (risky)
                CfAreaAdd(Translation.T("cf_keep_one"), -1, width);
        }

        private static void CfAreaAdd(string text, int state, float width)
        {
            _cfAreaText.Add(text);
            _cfAreaState.Add(state);
            // Height is measured with the same style the line will be drawn in (box style for
            // state 1 and above). It never drops below 18 scaled px, so one-line entries keep a
            // stable height.
            _cfAreaH.Add(Mathf.Max(18f * _scale,
                HeightOf(text, state >= 1 ? _sBox : _sMeta, width)));
        }

        private static string CfRiskyNames(System.Collections.Generic.List<ModConflicts.ModEntry> list)
        {
            System.Text.StringBuilder sb = null;
            foreach (ModConflicts.ModEntry m in list)
            {
                // A mod is named only when it is not compatible and either its overall risk is 2
                // or it uses the same slots.
                if (m.Compatible || (m.Risk < 2 && !m.SameSlots))
                    continue;
                if (sb == null)
                    sb = new System.Text.StringBuilder();
                else
                    sb.Append(", ");
                sb.Append(m.Name);
            }
            // Returns null rather than an empty string when no mod qualifies, and the caller uses
            // that to skip the warning line.
            return sb == null ? null : sb.ToString();
        }

        // Per-mod cards: name, file and verdict first, then one line per area
        // and per shared method with its own colour and the risk on the right.
        private static float MgDrawConflicts(Rect r, float y, bool draw)
        {
            float k = _scale;
            CfStyles();
            var entries = ModConflicts.Get();

            float bw = 150f * k;
            float bh = 32f * k;
            float topY = y;
            // The refresh button exists only in the draw pass. After a refresh the entries are
            // fetched again, so the rest of this pass lays out the new list.
            if (draw && Button(new Rect(r.xMax - bw, y, bw, bh), Translation.T("cf_refresh"), ButtonKind.Plain, true))
            {
                ModConflicts.Refresh();
                entries = ModConflicts.Get();
            }
            string summary = entries.Count == 0
                ? Translation.T("cf_none")
                : Translation.T("cf_summary", entries.Count, ModConflicts.SharedTotal);
            // The summary wraps in the width left of the refresh button. MgText ignores the rect's
            // y and uses the y argument, here 4 px lower for alignment with the button text.
            y = MgText(new Rect(r.x, y, r.width - bw - 12f * k, 0f), y + 4f * k, summary,
                entries.Count == 0 ? _sOk : _sGold, draw);
            // The next element starts below whichever is taller: the summary text, or the button
            // plus an 8 px gap.
            y = Mathf.Max(y, topY + bh + 8f * k);

            string worst = CfRiskyNames(entries);
            if (worst != null)
                y = MgText(new Rect(r.x, y, r.width, 0f), y, Translation.T("cf_top_high", worst), _sError, draw) + 8f * k;

            // Left colour stripe + right message on every line.
            Texture2D[] tex = { _texGreen, _texOrange, _texRed };
            float pad = 10f * k;
            float row = 20f * k;
            float tag = 96f * k;
            foreach (ModConflicts.ModEntry m in entries)
            {
                // The version is appended only when non-empty, so name "X" with version "1.2"
                // gives "X  v1.2".
                string name = m.Name + (m.Version.Length > 0 ? "  v" + m.Version : "");
                string file = Translation.T("cf_mod_sub", m.Items.Count, m.File.Length > 0 ? m.File : "?");
                // SameSlots takes priority over Compatible, which takes priority over the three
                // risk levels.
                string verdict = m.SameSlots ? Translation.T("cf_same_slots")
                    : m.Compatible ? Translation.T("cf_compatible")
                    : Translation.T(m.Risk == 2 ? "cf_rec_high"
                        : m.Risk == 1 ? "cf_rec_mid" : "cf_rec_low");
                GUIStyle vs = m.SameSlots ? _sGold : (m.Compatible ? _sOk : _sMeta);

                float tw = r.width - pad * 2f - 8f * k;
                float th = HeightOf(verdict, vs, tw);
                // At most ten shared methods are listed per card; any beyond that collapse into
                // one "more" line.
                int shown = Mathf.Min(m.Items.Count, 10);

                // Area lines are built before the card height is known, because their wrapped
                // heights feed into it. The width leaves 16 px for the colour dot.
                CfAreaLines(m, tw - 16f * k);
                float areaH = 0f;
                for (int k2 = 0; k2 < _cfAreaText.Count; k2++)
                    areaH += _cfAreaH[k2] + 4f * k;
                if (_cfAreaText.Count > 0)
                    areaH += 4f * k;

                // This sum must match exactly what the draw branch advances. At scale 1, with an
                // 18 px verdict, no areas and 3 items: 10+24+18+18+6+0+60+0+10 = 146.
                float ch = pad + 24f * k + 18f * k + th + 6f * k + areaH + shown * row
                    + (m.Items.Count > shown ? row : 0f) + pad;

                if (draw)
                {
                    Rect card = new Rect(r.x, y, r.width, ch);
                    Fill(card, _texCard);
                    Frame(card, 1f, _texLine);
                    // The 6 px stripe colour follows the mod's risk, clamped to 0..2 so
                    // out-of-range values still pick green or red.
                    Fill(new Rect(card.x, card.y, 6f * k, card.height), tex[Mathf.Clamp(m.Risk, 0, 2)]);

                    float x = card.x + pad + 8f * k;
                    float cy = card.y + pad;
                    Label(new Rect(x, cy, tw - tag, 24f * k), name, _sName);
                    Label(new Rect(card.xMax - pad - tag, cy + 2f * k, tag, 20f * k),
                        CfRiskText(m.Risk), _sCfTag[Mathf.Clamp(m.Risk, 0, 2)]);
                    cy += 24f * k;
                    Label(new Rect(x, cy, tw, 18f * k), file, _sMeta);
                    cy += 18f * k;
                    Label(new Rect(x, cy, tw, th), verdict, vs);
                    cy += th + 6f * k;

                    for (int i = 0; i < _cfAreaText.Count; i++)
                    {
                        int st = _cfAreaState[i];
                        // Lines with state -1 get no dot. The dot texture index is clamped the
                        // same way as the stripe.
                        if (st >= 0)
                            Fill(new Rect(x + 2f * k, cy + 5f * k, 8f * k, 8f * k),
                                tex[Mathf.Clamp(st, 0, 2)]);
                        Label(new Rect(x + 16f * k, cy, tw - 16f * k, _cfAreaH[i]),
                            _cfAreaText[i], st >= 1 ? _sBox : _sMeta);
                        cy += _cfAreaH[i] + 4f * k;
                    }
                    if (_cfAreaText.Count > 0)
                        cy += 4f * k;

                    for (int i = 0; i < shown; i++)
                    {
                        ModConflicts.Shared it = m.Items[i];
                        // Only risky items get an explanation suffix. With risk 0, why stays empty
                        // and no separator is appended.
                        string why = it.Risk > 0 ? CfWhy(it) : "";
                        string line = "• " + it.Method + "  →  " + Translation.T("cf_ours", it.Ours)
                            + (why.Length > 0 ? "   · " + why : "");
                        Label(new Rect(x, cy, tw - tag - 6f * k, row), line, _sCfLine);
                        Label(new Rect(card.xMax - pad - tag, cy, tag, row),
                            CfRiskText(it.Risk), _sCfTag[Mathf.Clamp(it.Risk, 0, 2)]);
                        cy += row;
                    }
                    if (m.Items.Count > shown)
                        Label(new Rect(x, cy, tw, row), Translation.T("cf_more", m.Items.Count - shown), _sCfLine);
                }
                // The advance happens in both passes, so the measured total matches the drawn one.
                y += ch + 8f * k;
            }
            return y;
        }

        private static float MgTitle(Rect r, float y, string text, bool draw)
        {
            // Adds 8 px above the title. The underline sits 1 px below the 24 px label and is at
            // least 1 px thick at small scales, giving a total advance of 40 scaled px.
            y += 8f * _scale;
            if (draw)
            {
                Label(new Rect(r.x, y, r.width, 24f * _scale), text, _sName);
                Fill(new Rect(r.x, y + 25f * _scale, r.width, Mathf.Max(1f, _scale)), _texLine);
            }
            return y + 32f * _scale;
        }

        private static float MgText(Rect r, float y, string text, GUIStyle style, bool draw)
        {
            // Returns the y just below the wrapped text plus a 6 px gap. Only the rect's x and
            // width are used.
            float h = HeightOf(text, style, r.width);
            if (draw)
                Label(new Rect(r.x, y, r.width, h), text, style);
            return y + h + 6f * _scale;
        }

        private static float MgWarn(Rect r, float y, string text, bool draw)
        {
            float pad = 12f * _scale;
            // Text is measured in the width inside the padding so the box grows to fit. The 2 px
            // orange frame sets it apart from ordinary cards.
            float h = HeightOf(text, _sBox, r.width - pad * 2f);
            if (draw)
            {
                Rect box = new Rect(r.x, y, r.width, h + pad * 2f);
                Fill(box, _texCard);
                Frame(box, 2f, _texOrange);
                Label(new Rect(box.x + pad, box.y + pad, box.width - pad * 2f, h), text, _sBox);
            }
            return y + h + pad * 2f + 8f * _scale;
        }

        // Text field identical to the form fields, with an on-screen hint (IMGUI
        // has no placeholder).
        private static string MgField(Rect f, string value, string control,
            string placeholder, int max, bool draw)
        {
            // The measure pass creates no control and returns the value unchanged, so the field
            // keeps its contents between passes.
            if (!draw)
                return value;
            Fill(f, _texBox);
            Frame(f, 1f, _texLine);
            // Naming the control lets QolUi.FocusName() be compared against it, so the hint shows
            // only while the field is empty and not focused.
            GUI.SetNextControlName(control);
            // Null becomes an empty string before editing, and input is capped at max characters.
            value = GUI.TextField(new Rect(f.x + 8f * _scale, f.y + 6f * _scale,
                f.width - 16f * _scale, f.height - 10f * _scale), value ?? "", max, _sField);
            if (string.IsNullOrEmpty(value) && QolUi.FocusName() != control)
                Label(new Rect(f.x + 10f * _scale, f.y + 7f * _scale,
                    f.width - 20f * _scale, 22f * _scale), placeholder, _sMeta);
            return value;
        }

        // One entry: name, sub-line with file/ID, tag; returns the row rect for
        // its buttons (drawn by the caller in fixed order).
        private static Rect MgRow(Rect r, float y, string main, string sub, string tag, bool draw, out float next)
        {
            // Rows are a fixed 44 scaled px tall, with a 4 px gap reported through next. The
            // returned box is valid in the measure pass too.
            float h = 44f * _scale;
            Rect box = new Rect(r.x, y, r.width, h);
            if (draw)
            {
                Fill(box, _texCard);
                Frame(box, 1f, _texLine);
                float x = box.x + 10f * _scale;
                // Name width is its measured width capped at 45% of the row, so the tag follows a
                // short name closely. The sub-line gets 60%, leaving the right side for buttons.
                float nameW = Mathf.Min(Measure(main, _sBox).x + 2f, box.width * 0.45f);
                Label(new Rect(x, box.y + 4f * _scale, nameW, 20f * _scale), main, _sBox);
                if (!string.IsNullOrEmpty(tag))
                    Label(new Rect(x + nameW + 8f * _scale, box.y + 5f * _scale,
                        box.width * 0.30f, 20f * _scale), tag, _sGold);
                Label(new Rect(x, box.y + 24f * _scale, box.width * 0.6f, 18f * _scale), sub, _sMeta);
            }
            next = y + h + 4f * _scale;
            return box;
        }

        // Row button at the right edge: index 0 is the outermost one.
        private static bool MgRowButton(Rect row, int indexFromRight, string text, int kind, bool enabled)
        {
            float bw = 112f * _scale;
            float bh = 30f * _scale;
            float gap = 8f * _scale;
            // Buttons are 112 px wide with 8 px gaps, right-aligned 8 px in from the row edge and
            // centred vertically. At scale 1, index 1 starts at xMax - 8 - 224 - 8 = xMax - 240.
            Rect b = new Rect(row.xMax - 8f * _scale - (indexFromRight + 1) * bw
                - indexFromRight * gap, row.y + (row.height - bh) * 0.5f, bw, bh);
            return Button(b, text, kind, enabled);
        }

        private static bool MgConfirmed(string key)
        {
            // A second tap with the same key inside five seconds returns true and disarms. Any
            // other tap (a new key or an expired one) arms this key, restarts the window and shows
            // a toast, so only one key is armed at a time.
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

        private static string MgArmedText(string key, string text)
        {
            // Swaps the label for the confirm text while this key is armed, so the user sees which
            // button the next tap will fire.
            return _mgConfirm == key && Time.unscaledTime < _mgConfirmUntil
                ? Translation.T("mg_confirm") : text;
        }

        /// <summary>
        /// Role numbers other than 1 to 3 give an empty name, which MgRow treats as no tag.
        /// </summary>
        private static string RoleName(int role)
        {
            switch (role)
            {
                case 3: return Translation.T("mg_role_master");
                case 2: return Translation.T("mg_role_admin");
                case 1: return Translation.T("mg_role_mod");
                default: return "";
            }
        }

        private static string MgName(MgEntry e)
        {
            return string.IsNullOrEmpty(e.Name) ? Translation.T("mg_unknown_name") : e.Name;
        }

        /// <summary>
        /// A master may kick anyone, an admin anyone but role 3, and a moderator only role 0. Any
        /// other role may kick no one.
        /// </summary>
        private static bool CanKick(MgRole me, int target)
        {
            if (me == MgRole.Master)
                return true;
            if (me == MgRole.Admin)
                return target != 3;
            return me == MgRole.Moderator && target == 0;
        }

        /// <summary>
        /// Moderators and lower can never ban; admins can ban anyone except role 3.
        /// </summary>
        private static bool CanBan(MgRole me, int target)
        {
            if (me == MgRole.Master)
                return true;
            return me == MgRole.Admin && target != 3;
        }

        private static float MgDrawPlayers(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            float k = _scale;
            // The header text uses d.Role, while every permission check below uses the role
            // argument.
            y = MgText(r, y, Translation.T("mg_your_role", RoleName(d.Role)), _sGold, draw);
            if (draw)
                Label(new Rect(r.x, y, r.width, 20f * k), Translation.T("mg_reason_label"), _sMeta);
            // The label row takes 22 px and the field 34 px plus an 8 px gap. Both are advanced in
            // both passes.
            y += 22f * k;
            _mgReason = MgField(new Rect(r.x, y, r.width, 34f * k),
                _mgReason, "UQ_MgReason", Translation.T("mg_reason_hint"), 200, draw);
            y += 42f * k;
            // A reason made only of whitespace counts as missing, and every kick and ban button
            // below stays disabled without one.
            bool hasReason = !string.IsNullOrEmpty(_mgReason) && _mgReason.Trim().Length > 0;

            y = MgTitle(r, y, Translation.T("mg_online", d.Online.Count), draw);
            if (d.Online.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Online.Count; i++)
            {
                MgEntry e = d.Online[i];
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, RoleName(e.Role), draw, out next);
                if (draw)
                {
                    // btn counts slots from the right: with the ban button shown, kick takes slot
                    // 1; otherwise kick moves to slot 0.
                    int btn = 0;
                    if (role >= MgRole.Admin)
                    {
                        // Confirm keys combine an action prefix with the ID. Arming one player's
                        // ban therefore does not arm another player's, nor the same player's
                        // button in the recent list.
                        string text = MgArmedText("ban" + e.Id, Translation.T("mg_ban"));
                        // Only the second tap acts; the first tap warns.
                        if (MgRowButton(row, btn++, text, 3,
                            hasReason && CanBan(role, e.Role))
                            && MgConfirmed("ban" + e.Id))
                            Management.Do(2, e.Id, _mgReason);
                    }
                    // Kick sends action 1 on the first tap, with no confirm step.
                    if (MgRowButton(row, btn, Translation.T("mg_kick"), 0,
                        hasReason && CanKick(role, e.Role)))
                        Management.Do(1, e.Id, _mgReason);
                }
                y = next;
            }
            // The reason hint appears only when there is someone to act on.
            if (!hasReason && d.Online.Count > 0)
                y = MgText(r, y, Translation.T("mg_reason_needed"), _sMeta, draw);

            // Everything below is for admins and the master; moderators see only the online list.
            if (role < MgRole.Admin)
                return y;

            y = MgTitle(r, y, Translation.T("mg_ban_id"), draw);
            float bbw = 150f * k;
            _mgBanId = MgField(new Rect(r.x, y, r.width - bbw - 10f * k, 34f * k),
                _mgBanId, "UQ_MgBanId", Translation.T("mg_id_hint"), 64, draw);
            // Ban by ID needs a reason and a non-empty field, and a second tap. The ID is trimmed
            // before sending and the field is cleared afterwards.
            if (draw && Button(new Rect(r.xMax - bbw, y, bbw, 34f * k), MgArmedText("banid",
                Translation.T("mg_ban")), 3, hasReason && !string.IsNullOrEmpty(_mgBanId))
                && MgConfirmed("banid"))
            {
                Management.Do(2, _mgBanId.Trim(), _mgReason);
                _mgBanId = "";
            }
            y += 42f * k;

            y = MgTitle(r, y, Translation.T("mg_recent", d.Recent.Count), draw);
            if (d.Recent.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Recent.Count; i++)
            {
                MgEntry e = d.Recent[i];
                float next;
                // Recent rows show the ID followed by the entry's Extra text in the sub-line.
                Rect row = MgRow(r, y, MgName(e), e.Id + "   ·   " + e.Extra, RoleName(e.Role), draw, out next);
                if (draw && MgRowButton(row, 0, MgArmedText("banr" + e.Id,
                    Translation.T("mg_ban")), 3, hasReason && CanBan(role, e.Role))
                    && MgConfirmed("banr" + e.Id))
                    Management.Do(2, e.Id, _mgReason);
                y = next;
            }

            y = MgTitle(r, y, Translation.T("mg_banned_list", d.Banned.Count), draw);
            if (d.Banned.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Banned.Count; i++)
            {
                MgEntry e = d.Banned[i];
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out next);
                // Unban is enabled for everyone who reaches this section. It needs no reason (an
                // empty one is sent) and no confirm.
                if (draw && MgRowButton(row, 0, Translation.T("mg_unban"), 2, true))
                    Management.Do(3, e.Id, "");
                y = next;
            }

            y = MgTitle(r, y, Translation.T("mg_log"), draw);
            if (d.Log.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            // Each log line is wrapped text, so long entries grow the section height.
            for (int i = 0; i < d.Log.Count; i++)
                y = MgText(r, y, d.Log[i], _sMeta, draw);
            return y;
        }

        private static float MgDrawWhitelist(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            float k = _scale;
            // An empty whitelist is treated as open, and the warning box is shown only in that
            // case.
            bool open = d.Whitelist.Count == 0;
            y = MgText(r, y, open ? Translation.T("mg_wl_open")
                : Translation.T("mg_wl_on", d.Whitelist.Count), open ? _sMeta : _sOk, draw);
            if (open)
                y = MgWarn(r, y, Translation.T("mg_wl_warning"), draw);

            float bw = 150f * k;
            float gap = 10f * k;
            // The width left after the button and two gaps is split 55/45 between the ID and
            // nickname fields.
            float clm = (r.width - bw - gap * 2f) * 0.55f;
            float cln = r.width - bw - gap * 2f - clm;
            _mgWlId = MgField(new Rect(r.x, y, clm, 34f * k), _mgWlId,
                "UQ_MgWlId", Translation.T("mg_id_hint"), 64, draw);
            _mgWlName = MgField(new Rect(r.x + clm + gap, y, cln, 34f * k), _mgWlName,
                "UQ_MgWlName", Translation.T("mg_nick_hint"), MgPlayers, draw);
            if (draw)
            {
                // While the list is open, adding asks for confirmation; once it has entries, a
                // single tap adds. The ID is trimmed but the name is sent as typed.
                string add = open ? MgArmedText("wladd", Translation.T("mg_add"))
                    : Translation.T("mg_add");
                if (Button(new Rect(r.xMax - bw, y, bw, 34f * k), add, ButtonKind.Gold, !string.IsNullOrEmpty(_mgWlId))
                    && (!open || MgConfirmed("wladd")))
                {
                    Management.Do(4, _mgWlId.Trim(), _mgWlName);
                    _mgWlId = "";
                    _mgWlName = "";
                }
            }
            y += 44f * k;

            float cbw = (r.width - gap) * 0.5f;
            // The left button sends action 5. It is enabled only with someone online and needs a
            // second tap only while the list is empty.
            if (draw && Button(new Rect(r.x, y, cbw, 34f * k), open
                ? MgArmedText("wlall", Translation.T("mg_wl_open")) : Translation.T("mg_wl_open"),
                0, d.Online.Count > 0) && (!open || MgConfirmed("wlall")))
                Management.Do(5, "", "");
            // Action 7 is enabled only for the master with a non-empty list, and always needs a
            // second tap.
            if (draw && Button(new Rect(r.x + cbw + gap, y, cbw, 34f * k),
                MgArmedText("wlclear", Translation.T("mg_wl_clear")), 3,
                role == MgRole.Master && !open) && MgConfirmed("wlclear"))
                Management.Do(7, "", "");
            y += 42f * k;
            if (role != MgRole.Master)
                y = MgText(r, y, Translation.T("mg_wl_clear_master"), _sMeta, draw);

            // The refused list appears only once the whitelist has entries. Adding from it needs
            // admin rights and passes the stored name, or an empty one.
            if (!open)
            {
                y = MgTitle(r, y, Translation.T("mg_wl_refused", d.Refused.Count), draw);
                y = MgText(r, y, Translation.T("mg_wl_refused_info"), _sMeta, draw);
                if (d.Refused.Count == 0)
                    y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
                for (int i = 0; i < d.Refused.Count; i++)
                {
                    MgEntry e = d.Refused[i];
                    float next;
                    Rect row = MgRow(r, y, MgName(e), e.Id, e.Extra, draw, out next);
                    if (draw && MgRowButton(row, 0, Translation.T("mg_add"), 1, role >= MgRole.Admin))
                        Management.Do(4, e.Id, e.Name ?? "");
                    y = next;
                }
            }

            y = MgTitle(r, y, Translation.T("mg_wl_list", d.Whitelist.Count), draw);
            for (int i = 0; i < d.Whitelist.Count; i++)
            {
                MgEntry e = d.Whitelist[i];
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out next);
                // Removal is enabled for every role that reaches this screen but always needs a
                // second tap.
                if (draw && MgRowButton(row, 0, MgArmedText("wlrm" + e.Id,
                    Translation.T("mg_remove")), 3, true) && MgConfirmed("wlrm" + e.Id))
                    Management.Do(6, e.Id, "");
                y = next;
            }
            return y;
        }

        private static float MgDrawStaff(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            y = MgText(r, y, role == MgRole.Master ? Translation.T("mg_you_master")
                : Translation.T("mg_you_admin"), _sGold, draw);

            // masterOnly is true only for the master with d.AdminManage set. It gates every
            // control that grants or removes admins.
            bool masterOnly = role == MgRole.Master && d.AdminManage;
            y = MgTitle(r, y, Translation.T("mg_online_staff", d.Online.Count), draw);
            y = MgText(r, y, Translation.T("mg_online_staff_info"), _sMeta, draw);
            if (d.Online.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Online.Count; i++)
            {
                MgEntry e = d.Online[i];
                // Only role-0 players get promotion buttons; other rows show their role tag
                // instead.
                bool regular = e.Role == 0;
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, regular ? null : RoleName(e.Role), draw, out next);
                if (draw && regular)
                {
                    if (MgRowButton(row, 0, Translation.T("mg_make_admin"), 1, masterOnly))
                        Management.Do(8, e.Id, e.Name ?? "");
                    if (MgRowButton(row, 1, Translation.T("mg_make_mod"), 1, role >= MgRole.Admin))
                        Management.Do(10, e.Id, e.Name ?? "");
                }
                y = next;
            }

            y = MgTitle(r, y, Translation.T("mg_admins", d.Admins.Count), draw);
            if (!masterOnly)
                y = MgText(r, y, Translation.T(role == MgRole.Master
                    ? "mg_admins_off" : "mg_admins_master_only"), _sMeta, draw);
            for (int i = 0; i < d.Admins.Count; i++)
            {
                MgEntry e = d.Admins[i];
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, e.Role == 3
                    ? Translation.T("mg_role_master") : null, draw, out next);
                // Role-3 entries in the admin list get the master tag and no remove button.
                if (draw && e.Role != 3 && MgRowButton(row, 0,
                    MgArmedText("adrm" + e.Id, Translation.T("mg_remove")), 3,
                    masterOnly) && MgConfirmed("adrm" + e.Id))
                    Management.Do(9, e.Id, "");
                y = next;
            }
            // The field strings are passed by ref, so the shared statics are cleared after a
            // successful add.
            y = MgAddLine(r, y, ref _mgAdminId, ref _mgAdminName, "UQ_MgAdId", "UQ_MgAdName",
                Translation.T("mg_add_admin"), masterOnly, 8, draw);

            y = MgTitle(r, y, Translation.T("mg_mods_staff", d.Moderators.Count), draw);
            y = MgText(r, y, Translation.T("mg_mods_staff_info"), _sMeta, draw);
            for (int i = 0; i < d.Moderators.Count; i++)
            {
                MgEntry e = d.Moderators[i];
                float next;
                Rect row = MgRow(r, y, MgName(e), e.Id, null, draw, out next);
                if (draw && MgRowButton(row, 0, MgArmedText("mdrm" + e.Id,
                    Translation.T("mg_remove")), 3, role >= MgRole.Admin)
                    && MgConfirmed("mdrm" + e.Id))
                    Management.Do(11, e.Id, "");
                y = next;
            }
            y = MgAddLine(r, y, ref _mgModId, ref _mgModName, "UQ_MgMdId", "UQ_MgMdName",
                Translation.T("mg_add_mod"), role >= MgRole.Admin, 10, draw);
            return y;
        }

        private static float MgAddLine(Rect r, float y, ref string id, ref string name,
            string idCtrl, string nameCtrl, string button, bool enabled, int action, bool draw)
        {
            float k = _scale;
            float pw = 190f * k;
            float gap = 10f * k;
            // The fields split the width left of the 190 px button 55/45, like the whitelist input
            // line.
            float pid = (r.width - pw - gap * 2f) * 0.55f;
            float pnm = r.width - pw - gap * 2f - pid;
            y += 4f * k;
            id = MgField(new Rect(r.x, y, pid, 34f * k), id, idCtrl,
                Translation.T("mg_id_hint"), 64, draw);
            name = MgField(new Rect(r.x + pid + gap, y, pnm, 34f * k), name, nameCtrl,
                Translation.T("mg_nick_hint"), MgPlayers, draw);
            // Sends the caller's action (8 for admins, 10 for moderators here) with the trimmed
            // ID; the name is sent untrimmed.
            if (draw && Button(new Rect(r.xMax - pw, y, pw, 34f * k), button, 1,
                enabled && !string.IsNullOrEmpty(id)))
            {
                Management.Do(action, id.Trim(), name);
                id = "";
                name = "";
            }
            return y + 44f * k;
        }

        private static float MgDrawMods(Rect r, float y, MgData d, MgRole role, bool draw)
        {
            y = MgText(r, y, Translation.T("mg_mods_info"), _sMeta, draw);

            // Both sets are rebuilt from the config strings on every call. A toggle edits the
            // local set and commits the whole set back as a semicolon-joined string.
            HashSet<string> opt = Management.GuidSet(Cfg.MgOptionalMods);
            HashSet<string> adm = Management.GuidSet(Cfg.MgAdminMods);
            y = MgTitle(r, y, Translation.T("mg_server_mods", d.Mods.Count), draw);
            for (int i = 0; i < d.Mods.Count; i++)
            {
                MgEntry e = d.Mods[i];
                float next;
                bool isOptional = opt.Contains(e.Id);
                bool isAdmin = adm.Contains(e.Id);
                // The admin tag wins when a GUID is in both sets; a GUID in neither set is shown
                // as required.
                string tag = isAdmin ? Translation.T("mg_tag_admin")
                    : isOptional ? Translation.T("mg_tag_optional") : Translation.T("mg_tag_required");
                Rect row = MgRow(r, y, e.Name + "  v" + e.Extra, e.Id, tag, draw, out next);
                if (draw)
                {
                    // The toggles stay visible but disabled for non-admins and
                    // for this mod itself.
                    if (MgRowButton(row, 0, Translation.T("mg_btn_admin"),
                        isAdmin ? 2 : 0, role >= MgRole.Admin && e.Id != "Cynotix.UltimateQOL"))
                    {
                        // The written list follows HashSet enumeration order, which is unspecified
                        // and need not match the display order.
                        if (isAdmin) adm.Remove(e.Id); else adm.Add(e.Id);
                        Commit(Cfg.MgAdminMods, string.Join(";", new List<string>(adm).ToArray()));
                    }
                    // Kind 2 marks a toggle that is on and kind 0 one that is off, so the button
                    // look shows the current state.
                    if (MgRowButton(row, 1, Translation.T("mg_btn_optional"),
                        isOptional ? 2 : 0, role >= MgRole.Admin && e.Id != "Cynotix.UltimateQOL"))
                    {
                        if (isOptional) opt.Remove(e.Id); else opt.Add(e.Id);
                        Commit(Cfg.MgOptionalMods, string.Join(";", new List<string>(opt).ToArray()));
                    }
                }
                y = next;
            }

            y = MgTitle(r, y, Translation.T("mg_server_patchers", d.Patchers.Count), draw);
            if (d.Patchers.Count == 0)
                y = MgText(r, y, Translation.T("mg_none"), _sMeta, draw);
            for (int i = 0; i < d.Patchers.Count; i++)
            {
                float next;
                // Patcher rows reuse MgRow with just the ID and a "v"-prefixed version, and have
                // no buttons.
                MgRow(r, y, d.Patchers[i].Id, string.IsNullOrEmpty(d.Patchers[i].Extra) ? "" : "v" + d.Patchers[i].Extra,
                    null, draw, out next);
                y = next;
            }
            return y;
        }

        // ------------------------------------- place → named on/off switch ---

        // One switch per well-known world building, so the player picks by NAME
        // instead of typing an opaque location string. Null for anything not
        // recognised.
        private static BoolSetting FixedSwitch(string place)
        {
            // Matching is a case-insensitive substring test, checked in this order, so a place
            // containing several keys returns the first one listed.
            if (string.IsNullOrEmpty(place)) return null;
            if (place.IndexOf("StartTemple", System.StringComparison.OrdinalIgnoreCase) >= 0) return Cfg.MiHideTemple;
            if (place.IndexOf("Vendor_BlackForest", System.StringComparison.OrdinalIgnoreCase) >= 0) return Cfg.MiHideHaldor;
            if (place.IndexOf("Hildir_camp", System.StringComparison.OrdinalIgnoreCase) >= 0) return Cfg.MiHideHildir;
            if (place.IndexOf("BogWitch_Camp", System.StringComparison.OrdinalIgnoreCase) >= 0) return Cfg.MiHideBogWitch;
            if (place.IndexOf("UpgradeStation", System.StringComparison.OrdinalIgnoreCase) >= 0) return Cfg.MiHideForge;
            return null;
        }

        // Known places show the game's localized NPC or boss name; anything
        // else, or a token the game can't resolve, shows the raw place name
        // with spaces.
        private static string PlaceTitle(string place)
        {
            // Unlike FixedSwitch, this is an exact, case-sensitive match. The temple uses the
            // mod's own translation; the other places ask the game to localize a token.
            string token = null;
            switch (place)
            {
                case "StartTemple": return Translation.T("mi_n_temple");
                case "Vendor_BlackForest": token = "$npc_haldor"; break;
                case "Hildir_camp": token = "$npc_hildir"; break;
                case "BogWitch_Camp": token = "$npc_bogwitch"; break;
                case "Eikthyrnir": token = "$enemy_eikthyr"; break;
                case "GDKing": token = "$enemy_gdking"; break;
                case "Bonemass": token = "$enemy_bonemass"; break;
                case "Dragonqueen": token = "$enemy_dragon"; break;
                case "GoblinKing": token = "$enemy_goblinking"; break;
                case "Mistlands_DvergrBossEntrance1": token = "$enemy_seekerqueen"; break;
                case "FaderLocation": token = "$enemy_fader"; break;
            }
            if (token != null)
            {
                string named = GameAccess.Localize(token);
                // A result still containing '$' or '[' is treated as unresolved and falls back to
                // the raw name, so "Hildir_camp" becomes "Hildir camp".
                if (!string.IsNullOrEmpty(named) && named.IndexOf('$') < 0 && named.IndexOf('[') < 0)
                    return named;
            }
            return place.Replace('_', ' ');
        }

        // The free-text list's entries between the commas, skipping short noise,
        // deduplicated. Order is the order the admin typed.
        private static System.Collections.Generic.List<string> OtherEntries(string text)
        {
            // Entries shorter than three characters after trimming are dropped. Duplicates are
            // detected with case-sensitive List.Contains, so "ab, Foo,foo , Foo" gives Foo and
            // foo.
            System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>(8);
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string p in text.Split(','))
            {
                string e = p.Trim();
                if (e.Length < 3 || result.Contains(e)) continue;
                result.Add(e);
            }
            return result;
        }

        // Case-insensitive substring match of an entry against a place name.
        private static bool Matches(string place, string entry)
        {
            // An empty entry would match every place, but OtherEntries never yields entries
            // shorter than three characters.
            return place.IndexOf(entry, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
