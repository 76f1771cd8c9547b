using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Protected inventory slots: items in them are skipped by deposit.
    // Stored per player in the player's custom data.
    internal static class ProtectedSlots
    {
        // Encoded as "x,y;x,y".
        private const string DataKey = "Cynotix.UQ.ProtectedSlots";

        /// <summary>
        /// Holds cell keys built by Key for the player loaded last.
        /// </summary>
        private static readonly HashSet<int> Slots = new HashSet<int>();

        /// <summary>
        /// Packs a cell into one int; only unique while x stays between 0 and 999 and both are
        /// non-negative.
        /// </summary>
        private static int Key(int x, int y) { return y * 1000 + x; }

        private static Player _loadedFor;

        // Bumped on every load and (un)protect so the overlay pass can skip unchanged frames.
        internal static int Version;

        /// <summary>
        /// Loads only when the player object changes, so switching characters reloads and re-seeds
        /// the overlay.
        /// </summary>
        private static void EnsureLoaded(Player p)
        {
            if (ReferenceEquals(_loadedFor, p)) return;
            _loadedFor = p;
            Slots.Clear();
            // Bumped even when nothing loads so the overlay redraws for the new player.
            Version++;
            if (p == null || p.m_customData == null) return;
            string raw;
            if (!p.m_customData.TryGetValue(DataKey, out raw) || string.IsNullOrEmpty(raw)) return;
            string[] pairs = raw.Split(';');
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] parts = pairs[i].Split(',');
                int x, y;
                // Malformed pairs are skipped without error, so bad saved data only loses those
                // slots.
                if (parts.Length == 2
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
                    Slots.Add(Key(x, y));
            }
        }

        internal static bool IsProtected(Player p, int x, int y)
        {
            if (!Cfg.SlotProtection.Value || p == null) return false;
            EnsureLoaded(p);
            // IsProtected returns false while the setting is off, whatever is saved.
            return Slots.Count > 0 && Slots.Contains(Key(x, y));
        }

        /// <summary>
        /// Unlike IsProtected, this ignores the protection setting.
        /// </summary>
        internal static bool AnyFor(Player p) { EnsureLoaded(p); return Slots.Count > 0; }

        internal static void Toggle(Player p, int x, int y)
        {
            if (p == null) return;
            EnsureLoaded(p);
            int key = Key(x, y);
            bool protect = !Slots.Contains(key);
            if (protect) Slots.Add(key); else Slots.Remove(key);
            Version++;
            Save(p);
            GameAccess.Message(Translation.T(protect ? "slot_protected" : "slot_unprotected"));
        }

        private static void Save(Player p)
        {
            if (p.m_customData == null) return;
            // An empty set removes the key instead of saving an empty string.
            if (Slots.Count == 0) { p.m_customData.Remove(DataKey); return; }
            StringBuilder sb = new StringBuilder();
            foreach (int k in Slots)
            {
                if (sb.Length > 0) sb.Append(';');
                // Reverses Key: x is the remainder and y the quotient of 1000, written as "x,y".
                sb.Append((k % 1000).ToString(CultureInfo.InvariantCulture)).Append(',').Append((k / 1000).ToString(CultureInfo.InvariantCulture));
            }
            p.m_customData[DataKey] = sb.ToString();
        }
    }

    // Modifier + right-click on a slot of the player's own inventory toggles its
    // protection; the prefix then returns false to suppress the vanilla OnRightClickItem.
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class ProtectSlotClickPatch
    {
        private static bool Prefix(InventoryGrid grid, Vector2i pos)
        {
            if (!Cfg.SlotProtection.Value) return true;
            Player player = Player.m_localPlayer;
            // Clicks on other grids, such as an open chest, keep their vanilla behaviour.
            if (player == null || grid == null || grid.GetInventory() != player.GetInventory()) return true;
            // Either Control key counts when the modifier is set to one of them.
            bool modifierHeld;
            switch (Cfg.ProtectModifier.Value)
            {
                case KeyCode.LeftControl:
                case KeyCode.RightControl: modifierHeld = GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl); break;
                default: modifierHeld = GameAccess.KeyHeld(Cfg.ProtectModifier.Value); break;
            }
            if (!modifierHeld) return true;
            ProtectedSlots.Toggle(player, pos.x, pos.y);
            return false;
        }
    }

    // Shows or hides a gold overlay on each protected cell of the player's inventory
    // grid as it refreshes. The overlay is a clone of the element's own image, tinted gold.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class ProtectSlotOverlayPatch
    {
        private const string OverlayName = "UQ_Protected";
        private static readonly Color Gold = new Color(1f, 0.87f, 0.48f, 1f);

        /// <summary>
        /// These fields record what the last drawn pass saw, so unchanged refreshes return early.
        /// </summary>
        private static int _lastVersion = -1;
        private static int _lastCount = -1;
        private static PropertyInfo _colorProp;
        private static bool _colorResolved;
        private static InventoryGrid _lastGrid;
        private static InventoryElement _lastFirst;
        private static bool _lastEnabled;

        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || __instance == null || __instance.GetInventory() != player.GetInventory()) return;
                if (GameAccess.GridElements == null) return;
                List<InventoryElement> elements = GameAccess.GridElements(__instance);
                if (elements == null || elements.Count == 0) return;
                bool on = Cfg.SlotProtection.Value;
                // Skip when nothing the per-cell pass reads has changed: grid,
                // protection version, element count, first element and the setting.
                if (ReferenceEquals(_lastGrid, __instance) && _lastVersion == ProtectedSlots.Version
                    && _lastCount == elements.Count && ReferenceEquals(_lastFirst, elements[0])
                    && _lastFirst != null && _lastEnabled == on)
                    return;
                // With protection off, nothing saved and no earlier pass, there is no overlay to
                // hide.
                if (!on && !ProtectedSlots.AnyFor(player) && _lastFirst == null)
                    return; // nothing protected, nothing previously drawn to hide
                _lastGrid = __instance;
                _lastVersion = ProtectedSlots.Version;
                _lastCount = elements.Count;
                _lastFirst = elements[0];
                _lastEnabled = on;

                for (int i = 0; i < elements.Count; i++)
                {
                    InventoryElement el = elements[i];
                    if (el == null) continue;

                    Vector2i pos = el.Position;
                    bool protectedNow = on && ProtectedSlots.IsProtected(player, pos.x, pos.y);

                    Transform overlay = el.transform.Find(OverlayName);
                    // Overlays are created lazily, only for cells that become protected.
                    if (overlay == null && !protectedNow) continue; // never protected, nothing to do

                    if (overlay == null) overlay = Create(el);
                    if (overlay == null) continue;
                    // Existing overlays are kept and only toggled, so unprotecting hides rather
                    // than destroys.
                    if (overlay.gameObject.activeSelf != protectedNow)
                        overlay.gameObject.SetActive(protectedNow);
                }
            }
            catch { /* never let a cosmetic overlay pass throw into the game loop */ }
        }

        private static Transform Create(InventoryElement el)
        {
            // Without the reflected source image no overlay can be created, and the cell is
            // retried on the next pass.
            Component srcComponent = GameAccess.ElementQueued != null ? GameAccess.ElementQueued.GetValue(el) as Component : null;
            if (srcComponent == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(srcComponent.gameObject, el.transform);
            go.name = OverlayName;
            // Placed directly above the source image.
            go.transform.SetSiblingIndex(srcComponent.transform.GetSiblingIndex() + 1);

            Component tinted = go.GetComponent(srcComponent.GetType());
            // The color property is looked up once; a missing property leaves the clone untinted.
            if (!_colorResolved) { _colorResolved = true; _colorProp = srcComponent.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance); }
            if (tinted != null && _colorProp != null)
            {
                try { _colorProp.SetValue(tinted, Gold, null); }
                catch { }
            }

            // The cloned component may start disabled; force it on. Visibility is
            // driven only by the SetActive calls in the Postfix above.
            Behaviour tintedBehaviour = tinted as Behaviour;
            if (tintedBehaviour != null) tintedBehaviour.enabled = true;

            return go.transform;
        }
    }
}
