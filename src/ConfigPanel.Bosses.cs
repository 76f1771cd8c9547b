/*
 * Builds and draws the boss pages of the panel. TableFor turns live boss, portal and biome state
 * into a cached BossTable of top text, header and rows, picking one of five builders by page kind;
 * DrawBossPage lays that table out, and DrawCells draws each row in fractional columns. The Boss
 * Days page skips the table and is drawn by DrawBossPlan, whose buttons commit day values for the
 * bosses in one batch. The draw methods also run with draw false to only measure, so the same code
 * serves layout and painting. Row style numbers 1 to 4 pick the colored style of the last cell
 * through LastStyle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL;

internal sealed partial class ConfigPanel : MonoBehaviour
{
  /// <summary>
  ///   Build or reuse the boss page's parsed content. It reads live game state, so it is keyed on
  ///   the cheap version counters and refreshed at most once a second.
  /// </summary>
  private static BossTable TableFor(int kind)
  {
    // Kinds start at 20, so kind 20 uses slot 0 and kind 25 slot 5; a table is created on first
    // use and then reused, which is why its Lines list is cleared rather than replaced.
    var idx = kind - 20;
    var t = BossTables[idx] ?? (BossTables[idx] = new BossTable());

    var now = Time.unscaledTime;
    // The table is reused only while both version counters match and under a second has passed:
    // built at 10.0 s, a call at 10.7 s returns it unchanged, while one at 11.0 s rebuilds it.
    if (t.CfgVersion == Cfg.Version && t.TrVersion == Translation.Version && now - t.BuiltAt < 1f)
      return t;

    // The stamps are written before building, so a builder that throws still counts as fresh and
    // is retried only after the next second or a version change.
    t.CfgVersion = Cfg.Version;
    t.TrVersion = Translation.Version;
    t.BuiltAt = now;
    // A negative width never matches a real one, which makes DrawBossPage measure the new top text
    // again.
    t.TopW = -1f;
    t.Lines.Clear();

    try
    {
      // A kind without a case here leaves the table with no lines and keeps whatever Top, Cols and
      // Header it already held.
      switch (kind)
      {
        case 20:
          BuildOverview(t);
          break;
        case 22:
          BuildOrder(t);
          break;
        case 23:
          BuildPortal(t);
          break;
        case 24:
          BuildDungeons(t);
          break;
        case 25:
          BuildRewards(t);
          break;
      }
    }
    catch (Exception ex)
    {
      // A failure only logs a warning; rows added before it stay in the table and are drawn.
      Plugin.Warn("Bosses page: " + ex.Message);
    }

    return t;
  }

  private static BossLine Line(Sprite icon, int style, params string[] cells) =>
    new() { Icon = icon, Style = style, Cells = cells };

  private static void BuildOverview(BossTable t)
  {
    var day = BossRules.CurrentDay();
    t.Top = Translation.T("bg_today", day);
    t.TopKind = 1;
    t.Cols = OverviewCols;
    // The header order matches the four cells of each row: name, due day, defeated, state.
    t.Header = [Translation.T("bg_tb_boss"), Translation.T("bg_tb_day"), Translation.T("bg_tb_defeated"), Translation.T("bg_tb_state")];
    for (var i = 0; i < BossRules.Bosses.Count; i++)
    {
      var b = BossRules.Bosses[i];
      var due = BossRules.DayOf(b);
      var st = BossRules.Status(b, out var prereq);

      string state;
      int style;
      // Status 1 and 2 both use style 2, status 3 uses gold style 3, and any other value shows as
      // open with style 1.
      switch (st)
      {
        case 1:
          state = Translation.T("bg_st_master");
          style = 2;
          break;
        case 2:
          // The second argument is the days left: due day 30 on day 12 gives 18.
          state = Translation.T("bg_st_until", due, due - day);
          style = 2;
          break;
        case 3:
          state = Translation.T("bg_st_wait", BossRules.Name(prereq));
          style = 3;
          break;
        default:
          state = Translation.T("bg_st_open");
          style = 1;
          break;
      }

      // A due day of zero or less shows the no-limit text instead of a number.
      t.Lines.Add(Line(BossItemIcon(b.Trophy), style, BossRules.Name(b), due > 0 ? due.ToString() : Translation.T("bg_no_limit"), Translation.T(BossRules.IsDefeated(b) ? "bg_st_yes" : "bg_st_no"), state));
    }
  }

  private static void BuildOrder(BossTable t)
  {
    var defeated = 0;
    var credited = 0;
    var total = BossRules.Bosses.Count;
    for (var i = 0; i < total; i++)
    {
      var b = BossRules.Bosses[i];
      // World defeats and personal credits are counted separately so the second paragraph can show
      // both totals.
      if (BossRules.WorldDefeated(b))
        defeated++;
      if (BossProgress.HasCredit(b))
        credited++;
    }

    // With no next boss the all-done text is shown; otherwise the progress count uses credits when
    // PerPlayer is on and world defeats when it is off.
    var current = BossRules.NextInOrder();
    var now = current == null
      ? Translation.T("bg_ex_prev_all")
      : Translation.T("bg_ex_prev_next", BossRules.PerPlayer ? credited : defeated, total, BossRules.Name(current), Translation.T("bg_msg_previous"));
    t.Top = now + "\n\n" + Translation.T("bg_ex_perplayer", defeated, total, credited);

    t.TopKind = 3;
    // With no header DrawBossPage returns right after the top text, so this page is text only.
    t.Header = null;
  }

  private static void BuildPortal(BossTable t)
  {
    t.Top = Translation.T(BossRules.PerPlayer ? "bg_portal_personal" : "bg_portal_world");
    t.TopKind = 2;
    t.Cols = PortalCols;
    t.Header = [Translation.T("bg_tb_items"), Translation.T("bg_tb_needs"), Translation.T("bg_tb_state")];

    var rule = BossRules.PortalRule;
    // One list is reused for every group; ToArray below gives each row its own copy before the
    // next Clear.
    var icons = new List<Sprite>(8);
    for (var i = 0; i < BossPortal.Groups.Count; i++)
    {
      var g = BossPortal.Groups[i];
      // Several keys can open one portal. Show each distinct icon once.
      icons.Clear();
      for (var k = 0; k < g.ItemIds.Length; k++)
      {
        var icon = BossItemIcon(g.ItemIds[k]);
        if (icon != null && !icons.Contains(icon))
          icons.Add(icon);
      }

      // Required bosses are joined with " + ", so two of them read "A + B"; an empty Required
      // array leaves the cell empty.
      var need = "";
      for (var r = 0; r < g.Required.Length; r++)
        need += (r > 0 ? " + " : "") + BossRules.Name(g.Required[r]);

      var released = BossPortal.Released(g);
      // Style 4 when the rule is off, else 1 for released and 2 for blocked; the first cell stays
      // empty because DrawCells draws the Icons array in that column instead of text.
      var line = Line(null, !rule ? 4 : released ? 1 : 2, "", need, !rule ? Translation.T("bg_st_ruleoff") : Translation.T(released ? "bg_st_released" : "bg_st_blocked"));
      line.Icons = icons.ToArray();
      t.Lines.Add(line);
    }
  }

  private static void BuildDungeons(BossTable t)
  {
    t.Top = Translation.T(BossRules.PerPlayer ? "bg_dungeon_personal" : "bg_dungeon_world");
    t.TopKind = 2;
    t.Cols = BiomeCols;
    t.Header = [Translation.T("bg_tb_biome"), Translation.T("bg_tb_opens"), Translation.T("bg_tb_state")];

    var rule = BossRules.DungeonRule;
    for (var i = 0; i < BossBiomes.Order.Length; i++)
    {
      var biome = BossBiomes.Order[i];
      var kill = BossBiomes.DungeonRequirement(biome);

      string state;
      int style;
      // The checks run in this order: a biome with no requirement is open even with the rule on,
      // the rule being off comes next, and only then does the boss's defeat decide open or locked.
      if (kill == null)
      {
        state = Translation.T("bg_st_open");
        style = 1;
      }
      else if (!rule)
      {
        state = Translation.T("bg_st_open_off");
        style = 4;
      }
      else if (BossRules.IsDefeated(kill))
      {
        state = Translation.T("bg_st_open");
        style = 1;
      }
      else
      {
        state = Translation.T("bg_st_locked");
        style = 2;
      }

      // A biome with no required boss shows no icon and "-" in the boss column.
      t.Lines.Add(Line(kill != null ? BossItemIcon(kill.Trophy) : null, style, BossBiomes.BiomeName(biome), kill != null ? BossRules.Name(kill) : "-", state));
    }
  }

  private static void BuildRewards(BossTable t)
  {
    t.Top = Translation.T("bg_rewards_box");
    t.TopKind = 3;
    t.Cols = BiomeCols;
    t.Header = [Translation.T("bg_tb_biome"), Translation.T("bg_tb_boss"), Translation.T("bg_tb_state")];

    var rule = BossRules.PeacefulRule;
    for (var i = 0; i < BossBiomes.Order.Length; i++)
    {
      var biome = BossBiomes.Order[i];
      var boss = BossBiomes.BossOfBiome(biome);

      string state;
      int style;
      // With the rule off every biome shows the dim no state, as does any biome that has no boss.
      if (!rule || boss == null)
      {
        state = Translation.T("bg_st_no");
        style = 4;
      }
      else if (BossRules.WorldDefeated(boss))
      {
        state = Translation.T("bg_st_calm");
        style = 1;
      }
      else
      {
        state = Translation.T("bg_st_hostile");
        style = 2;
      }

      t.Lines.Add(Line(boss != null ? BossItemIcon(boss.Trophy) : null, style, BossBiomes.BiomeName(biome), boss != null ? BossRules.Name(boss) : "-", state));
    }

    var q = BossRules.Queen;
    var mistoff = BossRules.ClearMist;
    string mist;
    int mistStyle;
    // The mist row is appended after all biome rows: with ClearMist false it shows the dim no
    // state, otherwise the queen's defeat decides.
    if (!mistoff)
    {
      mist = Translation.T("bg_st_no");
      mistStyle = 4;
    }
    else if (BossRules.IsDefeated(q))
    {
      mist = Translation.T("bg_st_mistgone");
      mistStyle = 1;
    }
    else
    {
      mist = Translation.T("bg_st_miststays");
      mistStyle = 2;
    }
    t.Lines.Add(Line(q != null ? BossItemIcon(q.Trophy) : null, mistStyle, Translation.T("bg_tb_mist"), BossRules.Name(q), mist));
  }

  private static void EnsureBossStyles()
  {
    // Styles are rebuilt only when the scale changed since the last build or on first use, while
    // _bsName is still null.
    if (_bsScale == _scale && _bsName != null) return;
    _bsScale = _scale;
    _bsName = CellStyle(_sName);
    _bsCell = CellStyle(_sDesc);
    _bsOk = CellStyle(_sOk);
    _bsError = CellStyle(_sError);
    _bsGold = CellStyle(_sGold);
    _bsDim = CellStyle(_sMeta);
    _bsHead = CellStyle(_sMeta);
  }

  /// <summary>
  /// Each cell style is a copy of a panel style, left and middle aligned, with wrapping off and
  /// clipping on, so long text is cut at the cell edge instead of wrapping into the row below.
  /// </summary>
  private static GUIStyle CellStyle(GUIStyle from) =>
    new(from) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };

  private static GUIStyle LastStyle(int s) => s switch
  {
    1 => _bsOk,
    2 => _bsError,
    3 => _bsGold,
    4 => _bsDim,
    _ => _bsCell
  };

  /// <summary>
  /// With draw false nothing is painted and only the height is computed; the returned value is the
  /// height used below r.y.
  /// </summary>
  private static float DrawBossPage(int kind, Rect r, bool draw)
  {
    EnsureBossStyles();

    // The Boss Days page has its own layout and never builds a table.
    if (kind == BossDays)
      return DrawBossPlan(r, draw);
    var t = TableFor(kind);

    var y = r.y + 6f * _scale;

    if (t.TopKind != 0 && !string.IsNullOrEmpty(t.Top))
    {
      // TopKind 1 uses the name style, 3 the boxed style with a 24-unit indent, and 2 the meta
      // style; kind 0 or empty text skips the block.
      var topStyle = t.TopKind == 1 ? _sName : t.TopKind == 3 ? _sBox : _sMeta;
      var indent = t.TopKind == 3 ? 24f * _scale : 0f;
      var w = r.width - indent;
      // The wrapped height is cached per width, so it is measured again only after a resize or a
      // rebuild that reset TopW.
      if (t.TopW != w)
      {
        t.TopW = w;
        t.TopH = HeightOf(t.Top, topStyle, w);
      }

      if (draw)
      {
        if (t.TopKind == 3)
        {
          // A panel and a gold rule, so this reads as the important line at a glance.
          var box = new Rect(r.x, y, r.width, t.TopH + 16f * _scale);
          // The box is 16 units taller than the text, 8 above and 8 below, and the text starts 14
          // units in, right of the 4-unit gold bar.
          Fill(box, _texBox);
          Fill(new Rect(box.x, box.y, 4f * _scale, box.height), _texGold);
          Label(new Rect(box.x + 14f * _scale, box.y + 8f * _scale, w, t.TopH), t.Top, topStyle);
        }
        else
        {
          Label(new Rect(r.x, y, w, t.TopH), t.Top, topStyle);
        }
      }

      // The advance matches what was drawn: text height, the box's extra 16 units for kind 3, then
      // a 10-unit gap.
      y += t.TopH + (t.TopKind == 3 ? 16f * _scale : 0f) + 10f * _scale;
    }

    if (t.Header == null)
      return y - r.y;

    var rowH = 26f * _scale;
    // The header passes no icon, so DrawCells still reserves the lead icon slot and the header
    // columns line up with the rows.
    if (draw)
      DrawCells(new Rect(r.x, y, r.width, rowH), null, null, t.Header, t.Cols, _bsHead, header: true);
    y += rowH + 2f * _scale;

    // Portal rows are taller because their key icons are 28 units, against 26 for the single icon
    // of other rows.
    var lineH = (kind == BossPortalPage ? 40f : 34f) * _scale;
    for (var i = 0; i < t.Lines.Count; i++)
    {
      if (draw)
      {
        var row = new Rect(r.x, y, r.width, lineH);
        Fill(row, _texCard);
        var line = t.Lines[i];
        DrawCells(row, line.Icon, line.Icons, line.Cells, t.Cols, LastStyle(line.Style), header: false);
      }
      y += lineH + 2f * _scale;
    }

    // Ten units of bottom padding are added to the measured height.
    return y - r.y + 10f * _scale;
  }

  /// <summary>
  ///   One row: column boundaries are fractions of the width, the lead item sits in the first
  ///   column, and the last column is the colored answer.
  /// </summary>
  private static void DrawCells(Rect row, Sprite icon, Sprite[] icons, string[] cells, float[] cols, GUIStyle last, bool header)
  {
    var x = row.x + 10f * _scale;
    // Without an icon array a 30-unit lead slot is reserved even when icon is null, so every such
    // row starts its columns at the same x.
    if (icons == null)
    {
      var size = 26f * _scale;
      if (icon != null)
        Icon(new Rect(x, row.y + (row.height - size) * 0.5f, size, size), icon);
      x += 30f * _scale;
    }

    // Column widths are fractions of what is left after the lead slot and a 10-unit right margin:
    // an area of 500 with fractions 0.4, 0.3 and 0.3 gives 200, 150 and 150.
    var area = row.xMax - x - 10f * _scale;
    // Only as many columns as both arrays have are drawn; extra cells or extra fractions are
    // ignored.
    for (var i = 0; i < cells.Length && i < cols.Length; i++)
    {
      var w = area * cols[i];
      if (i == 0 && icons != null)
      {
        var size = 28f * _scale;
        var px = x;
        // Icons are 28 units with a 4-unit gap: in a 100-unit column at scale 1 they sit at 0, 32
        // and 64, and a fourth at 96 would end at 124, so it is dropped.
        for (var k = 0; k < icons.Length; k++)
        {
          // Stop drawing once past this column, so an item that does not fit stays out of the next one.
          if (px + size > x + w) break;
          Icon(new Rect(px, row.y + (row.height - size) * 0.5f, size, size), icons[k]);
          px += size + 4f * _scale;
        }
      }
      else
      {
        // The header uses one style for every cell; in rows the last cell gets the colored style,
        // the first the name style, and the rest the plain cell style.
        var style = header ? _bsHead : i == cells.Length - 1 ? last : i == 0 ? _bsName : _bsCell;
        // Each label is 6 units narrower than its column to leave a gap before the next.
        Label(new Rect(x, row.y, w - 6f * _scale, row.height), cells[i], style);
      }
      x += w;
    }
  }

  /// <summary>
  ///   Boss Days: each step button sets every boss's day field to its position times the step,
  ///   and the clear button sets them all to zero.
  /// </summary>
  private static float DrawBossPlan(Rect r, bool draw)
  {
    // Labels are rebuilt only after a language change; PlanLabels holds one label per step plus
    // the clear button in its last slot.
    if (_planVersion != Translation.Version || _planText == null)
    {
      _planVersion = Translation.Version;
      _planText = Translation.T("bg_plan");
      for (var i = 0; i < PlanSteps.Length; i++)
        PlanLabels[i] = Translation.T("bg_every", PlanSteps[i]);
      PlanLabels[PlanSteps.Length] = Translation.T("bg_clear");
    }

    var y = r.y + 6f * _scale;
    var h = HeightOf(_planText, _sDesc, r.width);
    if (draw)
      Label(new Rect(r.x, y, r.width, h), _planText, _sDesc);
    y += h + 8f * _scale;

    var btnH = 34f * _scale;
    var x = r.x;
    // Buttons are drawn with this flag, which is false for a player without edit rights or in
    // viewer mode.
    var editing = ConfigSync.LocalCanEdit && !_viewer;
    for (var i = 0; i < PlanLabels.Length; i++)
    {
      var label = PlanLabels[i];
      var w = Mathf.Max(110f * _scale, Measure(label, _sBtnText).x + 28f * _scale);
      // A button that would cross the right edge starts a new row at the left.
      if (x + w > r.xMax)
      {
        x = r.x;
        y += btnH + 8f * _scale;
      }

      // Clicks are handled only in the drawing pass; the measuring pass still advances x and y, so
      // both passes give the same height.
      if (draw && Button(new Rect(x, y, w, btnH), label, ButtonKind.Plain, editing))
      {
        // The clear button's index is past the steps, so its step is 0 and every day becomes 0.
        var step = i < PlanSteps.Length ? PlanSteps[i] : 0;
        var edits = new List<KeyValuePair<Setting, object>>();
        for (var k = 0; k < BossRules.Bosses.Count; k++)
          if (BossRules.Bosses[k].Day != null)
            edits.Add(new((Setting)BossRules.Bosses[k].Day, Mathf.Clamp(k * step, 0, 9999)));

        // The typed text of the Day fields is about to be replaced; a stale box over a
        // new value is worse than none at all.
        FieldText.Clear();
        // All edits go through one CommitMany call rather than one commit per boss.
        CommitMany(edits);
      }
      x += w + 8f * _scale;
    }

    y += btnH + 10f * _scale;
    return y - r.y;
  }
}
