/*
 * Holds the draft-and-commit logic behind the creature and item editors: each keeps a draft
 * (`_ceDraft`, `_ieDraft`) for the selected key and compares it with the entry parsed from the
 * saved text (`CreatureEdits.Text`, `ItemEdits.Text`). Writes go back through `Commit` into the
 * matching config setting. `CeDetail` serves both for measuring and for drawing, chosen by its
 * `draw` flag, and edits the draft in place as rows are handled. Every edit sets `_ceTouched`; at
 * the end of a pass that flag triggers `CeTidy` and a fresh dirty check, then is cleared. Parsed
 * files and dirty results are cached, keyed by the identity of the text string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
    /// <summary>
    /// Turns the prefab's original drop table into editable rows, skipping null drops and drops
    /// without a prefab; a null table gives an empty list. Max is raised to Min if lower, and
    /// chance becomes a per-mille integer clamped to 1..1000: 0.25 gives 250, 0.0004 rounds to 0
    /// and is lifted to 1.
    /// </summary>
    private static List<CeDrop> CeOriginalDrops(CharacterDrop cd)
    {
        List<CeDrop> r = new List<CeDrop>();
        List<CharacterDrop.Drop> src = CreatureEdits.OriginalDrops(cd);
        if (src == null)
            return r;
        for (int i = 0; i < src.Count; i++)
        {
            CharacterDrop.Drop d = src[i];
            if (d == null || d.m_prefab == null)
                continue;
            r.Add(new CeDrop { Item = ((UnityEngine.Object)d.m_prefab).name, Min = d.m_amountMin, Max = Mathf.Max(d.m_amountMin, d.m_amountMax), Chance = Mathf.Clamp(Mathf.RoundToInt(d.m_chance * 1000f), 1, 1000), OnePerPlayer = d.m_onePerPlayer });
        }
        return r;
    }
    /// <summary>
    /// Order matters here: the same drops in another order count as different.
    /// </summary>
    private static bool CeSameDrops(List<CeDrop> a, List<CeDrop> b)
    {
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i].Item != b[i].Item || a[i].Min != b[i].Min || a[i].Max != b[i].Max || a[i].Chance != b[i].Chance || a[i].OnePerPlayer != b[i].OnePerPlayer)
                return false;
        return true;
    }

    // The saved file, parsed once per change of its text rather than on every call
    private static Dictionary<string, CeEntry> CeParsed()
    {
        string t = CreatureEdits.Text;
        // Compares string references, not contents, so parsing runs on the first call and whenever
        // a different string instance is set, even one with equal text.
        if (_ceParsed == null || (object)t != (object)_ceParsedText)
        {
            _ceParsedText = t;
            _ceParsed = CreatureEdits.Parse(t);
        }
        return _ceParsed;
    }
    private static CeEntry CeSaved(string key)
    {
        CeEntry e;
        // A null key or a key with no saved line both give null.
        return key != null && CeParsed().TryGetValue(key, out e) ? e : null;
    }

    // Comparing the two canonicalised strings - a value typed and then put back, or pointed
    // somewhere else and then back, counts as untouched rather than pending
    // Reparsing and recomposing the file on every repaint showed up as a steady per-frame cost,
    // and does not move while the file and the draft do not - remembered until either changes
    private static bool CeDirty()
    {
        // With no draft there is nothing to apply, so never dirty.
        if (_ceDraft == null)
            return false;
        // The cached answer is reused only if nothing was edited in this pass and the saved text
        // is still the same instance; any edit sets `_ceTouched` and forces a recompute.
        if (!_ceTouched && (object)_ceDirtyText == (object)CreatureEdits.Text)
            return _ceDirtyCache;
        _ceDirtyText = CreatureEdits.Text;
        return _ceDirtyCache = CeDirtyNow();
    }
    private static bool CeDirtyNow()
    {
        // A creature with no saved line is compared as an empty entry under the same key.
        CeEntry s = CeSaved(_mmSel) ?? new CeEntry { Key = _mmSel };
        Dictionary<string, CeEntry> d = new Dictionary<string, CeEntry>(StringComparer.Ordinal), c = new Dictionary<string, CeEntry>(StringComparer.Ordinal);
        // Empty entries are left out of both maps, so an empty draft against no saved line writes
        // identical text and counts as clean.
        if (!_ceDraft.Empty)
            d[_mmSel] = _ceDraft;
        if (!s.Empty)
            c[_mmSel] = s;
        return CreatureEdits.Write(d) != CreatureEdits.Write(c);
    }

    // An empty entry goes back to no entry at all; a file grown too big for the setting is refused
    private static void CeCommit(string key, CeEntry entry)
    {
        // Does nothing when the setting is absent or no key is given.
        if (Cfg.CreatureChanges == null || key == null)
            return;
        // Works on a copy of the cached map so the cache itself is not altered before the write is
        // accepted.
        Dictionary<string, CeEntry> all = new Dictionary<string, CeEntry>(CeParsed(), StringComparer.Ordinal);
        if (entry == null || entry.Empty)
            all.Remove(key);
        else
            all[key] = entry.Clone();
        string t = CreatureEdits.Write(all);
        // The oversized text is not written; the draft stays as it is so the user can trim it.
        if (t.Length > RcMaxText)
        {
            Toast(Translation.T("rc_too_big"), 2);
            return;
        }
        // Keyboard focus is taken off any IMGUI control before the new text is committed.
        UnityEngine.GUIUtility.keyboardControl = 0;
        Commit(Cfg.CreatureChanges, t);
    }

    // A creature's weapon may be carried by other creatures too; listing up to four of them shows
    // what an edit would reach - cached per creature, because scanning the whole prefab bank is
    // far too much to do while building rows every frame
    private static string CeSharedWith(string attack, string self)
    {
        // Before the scene exists there is nothing to scan, and null means no note is drawn.
        ZNetScene s = ZNetScene.instance;
        if (s == null || s.m_prefabs == null)
            return null;
        List<string> names = new List<string>();
        // The scan stops as soon as four other creatures are found, in prefab-bank order.
        for (int i = 0; i < s.m_prefabs.Count && names.Count < 4; i++)
        {
            GameObject go = s.m_prefabs[i];
            // The creature itself is skipped by prefab name.
            if (go == null || ((UnityEngine.Object)go).name == self)
                continue;
            // Only prefabs with a `Humanoid` are checked, since attacks are read from those.
            if (go.GetComponent<Humanoid>() == null)
                continue;
            List<ItemDrop> all = CreatureEdits.Attacks(go);
            for (int k = 0; k < all.Count; k++)
                if (((UnityEngine.Object)((UnityEngine.Component)all[k]).gameObject).name == attack)
                {
                    Character c = go.GetComponent<Humanoid>();
                    names.Add(MmTitle(c.m_name, ((UnityEngine.Object)go).name));
                    break;
                }
        }
        // Null rather than an empty string when none match, so the caller can skip the note.
        return names.Count == 0 ? null : string.Join(", ", names.ToArray());
    }

    // The chosen creature's own settings - health, speed, resistances, how hard each attack hits,
    // what it drops. Nothing here touches the game until you press Apply. Returns the height drawn
    private static float CeDetail(Rect r, bool draw, bool canEdit)
    {
        // With `draw` false, only `y` advances, giving the height for layout; the same code path
        // must run in both modes so measured and drawn heights agree.
        float s = _scale, y = r.y;
        float width = r.width;
        float pad = 14f * s;
        MmRow row = MmFind(_mmSel);
        GameObject prefab = row != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.Key) : null;
        Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
        // Placeholder card 60 units tall at scale 1, shown when any of selection, prefab or draft
        // is missing.
        if (row == null || ch == null || _ceDraft == null)
        {
            // No creature is selected, or it has no prefab. Drawing nothing would leave a blank
            // gap under the search - say what to do instead
            float b = 60f * s;
            if (draw)
            {
                Rect c0 = new Rect(r.x, y, width, b);
                Fill(c0, _texCard);
                Frame(c0, 1f, _texLine);
                Label(new Rect(c0.x + 14f * s, c0.y + 18f * s, width - 28f * s, 24f * s), Translation.T("mm_pick_one"), _sMeta);
            }
            return b;
        }
        CeEntry d = _ceDraft;
        CharacterDrop drop = prefab.GetComponent<CharacterDrop>();

        // Attack list and original drops are recomputed when the creature changes or applied edits
        // change (`AppliedVersion`); the cached drop view is dropped and `_ceTouched` forces a new
        // dirty check.
        if (_ceInfoKey != row.Key || _ceInfoVer != CreatureEdits.AppliedVersion)
        {
            _ceInfoKey = row.Key;
            _ceInfoVer = CreatureEdits.AppliedVersion;
            _ceAttacks = CreatureEdits.Attacks(prefab);
            _ceOrigDrops = CeOriginalDrops(drop);
            _ceView = null;
            _ceTouched = true;
        }
        List<ItemDrop> atk = _ceAttacks;
        float w = width - pad * 2f, top = y;
        y += pad;
        // Holding Shift makes every stepper in this panel move ten times as far.
        int mult = Event.current != null && Event.current.shift ? 10 : 1;
        y = MmHead(r, y, draw, row, ch.m_boss ? Translation.T("mm_boss") : null);
        y = MmModes(r, y, draw, row);

        float rowH = 36f * s, bs = rowH - 10f * s;
        float labelW = Mathf.Min(220f * s, w * 0.42f), stepper = bs * 2f + 90f * s;
        // A Health below 1 means no override: the original is shown and the label only gains
        // "(original)" once overridden.
        int origH = Mathf.RoundToInt(CreatureEdits.OriginalHealth(ch));
        int curH = d.Health >= 1 ? d.Health : origH, newH = curH;
        if (draw)
            Label(new Rect(r.x + pad, y + 8f * s, labelW, 22f * s), Translation.T("mm_health") + (d.Health >= 1 ? "   (" + origH + ")" : ""), _sDesc);
        // Step is a twentieth of the original health, at least 1: 300 steps by 15 (150 with
        // Shift), 10 steps by 1.
        RcStepper(r.x + pad + labelW, y + 5f * s, stepper, bs, draw, canEdit, curH.ToString(CultureInfo.InvariantCulture), ref newH, 1, 1000000, Mathf.Max(1, origH / 20) * mult);
        if (newH != curH)
        {
            d.Health = newH;
            _ceTouched = true;
        }
        y += rowH + 4f * s;
        // A Speed below 10 means no override and reads as 100%; once set it stays within 10..500
        // in steps of 5.
        int curSp = d.Speed >= 10 ? d.Speed : 100, newSp = curSp;
        if (draw)
            Label(new Rect(r.x + pad, y + 8f * s, labelW, 22f * s), Translation.T("mm_speed") + (d.Speed >= 10 ? "   (100%)" : ""), _sDesc);
        RcStepper(r.x + pad + labelW, y + 5f * s, stepper, bs, draw, canEdit, curSp.ToString(CultureInfo.InvariantCulture) + "%", ref newSp, 10, 500, 5 * mult);
        if (newSp != curSp)
        {
            d.Speed = newSp;
            _ceTouched = true;
        }
        y += rowH + 10f * s;

        if (draw)
            Label(new Rect(r.x + pad, y, w, 20f * s), Translation.T("mm_resistances").ToUpperInvariant(), _sSection);
        y += 24f * s;
        HitData.DamageModifiers oldMods = CreatureEdits.OriginalMods(ch);
        // Two columns when the row is at least 560 scaled units wide, each half the width less the
        // 8-unit gap; otherwise one full-width column.
        float cell = w >= 560f * s ? (w - 8f * s) / 2f : w;
        int cols = cell < w ? 2 : 1;
        float nameW = Mathf.Min(150f * s, cell * 0.45f);
        // Ten resistance slots, indexed the same way for `ResKeys`, `GetRes` and `d.Res`.
        for (int i = 0; i < 10; i++)
        {
            int c = i % cols, row0 = i / cols;
            float x = r.x + pad + c * (cell + 8f * s), cy = y + row0 * (34f * s);
            int origR = (int)CreatureEdits.GetRes(oldMods, i);
            // A negative value in `d.Res` means keep the original for that slot.
            int curR = d.Res != null && d.Res[i] >= 0 ? d.Res[i] : origR;
            bool edited = curR != origR;
            if (draw)
            {
                if (edited)
                    Fill(new Rect(x, cy + 2f * s, 4f * s, 26f * s), _texGold);
                Label(new Rect(x + 8f * s, cy + 5f * s, nameW, 22f * s), Translation.T(ResKeys[i]), _sDesc);
                string txt = ResName(curR) + (edited ? "  (" + ResName(origR) + ")" : "");
                if (Button(new Rect(x + 8f * s + nameW, cy, cell - nameW - 8f * s, 30f * s), txt, edited ? 2 : 0, canEdit))
                {
                    // The array is made on first click, filled with -1, so only the clicked slot
                    // becomes an override.
                    if (d.Res == null)
                    {
                        d.Res = new int[10];
                        for (int k = 0; k < d.Res.Length; k++)
                            d.Res[k] = -1;
                    }
                    // Each click replaces the value with what `NextRes` returns for the current
                    // one.
                    d.Res[i] = NextRes(curR);
                    _ceTouched = true;
                }
            }
        }
        // Rows needed are ten divided by the column count, rounded up: 5 rows for two columns, 10
        // for one.
        y += ((10 + cols - 1) / cols) * (34f * s) + 10f * s;
        if (atk.Count > 0)
        {
            if (draw)
                Label(new Rect(r.x + pad, y, w, 20f * s), Translation.T("mm_attacks").ToUpperInvariant(), _sSection);
            y += 24f * s;
            // Finding who else carries each weapon is a prefab scan - a few rows, but once only for
            // the whole creature rather than once per row per frame
            if (_ceSharedFor != row.Key)
            {
                _ceSharedFor = row.Key;
                CeShared.Clear();
                for (int i = 0; i < atk.Count; i++)
                    CeShared[((UnityEngine.Object)((UnityEngine.Component)atk[i]).gameObject).name] = CeSharedWith(((UnityEngine.Object)((UnityEngine.Component)atk[i]).gameObject).name, row.Key);
            }
            for (int a = 0; a < atk.Count; a++)
            {
                ItemDrop item = atk[a];
                string key = ((UnityEngine.Object)((UnityEngine.Component)item).gameObject).name;
                float origA = CreatureEdits.OriginalDamage(item.m_itemData.m_shared);
                // A percentage of original damage; an attack missing from the map is at 100.
                int curA = d.Attacks != null && d.Attacks.ContainsKey(key) ? d.Attacks[key] : 100;
                int newA = curA;
                // Shows original and scaled damage: original 40 at 150% reads 40 and 60.
                string title = MmTitle(item.m_itemData.m_shared.m_name, key) + "   " + Translation.T("mm_damage_now", origA.ToString("0", CultureInfo.InvariantCulture), (origA * curA / 100f).ToString("0", CultureInfo.InvariantCulture));
                Rect ar = new Rect(r.x + pad, y, w, rowH + 6f * s);
                if (draw)
                {
                    Fill(ar, _texCard);
                    if (curA != 100)
                        Fill(new Rect(ar.x, ar.y, 4f * s, ar.height), _texGold);
                    Label(new Rect(ar.x + 10f * s, ar.y + 10f * s, w - stepper - 24f * s, 22f * s), title, _sRow);
                }
                // Range 0..1000%, 10 points per click, 100 with Shift.
                RcStepper(ar.xMax - stepper - 8f * s, ar.y + 8f * s, stepper, bs, draw, canEdit, curA.ToString(CultureInfo.InvariantCulture) + "%", ref newA, 0, 1000, 10 * mult);
                if (newA != curA)
                {
                    // The map is created on first change, so untouched creatures keep a null
                    // `Attacks`.
                    if (d.Attacks == null)
                        d.Attacks = new Dictionary<string, int>(StringComparer.Ordinal);
                    d.Attacks[key] = newA;
                    _ceTouched = true;
                }
                y += ar.height + 4f * s;
                string shared;
                if (CeShared.TryGetValue(key, out shared) && shared != null)
                {
                    string note = Translation.T("mm_attack_shared", shared);
                    float noteH = HeightOf(note, _sMeta, w);
                    if (draw)
                        Label(new Rect(r.x + pad, y, w, noteH), note, _sMeta);
                    y += noteH + 4f * s;
                }
            }
            y += 8f * s;
        }

        if (draw)
            Label(new Rect(r.x + pad, y, w, 20f * s), Translation.T("mm_drops").ToUpperInvariant(), _sSection);
        y += 24f * s;
        // With drops locked or no `CharacterDrop` on the prefab, a message replaces the drop
        // editor.
        if (CreatureEdits.DropsLocked || drop == null)
        {
            string msg = Translation.T(drop == null ? "mm_drops_none" : "mm_drops_locked");
            float msgH = HeightOf(msg, _sMeta, w);
            if (draw)
                Label(new Rect(r.x + pad, y, w, msgH), msg, _sMeta);
            y += msgH + 10f * s;
        }
        else
        {
        List<CeDrop> orig = _ceOrigDrops, cur = d.Drops;
        // When the draft has no drop list yet, rows edit `_ceView`, a clone of the originals kept
        // across frames, so merely viewing does not create an override.
        bool made = cur == null;
        if (made)
        {
            if (_ceView == null)
            {
                _ceView = new List<CeDrop>(orig.Count);
                for (int i = 0; i < orig.Count; i++)
                    _ceView.Add(orig[i].Clone());
            }
            cur = _ceView;
        }
        bool edited = false;
        int gone = -1;
        // `dL` is a square button's side; `CeBtn` is a min/max stepper's width and `dFull` the
        // wider chance stepper's.
        float dBtn = 40f * s, dL = dBtn - 12f * s, CeBtn = dL * 2f + 44f * s, dFull = dL * 2f + 64f * s;
        float opW = Mathf.Max(70f * s, Measure(Translation.T("mm_one_per_player"), _sBtnText).x + 16f * s);
        // Columns are laid out right to left from the delete button: delete, once-per-player,
        // chance, max, min; `amMaxW` and `amMinW` hold x positions.
        float xDel = r.x + pad + w - 6f * s - dL;
        float opX = xDel - 6f * s - opW;
        float chW = opX - 6f * s - dFull;
        float amMaxW = chW - 6f * s - CeBtn;
        float amMinW = amMaxW - 6f * s - CeBtn;
        // Not room for both steppers plus the chance readout - keep the delete button and the
        // once-per-player flag in the right spots and carry the rest under them, instead of
        // letting the item name run under them
        float itemW = Mathf.Max(60f * s, amMinW - 8f * s - (r.x + pad + 8f * s));
        // Under 120 scaled units for the name, each row takes a second line for its controls.
        bool stack = itemW < 120f * s;
        // Column headings only fit above side-by-side rows.
        if (draw && !stack)
        {
            Centered(new Rect(amMinW, y, CeBtn, 18f * s), Translation.T("mm_h_min").ToUpperInvariant(), _sSection);
            Centered(new Rect(amMaxW, y, CeBtn, 18f * s), Translation.T("mm_h_max").ToUpperInvariant(), _sSection);
            Centered(new Rect(chW, y, dFull, 18f * s), Translation.T("mm_h_chance").ToUpperInvariant(), _sSection);
        }
        y += 22f * s;
        for (int i = 0; i < cur.Count; i++)
        {
            CeDrop it = cur[i];
            // Stacked, this row is twice as tall and the second column sits below the first
            // rather than off to the right
            float rowH2 = stack ? dBtn * 2f + 4f * s : dBtn;
            Rect ir = new Rect(r.x + pad, y, w, rowH2);
            float col2 = stack ? ir.y + dBtn + 6f * s : ir.y + 6f * s;
            // When stacked, the control block shifts left so the min stepper starts at the item
            // name's indent; every control on the second line moves by the same `dx`.
            float dx = stack ? r.x + pad + 8f * s - amMinW : 0f;
            if (draw)
            {
                Fill(ir, _texCard);
                RcItemLabel(new Rect(ir.x + 8f * s, ir.y, stack ? w - 16f * s : itemW, dBtn), it.Item, null, false);
                // Deletion is only recorded here and done after the loop, so the list is not
                // changed while being walked.
                if (Button(new Rect(xDel, ir.y + 6f * s, dL, dL), "x", ButtonKind.Danger, canEdit))
                    gone = i;
                if (Button(new Rect(opX + dx, col2, opW, dL), Translation.T("mm_one_per_player"), it.OnePerPlayer ? 2 : 0, canEdit))
                {
                    it.OnePerPlayer = !it.OnePerPlayer;
                    edited = true;
                }
            }
            // Copies let each stepper report a change against the values it started with.
            int curMin = it.Min, curMax = it.Max, curChance = it.Chance;
            if (RcStepper(amMinW + dx, col2, CeBtn, dL, draw, canEdit, curMin.ToString(CultureInfo.InvariantCulture), ref curMin, 0, 999, mult))
            {
                it.Min = curMin;
                // Raising Min past Max drags Max along: Min 3 with Max 2 leaves both at 3.
                if (it.Max < curMin)
                    it.Max = curMin;
                edited = true;
            }
            // Max cannot step below the current Min.
            if (RcStepper(amMaxW + dx, col2, CeBtn, dL, draw, canEdit, curMax.ToString(CultureInfo.InvariantCulture), ref curMax, Mathf.Max(0, it.Min), 999, mult))
            {
                it.Max = curMax;
                edited = true;
            }
            // Per-mille shown as percent with one decimal: 125 reads "12.5%", 1000 reads "100%".
            string chStr = (curChance / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            // Steps by 5 per-mille (0.5%) while at or below `CnPage`, by 50 above it, each times
            // the Shift multiplier.
            if (RcStepper(chW + dx, col2, dFull, dL, draw, canEdit, chStr, ref curChance, 1, 1000, (curChance <= CnPage ? 5 : 50) * mult))
            {
                it.Chance = curChance;
                edited = true;
            }
            y += rowH2 + 4f * s;
        }
        if (gone >= 0)
        {
            cur.RemoveAt(gone);
            edited = true;
        }
        // The first real edit adopts the view as the draft's own list and clears the view so the
        // next one is rebuilt if needed.
        if (edited && made)
        {
            d.Drops = cur;
            _ceView = null;
        }
        if (edited)
            _ceTouched = true;

        // The 24-drop cap counts the draft's list if it has one, else the originals.
        List<CeDrop> defList = d.Drops ?? orig;
        float addH = 34f * s;
        string addLabel = Translation.T("mm_add_drop");
        if (draw)
        {
            // Toggling the picker also clears its search and scrolls its list back to the top.
            if (Button(new Rect(r.x + pad, y, Mathf.Min(w, 320f * s), addH), addLabel, _cePicker ? 2 : 0, canEdit && defList.Count < 24))
            {
                _cePicker = !_cePicker;
                _cePickSearch = "";
                MmPickList.Scroll = 0f;
            }
        }
        y += addH + 8f * s;
        // The picker lays itself out below the button and returns the new `y`.
        if (_cePicker)
            y = CeItemPicker(new Rect(r.x + pad, y, w, 0f), draw, d, orig);
        }

        // `CeTidy` runs only after a change made in this pass or a creature change.
        if (_ceTouched)
            CeTidy(d, ch, drop, atk);
        bool dirty = CeDirty();
        // Cleared after `CeDirty` has consumed it, so later frames can reuse the cached result.
        _ceTouched = false;
        bool hadSaved = CeSaved(_mmSel) != null;
        // Apply/Undo/Restore, lit only while there is something to Apply or Undo. Restore is also
        // available when only the saved entry (not the draft) has anything to put back, so you
        // could remove a saved entry even with no unsaved changes
        string apply = Translation.T("rc_apply"), undo = Translation.T("rc_discard"), restore = Translation.T("rc_restore");
        float ax = Measure(apply, _sBtnText).x + 34f * s, ux = Measure(undo, _sBtnText).x + 30f * s, xx = Measure(restore, _sBtnText).x + 30f * s;
        y += 4f * s;
        if (draw)
        {
            float bx = r.x + pad;
            if (Button(new Rect(bx, y, ax, 38f * s), apply, ButtonKind.Gold, canEdit && dirty))
                CeCommit(_mmSel, d);
            bx += ax + 8f * s;
            // Undo re-selects the creature through `MmSelect`.
            if (Button(new Rect(bx, y, ux, 38f * s), undo, ButtonKind.Plain, dirty))
                MmSelect(_mmSel);
            bx += ux + 8f * s;
            // Restore is live while there is either a saved entry or a non-empty draft; it empties
            // the draft and, if a saved line exists, removes it by committing null.
            if (Button(new Rect(bx, y, xx, 38f * s), restore, ButtonKind.Danger, canEdit && (hadSaved || !d.Empty)))
            {
                _ceDraft = new CeEntry { Key = _mmSel };
                _ceTouched = true;
                if (hadSaved)
                    CeCommit(_mmSel, null);
            }
        }
        y += 38f * s;
        // The unsaved note adds 28 scaled units to the height only while dirty.
        if (dirty)
        {
            y += 6f * s;
            if (draw)
                Label(new Rect(r.x + pad, y, w, 20f * s), Translation.T("rc_unsaved"), _sGold);
            y += 22f * s;
        }

        y += pad;
        // The outline is drawn last, once the full card height from `top` is known.
        if (draw)
            Frame(new Rect(r.x, top, width, y - top), 1f, _texLine);
        return y - top;
    }

    // Every item with a valid name as a row to pick, narrowed by the search box; the match list
    // is rebuilt only when the items or the search change
    private static float CeItemPicker(Rect r, bool draw, CeEntry d, List<CeDrop> orig)
    {
        // Returns the `y` below the search box and list, used by `CeDetail` to continue its
        // layout.
        float s = _scale, y = r.y, width = r.width;
        if (draw)
        {
            Rect box = new Rect(r.x, y, width, 32f * s);
            Fill(box, _texBox);
            Frame(box, 1f, _texLine);
            UnityEngine.GUI.SetNextControlName("UQ_CePick");
            // Search text is limited to 40 characters.
            _cePickSearch = UnityEngine.GUI.TextField(new Rect(box.x + 8f * s, box.y + 5f * s, box.width - 16f * s, box.height - 9f * s), _cePickSearch ?? "", 40, _sField);
            // Same trick as the main search: a line of grey shown over an empty box is only
            // shown while the box is NOT focused, so it never fights the text being typed
            if (string.IsNullOrEmpty(_cePickSearch) && QolUi.FocusName() != "UQ_CePick")
                Label(new Rect(box.x + 10f * s, box.y + 6f * s, box.width - 20f * s, 22f * s), Translation.T("rc_pick_item"), _sMeta);
        }
        y += 38f * s;
        List<ItemOption> all = ItemOptions();
        string q = _cePickSearch ?? "";
        // The match list is rebuilt when `ItemOptions` hands back a different list instance or the
        // search text changes; the ordinal compare means a change of case alone also rebuilds.
        if (!ReferenceEquals(all, _cePickItems) || !string.Equals(q, _cePickFor, StringComparison.Ordinal))
        {
            _cePickItems = all;
            _cePickFor = q;
            // Trimmed before matching, so spaces alone show every valid item.
            string search = q.Trim();
            _cePickMatch.Clear();
            for (int i = 0; i < all.Count; i++)
                if (RecipeEdits.ValidName(all[i].Prefab))
                    if (search.Length <= 0 || all[i].Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || all[i].Prefab.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                        _cePickMatch.Add(i);
        }
        float h;
        // `_cePickMatch` stores indexes into `all`, so row `k` maps to item
        // `all[_cePickMatch[k]]`.
        int sel = DrawRows(new Rect(r.x, y, width, 0f), draw, _cePickMatch.Count, 7f, k => all[_cePickMatch[k]].Title, k => false, k => GameAccess.ItemIcon(all[_cePickMatch[k]].Prefab), MmPickList, out h);
        y += h + 6f * s;
        // Guards against a selection index outside the current match list.
        if (sel >= 0 && sel < _cePickMatch.Count)
        {
            string name = all[_cePickMatch[sel]].Prefab;
            if (d.Drops == null)
            {
                // Starts from the prefab's own table, so a first addition is an addition rather
                // than a table that lost everything already there
                d.Drops = new List<CeDrop>(orig.Count);
                for (int i = 0; i < orig.Count; i++)
                    d.Drops.Add(orig[i].Clone());
            }
            // Drops are matched by prefab name; a duplicate gives a toast and leaves the picker
            // open.
            bool dup = false;
            for (int i = 0; i < d.Drops.Count; i++)
                if (d.Drops[i].Item == name)
                    dup = true;
            if (dup)
                Toast(Translation.T("mm_drop_already"), 2);
            else if (d.Drops.Count < 24)
            {
                // New drop uses `CeDrop`'s own defaults for amount and chance.
                d.Drops.Add(new CeDrop { Item = name });
                _cePicker = false;
                _ceTouched = true;
            }
        }
        return y;
    }

    // The label shown for one item field
    private static string IeLabel(ItemEdits.FieldSpec s)
    {
        // Checks run in a fixed order (choice, resistance, attack, skill, status, damage, plain
        // code), so a spec with several markers gets the first matching label.
        if (s.Choice == 1)
            return Translation.T("ie_sef");
        if (s.Res >= 0)
            return Translation.T("ie_res", Translation.T(ResKeys[s.Res]));
        // Attack labels use `Code` without its first three characters, so such codes must be at
        // least three long.
        if (s.Attack > 0)
            return Translation.T("ie_at_" + s.Code.Substring(3));
        if (s.Skill > 0)
            return Translation.T("ie_" + s.Code, IeSkillName(s.Skill));
        if (s.Status)
            return Translation.T("ie_" + s.Code);
        if (s.Field == null)
        {
            // Damage 0 is the true-damage label; other values are offset by one into `ResKeys`.
            string what = s.Damage == 0 ? Translation.T("ie_dt_true") : Translation.T(ResKeys[s.Damage - 1]);
            return s.Level ? what + " " + Translation.T("ie_perlevel") : what;
        }
        string shared;
        // Codes listed in `IeReuse` borrow another label key; the rest use "ie_" plus their code.
        return Translation.T(IeReuse.TryGetValue(s.Code, out shared) ? shared : "ie_" + s.Code);
    }

    // The file as it is, parsed once per change - not re-read and re-Parsed for every row, every frame
    private static Dictionary<string, Dictionary<string, float>> IeParsed()
    {
        string t = ItemEdits.Text;
        // Same reference-identity cache as `CeParsed`, for the item file.
        if (_ieParsed == null || (object)t != (object)_ieParsedText)
        {
            _ieParsedText = t;
            _ieParsed = ItemEdits.Parse(t);
        }
        return _ieParsed;
    }
    private static Dictionary<string, float> IeSaved(string key)
    {
        Dictionary<string, float> s;
        return key != null && IeParsed().TryGetValue(key, out s) ? s : null;
    }
    internal static void IeSelect(string key)
    {
        _ieKey = key;
        Dictionary<string, float> s = IeSaved(key);
        // The draft is a fresh copy, so editing it never changes the parsed cache.
        _ieDraft = s != null ? new Dictionary<string, float>(s, StringComparer.Ordinal) : new Dictionary<string, float>(StringComparer.Ordinal);
        // Bumping the version makes `IeDirty` recompute; any code that changes `_ieDraft` must
        // bump it too, or a stale answer is returned.
        _ieVer++;
    }
    private static bool IeDirty()
    {
        if (_ieDraft == null || _ieKey == null)
            return false;
        string t = ItemEdits.Text;
        // Reuses the last answer while both the draft version and the text instance are unchanged.
        if (_ieDirtyVer == _ieVer && (object)t == (object)_ieDirtyText)
            return _ieDirtyVal;
        _ieDirtyVer = _ieVer;
        _ieDirtyText = t;
        return _ieDirtyVal = IeDiffers();
    }
    private static bool IeDiffers()
    {
        Dictionary<string, Dictionary<string, float>> d = new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal), s = new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);
        // Empty maps are left out, so an empty draft against no saved line compares equal.
        if (_ieDraft.Count > 0)
            d[_ieKey] = _ieDraft;
        Dictionary<string, float> sv = IeSaved(_ieKey);
        if (sv != null && sv.Count > 0)
            s[_ieKey] = sv;
        return ItemEdits.Write(d) != ItemEdits.Write(s);
    }

    // An empty or untouched draft goes back to no line for this item at all
    private static void IeCommit()
    {
        if (Cfg.ItemChanges == null || _ieKey == null)
            return;
        Dictionary<string, Dictionary<string, float>> all = new Dictionary<string, Dictionary<string, float>>(IeParsed(), StringComparer.Ordinal);
        // An empty draft removes the item's line; otherwise a copy is stored, not the live draft.
        if (_ieDraft == null || _ieDraft.Count == 0)
            all.Remove(_ieKey);
        else
            all[_ieKey] = new Dictionary<string, float>(_ieDraft, StringComparer.Ordinal);
        string t = ItemEdits.Write(all);
        // Oversized text is refused with a toast and nothing is written.
        if (t.Length > RcMaxText)
        {
            Toast(Translation.T("rc_too_big"), 2);
            return;
        }
        UnityEngine.GUIUtility.keyboardControl = 0;
        Commit(Cfg.ItemChanges, t);
    }

    // The step of an up-down buttons pair. Multipliers scale with where you already are;
    // everything else steps by whole units
    private static float IeStep(ItemEdits.FieldSpec s, float cur, int mult)
    {
        // Ints and other non-multiplier kinds step by 1, or 10 with Shift.
        if (s.Kind != ItemEdits.FKind.Mult)
            return mult;
        float a = Mathf.Abs(cur);
        // Step grows with size: 250 steps by 10, 75 by 5, 20 by 1, 3 by 0.5, 1.5 by 0.1, all times
        // the multiplier.
        return (a >= 200f ? 10f : a >= 50f ? 5f : a >= 10f ? 1f : a >= 2f ? 0.5f : 0.1f) * mult;
    }
    private static string IeNum(ItemEdits.FieldSpec s, float v)
    {
        // Ints are rounded; other kinds show at most three decimals, so 1.5 reads "1.5" and 2
        // reads "2".
        return s.Kind == ItemEdits.FKind.Int ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture);
    }
    // A stepper for fractional values, where the whole-number stepper does not fit
    private static bool IeFloatStepper(float x, float y, float width, float bs, bool draw, bool canEdit, string text, ref float value, float min, float max, float step)
    {
        // In a measuring pass nothing is clicked, so it reports no change.
        if (!draw)
            return false;
        float cur = value;
        bool hit = false;
        // Each button is disabled within 0.0001 of its bound, and the new value is clamped to the
        // range.
        if (Button(new Rect(x, y, bs, bs), "-", ButtonKind.Plain, canEdit && cur > min + 0.0001f))
        {
            value = Mathf.Max(min, cur - step);
            hit = true;
        }
        Centered(new Rect(x + bs, y, width - bs * 2f, bs), text, _sName);
        if (Button(new Rect(x + width - bs, y, bs, bs), "+", ButtonKind.Plain, canEdit && cur < max - 0.0001f))
        {
            value = Mathf.Min(max, cur + step);
            hit = true;
        }
        // True only when a button was pressed and the value actually moved by more than 0.000001.
        return hit && Mathf.Abs(value - cur) > 0.000001f;
    }
    }
}
