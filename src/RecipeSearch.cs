/*
 * Adds a search field over the crafting panel and narrows its recipe list to entries whose text
 * contains every typed term. OnGui runs on each GUI event: it places and draws the field, tracks
 * keyboard focus, and on each edit stores the query and schedules a refresh 0.15 s ahead. Tick,
 * called from the game loop, turns the settled query into lowercase terms and asks the game to
 * rebuild the panel. A Harmony prefix on UpdateRecipeList then trims the list, applying the type
 * filter first and the search terms second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // A text filter on the crafting and upgrade panels. Searches name,
    // description and the resources each recipe needs; terms must all match.
    // Empty field restores the full list.
    internal static class RecipeSearch
    {
        /// <summary>
        /// The same control name is passed to TextField and HasFocus, so focus checks refer to this
        /// one field.
        /// </summary>
        private const string Control = "rs_query";
        private static GUIStyle _hint;

        /// <summary>
        /// If this lookup yields null, Tick still applies the terms but skips the rebuild.
        /// </summary>
        private static readonly MethodInfo UpdatePanel =
            GameAccess.FindMethod(typeof(InventoryGui), "UpdateCraftingPanel");
        /// <summary>
        /// _query is what the field shows, and _applied is the query last turned into _terms. They
        /// differ only while a refresh is pending.
        /// </summary>
        private static string _query = "";
        private static string _applied = "";
        private static string[] _terms = new string[0];
        /// <summary>
        /// A value of -1 means no refresh is pending.
        /// </summary>
        private static float _refreshAt = -1f;
        /// <summary>
        /// Starting at -1 forces the hint style to be built on first use.
        /// </summary>
        private static float _hintScale = -1f;

        // Recipe -> searchable text (name, description and resource names).
        // Cleared when the language changes or the cache grows large.
        private static readonly Dictionary<Recipe, string> TextCache =
            new Dictionary<Recipe, string>();
        private static int _cacheLang = -1;

        // Tab buttons; the upgrade tab is tried first.
        private static readonly FieldInfo UpgradeTab =
            AccessTools.Field(typeof(InventoryGui), "m_tabUpgrade");
        private static readonly FieldInfo CraftTab =
            AccessTools.Field(typeof(InventoryGui), "m_tabCraft");

        internal static bool On
        {
            get { return Cfg.RecipeSearch != null && Cfg.RecipeSearch.Value; }
        }

        /// <summary>
        /// Any exception from the tab checks counts as a hidden panel, so drawing is skipped rather
        /// than failing.
        /// </summary>
        private static bool PanelShown(out InventoryGui gui)
        {
            gui = InventoryGui.instance;
            if (!On || gui == null || !InventoryGui.IsVisible() ||
                gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy)
                return false;
            try { return gui.InCraftTab() || gui.InUpradeTab(); }
            catch { return false; }
        }

        /// <summary>
        /// Recomputed at the end of every drawn OnGui pass, so it reflects whether the field held
        /// focus after this event.
        /// </summary>
        internal static bool Typing;

        internal static void OnGui()
        {
            InventoryGui gui;
            if (!PanelShown(out gui))
            {
                // Drop keyboard focus when the panel closes.
                if (Typing) GUIUtility.keyboardControl = 0;
                Typing = false;
                // Both _query and _applied are cleared, so a refresh still pending finds them
                // equal and does nothing. Reopening the panel then shows the full list.
                if (_query.Length > 0 || _applied.Length > 0)
                {
                    _query = "";
                    SetTerms("");
                    _applied = "";
                }
                return;
            }
            Rect panel;
            // If the panel has no usable screen rectangle, the field is hidden but the query is
            // kept.
            if (!QolUi.ScreenRect(gui.m_crafting, out panel) || panel.width < 50f)
            {
                if (Typing) GUIUtility.keyboardControl = 0;
                Typing = false;
                return;
            }
            QolUi.Ensure();
            float s = QolUi.Scale;
            float h = 30f * s;
            // By default the box sits just above the panel. For example, at scale 1 with a
            // 400-wide panel, its width is min(240, 340) = 240.
            Rect box = new Rect(panel.x + 8f * s, panel.y - h - 6f * s,
                Mathf.Min(panel.width * 0.6f, 340f * s), h);
            Rect tab;
            // The field moves inline only when at least 60 scaled pixels remain to the right of
            // the tabs.
            if (TabRect(gui, out tab) && tab.xMax + 60f * s < panel.xMax)
            {
                // Inline to the right of the tab buttons.
                float inline = Mathf.Clamp(tab.height * 0.82f, 22f * s, 36f * s);
                float ix = tab.xMax + 12f * s;
                box = new Rect(ix, tab.y + 3f * s, panel.xMax - ix - 14f * s, inline);
                h = inline;
            }
            else if (box.y < 0f) box.y = panel.y + 6f * s;
            Event ev = Event.current;
            // Focus is read before the field is drawn, so the click, key and hint checks all use
            // this event's starting state.
            bool wasFocused = QolUi.HasFocus(Control);
            // Click outside the box ends the edit without closing the panel.
            if (wasFocused && ev.type == EventType.MouseDown && !box.Contains(ev.mousePosition))
            {
                GUIUtility.keyboardControl = 0;
                wasFocused = false;
            }
            // Use() marks the key as consumed, so later GUI code in this frame ignores it.
            if (wasFocused && ev.type == EventType.KeyDown &&
                (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return ||
                 ev.keyCode == KeyCode.KeypadEnter))
            {
                // Escape or Enter ends the edit; the filter stays.
                ev.Use();
                GUIUtility.keyboardControl = 0;
            }
            // The width leaves room for a square clear button of side h plus a 4-pixel scaled gap.
            string edited = QolUi.TextField(new Rect(box.x, box.y, box.width - h - 4f * s, h), Control, _query, 40);
            // Placeholder text while the field is empty and unfocused.
            if (string.IsNullOrEmpty(_query) && !wasFocused && ev.type == EventType.Repaint)
            {
                // The hint style is rebuilt only when the UI scale has changed by more than 0.01.
                if (_hint == null || Mathf.Abs(_hintScale - s) > 0.01f)
                {
                    _hintScale = s;
                    _hint = new GUIStyle(QolUi.Meta);
                    _hint.alignment = TextAnchor.MiddleLeft;
                    _hint.fontStyle = FontStyle.Italic;
                }
                TextFit.Label(new Rect(box.x + 10f * s, box.y, box.width - h - 14f * s, h), Translation.T("rs_hint"), _hint);
            }
            // Clearing sets edited to empty, so it goes through the same delayed refresh as
            // typing.
            if (QolUi.Button(new Rect(box.xMax - h, box.y, h, h), "x", 0, _query.Length > 0))
            {
                edited = "";
                GUIUtility.keyboardControl = 0;
            }
            // Refresh only after the query settles.
            if (!string.Equals(edited, _query, StringComparison.Ordinal))
            {
                // Each change pushes the refresh forward. For example, keys at 1.00 s and 1.10 s
                // give one rebuild at 1.25 s.
                _query = edited ?? "";
                _refreshAt = Time.unscaledTime + 0.15f;
            }
            Typing = QolUi.HasFocus(Control);
        }

        /// <summary>
        /// The upgrade tab is checked first, then the craft tab. r is empty when neither is usable.
        /// </summary>
        private static bool TabRect(InventoryGui gui, out Rect r)
        {
            r = new Rect();
            if (TabOf(gui, UpgradeTab, out r)) return true;
            return TabOf(gui, CraftTab, out r);
        }

        /// <summary>
        /// The tab must come from a readable field, be active in the hierarchy, and measure more
        /// than 10 pixels wide on screen. Otherwise the result is false.
        /// </summary>
        private static bool TabOf(InventoryGui gui, FieldInfo field, out Rect r)
        {
            r = new Rect();
            Component c = null;
            try { c = field != null ? field.GetValue(gui) as Component : null; }
            catch { }
            return c != null && c.gameObject.activeInHierarchy &&
                QolUi.ScreenRect(c.transform, out r) && r.width > 10f;
        }

        // Game loop, deferred: the list is rebuilt once the query has settled.
        internal static void Tick()
        {
            // Nothing happens until the scheduled time passes. The timer is then reset so each
            // schedule fires once.
            if (_refreshAt < 0f || Time.unscaledTime < _refreshAt) return;
            _refreshAt = -1f;
            // If the query returned to its applied value, for example after typing and deleting a
            // letter, no rebuild happens.
            if (string.Equals(_query, _applied, StringComparison.Ordinal)) return;
            _applied = _query;
            SetTerms(_query);
            InventoryGui gui = InventoryGui.instance;
            // The panel may have closed in the 0.15 s since the last key.
            // The terms are already applied; the next open builds with the
            // filter on.
            if (gui == null || UpdatePanel == null || !InventoryGui.IsVisible()) return;
            // A failed rebuild is only logged. The terms remain set and filter the next list the
            // game builds.
            try { GameAccess.Call(UpdatePanel, gui, true); }
            catch (Exception e) { Plugin.Warn("Recipe search refresh: " + e.Message); }
        }

        /// <summary>
        /// The query is split on spaces only and empty pieces are dropped. For example, "Iron
        /// Sword" becomes ["iron", "sword"].
        /// </summary>
        private static void SetTerms(string q)
        {
            _terms = string.IsNullOrEmpty(q)
                ? new string[0]
                : q.ToLowerInvariant().Split(
                    new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True only when the feature is on and at least one term exists.
        /// </summary>
        internal static bool Active
        {
            get { return On && _terms.Length != 0; }
        }

        // Every term must appear in the recipe's searchable text.
        internal static bool Matches(Recipe r)
        {
            if (r == null) return false;
            // The whole cache is dropped when the translation version changes or it passes 4000
            // entries, so localized text is rebuilt afresh.
            if (_cacheLang != Translation.Version || TextCache.Count > 4000)
            {
                TextCache.Clear();
                _cacheLang = Translation.Version;
            }
            string hay;
            if (!TextCache.TryGetValue(r, out hay))
            {
                hay = Describe(r);
                TextCache[r] = hay;
            }
            // Both the terms and the text are lowercased with the invariant culture, so an ordinal
            // search matches regardless of case. For example, "iron sw" matches a text containing
            // "iron sword".
            for (int i = 0; i < _terms.Length; i++)
                if (hay.IndexOf(_terms[i], StringComparison.Ordinal) < 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Missing item or shared data simply leaves parts out, so a recipe with none yields an
        /// empty string that matches no term.
        /// </summary>
        private static string Describe(Recipe r)
        {
            List<string> parts = new List<string>(8);
            ItemDrop item = r.m_item;
            if (item != null)
            {
                parts.Add(item.gameObject.name); // prefab name
                if (item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    parts.Add(GameAccess.Localize(item.m_itemData.m_shared.m_name));
                    parts.Add(GameAccess.Localize(item.m_itemData.m_shared.m_description));
                }
            }
            if (r.m_resources != null)
                foreach (Piece.Requirement q in r.m_resources)
                {
                    if (q == null || q.m_resItem == null || q.m_resItem.m_itemData == null ||
                        q.m_resItem.m_itemData.m_shared == null) continue;
                    // Both the localized name and the prefab name.
                    parts.Add(GameAccess.Localize(q.m_resItem.m_itemData.m_shared.m_name));
                    parts.Add(q.m_resItem.gameObject.name);
                }
            // Terms never contain spaces, so joining with spaces keeps a term from matching across
            // two parts.
            return string.Join(" ", parts.ToArray()).ToLowerInvariant();
        }
    }

    // The list arrives already prepared for the open station; the filters
    // only remove entries from it.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class RecipeSearchFilter
    {
        /// <summary>
        /// RemoveAll edits the game's own list in place. Count runs before the type filter removes
        /// anything, and search filtering comes after counting, so the counts ignore both.
        /// </summary>
        private static void Prefix(List<Recipe> recipes)
        {
            if (recipes == null) return;
            if (RecipeTypeFilter.On)
            {
                try
                {
                    RecipeTypeFilter.KeepStation(recipes);
                    RecipeTypeFilter.Count(recipes);
                    if (RecipeTypeFilter.Active)
                        recipes.RemoveAll(delegate(Recipe r)
                        {
                            return !RecipeTypeFilter.Matches(r);
                        });
                }
                catch (Exception e) { Plugin.Warn("Recipe type filter: " + e.Message); }
            }
            // A type-filter failure is logged and does not stop the search filter from running.
            if (!RecipeSearch.Active) return;
            try
            {
                recipes.RemoveAll(delegate(Recipe r) { return !RecipeSearch.Matches(r); });
            }
            catch (Exception e) { Plugin.Warn("Recipe search: " + e.Message); }
        }
    }
}
