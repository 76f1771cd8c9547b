/*
 * Builds per-page data for the settings window (titles, icons and the vanilla stat line for
 * station pages) from the game's prefabs, formats the example text shown under speed and
 * boat-health cards, sends edited values to ConfigSync, and draws the IMGUI window itself. OnGUI
 * runs once per IMGUI event: it sets the UI scale, rebuilds styles when that scale changes,
 * handles key capture, Escape and Enter, and then draws the header, search box, sidebar, content,
 * footer and, last and on top, the picker. Text fields keep their edits in FieldText until focus
 * moves away, Enter is pressed or the user clicks outside the window; CommitField then parses the
 * text and passes it to Commit. Cached wrapped layout widths are reset whenever the styles are
 * rebuilt, and LayoutVersion combines the config, translation and local change counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    // The player-facing settings window, drawn with IMGUI.
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Adds a number card for a boat-health percentage. With a null prefab the icon falls back
        /// to "Karve" and the title stays the setting's own key. The example traces like this: a
        /// game health of 1000 at 150% reads as 1500 of 1000.
        /// </summary>
        private static void BoatHealthCard(PanelPage page, IntSetting s, string prefab)
        {
            PanelCard card = Number(page, s);
            card.Icon = () => prefab != null ? GameAccess.PieceIcon(prefab) : GameAccess.PieceIcon("Karve");
            if (prefab != null)
            {
                // The title is a lambda, so the piece name is looked up again on every draw. An
                // empty name falls back to the setting's own translated key.
                card.Title = () =>
                {
                    string nm = GameAccess.PieceName(prefab);
                    return !string.IsNullOrEmpty(nm) ? Translation.T("boat_hp_of", nm) : Translation.T(s.NameKey);
                };
            }
            card.PlainExample = true;
            card.Example = () =>
            {
                // NumberOf turns an int or float value into a float; a value of any other type
                // counts as 0.
                float pct = NumberOf(Shown(s));
                float game = prefab != null ? BoatSpeed.GameHealth(prefab) : 0f;
                // The half-point tolerance treats anything from 99.6 to 100.4 as unchanged health.
                if (Mathf.Abs(pct - 100f) < 0.5f) return Translation.T("boat_hp_ex_normal");
                // No known game health, either because there is no prefab or because the lookup
                // returned 0, so only the percentage can be shown.
                if (game <= 0f) return Translation.T("boat_hp_ex_pct", Mathf.RoundToInt(pct));
                return Translation.T("boat_hp_ex", Mathf.RoundToInt(game * pct / 100f), Mathf.RoundToInt(game));
            };
        }

        // ---- card builders ---------------------------------------------------------------

        private static PanelCard Number(PanelPage page, Setting s)
        {
            // Thin wrappers that forward to Add with the card kind fixed.
            return Add(page, s, CardKind.Number);
        }

        private static PanelCard Key(PanelPage page, Setting s)
        {
            return Add(page, s, CardKind.Key);
        }

        // ---- page data -------------------------------------------------------------------

        private static string PageTitle(PanelPage page)
        {
            // Pages without a game name always use the mod's own translated title.
            if (string.IsNullOrEmpty(page.GameName)) return Translation.T(page.TitleKey);
            // The localized game title is cached and worked out again only when the translation
            // version changes.
            if (page.GameTitleVersion != Translation.Version || page.GameTitle == null)
            {
                page.GameTitleVersion = Translation.Version;
                string game = GameAccess.Localize(page.GameName);
                // A localized string that still holds '$' or '[' is treated as unresolved, and the
                // mod's own title is used instead.
                page.GameTitle = !string.IsNullOrEmpty(game) && game.IndexOf('$') < 0 && game.IndexOf('[') < 0
                    ? game
                    : Translation.T(page.TitleKey);
            }
            return page.GameTitle;
        }

        /// <summary>
        /// The first pass reserves the icon prefab of every non-animal page, so an animal page can
        /// never take an icon that another page already shows. The second pass fills in icon
        /// prefabs, loads each page's icon at most once while it is still null, and rebuilds the
        /// vanilla stat text for station pages.
        /// </summary>
        private static void ResolvePageData()
        {
            Cfg.ResolveGameNames();
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            foreach (PanelPage page in Pages)
                if (page.Animal == null && !string.IsNullOrEmpty(page.IconPrefab)) used.Add(page.IconPrefab);
            foreach (PanelPage page in Pages)
            {
                // The station prefab is tried before the device prefab. Each step fills only an
                // empty IconPrefab, so the first one found wins.
                if (page.Station != null && string.IsNullOrEmpty(page.IconPrefab)
                    && !string.IsNullOrEmpty(page.Station.Prefab)) page.IconPrefab = page.Station.Prefab;
                if (page.Device != null && string.IsNullOrEmpty(page.IconPrefab)
                    && !string.IsNullOrEmpty(page.Device.IconPrefab)) page.IconPrefab = page.Device.IconPrefab;
                if (page.Icon == null)
                {
                    // Animal pages that would share an icon fall through to their
                    // alternates so each gets its own picture where one is left.
                    bool dup = page.Animal != null && !string.IsNullOrEmpty(page.IconPrefab)
                        && !used.Add(page.IconPrefab);
                    // IconIsItem picks the item lookup over the piece lookup. A duplicate animal
                    // prefab gets no icon here and moves on to the alternates below.
                    page.Icon = string.IsNullOrEmpty(page.IconPrefab) || dup ? null
                        : page.IconIsItem ? GameAccess.ItemIcon(page.IconPrefab) : GameAccess.PieceIcon(page.IconPrefab);
                    // The notifications page has no prefab of its own, so it tries Amber first and
                    // then Resin.
                    if (page.Icon == null && page.Id == "notifications")
                        page.Icon = GameAccess.ItemIcon("Amber") ?? GameAccess.ItemIcon("Resin");
                    // Each alternate is reserved in `used` before it is loaded, even when ItemIcon
                    // returns null. The loop then goes on to the next alternate until an icon is
                    // found or the list ends.
                    if (page.Icon == null && page.Animal != null)
                        for (int a = 0; a < page.Animal.IconAlt.Count && page.Icon == null; a++)
                            if (used.Add(page.Animal.IconAlt[a]))
                                page.Icon = GameAccess.ItemIcon(page.Animal.IconAlt[a]);
                }
                // BoxText is cleared on every run, so a station whose prefab is now missing or
                // fails does not keep stale text.
                page.BoxText = null;
                if (page.Custom == CnPage) ResolveConnectionPage(page);
                else if (page.Station != null)
                {
                    try
                    {
                        // The stat line is read from the Smelter component on the station's
                        // registered prefab. Without ZNetScene or a prefab name, the page gets the
                        // "missing" text.
                        GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(page.Station.Prefab)
                            ? ZNetScene.instance.GetPrefab(page.Station.Prefab) : null;
                        Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                        if (smelter == null)
                        {
                            page.BoxText = Translation.T("station_missing");
                            // Nothing follows the station block in the loop, so `continue` only
                            // ends this page's work early.
                            continue;
                        }
                        List<string> bits = new List<string>(4);
                        // The cycle time is shown only for stations marked as having output and
                        // with a positive seconds-per-product value.
                        if (page.Station.HasOutput && smelter.m_secPerProduct > 0f)
                            bits.Add(Translation.T("box_cycle", AutomationSystem.Duration(smelter.m_secPerProduct)));
                        if (smelter.m_maxOre > 0) bits.Add(Translation.T("box_capacity", smelter.m_maxOre));
                        if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null)
                            bits.Add(Translation.T("box_fuel", smelter.m_maxFuel, GameAccess.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name)));
                        // Joins the parts after the "vanilla" label with a spaced dot. With no
                        // parts, only the label and a trailing space remain.
                        page.BoxText = Translation.T("box_vanilla") + " " + string.Join("  ·  ", bits.ToArray());
                    }
                    catch { page.BoxText = null; }
                }
            }
        }

        // Shows the device's own duration from its prefab next to the duration at the
        // chosen speed percentage.
        private static string DeviceSpeedExample(DeviceDef d)
        {
            // The speed percentage is clamped to 1..500, so the division below never divides by
            // zero. The time at the chosen speed is base × 100 / pct; for example, 2400 s at 200%
            // becomes 1200 s.
            int pct = Mathf.Clamp((int)Shown(d.Speed), 1, 500);
            try
            {
                GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(d.IconPrefab)
                    ? ZNetScene.instance.GetPrefab(d.IconPrefab) : null;
                if (prefab == null) return null;
                // Fermenters show one entry. The name comes from the prefab's Piece when it has
                // one, otherwise from the fermenter's own localization key.
                if (d.Kind == DeviceKind.Fermenter)
                {
                    Fermenter f = prefab.GetComponent<Fermenter>();
                    if (f == null || f.m_fermentationDuration <= 0f) return null;
                    return Translation.T("dv_ex_speed",
                        GameAccess.Localize(prefab.GetComponent<Piece>() != null ? prefab.GetComponent<Piece>().m_name : "$piece_fermenter"),
                        AutomationSystem.Duration(f.m_fermentationDuration), pct,
                        AutomationSystem.Duration(f.m_fermentationDuration * 100f / pct));
                }
                if (d.Kind == DeviceKind.Beehive || d.Kind == DeviceKind.SapCollector)
                {
                    // A Beehive is preferred over a SapCollector. If neither exists, secPer is 0
                    // and the method returns before `tap.m_name` is read.
                    Beehive hive = prefab.GetComponent<Beehive>();
                    SapCollector tap = prefab.GetComponent<SapCollector>();
                    float secPer = hive != null ? hive.m_secPerUnit : tap != null ? tap.m_secPerUnit : 0f;
                    if (secPer <= 0f) return null;
                    string raw = hive != null ? hive.m_name : tap.m_name;
                    return Translation.T("dv_ex_speed", GameAccess.Localize(raw),
                        AutomationSystem.Duration(secPer), pct, AutomationSystem.Duration(secPer * 100f / pct));
                }
                // Every other device kind is read as a CookingStation. At most three conversions
                // that have an input item and a positive cook time are listed, joined by spaced
                // dots.
                CookingStation cs = prefab.GetComponent<CookingStation>();
                if (cs == null || cs.m_conversion == null) return null;
                StringBuilder sb = new StringBuilder();
                int shown = 0;
                for (int c = 0; c < cs.m_conversion.Count && shown < 3; c++)
                {
                    CookingStation.ItemConversion conv = cs.m_conversion[c];
                    if (conv == null || conv.m_from == null || conv.m_cookTime <= 0f) continue;
                    if (shown > 0) sb.Append("  ·  ");
                    sb.Append(Translation.T("dv_ex_speed", GameAccess.Localize(conv.m_from.m_itemData.m_shared.m_name),
                        AutomationSystem.Duration(conv.m_cookTime), pct,
                        AutomationSystem.Duration(conv.m_cookTime * 100f / pct)));
                    shown++;
                }
                // Returns null when nothing could be shown. Callers get null for any missing
                // component and for any exception.
                return shown > 0 ? sb.ToString() : null;
            }
            catch { return null; }
        }

        private static string SpeedExample(StationDef d)
        {
            // Station speed is clamped to 1..200. Any lookup failure leaves `per` at 0, and only
            // the generic sentence is returned.
            int pct = Mathf.Clamp((int)Shown(d.Speed), 1, 200);
            float per = 0f;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
                Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (smelter != null) per = smelter.m_secPerProduct;
            }
            catch { }
            string generic = Translation.T("ex_speed_generic");
            if (per <= 0f) return generic;
            // Same formula as the device example: base × 100 / pct. The generic sentence is
            // appended after the worked numbers.
            return Translation.T("ex_speed", AutomationSystem.Duration(per), pct,
                AutomationSystem.Duration(per * 100f / pct)) + "  " + generic;
        }

        /// <summary>
        /// Examples read the effective value rather than the stored one.
        /// </summary>
        private static object Shown(Setting s) { return s.Effective; }
        /// <summary>
        /// ShownBool returns false for any value that is not a bool.
        /// </summary>
        private static bool ShownBool(Setting s) { object v = s.Effective; return v is bool ? (bool)v : false; }
        private static float NumberOf(object v) { return v is int ? (int)v : v is float ? (float)v : 0f; }

        private static string FormatNumber(Setting s, float value)
        {
            // Int settings are rounded to whole numbers. Other settings keep at most one decimal
            // in invariant culture, so 1.5 stays "1.5" and 2.0 becomes "2".
            if (s is IntSetting) return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The loot-piles example is only true while the separate creature flag is on.
        private static bool LootPilesOn() { return object.Equals(ShownBool(Cfg.GroundStack), true) && object.Equals(ShownBool(Cfg.GroundStackCreatures), true); }

        // Jumps to a card: opens its page and scrolls to it.
        private static void GoToCard(PanelCard card)
        {
            // Looks for the card in the pages currently in View and opens the first page that
            // holds it. A card found on no page does nothing.
            if (card == null) return;
            List<PanelPage> pages = View;
            for (int i = 0; i < pages.Count; i++)
                if (pages[i].Cards.Contains(card)) { OpenFromSearch(i, card); return; }
        }

        // ---- commits ---------------------------------------------------------------------

        private static void Commit(Setting s, object value)
        {
            // Read-only mode drops every change. The new value and the effective value are both
            // normalized before they are compared, so an edit that only differs in form sends no
            // request.
            if (s == null || ReadOnly) return;
            object norm = s.Normalize(value);
            if (object.Equals(norm, s.Normalize(s.Effective))) return;
            // TableRefuses can veto a change before anything is sent.
            if (TableRefuses(s, norm)) return;
            int id = ConfigSync.RequestChange(s, norm);
            // The request id sets the toast: a positive id is a change in flight, recorded in
            // Pending with the time it was sent; 0 means it applied at once; a negative id means
            // it was refused.
            if (id > 0) { Pending[id] = Time.unscaledTime; Toast(Translation.T("toast_sending"), 0); }
            else if (id == 0) Toast(Translation.T("toast_applied"), 1);
            else Toast(Translation.T("toast_refused"), 2);
            // The local counter goes up even after a refusal, which changes LayoutVersion so
            // cached layouts are measured again.
            _localVersion++;
        }

        private static void CommitMany(List<KeyValuePair<Setting, object>> changes)
        {
            // Unlike Commit, the batch is sent without the per-setting equality check or
            // TableRefuses. An empty list sends nothing.
            if (changes.Count == 0 || ReadOnly) return;
            int id = ConfigSync.RequestChange(changes);
            if (id > 0) { Pending[id] = Time.unscaledTime; Toast(Translation.T("toast_sending"), 0); }
            else if (id == 0) Toast(Translation.T("toast_applied"), 1);
            else Toast(Translation.T("toast_refused"), 2);
            _localVersion++;
        }

        // ---- drawing ---------------------------------------------------------------------

        private static Texture2D Solid(Color color)
        {
            // A 1×1 texture stretched by DrawTexture fills any rectangle with one colour.
            // HideAndDontSave keeps it out of the hierarchy, out of saving and out of
            // Resources.UnloadUnusedAssets.
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static GUIStyle Style(float size, Color color, bool wrap)
        {
            // The font size follows _scale with a floor of 8; for example, 11 at scale 0.72 gives
            // 7.92, which becomes 8. Rich text is on, and the background is null so only the text
            // is drawn.
            return new GUIStyle
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(size * _scale)),
                wordWrap = wrap,
                richText = true,
                normal = { textColor = color, background = null },
            };
        }

        private static void EnsureStyles()
        {
            // Styles depend on _scale and are rebuilt only when it changes. Textures do not depend
            // on scale, so they are made only once.
            if (_builtScale == _scale && _sTitle != null && _texBg != null) return;
            _builtScale = _scale;
            if (_texBg == null)
            {
                _texBg = Solid(new Color(0.070f, 0.060f, 0.050f, 0.97f));
                _texSide = Solid(new Color(0.100f, 0.085f, 0.065f, 1f));
                _texSideSel = Solid(new Color(0.240f, 0.190f, 0.120f, 1f));
                _texSideHover = Solid(new Color(0.160f, 0.130f, 0.090f, 1f));
                _texCard = Solid(new Color(0.120f, 0.100f, 0.080f, 0.94f));
                _texBox = Solid(new Color(0.170f, 0.140f, 0.100f, 0.96f));
                _texLine = Solid(new Color(0.830f, 0.650f, 0.250f, 0.55f));
                _texBtn = Solid(new Color(0.180f, 0.150f, 0.110f, 0.97f));
                _texBtnHover = Solid(new Color(0.300f, 0.250f, 0.160f, 0.98f));
                _texPrimary = Solid(new Color(0.520f, 0.360f, 0.080f, 1f));
                _texPrimaryHover = Solid(new Color(0.660f, 0.470f, 0.110f, 1f));
                _texOn = Solid(new Color(0.200f, 0.440f, 0.180f, 1f));
                _texOnHover = Solid(new Color(0.260f, 0.550f, 0.230f, 1f));
                _texOff = Solid(new Color(0.400f, 0.150f, 0.120f, 1f));
                _texOffHover = Solid(new Color(0.520f, 0.190f, 0.150f, 1f));
                _texField = Solid(new Color(0.040f, 0.035f, 0.030f, 1f));
                _texFieldFocus = Solid(new Color(0.100f, 0.085f, 0.060f, 1f));
                _texTrack = Solid(new Color(0.260f, 0.220f, 0.160f, 1f));
                _texFill = Solid(new Color(0.800f, 0.580f, 0.160f, 1f));
                _texKnob = Solid(new Color(1.000f, 0.800f, 0.360f, 1f));
                _texKnobHot = Solid(new Color(1.000f, 0.920f, 0.620f, 1f));
                _texGold = Solid(ColGold);
                _texGrey = Solid(new Color(0.45f, 0.45f, 0.45f, 1f));
                _texOrange = Solid(new Color(1.00f, 0.66f, 0.25f, 1f));
                _texGreen = Solid(ColOk);
                _texRed = Solid(ColError);
            }
            // _sHit is an empty style that Button uses as an invisible hit area over its own
            // drawing.
            _sHit = new GUIStyle();
            _sTitle = Style(24f, ColGold, false);
            _sSub = Style(13f, ColDim, true);
            _sPageTitle = Style(21f, ColGold, false);
            _sIntro = Style(14f, ColText, true);
            _sName = Style(16f, new Color(0.97f, 0.88f, 0.62f, 1f), true);
            _sKey = Style(11.5f, ColDim, false);
            _sKey.clipping = TextClipping.Clip;
            _sDesc = Style(13.5f, ColText, true);
            _sRow = Style(13.5f, ColText, false);
            _sRow.clipping = TextClipping.Clip;
            _sRow.alignment = TextAnchor.MiddleLeft;
            _sMeta = Style(12f, ColDim, true);
            _sExample = Style(13f, ColExample, true);
            _sNote = Style(13f, ColGrey, true);
            _sBtnText = Style(14f, ColText, false);
            _sBtnTextHover = Style(14f, ColGold, false);
            _sBtnTextOff = Style(14f, Color.white, false);
            _sBtnText.clipping = TextClipping.Clip;
            _sBtnTextHover.clipping = TextClipping.Clip;
            _sBtnTextOff.clipping = TextClipping.Clip;
            _sSmall = Style(12.5f, ColText, false);
            _sSmall.clipping = TextClipping.Clip;
            _sSide = Style(15f, ColText, false);
            _sSideSel = Style(15f, ColGold, false);
            _sSideWrap = Style(12.5f, ColText, true);
            _sSideWrapSel = Style(12.5f, ColGold, true);
            _sSection = Style(11.5f, ColDim, false);
            _sBox = Style(13.5f, ColText, true);
            _sGold = Style(14f, ColGold, true);
            _sOk = Style(13.5f, ColOk, true);
            _sError = Style(13.5f, ColError, true);
            _sBadge = Style(12f, ColGold, false);
            _sBy = Style(13f, ColBy, false);
            _sHint = Style(12f, ColGold, true);
            _sOnTag = Style(11f, Color.white, false);
            _sField = Style(14f, ColText, false);
            // Rich text is off in input fields, so typed tags appear literally instead of being
            // rendered.
            _sField.richText = false;
            _sField.normal.background = _texField;
            _sField.hover.background = _texFieldFocus;
            _sField.hover.textColor = ColText;
            _sField.focused.background = _texFieldFocus;
            _sField.focused.textColor = Color.white;
            _sField.active.background = _texFieldFocus;
            _sField.active.textColor = Color.white;
            // Field padding scales with the UI: 6 horizontal and 4 vertical at scale 1.
            int pad = Mathf.RoundToInt(6f * _scale);
            int padV = Mathf.RoundToInt(4f * _scale);
            _sField.padding = new RectOffset(pad, pad, padV, padV);
            _sField.clipping = TextClipping.Clip;
            // Wrapped sizes were measured at the text scale they were built with;
            // rebuilding at a new one leaves every cached wrapped height stale.
            foreach (PanelPage page in Pages) { page.HeaderWidth = -1f; foreach (PanelCard card in page.Cards) card.LayoutWidth = -1f; }
            // Performance pages keep their own card lists and need the same reset.
            foreach (PanelPage page in PerfPages) { page.HeaderWidth = -1f; foreach (PanelCard card in page.Cards) card.LayoutWidth = -1f; }
        }

        private static void Fill(Rect r, Texture2D t)
        {
            // Drawing happens only on Repaint, so Fill costs nothing during layout and input
            // events.
            if (t != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(r, t);
        }

        private static void Frame(Rect r, float th, Texture2D t)
        {
            // Frame draws four strips of thickness th along the inside edges of r.
            Fill(new Rect(r.x, r.y, r.width, th), t);
            Fill(new Rect(r.x, r.yMax - th, r.width, th), t);
            Fill(new Rect(r.x, r.y, th, r.height), t);
            Fill(new Rect(r.xMax - th, r.y, th, r.height), t);
        }

        private static Vector2 Measure(string text, GUIStyle style)
        {
            // Measure and HeightOf share the one Content object, so each result must be used
            // before the next call. Height is measured at a width of at least 10.
            Content.text = text ?? "";
            return style.CalcSize(Content);
        }

        private static float HeightOf(string text, GUIStyle style, float width)
        {
            Content.text = text ?? "";
            return style.CalcHeight(Content, Mathf.Max(10f, width));
        }

        private static void Label(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            // Text that cannot fit is shrunk rather than cropped: a crop reads as
            // corruption ("will be accur", an English sentence cut off mid-word).
            TextFit.Label(r, text, style);
        }

        private static void Centered(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            Vector2 size = Measure(text, style);
            // The offsets are floored at 0, so text taller or wider than r starts at its left or
            // top edge.
            float x = r.x + Mathf.Max(0f, (r.width - size.x) * 0.5f);
            float y = r.y + Mathf.Max(0f, (r.height - size.y) * 0.5f);
            // Text wider than the rect is shrunk to fit by TextFit, across the full width at the
            // vertical centre.
            if (size.x > r.width) { TextFit.Label(new Rect(r.x, y, r.width, size.y), text, style); return; }
            // The extra 2 px of width keeps the last glyph from being clipped by rounding.
            GUI.Label(new Rect(x, y, size.x + 2f, size.y), text, style);
        }

        private static bool Button(Rect r, string text, int kind = 0, bool enabled = true)
        {
            // Kinds: 0 is a plain button with a frame, 1 primary, 2 "on" and 3 "off". A disabled
            // button is drawn at 45% alpha. The visuals are drawn first; the invisible GUI.Button
            // then takes the input. GUI.enabled is restored, and a click counts only when the
            // button is enabled.
            bool prior = GUI.enabled;
            GUI.enabled = prior && enabled;
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D back = kind == 1 ? (hot ? _texPrimaryHover : _texPrimary)
                    : kind == 2 ? (hot ? _texOnHover : _texOn)
                    : kind == 3 ? (hot ? _texOffHover : _texOff)
                    : (hot ? _texBtnHover : _texBtn);
                Color wash = GUI.color;
                if (!GUI.enabled) GUI.color = new Color(wash.r, wash.g, wash.b, wash.a * 0.45f);
                Fill(r, back);
                if (kind == 0) Frame(r, 1f, _texLine);
                Centered(r, text, kind >= 1 ? _sBtnTextOff : (hot ? _sBtnTextHover : _sBtnText));
                GUI.color = wash;
            }
            bool pressed = GUI.Button(r, GUIContent.none, _sHit);
            GUI.enabled = prior;
            return pressed && enabled;
        }

        private static void PageIcon(Rect r, PanelPage page)
        {
            if (page.Icon != null) { Icon(r, page.Icon); return; }
            // A page without an icon shows "+" when Custom is 1, and "?" otherwise.
            Centered(r, page.Custom == 1 ? "+" : "?", _sPageTitle);
        }

        private static void Icon(Rect r, Sprite sprite)
        {
            if (sprite == null || Event.current.type != EventType.Repaint) return;
            Texture2D texture = sprite.texture;
            if (texture == null) return;
            // Icons are atlas sub-rectangles; the normalised UV rectangle is worked
            // out once per sprite and cached.
            Rect uv;
            // The sprite's texture rect is divided by the texture size to get normalized
            // coordinates. A failure or a zero-size texture keeps the full 0..1 rect, and that
            // fallback is cached too.
            if (!UvCache.TryGetValue(sprite, out uv))
            {
                uv = new Rect(0f, 0f, 1f, 1f);
                try
                {
                    Rect u = sprite.textureRect;
                    if (texture.width > 0 && texture.height > 0)
                        uv = new Rect(u.x / texture.width, u.y / texture.height, u.width / texture.width, u.height / texture.height);
                }
                catch { }
                UvCache[sprite] = uv;
            }
            GUI.DrawTextureWithTexCoords(r, texture, uv, true);
        }

        /// <summary>
        /// Runs for every IMGUI event while the panel is open. The very low depth draws it above
        /// other IMGUI windows.
        /// </summary>
        private void OnGUI()
        {
            if (!_open) return;
            try
            {
                GUI.depth = -1100;
                // Scale is the smaller of height/1000 and width/1700, clamped to 0.72..2.2; at
                // 1920×1080 that is min(1.08, 1.129) = 1.08.
                _scale = Mathf.Clamp(Mathf.Min(Screen.height / 1000f, Screen.width / 1700f), 0.72f, 2.2f);
                EnsureStyles();
                Event ev = Event.current;
            if (_capture != null && ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None)
            {
                // Capture takes the next real key press. Delete or Backspace stores an empty
                // binding, and Escape cancels without a change. The event is used up and nothing
                // else is drawn for it.
                PanelCard card = _capture;
                _capture = null;
                if (ev.keyCode == KeyCode.Delete || ev.keyCode == KeyCode.Backspace) Commit(card.Setting, "");
                else if (ev.keyCode != KeyCode.Escape) Commit(card.Setting, ev.keyCode.ToString());
                ev.Use();
                return;
            }
            // _typing is true whenever any control holds keyboard focus.
            _typing = GUIUtility.keyboardControl != 0;
            bool onSearch = QolUi.FocusName() == SearchControl;
            // Escape closes the picker first, then clears search, and only then closes the panel.
            // The 0.2 s guard keeps the key press that opened the panel from closing it straight
            // away.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                if (PickerOpen) { ClosePicker(); ev.Use(); return; }
                if (Searching || onSearch) ClearSearch();
                else if (Time.unscaledTime - _openedAt > 0.2f) Close();
                ev.Use();
                return;
            }
            if (onSearch && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                // Enter runs the first hit, like the pickers. Pressed ahead of the
                // debounce it would search a word that no longer matches the box.
                if (Searching && string.Equals(_searchRun, _search, StringComparison.Ordinal) && Results.Count > 0)
                    OpenFromSearch(Results[0].PageIndex, Results[0].Cards.Count > 0 ? Results[0].Cards[0] : null);
                ev.Use();
            }
            // ev.Use() changes the event type to Used, so an Enter already taken by the search box
            // does not reach this branch too.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && _focused != null)
            {
                CommitField(_focused);
                // Focus is dropped after the commit, so TrackFocus does not commit the same field
                // a second time.
                GUIUtility.keyboardControl = 0;
                ev.Use();
            }
            // The window is 1180×800 at scale 1, capped to the screen less a 40 px margin, and
            // centred.
            float w = Mathf.Min(1180f * _scale, Screen.width - 40f);
            float h = Mathf.Min(800f * _scale, Screen.height - 40f);
            Rect win = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            // While the dropdown is open the window beneath it goes inert: the mouse
            // is moved off-screen and controls are disabled until it has been drawn.
            bool pickerOpen = PickerOpen;
            Vector2 mousePos = ev.mousePosition;
            bool wasEnabled = GUI.enabled;
            if (pickerOpen) { ev.mousePosition = new Vector2(-9999f, -9999f); GUI.enabled = false; }
            Fill(win, _texBg);
            Frame(win, Mathf.Max(1f, 2f * _scale), _texLine);

            DrawHeader(win);
            // Header, footer and sidebar sizes are all scaled by _scale.
            float top = 66f * _scale;
            float bottom = 58f * _scale;
            float sideW = 250f * _scale;
            Rect side = new Rect(win.x + 2f, win.y + top, sideW, win.height - top - bottom);
            // The search box takes the sidebar's own top.
            Rect box = new Rect(side.x, side.y, side.width, SearchBoxHeight());
            DrawSearchBox(box);
            DrawSidebar(new Rect(side.x, box.yMax, side.width, side.height - box.height));
            DrawContent(new Rect(side.xMax + 14f * _scale, win.y + top + 8f * _scale, win.xMax - side.xMax - 24f * _scale, win.height - top - bottom - 12f * _scale));
            DrawFooter(new Rect(win.x, win.yMax - bottom, win.width, bottom));

            TrackFocus();
            // The real mouse position and enabled state come back before the picker is drawn, so
            // only the picker receives input.
            if (pickerOpen) { GUI.enabled = wasEnabled; ev.mousePosition = mousePos; }
            // PickerOpen is read again because drawing may have just opened the picker.
            if (PickerOpen) DrawPicker(win);
            // A left click outside the window returns to the home view. It commits any open field,
            // resets scroll, cancels key capture and drops focus, but only when not already home,
            // not searching and no picker is open.
            if (ev.type == EventType.MouseDown && ev.button == 0 && !_home && !Searching && !PickerOpen && !win.Contains(ev.mousePosition))
            {
                if (_focused != null) CommitField(_focused);
                _home = true;
                _scroll = 0f;
                _capture = null;
                GUIUtility.keyboardControl = 0;
            }
            }
            catch (Exception e)
            {
                // GUI.enabled is reset because the exception may have come while it was turned
                // off. The panel is closed so the same error does not repeat on every event.
                GUI.enabled = true;
                Plugin.Warn("The settings panel hit an error and was closed: " + e);
                Close();
            }
        }

        /// <summary>
        /// The focused control's name is mapped to its card through ByFieldName. When focus moves
        /// to another card or to none, the previous card's edit is committed.
        /// </summary>
        private static void TrackFocus()
        {
            PanelCard card = null;
            string focus = QolUi.FocusName();
            if (!string.IsNullOrEmpty(focus)) ByFieldName.TryGetValue(focus, out card);
            if (card != _focused)
            {
                if (_focused != null) CommitField(_focused);
                _focused = card;
            }
        }

        private static void CommitField(PanelCard card)
        {
            string text;
            if (card == null || !FieldText.TryGetValue(card, out text)) return;
            // The pending text is removed before it is parsed, so a second call does nothing. Text
            // that fails to parse is dropped rather than kept for a retry.
            FieldText.Remove(card);
            if (card.Kind == CardKind.Text)
            {
                // Text cards are trimmed and can be converted by ToStored before they are
                // committed.
                string value = (text ?? "").Trim();
                if (card.ToStored != null) value = card.ToStored(value);
                Commit(card.Setting, value);
                return;
            }
            float parsed;
            // A comma is accepted as the decimal mark, so "1,5" parses as 1.5. Int settings round
            // the result; for example, 2.6 becomes 3.
            if (!float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return;
            if (card.Setting is IntSetting) Commit(card.Setting, Mathf.RoundToInt(parsed));
            else Commit(card.Setting, parsed);
        }

        private static int LayoutVersion
        {
            // Any change to the config, the translation or the local commit counter changes this
            // value. The multipliers spread the three counters apart, but different combinations
            // can still give the same total.
            get { return Cfg.Version * 397 + Translation.Version * 31 + _localVersion; }
        }
    }
}
