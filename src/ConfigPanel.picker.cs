using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ------------------------------------------------------------------ the pick list

        // True while the list that picks one of the game's own things is on screen. That list sits on
        // top of everything else, so the keys that would move the page underneath it must keep off it.
        private static bool PickerOpen { get { return _pickCard != null; } }

        // Letters with a mark lose it too, so somebody who can write the name can still find it.
        private static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Each character is lowercased, then swapped for the char at the same index in
                // FoldTo. FoldTo must be at least as long as FoldFrom, and chars not in FoldFrom
                // pass through.
                char c = char.ToLowerInvariant(s[i]);
                int at = FoldFrom.IndexOf(c);
                b.Append(at < 0 ? c : FoldTo[at]);
            }
            return b.ToString();
        }

        // An empty label would paint a blank button, so it falls back to the prefab name.
        private static PickOption MakeOption(string prefab, string title, string extra, string iconPrefab)
        {
            var o = new PickOption();
            o.Prefab = prefab;
            o.Title = string.IsNullOrEmpty(title) ? prefab : title;
            o.IconPrefab = string.IsNullOrEmpty(iconPrefab) ? prefab : iconPrefab;
            // Title, prefab and extra are folded together, so a search can hit any of them.
            o.Folded = Fold(o.Title + " " + prefab + " " + extra);
            return o;
        }

        // Built from the same catalogue the item browser pages through, and built again when it changes.
        private static List<PickOption> ItemPool()
        {
            List<ItemOption> items = ItemOptions();
            // The pool is reused while the catalogue is the same list instance with the same
            // count.
            if (_itemPool != null && ReferenceEquals(_itemPoolSource, items) && _itemPool.Count == items.Count) return _itemPool;
            var pool = new List<PickOption>(items.Count);
            for (int i = 0; i < items.Count; i++)
                pool.Add(MakeOption(items[i].Prefab, items[i].Title, "", items[i].Prefab));
            _itemPool = pool;
            _itemPoolSource = items;
            return pool;
        }

        // Every piece prefab with a crafting station on it, sorted by name. Built again when the
        // number of prefabs changes.
        private static List<PickOption> StationPool()
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene, the last pool built is kept, or an empty one.
            if (scene == null || scene.m_prefabs == null) return _stationPool ?? NoOptions;
            // The cache is keyed on the prefab count alone; a change that leaves the count the
            // same reuses the old list.
            if (_stationPool != null && _stationPoolCount == scene.m_prefabs.Count) return _stationPool;

            var pool = new List<PickOption>(PfGeneralPage);
            try
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject prefab = scene.m_prefabs[i];
                    if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
                    // Inactive children count, so a station on a disabled child is still found.
                    if (prefab.GetComponentInChildren<CraftingStation>(true) == null) continue;
                    pool.Add(MakeOption(prefab.name, GameAccess.PieceName(prefab.name), "", prefab.name));
                }
            }
            catch (Exception e) { Plugin.Warn("Settings panel: the list of stations could not be made (" + e.Message + ")."); }

            pool.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            _stationPool = pool;
            _stationPoolCount = scene.m_prefabs.Count;
            return pool;
        }

        // One row per spawner prefab: spawn areas are shown as a nest, the others as fixed spawners,
        // each with up to four of the creatures it spawns.
        private static List<PickOption> SpawnerPool()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return _spawnerPool ?? NoOptions;
            if (_spawnerPool != null && _spawnerPoolCount == scene.m_prefabs.Count) return _spawnerPool;

            var pool = new List<PickOption>(96);
            try
            {
                string bundle = Translation.T("pk_tag_nest");
                string single = Translation.T("pk_tag_fixed");
                var names = new List<string>(4);
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject prefab = scene.m_prefabs[i];
                    if (prefab == null) continue;
                    SpawnArea area = prefab.GetComponentInChildren<SpawnArea>(true);
                    // A spawn area takes precedence; a prefab with both is listed only as a nest.
                    CreatureSpawner fixedOne = area == null ? prefab.GetComponentInChildren<CreatureSpawner>(true) : null;
                    if (area == null && fixedOne == null) continue;

                    names.Clear();
                    // The icon is that of the first creature spawned.
                    string firstPrefab = null;
                    if (area != null && area.m_prefabs != null)
                        for (int p = 0; p < area.m_prefabs.Count; p++)
                        {
                            SpawnArea.Data d = area.m_prefabs[p];
                            AddCreatureName(d != null ? d.m_prefab : null, names, ref firstPrefab);
                        }
                    else if (fixedOne != null)
                        AddCreatureName(fixedOne.m_creaturePrefab, names, ref firstPrefab);

                    string what = area != null ? bundle : single;
                    // For example "Nest: A, B", or the prefab name when no creature could be
                    // named.
                    string hint = what + ": " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : prefab.name);
                    pool.Add(MakeOption(prefab.name, hint, "", firstPrefab));
                }
            }
            catch (Exception e) { Plugin.Warn("Settings panel: the list of spawners could not be made (" + e.Message + ")."); }

            pool.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            _spawnerPool = pool;
            _spawnerPoolCount = scene.m_prefabs.Count;
            return pool;
        }

        private static void AddCreatureName(GameObject creature, List<string> names, ref string first)
        {
            // At most four names. The icon creature is the first non-null one offered, even if its
            // name is later skipped as a duplicate.
            if (creature == null || names.Count >= 4) return;
            if (first == null) first = creature.name;
            Character ch = creature.GetComponent<Character>();
            string shown = ch != null && !string.IsNullOrEmpty(ch.m_name) ? GameAccess.Localize(ch.m_name) : creature.name;
            // A shown name still starting with '$' falls back to the prefab name.
            if (string.IsNullOrEmpty(shown) || shown[0] == '$') shown = creature.name;
            if (!names.Contains(shown)) names.Add(shown);
        }

        // The working copy is split ONCE - every button and every keypress after that works on the
        // two lists, so neither the card that is open nor the game's list is searched char by char.
        private static void PickLoad(int kind, string text)
        {
            _pickNames.Clear();
            _pickAmounts.Clear();
            if (string.IsNullOrEmpty(text)) return;
            // Kind 3 entries are "name:amount". "Wood:5, Stone, Wood:3" loads Wood 8 and Stone 1.
            // A bad amount counts as 1, and all amounts stay between 1 and 9999.
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length == 0) continue;
                string name = p;
                int amount = 1;
                if (kind == 3)
                {
                    int colon = p.IndexOf(':');
                    name = (colon >= 0 ? p.Substring(0, colon) : p).Trim();
                    if (colon >= 0 && !int.TryParse(p.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) amount = 1;
                    amount = Mathf.Clamp(amount, 1, 9999);
                }
                if (name.Length == 0) continue;
                int hit = _pickNames.IndexOf(name);
                // Kind 3 sums the amounts of a repeated name; other kinds keep the first and drop
                // the rest.
                if (hit >= 0) { if (kind == 3) _pickAmounts[hit] = Mathf.Clamp(_pickAmounts[hit] + amount, 1, 9999); continue; }
                _pickNames.Add(name);
                _pickAmounts.Add(amount);
            }
        }

        private static string PickJoin(int kind)
        {
            var sb = new StringBuilder(128);
            for (int i = 0; i < _pickNames.Count; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(_pickNames[i]);
                // No spaces are written back, so the list above saves as "Wood:8,Stone:1".
                if (kind == 3) sb.Append(':').Append(_pickAmounts[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // The number of non-empty comma-separated entries.
        private static int PartCount(string text)
        {
            // Empty entries are not counted: "a,,b, " gives 2.
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++) if (parts[i].Trim().Length > 0) n++;
            return n;
        }

        private static void OpenPicker(PanelCard card)
        {
            if (card == null || card.Setting == null || ReadOnly) return;
            // The click already landed in the field that held the focus, so what it had typed goes in
            // before the panel reads the setting back - otherwise opening the list would throw it away.
            if (_focused != null) CommitField(_focused);

            _pickCard = card;
            _pickSearch = "";
            _pickBuiltFor = "";
            // Built on the next frame where it is drawn, not under this event, so opening the list can
            // never throw out of the button that was clicked to open it.
            _pickDirty = true;
            _pickFocus = true;
            _pickList.Scroll = 0f;
            _pickList.Last = "";

            // A non-string value is read as empty.
            _pickCurrent = (card.Setting.Effective as string ?? "").Trim();
            PickLoad(card.Pick, _pickCurrent);

            // Spawner and item lists also get a row for each chosen name the game no longer has, so
            // taking it off is always possible.
            _pickPool = card.Pick == 2 ? StationPool()
                      : card.Pick == 4 || card.Pick == 5 ? (card.Pick == 5 ? ItemPool() : SpawnerPool())
                      : ItemPool();
            if (card.Pick == 4 || card.Pick == 5)
            {
                // A copy, so the unknown rows never enter the cached pool.
                var pool = new List<PickOption>(_pickPool);
                for (int i = 0; i < _pickNames.Count; i++)
                {
                    bool found = false;
                    for (int p = 0; p < _pickPool.Count && !found; p++) found = _pickPool[p].Prefab == _pickNames[i];
                    if (!found) pool.Add(MakeOption(_pickNames[i], Translation.T("us_unknown_name", _pickNames[i]), "", null));
                }
                _pickPool = pool;
            }
            GUIUtility.keyboardControl = 0;
        }

        private static void ClosePicker()
        {
            _pickCard = null;
            // Points at the empty list so the closed picker holds no pool.
            _pickPool = NoOptions;
            _pickMatch.Clear();
            GUIUtility.keyboardControl = 0;
            GUI.FocusControl(""); // so Escape or Enter is not sent into the field that was left open
        }

        // What a picker button shows while it is closed.
        private static string PickLabel(PanelCard c)
        {
            string v = ((c.Setting != null ? c.Setting.Effective : null) as string ?? "").Trim();
            switch (c.Pick)
            {
                case 1: return (v.Length == 0 ? Translation.T("pk_none_item") : GameAccess.ItemName(v)) + "   v";
                case 2:
                {
                    if (v.Length == 0) return Translation.T("pk_none_station") + "   v";
                    string n = GameAccess.PieceName(v);
                    return (string.IsNullOrEmpty(n) ? v : n) + "   v";
                }
                case 3:
                case 5:
                {
                    bool items = c.Pick == 5;
                    return Translation.T(items ? "pk_items_btn" : "pk_recipe_btn", PartCount(v)) + "   v";
                }
                // Any kind not listed above is labelled as spawners.
                default: return Translation.T("pk_spawn_btn", PartCount(v)) + "   v";
            }
        }

        // The button that stands for a picker setting on its card; clicking it opens the list.
        private static void DrawPickControl(PanelCard c, Rect control)
        {
            // The label is built only on Repaint; the other events still handle the click, but
            // skip the name lookups.
            string text = Event.current.type == EventType.Repaint ? PickLabel(c) : "";
            if (Button(new Rect(control.x, control.y, control.width, 30f * _scale), text, ButtonKind.Plain, !ReadOnly)) OpenPicker(c);
        }

        // The filtering is done once per change and handed to the list as indexes into the pool,
        // which keeps the pool's name order.
        private static void PickRebuild(bool hideChosen)
        {
            // The search is folded like the options, so case and marks match either way. An empty
            // search keeps every row not hidden as chosen.
            string[] tokens = Fold((_pickSearch ?? "").Trim()).Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            _pickMatch.Clear();
            for (int i = 0; i < _pickPool.Count; i++)
            {
                PickOption o = _pickPool[i];
                if (hideChosen && _pickNames.Contains(o.Prefab)) continue;
                bool ok = true;
                for (int t = 0; t < tokens.Length && ok; t++) ok = o.Folded.IndexOf(tokens[t], StringComparison.Ordinal) >= 0;
                if (ok) _pickMatch.Add(i);
            }
            _pickDirty = false;
            _pickBuiltFor = _pickSearch ?? "";
        }
    }
}
