/*
 * Adds a checkbox above an open chest's panel that flips a boolean stored on the container's
 * networked ZDO under Key, and Ignored lets other code read that flag. OnGui first offers the
 * drawing to IgnorePanel.Run, and if that panel takes it, OnGui only applies a requested toggle
 * and returns. Otherwise OnGui draws its own checkbox on Repaint events and toggles it on a left
 * click. Both paths claim ownership of the ZDO if needed, flip the stored value and call
 * ContainerRegistry.Touch.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class ChestIgnore
{
    /// <summary>
    /// A stable hash of a fixed string, so every client reads and writes the same ZDO entry.
    /// </summary>
    internal static readonly int Key = "UQOL_chest_ignore".GetStableHashCode();
    /// <summary>
    /// If the private field is not found this stays null, and OnGui then hides the panel on every
    /// call.
    /// </summary>
    static readonly FieldInfo CurrentField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

    /// <summary>
    /// A missing config entry reads as off.
    /// </summary>
    internal static bool On => Cfg.ChestIgnoreOn != null && Cfg.ChestIgnoreOn.Value;

    internal static bool Ignored(ZNetView nview)
    {
        // While the feature is off, a stored flag has no effect here.
        if (!On || nview == null) return false;
        ZDO z = nview.GetZDO();
        return z != null && z.GetBool(Key, false);
    }

    /// <summary>
    /// The -1 and null starting values force the style, text and size to be built on first use;
    /// after that each is rebuilt only when the UI scale or Translation.Version changes.
    /// </summary>
    static float _labelScale = -1f;
    static GUIStyle _label;
    static int _textVer = -1;
    static float _measuredScale = -1f;
    static string _text;
    static string _measured;
    static Vector2 _size;

    internal static void OnGui()
    {
        if (!On) { IgnorePanel.Hide(); return; }
        InventoryGui inv = InventoryGui.instance;
        if (inv == null || !InventoryGui.IsVisible() || !inv.IsContainerOpen() || CurrentField == null || inv.m_container == null) { IgnorePanel.Hide(); return; }
        Container cont = CurrentField.GetValue(inv) as Container;
        ZNetView nview = cont != null ? cont.GetComponent<ZNetView>() : null;
        // The Piece check limits the checkbox to containers that are built pieces or sit under
        // one.
        if (nview == null || !nview.IsValid() || cont.GetComponentInParent<Piece>() == null) { IgnorePanel.Hide(); return; }

        ZDO z = nview.GetZDO();
        bool r;
        // Run gets the stored flag, and r reports whether a toggle was requested. The flag is read
        // again from the ZDO before it is flipped.
        if (IgnorePanel.Run(inv, z.GetBool(Key, false), out r))
        {
            if (r)
            {
                if (!nview.IsOwner()) nview.ClaimOwnership();
                z.Set(Key, !z.GetBool(Key, false));
                ContainerRegistry.Touch();
            }
            return;
        }
        // If the container panel has no screen rect, nothing is drawn this pass.
        if (!QolUi.ScreenRect(inv.m_container, out Rect home)) return;

        float k = QolUi.Scale;
        if (_label == null || _labelScale != k)
        {
            _labelScale = k;
            _label = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15 * k), alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _label.normal.textColor = new Color(0.96f, 0.9f, 0.78f, 1f);
        }
        if (_text == null || _textVer != Translation.Version) { _textVer = Translation.Version; _text = Translation.T("chest_ignore_box"); }
        ZDO zb = nview.GetZDO();
        bool ignored = zb.GetBool(Key, false);
        float box = 18f * k;
        if (_measured != _text || _measuredScale != k) { _measured = _text; _measuredScale = k; _size = _label.CalcSize(new GUIContent(_text)); }
        Vector2 size = _size;
        // At scale 1 with a text width of 100, w = 18 + 6 + 100 = 124. The area ends 10 px left of
        // the panel's right edge, and its top sits 24 px above the panel.
        float w = box + 6f * k + size.x;
        Rect area = new Rect(home.xMax - w - 10f * k, home.y - box - 6f * k, w, box);
        Event e = Event.current;
        // Hover is computed from the same rect in every event, so the highlighted rim and the
        // clickable region match.
        bool hot = area.Contains(e.mousePosition);

        if (e.type == EventType.Repaint)
        {
            Rect square = new Rect(area.x, area.y, box, box);
            QolUi.Fill(square, new Color(0.08f, 0.07f, 0.06f, 0.85f));
            Color rim = hot ? new Color(1f, 0.78f, 0.3f, 1f) : new Color(0.62f, 0.5f, 0.3f, 1f);
            QolUi.Fill(new Rect(square.x, square.y, square.width, 1.5f), rim);
            QolUi.Fill(new Rect(square.x, square.yMax - 1.5f, square.width, 1.5f), rim);
            QolUi.Fill(new Rect(square.x, square.y, 1.5f, square.height), rim);
            QolUi.Fill(new Rect(square.xMax - 1.5f, square.y, 1.5f, square.height), rim);
            if (ignored) QolUi.Fill(new Rect(square.x + 4f * k, square.y + 4f * k, square.width - 8f * k, square.height - 8f * k), new Color(1f, 0.76f, 0.2f, 1f));
            // The shared style's colour is swapped to translucent black for a 1.5 px drop shadow
            // and restored before the real label is drawn.
            Color c = _label.normal.textColor;
            _label.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(area.x + box + 6f * k + 1.5f, area.y + 1.5f, size.x, box), _text, _label);
            _label.normal.textColor = c;
            GUI.Label(new Rect(area.x + box + 6f * k, area.y, size.x, box), _text, _label);
        }
        else if (e.type == EventType.MouseDown && e.button == 0 && hot)
        {
            if (!nview.IsOwner()) nview.ClaimOwnership();
            zb.Set(Key, !ignored);
            ContainerRegistry.Touch();
            // Consumes the click so later GUI code in this pass does not also react to it.
            e.Use();
        }
    }
}
