/*
 * Polled from Tick, it enables a fixed set of seasonal build pieces and recipes while
 * SeasonalComfort is on, and adds saplings and wild plants to the Cultivator's build table while
 * ExtraCultivatorPlants is on. It also keeps a HUD clock string current. The enabled flag of each
 * piece and recipe is stored the first time it is touched, so turning the option off puts the
 * stored value back. Added plants are listed so that they can be removed again. When the ZNetScene
 * or ObjectDB instance changes, the stored values and the table reference are dropped and tracking
 * starts over. DrawClock only paints the string that UpdateClock last built, and it uses
 * GUI.Label, so it must run during OnGUI.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;



namespace UltimateQOL;



/* Cheap clock / comfort tweaks no save data; only vanilla pieces. */
internal static class ExtraWorldOptions {
    private static readonly string[] SeasonalPieces = { "piece_maypole", "piece_jackoturnip",
        "piece_gift1", "piece_gift2", "piece_gift3", "piece_mistletoe",
        "piece_xmascrown", "piece_xmasgarland", "piece_xmastree" };
    private static readonly string[] SeasonalRecipes = { "Recipe_HelmetMidsummerCrown",
        "Recipe_HelmetPointyHat" };
    /// <summary>
    /// Each piece's enabled flag as it was before this code first set it; a non-empty dictionary
    /// means there is something to restore.
    /// </summary>
    private static readonly Dictionary<Piece, bool> PreviousPieces = new Dictionary<Piece, bool>();
    private static readonly Dictionary<Recipe, bool> PreviousRecipes = new Dictionary<Recipe, bool>();
    private static PieceTable _cultivator;
    private static ZNetScene _scene;
    private static ObjectDB _db;
    /// <summary>
    /// Next unscaled times for the settings poll (every 6 s) and the clock refresh (every 0.8 s).
    /// </summary>
    private static float _nextCheck, _nextClock;
    private static GUIStyle _clockStyle;
    private static readonly string[] EligibleSaplings = { "Birch_Sapling", "Ancient_Sapling",
        "Ygga_Sapling", "Autumn_Birch_Sapling", "Ashwood_Sapling" };
    /// <summary>
    /// Every prefab that this class or WildPlants put on the Cultivator table, so removal touches
    /// only those.
    /// </summary>
    private static readonly List<GameObject> AddedPlants = new List<GameObject>(8);
    private static string _clock = "";

    /* One slow frame poll; the clock text only updates while it is shown. */
    internal static void Tick() {
        if (Time.unscaledTime >= _nextCheck) {
            _nextCheck = Time.unscaledTime + 6f;
            ApplyWorldSettings();
        }
        if ((Cfg.HudShowTime.Value || Cfg.HudShowDay.Value) && Time.unscaledTime >= _nextClock) {
            _nextClock = Time.unscaledTime + 0.8f;
            UpdateClock();
        }
    }

