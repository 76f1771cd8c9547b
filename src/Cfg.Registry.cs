/*
 * Turns entries of the BepInEx config file into typed Setting objects, lists them in binding order
 * and indexes them by key. Each is tagged as a world rule the server may override, or as personal.
 * Every bind helper ends in Register, which sets that tag through IsWorldRule. Edits to the local
 * file, values sent by the server and a dropped link all go through Setting.Refresh. When the
 * effective value moves, RaiseChanged raises Version and calls each subscriber on its own. Format
 * and Unit turn values into the text shown in the editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL;

/// <summary>The settings of the mod, one entry per config option.</summary>
internal static partial class Cfg
{
    /// <summary>
    /// Every registered setting in the order it was bound, so a pass over it also follows the order
    /// of the file. The 64 is only the starting capacity; the list grows past it.
    /// </summary>
    internal static readonly List<Setting> All = new(64);
    /// <summary>
    /// Lookup by the setting's key with ordinal, case-sensitive comparison. OnFileSettingChanged
    /// searches it with "Section/Key", so the keys must be built the same way. A second setting
    /// with the same key replaces the first here, but both stay in All.
    /// </summary>
    internal static readonly Dictionary<string, Setting> ByKey = new(StringComparer.Ordinal);
    internal static readonly List<StationDef> Stations = new(8);
    internal static readonly List<DeviceDef> Devices = new(12);
    private static readonly Dictionary<string, DeviceDef> CookingByPrefab = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<DeviceKind, DeviceDef> DeviceByKind = new();
    private static readonly Dictionary<string, StationDef> StationByPrefab = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, StationDef> StationByGameName = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DeviceDef> CookingByGameName = new(StringComparer.Ordinal);
    /// <summary>
    /// Fixed number of slots, indexed by position. Nothing in this code fills them.
    /// </summary>
    internal static readonly BoolSetting[] CiTraits = new BoolSetting[21];
    internal static readonly BoolSetting[] CiElements = new BoolSetting[7];
    /// <summary>
    /// Pairs each building material with its own integer setting. Being a list, it keeps the order
    /// in which pairs are added.
    /// </summary>
    internal static readonly List<KeyValuePair<WearNTear.MaterialType, IntSetting>> SiSupport = new();
    /// <summary>
    /// Eleven slots each for the creature and boss star settings, indexed by position.
    /// </summary>
    internal static readonly IntSetting[] DfCreatureStars = new IntSetting[11];
    internal static readonly IntSetting[] DfBossStars = new IntSetting[11];
    internal static readonly List<AnimalDef> Animals = new(8);
    internal static readonly List<AnimalCandidate> Candidates = new(16);
    private static readonly Dictionary<string, AnimalDef> AnimalByPrefab = new(StringComparer.Ordinal);

    /// <summary>
    /// Unscaled game time, in seconds, of the last edit seen in the local config file. Starting at
    /// -100 puts the first value well before startup, so any check of how long ago the last edit
    /// was finds none at launch.
    /// </summary>
    internal static float LastOwnChange = -100f;

    /// <summary>
    /// Binds the personal performance, HUD and FPS counter options through the PBool, PInt and POff
    /// helpers, then binds the graphics snapshot directly.
    /// </summary>
    private static void BindPerformance()
    {
        // Each call passes the config key, default value, name key used for translation, and
        // description. PInt also takes the allowed range and a unit, and Format shows that unit
        // after the number.
        PfOn = PBool("OptimizationsOn", false, "pf_on", "Main switch of the personal performance options below. Off: none of them does anything (the game's own graphics options are not touched by this switch).");
        PfSunShadow = PInt("SunShadowDistance", 0, 0, 150, "pf_sun", "m", "Sun shadows only within this distance of the camera (never farther than the game's own setting). 0 = the game's distance.");
        PfSmallShadows = PBool("NoSmallObjectShadows", false, "pf_small", "Small objects (items on the ground, small props and decorations) cast sun shadows only very close to the camera.");
        PfNatureShadow = PInt("TreeAndRockShadowDistance", 0, 0, 150, "pf_nature", "m", "Trees and big rocks cast sun shadows only within this distance of the camera. 0 = the game's distance.");
        PfFireShadow = PInt("FireLightShadowDistance", 0, 0, 100, "pf_fire_shadow", "m", "Torches, campfires, braziers and other fire lights cast shadows only within this distance of the camera. 0 = the game's distance. When the server also sets a distance, the shorter one is used.");
        PfAutoLod = PBool("AutomaticDetail", false, "pf_lod", "The level of detail of distant objects goes down by itself when the frame rate drops below the target and comes back when it recovers; it is also lowered while going through a portal. It never goes above the detail chosen in the game's graphics options.");
        PfLodTarget = PInt("AutomaticDetailTargetFps", 0, 0, 240, "pf_lod_target", "FPS", "Frame rate the automatic detail tries to keep. 0 = automatic (the game's FPS limit, or the screen's refresh rate).");
        PfLodMin = PInt("AutomaticDetailLowest", 50, 20, 100, "pf_lod_min", "%", "The lowest detail the automatic detail may use, in % of the game's own detail. Lower gives more frame rate when needed but distant objects simplify sooner.");
        PfGrassDist = PInt("GrassDistance", 100, 20, 150, "pf_grass_dist", "%", "How far grass is drawn, in % of the game's distance. 100% = the game's.");
        PfGrassDens = PInt("GrassDensity", 100, 20, 100, "pf_grass_dens", "%", "How much grass is drawn, in % of the game's amount. 100% = the game's.");
        PfAnimDist = PInt("CreatureAnimationDistance", 0, 0, 200, "pf_anim", "m", "Creatures controlled by other players' games stop animating beyond this distance and while off screen; the ones your game controls are never touched. 0 = off.");
        PfFireFx = PInt("FireParticles", 100, 10, 100, "pf_fire_fx", "%", "Amount of sparks and flames of fires, in % of the game's. Heat, light and cooking are not changed.");
        PfWeatherFx = PInt("WeatherParticles", 100, 10, 100, "pf_weather_fx", "%", "Amount of rain, snow, ash and other weather particles, in % of the game's.");
        PfSmoke = PBool("HideSmoke", false, "pf_smoke", "No smoke from fires, hearths and smelters on this computer. Fires keep burning and smelters keep working.");
        PfDustC = PBool("HideCreatureFootstepDust", false, "pf_dust_c", "Hides the dust of the footsteps of creatures.");
        PfDustP = PBool("HidePlayerFootstepDust", false, "pf_dust_p", "Hides the dust of the footsteps of players.");
        PfDustFx = PBool("HideImpactDust", false, "pf_dust_fx", "Hides the dust of hits, falls, building and similar effects.");
        PfNoDamageText = PBool("HideDamageNumbers", false, "pf_dmg", "Hides the damage numbers that come out of hits.");
        PfMinimapLight = PBool("LighterMinimap", false, "pf_minimap", "The marks of the minimap (players, pings, events) are updated a few times per second instead of every frame. The big map is not changed.");
        PfMemClean = PBool("CleanMemoryOnLoadingScreens", false, "pf_mem", "Unused memory is freed during loading screens, so the game's hourly memory clean-up does not stutter in the middle of play.");
        PfBuildShadow = PInt("BuildingShadowDistance", 0, 0, 150, "pf_build_shadow", "m", "Building pieces (walls, floors, roofs, beams, stations) cast sun shadows only within this distance of the camera. Big bases gain the most. 0 = the game's distance.");
        // The numbers 0 to 2 do not count up the cascade steps: 1 means two steps and 2 means one
        // step, as the description states.
        PfCascades = PInt("SunShadowCascades", 0, 0, 2, "pf_cascades", "", "Detail steps of the sun's shadows. 0 = the game's, 1 = two steps, 2 = one step (cheapest; shadows a bit blurrier far away).");
        PfLightDist = PInt("LightDistance", 100, 30, 100, "pf_light_dist", "%", "Distance at which torches, fires and lamps switch off, in % of the game's. Lower = fewer lights to draw in big bases.");
        PfFlicker = PInt("LightFlickerDistance", 0, 0, 100, "pf_flicker", "m", "Torches and fires farther than this from the camera stop flickering (their light stays on, still). Each flickering light moves every frame and redraws its shadow. 0 = off.");
        PfSmallDraw = PInt("SmallObjectDrawDistance", 0, 0, 300, "pf_small_draw", "m", "Small objects (bushes, small stones, pickables, branches) are not drawn beyond this distance. 0 = the game's.");
        PfTextures = PInt("TextureQuality", 0, 0, 3, "pf_textures", "", "Resolution of the textures: 0 = full, 1 = half, 2 = a quarter, 3 = an eighth. Lower uses much less video memory (helps cards with little memory).");
        PfReflections = PBool("LighterReflections", false, "pf_reflections", "The reflection of the world (water, metal) is redrawn less often and at a lower resolution. Removes a small stutter every few seconds on weaker cards.");
        PfWeatherNoCollide = PBool("WeatherParticlesNoCollision", false, "pf_weather_hit", "Rain, snow and ash drops pass through things instead of hitting them (no splash on roofs). Usually the most expensive part of storms.");
        PfHideSail = PBool("HideBoatSails", false, "pf_sail", "The sails of boats are not drawn on this computer, so the view ahead is clear. The boats sail exactly as before.");
        PfMistSize = PBool("LighterMistlandsMist", false, "pf_mist_size", "The puffs of Mistlands mist are drawn no bigger than the whole screen (the game lets them grow to 55 times the screen and overlap many times). Almost the same look and much cheaper for the graphics card. Only the drawing changes: the amount of mist, the demisters and the game are the same.");
        PfPickList = PBool("PickupList", false, "pf_pick", "A list of what you just picked up (icon, name and amount, the same item joined in one line) in a corner of the screen, instead of the game's messages.");
        PfPickCorner = PInt("PickupListCorner", 3, 0, 3, "pf_pick_corner", "", "Corner of the list: 0 = top left, 1 = top right, 2 = bottom left, 3 = bottom right.");
        PfPickSize = PInt("PickupListSize", 100, 50, 200, "pf_pick_size", "%", "Size of the list.");
        PfPickSeconds = PInt("PickupListSeconds", 4, 1, 15, "pf_pick_secs", "s", "How long each line stays on the screen.");
        PfPickLines = PInt("PickupListLines", 6, 1, 12, "pf_pick_lines", "", "Most lines shown at once.");
        PfPickBg = PInt("PickupListBackground", 70, 0, 100, "pf_pick_bg", "%", "Darkness of each line's background. 0% = fully transparent.");
        PfHudR = PInt("HudTextRed", 255, 0, 255, "pf_hud_r", "", "Red part of the color of the mod's texts over the game screen.");
        PfHudG = PInt("HudTextGreen", 250, 0, 255, "pf_hud_g", "", "Green part of the color of the mod's texts over the game screen.");
        PfHudB = PInt("HudTextBlue", 240, 0, 255, "pf_hud_b", "", "Blue part of the color of the mod's texts over the game screen.");
        PfFps = PBool("ShowFpsCounter", false, "pf_fps", "A small frame rate counter in the top left corner of the screen. Hidden while the inventory, the map, the menu or a panel is open.");
        PfFpsMs = PBool("FpsCounterShowsMs", false, "pf_fps_ms", "The counter also shows how long each frame takes, in milliseconds.");
        PfFpsSize = PInt("FpsCounterSize", 100, 50, 300, "pf_fps_size", "%", "Size of the counter's text.");
        PfFpsX = PInt("FpsCounterLeft", 6, 0, 2000, "pf_fps_x", "px", "Distance of the counter from the left edge of the screen.");
        PfFpsY = PInt("FpsCounterTop", 4, 0, 2000, "pf_fps_y", "px", "Distance of the counter from the top edge of the screen.");
        PfFpsBg = PInt("FpsCounterBackground", 40, 0, 100, "pf_fps_bg", "%", "Darkness of the counter's background. 0% = fully transparent, 100% = solid black.");
        PfFpsR = PInt("FpsCounterRed", 255, 0, 255, "pf_fps_r", "", "Red part of the counter's text color.");
        PfFpsG = PInt("FpsCounterGreen", 255, 0, 255, "pf_fps_g", "", "Green part of the counter's text color.");
        PfFpsB = PInt("FpsCounterBlue", 255, 0, 255, "pf_fps_b", "", "Blue part of the counter's text color.");
        // POff entries take no default: each one is a personal switch that opts this player out of
        // a feature the server provides.
        PoStatusList = POff("TurnOffStatusEffectList", "po_status_list", "True: the status effects use the game's own look for you instead of the server's list.");
        PoStatusLayout = POff("TurnOffStatusEffectLayout", "po_status_layout", "True: the status effects keep the game's size, rows and place for you instead of the server's.");
        PoClock = POff("TurnOffClock", "po_clock", "True: the server's clock and day display is hidden for you.");
        PoFood = POff("TurnOffFoodColors", "po_food", "True: the colors of the eaten foods are not shown for you.");
        PoSkills = POff("TurnOffSkillProgress", "po_skills", "True: the skill progress line is not shown for you.");
        PoBossHp = POff("TurnOffBossHealthNumbers", "po_boss_hp", "True: the boss health numbers are not shown for you.");
        PoEnemyHp = POff("TurnOffCreatureHealthNumbers", "po_enemy_hp", "True: the creature health numbers are not shown for you.");
        PoVolume = POff("TurnOffEquipmentVolumes", "po_volume", "True: every equipment plays at the game's own volume for you.");
        PoAutoEat = POff("TurnOffAutoEat", "po_autoeat", "True: your foods are not eaten again by themselves, even when the server turned automatic eating on.");
        PoComfort = POff("TurnOffComfortAssistant", "po_comfort", "True: the comfort assistant (marks on the hammer menu, the comfort card and the glow) is not shown for you.");
        // Bound without a range, in section PF, with an explicit help key. Its value is written by
        // the mod, not typed by the player.
        PfGameSnap = Register(new TextSetting(_file.Bind(PF, "GameGraphicsBeforeProfiles", "",
            PDesc("The game's own graphics options as they were before a profile changed them, so \"Back to default\" can give them back. Written by the mod.", null)),
            "pf_snap", "pf_snap_help"));
        // With LocalOnly set, ApplyServerValue returns false before storing anything, so a server
        // value never reaches this setting.
        PfGameSnap.LocalOnly = true;   // a server must not make this machine give up "back to default"
    }

    /// <summary>
    /// The help text key is always the name key plus "_help". Desc receives no range, so any bool
    /// is accepted.
    /// </summary>
    private static BoolSetting Bool(string section, string key, bool def, string nameKey, string desc)
        => Register(new BoolSetting(_file.Bind(section, key, def, Desc(desc, null)), nameKey, nameKey + "_help"));
    /// <summary>
    /// The AcceptableValueRange makes BepInEx clamp values read from or written to the file into
    /// min..max. For example, 500 with range 50-300 is stored as 300.
    /// </summary>
    private static IntSetting Int(string section, string key, int def, int min, int max, string nameKey,
        string unit, string desc)
        => Register(new IntSetting(_file.Bind(section, key, def, Desc(desc, new AcceptableValueRange<int>(min, max))), nameKey, nameKey + "_help", unit));
    /// <summary>
    /// Same as Int, with a float range; the unit is passed through and later printed by Unit with a
    /// leading space.
    /// </summary>
    private static FloatSetting Float(string section, string key, float def, float min, float max, string nameKey,
        string unit, string desc)
        => Register(new FloatSetting(_file.Bind(section, key, def, Desc(desc, new AcceptableValueRange<float>(min, max))), nameKey, nameKey + "_help", unit));
    /// <summary>The rules of one kind of archery (bow or crossbow), in its own section.</summary>
    private static ArcheryDef ArcheryOptions(string sec, bool bow)
    {
        // Prefix for the translation name keys, so "bw_vel" and "xb_vel" get separate texts even
        // though the config keys match.
        string s = bow ? "bw_" : "xb_";
        string what = bow ? "arrows" : "bolts";
        // The skill is stored on the definition so the speed bonus can scale with Bows or
        // Crossbows.
        var d = new ArcheryDef { IsBow = bow, Skill = bow ? Skills.SkillType.Bows : Skills.SkillType.Crossbows };
        d.Velocity = Int(sec, "ProjectileSpeed", 100, 50, 300, s + "vel", "%",
            $"Speed of the {what}: faster ones fly straighter and reach farther. 100% = vanilla. Range 50-300%.");
        d.Accuracy = Int(sec, "AccuracyBonus", 0, 0, 100, s + "acc", "%",
            $"Removes part of the random spread of each shot. 0% = vanilla spread, 100% = every shot goes exactly where you aim.");
        d.Gravity = Int(sec, "ProjectileDrop", 100, 0, 200, s + "grav", "%",
            $"How much the {what} drop while flying. 100% = vanilla, 0% = no drop at all, 200% = twice the drop.");
        // One config key per weapon kind, both under the name key s + "speed": draw speed for the
        // bow, reload speed for the crossbow.
        d.Speed = bow
            ? Int(sec, "DrawSpeedAtSkill100", 100, 100, 300, s + "speed", "%",
                $"How fast the bow is drawn, growing with the Bows skill: the full value at skill 100, half of the gain at 50, nothing at 0. 100% = vanilla. Range 100-300%.")
            : Int(sec, "ReloadSpeedAtSkill100", 100, 100, 300, s + "speed", "%",
                $"How fast the crossbow is reloaded, growing with the Crossbows skill: the full value at skill 100, half of the gain at 50, nothing at 0. 100% = vanilla. Range 100-300%.");
        // Run exists only for the bow and Recoil only for the crossbow. On any definition one of
        // the two is never bound and keeps its default field value.
        if (bow)
            d.Run = Bool(sec, "RunWhileDrawing", false, s + "run",
                $"The player can run while drawing the bow and is not slowed down after the shot. Off = vanilla.");
        else
            d.Recoil = Int(sec, "Recoil", 100, 0, 100, s + "recoil", "%",
                $"How hard a crossbow shot pushes the player back. 100% = vanilla, 0% = no push at all.");
        d.Zoom = Bool(sec, "Zoom", false, s + "zoom",
            bow
                ? "Players can zoom in while drawing a bow (automatic, or while holding their own zoom key)."
                : "Players can zoom in with a crossbow in hand while holding their own zoom key.");
        d.ZoomAmount = Int(sec, "ZoomAmount", 200, 110, 400, s + "zoom_amt", "%",
            "How close the zoom gets. 200% = things look twice as big. Range 110-400%.");
        // The bow's default is an empty key with fallback None, which the description reads as
        // zoom automatically while drawing. The crossbow defaults to V.
        d.ZoomKey = Key(sec, "ZoomKey", bow ? "" : "V", bow ? KeyCode.None : KeyCode.V, s + "zoom_key",
            bow
                ? "Key held to zoom while drawing. Empty (default) = zoom automatically while drawing. Personal."
                : "Key held to zoom with a crossbow in hand. Default: V. Personal.");
        // Key bindings are personal: LocalOnly makes ApplyServerValue ignore server values for
        // them, here and for CancelKey and CycleKey.
        d.ZoomKey.LocalOnly = true;
        // Cancelling a draw only applies to bows, so a crossbow definition has no Cancel or
        // CancelKey.
        if (bow)
        {
            d.Cancel = Bool(sec, "CancelDraw", false, s + "cancel",
                "While drawing, the player's cancel key lowers the bow without shooting: the arrow is kept. Off = vanilla.");
            d.CancelKey = Key(sec, "CancelDrawKey", "E", KeyCode.E, s + "cancel_key",
                "Key that lowers the drawn bow without shooting. Default: E. Personal.");
            d.CancelKey.LocalOnly = true;
        }
        d.Retrieve = Int(sec, "RetrieveChance", 0, 0, 100, s + "retrieve", "%",
            $"Chance that a shot {(bow ? "arrow" : "bolt")} falls where it hits, to be picked up again. 0% = vanilla (never).");
        d.Sneak = Int(sec, "SneakAttackBonus", 100, 100, 300, s + "sneak", "%",
            "Multiplies the extra damage of a sneak attack (hitting a creature that has not noticed you). 100% = vanilla. Range 100-300%.");
        d.CritChance = Int(sec, "CriticalChance", 0, 0, 100, s + "crit", "%",
            "Chance of a critical hit, shown above the target. 0% = vanilla (no critical hits).");
        d.CritDamage = Int(sec, "CriticalDamage", 200, 100, 500, s + "critx", "%",
            "Damage of a critical hit. 200% = twice the damage. Range 100-500%.");
        d.Cycle = Bool(sec, "AmmoSwitchKey", false, s + "cycle",
            $"Players can switch to the next kind of {what} they carry with their own key, without opening the inventory. Off = vanilla.");
        d.CycleKey = Key(sec, "AmmoSwitchKeyBinding", "B", KeyCode.B, s + "cycle_key",
            $"Key that switches to the next kind of {what}. Default: B. Personal.");
        d.CycleKey.LocalOnly = true;
        return d;
    }
    /// <summary>
    /// The key-name hint is appended to every key description. The fallback KeyCode is handed to
    /// KeySetting together with the text default.
    /// </summary>
    private static KeySetting Key(string section, string key, string def, KeyCode fallback, string nameKey, string desc)
        => Register(new KeySetting(_file.Bind(section, key, def, Desc(desc + " Use Unity KeyCode names (N, K, LeftControl, F7...). Empty = disabled.", null)), nameKey, nameKey + "_help", fallback));
    private static TextSetting Text(string section, string key, string def, string nameKey, string desc)
        => Register(new TextSetting(_file.Bind(section, key, def, Desc(desc, null)), nameKey, nameKey + "_help"));

    /// <summary>Settings the server's profiles may override on every player's computer.</summary>
    private static readonly HashSet<string> WorldSections = new(StringComparer.Ordinal)
    {
        "95 - Server", "96 - Players", "97 - Achievements", "106 - Server save", "111 - Sea", "112 - Skills",
        "115 - Difficulty", "116 - Structures", "118 - Bosses", "119 - Creature infusions", "120 - Management",
        "121 - Stars", "122 - Character data", "123 - Connection", "125 - Wards", "128 - Items",
        "129 - Day and night", "130 - Build camera", "131 - Trees", "132 - Console", "136 - Dungeons",
        "137 - Dungeon reset", "139 - Ultimate Stone", "144 - Skill rewards", "153 - Player view",
        "155 - Weapons on back",
    };
    private static readonly HashSet<string> WorldKeys = new(StringComparer.Ordinal)
    {
        "PlantGrowthSpeed", "PlantYieldMultiplier", "CropsOutsideOriginalBiome", "ExtraCultivatorPlants",
        "WildPlantsOnlyInOwnBiome", "StackableChests", "OverrideMaxPlayers", "MaxPlayers",
    };
    /// <summary>
    /// These keys only count inside sections whose title contains " - Station " or " - Device ". A
    /// "Speed" key elsewhere stays personal.
    /// </summary>
    private static readonly HashSet<string> WorldStationKeys = new(StringComparer.Ordinal)
    {
        // the keys of the station and device sections that are world rules
        "ProductionSpeed", "Speed", "IgnoreWind", "InfiniteFuel", "OnlyInDeepNorth",
    };

    /// <summary>
    /// Decides whether the server may override an entry. A null section or key becomes "", so the
    /// Contains calls cannot throw. Examples: section "111 - Sea" gives true. Key "Speed" in a
    /// section containing " - Device " gives true. Key "Speed" in a section without those markers
    /// gives false. Any section containing " - Animal ", spaces included, gives true.
    /// </summary>
    private static bool IsWorldRule(ConfigEntryBase e)
    {
        var sec = e.Definition.Section ?? "";
        var key = e.Definition.Key ?? "";
        if (WorldSections.Contains(sec) || WorldKeys.Contains(key)) return true;
        if (sec.Contains(" - Animal ")) return true;
        return (sec.Contains(" - Station ") || sec.Contains(" - Device ")) && WorldStationKeys.Contains(key);
    }

    /// <summary>
    /// The world-rule tag is set before the setting becomes visible in All and ByKey, so anyone
    /// reading those lists finds it already set. It returns the same instance so bind helpers can
    /// assign it inline.
    /// </summary>
    private static T Register<T>(T s) where T : Setting
    {
        s.WorldRule = IsWorldRule(s.Entry);
        All.Add(s);
        ByKey[s.Key] = s;
        return s;
    }

    /// <summary>
    /// Handles BepInEx's change event for the local file.
    /// </summary>
    private static void OnFileSettingChanged(object sender, SettingChangedEventArgs args)
    {
        var entry = args?.ChangedSetting;
        if (entry == null) return;
        // The time is taken before the lookup, so even edits to entries with no registered Setting
        // count as a recent own change.
        LastOwnChange = Time.unscaledTime;
        // Entries bound without Register are not in ByKey and stop here.
        if (!ByKey.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out var s)) return;
        // Listeners are told only when Refresh reports that the effective value changed. While a
        // server value applies, a local edit may change nothing.
        if (s.Refresh()) NotifyChanged();
        // ConfigSync hears about every local edit of a registered setting, whether the effective
        // value moved or not.
        ConfigSync.OnLocalEntryChanged(s);
    }

    /// <summary>A server value arrived (or changed): store it and refresh the setting. Returns true
    /// when the effective value changed.</summary>
    internal static bool ApplyServerValue(Setting s, object value)
    {
        // Personal settings refuse server values: nothing is stored and the caller sees no change.
        if (s.LocalOnly) return false;
        // The incoming value is normalized before it is stored, and only after that is the flag
        // set, so Refresh works on the stored form.
        s.ServerValue = s.Normalize(value);
        s.HasServerValue = true;
        return s.Refresh();
    }

    /// <summary>The link dropped: every setting goes back to the local one.</summary>
    internal static void ClearServerValues()
    {
        // Goes over every setting but raises the change event at most once, after the loop, and
        // only if at least one effective value moved.
        var changed = false;
        for (var i = 0; i < All.Count; i++)
        {
            var s = All[i];
            // The flag and the value are cleared together, so Refresh falls back to the local
            // value.
            s.HasServerValue = false;
            s.ServerValue = null;
            if (s.Refresh()) changed = true;
        }
        if (changed) RaiseChanged();
    }

    internal static void NotifyChanged() => RaiseChanged();

    /// <summary>
    /// Version goes up on every call, even with no subscribers, so code that stores Version can see
    /// that a change took place.
    /// </summary>
    internal static void RaiseChanged()
    {
        Version++;
        var handler = Changed;
        if (handler == null) return;
        // Each subscriber is called through the invocation list, so one that throws is logged and
        // the rest still run. Calling the delegate directly would stop at the first exception.
        foreach (Delegate d in handler.GetInvocationList())
            SafeInvoke((Action)d);
    }

    /// <summary>
    /// Catches any exception from one handler and logs it with the handler's declaring type name,
    /// or "?" when it cannot be found.
    /// </summary>
    private static void SafeInvoke(Action a)
    {
        try { a(); }
        catch (Exception e) { Plugin.Warn("Setting change handler failed (" + (a.Method != null && a.Method.DeclaringType != null ? a.Method.DeclaringType.Name : "?") + "): " + e.Message); }
    }

    // ------------------------------------------------------------------ formatting for the editor

    internal static string Format(Setting s, object value)
    {
        // A missing value, such as a server value that does not exist, shows as "-".
        if (value == null) return "-";
        // Bools show the translated "on" or "off" texts rather than True or False.
        if (s is BoolSetting) return (bool)value ? Translation.T("on") : Translation.T("off");
        // Integers use invariant digits plus the unit. For example, 50 with unit "%" gives "50%",
        // and 20 with unit "m" gives "20 m".
        if (s is IntSetting) return ((int)value).ToString(CultureInfo.InvariantCulture) + Unit(s);
        // Floats keep at most one decimal and drop a trailing zero: 2.0 gives "2" and 3.14 gives
        // "3.1".
        if (s is FloatSetting) return ((float)value).ToString("0.#", CultureInfo.InvariantCulture) + Unit(s);
        // An empty key text means no key, shown with the translated "key_none" text.
        if (s is KeySetting) return value is string text && text.Length > 0 ? text : Translation.T("key_none");
        return value.ToString();
    }
    private static string Unit(Setting s)
    {
        // Integer percentages attach to the number with no space, and other integer units get a
        // space. Float units always get a space, so a float with "%" prints as "50 %". An empty
        // unit adds nothing.
        if (s is IntSetting i && i.Unit.Length > 0) return (i.Unit == "%" ? "" : " ") + i.Unit;
        if (s is FloatSetting fl && fl.Unit.Length > 0) return " " + fl.Unit;
        return "";
    }
}
