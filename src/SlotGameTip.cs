using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The game's own item tooltip over a cloned inventory cell. A clone keeps the UITooltip of
    /// the cell it copies, but UiClone disables it, so the game never shows it on hover: Show
    /// fills it with the item and opens it, Hide closes it. Two surfaces share the one tooltip
    /// (owner 0 the extra slots, 1 the nearby chests window); each closes only what it opened.
    /// </summary>
    internal static class SlotGameTip
    {
        static readonly Type TipType = AccessTools.TypeByName("UITooltip");
        static readonly MethodInfo TipSet = TipType != null ? AccessTools.Method(TipType, "Set", new[] { typeof(string), typeof(string) }) : null;
        static readonly MethodInfo TipOpen = TipType != null ? AccessTools.Method(TipType, "OnHoverStart", new[] { typeof(GameObject) }) : null;
        static readonly MethodInfo TipClose = TipType != null ? AccessTools.Method(TipType, "HideTooltip", Type.EmptyTypes) : null;
        static readonly FieldInfo TipShown = TipType != null ? AccessTools.Field(TipType, "m_tooltip") : null;

        static int _owner = -1;
        static Component _tip;
        static ItemDrop.ItemData _item;
        static bool _failed;

        /// <summary>Shows the item's tooltip over the cell; false when the game's tooltip cannot be had, and the caller draws its own.</summary>
        internal static bool Show(InventoryGui gui, GameObject cell, ItemDrop.ItemData item, int owner)
        {
            if (_failed || gui == null || cell == null || item == null || item.m_shared == null) return false;
            if (TipSet == null || TipOpen == null || TipShown == null) return false;
            try
            {
                Component tip = cell.GetComponentInChildren(TipType, true);
                if (tip == null) return false;
                // The same item over the same cell keeps the tooltip already open.
                if (_owner != owner || _tip != tip || !ReferenceEquals(_item, item) || Shown() == null)
                {
                    TipSet.Invoke(tip, new object[] { item.m_shared.m_name, item.GetTooltip(-1) });
                    TipOpen.Invoke(tip, new object[] { cell });
                    _owner = owner;
                    _tip = tip;
                    _item = item;
                }
                return Shown() != null;
            }
            catch (Exception e)
            {
                // Tried once: from then on the plain tooltip is drawn.
                _failed = true;
                Plugin.Warn("Game tooltip over a slot failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Closes the tooltip when this owner opened it.</summary>
        internal static void Hide(int owner)
        {
            if (_owner != owner) return;
            _owner = -1;
            _tip = null;
            _item = null;
            try { if (TipClose != null) TipClose.Invoke(null, null); }
            catch { }
        }

        /// <summary>Whether the game's item tooltip is up, and where on screen.</summary>
        internal static bool Visible(out Rect rect)
        {
            rect = default(Rect);
            GameObject go = Shown();
            return go != null && QolUi.ScreenRect(go.transform, out rect);
        }

        static GameObject Shown()
        {
            try
            {
                var go = TipShown != null ? TipShown.GetValue(null) as GameObject : null;
                return go != null && go.activeInHierarchy ? go : null;
            }
            catch { return null; }
        }
    }
}
