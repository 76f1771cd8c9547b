using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL;

internal sealed partial class ConfigPanel : MonoBehaviour
{
  /// <summary>The recipes or the buildables of the selected tab - one list, two vocabularies.</summary>
  private static TextSetting RcSetting => _rcTab == 0 ? Cfg.RecipeChanges : Cfg.BuildCostChanges;
  private static string RcText => _rcTab == 0 ? RecipeEdits.RecipeText : RecipeEdits.PieceText;

  /// <summary>
  ///   The rows: every Recipe in the ObjectDB or every buildable, keyed by prefab name -
  ///   which is what the editor matches by - and labelled with what the player sees: the
  ///   produced item's name for a recipe, the piece's own name for a build cost.
  /// </summary>
  private static void RcRefresh()
  {
    var db = ObjectDB.instance;
    var count = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
    if (_rcAll != null && _rcDataTab == _rcTab && _rcDataApplied == RecipeEdits.AppliedVersion
        && _rcDataLang == Translation.Version && _rcDataCount == count && ReferenceEquals(_rcDataDb, db)
        && string.Equals(_rcDataText, RcText, StringComparison.Ordinal))
      return;

    _rcDataTab = _rcTab;
    _rcDataApplied = RecipeEdits.AppliedVersion;
    _rcDataLang = Translation.Version;
    _rcDataCount = count;
    _rcDataText = RcText;
    _rcDataDb = db;
    _rcAll = _rcTab == 0 ? RcRecipeRows() : RcPieceRows();
    _rcByKey.Clear();
    for (var i = 0; i < _rcAll.Count; i++)
      _rcByKey[_rcAll[i].Key] = _rcAll[i];
  }

  private static string RcStationTitle(CraftingStation st)
  {
    if (st == null) return Translation.T("rc_no_station");
    var n = GameAccess.Localize(st.m_name);
    return !string.IsNullOrEmpty(n) && n[0] != '$' ? n : st.gameObject.name;
  }

  private static List<RcRow> RcRecipeRows()
  {
    var rows = new List<RcRow>(512);
    var db = ObjectDB.instance;
    if (db == null || db.m_recipes == null) return rows;

    var seen = new HashSet<string>(StringComparer.Ordinal);
    for (var i = 0; i < db.m_recipes.Count; i++)
    {
      var r = db.m_recipes[i];
      if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null || !RecipeEdits.ValidName(r.name) || !seen.Add(r.name)) continue;

      var title = GameAccess.Localize(r.m_item.m_itemData.m_shared.m_name);
      if (string.IsNullOrEmpty(title) || title[0] == '$') title = r.m_item.gameObject.name;
      if (r.m_amount > 1) title += " x" + r.m_amount.ToString(CultureInfo.InvariantCulture);
      rows.Add(new() { Key = r.name, Title = title, R = r });
    }

    return rows;
  }

  private static List<RcRow> RcPieceRows()
  {
    var rows = new List<RcRow>(512);
    var db = ObjectDB.instance;
    if (db == null || db.m_items == null) return rows;

    // A piece can sit on several hammer placements and every table shows its own copy; they are
    // the same buildable, so the list takes the first.
    var seen = new HashSet<string>(StringComparer.Ordinal);
    for (var i = 0; i < db.m_items.Count; i++)
    {
      var go = db.m_items[i];
      var drop = go != null ? go.GetComponent<ItemDrop>() : null;
      var table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
        ? drop.m_itemData.m_shared.m_buildPieces
        : null;
      if (table == null || table.m_pieces == null) continue;

      for (var j = 0; j < table.m_pieces.Count; j++)
      {
        var pgo = table.m_pieces[j];
        if (pgo == null || pgo.name == "UQOL_UltimateStone" || !RecipeEdits.ValidName(pgo.name) || !seen.Add(pgo.name)) continue;

        var piece = pgo.GetComponent<Piece>();
        if (piece == null) continue;

        var title = GameAccess.Localize(piece.m_name);
        if (string.IsNullOrEmpty(title) || title[0] == '$') title = pgo.name;

        rows.Add(new() { Key = pgo.name, Title = title, P = piece });
      }
    }

    return rows;
  }

  private static RcRow RcFind(string key)
  {
    return _rcAll != null && key != null && _rcByKey.TryGetValue(key, out var r) ? r : null;
  }

  private static List<EditReq> RcReqs(Piece.Requirement[] reqs)
  {
    var list = new List<EditReq>();
    if (reqs == null) return list;
    for (var i = 0; i < reqs.Length; i++)
    {
      var r = reqs[i];
      if (r != null && r.m_resItem != null)
        list.Add(new() { Item = r.m_resItem.gameObject.name, Amount = r.m_amount, PerLevel = r.m_amountPerLevel, Recover = r.m_recover });
    }

    return list;
  }
}