    private static void ApplyWorldSettings() {
        // On a new scene or database, the added plants are taken off the old table before the
        // table is forgotten; stored flags are cleared without being applied.
        if (ZNetScene.instance != _scene || ObjectDB.instance != _db) {
            PreviousPieces.Clear(); PreviousRecipes.Clear();
            if (_cultivator != null) foreach (GameObject plant in AddedPlants) _cultivator.m_pieces.Remove(plant);
            AddedPlants.Clear(); _cultivator = null; _scene = ZNetScene.instance; _db = ObjectDB.instance;
        }
        if (_scene == null || _db == null) return;
        // With the option off and nothing recorded there is nothing to undo, so only the plant
        // list is kept in step.
        if (!Cfg.SeasonalComfort.Value && PreviousPieces.Count == 0 && PreviousRecipes.Count == 0)
            { UpdateSaplings(); return; }
        // Option switched off after being on: every stored flag is written back, then the record
        // is emptied so the next poll takes the fast path above.
        if (!Cfg.SeasonalComfort.Value) {
            foreach (KeyValuePair<Piece, bool> stored in PreviousPieces)
                if (stored.Key != null) stored.Key.m_enabled = stored.Value;
            foreach (KeyValuePair<Recipe, bool> stored in PreviousRecipes)
                if (stored.Key != null) stored.Key.m_enabled = stored.Value;
            PreviousPieces.Clear(); PreviousRecipes.Clear();
            UpdateSaplings();
            return;
        }
        for (int index = 0; index < SeasonalPieces.Length; index++) {
            GameObject prefab = _scene.GetPrefab(SeasonalPieces[index]);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) continue;
            if (!PreviousPieces.ContainsKey(piece)) PreviousPieces[piece] = piece.m_enabled;
            // This branch runs only while the option is on, so the flag is set to true here; the
            // stored value matters only on restore.
            piece.m_enabled = Cfg.SeasonalComfort.Value || PreviousPieces[piece];
        }
        for (int index = 0; index < _db.m_recipes.Count; index++) {
            Recipe recipe = _db.m_recipes[index];
            // Recipes are matched by asset name against SeasonalRecipes.
            if (recipe == null || Array.IndexOf(SeasonalRecipes, recipe.name) < 0) continue;
            if (!PreviousRecipes.ContainsKey(recipe)) PreviousRecipes[recipe] = recipe.m_enabled;
            recipe.m_enabled = Cfg.SeasonalComfort.Value || PreviousRecipes[recipe];
        }
        UpdateSaplings();
    }

    private static void UpdateSaplings() {
        // The table is looked up lazily from the Cultivator item's build pieces; if it is missing
        // it stays null and the lookup is retried on the next poll.
        if (_cultivator == null) {
            GameObject prefab = _db.GetItemPrefab("Cultivator");
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            _cultivator = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
        }
        if (_cultivator == null) return;
        if (!Cfg.ExtraCultivatorPlants.Value) {
            foreach (GameObject plant in AddedPlants) _cultivator.m_pieces.Remove(plant);
            AddedPlants.Clear();
            return;
        }
        for (int index = 0; index < EligibleSaplings.Length; index++) {
            GameObject prefab = _scene.GetPrefab(EligibleSaplings[index]);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Saplings without a build cost are skipped.
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0) continue;
            // This check keeps repeated polls from adding duplicates; a prefab already on the
            // vanilla table never enters AddedPlants, so it is never removed.
            if (_cultivator.m_pieces.Contains(prefab)) continue;
            _cultivator.m_pieces.Add(prefab);
            AddedPlants.Add(prefab);
        }
        // WildPlants appends to the same list, so the removal paths above cover its plants too.
        WildPlants.AddTo(_scene, _cultivator, AddedPlants);
    }

    internal static void DrawClock() {
        if ((!Cfg.HudShowTime.Value && !Cfg.HudShowDay.Value) || string.IsNullOrEmpty(_clock)) return;
        if (Player.m_localPlayer == null || Hud.instance == null || Minimap.instance == null) return;
        if (InventoryGui.IsVisible() || Menu.IsVisible() || AdminFreecam.Active
            || Hud.instance.m_userHidden) return;
        // Only Repaint events draw, so layout passes do no work.
        if (Event.current.type != EventType.Repaint) return;
        if (_clockStyle == null) {
            _clockStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 16
            };
            _clockStyle.normal.textColor = new Color(0.96f, 0.9f, 0.74f, 1f);
        }
        // On a 1440 px tall screen, scale is 1.333, giving an 24 pt font and a 480×48 box centred
        // 61 px from the top; the scale is clamped to 0.75–2.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        _clockStyle.fontSize = Mathf.RoundToInt(18f * scale);
        Rect rect = new Rect(Screen.width * 0.5f - 180f * scale, 46f * scale, 360f * scale, 36f * scale);
        Color textColor = _clockStyle.normal.textColor;
        // A translucent black shadow is drawn 1.5 px down and right first; the real colour is then
        // put back and the text drawn over it.
        _clockStyle.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
        GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), _clock, _clockStyle);
        _clockStyle.normal.textColor = textColor;
        GUI.Label(rect, _clock, _clockStyle);
    }

    private static void UpdateClock() {
        if (EnvMan.instance == null || Player.m_localPlayer == null) { _clock = ""; return; }
        string time = "";
        if (Cfg.HudShowTime.Value) {
            // A day fraction of 0.75 becomes 1080 minutes, which shows as 18:00, or as 06:00 PM in
            // 12-hour mode.
            float fraction = Mathf.Repeat(EnvMan.instance.GetDayFraction(), 1f);
            int minutes = Mathf.FloorToInt(fraction * 1440f);
            int hour = minutes / 60, minute = minutes % 60;
            // In 12-hour mode, hour 0 shows as 12 AM and hour 12 as 12 PM.
            time = Cfg.Hud24Hour.Value
                ? hour.ToString("00") + ":" + minute.ToString("00")
                : (hour % 12 == 0 ? 12 : hour % 12).ToString("00") + ":" + minute.ToString("00") + (hour >= 12 ? " PM" : " AM");
        }
        string day = Cfg.HudShowDay.Value ? Translation.T("clock_day", EnvMan.instance.GetDay()) : "";
        // The " - " separator appears only when both the time and the day are present.
        _clock = time.Length > 0 && day.Length > 0 ? time + " - " + day : time + day;
    }
}
