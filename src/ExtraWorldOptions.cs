/*
 * Periodically applies world-level options and builds a HUD time/day string. While SeasonalComfort
 * is on it enables the seasonal build pieces and recipes; while ExtraCultivatorPlants is on it
 * adds sapling prefabs, and further plants through WildPlants, to the cultivator's build table.
 * Tick must be called regularly: it runs ApplyWorldSettings every 6 s and UpdateClock every 0.8 s,
 * and DrawClock paints the cached string from OnGUI. Original enabled flags are saved at the first
 * change and restored when the option goes off. All remembered state is dropped when the ZNetScene
 * or ObjectDB instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL;

/// <summary>Seasonal decorations all year, extra cultivator plants and the HUD clock.</summary>
internal static class ExtraWorldOptions
{
    static readonly string[] SeasonalPieces =
        {
            "piece_maypole", "piece_jackoturnip", "piece_gift1", "piece_gift2", "piece_gift3",
            "piece_mistletoe", "piece_xmascrown", "piece_xmasgarland", "piece_xmastree"
        };
    static readonly string[] SeasonalRecipes = { "Recipe_HelmetMidsummerCrown", "Recipe_HelmetPointyHat" };
    /// <summary>
    /// Original m_enabled values from before the first change, used to restore them; empty means
    /// nothing has been changed.
    /// </summary>
    static readonly Dictionary<Piece, bool> PreviousPieces = new Dictionary<Piece, bool>();
    static readonly Dictionary<Recipe, bool> PreviousRecipes = new Dictionary<Recipe, bool>();
    static readonly string[] EligibleSaplings =
        { "Birch_Sapling", "Ancient_Sapling", "Ygga_Sapling", "Autumn_Birch_Sapling", "Ashwood_Sapling" };
    /// <summary>
    /// Prefabs that this code and WildPlants.AddTo put into the cultivator table, so removal
    /// touches only those.
    /// </summary>
    static readonly List<GameObject> AddedPlants = new List<GameObject>(8);
    static PieceTable _cultivator;
    static ZNetScene _scene;
    static ObjectDB _db;
    /// <summary>
    /// Starts at 0, so the first Tick applies the settings at once.
    /// </summary>
    static float _nextCheck;

    internal static void Tick()
    {
        if (Time.unscaledTime >= _nextCheck)
        {
            _nextCheck = Time.unscaledTime + 6f;
            ApplyWorldSettings();
        }
        if (ClockOn && Time.unscaledTime >= _nextClock)
        {
            _nextClock = Time.unscaledTime + 0.8f;
            UpdateClock();
        }
    }

    static void ApplyWorldSettings()
    {
        if (ZNetScene.instance != _scene || ObjectDB.instance != _db)
        {
            // World changed: forget the remembered state and undo plant additions
            // on the previous cultivator table.
            PreviousPieces.Clear();
            PreviousRecipes.Clear();
            // Uses the old table before _cultivator is nulled, so the additions are undone on the
            // table they were made to.
            if (_cultivator != null)
                for (int i = 0; i < AddedPlants.Count; i++) _cultivator.m_pieces.Remove(AddedPlants[i]);
            AddedPlants.Clear();
            _cultivator = null;
            _scene = ZNetScene.instance;
            _db = ObjectDB.instance;
        }
        if (_scene == null || _db == null) return;

        // Option off and nothing remembered: there is nothing to restore.
        if (!Cfg.SeasonalComfort.Value && PreviousPieces.Count == 0 && PreviousRecipes.Count == 0)
        {
            UpdateSaplings(); return;
        }

        if (!Cfg.SeasonalComfort.Value)
        {
            foreach (KeyValuePair<Piece, bool> p in PreviousPieces) if (p.Key != null) p.Key.m_enabled = p.Value;
            foreach (KeyValuePair<Recipe, bool> r in PreviousRecipes) if (r.Key != null) r.Key.m_enabled = r.Value;
            PreviousPieces.Clear(); PreviousRecipes.Clear();
            UpdateSaplings();
            return;
        }

        for (int i = 0; i < SeasonalPieces.Length; i++)
        {
            GameObject prefab = _scene.GetPrefab(SeasonalPieces[i]);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) continue;
            // The original flag is stored only once, so reapplying every 6 s never overwrites it
            // with the forced value.
            if (!PreviousPieces.ContainsKey(piece)) PreviousPieces[piece] = piece.m_enabled;
            piece.m_enabled = Cfg.SeasonalComfort.Value || PreviousPieces[piece];
        }
        for (int i = 0; i < _db.m_recipes.Count; i++)
        {
            Recipe recipe = _db.m_recipes[i];
            // Recipes are matched by name against SeasonalRecipes.
            if (recipe == null || Array.IndexOf(SeasonalRecipes, recipe.name) < 0) continue;
            if (!PreviousRecipes.ContainsKey(recipe)) PreviousRecipes[recipe] = recipe.m_enabled;
            recipe.m_enabled = Cfg.SeasonalComfort.Value || PreviousRecipes[recipe];
        }
        UpdateSaplings();
    }

    static void UpdateSaplings()
    {
        // The table is found lazily through the Cultivator item's shared build pieces.
        if (_cultivator == null)
        {
            GameObject item = _db.GetItemPrefab("Cultivator");
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            _cultivator = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
        if (_cultivator == null) return;
        if (!Cfg.ExtraCultivatorPlants.Value)
        {
            for (int i = 0; i < AddedPlants.Count; i++) _cultivator.m_pieces.Remove(AddedPlants[i]);
            AddedPlants.Clear();
            return;
        }
        for (int i = 0; i < EligibleSaplings.Length; i++)
        {
            GameObject prefab = _scene.GetPrefab(EligibleSaplings[i]);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Skips prefabs with no build cost and prefabs already in the table, so repeated ticks
            // add no duplicates.
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0 ||
                _cultivator.m_pieces.Contains(prefab)) continue;
            _cultivator.m_pieces.Add(prefab);
            AddedPlants.Add(prefab);
        }
        WildPlants.AddTo(_scene, _cultivator, AddedPlants);
        WildPlants.RefreshBiomes(_scene);
    }
    static float _nextClock;
    static string _clock = "";
    static GUIStyle _clockStyle;

    static void UpdateClock()
    {
        if (EnvMan.instance == null || Player.m_localPlayer == null) { _clock = ""; return; }
        string t = "";
        if (Cfg.HudShowTime.Value)
        {
            // Turns the day fraction into minutes of a 1440-minute day: 0.75 gives 1080, shown as
            // 18:00 or "06:00 PM". h % 12 of 0 becomes 12, so midnight reads "12:00 AM".
            int m = Mathf.FloorToInt(Mathf.Repeat(EnvMan.instance.GetDayFraction(), 1f) * 1440f);
            int h = m / 60, mins = m % 60;
            t = Cfg.Hud24Hour.Value ? h.ToString("00") + ":" + mins.ToString("00")
                : (((h % 12) == 0 ? 12 : h % 12)).ToString("00") + ":" + mins.ToString("00")
                    + (h >= 12 ? " PM" : " AM");
        }
        string d = Cfg.HudShowDay.Value ? Translation.T("clock_day", EnvMan.instance.GetDay()) : "";
        // Joins the parts with " - " only when both are non-empty.
        _clock = t.Length > 0 && d.Length > 0 ? t + " - " + d : t + d;
    }

    // True while time or day is to be shown and the PoClock option is off.
    internal static bool ClockOn
    {
        get
        {
            return (Cfg.HudShowTime.Value || Cfg.HudShowDay.Value) &&
                (Cfg.PoClock == null || !Cfg.PoClock.Value);
        }
    }

    /// <summary>Screen-space day/time near the top of the screen.</summary>
    internal static void DrawClock()
    {
        if (!ClockOn || string.IsNullOrEmpty(_clock)) return;
        if (Player.m_localPlayer == null || Hud.instance == null || Minimap.instance == null) return;
        if (InventoryGui.IsVisible() || Menu.IsVisible()) return;
        if (AdminFreecam.Active || Hud.instance.m_userHidden) return;
        if (Event.current.type != EventType.Repaint) return;
        if (_clockStyle == null)
        {
            _clockStyle = new GUIStyle(GUI.skin.label);
            _clockStyle.alignment = TextAnchor.MiddleCenter;
            _clockStyle.fontStyle = FontStyle.Bold;
            _clockStyle.fontSize = 16;
            _clockStyle.wordWrap = false;
            _clockStyle.clipping = TextClipping.Overflow;
            _clockStyle.normal.textColor = QolUi.HudText;
        }
        float s = QolUi.Scale;
        // The font size is set on every draw, so a change of UI scale takes effect at once.
        _clockStyle.fontSize = Mathf.RoundToInt(18 * s);
        var rect = new Rect(Screen.width * 0.5f - 180f * s, 46f * s, 360f * s, 36f * s);
        _clockStyle.normal.textColor = QolUi.HudText;
        Color prev = _clockStyle.normal.textColor;
        // Shadow pass in 75% black, offset by 1.5 px, after which the HUD colour is put back for
        // the main label.
        _clockStyle.normal.textColor = new Color(0, 0, 0, 0.75f);
        GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), _clock, _clockStyle);
        _clockStyle.normal.textColor = prev;
        GUI.Label(rect, _clock, _clockStyle);
    }
}
