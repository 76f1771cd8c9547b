/*
 * Draws the related-mod integration page and supplies the item icons the boss pages use.
 * BossItemIcon fills a name-to-sprite table from ObjectDB once items exist and answers lookups
 * from it. DrawIntegration lays entries out as fixed-height cards in one or two columns and calls
 * DrawIntegrationCard for each, which fits its text through FitIntegrationText and the
 * binary-search trimmers FitLine and FitLines. The tag and slot textures are generated on first
 * use and kept in static fields for later frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL;

internal sealed partial class ConfigPanel : MonoBehaviour
{
  /// <summary>
  /// Set by the first call that finds items in ObjectDB; later calls only look up the table.
  /// </summary>
  private static bool _bossSpritesBuilt;

  /// <summary>Item sprite for a prefab id, from a table built once ObjectDB has items.</summary>
  private static Sprite BossItemIcon(string id)
  {
    if (!_bossSpritesBuilt && ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0)
    {
      _bossSpritesBuilt = true;
      // When two items share a name the first one's icon is kept; items whose icon is missing or
      // throws are left out, so lookups for them return null.
      foreach (var go in ObjectDB.instance.m_items)
        if (go != null && !BossItemSprites.ContainsKey(go.name))
        {
          var d = go.GetComponent<ItemDrop>();
          Sprite ic = null;
          try { ic = d != null && d.m_itemData != null ? d.m_itemData.GetIcon() : null; } catch { }
          if (ic != null)
            BossItemSprites[go.name] = ic;
        }
    }

    // A null id or an unknown name yields null.
    return id != null && BossItemSprites.TryGetValue(id, out var s) ? s : null;
  }

  /// <summary>
  ///   Related-mod cards: square icon, title, tagline, then a right-aligned accent button. When the
  ///   window is wide and there are several mods, two columns halve the scroll length.
  /// </summary>
  private static float DrawIntegration(Rect r, bool draw)
  {
    var list = IntegrationHub.Shown(ConfigSync.LocalCanEdit);
    var top = r.y;

    // An empty list shows a single message and reports a fixed 50-unit height.
    if (list.Count == 0)
    {
      if (draw)
        Label(new Rect(r.x, top + 6f * _scale, r.width, 40f * _scale), Translation.T("ig_none"), _sIntro);
      return 50f * _scale;
    }

    var gap = 10f * _scale;
    // Two columns need more than one entry and a width of at least 880 units plus the gap: at
    // scale 1 a 900-wide area gives two 445-wide cards.
    var cols = list.Count > 1 && r.width >= 880f * _scale + gap ? 2 : 1;
    // A single-column card is capped at 760 units wide.
    var cardW = cols == 1 ? Mathf.Min(r.width, 760f * _scale) : (r.width - gap) * 0.5f;
    var pad = 14f * _scale;
    var icon = 96f * _scale;
    // Cards have a fixed height of the 96-unit icon plus padding above and below, 124 at scale 1.
    var cardH = icon + pad * 2f;

    for (var i = 0; i < list.Count; i++)
    {
      var col = i % cols;
      var row = i / cols;
      if (draw)
        DrawIntegrationCard(list[i], new Rect(r.x + col * (cardW + gap), top + row * (cardH + gap), cardW, cardH), icon, pad);
    }

    // Rows are rounded up, so five entries in two columns take three rows.
    var rows = (list.Count + cols - 1) / cols;
    top += rows * (cardH + gap) + 4f * _scale;
    var tip = Translation.T("ig_footer");
    var tipH = HeightOf(tip, _sMeta, r.width);
    if (draw)
      Label(new Rect(r.x, top, r.width, tipH), tip, _sMeta);
    top += tipH + 10f * _scale;
    return top - r.y;
  }

  private static void DrawIntegrationCard(IntegrationEntry e, Rect card, float icon, float pad)
  {
    Fill(card, _texCard);
    Frame(card, 1f, _texLine);

    var iconRect = new Rect(card.x + pad, card.y + pad, icon, icon);
    var tex = e.Icon;
    // The icon, including the fallback lookup, is handled only in Repaint events.
    if (Event.current.type == EventType.Repaint)
    {
      var fb = tex == null && e.FallbackPrefab != null
        ? (e.FallbackIsPiece ? GameAccess.PieceIcon(e.FallbackPrefab) : GameAccess.ItemIcon(e.FallbackPrefab))
        : null;
      if (tex != null)
        GUI.DrawTexture(iconRect, tex, ScaleMode.ScaleToFit, true);
      else if (fb != null)
      {
        // A fallback icon sits on the slot texture, inset by 14 percent of the slot width on each
        // side.
        GUI.DrawTexture(iconRect, SlotTexture());
        var m = iconRect.width * 0.14f;
        Icon(new((iconRect.x + m), (iconRect.y + m), iconRect.width - m * 2f, iconRect.height - m * 2f), fb);
      }
      else
      {
        Fill(iconRect, _texBox);
        Centered(iconRect, "?", _sPageTitle);
      }
    }

    var textX = iconRect.xMax + 14f * _scale;
    // The text column is never narrower than 60 units, even on a very small card.
    var w = Mathf.Max(60f * _scale, card.xMax - pad - textX);
    FitIntegrationText(e, w);
    var line = 24f * _scale;
    Label(new Rect(textX, card.y + pad - 2f * _scale, w, line), e.FitName, _sName);
    Label(new Rect(textX, card.y + pad + line, w, e.FitDescH), e.FitDesc, _sDesc);

    // An entry counts as installed when it has no URL, which picks the button text and whether the
    // tag or the version line is shown.
    var installed = string.IsNullOrEmpty(e.Url);
    var actLabel = Translation.T(installed ? "ig_open" : "ig_get");
    var bw = Mathf.Max(96f * _scale, Measure(actLabel, _sBtnText).x + 34f * _scale);
    var bh = 30f * _scale;
    var bx = new Rect(card.xMax - pad - bw, card.yMax - pad - bh, bw, bh);
    if (!installed)
    {
      // A mod that is not installed gets a colored pill instead of a version line.
      var tag = Translation.T("ig_not_installed");
      var ts = Measure(tag, _sOnTag);
      var tagR = new Rect(textX, bx.y + 6f * _scale, ts.x + 10f * _scale, ts.y + 2f * _scale);
      Fill(tagR, ModTagTexture());
      Label(new Rect(tagR.x + 5f * _scale, tagR.y + 1f * _scale, ts.x + 2f, ts.y), tag, _sOnTag);
    }
    else if (!string.IsNullOrEmpty(e.FitVersionText))
    {
      Label(new Rect(textX, bx.y + 6f * _scale, Mathf.Max(10f, bx.x - textX - 8f * _scale), 20f * _scale), e.FitVersionText, _sMeta);
    }

    // With a URL the click opens it at once; otherwise the entry is stored in _openAfterClose.
    if (Button(bx, actLabel, ButtonKind.Gold, true))
    {
      if (!string.IsNullOrEmpty(e.Url))
        IntegrationHub.Open(e, ConfigSync.LocalCanEdit);
      else
        _openAfterClose = e;
    }
  }

  private static Texture2D _modTagTex;

  /// <summary>
  ///   Fill of the not-installed tag beside the card's button.
  /// </summary>
  private static Texture2D ModTagTexture()
  {
    if (_modTagTex == null)
      _modTagTex = Solid(new Color(0.13f, 0.40f, 0.55f));
    return _modTagTex;
  }

  /// <summary>
  ///   A minimal item slot: a lighter rim around a dark vertical gradient, built once on the CPU.
  /// </summary>
  private static Texture2D _slotTex;

  private static Texture2D SlotTexture()
  {
    if (_slotTex != null) return _slotTex;
    // A 64-pixel square in RGBA32 without mipmaps, excluded from scene saving.
    const int s = 64;
    var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
    t.wrapMode = TextureWrapMode.Clamp;
    t.filterMode = FilterMode.Bilinear;
    t.hideFlags = HideFlags.DontSave;

    var inner = new Color(0.22f, 0.185f, 0.140f, 0.96f);
    var outer = new Color(0.11f, 0.095f, 0.075f, 0.96f);
    var rim = new Color(0.45f, 0.36f, 0.22f, 1.0f);
    var pix = new Color32[s * s];
    for (var y = 0; y < s; y++)
    {
      // Texture row 0 is the bottom row in Unity, so the gradient runs from the darker outer color
      // at the bottom to the lighter inner color at the top.
      var vt = y / (float)(s - 1);
      var grad = Color.Lerp(outer, inner, vt);
      for (var x = 0; x < s; x++)
      {
        // a is coverage of the whole rounded square and sets alpha; b is coverage of a square
        // inset by 1.5 pixels, and pixels between the two take the rim color.
        var a = SlotCover(x + 0.5f, y + 0.5f, s, 0f, 7f);
        var b = SlotCover(x + 0.5f, y + 0.5f, s, 1.5f, 5.5f);
        var c = Color.Lerp(rim, grad, b);
        // The top four rows inside the rim are lightened by 4 percent.
        if (y >= s - 4 && b > 0.5f) c = Color.Lerp(c, Color.white, 0.04f);
        c.a = a * grad.a;
        pix[y * s + x] = c;
      }
    }

    t.SetPixels32(pix);
    // Uploading with makeNoLongerReadable drops the CPU-side pixel copy.
    t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    _slotTex = t;
    return t;
  }

  /// <summary>Rounded-square coverage for a size*size bitmap.</summary>
  private static float SlotCover(float px, float py, int size, float inset, float radius)
  {
    // Coverage is 1 inside the square rounded by radius and falls off over one pixel at its edge:
    // with size 64, inset 0 and radius 7, pixel (32.5, 0.5) is 6.5 from the core and gets 1, while
    // corner pixel (0.5, 0.5) is about 9.2 away and gets 0.
    var lo = inset + radius;
    var hi = size - inset - radius;
    var dx = px - Mathf.Clamp(px, lo, hi);
    var dy = py - Mathf.Clamp(py, lo, hi);
    return Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
  }

  /// <summary>
  ///   Fit the name to one line and the description to three lines of the card's width; text that
  ///   does not fit ends in "...". Results are cached by card width and layout version.
  /// </summary>
  private static void FitIntegrationText(IntegrationEntry e, float width)
  {
    var v = LayoutVersion;
    // The cache holds while the width moves by less than half a unit and the layout version is
    // unchanged.
    if (Mathf.Abs(e.FitWidth - width) < 0.5f && e.FitVersion == v && e.FitName != null)
      return;
    e.FitWidth = width;
    e.FitVersion = v;
    e.FitName = FitLine(e.Name ?? "", _sName, width);
    // Measuring three sample lines gives the height limit of three lines for the description.
    var line = HeightOf("Ag\nAg\nAg", _sDesc, width);
    e.FitDesc = FitLines(e.Description ?? "", _sDesc, width, line);
    e.FitDescH = string.IsNullOrEmpty(e.FitDesc) ? 0f : Mathf.Min(line, HeightOf(e.FitDesc, _sDesc, width)) + 2f * _scale;
    var raw = (e.Version ?? "").Trim();
    // The version gains a v prefix unless it already starts with v or V, so 1.2 becomes v1.2.
    e.FitVersionText = raw.Length == 0 ? "" : raw.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? raw : "v" + raw;
  }

  private static string FitLine(string text, GUIStyle style, float width)
  {
    text = text.Trim();
    // Text that already fits is returned without an ellipsis.
    if (text.Length == 0 || Measure(text, style).x <= width) return text;
    var lo = 1;
    var hi = text.Length;
    while (lo < hi)
    {
      // The search keeps the longest prefix that fits with "..." added; rounding the midpoint up
      // lets lo advance so the loop ends. Since lo starts at 1, one character is kept even when
      // that is still too wide.
      var m = (lo + hi + 1) / 2;
      if (Measure(text.Substring(0, m).TrimEnd() + "...", style).x <= width) lo = m; else hi = m - 1;
    }

    return text.Substring(0, lo).TrimEnd() + "...";
  }

  private static string FitLines(string text, GUIStyle style, float width, float maxH)
  {
    text = text.Trim();
    // The same search as FitLine, but against wrapped height with half a unit of slack.
    if (text.Length == 0 || HeightOf(text, style, width) <= maxH + 0.5f) return text;
    var lo = 1;
    var hi = text.Length;
    while (lo < hi)
    {
      var m = (lo + hi + 1) / 2;
      if (HeightOf(text.Substring(0, m).TrimEnd() + "...", style, width) <= maxH + 0.5f) lo = m; else hi = m - 1;
    }

    return text.Substring(0, lo).TrimEnd() + "...";
  }
}
