/*
 * Hooks creature infusions, biome weather, food values and extra HUD stars into the game through
 * Harmony patches, most of which swallow exceptions so a failure inside the mod never aborts the
 * game's own method. The infusion patches only forward characters, hits, drops, names and HUDs to
 * CreatureInfusions, and the damage patch carries an InfusedHit from its prefix to its postfix.
 * WeatherRewards trims the environment list the game builds for a biome once that biome's boss is
 * defeated, caching its boss checks for 2 seconds. HudStars runs after every EnemyHud.UpdateHuds,
 * reads the private m_huds map by reflection and keeps one star row per shown HUD, cloned from a
 * star found in the game's own level rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{

    // ------------------------------------------------------------------ creature infusions ----

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class InfusionAwakePatch
    {
        /// <summary>
        /// Runs after the game's Awake has finished; an exception is dropped so spawning a
        /// character never fails because of the mod.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try { CreatureInfusions.OnAwake(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    internal static class InfusionDestroyPatch
    {
        /// <summary>
        /// A prefix, so CreatureInfusions sees the character before the game's own OnDestroy runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try { CreatureInfusions.OnDestroyed(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class InfusionDamagePatch
    {
        /// <summary>
        /// Harmony hands the same __state from this prefix to the postfix of the same call; it is
        /// set to null first so the postfix does nothing when infusions are off or OnHit throws.
        /// </summary>
        static void Prefix(Character __instance, HitData hit, ref InfusedHit __state)
        {
            __state = null;
            if (!CreatureInfusions.Active) return;
            try { __state = CreatureInfusions.OnHit(__instance, hit); }
            catch { }
        }
        /// <summary>
        /// Runs once RPC_Damage has applied the hit, and only for hits where OnHit returned an
        /// InfusedHit.
        /// </summary>
        static void Postfix(Character __instance, InfusedHit __state)
        {
            if (__state == null) return;
            try { CreatureInfusions.AfterHit(__instance, __state); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class InfusionHealthPatch
    {
        /// <summary>
        /// Multiplies the base maximum health by the infusion factor; a factor of 1.5 would turn
        /// 200 into 300.
        /// </summary>
        static void Postfix(Character __instance, ref float __result)
        {
            if (!CreatureInfusions.Active) return;
            __result *= CreatureInfusions.HealthFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class InfusionDeathPatch
    {
        /// <summary>
        /// Runs before the game's death handling; unlike the other patches here, a failure is
        /// logged as a warning instead of being dropped.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (!CreatureInfusions.Active) return;
            try { CreatureInfusions.OnDeath(__instance); }
            catch (Exception e) { Plugin.Warn("Splitting creature: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class InfusionLootPatch
    {
        /// <summary>
        /// __result is the list the game just generated, and OnDrops gets that same list object, so
        /// its changes reach the drops.
        /// </summary>
        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            try { CreatureInfusions.OnDrops(__instance, __result); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class InfusionNamePatch
    {
        /// <summary>
        /// Only with the name-tag option on; the game's hover name goes into Name and its return
        /// replaces it.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            if (!CreatureInfusions.Active || Cfg.CiNameTag == null || !Cfg.CiNameTag.Value) return;
            try { __result = CreatureInfusions.Name(__instance, __result); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class InfusionHudPatch
    {
        private static void Postfix(EnemyHud __instance, Character c)
        {
            if (!CreatureInfusions.Active || c == null) return;
            try { CreatureInfusions.OnShowHud(__instance, c); }
            catch { }
        }
    }

    // ------------------------------------------------------------------ biome weather ----

    /// <summary>
    /// Biome rewards: once its boss is defeated, the Swamp loses its wet weather and the Deep North its
    /// wet, freezing or snowy weather. Client side filter over the weather choice list: no new storage,
    /// saves stay compatible. If nothing is left in the list, a Clear entry is added.
    /// </summary>
    internal static class WeatherRewards
    {
        // the Clear entry is cached per EnvMan instance
        private static EnvSetup _clear;
        /// <summary>
        /// The EnvMan that _clear was found in; a different instance forces a new lookup.
        /// </summary>
        private static EnvMan _clearOf;
        private static float _nextCheck;
        /// <summary>
        /// Whether each biome's filter is earned: mod active, option on and its boss defeated.
        /// </summary>
        private static bool _swamp, _north;

        private static bool Active => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

        /// <summary>
        /// Filter runs on every environment query, so the boss lookups run at most once per 2
        /// seconds of game time; a call at 10.0 s sets the next check to 12.0 s and calls before
        /// then reuse the flags.
        /// </summary>
        private static void Refresh()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 2f;
            bool a = Active;
            try
            {
                // If a lookup throws, both flags become false, so no weather is removed until the
                // next check.
                _swamp = a && Cfg.BgSwampWeather != null && Cfg.BgSwampWeather.Value
                    && BossRules.IsDefeated(BossRules.ByKey("Bonemass"));
                _north = a && Cfg.BgNorthWeather != null && Cfg.BgNorthWeather.Value
                    && BossRules.IsDefeated(BossRules.ByKey("Kall"));
            }
            catch { _swamp = _north = false; }
        }

        /// <summary>
        /// Edits the game's list in place, walking it backwards so RemoveAt never shifts entries
        /// not yet visited.
        /// </summary>
        internal static void Filter(BiomeSector sector, List<EnvEntry> list)
        {
            if (list == null || sector == null) return;
            if (Cfg.BgSwampWeather == null || Cfg.BgNorthWeather == null) return;
            if (!Cfg.BgSwampWeather.Value && !Cfg.BgNorthWeather.Value) return;
            Heightmap.Biome biome = sector.Biome;
            // These early returns come before Refresh, so other biomes never trigger a boss
            // lookup.
            if (biome != Heightmap.Biome.Swamp && biome != Heightmap.Biome.DeepNorth) return;
            Refresh();
            bool north = biome == Heightmap.Biome.DeepNorth;
            if (north ? !_north : !_swamp) return;

            EnvSetup clear;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // Entries without a resolved environment are kept.
                EnvSetup s = list[i] != null ? list[i].m_env : null;
                if (s == null) continue;
                // The Deep North drops freezing, freezing-at-night, wet and any snow-building
                // weather; the Swamp only wet weather.
                bool hurts = north
                    ? s.m_isFreezing || s.m_isFreezingAtNight || s.m_isWet || s.m_snowBuildup > 0f
                    : s.m_isWet;
                if (hurts) list.RemoveAt(i);
            }

            // A Clear entry is added only when the list ends up empty, also if it was empty to
            // begin with; a Swamp list of only wet entries ends with one Clear entry of weight 1.
            if (list.Count > 0) return;

            clear = Clear();
            if (clear != null)
                list.Add(new EnvEntry { m_environment = clear.m_name, m_env = clear, m_weight = 1f });
        }

        /// <summary>
        /// Finds an environment named Clear, ignoring case; failing that, the first one that is
        /// neither wet, freezing, freezing at night nor always dark. A null result is not cached,
        /// so the search repeats on the next call.
        /// </summary>
        private static EnvSetup Clear()
        {
            EnvMan em = EnvMan.instance;
            if (_clear != null && em == _clearOf) return _clear;
            _clear = null;
            _clearOf = em;
            if (em == null || em.m_environments == null) return null;
            for (int i = 0; i < em.m_environments.Count; i++)
            {
                EnvSetup s = em.m_environments[i];
                if (s != null && string.Equals(s.m_name, "Clear", StringComparison.OrdinalIgnoreCase))
                { _clear = s; break; }
            }
            if (_clear == null)
                for (int i = 0; i < em.m_environments.Count; i++)
                {
                    EnvSetup s = em.m_environments[i];
                    if (s == null) continue;
                    if (!s.m_isWet && !s.m_isFreezing && !s.m_isFreezingAtNight && !s.m_alwaysDark)
                    { _clear = s; break; }
                }

            return _clear;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
    internal static class WeatherRewardsPatch
    {
        /// <summary>
        /// The biome parameter is the BiomeSector the game is choosing weather for.
        /// </summary>
        private static void Postfix(BiomeSector biome, List<EnvEntry> __result)
        {
            try { WeatherRewards.Filter(biome, __result); } catch { }
        }
    }

    /// <summary>
    /// Food never decays: before the food totals are read, every eaten food is reset to its item's full
    /// health, stamina and eitr. Only with the option on, where this machine is the authority or the
    /// server has the mod.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class FoodNoDecayPatch
    {
        /// <summary>
        /// A prefix, so the totals the game then computes read the reset values; decay since the
        /// last call is undone at every read.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (Cfg.FoodNoDecay == null || !Cfg.FoodNoDecay.Value || __instance == null) return;
            if (!ConfigSync.IsAuthority && !ConfigSync.ServerHasMod) return;
            try
            {
                List<Player.Food> foods = __instance.GetFoods();
                if (foods == null) return;
                for (int i = 0; i < foods.Count; i++)
                {
                    Player.Food f = foods[i];
                    if (f == null || f.m_item == null || f.m_item.m_shared == null) continue;
                    // The item's shared food values are its full, undecayed amounts.
                    f.m_health = f.m_item.m_shared.m_food;
                    f.m_stamina = f.m_item.m_shared.m_foodStamina;
                    f.m_eitr = f.m_item.m_shared.m_foodEitr;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Creature stars in the enemy HUD: for levels above 3, or from level 2 where the game's HUD has no
    /// stars of its own, the mod draws its own centred row of up to 20 stars, tinted with the creature's
    /// infusion colour when it has one.
    /// </summary>
    internal static class HudStars
    {
        /// <summary>
        /// Stars shown are level minus one, so level 21 and above always shows 20.
        /// </summary>
        private const int MaxStars = 20;
        /// <summary>
        /// Resolved on first use; _guiField and _level2Field come from the type of the first HUD
        /// data object seen.
        /// </summary>
        private static FieldInfo _hudsField, _guiField, _level2Field;

        /// <summary>
        /// Images and Original run in parallel: Original[i] is the colour Images[i] had when
        /// cloned. Count -1 forces the first Layout.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Root;
            internal readonly List<GameObject> Stars = new List<GameObject>();
            internal readonly List<Component> Images = new List<Component>();
            internal readonly List<Color> Original = new List<Color>();
            internal bool Colored;
            internal Color Color;
            internal float CenterX;
            internal int Count = -1;
        }

        /// <summary>
        /// Keyed by the HUD data object from m_huds, not by the Character.
        /// </summary>
        private static readonly Dictionary<object, Row> Rows = new Dictionary<object, Row>();
        private static EnemyHud _owner;
        private static IDictionary _huds;
        /// <summary>
        /// Counts updates so Prune runs every 64th one.
        /// </summary>
        private static int _frame;

        // Template geometry read from the game's HUD once; without a template no row is built.
        private static bool _tplTried;
        private static GameObject _tplStar;
        private static RectTransform _tplRow;
        private static Vector3 _tplCenter = Vector3.zero;
        private static Vector3 _tplSpacing;

        internal static void Update(EnemyHud hud)
        {
            if (hud == null) return;
            // A new EnemyHud means new HUD objects, so rows and the template lookup start over.
            if (hud != _owner)
            {
                _owner = hud;
                if (_hudsField == null) _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
                _huds = _hudsField != null ? _hudsField.GetValue(hud) as IDictionary : null;
                Rows.Clear();
                _tplTried = false;
            }

            if (_huds == null) return;
            if (_huds.Count == 0) { if (Rows.Count > 0) Rows.Clear(); return; }
            // The mask keeps the low six bits, which are zero on every 64th increment.
            if (((++_frame) & 63) == 0) Prune();

            IDictionaryEnumerator e = _huds.GetEnumerator();
            while (e.MoveNext())
            {
                Character c = e.Key as Character;
                object data = e.Value;
                if (c == null || data == null) continue;
                int lvl = c.GetLevel();

                Row row;
                Rows.TryGetValue(data, out row);
                // A level 2 creature whose HUD already has game stars needs no row; a level 4
                // creature always does.
                bool need = lvl > 3 || (lvl >= 2 && !HasGameStars(data));
                if (!need)
                {
                    if (row != null && row.Root != null && row.Root.activeSelf) row.Root.SetActive(false);
                    continue;
                }

                if (row == null)
                {
                    row = Build(data, c.IsBoss());
                    if (row == null) continue;   // retried next refresh
                    Rows[data] = row;
                }
                else if (row.Root == null)
                {
                    // The row's object was destroyed with its HUD; it is dropped now and rebuilt
                    // on a later pass.
                    Rows.Remove(data);
                    continue;
                }

                if (!row.Root.activeSelf) row.Root.SetActive(true);
                // Level 5 gives 4 stars.
                int target = Mathf.Min(lvl - 1, MaxStars);
                if (row.Count != target) Layout(row, target);
                Color col;
                bool colored = CreatureInfusions.StarColor(c, out col);
                // Repaints only when the tint turns on or off or its colour changes.
                if (colored != row.Colored || (colored && col != row.Color)) Paint(row, colored, col);
            }
        }

        private static bool HasGameStars(object data)
        {
            if (_level2Field == null) _level2Field = data.GetType().GetField("m_level2");
            object v = _level2Field != null ? _level2Field.GetValue(data) : null;
            // Unity's overloaded null check counts destroyed objects as null.
            return v is UnityEngine.Object && (UnityEngine.Object)v != null;
        }

        // Drops rows whose star object was destroyed with its HUD.
        private static void Prune()
        {
            // Keys are collected first because removing from Rows inside the foreach would break
            // the enumeration.
            List<object> gone = null;
            foreach (KeyValuePair<object, Row> kv in Rows)
                if (kv.Value.Root == null) (gone ?? (gone = new List<object>())).Add(kv.Key);
            if (gone != null) for (int i = 0; i < gone.Count; i++) Rows.Remove(gone[i]);
        }

        // One template lookup: a star from the game's level_3 row, else from its level_2 row.
        private static bool Template()
        {
            if (_tplStar != null) return true;
            // After one failed lookup no more are tried until a new EnemyHud resets _tplTried.
            if (_tplTried) return false;
            _tplTried = true;
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || hud.m_baseHud == null) return false;
            RectTransform master = hud.m_baseHud.transform.Find("level_3") as RectTransform;
            RectTransform normal = hud.m_baseHud.transform.Find("level_2") as RectTransform;
            if (master != null && master.childCount >= 2)
            {
                Transform s0 = master.GetChild(0), s1 = master.GetChild(1);
                _tplStar = s0.gameObject;
                _tplRow = master;
                // The centre is the midpoint of the first two stars; if they sit less than 1 unit
                // apart horizontally, the spacing falls back to 1.1 star widths.
                _tplCenter = (s0.localPosition + s1.localPosition) * 0.5f;
                _tplSpacing = s1.localPosition - s0.localPosition;
                if (Mathf.Abs(_tplSpacing.x) < 1f) _tplSpacing = new Vector3(StarWidth(s0) * 1.1f, 0f, 0f);
            }
            else if (normal != null)
            {
                // If level_2 has no children, the row itself serves as the star, centred at zero.
                Transform st = normal.childCount > 0 ? normal.GetChild(0) : normal;
                _tplStar = st.gameObject;
                _tplRow = normal;
                _tplCenter = st == normal ? Vector3.zero : st.localPosition;
                _tplSpacing = new Vector3(StarWidth(st) * 1.1f, 0f, 0f);
            }

            return _tplStar != null;
        }

        private static float StarWidth(Transform t)
        {
            RectTransform r = t as RectTransform;
            float w = r != null ? r.rect.width : 0f;
            // Widths of 1 or less fall back to 16.
            return w > 1f ? w : 16f;
        }

        // Boss rows sit below the health bar; others take the template row's place.
        private static Row Build(object data, bool boss)
        {
            // Returns null without a template or an m_gui object; Update then retries on its next
            // pass.
            if (!Template()) return null;
            if (_guiField == null) _guiField = data.GetType().GetField("m_gui");
            GameObject gui = _guiField != null ? _guiField.GetValue(data) as GameObject : null;
            if (gui == null) return null;

            GameObject go = new GameObject("UQ_Stars", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(gui.transform, false);
            rt.localScale = Vector3.one;
            Row row = new Row { Root = go };

            // Only a boss HUD with a Health child gets the below-bar placement; any other HUD
            // copies the template row.
            RectTransform health = boss ? gui.transform.Find("Health") as RectTransform : null;
            if (health != null)
            {
                rt.anchorMin = health.anchorMin;
                rt.anchorMax = health.anchorMax;
                rt.pivot = health.pivot;
                rt.sizeDelta = new Vector2(health.sizeDelta.x, _tplRow.sizeDelta.y);
                // Shifted down by the bar's height plus 8; a bar 20 high puts the row 28 below it.
                rt.anchoredPosition = health.anchoredPosition + new Vector2(0f,
                    -(health.rect.height + 8f));
                // Moves the centre from the pivot to the bar's middle: pivot x 0 on a bar 200 wide
                // gives 100.
                row.CenterX = (0.5f - rt.pivot.x) * health.rect.width;
            }
            else
            {
                rt.anchorMin = _tplRow.anchorMin;
                rt.anchorMax = _tplRow.anchorMax;
                rt.pivot = _tplRow.pivot;
                rt.sizeDelta = _tplRow.sizeDelta;
                rt.anchoredPosition = _tplRow.anchoredPosition;
                row.CenterX = _tplCenter.x;
            }

            return row;
        }

        // Grows the star pool to the target and re-centres. Colours re-applied for new images.
        private static void Layout(Row row, int count)
        {
            Type ty = CreatureInfusions.ImageType;
            PropertyInfo pi = CreatureInfusions.ImageColor;
            // Stars are never destroyed: the pool only grows and extra stars are hidden below.
            while (row.Stars.Count < count)
            {
                GameObject go = UnityEngine.Object.Instantiate(_tplStar, row.Root.transform, false);
                go.name = "star";
                go.SetActive(true);
                row.Stars.Add(go);
                if (ty != null && pi != null)
                {
                    Component[] found = go.GetComponentsInChildren(ty, true);
                    for (int i = 0; i < found.Length; i++)
                        try
                        {
                            Color c = (Color)pi.GetValue(found[i], null);
                            row.Images.Add(found[i]);
                            row.Original.Add(c);
                            // A new image takes the row's current tint but keeps its own alpha.
                            if (row.Colored) pi.SetValue(found[i],
                                new Color(row.Color.r, row.Color.g, row.Color.b, c.a), null);
                        }
                        catch { }
                }
            }

            float cy = _tplCenter.y;
            for (int i = 0; i < row.Stars.Count; i++)
            {
                GameObject go = row.Stars[i];
                if (go == null) continue;
                bool on = i < count;
                if (go.activeSelf != on) go.SetActive(on);
                if (!on) continue;
                // Stars are spread evenly around CenterX: 3 stars, spacing 20, CenterX 0 give x of
                // -20, 0 and 20.
                float x = row.CenterX + (i - (count - 1) * 0.5f) * _tplSpacing.x;
                go.transform.localPosition = new Vector3(x, cy, 0f);
            }

            row.Count = count;
        }

        /// <summary>
        /// Tints every image while keeping its alpha, or restores its recorded original colour when
        /// the tint is off.
        /// </summary>
        private static void Paint(Row row, bool colored, Color c)
        {
            row.Colored = colored;
            row.Color = c;
            PropertyInfo pi = CreatureInfusions.ImageColor;
            if (pi == null) return;
            for (int i = 0; i < row.Images.Count; i++)
            {
                Component img = row.Images[i];
                if (img == null) continue;
                Color orig = row.Original[i];
                try
                {
                    pi.SetValue(img,
                        colored ? new Color(c.r, c.g, c.b, orig.a) : orig,
                        null);
                }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class HudStarsPatch
    {
        /// <summary>
        /// Runs after every UpdateHuds, once the game has placed and shown its HUDs for this frame.
        /// </summary>
        private static void Postfix(EnemyHud __instance)
        {
            try { HudStars.Update(__instance); }
            catch { }
        }
    }
}
