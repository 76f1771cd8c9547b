using System.Globalization;
using UnityEngine;

// Sprite strip for a chest under the crosshair: one cell per distinct item in it,
// a stack count in the cell's lower right corner, and a trailing "+N" cell when
// there are more kinds than cells. Draws only on EventType.Repaint.
namespace UltimateQOL;

internal static class ChestPeekIconHud
{
    /// <summary>
    /// The count the cached "+N" text was built for. -1 forces the first build.
    /// </summary>
    private static int _moreFor = -1;
    private static GUIStyle _count;
    private static string _moreText;

    private static void EnsureStyle()
    {
        if (_count != null) return;
        _count = new GUIStyle { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold, richText = false };
        _count.normal.textColor = Color.white;
        Font f = GameSkin.Font;
        if (f != null) _count.font = f;
    }

    internal static void OnGui()
    {
        // IMGUI calls OnGUI for several events each frame, and only the Repaint pass draws
        // anything.
        if (!ChestPeek.IconsOn || Event.current == null || Event.current.type != EventType.Repaint) return;

        Container c = ChestPeek.Hovered;
        // A mark older than a quarter second means the game has stopped drawing this chest's
        // hover.
        if (c == null || Time.time - ChestPeek.HoveredAt > 0.25f) return;

        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        // no strip over a game panel, a menu, or this mod's own UI, and not on the
        // fullscreen map
        if (InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible()
            || Hud.IsPieceSelectionVisible()) return;
        if (QolUi.Modal || ConfigPanel.IsOpen) return;

        Minimap mm = Minimap.instance;
        if (mm != null && mm.m_mode == Minimap.MapMode.Large) return;

        int kinds;
        System.Collections.Generic.List<ChestPeek.IconCount> icons = ChestPeek.IconsFor(c, out kinds);
        if (icons == null || icons.Count == 0) return;

        EnsureStyle();
        int n = icons.Count;
        float h = Screen.height;
        // On a 1080-pixel screen, cell is round(49.68) = 50 and gap is 8. Below about 609 pixels
        // the 28 floor applies.
        float cell = Mathf.Max(28f, Mathf.Round(h * 0.046f));
        float gap = Mathf.Round(cell * 0.16f);
        // a "+N" last cell only when there's something left over - width reserved
        // here so the strip stays centered
        bool more = kinds > n;
        float moreW = more ? cell * 0.85f + gap : 0f;
        // Three cells of 50 with a gap of 8 and no "+N" cell give 3*50 + 2*8 = 166.
        float tw = n * cell + (n - 1) * gap + moreW;
        // centered, below the crosshair
        float x0 = Mathf.Round((Screen.width - tw) * 0.5f);
        float cy = Mathf.Round(h * 0.6f);

        _count.fontSize = Mathf.Max(10, Mathf.RoundToInt(cell * 0.3f));
        float pad = Mathf.Round(cell * 0.18f);
        QolUi.Fill(new Rect(x0 - pad, cy - pad, tw + pad * 2f, cell + pad * 2f), new Color(0f, 0f, 0f, 0.5f));

        Color trough = new Color(0f, 0f, 0f, 0.5f);
        for (int i = 0; i < n; i++)
        {
            Rect r = new Rect(x0 + i * (cell + gap), cy, cell, cell);
            QolUi.Fill(r, trough);
            // The one-pixel inset leaves the trough showing as a border.
            DrawIcon(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), icons[i].Icon);
            Count(r, QolUi.Num(icons[i].Count));
        }

        if (more)
        {
            Rect r = new Rect(x0 + n * (cell + gap), cy, moreW - gap, cell);
            // The style is shared with the counts, so the alignment is switched only for this cell
            // and then put back.
            _count.alignment = TextAnchor.MiddleCenter;
            int extra = kinds - n;
            if (extra != _moreFor || _moreText == null)
            {
                _moreFor = extra;
                _moreText = "+" + extra.ToString(CultureInfo.InvariantCulture);
            }
            Shadow(r, _moreText);
            _count.alignment = TextAnchor.LowerRight;
        }
    }

    private static void Count(Rect cell, string text)
    {
        Shadow(new Rect(cell.x + 2f, cell.y, cell.width - 4f, cell.height - 1f), text);
    }

    // The label drawn twice in dark, offset down to the left and right, then in
    // its own colour on top.
    private static void Shadow(Rect r, string text)
    {
        Color fore = _count.normal.textColor;
        // The shared style's colour is swapped out for the shadow and restored before the label
        // itself is drawn.
        _count.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, _count);
        GUI.Label(new Rect(r.x - 1f, r.y + 1f, r.width, r.height), text, _count);
        _count.normal.textColor = fore;
        GUI.Label(r, text, _count);
    }

    // draws the sprite's part of its packed texture
    private static void DrawIcon(Rect r, Sprite sprite)
    {
        if (sprite == null) return;
        Texture2D t = sprite.texture;
        if (t == null || t.width <= 0 || t.height <= 0) return;
        Rect tr = sprite.textureRect;
        GUI.DrawTextureWithTexCoords(r, t,
            new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height), true);
    }
}
