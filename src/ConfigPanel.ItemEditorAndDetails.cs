/*
 * Draws the Items & Gear per-item editor and the detail cards shared by the panel's tabs: the icon
 * head, mode buttons, the cost/recipe column and the text column. Each drawer takes a draw flag;
 * with it off, the code only measures and returns a height, and with it on, it paints and handles
 * clicks. IeDetail finds the selected item's shared data and refreshes the cached game values
 * through IeOriginals. It then walks the field groups through IeVisible and IeRow, and every row
 * edit goes through IeApply into the _ieDraft dictionary, which the Apply, Discard and Restore
 * buttons commit or reload. Small caches keyed on selection, language, frame or ObjectDB state
 * keep repeated per-frame asks cheap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Draws one edit row and returns its height (row plus 4 scaled). It uses one of three
        /// layouts: a choice stepper over ItemEdits.ChoiceValues when Choice &gt; 0, a resource
        /// button that cycles via NextRes when Res &gt;= 0, or otherwise a label with a percent
        /// change and a Yes/No toggle or float stepper. The shown value is the draft entry when one
        /// exists, else the original, and "changed" means only that the draft holds the code.
        /// </summary>
        private static float IeRow(float x, float y, float w, bool draw, bool canEdit, ItemEdits.FieldSpec s, int mult)
        {
            float sc = _scale;
            float rowH = 36f * sc;
            float stepW = rowH - 10f * sc;
            // At scale 1: rowH 36, stepW 26, stepperW 26*2+96 = 148, so all right-hand controls
            // line up on the same column.
            float stepperW = stepW * 2f + 96f * sc;
            float orig = IeOrig(s);
            float value = _ieDraft.ContainsKey(s.Code) ? _ieDraft[s.Code] : orig;
            bool changed = _ieDraft.ContainsKey(s.Code);
            // A thin gold bar at the left edge marks every edited row.
            if (draw && changed)
            {
                Rect m = new Rect(x, y + 2f * sc, 4f * sc, rowH - 4f * sc);
                Fill(m, _texGold);
            }
            // The hover zone is the left 45% of the row (at least 60 scaled); it only records the
            // tip key, and IeDetail draws the tip afterwards.
            if (draw && new Rect(x, y, Mathf.Max(60f * sc, w * 0.45f), rowH).Contains(Event.current.mousePosition))
            {
                _ieTip = IeTipKey(s);
            }

            float labelX = x + 10f * sc;
            // The label keeps at least 80 scaled even when the stepper and the 116-wide percent
            // column leave less.
            float labelW = Mathf.Max(80f * sc, w - stepperW - 120f * sc);
            if (s.Choice > 0)
            {
                float choiceW = Mathf.Clamp(w * 0.5f, 200f * sc, 360f * sc);
                int iv = Mathf.RoundToInt(value);
                int ov = Mathf.RoundToInt(orig);
                if (draw)
                {
                    // An edited choice also shows the game's original choice in parentheses.
                    string name = IeLabel(s) + (changed ? "   (" + IeChoiceName(s, ov) + ")" : "");
                    Label(new Rect(labelX, y + 8f * sc, Mathf.Max(60f * sc, w - choiceW - 20f * sc), 22f * sc), name, _sDesc);
                    int[] vals = ItemEdits.ChoiceValues(s);
                    // A value not in the list gives idx -1: "-" stays disabled, and "+" goes to
                    // index Min(last, step), e.g. vals[1] for a plain click.
                    int idx = Array.IndexOf(vals, iv);
                    int step = mult;
                    float cx = x + w - choiceW;
                    string nm = IeFit(IeChoiceName(s, iv), choiceW - stepW * 2f - 12f * sc);
                    if (Button(new Rect(cx, y + 5f * sc, stepW, stepW), "-", ButtonKind.Plain, canEdit && idx > 0))
                    {
                        // Shift makes step 10; the index is clamped at 0, so idx 3 with shift
                        // lands on vals[0].
                        IeApply(s, vals[Mathf.Max(0, idx - step)], orig);
                    }
                    Centered(new Rect(cx + stepW, y + 5f * sc, choiceW - stepW * 2f, stepW), nm, _sName);
                    if (Button(new Rect(cx + choiceW - stepW, y + 5f * sc, stepW, stepW), "+", ButtonKind.Plain, canEdit && idx < vals.Length - 1))
                    {
                        IeApply(s, vals[Mathf.Min(vals.Length - 1, Mathf.Max(0, idx) + step)], orig);
                    }
                }
                return rowH + 4f * sc;
            }
            if (s.Res >= 0)
            {
                if (draw)
                {
                    Label(new Rect(labelX, y + 8f * sc, labelW, 22f * sc), IeLabel(s), _sDesc);
                    int rv = Mathf.RoundToInt(value);
                    int ro = Mathf.RoundToInt(orig);
                    // The local shadows the method of the same name, so the method must be called
                    // through the class name.
                    string ResName = ConfigPanel.ResName(rv) + (changed ? "  (" + ConfigPanel.ResName(ro) + ")" : "");
                    // The button spans the stepper plus the percent column; style value 2 is
                    // passed only for an edited row.
                    if (Button(new Rect(x + w - stepperW - 116f * sc, y + 5f * sc, stepperW + 116f * sc, stepW), ResName, changed ? 2 : 0, canEdit))
                    {
                        IeApply(s, NextRes(rv), orig);
                    }
                }
                return rowH + 4f * sc;
            }
            if (draw)
            {
                string label = IeLabel(s) + (changed ? "   (" + IeNum(s, orig) + ")" : "");
                Label(new Rect(labelX, y + 8f * sc, labelW, 22f * sc), label, _sDesc);
                if (changed && s.Kind != ItemEdits.FKind.Bool)
                {
                    string pct;
                    // The percentage needs a nonzero original to divide by. Example: orig 20,
                    // value 25 gives (1.25-1)*100 = "+25%", value 15 gives "-25%". A zero original
                    // shows the "new" text instead, coloured with _sOk when value >= orig.
                    if (Mathf.Abs(orig) > 0.0001f)
                    {
                        float p = (value / orig - 1f) * 100f;
                        pct = (p >= 0f ? "+" : "") + p.ToString("0.#", CultureInfo.InvariantCulture) + "%";
                    }
                    else
                    {
                        pct = Translation.T("ie_new");
                    }
                    Centered(new Rect(x + w - stepperW - 116f * sc, y + 8f * sc, 112f * sc, 22f * sc), pct, value >= orig ? _sOk : _sError);
                }
            }
            if (s.Kind == ItemEdits.FKind.Bool)
            {
                // Booleans are stored as floats: 0.5 and above counts as on, and a click writes
                // exactly 0 or 1.
                bool on = value >= 0.5f;
                if (draw && Button(new Rect(x + w - stepperW, y + 5f * sc, stepperW, stepW), Translation.T(on ? "ie_yes" : "ie_no"), changed ? 2 : 0, canEdit))
                {
                    IeApply(s, on ? 0f : 1f, orig);
                }
            }
            else
            {
                float next = value;
                // The stepper writes its result into next by ref, within s.Min..s.Max and with the
                // step IeStep picks; a true return sends it to IeApply.
                if (IeFloatStepper(x + w - stepperW, y + 5f * sc, stepperW, stepW, draw, canEdit, IeNum(s, value), ref next, s.Min, s.Max, IeStep(s, value, mult)))
                {
                    IeApply(s, next, orig);
                }
            }
            return rowH + 4f * sc;
        }

        // Hover text (locale key) for an edit row.
        private static string IeTipKey(ItemEdits.FieldSpec s)
        {
            // The checks run in order, so attack, resource and damage fields take their shared
            // keys before any per-code key. Attack keys drop the first three characters of the
            // code.
            if (s.Attack > 0)
                return "ie_tip_at_" + s.Code.Substring(3);
            if (s.Res >= 0)
                return "ie_tip_res";
            if (s.Damage >= 0)
                return s.Level ? "ie_tip_dmgl" : "ie_tip_dmg";
            if (IeTipMod.Contains(s.Code))
                return "ie_tip_mod";
            if (IeTipMul.Contains(s.Code))
                return "ie_tip_mul";
            // The second skill slot's fields reuse the first slot's tip text.
            if (s.Code == "se_sk2")
                return "ie_tip_se_sk1";
            if (s.Code == "sk2t")
                return "ie_tip_sk1t";
            return "ie_tip_" + s.Code;
        }

        // Floating tooltip for the Items & Gear detail — drawn as an overlay at the end
        // of IeDetail so it is never clipped and is never left behind by a scroll.
        private static void IeDrawTip(Rect r)
        {
            float sc = _scale;
            // The wrapping style is a copy of _sDesc; it is built on first use and rebuilt
            // whenever the scale differs from the one it was built at.
            if (_ieTipStyle == null || _ieTipScale != sc)
            {
                _ieTipScale = sc;
                _ieTipStyle = new GUIStyle(_sDesc) { wordWrap = true };
            }
            // _ieTip holds a locale key and is translated only here.
            string text = Translation.T(_ieTip);
            float padV = 8f * sc;
            // Width is capped at 360 scaled and kept 20 scaled inside narrower panels.
            float w = Mathf.Min(360f * sc, r.width - 20f * sc);
            float h = HeightOf(text, _ieTipStyle, w - padV * 2f) + padV * 2f;
            Vector2 m = Event.current.mousePosition;
            // Only x is clamped to the panel. Example at scale 1: panel 0..500, w 360, mouse x 300
            // gives 316, clamped to 500-360-4 = 136.
            float x = Mathf.Clamp(m.x + 16f * sc, r.x + 4f * sc, r.xMax - w - 4f * sc);
            float y = m.y + 18f * sc;
            QolUi.Tip(new Rect(x, y, w, h));
            Label(new Rect(x + padV, y + padV, w - padV * 2f, h - padV * 2f), text, _ieTipStyle);
        }

        private static string IeSkillText(int id)
        {
            // Language-keyed memo: the key of one skill never changes while the game runs,
            // so the item detail's two per-frame re-asks become a dictionary hit.  The whole
            // memo is dropped the moment the language changes.
            if (_ieSkillFrame != Time.frameCount)
            {
                // The language is read at most once per frame; a change empties the whole name
                // memo.
                _ieSkillFrame = Time.frameCount;
                string lang = GameAccess.SelectedLanguage();
                if (!string.Equals(lang, _ieSkillLang, StringComparison.Ordinal))
                {
                    _ieSkillLang = lang;
                    _ieSkillNames.Clear();
                }
            }
            string cached;
            if (_ieSkillNames.TryGetValue(id, out cached))
                return cached;
            // The id is cast to Skills.SkillType, and its lower-cased name forms the "$skill_"
            // token. The raw enum name is the fallback text, and an undefined id prints as its
            // number.
            string en = ((Skills.SkillType)id).ToString();
            string text = MmTitle("$skill_" + en.ToLowerInvariant(), en);
            _ieSkillNames[id] = text;
            return text;
        }

        private static string IeChoiceName(ItemEdits.FieldSpec s, int v)
        {
            // 0 means "none" for every choice kind. Choice 1 is an effect id (with an "other" text
            // when EffectLabel gives null), and any other Choice value is read as a skill id.
            if (v == 0)
                return Translation.T("ie_none");
            if (s.Choice == 1)
                return ItemEdits.EffectLabel(v) ?? Translation.T("ie_other");
            return IeSkillText(v);
        }

        // Shortens a label with an ellipsis so it fits the draw box.
        private static string IeFit(string text, float width)
        {
            if (string.IsNullOrEmpty(text) || Measure(text, _sName).x <= width)
                return text;
            // Each pass cuts an eighth of the remaining length (at least 1), so long text needs
            // few Measure calls: 40 → 35 → 31 → 28 …; at least one character is kept.
            int n = text.Length;
            while (n > 1 && Measure(text.Substring(0, n) + "…", _sName).x > width)
                n -= Mathf.Max(1, n / 8);
            return text.Substring(0, Mathf.Max(1, n)) + "…";
        }

        // Stores an edit; a value back at the game's own settles as "unchanged".  Picking
        // another effect drops every edit to the effect's own fields.
        private static void IeApply(ItemEdits.FieldSpec s, float value, float orig)
        {
            // The value is clamped before the unchanged test, so an out-of-range value compares by
            // its clamped form.
            value = Mathf.Clamp(value, s.Min, s.Max);
            // Norm and Mult fields (stepped by 0.1 below 2) count as unchanged within 0.0005; every
            // other kind within 0.5. Example: orig 10 and a Float value of 10.3 drops the draft entry.
            float eps = s.Kind == ItemEdits.FKind.Norm || s.Kind == ItemEdits.FKind.Mult ? 0.0005f : 0.5f;
            // _ieVer rises on every call, also when the entry is removed.
            _ieVer++;
            if (Mathf.Abs(value - orig) < eps)
                _ieDraft.Remove(s.Code);
            else
                _ieDraft[s.Code] = value;

            // Changing the effect pick (Choice 1) removes the drafts of all Status fields, since
            // they belong to the previous effect.
            if (s.Choice == 1)
            {
                foreach (ItemEdits.FieldSpec other in ItemEdits.Specs)
                {
                    if (other.Status)
                        _ieDraft.Remove(other.Code);
                }
            }
        }

        // The game's current values for the open item — re-read after the mod really
        // changes it, so "unchanged" can never be measured against a stale base.
        private static void IeOriginals(ItemDrop.ItemData.SharedData sh, string key)
        {
            // The originals are recomputed only when the item key or ItemEdits.AppliedVersion
            // changes, so a committed edit forces a fresh read.
            if (_ieOrigKey == key && _ieOrigVer == ItemEdits.AppliedVersion)
                return;
            _ieOrigKey = key;
            _ieOrigVer = ItemEdits.AppliedVersion;
            _ieHasConsume = ItemEdits.HasConsume(sh);
            _ieStats = ItemEdits.StatsOf(sh) != null;
            _ieConsumable = ItemEdits.IsConsumable(sh);
            // Attack slots 1 and 2 are stored at the same indices; index 0 of _ieAtk is not filled
            // here.
            _ieAtk[1] = ItemEdits.AttackFlags(sh, 1);
            _ieAtk[2] = ItemEdits.AttackFlags(sh, 2);
            // Skill slots 1..3 are stored at the same indices; an id of 0 means the slot has no
            // skill.
            for (int i = 1; i <= 3; i++)
                _ieSkillId[i] = ItemEdits.SkillIdOf(sh, i);
            // Cleared and refilled for every spec, so a code missing from Specs reads as 0 through
            // IeOrig.
            _ieOrig.Clear();
            foreach (ItemEdits.FieldSpec s in ItemEdits.Specs)
                _ieOrig[s.Code] = ItemEdits.OriginalValue(sh, s);
        }

        // The value a field should show: the draft edit, or the current game value.
        private static float IeNow(string code)
        {
            float v;
            // This is null-tolerant on the draft; a code found in neither dictionary reads as 0.
            if (_ieDraft != null && _ieDraft.TryGetValue(code, out v))
                return v;
            return _ieOrig.TryGetValue(code, out v) ? v : 0f;
        }

        private static float IeOrig(ItemEdits.FieldSpec s)
        {
            float v;
            return _ieOrig.TryGetValue(s.Code, out v) ? v : 0f;
        }

        // The skill a row should relevel: its edit, or the game's original.
        private static int IeEffSkill(int slot)
        {
            float v;
            // A draft for the slot's skill code wins (rounded to an int); otherwise the game's id
            // is used.
            return _ieDraft != null && _ieDraft.TryGetValue(IeSkillCodes[slot], out v) ? Mathf.RoundToInt(v) : _ieSkillId[slot];
        }

        private static string IeSkillName(int slot)
        {
            // Slots outside 1..3 give an empty name.
            if (slot < 1 || slot > 3)
                return "";
            int id = IeEffSkill(slot);
            return id != 0 ? IeSkillText(id) : "";
        }

        private static bool IeVisible(ItemEdits.FieldSpec s)
        {
            // The effect pick is offered for consumables and for items that carry an effect.
            if (s.Choice == 1)
                return _ieConsumable || _ieHasConsume;
            if (s.Status && !_ieHasConsume)
                return false;
            // An effect pick waiting for Apply hides the effect-specific fields until it
            // becomes real.
            if (s.Status && _ieEffectPending)
                return false;
            if (s.Status && s.Code != "se_dur" && !_ieStats)
                return false;
            // An attack field shows only if its attack slot's flag mask shares a bit with s.Need.
            if (s.Attack > 0 && (_ieAtk[s.Attack] & s.Need) == 0)
                return false;
            // Fields that are not edited are skipped where they do not apply; an edited
            // value always stays visible.
            bool dirty = _ieDraft.ContainsKey(s.Code);
            // These hide rules up to the skill check are skipped for edited fields; the status,
            // attack and skill rules hide a field even when it is edited.
            if (!dirty && _ieAtk[1] == 0)
            {
                // With no flags on attack slot 1, the unedited "afo", "abk" and Choice 5 fields
                // are hidden.
                if (s.Code == "afo" || s.Code == "abk" || s.Choice == 5)
                    return false;
            }
            // Group 4 fields other than "ud" hide while "ud" (draft or original) is below 0.5,
            // i.e. off.
            if (!dirty && s.Group == 4 && s.Code != "ud" && IeNow("ud") < 0.5f)
                return false;
            // A skill slot with no skill behind it is hidden.
            if (s.Skill > 0 && IeEffSkill(s.Skill) == 0)
                return false;
            // Past the hide rules, core fields and edited fields always show.
            if (IeCore.Contains(s.Code) || _ieDraft.ContainsKey(s.Code))
                return true;
            // Effect and attack fields show when the full list is asked for.
            if (s.Code == "se_dur" || ((s.Status || s.Attack > 0) && _ieAllEffect))
                return true;
            // Anything else shows only when the game's own value is nonzero.
            return Mathf.Abs(IeOrig(s)) > 0.0001f;
        }

        // Draws the per-item panel; returns its height.
        private static float IeDetail(Rect r, bool draw, bool canEdit)
        {
            float sc = _scale;
            float y = r.y, w = r.width;
            float pad = 14f * sc;
            MmRow row = MmFind(_mmSel);
            // Any missing link from selection to prefab, ItemDrop, item data or shared data ends
            // in the "pick one" card of height 60 scaled.
            GameObject prefab = row != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(row.Key) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (row == null || sh == null)
            {
                float box = 60f * sc;
                if (draw)
                {
                    Rect card = new Rect(r.x, y, w, box);
                    Fill(card, _texCard);
                    Frame(card, 1f, _texLine);
                    Label(new Rect(card.x + 14f * sc, card.y + 18f * sc, w - 28f * sc, 24f * sc), Translation.T("mm_pick_one"), _sMeta);
                }
                return box;
            }

            // A new draft is loaded only when none exists or the selection moved to another item,
            // so edits survive across frames.
            if (_ieDraft == null || _ieKey != row.Key)
                IeSelect(row.Key);
            IeOriginals(sh, row.Key);
            // An effect pick that differs from the saved one is still pending.
            float pickedEff;
            float savedEff = 0f;
            Dictionary<string, float> fileCheck = IeSaved(row.Key);
            // The pick is pending when "sef" is in only one of draft and saved file, or in both
            // with values more than 0.5 apart. Example: draft 3 and saved 5 gives pending.
            bool pendingPick = _ieDraft.TryGetValue("sef", out pickedEff);
            bool committed = fileCheck != null && fileCheck.TryGetValue("sef", out savedEff);
            _ieEffectPending = pendingPick != committed || (pendingPick && Mathf.Abs(pickedEff - savedEff) > 0.5f);

            float cw = w - pad * 2f;
            float top = y;
            y += pad;
            // Held <shift> takes 10 steps at once; a plain click takes 1.  Tooltips are
            // reset each frame and drawn as an overlay only while hovered.
            int mult = Event.current != null && Event.current.shift ? 10 : 1;
            // The tip is cleared only in the draw pass, so a measuring pass cannot wipe a tip
            // found while drawing.
            if (draw)
                _ieTip = null;
            y = MmHead(r, y, draw, row, null);
            y = MmModes(r, y, draw, row);
            // Toggles the full list of effect and attack fields.
            if (_ieHasConsume || _ieAtk[1] != 0 || _ieAtk[2] != 0)
            {
                string showAll = Translation.T(_ieAllEffect ? "ie_se_less" : "ie_se_all");
                float aw = Measure(showAll, _sBtnText).x + 28f * sc;
                if (draw && Button(new Rect(r.x + pad + cw - aw, y, aw, 32f * sc), showAll, ButtonKind.Plain, true))
                    _ieAllEffect = !_ieAllEffect;
                y += 40f * sc;
            }
            string note = Translation.T("ie_tip_hint");
            float noteH = HeightOf(note, _sMeta, cw);
            if (draw)
                Label(new Rect(r.x + pad, y, cw, noteH), note, _sMeta);
            y += noteH + 8f * sc;
            ItemEdits.FieldSpec[] specs = ItemEdits.Specs;
            // There are nine groups (0..8), indexed into IeGroupKeys. A header is drawn only for a
            // group with at least one visible field, and IeVisible runs twice per field: once for
            // the test and once in the row loop.
            for (int gi = 0; gi < 9; gi++)
            {
                bool any = false;
                for (int j = 0; j < specs.Length && !any; j++)
                    any = specs[j].Group == gi && IeVisible(specs[j]);
                if (!any)
                    continue;
                if (draw)
                    Label(new Rect(r.x + pad, y, cw, 20f * sc), Translation.T(IeGroupKeys[gi]).ToUpperInvariant(), _sSection);
                y += 24f * sc;
                for (int i = 0; i < specs.Length; i++)
                {
                    ItemEdits.FieldSpec s = specs[i];
                    if (s.Group == gi && IeVisible(s))
                        y += IeRow(r.x + pad, y, cw, draw, canEdit, s, mult);
                }
                y += 8f * sc;
            }

            bool dirty = IeDirty();
            bool saved = IeSaved(_ieKey) != null;
            string applyLbl = Translation.T("rc_apply");
            string revertLbl = Translation.T("rc_discard");
            string blankLbl = Translation.T("rc_restore");
            float applyW = Measure(applyLbl, _sBtnText).x + 34f * sc;
            float revertW = Measure(revertLbl, _sBtnText).x + 30f * sc;
            float blankW = Measure(blankLbl, _sBtnText).x + 30f * sc;
            y += 4f * sc;
            if (draw)
            {
                float bx = r.x + pad;
                // Apply needs edit rights and a dirty draft. Discard reloads the item's draft
                // through IeSelect. Restore clears the draft and commits it empty, and is enabled
                // only when a saved entry exists.
                if (Button(new Rect(bx, y, applyW, 38f * sc), applyLbl, ButtonKind.Gold, canEdit && dirty))
                    IeCommit();
                float sx = bx + applyW + 8f * sc;
                if (Button(new Rect(sx, y, revertW, 38f * sc), revertLbl, ButtonKind.Plain, dirty))
                    IeSelect(_ieKey);
                if (Button(new Rect(sx + revertW + 8f * sc, y, blankW, 38f * sc), blankLbl, ButtonKind.Danger, canEdit && saved))
                {
                    _ieDraft.Clear();
                    _ieVer++;
                    IeCommit();
                }
            }

            y += 38f * sc + pad;
            if (draw)
                Frame(new Rect(r.x, top, w, y - top), 1f, _texLine);
            // The tip is drawn last, so it paints over the rows beneath it.
            if (draw && _ieTip != null)
                IeDrawTip(r);
            return y - top;
        }

        // Empty state shown when no row is selected.

        private static float MmEmpty(Rect r, bool draw)
        {
            // This is the same card IeDetail shows when the item cannot be resolved.
            float sc = _scale;
            float box = 60f * sc;
            if (draw)
            {
                Rect card = new Rect(r.x, r.y, r.width, box);
                Fill(card, _texCard);
                Frame(card, 1f, _texLine);
                Label(new Rect(card.x + 14f * sc, card.y + 18f * sc, r.width - 28f * sc, 24f * sc), Translation.T("mm_pick_one"), _sMeta);
            }
            return box;
        }

        // Icon + name card shared by every tab: the icon is drawn at its own pixel size,
        // within the box, so nothing upscales and nothing turns blurry.
        private static float MmHead(Rect r, float y, bool draw, MmRow row, string tag)
        {
            float sc = _scale;
            float pad = 14f * sc;
            float inner = r.width - pad * 2f;
            float icon0 = 96f * sc;
            if (row.Icon != null)
            {
                try
                {
                    // The box side is the sprite's larger dimension plus 20 scaled; an error
                    // reading the rect keeps the 96 default.
                    icon0 = Mathf.Max(row.Icon.rect.width, row.Icon.rect.height) + 20f * sc;
                }
                catch
                {
                }
            }
            // The side is clamped to 64..96 scaled and rounded; e.g. a 64 px sprite at scale 1
            // gives an 84 box.
            float icon = Mathf.Round(Mathf.Clamp(icon0, 64f * sc, 96f * sc));
            if (draw)
            {
                Rect iconBox = new Rect(r.x + pad, y, icon, icon);
                QolUi.Fill(iconBox, IePreviewBg);
                Frame(iconBox, 1f, _texLine);
                if (row.Icon != null)
                    Icon(MmIconRect(iconBox, row.Icon), row.Icon);
                float tx = iconBox.xMax + 14f * sc;
                float tw = Mathf.Max(60f * sc, inner - icon - 54f * sc);
                Label(new Rect(tx, y + 4f * sc, tw, 26f * sc), row.Title, _sName);
                Label(new Rect(tx, y + 30f * sc, tw, 20f * sc), row.Key, _sMeta);
                if (!string.IsNullOrEmpty(tag))
                    Label(new Rect(tx, y + 52f * sc, tw, 20f * sc), tag, _sMeta);
            }
            // The result is the y below the icon box plus a 12 scaled gap, whether or not the tag
            // line was drawn.
            return y + icon + 12f * sc;
        }

        // The sprite at its own pixel size, centred in its box.
        private static Rect MmIconRect(Rect box, Sprite icon)
        {
            float sc = _scale;
            // The sprite keeps a 16-scaled margin; one larger than that cap is shrunk to it.
            // Example: box 84, cap 68, sprite 64 gives 64, offset 10.
            float cap = Mathf.Min(box.width, box.height) - 16f * sc;
            float px = cap;
            try
            {
                Rect rr = icon.rect;
                px = Mathf.Max(rr.width, rr.height);
            }
            catch
            {
            }
            float size = Mathf.Floor(Mathf.Min(cap, px));
            // Rounded coordinates keep the sprite on whole pixels.
            return new Rect(Mathf.Round(box.center.x - size * 0.5f), Mathf.Round(box.center.y - size * 0.5f), size, size);
        }

        // One mode button, wrapping to a new line when it does not fit; a negative mode
        // is a plain action that selects nothing.
        private static bool MmModeButton(ref float x, ref float y, float left, float right, bool draw, string key, int mode, bool enabled)
        {
            float sc = _scale;
            float h = 34f * sc;
            string label = Translation.T(key);
            float w = Measure(label, _sBtnText).x + 30f * sc;
            // A button wraps only when it is not already at the left edge, so a too-wide button
            // still gets a row of its own.
            if (x + w > right && x > left)
            {
                x = left;
                y += h + 6f * sc;
            }

            // With draw off nothing is pressed, but x and y still advance, so measuring gives the
            // same layout as drawing.
            bool pressed = draw && Button(new Rect(x, y, w, h), label, mode >= 0 && _mmMode == mode ? 1 : 0, enabled);
            x += w + 8f * sc;
            // Entering a new mode closes the language list and drops keyboard focus.
            if (pressed && mode >= 0 && _mmMode != mode)
            {
                _mmMode = mode;
                _mmLangOpen = false;
                GUIUtility.keyboardControl = 0;
            }
            return pressed;
        }

        // Draws the mode buttons of the current tab; returns the y below them.
        private static float MmModes(Rect r, float y, bool draw, MmRow row)
        {
            float sc = _scale;
            float pad = 14f * sc;
            float left = r.x + pad;
            float right = r.xMax - pad;
            float x = left;
            // Tab 0 offers modes 0 and 2. Tab 1 adds recipe mode 1, enabled only when the item has
            // recipes. Other tabs offer cost and text plus an item jump with mode -1.
            if (_mmTab == 0)
            {
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_attr", 0, true);
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_text", 2, true);
            }
            else if (_mmTab == 1)
            {
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_attr", 0, true);
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_recipe", 1, MmRecipeKeys(row.Key).Count > 0);
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_text", 2, true);
            }
            else
            {
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_cost", 0, true);
                MmModeButton(ref x, ref y, left, right, draw, "mm_mode_text", 2, true);
                // Short-circuit: the jump button is laid out only for keys that are items.
                if (MmIsItem(row.Key) && MmModeButton(ref x, ref y, left, right, draw, "rc_edit_item", -1, true))
                    MmJumpItem(row.Key);
            }
            // y is still the top of the last button row, so one button height plus a 12 gap is
            // added.
            return y + 34f * sc + 12f * sc;
        }

        // Opens the Items & Gear editor on the given item.
        private static void MmJumpItem(string key)
        {
            // MmLeaveOk can refuse the switch, and then nothing changes.
            if (!MmLeaveOk())
                return;
            MmSetTab(1);
            _mmItemCat = ItemCategories.Cat.All;
            _mmChangedOnly = false;
            _mmSearch = GameAccess.ItemName(key) ?? "";
            // An empty name or an unresolved "$" token falls back to the raw key as the search
            // text.
            if (_mmSearch.Length == 0 || _mmSearch[0] == '$')
                _mmSearch = key;
            MmList.Scroll = 0f;
            MmSelect(key);
            GUIUtility.keyboardControl = 0;
        }

        // Crafting recipes whose result is the selected item, cached per item and
        // against ObjectDB and its recipe count, so a repeated ask re-scans for nothing.
        private static List<string> MmRecipeKeys(string item)
        {
            ObjectDB db = ObjectDB.instance;
            // With no database the count is -1, which still takes part in the cache key.
            int count = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
            // This is a cache hit only for the same item, the same ObjectDB instance and the same
            // recipe count.
            if (item == _mmRkFor && ReferenceEquals(db, _mmRkDb) && count == _mmRkCount)
                return _mmRk;
            _mmRkFor = item;
            _mmRkDb = db;
            _mmRkCount = count;
            // The shared list is cleared and refilled, so a caller must not keep it across a call
            // for another item.
            _mmRk.Clear();
            if (db == null || db.m_recipes == null || item == null)
                return _mmRk;
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe rc = db.m_recipes[i];
                // Recipes are skipped when their result is not this prefab, their name fails
                // RecipeEdits.ValidName, or the name is already listed.
                if (rc == null || rc.m_item == null || rc.m_item.gameObject.name != item || !RecipeEdits.ValidName(rc.name) || _mmRk.Contains(rc.name))
                    continue;
                _mmRk.Add(rc.name);
            }
            return _mmRk;
        }

        // Whether the selected token is an item at all — the Cost tab offers the jump only then.
        private static bool MmIsItem(string key)
        {
            // Only the last key is remembered; its answer is kept until a different key is asked.
            if (key == _mmIiFor)
                return _mmIiVal;
            _mmIiFor = key;
            GameObject p = ObjectDB.instance != null && key != null ? ObjectDB.instance.GetItemPrefab(key) : null;
            _mmIiVal = p != null && p.GetComponent<ItemDrop>() != null;
            return _mmIiVal;
        }

        // Caches the selected prefab's name and description keys; a missing side is simply
        // never offered, so Description is only shown where the game has one.
        private static void MmTextKeys(string prefab)
        {
            // The cache key is the prefab together with the tab, since each tab reads a different
            // component.
            if (prefab == _mmTkFor && _mmTab == _mmTkTab)
                return;
            _mmTkFor = prefab;
            _mmTkTab = _mmTab;
            _mmTkDesc = null;
            _mmTkName = null;
            _mmTkHasDesc = false;
            string rawName = null, rawDesc = null;
            try
            {
                // Tab 0 reads a Character from ZNetScene, tab 1 the item's shared data from
                // ObjectDB, and any other tab a Piece; creatures give no description.
                if (_mmTab == 0)
                {
                    GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                    Character c = g != null ? g.GetComponent<Character>() : null;
                    if (c != null)
                        rawName = c.m_name;
                }
                else if (_mmTab == 1)
                {
                    GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                    ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                    if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null)
                    {
                        rawName = d.m_itemData.m_shared.m_name;
                        rawDesc = d.m_itemData.m_shared.m_description;
                    }
                }
                else
                {
                    GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                    global::Piece pc = g != null ? g.GetComponent<global::Piece>() : null;
                    if (pc != null)
                    {
                        rawName = pc.m_name;
                        rawDesc = pc.m_description;
                    }
                }
            }
            catch
            {
            }
            // The description flag comes from the raw text, so it can be true while _mmTkDesc is
            // null for a non-"$" description; the text mode then shows its help text.
            _mmTkHasDesc = !string.IsNullOrEmpty(rawDesc);
            _mmTkName = MmKeyOf(rawName);
            _mmTkDesc = MmKeyOf(rawDesc);
        }

        private static string MmKeyOf(string token)
        {
            // Only "$"-prefixed tokens count as keys; literal text gives null.
            if (string.IsNullOrEmpty(token) || token[0] != '$')
                return null;
            // Lookup keys are normalised the same way as the mod's own text keys.
            return ModTexts.CleanKey(token);
        }

        // Right column for the cost and recipe modes — the same editor as Recipes & Stations.
        private static float MmCostDetail(Rect r, bool draw, bool canEdit, bool piece)
        {
            float sc = _scale;
            float layoutWidth = r.width;
            float pad = 14f * sc;
            float innerW = layoutWidth - pad * 2f;
            MmRow row = MmFind(_mmSel);
            if (row == null)
                return MmEmpty(r, draw);

            float layoutTop = r.y;
            float y = r.y + pad;
            // Tab, mode and selection are captured before MmModes. If a click there changed any of
            // them, the rest is skipped this frame rather than drawn against stale state.
            int layoutTab = _mmTab;
            int layoutMode = _mmMode;
            y = MmHead(r, y, draw, row, null);
            y = MmModes(r, y, draw, row);
            if (_mmTab != layoutTab || _mmMode != layoutMode || _mmSel != row.Key)
                return y - layoutTop;

            // The Recipes & Stations editor follows the kind shown here: pieces or recipes.
            int want = piece ? 1 : 0;
            // Switching between pieces and recipes clears the Recipes & Stations selection and
            // draft, so no row of the other kind stays open.
            if (_rcTab != want)
            {
                _rcTab = want;
                _rcSel = null;
                _rcDraft = null;
            }
            RcRefresh();
            string selectedKey = null;
            if (piece)
            {
                selectedKey = RcFind(row.Key) != null ? row.Key : null;
            }
            else
            {
                List<string> keys = MmRecipeKeys(row.Key);
                // The pick index is reset when the list shrank below it, which also covers an
                // empty list.
                if (_mmRcPick >= keys.Count)
                    _mmRcPick = 0;
                // The recipe picker appears only when more than one recipe makes this item,
                // wrapping like the mode buttons.
                if (keys.Count > 1)
                {
                    float px = r.x + pad;
                    float py = y;
                    float ph = 30f * sc;
                    for (int i = 0; i < keys.Count; i++)
                    {
                        RcRow pr = RcFind(keys[i]);
                        string cap = pr != null ? pr.Title : keys[i];
                        float pw = Measure(cap, _sBtnText).x + 24f * sc;
                        if (px + pw > r.x + pad + innerW && px > r.x + pad)
                        {
                            px = r.x + pad;
                            py += ph + 6f * sc;
                        }
                        // Picking another recipe clears _rcSel and _rcDraft, so RcSelect loads the
                        // new one below.
                        if (draw && Button(new Rect(px, py, pw, ph), cap, i == _mmRcPick ? 2 : 0, true) && _mmRcPick != i)
                        {
                            _mmRcPick = i;
                            _rcSel = null;
                            _rcDraft = null;
                        }
                        px += pw + 6f * sc;
                    }
                    y = py + ph + 10f * sc;
                }
                // null when there is no recipe or the picked name has no row in the Recipes &
                // Stations list.
                selectedKey = keys.Count > 0 && RcFind(keys[_mmRcPick]) != null ? keys[_mmRcPick] : null;
            }
            if (selectedKey == null)
            {
                if (draw)
                    Label(new Rect(r.x + pad, y, innerW, 22f * sc), Translation.T(piece ? "mm_no_cost" : "mm_no_recipe"), _sMeta);
                y += 26f * sc;
            }
            else
            {
                if (_rcSel != selectedKey || _rcDraft == null)
                    RcSelect(selectedKey);
                // RcDetail gets a zero-height rect at full width and returns the height it used.
                y += RcDetail(new Rect(r.x, y, layoutWidth, 0f), draw, canEdit);
            }

            y += pad;
            if (draw)
                Frame(new Rect(r.x, layoutTop, layoutWidth, y - layoutTop), 1f, _texLine);
            return y - layoutTop;
        }

        // Right column of the text mode: edits the translated name or description.
        private static float MmTransDetail(Rect r, bool draw, bool canEdit)
        {
            float sc = _scale;
            float layoutWidth = r.width;
            float pad = 14f * sc;
            float innerW = layoutWidth - pad * 2f;
            MmRow row = MmFind(_mmSel);
            if (row == null)
                return MmEmpty(r, draw);

            float layoutTop = r.y;
            float y = r.y + pad;
            int layoutTab = _mmTab;
            int layoutMode = _mmMode;
            y = MmHead(r, y, draw, row, null);
            y = MmModes(r, y, draw, row);
            if (_mmTab != layoutTab || _mmMode != layoutMode || _mmSel != row.Key)
                return y - layoutTop;

            MmTextKeys(row.Key);
            // Without a description the name is always the edited side.
            if (!_mmTkHasDesc)
                _mmTrPick = 0;
            if (_mmTkHasDesc)
            {
                string nm = Translation.T("mm_t_name");
                string de = Translation.T("mm_t_desc");
                float nw = Measure(nm, _sBtnText).x + 24f * sc;
                float dw = Measure(de, _sBtnText).x + 24f * sc;
                if (draw)
                {
                    if (Button(new Rect(r.x + pad, y, nw, 30f * sc), nm, _mmTrPick == 0 ? 2 : 0, true) && _mmTrPick != 0)
                    {
                        _mmTrPick = 0;
                        GUIUtility.keyboardControl = 0;
                    }
                    if (Button(new Rect(r.x + pad + nw + 6f * sc, y, dw, 30f * sc), de, _mmTrPick == 1 ? 2 : 0, true) && _mmTrPick != 1)
                    {
                        _mmTrPick = 1;
                        GUIUtility.keyboardControl = 0;
                    }
                }
                y += 30f * sc + 10f * sc;
            }
            y = MmLangBox(r.x + pad, y, innerW, draw);
            y += 10f * sc;
            // A null key (the side has no "$" token) shows the help text instead of an editor.
            string key = _mmTrPick == 1 ? _mmTkDesc : _mmTkName;
            if (key == null)
            {
                string help = Translation.T("mm_no_key_help");
                float hh = HeightOf(help, _sMeta, innerW);
                if (draw)
                    Label(new Rect(r.x + pad, y, innerW, hh), help, _sMeta);
                y += hh + 6f * sc;
            }
            else
            {
                // The chosen language falls back to ModTexts.MyLanguage when none is picked.
                y = MmTextEditor(r, y, draw, canEdit, key, _mmLang ?? ModTexts.MyLanguage);
            }

            y += pad;
            if (draw)
                Frame(new Rect(r.x, layoutTop, layoutWidth, y - layoutTop), 1f, _texLine);
            return y - layoutTop;
        }
    }
}
