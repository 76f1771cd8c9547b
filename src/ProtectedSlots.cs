/*
 * Keeps a per-player set of marked inventory cells, lets the player toggle a cell by holding a
 * modifier while right-clicking it, and draws a gold marker over marked cells. ProtectedSlots
 * loads the set lazily from the player's custom data whenever a different player is queried. After
 * every toggle it stores the set back as x,y pairs joined by semicolons. It increments Version on
 * each load and toggle. The overlay patch compares that Version, along with other grid state, to
 * decide when to redo its pass over the slot elements.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ProtectedSlots
    {
        private const string DataKey = "Cynotix.UQ.ProtectedSlots";
        private static readonly HashSet<int> Slots = new HashSet<int>();
        private static Player _loadedFor;
        internal static int Version; // bumped on any change; lets the UI refresh

        /// <summary>
        /// Packs a cell into one int, so (3, 2) becomes 2003; Save reverses this with key % 1000
        /// for x and key / 1000 for y.
        /// </summary>
        private static int Key(int x, int y) { return y * 1000 + x; }

        private static void EnsureLoaded(Player p)
        {
            // The set is cached for one Player reference; querying a different player clears and
            // reloads it and bumps Version.
            if (_loadedFor == p) return;
            _loadedFor = p;
            Slots.Clear();
            Version++;
            if (p == null || p.m_customData == null) return;
            string raw;
            if (!p.m_customData.TryGetValue(DataKey, out raw) || string.IsNullOrEmpty(raw)) return;
            // Rows that are not exactly two invariant-culture integers are ignored, so a damaged
            // entry drops only itself.
            foreach (string row in raw.Split(';'))
            {
                string[] parts = row.Split(',');
                int x, y;
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out x) &&
                    int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out y))
                    Slots.Add(Key(x, y));
            }
        }

        internal static bool IsProtected(Player p, int x, int y)
        {
            // Nothing counts as protected while the feature is switched off, and the cached set is
            // left untouched.
            if (!Cfg.SlotProtection.Value || p == null) return false;
            EnsureLoaded(p);
            return Slots.Count > 0 && Slots.Contains(Key(x, y));
        }

        // True when this player has any protected slot (gates the per-frame overlay work).
        internal static bool AnyFor(Player p)
        {
            // Unlike IsProtected, this ignores the config toggle, so slots saved while the feature
            // is off still count.
            EnsureLoaded(p);
            return Slots.Count > 0;
        }

        internal static void Toggle(Player p, int x, int y)
        {
            if (p == null) return;
            EnsureLoaded(p);
            int key = Key(x, y);
            bool now = !Slots.Contains(key);
            if (now) Slots.Add(key); else Slots.Remove(key);
            // Bumping Version makes the overlay pass redo its work on the next grid refresh.
            Version++;
            Save(p);
            GameAccess.Message(Translation.T(now ? "slot_protected" : "slot_unprotected"));
        }

        private static void Save(Player p)
        {
            if (p.m_customData == null) return;
            // An empty set removes the key entirely rather than storing an empty value.
            if (Slots.Count == 0) { p.m_customData.Remove(DataKey); return; }
            var sb = new StringBuilder();
            foreach (int key in Slots)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append((key % 1000).ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append((key / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            p.m_customData[DataKey] = sb.ToString();
        }
    }

    // Toggle protection by holding the configured modifier and right clicking a slot.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class ProtectSlotClickPatch
    {
        private static bool Prefix(InventoryGrid grid, Vector2i pos, bool __runOriginal)
        {
            if (EpicLootCompat.Handled(__runOriginal)) return false; // EpicLoot owns this click
            // Returning true lets the game's normal right-click run; only the local player's own
            // inventory grid is handled here.
            if (!Cfg.SlotProtection.Value || grid == null) return true;
            Player p = Player.m_localPlayer;
            if (p == null || grid.GetInventory() != p.GetInventory()) return true;

            KeyCode mod = Cfg.ProtectModifier.Value;
            // A control modifier is satisfied by either control key, whichever side is configured.
            bool held = mod == KeyCode.LeftControl || mod == KeyCode.RightControl
                ? GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl)
                : GameAccess.KeyHeld(mod);
            if (!held) return true;

            ProtectedSlots.Toggle(p, pos.x, pos.y);
            // Returning false skips the game's right-click handling, so the toggle replaces the
            // normal action.
            return false;
        }
    }

    // Keep an overlay marker on every protected slot. The slot elements are pooled,
    // so visibility (and the cloned child) is reconciled after each refresh.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class ProtectSlotOverlayPatch
    {
        private const string OverlayName = "UQ_Protected";
        private static readonly Color Gold = new Color(1f, 0.87f, 0.48f, 1f);
        private static System.Reflection.PropertyInfo _colorProp;
        private static bool _colorResolved;
        /// <summary>
        /// Snapshot of the last full pass (grid, Version, element count, first element and feature
        /// state), used to skip refreshes that change none of these.
        /// </summary>
        private static InventoryGrid _lastGrid;
        private static int _lastVersion = -1;
        private static int _lastCount = -1;
        private static InventoryElement _lastFirst;
        private static bool _lastEnabled;

        private static void Postfix(InventoryGrid __instance)
        {
            // Always-on GUI-refresh hook: any exception here spams the log every refresh.
            try
            {
            Player p = Player.m_localPlayer;
            if (p == null || __instance == null || __instance.GetInventory() != p.GetInventory()) return;

            System.Collections.Generic.List<InventoryElement> els = GameAccess.GridElements == null ? null : GameAccess.GridElements(__instance);
            if (els == null || els.Count == 0) return;

            bool enabled = Cfg.SlotProtection.Value;
            // Hot path: this runs every inventory refresh. Skip when nothing relevant changed.
            if (_lastGrid == __instance && _lastVersion == ProtectedSlots.Version &&
                _lastCount == els.Count && _lastFirst == els[0] && _lastFirst != null && _lastEnabled == enabled)
                return;
            // With the feature off, no saved slots and no pass done yet, there is nothing to hide,
            // so it returns without recording a snapshot.
            if (!enabled && !ProtectedSlots.AnyFor(p) && _lastFirst == null) return;

            _lastGrid = __instance;
            _lastVersion = ProtectedSlots.Version;
            _lastCount = els.Count;
            _lastFirst = els[0];
            _lastEnabled = enabled;

            for (int i = 0; i < els.Count; i++)
            {
                InventoryElement el = els[i];
                if (el == null) continue;
                var pos = el.Position;
                // While the feature is off, want is false for every cell, which hides any overlays
                // already created.
                bool want = enabled && ProtectedSlots.IsProtected(p, pos.x, pos.y);
                Transform ov = el.transform.Find(OverlayName);
                // Overlays are created lazily, only on elements that need one; an element with no
                // overlay and nothing to show costs only the lookup.
                if (ov == null && !want) continue;
                if (ov == null) ov = Create(el);
                // The overlay is shown or hidden rather than destroyed, so the clone stays on the
                // pooled element for later use.
                if (ov != null && ov.gameObject.activeSelf != want) ov.gameObject.SetActive(want);
            }
            }
            catch { }
        }

        // Clone the slot's own active highlight sprite (same normalized rect layout) and tint it gold.
        private static Transform Create(InventoryElement el)
        {
            // ElementQueued is a reflected member; without it, or when its value is not a
            // Component, no overlay is made and the loop skips that slot.
            if (GameAccess.ElementQueued == null) return null;
            Component queued = GameAccess.ElementQueued.GetValue(el) as Component;
            if (queued == null) return null;
            var overlay = Object.Instantiate(queued.gameObject, el.transform);
            overlay.name = OverlayName;
            // Placing the clone right after its source sibling makes it draw above that sprite.
            overlay.transform.SetSiblingIndex(queued.transform.GetSiblingIndex() + 1);
            Component img = overlay.GetComponent(queued.GetType());
            // The color property is looked up once, from the type of the first component cloned,
            // and reused for every later clone.
            if (!_colorResolved) { _colorResolved = true; _colorProp = queued.GetType().GetProperty("color", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public); }
            if (img != null && _colorProp != null) { try { _colorProp.SetValue(img, Gold, null); } catch { } }
            var be = img as Behaviour;
            // The clone's component is enabled explicitly, because the source it was copied from
            // may be disabled.
            if (be != null) be.enabled = true;
            return overlay.transform;
        }
    }
}
