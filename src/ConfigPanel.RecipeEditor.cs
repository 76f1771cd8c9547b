/*
 * Runs the panel's shared editor for a recipe or a piece's build cost, plus the Management pages
 * and the Conflict Finder's helpers. RcSelect loads the saved entry for a key into a draft held in
 * static fields, and RcDetail draws that draft against the vanilla baseline from RcOriginal. Its
 * Apply, Discard and Restore buttons go through RcTidy, RcDirty and RcCommit, which write the
 * whole serialized text back to the setting. RcExport and RcImport move the recipe, piece and item
 * texts through the clipboard as one '#'-separated line. DrawManagement sends each Management page
 * to its drawer, and the Cf helpers build the styles and sentences for conflict findings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ==================== RECIPE AND BUILD COST EDITOR ====================
        // A recipe and a piece's build cost share one editor.

        // ---- the original recipe, for the sheet to compare against ----

        private static RcOrig RcOriginal(RcRow row)
        {
            // Builds the vanilla baseline for a row. A null row gets a default RcOrig. A row with
            // a recipe (R set) reads enabled state, station, level, amount and requirements, and
            // any other row is read as a piece. Level and amount are raised to at least 1, so an
            // original amount of 0 shows as 1.
            RcOrig o = new RcOrig();
            if (row == null) return o;
            CraftingStation st; Piece.Requirement[] reqs;
            if (row.R != null)
            {
                bool en; int lvl, amt;
                RecipeEdits.Original(row.R, out en, out st, out lvl, out amt, out reqs);
                o.Enabled = en;
                o.Level = Mathf.Max(1, lvl);
                o.Amount = Mathf.Max(1, amt);
            }
            else
            {
                bool en;
                RecipeEdits.Original(row.P, out en, out st, out reqs);
                o.Enabled = en;
            }
            o.StationObj = st;
            // The station is kept by its game object name, and "-" stands for no station. The
            // draft, the station picker and RcDetail all compare against this same "-".
            o.Station = st != null ? st.gameObject.name : "-";
            o.Reqs = RcReqs(reqs);
            return o;
        }

        /// <summary>
        /// Compares pair by pair in list order, so the same ingredients in a different order count
        /// as different. Recipes compare PerLevel, and pieces compare Recover instead.
        /// </summary>
        private static bool RcSameReqs(List<EditReq> a, List<EditReq> b, bool recipe)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Item != b[i].Item || a[i].Amount != b[i].Amount) return false;
                if (recipe ? a[i].PerLevel != b[i].PerLevel : a[i].Recover != b[i].Recover) return false;
            }
            return true;
        }

        // Whatever in the draft matches the original is dropped, so only real changes are saved.
        private static void RcTidy(EditEntry d, RcOrig o, bool recipe)
        {
            // In the draft, -1 on Enabled, Level or Amount and null on Station or Reqs mean "not
            // overridden". Each field equal to the original is reset to that, so a level stepped
            // from 2 to 3 and back to 2 is no longer saved.
            if (d.Enabled >= 0 && (d.Enabled == 1) == o.Enabled) d.Enabled = -1;
            if (d.Station != null && d.Station == o.Station) d.Station = null;
            // Pieces have no level or amount, so a piece draft always has both cleared, whatever
            // it held.
            if (!recipe) { d.Level = -1; d.Amount = -1; }
            if (d.Level >= 0 && d.Level == o.Level) d.Level = -1;
            if (d.Amount >= 0 && d.Amount == o.Amount) d.Amount = -1;
            if (d.Reqs != null && RcSameReqs(d.Reqs, o.Reqs, recipe)) d.Reqs = null;
        }

        private static EditEntry RcSaved(string key)
        {
            EditEntry e;
            // Parses the whole saved text on every call. A null key or a key with no saved entry
            // gives null.
            if (key == null || !RecipeEdits.Parse(RcText).TryGetValue(key, out e)) return null;
            return e;
        }

        private static void RcSelect(string key)
        {
            _rcSel = key;
            EditEntry saved = RcSaved(key);
            // The saved entry is cloned, so edits in the draft stay apart from what the parse
            // returned until Apply.
            _rcDraft = saved == null ? new EditEntry { Key = key } : saved.Clone();
            // _rcPicker is 0 for closed, 1 for the item picker and 2 for the station picker.
            // Changing the selection closes any open picker and clears the search text.
            _rcPicker = 0;
            _rcPickSearch = "";
        }

        private static bool RcDirty()
        {
            // Compares the serialized text of one-entry dictionaries rather than the objects.
            // Empty entries are left out of both dictionaries, so an empty draft against no saved
            // entry counts as clean, and so does any difference that serializes the same.
            if (_rcDraft == null) return false;
            EditEntry saved = RcSaved(_rcSel) ?? new EditEntry { Key = _rcSel };
            Dictionary<string, EditEntry> now = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
            Dictionary<string, EditEntry> was = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
            if (!_rcDraft.Empty) now[_rcSel] = _rcDraft;
            if (!saved.Empty) was[_rcSel] = saved;
            return RecipeEdits.Write(now) != RecipeEdits.Write(was);
        }

        /// <summary>
        /// Re-parses all saved entries, then replaces or removes this one key and writes every
        /// entry back. A null or empty entry removes the key. A null setting or key does nothing.
        /// </summary>
        private static void RcCommit(string key, EditEntry entry)
        {
            TextSetting set = RcSetting;
            if (set == null || key == null) return;
            Dictionary<string, EditEntry> all = RecipeEdits.Parse(RcText);
            if (entry == null || entry.Empty) all.Remove(key);
            else all[key] = entry.Clone();
            RcCommitAll(set, RecipeEdits.Write(all));
        }

        private static void RcCommitAll(TextSetting set, string text)
        {
            if (set == null) return;
            // Text longer than RcMaxText is refused with a toast and nothing is written. Otherwise
            // keyboard focus is cleared before the commit.
            if ((text ?? "").Length > RcMaxText) { Toast(Translation.T("rc_too_big"), 2); return; }
            GUIUtility.keyboardControl = 0;
            Commit(set, text ?? "");
        }

        // Recipes, build costs and item edits in one line for the clipboard.
        private static string RcExport()
        {
            // The layout is the tag, then the recipe text, the piece text and the item text, each
            // after a '#'. RcImport splits on '#' in that same order.
            return "UQRECIPES1#" + RecipeEdits.RecipeText + "#" + RecipeEdits.PieceText + "#" + ItemEdits.Text;
        }

        private static void RcImport()
        {
            // The clipboard must start with the tag and hold at least two parts after it. The item
            // part is optional, so a two-part paste leaves item edits as they are.
            string text = GUIUtility.systemCopyBuffer ?? "";
            if (!text.StartsWith("UQRECIPES1#", StringComparison.Ordinal)) { Toast(Translation.T("rc_paste_bad"), 2); return; }
            string[] parts = text.Substring("UQRECIPES1#".Length).Split('#');
            if (parts.Length < 2) { Toast(Translation.T("rc_paste_bad"), 2); return; }

            // Each part is parsed and written again, which normalises it before the size check and
            // before the comparison with the current text.
            string recipes = RecipeEdits.Write(RecipeEdits.Parse(parts[0]));
            string pieces = RecipeEdits.Write(RecipeEdits.Parse(parts[1]));
            string items = parts.Length >= 3 ? ItemEdits.Write(ItemEdits.Parse(parts[2])) : null;
            if (recipes.Length > RcMaxText || pieces.Length > RcMaxText || (items != null && items.Length > RcMaxText))
            { Toast(Translation.T("rc_too_big"), 2); return; }

            // A setting is committed only when it exists and its normalised text differs from the
            // current one, so an identical paste writes nothing.
            if (Cfg.RecipeChanges != null && recipes != RecipeEdits.RecipeText) Commit(Cfg.RecipeChanges, recipes);
            if (Cfg.BuildCostChanges != null && pieces != RecipeEdits.PieceText) Commit(Cfg.BuildCostChanges, pieces);
            if (items != null && Cfg.ItemChanges != null && items != ItemEdits.Text) Commit(Cfg.ItemChanges, items);

            // The draft is reloaded from the text just imported for the tab on show (_rcTab 0 is
            // recipes), and falls back to an empty entry for the key. When items were imported,
            // the item editor's draft is also dropped.
            if (_rcSel == null) _rcDraft = null;
            else _rcDraft = RcSavedAfter(_rcSel, _rcTab == 0 ? recipes : pieces) ?? new EditEntry { Key = _rcSel };
            if (items != null) _ieDraft = null;
            Toast(Translation.T("rc_pasted"), 1);
        }

        private static EditEntry RcSavedAfter(string key, string text)
        {
            EditEntry e;
            if (!RecipeEdits.Parse(text).TryGetValue(key, out e)) return null;
            return e.Clone();
        }

        /// <summary>
        /// Returns the height used, starting from r.y, and returns 0 with no selected row or no
        /// draft. The method runs with draw false to measure and with draw true to paint. Buttons
        /// are only read in the draw pass, and RcStepper returns false when not drawing, so edits
        /// only happen while drawing. RcTidy and RcDirty still run in both passes.
        /// </summary>
        private static float RcDetail(Rect r, bool draw, bool canEdit)
        {
            float s = _scale; float y = r.y; float width = r.width;
            RcRow row = RcFind(_rcSel);
            if (row == null || _rcDraft == null) return 0f;
            bool recipe = row.R != null;
            RcOrig orig = RcOriginal(row);
            EditEntry d = _rcDraft;

            float pad = 14f * s, rw = width - pad * 2f;
            float start = y;

            // Keys listed in RecipeEdits.Problems get a wrapped warning above the editor, and its
            // measured height is added in both passes.
            if (RecipeEdits.Problems.Contains(row.Key))
            {
                string warn = Translation.T("rc_problem");
                float wh = HeightOf(warn, _sError, rw);
                if (draw) Label(new Rect(r.x + pad, y, rw, wh), warn, _sError);
                y += wh + 8f * s;
            }

            // ---- the requirements ----
            float rowH = 40f * s, small = rowH - 12f * s;
            // Columns are laid out right to left: the remove and restore buttons, then the level
            // or recover column, then the current amount, then the original amount. The item name
            // takes whatever is left, with a floor of 60 units. At a scale of 1, small is 28, so
            // col2 is 60 and amtW is 118.
            float col2 = small * 2f + 4f * s;      // two buttons side by side
            // Only recipes whose item has a max quality above 1 get a per-level column. Pieces
            // always get the last column for their recover toggle.
            bool lvlable = recipe && row.R.m_item != null && row.R.m_item.m_itemData != null
                           && row.R.m_item.m_itemData.m_shared != null && row.R.m_item.m_itemData.m_shared.m_maxQuality > 1;
            bool hasLast = !recipe || lvlable;
            float perW = !hasLast ? 0f : (recipe ? small * 2f + 62f * s
                         : Mathf.Max(90f * s, Measure(Translation.T("rc_recover_off"), _sBtnText).x + 18f * s));
            float amtW = small * 2f + 62f * s;
            float origW = Mathf.Max(64f * s, Measure(Translation.T("rc_original").ToUpperInvariant(), _sSection).x + 10f * s);
            float xX = r.x + pad + rw - 6f * s - col2;
            float pX = xX - 8f * s - perW;
            float aX = (hasLast ? pX : xX) - 8f * s - amtW;
            float oX = aX - 8f * s - origW;
            float itemW = Mathf.Max(60f * s, oX - 8f * s - (r.x + pad + 8f * s));
            if (draw)
            {
                Label(new Rect(r.x + pad + 8f * s, y, itemW, 20f * s), Translation.T("rc_h_item").ToUpperInvariant(), _sSection);
                Centered(new Rect(oX, y, origW, 20f * s), Translation.T("rc_original").ToUpperInvariant(), _sSection);
                Centered(new Rect(aX, y, amtW, 20f * s), Translation.T("rc_current").ToUpperInvariant(), _sSection);
                if (hasLast)
                    Centered(new Rect(pX, y, perW, 20f * s), Translation.T(recipe ? "rc_h_level" : "rc_h_recover").ToUpperInvariant(), _sSection);
            }
            y += 24f * s;

            List<EditReq> list = d.Reqs;
            // With no requirements of its own, the draft is edited on a copy of the original. The
            // copy is stored in the draft only if something changed, so viewing a row never
            // creates a requirements override.
            bool shared = list == null;
            if (shared) { list = new List<EditReq>(orig.Reqs.Count); for (int i = 0; i < orig.Reqs.Count; i++) list.Add(orig.Reqs[i].Clone()); }

            bool changed = false;
            int rmIx = -1, restIx = -1; string resAdd = null;
            // Holding Shift makes the amount steppers move by 10 instead of 1.
            int mod = UnityEngine.Event.current != null && UnityEngine.Event.current.shift ? 10 : 1;
            // Counts the rows placed so far in both loops below, so rows for removed ingredients
            // stack right after the current ones.
            int sh = 0;

            for (int i = 0; i < list.Count; i++)
            {
                EditReq req = list[i];
                // Matched to the original by item name. An item not found there is an added
                // ingredient, and it shows "—" as its original amount.
                int oi = RcIndexOf(orig.Reqs, req.Item);
                bool isNew = oi < 0;
                bool changedReq = !isNew && (orig.Reqs[oi].Amount != req.Amount
                                 || (recipe ? orig.Reqs[oi].PerLevel != req.PerLevel : orig.Reqs[oi].Recover != req.Recover));
                Rect rr = new Rect(r.x + pad, y + sh * (rowH + 4f * s), rw, rowH);
                float by = rr.y + 6f * s;
                if (draw)
                {
                    Fill(rr, _texCard);
                    // A mark down the left edge: green for an added ingredient, gold for a changed one.
                    if (isNew) Fill(new Rect(rr.x, rr.y, 4f * s, rr.height), _texGreen);
                    else if (changedReq) Fill(new Rect(rr.x, rr.y, 4f * s, rr.height), _texGold);
                    RcItemLabel(new Rect(rr.x + 8f * s, rr.y, itemW, rr.height), req.Item, isNew ? Translation.T("rc_new") : null, false);
                    // The original amount, as it stands in the vanilla table.
                    string oa = isNew ? "—" : "x" + orig.Reqs[oi].Amount.ToString(CultureInfo.InvariantCulture);
                    Centered(new Rect(oX, rr.y, origW, rr.height), oa, _sRow);
                    // Remove and restore clicks only record an index here. They are applied after
                    // both loops, so the list is not changed while it is being walked.
                    if (Button(new Rect(xX + small + 4f * s, by, small, small), "x", ButtonKind.Danger, canEdit)) rmIx = i;
                    if (changedReq && Button(new Rect(xX, by, small, small), "↺", ButtonKind.Plain, canEdit)) restIx = i;
                }
                int av = req.Amount;
                // Amounts stay within 1 to 9999, and per-level amounts within 0 to 9999. Only a
                // real change to a value marks the list as changed.
                if (RcStepper(aX, by, amtW, small, draw, canEdit, av.ToString(CultureInfo.InvariantCulture), ref av, 1, 9999, mod))
                { req.Amount = av; changed = true; }

                if (lvlable)
                {
                    int pv = req.PerLevel;
                    if (RcStepper(pX, by, perW, small, draw, canEdit, "+" + pv.ToString(CultureInfo.InvariantCulture), ref pv, 0, 9999, mod))
                    { req.PerLevel = pv; changed = true; }
                }
                else if (!recipe && draw)
                {
                    if (Button(new Rect(pX, by, perW, small), Translation.T(req.Recover ? "rc_recover_on" : "rc_recover_off"), req.Recover ? ButtonKind.Safe : ButtonKind.Plain, canEdit))
                    { req.Recover = !req.Recover; changed = true; }
                }
                sh++;
            }
            // Requirements the vanilla recipe has that this one no longer names —
            // with the amount the vanilla recipe takes, and a button to put them back.
            for (int i = 0; i < orig.Reqs.Count; i++)
            {
                // Lists original ingredients that the current list no longer names, each with a
                // red mark and a button that puts a copy back.
                EditReq req = orig.Reqs[i];
                if (RcIndexOf(list, req.Item) >= 0) continue;
                Rect rr = new Rect(r.x + pad, y + sh * (rowH + 4f * s), rw, rowH);
                if (draw)
                {
                    Fill(rr, _texCard);
                    Fill(new Rect(rr.x, rr.y, 4f * s, rr.height), _texRed);
                    RcItemLabel(new Rect(rr.x + 8f * s, rr.y, itemW, rr.height), req.Item, Translation.T("rc_removed"), true);
                    Centered(new Rect(oX, rr.y, origW, rr.height), "x" + req.Amount.ToString(CultureInfo.InvariantCulture), _sRow);
                    if (Button(new Rect(xX, rr.y + 6f * s, col2, small), "↺", ButtonKind.Plain, canEdit)) resAdd = req.Item;
                }
                sh++;
            }
            y += sh * (rowH + 4f * s) + 4f * s;

            if (rmIx >= 0)
            {
                // The last remaining requirement cannot be removed; a toast explains why instead.
                if (list.Count <= 1) Toast(Translation.T("rc_need_one"), 2);
                else { list.RemoveAt(rmIx); changed = true; }
            }
            // Swaps the edited requirement for a fresh copy of the original, if the item still
            // exists there.
            if (restIx >= 0 && restIx < list.Count)
            {
                int oi = RcIndexOf(orig.Reqs, list[restIx].Item);
                if (oi >= 0) { list[restIx] = orig.Reqs[oi].Clone(); changed = true; }
            }
            // A requirement list is capped at 16 entries. The add button and the item picker use
            // the same cap.
            if (resAdd != null && list.Count < 16)
            {
                int oi = RcIndexOf(orig.Reqs, resAdd);
                if (oi >= 0) { list.Add(orig.Reqs[oi].Clone()); changed = true; }
            }
            if (changed && shared) d.Reqs = list;
            // The effective list from here on is the draft's own list if it has one, otherwise the
            // original's.
            List<EditReq> act = d.Reqs ?? orig.Reqs;

            // ---- add one ----
            float bh = 34f * s;
            float half = Mathf.Min(rw, 320f * s);
            string addT = Translation.T("rc_add_ing");
            // The button toggles the item picker, clears its search and scroll, and is disabled
            // once the list holds 16 entries.
            if (draw && Button(new Rect(r.x + pad, y, half, bh), addT, _rcPicker == 1 ? ButtonKind.Safe : ButtonKind.Plain, canEdit && act.Count < 16))
            { _rcPicker = _rcPicker == 1 ? 0 : 1; _rcPickSearch = ""; RcPickList.Scroll = 0f; }
            y += bh + 8f * s;
            if (_rcPicker == 1) y = RcItemPicker(new Rect(r.x + pad, y, rw, 0f), draw, d, orig);

            // ---- crafting station ----
            float rs = 36f * s, fw = Mathf.Min(200f * s, rw * 0.35f);
            // The effective station is the draft's override if set, else the original. "-" means
            // none. When StationOf finds no station for the name, the raw name is shown as the
            // title.
            string effSt = d.Station ?? orig.Station;
            CraftingStation curSt = effSt == "-" ? null : RecipeEdits.StationOf(ZNetScene.instance, effSt);
            string stTitle = effSt == "-" ? Translation.T("rc_no_station")
                             : curSt != null ? RcStationTitle(curSt) : effSt;
            if (draw)
            {
                Label(new Rect(r.x + pad, y + 8f * s, fw, 22f * s), Translation.T("rc_station"), _sDesc);
                Rect sr = new Rect(r.x + pad + fw, y, Mathf.Min(320f * s, rw - fw), rs);
                // Clicking toggles the station picker. When the station is overridden, the
                // original's name follows in parentheses.
                if (Button(sr, "", d.Station != null ? ButtonKind.Safe : ButtonKind.Plain, canEdit)) { _rcPicker = _rcPicker == 2 ? 0 : 2; RcPickList.Scroll = 0f; }
                ThumbRow(sr, curSt != null ? GameAccess.PieceIcon(curSt.gameObject.name) : null,
                         stTitle + (d.Station != null ? "   (" + RcStationName(orig) + ")" : ""));
            }
            y += rs + 6f * s;
            if (_rcPicker == 2) y = RcStationPicker(new Rect(r.x + pad, y, rw, 0f), draw, d, orig);

            // ---- level and amount (recipe only) ----
            if (recipe)
            {
                // A draft level counts only when it is at least 1; otherwise the original is
                // shown. The stepper covers 1 to 10, and the draft is written only when the value
                // moved. Stepping back to the original is undone by RcTidy below.
                int lv = d.Level >= 1 ? d.Level : orig.Level, nlv = lv;
                if (draw) Label(new Rect(r.x + pad, y + 8f * s, fw, 22f * s),
                    Translation.T("rc_level") + (d.Level >= 1 ? "   (" + orig.Level + ")" : ""), _sDesc);
                RcStepper(r.x + pad + fw, y + 6f * s, (rs - 12f * s) * 2f + 70f * s, rs - 12f * s, draw, canEdit, lv.ToString(CultureInfo.InvariantCulture), ref lv, 1, 10, 1);
                if (lv != nlv) d.Level = lv;
                y += rs + 6f * s;

                // Same pattern for the crafted amount: range 1 to 9999, steps of 10 while Shift is
                // held.
                int am = d.Amount >= 1 ? d.Amount : orig.Amount, nam = am;
                int amod = UnityEngine.Event.current != null && UnityEngine.Event.current.shift ? 10 : 1;
                if (draw) Label(new Rect(r.x + pad, y + 8f * s, fw, 22f * s),
                    Translation.T("rc_amount") + (d.Amount >= 1 ? "   (" + orig.Amount + ")" : ""), _sDesc);
                RcStepper(r.x + pad + fw, y + 6f * s, (rs - 12f * s) * 2f + 70f * s, rs - 12f * s, draw, canEdit, am.ToString(CultureInfo.InvariantCulture), ref am, 1, 9999, amod);
                if (am != nam) d.Amount = am;
                y += rs + 6f * s;
            }

            // ---- whole entry: on or off ----
            bool on = d.Enabled >= 0 ? d.Enabled == 1 : orig.Enabled;
            if (draw)
            {
                Label(new Rect(r.x + pad, y + 8f * s, fw, 22f * s),
                    Translation.T(recipe ? "rc_enabled_recipe" : "rc_enabled_piece"), _sDesc);
                if (Button(new Rect(r.x + pad + fw, y, 110f * s, rs), on ? "ON" : "OFF", on ? ButtonKind.Safe : ButtonKind.Danger, canEdit))
                { d.Enabled = on ? 0 : 1; }
            }
            y += rs + 12f * s;

            // ---- the actions ----
            RcTidy(d, orig, recipe);
            bool dirty = RcDirty();
            bool saved = RcSaved(_rcSel) != null;
            string applyT = Translation.T("rc_apply"), discT = Translation.T("rc_discard"), restoreT = Translation.T("rc_restore");
            float applyW = Measure(applyT, _sBtnText).x + 34f * s, discW = Measure(discT, _sBtnText).x + 30f * s, restW = Measure(restoreT, _sBtnText).x + 30f * s;
            if (draw)
            {
                float bx = r.x + pad;
                // Apply writes the draft, and Discard reloads the saved entry through RcSelect.
                if (Button(new Rect(bx, y, applyW, 38f * s), applyT, ButtonKind.Gold, canEdit && dirty)) RcCommit(_rcSel, d);
                bx += applyW + 8f * s;
                if (Button(new Rect(bx, y, discW, 38f * s), discT, ButtonKind.Plain, dirty)) RcSelect(_rcSel);
                bx += discW + 8f * s;
                // Take the entry off the file — every requirement back to vanilla
                // and whatever else was saved. The draft follows suit, so the button
                // goes inert the moment there is nothing left to take off.
                if (Button(new Rect(bx, y, restW, 38f * s), restoreT, ButtonKind.Danger, canEdit && (saved || !d.Empty)))
                {
                    // The draft is reset even when nothing is saved, which clears unsaved edits.
                    // The file is only written when an entry existed.
                    _rcDraft = new EditEntry { Key = _rcSel };
                    if (saved) RcCommit(_rcSel, null);
                }
            }
            y += 38f * s;
            if (dirty)
            {
                y += 6f * s;
                if (draw) Label(new Rect(r.x + pad, y, rw, 20f * s), Translation.T("rc_unsaved"), _sGold);
                y += 22f * s;
            }
            // The unsaved note's height is counted in both passes, since dirty is worked out in
            // both.
            return y - start;
        }

        /// <summary>
        /// Same naming rule as the station row: "-" gives the translated "no station", a known
        /// object gives its title, and anything else gives the raw name.
        /// </summary>
        private static string RcStationName(RcOrig o)
        {
            return o.Station == "-" ? Translation.T("rc_no_station")
                   : o.StationObj != null ? RcStationTitle(o.StationObj) : o.Station;
        }

        /// <summary>
        /// A linear search by exact string equality that returns the first match, or -1.
        /// </summary>
        private static int RcIndexOf(List<EditReq> list, string item)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Item == item) return i;
            return -1;
        }

        /// <summary>
        /// Gives the draft its own copy of the original requirements, so the item picker has a list
        /// to add to. An existing list is left as it is.
        /// </summary>
        private static void RcEnsureReqs(EditEntry d, RcOrig o)
        {
            if (d.Reqs != null) return;
            d.Reqs = new List<EditReq>(o.Reqs.Count);
            for (int i = 0; i < o.Reqs.Count; i++) d.Reqs.Add(o.Reqs[i].Clone());
        }

        /// <summary>
        /// Draws nothing and returns false in the measure pass. Minus and plus are disabled at min
        /// and max, and each step is clamped. With value 5, min 1 and step 10, minus gives 1.
        /// Returns true only when the value actually changed.
        /// </summary>
        private static bool RcStepper(float x, float y, float width, float bs, bool draw, bool canEdit, string text, ref int value, int min, int max, int step)
        {
            if (!draw) return false;
            int before = value; bool moved = false;
            if (Button(new Rect(x, y, bs, bs), "-", ButtonKind.Plain, canEdit && before > min)) { value = Mathf.Max(min, before - step); moved = true; }
            Centered(new Rect(x + bs, y, width - bs * 2f, bs), text, _sName);
            if (Button(new Rect(x + width - bs, y, bs, bs), "+", ButtonKind.Plain, canEdit && before < max)) { value = Mathf.Min(max, before + step); moved = true; }
            return moved && value != before;
        }

        private static void RcItemLabel(Rect box, string item, string tag, bool red)
        {
            float s = _scale; float h = Mathf.Min(box.height - 10f * s, 32f * s);
            Thumb(new Rect(box.x, box.y + (box.height - h) * 0.5f, h, h), GameAccess.ItemIcon(item));
            string n = GameAccess.ItemName(item);
            // Falls back to the prefab name when the display name is empty or still an
            // untranslated '$' token.
            if (string.IsNullOrEmpty(n) || n[0] == '$') n = item;
            if (tag != null) n += "  (" + tag + ")";
            // Removed ingredients are drawn in the error style, tagged ones in the ok style, and
            // the rest plainly.
            Label(new Rect(box.x + h + 8f * s, box.y + (box.height - 22f * s) * 0.5f, Mathf.Max(10f * s, box.width - h - 8f * s), 22f * s),
                  n, red ? _sError : (tag != null ? _sOk : _sRow));
        }

        private static float RcItemPicker(Rect r, bool draw, EditEntry d, RcOrig o)
        {
            float s = _scale; float y = r.y; float width = r.width;
            if (draw)
            {
                Rect b = new Rect(r.x, y, width, 32f * s);
                Fill(b, _texBox); Frame(b, 1f, _texLine);
                const string name = "UQ_RcPick";
                GUI.SetNextControlName(name);
                // The search field takes at most 40 characters. The placeholder is drawn only
                // while it is empty and not focused.
                _rcPickSearch = GUI.TextField(new Rect(b.x + 8f * s, b.y + 5f * s, b.width - 16f * s, b.height - 9f * s), _rcPickSearch ?? "", 40, _sField);
                if (string.IsNullOrEmpty(_rcPickSearch) && QolUi.FocusName() != name)
                    Label(new Rect(b.x + 10f * s, b.y + 6f * s, b.width - 20f * s, 22f * s), Translation.T("rc_pick_item"), _sMeta);
            }
            y += 32f * s + 6f * s;

            List<ItemOption> all = ItemOptions();
            // Matches the trimmed, lowercased query as a substring of the title or the prefab.
            // Only prefabs that RecipeEdits.ValidName accepts are kept, and _rcPickMatch holds
            // indexes into the full option list.
            string q = (_rcPickSearch ?? "").Trim().ToLowerInvariant();
            _rcPickMatch.Clear();
            for (int i = 0; i < all.Count; i++)
                if (q.Length == 0 || all[i].Title.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0
                    || all[i].Prefab.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0)
                    if (RecipeEdits.ValidName(all[i].Prefab)) _rcPickMatch.Add(i);

            float used;
            int pick = DrawRows(new Rect(r.x, y, width, 0f), draw, _rcPickMatch.Count, 7f,
                                k => all[_rcPickMatch[k]].Title, k => false,
                                k => GameAccess.ItemIcon(all[_rcPickMatch[k]].Prefab), RcPickList, out used);
            y += used + 6f * s;

            // A pick adds the item with amount 1 and closes the picker. An item already listed
            // gets a toast, and at 16 entries nothing is added.
            if (pick >= 0 && pick < _rcPickMatch.Count)
            {
                string item = all[_rcPickMatch[pick]].Prefab;
                RcEnsureReqs(d, o);
                if (RcIndexOf(d.Reqs, item) >= 0) Toast(Translation.T("rc_already"), 2);
                else if (d.Reqs.Count < 16) { d.Reqs.Add(new EditReq { Item = item, Amount = 1 }); _rcPicker = 0; }
            }
            return y;
        }

        private static float RcStationPicker(Rect r, bool draw, EditEntry d, RcOrig o)
        {
            float s = _scale;
            List<CraftingStation> sts = RecipeEdits.Stations();
            float used;
            // Row 0 is "no station", and row k maps to sts[k - 1]. The highlighted row is the
            // effective station.
            int pick = DrawRows(new Rect(r.x, r.y, Mathf.Min(r.width, 420f * s), 0f), draw, sts.Count + 1, 7f,
                                k => k == 0 ? Translation.T("rc_no_station") : RcStationTitle(sts[k - 1]),
                                k => (d.Station ?? o.Station) == (k == 0 ? "-" : sts[k - 1].gameObject.name),
                                k => k == 0 ? null : GameAccess.PieceIcon(sts[k - 1].gameObject.name),
                                RcPickList, out used);
            if (pick >= 0)
            {
                // Choosing the original station also sets an override here. RcTidy removes it
                // before the dirty check.
                d.Station = pick == 0 ? "-" : sts[pick - 1].gameObject.name;
                _rcPicker = 0;
            }
            return r.y + used + 8f * s;
        }

        // ==================== MANAGEMENT ====================

        private static void BuildManagementPages()
        {
            // Results reported by Management are shown as toasts with their level.
            Management.OnResult = (string text, int level) => Toast(text, level);

            PanelPage plp = AddPage("mg_players", "page_mg_players", "page_mg_players_intro",
                                    "TrophyDraugr", true, null, "side_management");
            plp.Custom = MgPlayers; plp.Staff = true;

            PanelPage pwl = AddPage("mg_whitelist", "page_mg_whitelist", "page_mg_whitelist_intro",
                                    "wood_door", false, null, null);
            pwl.Custom = MgWhitelist;

            PanelPage pst = AddPage("mg_staff", "page_mg_staff", "page_mg_staff_intro",
                                    "HelmetDverger", true, null, null);
            pst.Custom = MgStaff;
            Toggle(pst, Cfg.MgAdminManage);

            PanelPage ppm = AddPage("mg_perms", "page_mg_perms", "page_mg_perms_intro",
                                    "Thistle", true, null, null);
            ppm.Custom = MgPerms;
            // When the local player is not the master, these three cards are flagged as having no
            // effect, locked while dimmed, and given a note saying they are for the master only.
            Func<bool> notMaster = () => { return !Management.LocalIsMaster; };
            Func<string> whyNotMaster = () => { return Translation.T("dv_master_only"); };
            PanelCard[] permCards = { Toggle(ppm, Cfg.DevAutoMaster), Toggle(ppm, Cfg.DevAutoLocal),
                                      Toggle(ppm, Cfg.DevAllCommands) };
            for (int i = 0; i < permCards.Length; i++) {
                permCards[i].NoEffect = notMaster;
                permCards[i].LockWhenDim = notMaster;
                permCards[i].DimNote = whyNotMaster;
            }

            PanelPage pmd = AddPage("mg_mods", "page_mg_mods", "page_mg_mods_intro",
                                    "MechanicalSpring", true, null, null);
            pmd.Custom = MgMods;
            Toggle(pmd, Cfg.KickWithoutMod);
            Toggle(pmd, Cfg.MgModCheck);
            Toggle(pmd, Cfg.MgPatcherCheck);

            AddPage("mg_conflicts", "page_mg_conflicts", "page_mg_conflicts_intro", "Ooze", true, null, null).Custom = MgConflicts;
        }

        // ---- shared drawing ----

        /// <summary>Draws one Management page into rect r and returns how tall it is.
        /// Runs in both the measure pass and the draw pass, and everything in it
        /// draws exactly what it measures — a height that differed between the
        /// two would clip the panel.</summary>
        private static float DrawManagement(int page, Rect r, bool draw)
        {
            // The Conflict Finder is this world's data, not the master's, so it is
            // drawn without waiting on a reply.
            if (page == MgConflicts) return MgDrawConflicts(r, r.y, draw) - r.y + 12f * _scale;
            // Only the draw pass asks Management for data; the measure pass reads whatever is
            // already held.
            if (draw) Management.Request(false);
            MgData d = Management.Data;
            float s = _scale, y = r.y;
            // Until data arrives, a loading line with a fixed height of 50 units is shown.
            if (d == null) {
                if (draw) Label(new Rect(r.x, y + 6f * s, r.width, 40f * s), Translation.T("mg_loading"), _sIntro);
                return 50f * s;
            }
            MgRole role = (MgRole)d.Role;
            // Pages 40 to 43 each have a drawer. Any other number leaves y unchanged and reports
            // only the 12-unit bottom margin.
            switch (page) {
            case 40: y = MgDrawPlayers(r, y, d, role, draw); break;
            case 41: y = MgDrawWhitelist(r, y, d, role, draw); break;
            case 42: y = MgDrawStaff(r, y, d, role, draw); break;
            case 43: y = MgDrawMods(r, y, d, role, draw); break;
            }
            return y - r.y + 12f * s;
        }

        /// <summary>The styles for the lines under a finding, rebuilt only when the
        /// font size changes.</summary>
        private static void CfStyles()
        {
            // Rebuilt on the first call and whenever the meta style's font size changes; otherwise
            // the cached styles are kept.
            if (_sCfLine != null && _sCfLine.fontSize == _sMeta.fontSize) return;
            _sCfLine = new GUIStyle(_sMeta) { wordWrap = false, clipping = TextClipping.Clip };

            // Tag styles 0, 1 and 2 copy the ok, gold and error styles. They are right-aligned, do
            // not wrap, and use the meta font size.
            GUIStyle[] tones = { _sOk, _sGold, _sError };
            for (int i = 0; i < 3; i++)
                _sCfTag[i] = new GUIStyle(tones[i]) { wordWrap = false, alignment = TextAnchor.MiddleRight,
                                                      fontSize = _sMeta.fontSize };
        }

        /// <summary>
        /// Risk 2 maps to high and 1 to mid. Any other value, negatives included, maps to low.
        /// </summary>
        private static string CfRiskText(int risk)
        {   return Translation.T(risk == 2 ? "cf_risk_high" : risk == 1 ? "cf_risk_mid" : "cf_risk_low");
        }

        /// <summary>
        /// One sentence for the finding's state.
        /// </summary>
        private static string CfWhy(ModConflicts.Shared it)
        {
            // The order of checks matters. Both sides rewriting comes first, then one side
            // rewriting while the other skips, then both skipping, and only then a single flag.
            // With no flag set, the result is an empty string.
            if (it.TheyRewrite && it.WeRewrite) return Translation.T("cf_why_both_rewrite");
            if ((it.TheyRewrite && it.WeSkip) || (it.WeRewrite && it.TheySkip))
                                                return Translation.T("cf_why_rewrite_skip");
            if (it.TheySkip && it.WeSkip)       return Translation.T("cf_why_both_skip");
            if (it.TheyRewrite)                 return Translation.T("cf_why_they_rewrite");
            if (it.TheySkip)                    return Translation.T("cf_why_they_skip");
            if (it.WeRewrite)                   return Translation.T("cf_why_we_rewrite");
            if (it.WeSkip)                      return Translation.T("cf_why_we_skip");
            return "";
        }
    }
}
