/*
 * Binds the mod's settings to a BepInEx config file, wraps each entry in a typed setting object
 * and registers it in All and in ByKey, marking it as a world rule from its section and key names.
 * Initialize must run first, and it runs in a fixed order: station, device and animal sections are
 * numbered from the count of definitions registered before them. The same definitions are indexed
 * by prefab name or by the game's internal name, and StationFor, DeviceFor, AnimalFor and
 * DeepNorthRuleFor use those indexes. Once the prefab scene exists, ResolveGameNames fills in
 * prefabs found by game name, and DiscoverAnimals and SyncExtra turn the configured list of extra
 * animals into definitions, which binds further entries. File edits go through
 * OnFileSettingChanged and server values through ApplyServerValue or ClearServerValues, each
 * ending in the setting's Refresh. RaiseChanged then bumps Version, calls each Changed handler on
 * its own, and Format and Unit render values for the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
namespace UltimateQOL
{
    // All settings are bound, registered and tracked here.
    internal static class Cfg
    {
        /// <summary>
        /// Counter bumped by RaiseChanged on every change notification, even when nobody subscribes
        /// to Changed. Code that caches derived values can compare it with the number it last saw
        /// instead of subscribing.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Raised only through RaiseChanged, one handler at a time, so a handler that throws is
        /// logged and the others still run. Within this class it fires after a file edit for which
        /// Refresh returns true, and after ClearServerValues changes anything. ApplyServerValue
        /// leaves raising to its caller.
        /// </summary>
        internal static event Action Changed;

        internal static FloatSetting StorageRange;
        internal static BoolSetting DepositEnabled, DepositFeedback;
        internal static KeySetting DepositKey;
        internal static BoolSetting SlotProtection;
        internal static KeySetting ProtectModifier;
        internal static BoolSetting AutoStack, AutoSort;
        internal static BoolSetting SweepEnabled;
        internal static BoolSetting GroundStack;
        internal static BoolSetting SleepPause;
        internal static FloatSetting GroundStackRange;
        internal static FloatSetting SweepRange, SweepMinutes;

        internal static BoolSetting CleanupEnabled;
        internal static FloatSetting CleanupHours;
        internal static BoolSetting CleanOnStart;
        internal static TextSetting BlockedCommands;
        internal static BoolSetting AchievementsAllowed;
        internal static BoolSetting AchievementsAnyway;
        internal static BoolSetting TombOwnerOnly;
        internal static BoolSetting TombClearsPin;
        internal static BoolSetting ForcePublicMap;
        internal static BoolSetting DisableMinimap;
        internal static BoolSetting DisableMap;
        internal static BoolSetting ShowShipsOnMap, ShowCartsOnMap;
        internal static BoolSetting MapIconsNearOnly;
        internal static IntSetting MapIconsDistance;
        internal static BoolSetting RecycleEnabled;
        internal static KeySetting RecycleKey;
        internal static IntSetting RecyclePercent, RecycleMaxLevel;
        internal static BoolSetting RecycleWeapons, RecycleShields, RecycleArmor, RecycleAccessories;
        internal static BoolSetting RecycleTools, RecycleAmmo, RecycleFood, RecycleMaterials;
        internal static BoolSetting ExtraSlotsEnabled;
        internal static BoolSetting ExtraSlotsArmor, ExtraSlotsUtility, ExtraSlotsWisplight;
        internal static BoolSetting ExtraSlotsWishbone, ExtraSlotsAmmo, ExtraSlotsQuick;
        /// <summary>
        /// The modifier and the three quick-slot keys are marked LocalOnly in Initialize right
        /// after binding. ApplyServerValue therefore refuses server values for them, and each
        /// player's own file value stays in force.
        /// </summary>
        internal static KeySetting ExtraSlotsModifier, ExtraSlotsKey1, ExtraSlotsKey2, ExtraSlotsKey3;
        internal static BoolSetting ExtraSlotsTapUses;
        internal static IntSetting ExtraSlotsHoldTime;
        internal static BoolSetting ExtraSlotsHud;
        internal static BoolSetting AmmoCounter;
        internal static IntSetting ExtraInventoryRows;
        internal static BoolSetting GridEnabled;
        internal static IntSetting GridMaxRows, GridMaxCols;
        internal static BoolSetting GridValidOnly;
        internal static BoolSetting HarvestEnabled;
        internal static FloatSetting HarvestRadius;
        internal static KeySetting HarvestModifier, HarvestKey, ReplantKey;
        internal static BoolSetting ReplantNeedAllSeeds;
        internal static BoolSetting ShowGrowTimer;
        internal static IntSetting PlantGrowSpeed;
        internal static FloatSetting PlantYield;
        internal static BoolSetting CropsAnyBiome;
        internal static BoolSetting ExtraCultivatorPlants;
        internal static BoolSetting SeasonalComfort;
        internal static BoolSetting HudShowTime;
        internal static IntSetting StackMaterials, StackFood, StackAmmo, StackTrophies, StackOther;
        internal static IntSetting PickupRange;
        internal static IntSetting BoatRaft, BoatKarve, BoatLongship, BoatDrakkar, BoatOther;
        internal static IntSetting DayMinutes, NightMinutes;
        internal static BoolSetting HudShowDay, Hud24Hour;

        // Building permissions.
        internal static BoolSetting BuildDungeon, BuildTraders, BuildBossAltars, BuildForge, ForgeDisabled;
        // Portals.
        internal static BoolSetting PortalsEnabled, PortalOrgAdminOnly, PortalMapPins;
        internal static KeySetting PortalOrganizeModifier;
        internal static BoolSetting FastPortals;
        /// <summary>
        /// Not bound on its own. AddStation assigns the Windmill station's IgnoreWind setting here,
        /// so this stays null until the Windmill station is registered and afterwards points to the
        /// same object as that station's field.
        /// </summary>
        internal static BoolSetting IgnoreWind;
        // Crafting from containers.
        internal static BoolSetting CraftFromContainers, BuildPullMaterials;
        internal static FloatSetting CraftingRange;
        internal static BoolSetting CraftQuantity;

        // Additional QOL.
        internal static BoolSetting PlayerLimitEnabled;
        internal static IntSetting PlayerLimit;
        internal static BoolSetting KeepCrossbowLoaded;
        internal static IntSetting ParryMaxExtraMs;
        // Reliable blocks.
        internal static BoolSetting BlockStaggerReliable;

        // Automatic map pins.
        internal static BoolSetting AutoPinsOn, AutoPinDungeons, AutoPinOres, AutoPinRunestones, AutoPinBosses, AutoPinPlants;
        internal static IntSetting AutoPinRange, AutoPinPlantSpacing, AutoPinOreSpacing;
        internal static IntSetting StatusRows, StatusScale, StatusOffsetX, StatusOffsetY;
                internal static BoolSetting SmokeReduce;
        internal static IntSetting SmokeNear;
                internal static BoolSetting ManualWorldSave;
        internal static BoolSetting SaveForEveryone;
        internal static IntSetting SaveCooldownMinutes;
        internal static BoolSetting SmartSnap;
        internal static BoolSetting SnapContainers, SnapFences, SnapStructures;
        internal static BoolSetting RestVote;
        internal static IntSetting RestStartPercent, RestApprovePercent, RestVoteSeconds;
        internal static BoolSetting RepairOnWorkbenchOpen;
        internal static BoolSetting RenameContainers;
        internal static BoolSetting ConsumeSwampKey;
        internal static BoolSetting RemoveNaturalPlants;
        internal static KeySetting RemovePlantsKey;
        internal static BoolSetting LeftSideNotifications;
        internal static IntSetting NotificationSeconds, NotificationMax;

        // Container-aware building, recipe search, smooth saving.
        internal static BoolSetting BuildFromContainers;
        internal static FloatSetting BuildingRange;
        internal static BoolSetting RecipeSearch;
        internal static BoolSetting SmoothSave;

        // Character data on the server, stackable chests, sea serpents.
        internal static BoolSetting CharServerEnabled;
        internal static BoolSetting CharAllowImport;
        internal static IntSetting CharLimit;
        internal static BoolSetting StackableChests;
        internal static IntSetting SerpentSpawnPercent;
        internal static BoolSetting SerpentsByDay;
        // Custom skill rules.
        internal static BoolSetting SkillsCustom;
        internal static IntSetting SkillDeathLoss;
        internal static IntSetting SkillLossFloor;

        // Custom difficulty (multiplies the world modifiers).
        internal static BoolSetting DifficultyCustom;
        // Open/closes the settings panel; each player keeps their own key (never synchronized).
        internal static KeySetting PanelKey;
        // Creature infusions: traits and elemental infusions.
        internal static BoolSetting CiEnabled;
        internal static BoolSetting CiBosses;
        internal static BoolSetting CiNameTag;
        internal static BoolSetting CiStarColors;
        internal static BoolSetting CiGlow;
        internal static IntSetting CiTraitChance;
        internal static IntSetting CiInfusionChance;
        internal static IntSetting CiStarBonus;
        internal static IntSetting CiTraitPower;
        internal static IntSetting CiInfusionPower;
        internal static IntSetting CiHealthBonus;
        internal static IntSetting CiLootBonus;
        /// <summary>
        /// Indexed by trait number 1 to 7, as filled by the loop in Initialize. Element 0 is never
        /// assigned and stays null, so any loop over this array must start at 1 or skip null.
        /// </summary>
        internal static readonly BoolSetting[] CiTraits = new BoolSetting[8];
        /// <summary>
        /// Same layout for the six element infusions: indices 1 to 6 are filled and index 0 stays
        /// null.
        /// </summary>
        internal static readonly BoolSetting[] CiElements = new BoolSetting[7];

        // Structures.
        internal static BoolSetting SiNoWear;
        internal static BoolSetting SiNoCollapse;
        internal static BoolSetting SiNoCreature, SiNoPlayer, SiNoHeightLimit;
        /// <summary>
        /// One pair of material and support percent for each value of WearNTear.MaterialType, in
        /// the enum's order. Initialize rebuilds it from scratch; each entry has a range of 50-500
        /// and a default of 100.
        /// </summary>
        internal static readonly List<KeyValuePair<WearNTear.MaterialType, IntSetting>> SiSupport = new List<KeyValuePair<WearNTear.MaterialType, IntSetting>>();

        // Advanced building.
        internal static BoolSetting AbEnabled;
        internal static KeySetting AbKey;
        internal static FloatSetting AbMoveStep, AbRotStep, AbWheelStep, AbGrid;

        // Map sharing.
        internal static BoolSetting MapShareExplore, MapSharePins;
        // Boss-driven progression (server setting).
        internal static BoolSetting BgLock;
        internal static BoolSetting BgPrevious;
        internal static BoolSetting BgPerPlayer;
        internal static BoolSetting BgPortal, BgDungeons, BgPeaceful, BgMist;
        internal static BoolSetting KickWithoutMod;
        internal static BoolSetting BgPortalAll;
        // Custom difficulty values.
        internal static IntSetting DfEnemyHealth;
        internal static IntSetting DfBossHealth, DfEnemyDamage, DfBossDamage, DfPlayerDamage;
        internal static IntSetting DfStars, DfLoot, DfRaids, DfStamina, DfStaminaRegen, DfEitr;
        internal static IntSetting DfDurability, DfFood, DfCarry;
        internal static IntSetting DfMpHealth, DfMpDamage, DfMpMaxPlayers, DfMpRange;
        internal static IntSetting DfMinStars, DfMaxStars, DfBossMinStars, DfBossMaxStars;
        internal static IntSetting DfSizePerStar, DfBossSizePerStar;
        // Star tables and star chances that grow with bosses and days.
        internal static BoolSetting DfStarTable;
        /// <summary>
        /// Chance of exactly N stars for creatures, stored at index N for N from 1 to 10; index 0
        /// is left null. With the defaults only index 1 (9) and index 2 (1) are nonzero.
        /// </summary>
        internal static readonly IntSetting[] DfCreatureStars = new IntSetting[11];
        /// <summary>
        /// Boss counterpart of DfCreatureStars with the same indexing; every row defaults to 0.
        /// </summary>
        internal static readonly IntSetting[] DfBossStars = new IntSetting[11];
        /// <summary>
        /// Plain Int settings in "121 - Stars", a world section, so all three register as world
        /// rules.
        /// </summary>
        internal static IntSetting DfScaleBossPct, DfScaleDayPct, DfScaleDays;
        // Biome weather after its boss is defeated.
        internal static BoolSetting BgSwampWeather, BgNorthWeather;
        // Food keeps giving its full health, stamina and eitr until it runs out.
        internal static BoolSetting FoodNoDecay;
        internal static IntSetting BgDespawnMinutes;
        // Mods management (server settings).
        internal static BoolSetting MgModCheck;
        internal static BoolSetting MgPatcherCheck;
        internal static BoolSetting MgAdminManage;
        // Connection (server settings).
        internal static BoolSetting NetCapacity;
        internal static BoolSetting NetCompress;
        internal static BoolSetting NetMonsters;
        internal static KeySetting PiecePanelKey;
        // Base wards (server settings).
        internal static BoolSetting WardSystem;
        internal static BoolSetting WardAllowCircle, WardAllowSquare, WardAllowRect;
        internal static BoolSetting WardVisible, WardAdminBypass, WardSanctuary;
        internal static IntSetting WardMinSize, WardMaxSize, WardLimit, WardSanctuaryMinutes;
        internal static BoolSetting FreecamEnabled;
        internal static KeySetting FreecamKey;
                internal static BoolSetting TreeRegrow;
        // Dungeon room counts and resets.
        internal static BoolSetting DgEnabled;
        internal static IntSetting DgMin, DgMax;
        internal static IntSetting DgBurialMin, DgBurialMax, DgSunkenMin, DgSunkenMax, DgCaveMin, DgCaveMax;
        internal static IntSetting DgMineMin, DgMineMax, DgQueenMin, DgQueenMax, DgHoleMin, DgHoleMax, DgMorkMin, DgMorkMax;
        internal static BoolSetting DgrEnabled, DgrKeepBuilds;
        internal static IntSetting DgrDays;
        internal static IntSetting DgrBurialDays, DgrSunkenDays, DgrCaveDays, DgrMineDays, DgrQueenDays, DgrHoleDays, DgrMorkDays;
        internal static BoolSetting DevAllCommands;
        // Build camera (server setting).
        internal static BoolSetting BuildCamEnabled;
        internal static BoolSetting BuildCamHideEnemies;
        internal static KeySetting BuildCamKey;
        internal static IntSetting BuildCamRadius, BuildCamEnemyRadius, BuildCamCombatSeconds, BuildCamCooldown;
        internal static BoolSetting AutoPickupModes;
        internal static BoolSetting CraftKeepOne;
        internal static BoolSetting PiecePanelAdminOnly;
        internal static TextSetting MgOptionalMods;
        internal static TextSetting MgAdminMods;
        internal static BoolSetting SleepAnyBed;
        internal static IntSetting BoatCameraDistance;
        internal static BoolSetting SignStylesEnabled;
        internal static BoolSetting SignAllowHidden;
        internal static IntSetting SignMaxSize, SignMaxChars;
        internal static BoolSetting DemisterPostEnabled;
        internal static IntSetting DemisterPostRange;
        internal static BoolSetting RepairAllEnabled;
        internal static FloatSetting RepairAllRange;
        internal static BoolSetting DismantleVehicles;
        // Extra tameable animals added from the panel.
        internal static TextSetting AnimalExtra;

        /// <summary>
        /// The config file passed to Initialize. Every factory binds through it, so it must be set
        /// before the first Bool, Int, Float, Key or Text call. SyncExtra can bind new animal
        /// sections later only after Initialize has run.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>
        /// Every registered setting, in registration order. It also grows after Initialize when
        /// SyncExtra creates animals, because AddAnimal binds through the same factories.
        /// ClearServerValues walks this list.
        /// </summary>
        internal static readonly List<Setting> All = new List<Setting>(64);
        /// <summary>
        /// Maps a setting's Key to the setting. Register overwrites on a repeated Key, so the
        /// latest registration wins here while All keeps both. OnFileSettingChanged searches it
        /// with section + "/" + key, so only settings whose Key has that form react to file edits.
        /// </summary>
        internal static readonly Dictionary<string, Setting> ByKey = new Dictionary<string, Setting>(StringComparer.Ordinal);
        /// <summary>
        /// Station definitions in the order AddStation was called. The count before each call
        /// decides the section number of every station that has no fixed one.
        /// </summary>
        internal static readonly List<StationDef> Stations = new List<StationDef>(8);
        /// <summary>
        /// Device definitions in AddDevice order. Its count joins Stations.Count in the section
        /// numbers of devices and of built-in animals.
        /// </summary>
        internal static readonly List<DeviceDef> Devices = new List<DeviceDef>(12);

        /// <summary>
        /// Binds the plain settings, then stations, devices and animals, then the per-skill, boss,
        /// infusion, structure, star and sound entries, and finally subscribes to the file's
        /// SettingChanged. The order of calls matters: section numbers of stations, devices,
        /// animals and the animal list come from the counts of what was registered before them.
        /// Inserting or moving an Add call renames later sections, so their entries are bound under
        /// new names and values saved under the old names are no longer read.
        /// </summary>
        internal static void Initialize(ConfigFile file)
        {
            // Set first, because every factory call below binds through _file.
            _file = file;
            // Each factory binds one entry with its default and allowed range, wraps it and
            // registers it. Example: StorageRange binds "1 - Storage"/"StorageRange" with default
            // 20 and range 1-50, uses nameKey storage_range and help key storage_range_help, and
            // gets unit "m" for display.
            StorageRange = Float("1 - Storage", "StorageRange", 20f, 1f, 50f, "storage_range", "m",
                "Distance (meters) in which containers are used by the deposit key. Default 20. Range 1-50.");
            // IsWorldRule decides from the section and key alone whether a setting is a world
            // rule. "1 - Storage" is in none of the world lists and none of these keys is in
            // WorldKeys, so every storage setting here registers with WorldRule false.
            DepositEnabled = Bool("1 - Storage", "DepositEnabled", false, "deposit_enabled",
                "Enables the deposit key. Items only go to nearby containers that already hold at least one of the same item.");
            DepositFeedback = Bool("1 - Storage", "DepositFeedback", true, "deposit_feedback",
                "When depositing with N, briefly highlights each destination container green and shows a small indicator above it. Cosmetic, limited-duration client effect only.");
            DepositKey = Key("1 - Storage", "DepositKey", "N", KeyCode.N, "deposit_key",
                "Key that stores matching items into nearby containers. Default: N.");
            SlotProtection = Bool("1 - Storage", "SlotProtection", false, "slot_protection",
                "Players may protect inventory slots. Protected slots are never moved by the deposit key.");
            ProtectModifier = Key("1 - Storage", "SlotProtectionModifier", "LeftControl", KeyCode.LeftControl, "protect_modifier",
                "Modifier held while right-clicking a slot to protect/unprotect it. Default: LeftControl (CTRL + right click).");
            AutoStack = Bool("1 - Storage", "AutoStack", false, "auto_stack",
                "When a container is opened, incomplete stacks of the same item are merged, never above the vanilla stack limit.");
            AutoSort = Bool("1 - Storage", "AutoSort", false, "auto_sort",
                "When a container is opened, its items are sorted by type, then name, then quality.");
            GroundStack = Bool("1 - Storage", "StackGroundItems", false, "gstack_enabled",
                "Items that fall on the ground (trees, rocks, creatures, players dropping them...) join a pile of the same item lying nearby, up to the item's normal stack size: 5 wood fall as one pile of 5. Fewer objects on the ground means less work for the game and the network. Only identical items are joined (same item, quality, variant and world level); nothing is created or lost.");
            GroundStackRange = Float("1 - Storage", "StackGroundItemsRange", 4f, 1f, 10f, "gstack_range", "m",
                "Distance (meters) in which an item that falls looks for a pile of the same item. Default 4 (the game's own value when it joins piles itself). Range 1-10.");
            SweepEnabled = Bool("1 - Storage", "GroundSweepEnabled", false, "sweep_enabled",
                "Items lying on the ground (carts and boats included) are moved into a nearby container that already holds the same item. Empty containers are never used. Items wait for the time below before they are moved.");
            SweepRange = Float("1 - Storage", "GroundSweepRange", 10f, 1f, 50f, "sweep_range", "m",
                "Distance (meters) from the item in which a container that already holds it is looked for. Default 10. Range 1-50.");
            SweepMinutes = Float("1 - Storage", "GroundSweepMinutes", 5f, 1f, 120f, "sweep_minutes", "min",
                "Minutes an item stays on the ground before it is moved to a container (and the pause between attempts when no container could take it). Default 5. Range 1-120.");

            // "2 - Crafting" is not listed in WorldSections and none of its keys is in WorldKeys,
            // so the crafting settings also register with WorldRule false.
            CraftFromContainers = Bool("2 - Crafting", "CraftFromNearbyContainers", false, "craft_containers",
                "Crafting counts and uses materials from nearby containers. The player's inventory is always consumed first; only what is missing is taken from storage.");
            BuildPullMaterials = Bool("2 - Crafting", "RightClickTakeMaterials", false, "craft_pull",
                "With the build menu open (hammer), a right-click on a piece moves the materials of ONE such piece from the nearby containers into your inventory instead of building it. Uses the Building range and the same container rules as building from containers (privacy, wards, keep one in every container). Only what fits in your inventory is taken. Default: off.");
            CraftKeepOne = Bool("2 - Crafting", "KeepOneInContainers", false, "craft_keep_one",
                "Crafting and building with materials from containers always leave one of each item in every container (the counts already show one less per container), so every chest keeps showing what it is for. Your own inventory is used completely.");
            CraftingRange = Float("2 - Crafting", "CraftingRange", 20f, 1f, 50f, "craft_range", "m",
                "Distance (meters) in which containers are counted and used for crafting. Default 20. Range 1-50.");
            CraftQuantity = Bool("2 - Crafting", "CraftQuantity", false, "craft_qty",
                "Adds small - and + buttons inside the game's Craft button to choose how many to craft at once (mouse wheel over the button works too, Shift = 10 at a time). It uses the game's own multi-craft (the same one as Shift + Craft): the game shows the total materials, checks them, crafts and charges everything itself. Upgrades stay one at a time. Off keeps vanilla behavior.");

            // The same holds for "3 - Building": it is not in WorldSections, so the building
            // permissions, Repair All and vehicle dismantling are client-side by classification.
            BuildFromContainers = Bool("3 - Building", "BuildFromNearbyContainers", false, "build_containers",
                "Building counts and uses materials from nearby containers after the player's inventory.");
            BuildingRange = Float("3 - Building", "BuildingRange", 20f, 1f, 50f, "build_range", "m",
                "Distance (meters) in which container materials are counted and used while building. Default 20. Range 1-50.");
            BuildDungeon = Bool("3 - Building", "AllowBuildingInDungeons", false, "build_dungeon",
                "Permits construction in the no-build zones of dungeons. All other placement, ward and material rules still apply. Disabled by default.");
            BuildTraders = Bool("3 - Building", "AllowBuildingAtTraders", false, "build_traders",
                "Permits construction inside protected trader locations. Other placement rules remain active. Disabled by default.");
            // Buildable mist post.
            DemisterPostEnabled = Bool("106 - Buildable mist post", "EnableDemisterPost", false, "build_mist_post",
                "Allow building a player-owned black marble post with a large Dvergr demister. Off hides the piece in the hammer. No vanilla/world demisters are modified.");
            // This section starts with 106 like "106 - Server save". IsWorldRule compares whole
            // section names, though, so the mist-post settings are not world rules while the save
            // settings are. The range runs 0-1000 percent.
            DemisterPostRange = Int("106 - Buildable mist post", "DemisterRangePercent", 100, 0, 1000, "build_mist_range", "%",
                "Mist-clearing radius of only this mod's built post. 0% = off, 100% = vanilla radius, 1000% = 10x radius. Applied live to these pieces only.");
            BuildBossAltars = Bool("3 - Building", "AllowBuildingAtBossAltars", false, "build_bosses",
                "Permits construction near protected boss altars. Other placement rules remain active. Disabled by default.");
            BuildForge = Bool("3 - Building", "AllowBuildingAtForgeOfPotential", false, "build_forge",
                "Permits construction in the protected area of the Forge of Potential (the refinement forge). Other placement rules remain active. Disabled by default.");
            ForgeDisabled = Bool("3 - Building", "DisableForgeOfPotential", false, "forge_disable",
                "The Forge of Potential cannot be used by any player: it does not open and the player sees a message. Off keeps vanilla behavior.");

            RepairAllEnabled = Bool("3 - Building", "RepairAllEnabled", false, "repair_enabled",
                "When a player repairs a damaged piece with the hammer, every other damaged structure in range is repaired too (vanilla rules: station in range, ward access).");
            RepairAllRange = Float("3 - Building", "RepairAllRange", 20f, 1f, 50f, "repair_range", "m",
                "Distance (meters) around the player searched by Repair All. Structures are only searched when a hammer repair happens. Default 20. Range 1-50.");
            DismantleVehicles = Bool("3 - Building", "AllowDismantlingVehicles", false, "build_vehicles",
                "With the hammer's remove mode, boats (Raft, Karve, Longship, Drakkar), carts and battering rams can be dismantled, but only with the workbench (their crafting station) nearby, just as when they were built. Wards, protected zones and the game's own safety checks (for example nobody on board) stay active. Off keeps vanilla behavior. Disabled by default.");

            // Stations without a fixed section are numbered from 4 by how many were added before
            // them: Smelter 4, BlastFurnace 5, CharcoalKiln 6, SpinningWheel 7, Windmill 8,
            // EitrRefinery 9 and HotTub 10, each as "N - Station Id". The three flags pick which
            // of MaxOre, MaxFuel and the output group (StoreOutput, ProductionSpeed,
            // ShowProductionTime) are bound.
            AddStation("Smelter", "smelter", "station_smelter", true, true, true);
            AddStation("BlastFurnace", "blastfurnace", "station_blastfurnace", true, true, true);
            AddStation("CharcoalKiln", "charcoal_kiln", "station_kiln", true, false, true);
            AddStation("SpinningWheel", "piece_spinningwheel", "station_spinningwheel", true, false, true);
            // Inside AddStation, the Windmill also gets the IgnoreWind entry, which is copied to
            // Cfg.IgnoreWind.
            AddStation("Windmill", "windmill", "station_windmill", true, false, true);
            AddStation("EitrRefinery", "eitrrefinery", "station_eitrrefinery", true, true, true);
            // HotTub has fuel only, so it binds Automation, MaxFuel and Range, with no ore limit
            // and no output settings.
            AddStation("HotTub", "piece_bathtub", "station_hottub", false, true, false);
            // Device sections continue after the seven stations at 4 + 7 + the number of earlier
            // devices: Torches 11, Fires 12, Cooking 13, Fermenter 14, Beehive 15, SapCollector
            // 16, ShieldGenerator 17 and Ballista 18. The four flags choose MaxFuel, MaxAmmo,
            // FillInput and StoreOutput.
            AddDevice(DeviceKind.Torch, "Torches", "piece_groundtorch_wood", "dev_torches", true, false, false, false);
            AddDevice(DeviceKind.Fire, "Fires", "fire_pit", "dev_fires", true, false, false, false);
            // First cooking device with a prefab. It is stored in CookingByPrefab under
            // piece_cookingstation and also becomes the answer of DeviceFor(Cooking), which is the
            // fallback of the target-aware lookup.
            AddDevice(DeviceKind.Cooking, "Cooking", "piece_cookingstation", "dev_cooking", true, false, true, true);
            AddDevice(DeviceKind.Fermenter, "Fermenter", "fermenter", "dev_fermenter", false, false, true, true);
            AddDevice(DeviceKind.Beehive, "Beehive", "piece_beehive", "dev_beehive", false, false, false, false);
            AddDevice(DeviceKind.SapCollector, "SapCollector", "piece_sapcollector", "dev_sap", false, false, false, true);
            AddDevice(DeviceKind.Shield, "ShieldGenerator", "piece_shieldgenerator", "dev_shield", true, false, false, false);
            // Ballista is the only device registered with ammo on, so it alone binds MaxAmmo.
            AddDevice(DeviceKind.Ballista, "Ballista", "piece_turret", "dev_ballista", false, true, false, false);
            // Tameable creatures: the five natives and any added from the panel (auto taming and feeding).
            AddAnimal("Boar", "Boar", "an_boar", "TrophyBoar", "Boar_piggy", false, true, true);
            // Built-in animals are numbered after stations and devices at 4 + 7 + 8 + the number
            // of earlier animals: Boar 19, Wolf 20, Lox 21, Chicken 22 and Asksvin 23, each as "N
            // - Animal Id". They pass isExtra false, so no AllowTaming, Foods or AllowBreeding
            // entries are bound for them.
            AddAnimal("Wolf", "Wolf", "an_wolf", "TrophyWolf", "Wolf_cub", false, true, true);
            AddAnimal("Lox", "Lox", "an_lox", "TrophyLox", "Lox_calf", false, true, true);
            // Chicken and Asksvin are the only built-ins that get EggHatchSpeed, which AddAnimal
            // chooses by id.
            AddAnimal("Chicken", "Hen", "an_hen", "ChickenEgg", "Chick", false, true, true);
            AddAnimal("Asksvin", "Asksvin", "an_asksvin", "TrophyAsksvin", "Asksvin_hatchling", false, true, true);
            // Bound here, after the five built-ins, so its section number is 4 + 7 + 8 + 5 = 24
            // ("24 - Animals list"). The section name contains " - Animals" rather than " - Animal
            // " with a trailing space, and it is not a world section, so IsWorldRule gives this
            // list WorldRule false. SyncExtra reads its effective value.
            ConfigEntry<string> animalExtraEntry = file.Bind((4 + Stations.Count + Devices.Count + Animals.Count).ToString(CultureInfo.InvariantCulture) + " - Animals list", "AddedKinds", "",
                Desc("Prefab names (comma separated) of extra tameable animals that can breed, added from the Animals page of the panel. Normally edited with the panel buttons.", null));
            // SyncExtra returns early while this field is still null, so extra animals cannot be
            // created before this line runs.
            AnimalExtra = Register(new TextSetting(animalExtraEntry, "an_added", "an_added_help"));
            // Moose computes the same number as the list above (24) because the list is not added
            // to Animals, giving "24 - Animal Moose". Its young is null, so no GrowthSpeed entry
            // is bound.
            AddAnimal("Moose", "Moose", "an_moose", "TrophyMoose", null, false, true, true);
            // Iron cooking station.
            AddDevice(DeviceKind.Cooking, "CookingIron", "piece_cookingstation_iron", "dev_cooking_iron", true, false, true, true);
            // The oven has the same component and behaviour as any cooking station.
            AddDevice(DeviceKind.Cooking, "Oven", "piece_oven", "dev_oven", true, false, true, true);
            // Deep North machines: Frigid's Kiln and the Frost Foundry. They get fixed section numbers
            // and no prefab here; they are matched by their game name.
            AddStation("FrigidKiln", "", "station_frigidkiln", true, true, true, "113", "$piece_frostkiln");
            // Frigid's Kiln and the Frost Foundry pass an empty prefab, so neither enters a prefab
            // dictionary yet. They are indexed by game name and get their prefab from
            // ResolveGameNames. Their fixed sections 113 and 114 bypass the counter, and the game
            // name also makes them bind OnlyInDeepNorth.
            AddDevice(DeviceKind.Cooking, "FrostFoundry", "", "dev_frostfoundry", true, false, true, true,
                "114", "$piece_frostfoundry");

            // Server settings.
            CleanupEnabled = Bool("95 - Server", "GroundCleanupEnabled", false, "cl_enabled",
                "Items lying on the ground longer than the time below are removed (bases included) when the area loads and while it stays loaded. Items in containers or inventories are never touched. Off keeps vanilla behavior.");
            // Everything in "95 - Server" is a world rule because the whole section is listed in
            // WorldSections.
            CleanupHours = Float("95 - Server", "GroundCleanupHours", 6f, 1f, 24f, "cl_hours", "h",
                "Hours an item may stay on the ground (time the server was running). An item a player picks up and drops again starts a new timer. Default 6. Range 1-24.");
            CleanOnStart = Bool("95 - Server", "CleanOnStart", true, "cl_on_start",
                "When the server starts, items already older than the limit are removed so the world loads clean. Only used while the cleanup is on.");
            BlockedCommands = Text("95 - Server", "BlockedCommands", "printseeds,lodbias", "bc_list",
                "Console commands (comma separated, without devcommands) that players cannot use. Admins bypass the restriction only while devcommands are active. Empty list blocks nothing. Default: printseeds,lodbias.");

            // Player settings (tombstone, map, minimap) sent to every client by the host.
            TombOwnerOnly = Bool("96 - Players", "TombstoneOwnerOnly", false, "pl_tomb_owner",
                "Only the player who died can open and loot their tombstone. Enforced by the server for every client. Off keeps vanilla behavior (anyone can loot it).");
            TombClearsPin = Bool("96 - Players", "TombstoneClearsDeathMark", false, "pl_tomb_pin",
                "When the owner recovers the whole tombstone, the death mark of that death is removed from their map. Off keeps vanilla behavior (the mark stays).");
            ForcePublicMap = Bool("96 - Players", "ForcePublicPosition", false, "pl_public",
                "Every player is always shown on the map to the others and cannot turn the public position off. Enforced by the server. Off keeps vanilla behavior (each player chooses).");
            DisableMinimap = Bool("96 - Players", "DisableMinimap", false, "pl_nomini",
                "The small minimap in the corner is turned off for every player. The big map (M) still works unless it is turned off too. Off keeps vanilla behavior.");
            DisableMap = Bool("96 - Players", "DisableMap", false, "pl_nomap",
                "The big map (M) cannot be opened by any player. Off keeps vanilla behavior.");
            ShowShipsOnMap = Bool("96 - Players", "ShowBoatsOnMap", false, "pl_mapboats",
                "Every boat in the world is shown on the map with its own icon, for all players, only where the player has already explored the map. Off keeps vanilla behavior.");
            ShowCartsOnMap = Bool("96 - Players", "ShowCartsOnMap", false, "pl_mapcarts",
                "Every cart in the world is shown on the map with its own icon, for all players, only where the player has already explored the map. Off keeps vanilla behavior.");
            MapIconsNearOnly = Bool("96 - Players", "MapIconsOnlyNearby", false, "pl_mapnear",
                "Boat, cart and portal icons on the map are shown only when they are within the distance below from the player. Off shows them always (where explored).");
            // Int with range 20-2000 and default 170. Format shows it as "170 m" because a unit
            // other than "%" gets a leading space.
            MapIconsDistance = Int("96 - Players", "MapIconsDistance", 170, 20, 2000, "pl_mapdist", "m",
                "Distance in meters for the option above. Default 170, range 20-2000.");
            MapShareExplore = Bool("96 - Players", "ShareExploration", false, "pl_share_explore",
                "What any player explores is also revealed on the map of every other player online (and saved in their character). Players need this mod. Off keeps vanilla behavior.");
            KickWithoutMod = Bool("96 - Players", "KickPlayersWithoutMod", false, "pl_kick",
                "Players who join without Ultimate QOL (or with a version that cannot talk to this server) are disconnected about 30 seconds after joining. The rules of this mod are checked on each player's own game, so this keeps them for everyone. Admins are never kicked. Off keeps vanilla behavior.");
            MapSharePins = Bool("96 - Players", "SharePins", false, "pl_share_pins",
                "A pin a player places on the map (the normal icon pins) is copied to every other player online. Each copy belongs to that player: removing it does not remove the others. Players need this mod. Off keeps vanilla behavior.");

            // Achievements allowed on a modded world with world modifiers (server settings).
            AchievementsAllowed = Bool("97 - Achievements", "AllowAchievements", false, "ac_allow",
                "Players can earn achievements while playing on this server even though the game is modded or the world has modifiers. Players who used cheats (devcommands, cheated items) still do not earn them. Players need this mod installed. Off keeps vanilla behavior.");
            AchievementsAnyway = Bool("97 - Achievements", "AchievementsEvenWithCheats", false, "ac_anyway",
                "Also allows achievements for players who used cheats. Same effect as the game command yesiuseddevcommandsbutiwantmyachievementsanyway, for everybody. Only used while the option above is on. Off keeps vanilla behavior.");

            // Recycling.
            RecycleEnabled = Bool("98 - Recycling", "RecycleEnabled", false, "rc_enabled",
                "Adds a trash icon to the inventory and a key that recycles the selected item. Off hides the icon and disables the key (vanilla).");
            RecycleKey = Key("98 - Recycling", "RecycleKey", "Delete", KeyCode.Delete, "rc_key",
                "Key that recycles the item under the mouse in the inventory. Same function as dragging the item to the trash icon. Default: Delete.");
            // Percent units are appended without a space, so the default displays as "50%".
            RecyclePercent = Int("98 - Recycling", "RecyclePercent", 50, 0, 100, "rc_percent", "%",
                "Share of the materials returned (recipe plus upgrades, each material rounded down). 0 = the item is only destroyed. Default 50.");
            // An empty unit string makes Unit return nothing, so Format shows only the number, for
            // example "4".
            RecycleMaxLevel = Int("98 - Recycling", "RecycleMaxLevel", 4, 1, 100, "rc_maxlevel", "",
                "Highest item level that is counted. A level 25 item with limit 4 returns as a level 4 item. Default 4.");
            RecycleWeapons = Bool("98 - Recycling", "RecycleWeapons", true, "rc_cat_weapons",
                "Weapons (swords, axes, maces, spears, knives, atgeirs, bows, crossbows, staffs) give materials back. Off = they are only deleted.");
            RecycleShields = Bool("98 - Recycling", "RecycleShields", true, "rc_cat_shields",
                "Shields and bucklers give materials back. Off = they are only deleted.");
            RecycleArmor = Bool("98 - Recycling", "RecycleArmor", true, "rc_cat_armor",
                "Helmets, chest armor, legs and capes give materials back. Off = they are only deleted.");
            RecycleAccessories = Bool("98 - Recycling", "RecycleAccessories", true, "rc_cat_accessories",
                "Utility items (belts and the like) and trinkets give materials back. Off = they are only deleted.");
            RecycleTools = Bool("98 - Recycling", "RecycleTools", true, "rc_cat_tools",
                "Tools (hammer, hoe, cultivator, pickaxes, fishing rod, torches) give materials back. Off = they are only deleted.");
            RecycleAmmo = Bool("98 - Recycling", "RecycleAmmo", true, "rc_cat_ammo",
                "Arrows, bolts, missiles and bombs give materials back. Off = they are only deleted.");
            RecycleFood = Bool("98 - Recycling", "RecycleFood", true, "rc_cat_food",
                "Food, meads and potions give their ingredients back (the share set above). Off = they are only deleted.");
            RecycleMaterials = Bool("98 - Recycling", "RecycleMaterials", true, "rc_cat_materials",
                "Crafted materials (bronze, nails, refined goods...), trophies and every other item with a recipe give materials back (the share set above). Note: with this on, an alloy such as bronze gives back part of its copper and tin. Off = they are only deleted.");

            // Extra slots next to the inventory.
            ExtraSlotsEnabled = Bool("127 - Extra slots", "ExtraSlotsEnabled", false, "es_enabled",
                "Adds a 3 x 4 grid of extra slots next to the inventory: armor (helmet, chest, legs, cape), utility and trinket, Wisplight, Wishbone, ammo and three quick-use slots with hotkeys. Each group can be turned on or off below. Items in them are saved with the character and, if the character dies, come back to the same slots when the tombstone is looted. Off keeps vanilla behavior and returns anything left in the slots to the inventory. Not used when another inventory-slot mod is installed.");
            ExtraSlotsArmor = Bool("127 - Extra slots", "ArmorSlots", true, "es_armor",
                "Helmet, chest, legs and cape slots. An item dropped there is equipped. Only used while extra slots are on.");
            ExtraSlotsUtility = Bool("127 - Extra slots", "UtilitySlots", true, "es_utilityslots",
                "Utility (belt) and trinket slots. An item dropped there is equipped. Only used while extra slots are on.");
            ExtraSlotsWisplight = Bool("127 - Extra slots", "WisplightSlot", true, "es_wisp",
                "Own slot for the Wisplight: while it is there its light works together with the utility item (for example with Megingjord). Changes game balance. Only used while extra slots are on.");
            ExtraSlotsWishbone = Bool("127 - Extra slots", "WishboneSlot", true, "es_wishbone",
                "Own slot for the Wishbone: while it is there it finds buried treasure and ores together with the utility item. Changes game balance. Only used while extra slots are on.");
            ExtraSlotsAmmo = Bool("127 - Extra slots", "AmmoSlot", true, "es_ammo",
                "Ammo slot (arrows, bolts and other ammo): keeps the ammo out of the inventory grid; the bow or crossbow still uses it. Only used while extra slots are on.");
            ExtraSlotsQuick = Bool("127 - Extra slots", "QuickSlots", true, "es_quick",
                "Three quick-use slots (any item; its key uses or equips the item in the slot). Only used while extra slots are on.");
            ExtraSlotsModifier = Key("127 - Extra slots", "QuickSlotModifierKey", "", KeyCode.None, "es_mod",
                "Optional modifier held together with the quick-slot keys. Empty (default) = the keys work alone (see 'A tap uses the slot'). With a modifier (for example LeftAlt) the slot is used at once by modifier + key and the key alone keeps only its game action. Personal: each player keeps their own key, it is never synchronized.");
            // LocalOnly is set after binding, so ApplyServerValue returns false for this setting
            // without storing anything and a server value never replaces the player's own choice.
            // The same happens for the three keys, the tap mode and the hold time below.
            ExtraSlotsModifier.LocalOnly = true;
            ExtraSlotsKey1 = Key("127 - Extra slots", "QuickSlot1Key", "Z", KeyCode.Z, "es_key1",
                "Key of quick slot 1. Personal. Default: Z.");
            ExtraSlotsKey1.LocalOnly = true;
            ExtraSlotsKey2 = Key("127 - Extra slots", "QuickSlot2Key", "X", KeyCode.X, "es_key2",
                "Key of quick slot 2. Personal. Default: X (in the game X also sits down).");
            ExtraSlotsKey2.LocalOnly = true;
            ExtraSlotsKey3 = Key("127 - Extra slots", "QuickSlot3Key", "C", KeyCode.C, "es_key3",
                "Key of quick slot 3. Personal. Default: C (in the game C also switches walk / run).");
            ExtraSlotsKey3.LocalOnly = true;
            ExtraSlotsTapUses = Bool("127 - Extra slots", "QuickSlotTapUses", true, "es_tap",
                "Only without a modifier. A key that has no action in the game (Z) always uses its slot at once. A key that also has a game action (X sits down, C switches walk / run) is told apart by how long it is held: On (default) = a quick tap uses the slot and holding the key does the game's action; Off = a quick tap does the game's action and holding uses the slot. Because the mod must wait to know which one it is, the game's action of that key comes a moment later (the hold time below). This only happens while the slot holds an item: with the slot empty the key is the game's, with no delay. Personal.");
            ExtraSlotsTapUses.LocalOnly = true;
            // Note the argument order: "ms" is the unit and the string after it is the
            // description. The default of 300 lies inside the 150-1000 range.
            ExtraSlotsHoldTime = Int("127 - Extra slots", "QuickSlotHoldTimeMs", 300, 150, 1000, "es_hold",
                "ms", "How long (milliseconds) a quick-slot key must be held to count as held and not as a tap. Default 300. Personal.");
            ExtraSlotsHoldTime.LocalOnly = true;
            ExtraSlotsHud = Bool("127 - Extra slots", "QuickSlotsOnHud", false, "es_hud",
                "Shows the quick slots that hold an item as small cells at the bottom left of the screen, under the food, the size of the food icons, with the key letter and the amount (copies of the game's own hotbar cells). Empty slots are not shown. Only used while the extra slots and the quick slots are on.");
            AmmoCounter = Bool("127 - Extra slots", "AmmoCounter", false, "es_ammo_count",
                "A bow or crossbow on the hotbar shows, in the top-right corner of its cell, how many arrows or bolts of the kind it will shoot you carry (red at 0). Works by itself (the extra slots do not need to be on).");
            ExtraInventoryRows = Int("127 - Extra slots", "ExtraInventoryRows", 0, 0, 3, "es_rows", "",
                "Extra rows of 8 slots in the player's own inventory, on top of the rows the game gives (4, plus the 2 that Haldor sells). 0 = off (vanilla). The game shows at most 9 rows, so with both of Haldor's upgrades only what fits is added. Works by itself (the extra slots above do not need to be on). Lowering it never drops anything: items in a removed row move to free slots, and a row that still holds items stays until it is emptied. Not used when another inventory-slot mod is installed.");

            // Farming area planting and harvesting.
            GridEnabled = Bool("99 - Farming", "PlantingGridEnabled", false, "fm_grid",
                "With the Cultivator equipped, CTRL + arrows resize a grid of plants (rows x columns) planted in one action. Off keeps vanilla behavior.");
            GridMaxRows = Int("99 - Farming", "GridMaxRows", 100, 1, 100, "fm_rows", "",
                "Most rows the planting grid may have. Default 100.");
            GridMaxCols = Int("99 - Farming", "GridMaxColumns", 100, 1, 100, "fm_cols", "",
                "Most columns the planting grid may have. Default 100.");
            GridValidOnly = Bool("99 - Farming", "GridPlantValidOnly", false, "fm_valid_only",
                "Off: if any position of the grid is invalid nothing is planted. On: only the valid (green) positions are planted.");
            HarvestEnabled = Bool("99 - Farming", "AreaHarvestEnabled", false, "fm_harvest",
                "Modifier + harvest key picks every ripe plant of the aimed kind within the radius; modifier + replant key also replants. Off keeps vanilla behavior.");
            HarvestRadius = Float("99 - Farming", "AreaHarvestRadius", 10f, 1f, 50f, "fm_radius", "m",
                "Radius (meters) searched only when the harvest key is pressed. Default 10.");
            HarvestModifier = Key("99 - Farming", "AreaHarvestModifier", "LeftShift", KeyCode.LeftShift, "fm_mod_key",
                "Modifier held with the harvest and replant keys. Default: LeftShift.");
            HarvestKey = Key("99 - Farming", "AreaHarvestKey", "E", KeyCode.E, "fm_harvest_key",
                "Key that harvests the area (with the modifier). Default: E.");
            ReplantKey = Key("99 - Farming", "AreaReplantKey", "R", KeyCode.R, "fm_replant_key",
                "Key that harvests and replants the area (with the modifier). Default: R.");
            ReplantNeedAllSeeds = Bool("99 - Farming", "ReplantRequiresAllSeeds", false, "fm_need_seeds",
                "On: harvest and replant does nothing unless there are seeds for every plant. Off: everything ripe is harvested and as many plants as there are seeds are replanted.");
            ShowGrowTimer = Bool("99 - Farming", "ShowGrowthTimer", false, "fm_timer",
                "Shows the time left until the plant you aim at is ripe. Only the aimed plant is calculated.");
            // PlantGrowthSpeed, PlantYieldMultiplier, CropsOutsideOriginalBiome and
            // ExtraCultivatorPlants sit in a client section but are named in WorldKeys. They
            // therefore register as world rules while the other farming settings do not.
            PlantGrowSpeed = Int("99 - Farming", "PlantGrowthSpeed", 100, 1, 1000, "fm_grow_speed", "%",
                "100% = vanilla. Higher grows faster (up to 1000%), lower slower (1%).");
            // Float with range 0.1-10 and unit "x". Format prints at most one decimal with a space
            // before the unit, so the default shows as "1 x".
            PlantYield = Float("99 - Farming", "PlantYieldMultiplier", 1f, 0.1f, 10f, "fm_yield", "x",
                "Multiplies what crops give when harvested. 1 = vanilla. Result is rounded and never below 1.");
            CropsAnyBiome = Bool("99 - Farming", "CropsOutsideOriginalBiome", false, "fm_any_biome",
                "Crops can be planted and grow in any biome. Off keeps vanilla behavior.");
            ExtraCultivatorPlants = Bool("99 - Farming", "ExtraCultivatorPlants", false, "fm_extra_plants",
                "Adds available natural saplings to the Cultivator when their plantable piece already has a valid recipe. This does not make wild pickable objects free to duplicate. Disabled by default.");
            PortalsEnabled = Bool("100 - Portals", "PortalsEnabled", false, "pt_enabled",
                "Portals use a global registry: any portal can choose any other portal as destination, with one list, names and groups shared by everybody. Off keeps vanilla tag matching. Needs the mod on the server and on the players.");
            PortalOrgAdminOnly = Bool("100 - Portals", "OrganizationAdminOnly", true, "pt_admin_only",
                "On: only admins change the order, groups and names of the list. Off: any player can.");
            PortalMapPins = Bool("100 - Portals", "ShowPortalsOnMap", true, "pt_map",
                "Portals of the registry are shown on the map. Clicking one opens the portal list with it highlighted.");
            PortalOrganizeModifier = Key("100 - Portals", "OrganizeModifier", "LeftAlt", KeyCode.LeftAlt, "pt_org_mod",
                "Modifier + E on a portal opens the window that organizes the portal list (drag and drop, groups, names). E alone opens the destination window; Shift + E renames the portal with the game's own text input. Default: LeftAlt.");
            FastPortals = Bool("100 - Portals", "FastPortals", false, "pt_fast",
                "Portal teleports are as fast as possible: a very short fade, and no fade or black screen when the destination is already loaded. Otherwise the wait ends when the destination objects finished loading. The game's own floor check always stays active. Off uses vanilla timing.");
            SeasonalComfort = Bool("103 - Seasonal comfort", "IgnoreSeasonalRestrictions", false, "season_comfort",
                "Unlocks seasonal decorations (maypole and holiday comfort pieces) and seasonal crafting recipes throughout the year. Off restores their original availability.");
            // The two offsets below are the only settings in this section with a negative lower
            // bound (-1000).
            StatusRows = Int("104 - HUD Clock", "StatusEffectRows", 0, 0, 20, "hud_st_rows", "",
                "How many status effects (the icons with timers at the top right) are stacked before a new column starts. 0 = the game's own single list. Applies to every player. Default: 0. Range: 0 to 20.");
            StatusScale = Int("104 - HUD Clock", "StatusEffectScale", 100, 50, 200, "hud_st_scale", "%",
                "Size of the status effect list in percent. 100 = the game's size. Applies to every player. Default: 100. Range: 50 to 200 %.");
            StatusOffsetX = Int("104 - HUD Clock", "StatusEffectOffsetX", 0, -1000, 1000, "hud_st_x", "px",
                "Moves the status effect list to the right (positive) or left (negative), in screen pixels. Applies to every player. Default: 0. Range: -1000 to 1000.");
            StatusOffsetY = Int("104 - HUD Clock", "StatusEffectOffsetY", 0, -1000, 1000, "hud_st_y", "px",
                "Moves the status effect list up (positive) or down (negative), in screen pixels. Applies to every player. Default: 0. Range: -1000 to 1000.");
            HudShowTime = Bool("104 - HUD Clock", "ShowGameTime", false, "hud_show_time",
                "Shows in-game clock centered at the top at minimap / hotbar height. Off hides the clock.");
            HudShowDay = Bool("104 - HUD Clock", "ShowGameDay", false, "hud_show_day",
                "Shows current in-game day in the same top-center display, on its own or next to the time.");
            Hud24Hour = Bool("104 - HUD Clock", "Use24HourClock", true, "hud_24h",
                "On: 14:00 - Day 6. Off: 02:00 PM - Day 6. Only affects formatting of the displayed game time.");

            // Stack-size percentages start at 100, so these settings can only raise stacks. "128 -
            // Items" is a world section, so the pickup range below is a world rule too.
            StackMaterials = Int("128 - Items", "StackSizeMaterials", 100, 100, 1000, "stk_materials", "%",
                "Stack size of materials (wood, stone, ores, metals, hides, seeds...). 100% = vanilla, 1000% = ten times bigger stacks. Items that do not stack stay as they are.");
            StackFood = Int("128 - Items", "StackSizeFood", 100, 100, 1000, "stk_food", "%",
                "Stack size of food, meads and potions. 100% = vanilla.");
            StackAmmo = Int("128 - Items", "StackSizeAmmo", 100, 100, 1000, "stk_ammo", "%",
                "Stack size of arrows, bolts, missiles and bait. 100% = vanilla.");
            StackTrophies = Int("128 - Items", "StackSizeTrophies", 100, 100, 1000, "stk_trophies", "%",
                "Stack size of trophies. 100% = vanilla.");
            StackOther = Int("128 - Items", "StackSizeOther", 100, 100, 1000, "stk_other", "%",
                "Stack size of every other stackable item (coins, fish, misc). 100% = vanilla.");
            PickupRange = Int("128 - Items", "AutoPickupRange", 0, 0, 20, "pickup_range", "m",
                "How far (meters) items on the ground are pulled to the player by auto pickup. 0 = vanilla (2 m).");

            // Day and night lengths are world rules through "129 - Day and night", each within
            // 1-720 minutes.
            DayMinutes = Int("129 - Day and night", "DayMinutes", 21, 1, 720, "dn_day", "min",
                "Real minutes of daylight in one game day. Vanilla: 21 min. The day counter never jumps when this changes.");
            NightMinutes = Int("129 - Day and night", "NightMinutes", 9, 1, 720, "dn_night", "min",
                "Real minutes of night in one game day. Vanilla: 9 min (a whole day = 30 min).");
            // Bound in "105 - Additional QOL" and marked LocalOnly right after, so a server value
            // never overrides a player's panel key.
            PanelKey = Key("105 - Additional QOL", "PanelKey", "F3", KeyCode.F3,
                "panel_key",
                "Key that opens and closes this settings panel (the console command ultimateqol_config keeps working). Personal: each player keeps their own key, it is never synchronized.");
            PanelKey.LocalOnly = true;

            // Additional QOL / server performance settings.
            PlayerLimitEnabled = Bool("105 - Additional QOL", "OverrideMaxPlayers", false, "adv_max_enabled",
                "Override the vanilla maximum connected players. Some network backends impose their own limits; larger populations raise CPU, memory and bandwidth usage.");
            // OverrideMaxPlayers and MaxPlayers are listed in WorldKeys, so they are world rules
            // although their section is a client one.
            PlayerLimit = Int("105 - Additional QOL", "MaxPlayers", 20, 1, 64, "adv_max_players", "",
                "Maximum players allowed when the override is enabled. Default 20, range 1-64. Requires server lobby re-publication or restart to update the advertised capacity.");
            SleepPause = Bool("105 - Additional QOL", "StationsPauseWhileSleeping", false, "adv_sleep_pause",
                "Smelters, kilns, furnaces, spinning wheels, windmills, refineries and cooking stations do not work during the hours skipped by sleeping: they continue exactly where they were when everyone went to bed. Off: the game catches up the whole night at once when the players wake up (all products appear at the same moment, and food left cooking burns).");
            AutoPickupModes = Bool("105 - Additional QOL", "AutoPickupOnlyKnownItems", false, "adv_pickup_modes",
                "The game's auto pickup key gets a third mode: ON (everything) -> only items you already carry -> OFF -> ON. A short message tells the mode each time. Off: the key works as in the game (on/off).");
            // "133 - Combat" is not in WorldSections, so the crossbow, parry and block settings
            // are not world rules.
            KeepCrossbowLoaded = Bool("133 - Combat", "PreserveLoadedCrossbows", false, "adv_crossbow",
                "Keep a crossbow charged after unequipping and re-equipping it; the state belongs to each item, not to every crossbow.");
            ParryMaxExtraMs = Int("133 - Combat", "ParryLagCompensationMs", 0, 0, 500, "cb_parry",
                "ms", "The most extra time added to the perfect-block window of a player connected to a server, to make up for the delay of the attack reaching them. The mod measures that delay itself (ping to the server, doubled when the attacker is another player) and never adds more than this. 0 = the game's own window (0.25 s). Default: 0. Range: 0 to 500 ms.");
            BlockStaggerReliable = Bool("133 - Combat", "BlockReducesDamageWhenStaggered", false, "cb_block",
                "On: a block that ends in a stagger still reduces the damage like a normal block (in the game that hit does full damage). Applies to each player's own character. A player with no stamina left is not helped. Default: off.");

            // "134 - Auto map pins" is not a world section either, so every auto-pin setting
            // registers with WorldRule false.
            AutoPinsOn = Bool("134 - Auto map pins", "Enabled", false, "ap_enabled",
                "Players get a map pin on what they find: a dungeon when they go in, an ore deposit when they mine it with a pickaxe, a wild plant when they pick it; runestones, flametal, petrified tissue and Leviathans when they come close. Plants close together share one pin. The pins use the game's own pictures and are made on each player's own map only. Nothing is revealed from afar. Default: off.");
            AutoPinRange = Int("134 - Auto map pins", "Range", 25, 10, 100, "ap_range", "m",
                "How close a player must come to a runestone, a Leviathan, flametal (at most 12 m) or petrified tissue (at most 15 m) for it to be pinned. Dungeons, ores and plants do not use this: they are pinned when entered, mined or picked. Default: 25 m. Range: 10 to 100 m.");
            AutoPinDungeons = Bool("134 - Auto map pins", "DungeonEntrances", true, "ap_dungeons",
                "Pin dungeon entrances with the game's own \"T\" pin, one color per kind: Burial Chambers, Sunken Crypts, Frost Caves, Infested Mines, Troll Caves, Putrid Holes and, in the Deep North, Winding Tunnels and Mörkhalla. A dungeon is pinned when the player goes in. The pin stays on the map. Default: on.");
            AutoPinOres = Bool("134 - Auto map pins", "OreDeposits", true, "ap_ores",
                "Pin ore deposits (copper, tin, silver, obsidian, scrap...) the first time the player mines them with a pickaxe, so silver still has to be found with the wishbone. Flametal, petrified tissue and Leviathans are pinned when the player comes close. These pins last for the session and disappear when the deposit is gone. Default: on.");
            AutoPinRunestones = Bool("134 - Auto map pins", "Runestones", true, "ap_runes",
                "Pin runestones. The pin stays on the map. Default: on.");
            AutoPinBosses = Bool("134 - Auto map pins", "BossAltars", true, "ap_bosses",
                "The pin that appears when a player uses a boss altar (vegvisir) gets its own color and a line in the map legend, so players can show or hide it. Default: on.");
            AutoPinPlants = Bool("134 - Auto map pins", "WildPlants", true, "ap_plants",
                "Pin wild plants that the game does not let players plant: raspberry, blueberry and cloudberry bushes, thistle, dandelion and mushrooms. Each is pinned when the player picks it and shows the icon of what it gives; plants close together share one pin. These pins last for the session and disappear when the plant is gone. Default: on.");
            AutoPinPlantSpacing = Int("134 - Auto map pins", "PlantPinSpacing", 6, 2, 30, "ap_plant_space", "m",
                "Wild plants closer to each other than this share ONE pin (a patch is one icon). Lower = one icon per bush, higher = fewer icons on the map. Default: 6 m. Range: 2 to 30 m.");
            AutoPinOreSpacing = Int("134 - Auto map pins", "OrePinSpacing", 20, 5, 60, "ap_ore_space", "m",
                "Ore deposits closer to each other than this share ONE pin (a vein is one icon). Lower = one icon per deposit, higher = fewer icons on the map. Default: 20 m. Range: 5 to 60 m.");
            SmokeReduce = Bool("135 - Visual lag", "ReduceSmoke", false, "vl_smoke",
                "Reduces the smoke of fires, hearths, braziers, smelters, kilns and ovens, which costs frame rate in big bases. Fire, heat, fuel and cooking are not changed. Applies to every player. Default: off.");
            SmokeNear = Int("135 - Visual lag", "SmokeOnlyWithin", 0, 0, 200, "vl_smoke_near",
                "m", "Needs the option above. Smoke is only made while the player is this close to the fire; farther away there is none. 0 = no smoke at all. Default: 0. Range: 0 to 200 m.");
            RepairOnWorkbenchOpen = Bool("105 - Additional QOL", "RepairAtWorkbenchOpen", false, "adv_repair_open",
                "Automatically use the current workstation's normal item-repair action until no more valid items can be repaired; never repairs items unavailable at that station.");
            RenameContainers = Bool("105 - Additional QOL", "RenameContainers", false, "adv_chest_name",
                "Alt+E on a player-built chest opens the game's text editor. Names are synchronized via the chest's ZDO; wards still protect access.");
            ConsumeSwampKey = Bool("105 - Additional QOL", "ConsumeSwampKey", false, "adv_swamp_key",
                "Consumes one Swamp Key on successful opening of a locked Sunken Crypt door. Off preserves vanilla reusable keys.");
            RemoveNaturalPlants = Bool("105 - Additional QOL", "RemoveNaturalPlants", false, "adv_remove_plants",
                "Allow removing selected wild mushrooms, dandelions and cultivated plants directly while aiming at them. Never deletes containers or built structures.");
            RemovePlantsKey = Key("105 - Additional QOL", "RemovePlantsKey", "Delete", KeyCode.Delete, "adv_remove_key",
                "While aiming closely at a removable plant, press Delete to remove it. Only locally owned network objects are removed; existing harvesting stays vanilla.");
            SmartSnap = Bool("105 - Additional QOL", "SmartSnap", false, "adv_snap",
                "Generate a limited set of temporary snap points on selected buildable pieces that lack convenient anchors. Only generated when the build system requests snap points.");
            SnapContainers = Bool("105 - Additional QOL", "SnapContainers", true, "adv_snap_chests",
                "Add corner/edge snaps to buildable chests, including modded ones with a Container component.");
            SnapFences = Bool("105 - Additional QOL", "SnapFences", true, "adv_snap_fences",
                "Add simple edge snaps to common fences, stake walls and narrow structural pieces.");
            SnapStructures = Bool("105 - Additional QOL", "SnapSimpleStructures", false, "adv_snap_structures",
                "Also add simple edge snap points to basic buildable beams, walls, floors and wooden construction parts that have no native snap anchors. Off by default.");
            RecipeSearch = Bool("105 - Additional QOL", "RecipeSearch", false, "adv_recipe_search",
                "Adds a search box above the crafting list: type part of an item name, its description or an ingredient and only the matching recipes are listed. Off keeps vanilla behavior.");
            // StackableChests becomes a world rule through WorldKeys; its neighbours in "105 -
            // Additional QOL" do not.
            StackableChests = Bool("105 - Additional QOL", "StackableChests", false, "adv_snap_stack",
                "Chests (any player-built piece with a container) carry what is built on top of them, so a chest placed on another chest keeps its support instead of slowly breaking. Chest snap points also get the centre of the lid and of the bottom, so chests of different sizes stack centred. Off keeps vanilla behavior.");
            RestVote = Bool("105 - Additional QOL", "SleepVoting", false, "adv_sleep_vote",
                "Open a non-modal Y/N poll when the configured fraction of connected players lies in bed. Sleeping players count as yes. Server validates replies and decides when morning begins.");
            RestStartPercent = Int("105 - Additional QOL", "SleepRequestThreshold", 50, 1, 100, "adv_sleep_start", "%",
                "Percentage of players who must be in bed for a sleep vote to start. Default 50%; rounds up.");
            RestApprovePercent = Int("105 - Additional QOL", "SleepApprovalThreshold", 60, 1, 100, "adv_sleep_approve", "%",
                "Percentage of connected players whose approval is required. Sleeping players vote yes automatically. Default 60%; rounds up.");
            RestVoteSeconds = Int("105 - Additional QOL", "SleepVoteTimeout", 20, 5, 120, "adv_sleep_time", "s",
                "Seconds to respond with Y or N before the poll closes. Nonresponses count as no.");
			FoodNoDecay = Bool("105 - Additional QOL", "FoodNoDecay", false, "adv_food_full",
                "Food keeps giving its full health, stamina and eitr until it runs out, instead of fading as its time passes. The duration does not change. Off keeps vanilla behavior.");
            // The whole "106 - Server save" section is listed in WorldSections, so all four save
            // settings are world rules.
            ManualWorldSave = Bool("106 - Server save", "EnableEscServerSave", false, "adv_save_enabled",
                "Add a Save Server action to the Esc menu. Request is always verified by the server before a world save.");
            SaveForEveryone = Bool("106 - Server save", "AllowEveryoneToSave", false, "adv_save_all",
                "Off: only authorized server admins may request a save. On: any connected player may request a save; cooldown still applies globally.");
            SaveCooldownMinutes = Int("106 - Server save", "SaveCooldownMinutes", 1, 1, 60, "adv_save_cooldown", "min",
                "Global minimum interval between manually requested saves. At least one minute; server-enforced and shared by all players.");
            SmoothSave = Bool("106 - Server save", "SaveWithoutFreezing", false, "adv_smooth_save",
                "Automatic world and character saves no longer freeze the game: the copy the game makes before writing is spread over several frames (time per frame decided automatically), and the explored-map data of the character is built on a worker thread. Logout, exit and immediate saves stay vanilla. Off keeps vanilla behavior.");

            // 122: characters saved on the server.
            CharServerEnabled = Bool("122 - Character data", "SaveCharactersOnServer", false, "cd_enabled",
                "Off (default): characters stay on each player's computer, exactly as in the vanilla game. On: the server becomes the official source of every character (players, the host and administrators included). A character is registered on the first connection, restored from the server on every later connection, and saved by the server one character at a time. Changes made to the character in other servers are never imported afterwards. Saved automatically (no setting): about 3 minutes after a change, every 10 minutes when idle, never two characters at once, and at once on leaving, death, world save, kick and server stop. Players already online are controlled from their next connection. Leaving (logout or closing the game) waits until the server confirms the last version. Needs Ultimate QOL on the server and on every PC client; consoles cannot join.");
            // "122 - Character data" is a world section, so all three character settings are world
            // rules.
            CharAllowImport = Bool("122 - Character data", "AllowInitialImport", false, "cd_import",
                "First-access policy. Off (default): a character must be brand new (never played in any world) to be registered. On: a character that already exists on the player's computer is imported once, on the first connection, and becomes the official version. Afterwards the server version is always used. The original local character is never deleted.");
            CharLimit = Int("122 - Character data", "MaxCharactersPerAccount", 1, 1, 20, "cd_limit", "",
                "Maximum number of characters one account may register on this server. Default 1. Lowering it later never deletes registered characters.");

            // 107: left-side notifications.
            LeftSideNotifications = Bool("107 - Notifications", "LeftSideNotificationQueue", false, "adv_notify_enabled",
                "Route small top-left game notifications into an unobtrusive left-aligned list. Ordinary important modal and center messages remain unchanged.");
			// "107 - Notifications" is not a world section, so the notification settings register
			// with WorldRule false.
			NotificationSeconds = Int("107 - Notifications", "NotificationLifetimeSeconds", 5, 1, 30, "adv_notify_seconds", "s",
                "Time a message stays visible. Oldest notifications expire first and new ones never extend older messages.");
            NotificationMax = Int("107 - Notifications", "MaximumNotifications", 6, 1, 12, "adv_notify_max", "",
                "Maximum simultaneous messages. When full, the oldest is removed before a new one is added.");
            SleepAnyBed = Bool("109 - Beds and boat camera", "SleepInAnyBed", false, "adv_any_bed",
                "Any player can sleep in a bed claimed by another player. Only sleeping: the bed keeps its owner and the sleeper's spawn point does not change. Every vanilla sleep rule still applies (night, roof, fire, no enemies, dry) and wards keep outsiders out. Off keeps vanilla behavior.");
            // The unit "m" comes before the description in the argument list; the range is 0-100.
            BoatCameraDistance = Int("109 - Beds and boat camera", "BoatCameraMaxDistance", 0, 0, 100, "adv_boat_cam",
                "m", "Extra maximum camera distance (zoom out with the mouse wheel) while steering a ship or standing on one, so big sails do not block the view. 0 = vanilla limit. Only raises the limit, never lowers it.");

            // 110 - Signs: several lines of text, font, style, size, alignment, colors, outline and
            // glow, all saved on the sign and seen by every player who has the mod.
            SignStylesEnabled = Bool("110 - Signs", "CustomSigns", false, "sg_enabled",
                "Using a sign opens this mod's editor: several lines of text, font, bold, italic, underline, capitals, alignment, size, text color, outline and soft glow, with a live preview on the sign. The look is saved on the sign and seen by every player with the mod. Off keeps the vanilla editor and look.");
            SignAllowHidden = Bool("110 - Signs", "AllowHiddenBoard", false, "sg_hidden",
                "Lets players hide the wooden board so only the letters remain, moved back against the wall. A hidden sign shows up only to someone holding the hammer and aiming at it (then E edits it and the hammer can remove it).");
            SignMaxSize = Int("110 - Signs", "MaxTextSize", 300, 100, 1000, "sg_max_size", "%",
                "Biggest letter size players may choose. 100% = vanilla size. Default 300%.");
            SignMaxChars = Int("110 - Signs", "MaxCharacters", 0, 0, 500, "sg_max_chars", "",
                "Maximum characters per sign. 0 = vanilla limit.");
            // "111 - Sea" is a world section, so the serpent settings and boat speeds are world
            // rules. Serpent spawn starts at 100, so it can only raise spawns.
            SerpentSpawnPercent = Int("111 - Sea", "SerpentSpawnPercent", 100,
                100, 1000, "sea_serpents", "%", "How many Sea Serpents the ocean spawns. 100% = vanilla. 200% = twice as often, twice the chance and up to twice as many around; up to 1000%. Serpents still appear only in deep ocean.");
            SerpentsByDay = Bool("111 - Sea", "SerpentsAlsoByDay", false, "sea_serpents_day",
                "Sea Serpents may also appear during the day (vanilla: mostly at night or in storms). Off keeps vanilla behavior.");
            BoatRaft = Int("111 - Sea", "SpeedRaft", 100, 100, 1000, "boat_raft", "%",
                "Speed of the Raft (sail and paddles). 100% = vanilla.");
            BoatKarve = Int("111 - Sea", "SpeedKarve", 100, 100, 1000, "boat_karve", "%",
                "Speed of the Karve. 100% = vanilla.");
            BoatLongship = Int("111 - Sea", "SpeedLongship", 100, 100, 1000, "boat_longship", "%",
                "Speed of the Longship. 100% = vanilla.");
            BoatDrakkar = Int("111 - Sea", "SpeedDrakkar", 100, 100, 1000, "boat_drakkar", "%",
                "Speed of the Drakkar (Ashlands). 100% = vanilla.");
            BoatOther = Int("111 - Sea", "SpeedOtherBoats", 100, 100, 1000, "boat_other", "%",
                "Speed of boats added by other mods. 100% = vanilla.");

            // 112 - Skills: per-skill gain percentage, loss share on death and a protected level.
            // With CustomSkills off nothing changes (server difficulty / world modifiers keep applying).
            SkillsCustom = Bool("112 - Skills", "CustomSkills", false, "sk_enabled",
                "Turns on the skill rules below: experience gain per skill, loss on death and protected level. Off keeps vanilla behavior (including world modifiers).");
            SkillDeathLoss = Int("112 - Skills", "DeathLossPercent", 5, 0, 100, "sk_death_loss", "%",
                "Percentage of each skill level lost when the player dies (the game's normal difficulty uses 5%). 0% = skills never drop. Replaces the world modifier while custom skills are on.");
            SkillLossFloor = Int("112 - Skills", "ProtectedLevel", 0, 0, 100, "sk_floor", "",
                "Dying never takes a skill below this level. Skills already at or below it are not lowered. 0 = no protection.");
            // Fills SkillRules.Types first. The loop below binds two entries for each skill type
            // taken from it, so this call has to come before the loop.
            SkillRules.CollectTypes();
            // Both maps are emptied before refilling, so they hold exactly the types collected on
            // this run.
            SkillRules.Gain.Clear();
            SkillRules.Loss.Clear();
            foreach (Skills.SkillType t in SkillRules.Types)
            {
                // The enum name serves both as part of the config key and as text in the
                // description. Example: a type named Swords is bound as "112 -
                // Skills"/"Gain_Swords" and "112 - Skills"/"Loss_Swords".
                string key = t.ToString();
                // All gain entries share nameKey sk_gain and all loss entries share sk_loss, so
                // the panel label is the same for every skill and only the config key tells them
                // apart. Both ranges are 0-1000 with default 100.
                SkillRules.Gain[t] = Int("112 - Skills", "Gain_" + key, 100, 0, 1000, "sk_gain", "%",
                    "Experience gained in " + key + ". 100% = vanilla, 200% = twice as fast, 0% = never rises.");
                SkillRules.Loss[t] = Int("112 - Skills", "Loss_" + key, 100, 0, 1000, "sk_loss", "%",
                    "Share of the death loss for " + key + ". 100% = the general percentage, 50% = half of it, 0% = this skill never drops.");
            }

            // Boss-driven progression (server setting, synchronized; off by default).
            BgLock = Bool("118 - Bosses", "LockAllBosses", false, "bg_lock",
                "Master lock: no boss can be summoned, on any day, whatever the other settings say. The offering is refused and not consumed.");
            // Hands BossRules.Define a factory that takes an order and a name. Spaces are removed
            // from the name for the key, so order 2 and name "The Elder" would give
            // "UnlockDay_2_TheElder". Every such entry has range 0-9999, default 0 and the shared
            // nameKey bg_day.
            BossRules.Define((int order, string name) => Int("118 - Bosses",
                "UnlockDay_" + order.ToString() + "_" + name.Replace(" ", ""), 0, 0, 9999,
                "bg_day", "", "Game day from which " + name + " can be summoned (the day number the game shows). 0 = no day limit. The offering is refused and not consumed before that day."));
            BgPrevious = Bool("118 - Bosses", "RequirePreviousBossDefeated", false, "bg_previous",
                "A boss can only be summoned after ALL the bosses before it (Eikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader, Kall Fimbulbringer) have been defeated. Works together with the unlock days. Eikthyr is never affected.");
            BgPerPlayer = Bool("118 - Bosses", "PerPlayerProgress", false, "bg_perplayer",
                "Whose kills count for the boss order, the portal ores, the dungeons and the mist. Off: a boss killed by anyone counts for everybody. On: each player only counts the bosses they took part in killing in this world (hit it, or were within 40 m when it died).");
            BgPortal = Bool("118 - Bosses", "PortalItemsRequireBossKill", false, "bg_portal",
                "The ores and metals the game blocks from portals are released biome by biome once the boss of that biome is dead (Hildir's chests: the miniboss of the chest and the boss of its biome). Off keeps vanilla behavior.");
            BgPortalAll = Bool("118 - Bosses", "AllItemsThroughPortals", false, "bg_portal_all",
                "Every item can go through portals, including the ores and metals the game blocks (no boss needed). Overrides the option above while on. Off keeps vanilla behavior (or the boss rule above).");
            BgDungeons = Bool("118 - Bosses", "DungeonsRequirePreviousBoss", false, "bg_dungeons",
                "A dungeon can only be entered once the boss of the PREVIOUS biome is dead (the biome where the entrance stands). Leaving is never blocked. Follows personal progress.");
            BgPeaceful = Bool("118 - Bosses", "PeacefulBiomeAfterBoss", false, "bg_peaceful",
                "Once the boss of a biome is dead in the world, the creatures of that biome ignore players until a player hits one (only that one becomes hostile again, for good). Bosses, the ocean, tamed creatures and summons are never affected.");
            BgMist = Bool("118 - Bosses", "ClearMistAfterQueen", false, "bg_mist",
                "The Mistlands mist disappears once The Queen is defeated (in the world, or by the player with personal progress). Off brings it back.");
            // Range 0-120 with default 0. The unit "min" is passed before the description.
            BgDespawnMinutes = Int("118 - Bosses", "AbandonedBossMinutes", 0, 0, 120, "bg_despawn",
                "min", "A summoned boss gets a timer of this many minutes. When it ends and no player is within 300 m the boss is removed; if someone is near, the timer starts again. Killing the boss drops the timer. Only bosses summoned after a change use the new value. 0 = off.");
            BgSwampWeather = Bool("118 - Bosses", "SwampClearsAfterBonemass", false, "bg_swamp_weather",
                "Once Bonemass is defeated the Swamp stops raining and gets dry weather. Follows personal progress.");
            BgNorthWeather = Bool("118 - Bosses", "DeepNorthCalmsAfterKall", false, "bg_north_weather",
                "Once Kall Fimbulbringer is defeated the Deep North stops snowing: calm weather without freezing blizzards. Follows personal progress.");
            MgAdminManage = Bool("120 - Management", "MasterManagesAdmins", false, "mg_admin_manage",
                "Lets the admin master (the first ID of adminlist.txt) add and remove admins in the panel. Only the master can change this option. Off: admins are only changed in adminlist.txt.");
            MgModCheck = Bool("120 - Management", "RequireSameMods", false, "mg_mod_check",
                "Every player must run the same mods as the server, with exactly the same versions (optional mods excepted). Players who differ are disconnected and see in the main menu exactly what is missing, different or extra. Requires Ultimate QOL on every player.");
            MgPatcherCheck = Bool("120 - Management", "BlockUnknownPatchers", false, "mg_patcher_check",
                "Players may only have the BepInEx patchers (BepInEx/patchers) the server also has, with the same versions.");
            // Both mod lists are raw text with empty defaults; they sit in "120 - Management", a
            // world section.
            MgOptionalMods = Text("120 - Management", "OptionalMods", "", "mg_optional_mods",
                "GUIDs of server mods that players may or may not have (separated by ;). Edited on the Mods page.");
            MgAdminMods = Text("120 - Management", "AdminOnlyMods", "", "mg_admin_mods",
                "GUIDs of mods only admins (adminlist.txt) and the host may use (separated by ;). Other players who have one are disconnected.");
            // 123 - Connection (Steamworks traffic).
            NetCapacity = Bool("123 - Connection", "AdaptiveSendCapacity", false, "cn_capacity",
                "Adaptive send capacity (Steamworks only, decided for each connection on its own). The game sends at a fixed 150 KB/s and queues at most 10 KB of world data per player. On: every connection starts with up to 256 KB/s and a world-data queue sized for it; a connection that shows packet loss or a growing queue is lowered step by step (below the game's value if needed, so a weak link gets less data at once instead of falling behind), and recovers slowly when it is good again. A connection that really needs more is raised up to 512 KB/s. Nothing is needed on the other players. Off keeps vanilla behavior.");
            NetCompress = Bool("123 - Connection", "WorldDataCompression", false, "cn_compress",
                "Compresses the world synchronization data between two machines that both run this mod on Steamworks (PlayFab already compresses by itself). Negotiated first: a player without the mod keeps the normal messages. Cuts a large part of that traffic for a small CPU cost. Off keeps vanilla behavior.");
            NetMonsters = Bool("123 - Connection", "SmartMonsterManagement", false, "cn_mon",
                "When the player who owns nearby monsters is in trouble for 10 s (bad connection, or their game under about 25 FPS or hitching), the monsters go to a nearby player who is clearly better (health 0.8+, at least 0.3 better, within 48 m, at most 15 monsters). Health = worst of connection and performance (players with the mod report their FPS; others are judged by connection only). Never bosses or tamed animals; a monster changes owner at most once every 30 s. Off keeps vanilla behavior.");

            // Service settings for base wards, admin free camera and tree regrowth.
            WardSystem = Bool("125 - Wards", "WardSystem", false, "wd_enabled",
                "Off: vanilla wards. On: the wards of this mod: the admin chooses the allowed shapes and the size limits, each owner chooses shape and size in the ward panel (Alt + E), only the owner adds and removes permitted players (nobody adds themselves any more), permitted players can turn it on and off, items of other players are protected (chests, carts, ships, stations, item stands, crops, items on the ground, pieces), a limit of wards per player, wards are never placed in dungeons and never overlap a ward of another owner. Admins remove any ward with the hammer.");
            WardAllowCircle = Bool("125 - Wards", "AllowCircle", true, "wd_circle",
                "Owners may give their ward a circle area (the vanilla shape).");
            WardAllowSquare = Bool("125 - Wards", "AllowSquare", true, "wd_square",
                "Owners may give their ward a square area. It turns with the ward when it is built.");
            WardAllowRect = Bool("125 - Wards", "AllowRectangle", true, "wd_rect",
                "Owners may give their ward a rectangle area (width and length chosen separately). It turns with the ward when it is built.");
            WardMinSize = Int("125 - Wards", "MinimumSize", 8, 1, 100, "wd_min", "m",
                "Smallest reach an owner can choose: distance from the ward to the edge of its area (circle: radius; square and rectangle: half of the side). Default 8.");
            WardMaxSize = Int("125 - Wards", "MaximumSize", 32, 1, 100, "wd_max", "m",
                "Largest reach an owner can choose (vanilla ward: 32). Lowering it shrinks the wards that were bigger at once. Default 32.");
            WardVisible = Bool("125 - Wards", "ShowArea", true, "wd_visible",
                "On: the edge of the area is drawn on the ground while looking at the ward, and the shield flashes when someone without permission tries something. Off: nothing is shown, the protection works the same.");
            WardLimit = Int("125 - Wards", "WardsPerPlayer", 1, 0, 50, "wd_limit", "",
                "How many wards each player may have in the world. 0 = no limit. Wards that already exist are kept; only new ones are refused. Admins have no limit. Default 1.");
            WardAdminBypass = Bool("125 - Wards", "AdminsIgnoreWards", false, "wd_admin_pass",
                "On: admins open chests and doors and use everything inside any ward as if they were permitted. Off: admins follow the wards like everybody (they can still remove a ward with the hammer).");
            WardSanctuary = Bool("125 - Wards", "Sanctuary", false, "wd_sanct",
                "A ward can become a sanctuary: nobody gets hurt inside (no PvP either), monsters do not enter, do not spawn and ignore the players and tamed animals inside, and nobody inside can hurt a monster outside. Players without permission cannot enter and are put outside if they arrive by portal or log in inside. Bosses ignore all of this, and a living boss within 200 m switches the sanctuary off until about 10 s after it dies or leaves (a sanctuary is never a safe spot to fight a boss from). Needs a bed and a workbench inside the area and the minimum time below.");
            WardSanctuaryMinutes = Int("125 - Wards", "SanctuaryMinutes", 60, 1, 1440, "wd_sanct_min", "min",
                "How long a ward must exist, with a bed and a workbench inside its area, before it becomes a sanctuary. The ward checks every 30 minutes.");
            FreecamEnabled = Bool("126 - Admin camera", "FreeCamera", false, "fc_enabled",
                "Admins can switch to a free camera with the key below, to record fights: the camera flies freely, the character becomes invisible to everyone (body, name, health bar and map marker), takes no damage, does not get hungry and monsters ignore it, and every HUD disappears. The key again returns the character to where it was.");
            FreecamKey = Key("126 - Admin camera", "FreeCameraKey", "F10", KeyCode.F10, "fc_key",
                "Key that turns the admin free camera on and off. Default: F10.");

            // 130 Build camera. Server setting (with its own allowed range); the key is
            // personal to each player.
            BuildCamEnabled = Bool("130 - Build camera", "BuildCamera", false, "bc_enabled",
                "Players can detach the camera to place buildings from a distance, only with the hammer in hand and only while standing inside an active sanctuary. The character stays where it is, visible and vulnerable, and cannot move at all (auto-run included); attacking, using items and eating are blocked while the camera is out, and the camera leaves automatically on damage, when an enemy gets close, when the sanctuary switches off (a boss nearby) or when the hammer is put away. Esc, the game menu and the settings panel close it too. The server also checks the sanctuary. Needs Wards and Sanctuary on. Default: off.");
            BuildCamKey = Key("130 - Build camera", "BuildCameraKey", "F8", KeyCode.F8, "bc_key",
                "Key that sends the camera out and brings it back. Default: F8.");
            // The build camera key is personal. Section 130 is a world section, so WorldRule comes
            // out true, but LocalOnly makes ApplyServerValue refuse server values for it.
            BuildCamKey.LocalOnly = true;
            BuildCamRadius = Int("130 - Build camera", "MaxDistance", 25, 5, 60, "bc_radius", "m",
                "How far the camera may go from the character (never outside the sanctuary area either). Default: 25 m. Range: 5 to 60 m.");
            BuildCamEnemyRadius = Int("130 - Build camera", "EnemyDistance", 40, 10, 100, "bc_enemy", "m",
                "The camera cannot be used, and leaves by itself, when a hostile creature (or a player with PvP on) is closer than this to the character. Default: 40 m. Range: 10 to 100 m.");
            BuildCamCombatSeconds = Int("130 - Build camera", "CombatLockSeconds", 30, 5, 300, "bc_combat", "s",
                "After the player was hit or attacked, the camera stays unavailable for this long. Default: 30 s. Range: 5 to 300 s.");
            BuildCamCooldown = Int("130 - Build camera", "CooldownSeconds", 10, 0, 300, "bc_cooldown", "s",
                "Wait after the camera was closed before it can be used again. Default: 10 s. Range: 0 to 300 s (0 = no wait).");
            BuildCamHideEnemies = Bool("130 - Build camera", "HideEnemyInfo", true, "bc_hide",
                "While the camera is out, the names and health bars of creatures are hidden, so the camera is not a scouting tool. Default: on.");

            TreeRegrow = Bool("131 - Trees", "TreeRegrowth", false, "tr_regrow",
                "A tree that was cut down and whose stump is left standing grows back on that spot: 10 minutes after the cut the stump becomes the sapling of that tree, which then grows like any planted sapling (the game's own time and rules). Where a sapling would have no room to grow (dense forest), or the tree has no sapling in the game, the tree comes back grown after the sapling's normal time (1 hour for trees without a sapling). Cut the stump down before it changes and the tree never grows back. Only happens while the area is loaded (like plants), and not while a building or a creature is in the way. Default: off.");

            // Dungeons can be generated with their own room counts.
            DgEnabled = Bool("136 - Dungeons", "CustomRoomCount", false, "dg_enabled",
                "On: every dungeon built from rooms (burial chambers, sunken crypts, caves, mines...) gets a number of rooms between the minimum and maximum below. Off: the game's own numbers. Camps are never changed. Only dungeons not generated yet are affected: the game builds a dungeon once, when a player first loads its area (getting close is enough, going in is not needed), and saves it in the world, so dungeons already generated keep their rooms, even with this option on. All players must use the same numbers: they are synchronized. Default: off.");
            // Global room bounds: the minimum takes 10-150 and the maximum 10-500. The per-dungeon
            // pairs below also accept 0, which their descriptions define as falling back to these.
            DgMin = Int("136 - Dungeons", "MinRooms", 20, 10, 150, "dg_min", "",
                "Fewest rooms a dungeon may get. Needs the option above. Default: 20. Range: 10 to 150.");
            DgMax = Int("136 - Dungeons", "MaxRooms", 40, 10, 500, "dg_max", "",
                "Most rooms a dungeon may get. Never below the minimum. Dungeons stop growing when the space they have is full, so very high numbers only slow the generation down. Needs the option above. Default: 40. Range: 10 to 500.");
            DgBurialMin = Int("136 - Dungeons", "BurialChambersMinRooms", 0, 0, 150, "dg_burial_min", "",
                "Fewest rooms of Burial Chambers (Black Forest). 0 = use the general minimum. Range: 0 to 150.");
            DgBurialMax = Int("136 - Dungeons", "BurialChambersMaxRooms", 0, 0, 500, "dg_burial_max", "",
                "Most rooms of Burial Chambers (Black Forest). 0 = use the general maximum. Range: 0 to 500.");
            DgSunkenMin = Int("136 - Dungeons", "SunkenCryptsMinRooms", 0, 0, 150, "dg_sunken_min", "",
                "Fewest rooms of Sunken Crypts (Swamp). 0 = use the general minimum. Range: 0 to 150.");
            DgSunkenMax = Int("136 - Dungeons", "SunkenCryptsMaxRooms", 0, 0, 500, "dg_sunken_max", "",
                "Most rooms of Sunken Crypts (Swamp). 0 = use the general maximum. Range: 0 to 500.");
            DgCaveMin = Int("136 - Dungeons", "FrostCavesMinRooms", 0, 0, 150, "dg_cave_min", "",
                "Fewest rooms of Frost Caves (Mountain). 0 = use the general minimum. Range: 0 to 150.");
            DgCaveMax = Int("136 - Dungeons", "FrostCavesMaxRooms", 0, 0, 500, "dg_cave_max", "",
                "Most rooms of Frost Caves (Mountain). 0 = use the general maximum. Range: 0 to 500.");
            DgMineMin = Int("136 - Dungeons", "InfestedMinesMinRooms", 0, 0, 150, "dg_mine_min", "",
                "Fewest rooms of Infested Mines (Mistlands). 0 = use the general minimum. Range: 0 to 150.");
            DgMineMax = Int("136 - Dungeons", "InfestedMinesMaxRooms", 0, 0, 500, "dg_mine_max", "",
                "Most rooms of Infested Mines (Mistlands). 0 = use the general maximum. Range: 0 to 500.");
            DgQueenMin = Int("136 - Dungeons", "InfestedCitadelMinRooms", 0, 0, 150, "dg_queen_min", "",
                "Fewest rooms of the Infested Citadel (Queen) (Mistlands). 0 = use the general minimum. Range: 0 to 150.");
            DgQueenMax = Int("136 - Dungeons", "InfestedCitadelMaxRooms", 0, 0, 500, "dg_queen_max", "",
                "Most rooms of the Infested Citadel (Queen) (Mistlands). 0 = use the general maximum. Range: 0 to 500.");
            DgHoleMin = Int("136 - Dungeons", "WindingTunnelsMinRooms", 0, 0, 150, "dg_hole_min", "",
                "Fewest rooms of Winding Tunnels (Deep North). 0 = use the general minimum. Range: 0 to 150.");
            DgHoleMax = Int("136 - Dungeons", "WindingTunnelsMaxRooms", 0, 0, 500, "dg_hole_max", "",
                "Most rooms of Winding Tunnels (Deep North). 0 = use the general maximum. Range: 0 to 500.");
            DgMorkMin = Int("136 - Dungeons", "MorkhallaMinRooms", 0, 0, 150, "dg_mork_min", "",
                "Fewest rooms of Mörkhalla (Deep North). 0 = use the general minimum. Range: 0 to 150.");
            DgMorkMax = Int("136 - Dungeons", "MorkhallaMaxRooms", 0, 0, 500, "dg_mork_max", "",
                "Most rooms of Mörkhalla (Deep North). 0 = use the general maximum. Range: 0 to 500.");

            // Dungeons are reset to their pristine layout after a number of game days.
            DgrEnabled = Bool("137 - Dungeon reset", "ResetDungeons", false, "dgr_enabled",
                "On: the inside of every dungeon is built again (new loot, creatures and doors; the layout stays the same only if the room numbers have not changed since the dungeon was built) every so many game days. Off: dungeons never reset, like vanilla. The entrance, the terrain and everything built outside stay as they are. Each dungeon has its own timer, which starts the first time the mod sees it. A dungeon is only reset while no player is inside it, by the game that owns it and stands near its entrance. Needs the mod on the server too. Default: off.");
            // Reset interval of 1-365 game days. The per-dungeon values below accept 0, described
            // as using this general value.
            DgrDays = Int("137 - Dungeon reset", "ResetEveryDays", 30, 1, 365, "dgr_days", "",
                "Game days between two resets of a dungeon. Needs the option above. Default: 30. Range: 1 to 365.");
            DgrBurialDays = Int("137 - Dungeon reset", "BurialChambersDays", 0, 0, 365, "dgr_burial", "",
                "Game days between two resets of Burial Chambers (Black Forest). 0 = use the general days. Range: 0 to 365.");
            DgrSunkenDays = Int("137 - Dungeon reset", "SunkenCryptsDays", 0, 0, 365, "dgr_sunken", "",
                "Game days between two resets of Sunken Crypts (Swamp). 0 = use the general days. Range: 0 to 365.");
            DgrCaveDays = Int("137 - Dungeon reset", "FrostCavesDays", 0, 0, 365, "dgr_cave", "",
                "Game days between two resets of Frost Caves (Mountain). 0 = use the general days. Range: 0 to 365.");
            DgrMineDays = Int("137 - Dungeon reset", "InfestedMinesDays", 0, 0, 365, "dgr_mine", "",
                "Game days between two resets of Infested Mines (Mistlands). 0 = use the general days. Range: 0 to 365.");
            DgrQueenDays = Int("137 - Dungeon reset", "InfestedCitadelDays", 0, 0, 365, "dgr_queen", "",
                "Game days between two resets of the Infested Citadel (Queen) (Mistlands). 0 = use the general days. Range: 0 to 365.");
            DgrHoleDays = Int("137 - Dungeon reset", "WindingTunnelsDays", 0, 0, 365, "dgr_hole", "",
                "Game days between two resets of Winding Tunnels (Deep North). 0 = use the general days. Range: 0 to 365.");
            DgrMorkDays = Int("137 - Dungeon reset", "MorkhallaDays", 0, 0, 365, "dgr_mork", "",
                "Game days between two resets of Mörkhalla (Deep North). 0 = use the general days. Range: 0 to 365.");
            DgrKeepBuilds = Bool("137 - Dungeon reset", "KeepWhenPlayerBuilt", true, "dgr_keep",
                "On: a dungeon is not reset while something a player built or a tombstone is inside it (it is tried again later). Off: only a player standing inside stops the reset, and anything built inside is lost. Default: on.");

            // 132 - Console.
            DevAllCommands = Bool("132 - Console", "AllDevCommandsForAdmins", false, "dv_all",
                "Administrators on the server admin list (adminlist.txt) can use every devcommands command on this server, like in a local game. Nobody else is affected. Commands that only exist on the server run on the admin's own game: see the README for the limits. Default: off.");

            // 124 - Station panel: the admin rule is a server setting, the key is personal.
            PiecePanelAdminOnly = Bool("124 - Station panel", "OnlyAdminsConfigurePieces", false, "pp_admin_only",
                "On: only admins change the automation panel of each station or device (on/off, accepted items, production limits); other players can open it to look. Off: any player with access to the area (ward) can change it.");
            // "124 - Station panel" does contain " - Station ", but neither
            // OnlyAdminsConfigurePieces nor PanelModifier is in WorldStationKeys, so both settings
            // stay client-side. The key is also LocalOnly.
            PiecePanelKey = Key("124 - Station panel", "PanelModifier", "LeftAlt", KeyCode.LeftAlt, "pp_key",
                "Modifier + E (the use key) on a station or device whose automation is on opens its automation panel: turn the automation of that one piece off, choose which items it accepts and set a production limit. Personal: each player keeps their own key, it is never synchronized. Default: LeftAlt.");
            PiecePanelKey.LocalOnly = true;

            // 119 - Creature infusions.
            CiEnabled = Bool("119 - Creature infusions", "CreatureInfusions", false, "ci_enabled",
                "Creatures may spawn with a trait (colored stars) and/or an elemental infusion (glow and elemental hits). Rolled once per creature by its owner and saved in the world. Off keeps vanilla behavior (rolled creatures act normal again).");
            // "119 - Creature infusions" is a world section. Chances are whole percents from 0 to
            // 100.
            CiTraitChance = Int("119 - Creature infusions", "TraitChance", 10, 0, 100, "ci_trait_chance", "%",
                "Chance for a creature to get a trait when it first appears.");
            CiInfusionChance = Int("119 - Creature infusions", "InfusionChance", 5, 0, 100, "ci_inf_chance", "%",
                "Chance for a creature to get an elemental infusion when it first appears.");
            CiStarBonus = Int("119 - Creature infusions", "ExtraChancePerStar", 5, 0, 50, "ci_star_bonus", "%",
                "Extra chance (both rolls) for each star the creature has.");
            CiBosses = Bool("119 - Creature infusions", "AllowBosses", false, "ci_bosses",
                "Bosses can also get traits and infusions (never the splitting trait).");
            CiTraitPower = Int("119 - Creature infusions", "TraitPower", 100, 25, 300, "ci_trait_power", "%",
                "Strength of every trait. 100% = standard values (see each trait).");
            CiInfusionPower = Int("119 - Creature infusions", "InfusionPower", 100, 25, 300, "ci_inf_power", "%",
                "Strength of the infusions. 100% = hits gain 35% of their damage as the element and the creature takes half damage from its own element.");
            CiHealthBonus = Int("119 - Creature infusions", "HealthBonus", 25, 0, 300, "ci_health", "%",
                "Extra health of creatures with a trait or an infusion.");
            CiLootBonus = Int("119 - Creature infusions", "LootBonus", 50, 0, 300, "ci_loot", "%",
                "Extra loot of creatures with a trait or an infusion (trophies excluded). Creatures born from a split drop nothing.");
            CiNameTag = Bool("119 - Creature infusions", "NameTags", true, "ci_name",
                "Shows the trait and the infusion, colored, next to the creature's name.");
            CiStarColors = Bool("119 - Creature infusions", "ColoredStars", true, "ci_stars",
                "The level stars take the color of the trait (or of the infusion when there is no trait).");
            CiGlow = Bool("119 - Creature infusions", "InfusionGlow", true, "ci_glow",
                "Infused creatures glow with the color of their element.");
            // Index 0 is null and the loop starts at 1, so trait i is stored at CiTraits[i] with
            // key Trait_<name> and nameKey ci_t<i>. For example, CiTraits[5] is Trait_Splitting
            // with nameKey ci_t5.
            string[] traits = { null, "Aggressive", "Quick", "Regenerating", "Vigilant", "Splitting", "Armored", "Vampiric" };
            for (int i = 1; i < traits.Length; i++)
                CiTraits[i] = Bool("119 - Creature infusions", "Trait_" + traits[i], true, "ci_t" + i.ToString(),
                    "The " + traits[i] + " trait can appear.");
            // Elements follow the same scheme: CiElements[1] is Infusion_Fire with ci_e1, up to
            // CiElements[6], which is Infusion_Chaos with ci_e6. Arrays of size 8 and 7 leave
            // exactly index 0 unused.
            string[] elements = { null, "Fire", "Frost", "Lightning", "Poison", "Spirit", "Chaos" };
            for (int i = 1; i < elements.Length; i++)
                CiElements[i] = Bool("119 - Creature infusions", "Infusion_" + elements[i], true, "ci_e" + i.ToString(),
                    "The " + elements[i] + " infusion can appear.");

            // 116 - Structures.
            SiNoWear = Bool("116 - Structures", "NoWeatherWear", false, "si_nowear",
                "Pieces built by players no longer wear out from rain, water, snow, ash, lava or events. Pieces without support still collapse. Off keeps vanilla behavior.");
            SiNoCollapse = Bool("116 - Structures", "NoCollapse", false, "si_nocollapse",
                "Pieces built by players never collapse for lack of support (structural integrity off). Their support is then not calculated at all, which lightens the game of whoever owns a big base. Off keeps vanilla behavior.");
            SiNoCreature = Bool("116 - Structures", "NoCreatureDamage", false, "si_nocreature",
                "Pieces built by players take no damage from creatures and bosses. Off keeps vanilla behavior.");
            SiNoPlayer = Bool("116 - Structures", "NoPlayerDamage", false, "si_noplayer",
                "Pieces built by players take no damage from players' weapons and tools (the hammer can still remove them). Off keeps vanilla behavior.");
            SiNoHeightLimit = Bool("116 - Structures", "NoHeightLimit", false, "si_noheight",
                "Pieces built by players no longer lose support as they go up: a tower can be as tall as you like as long as it is connected to the ground. Spans to the sides are still limited by the support of each material. Off keeps vanilla behavior.");
            // Cleared before filling so the list holds one pair per material from this run.
            SiSupport.Clear();
            // Enum.GetValues yields every declared material, so a material added to the enum gets
            // its own Support_<Name> entry without changes here.
            foreach (WearNTear.MaterialType material in Enum.GetValues(typeof(WearNTear.MaterialType)))
            {
                string materialName = material.ToString();
                // Bound directly rather than through Int, so each material gets its own nameKey
                // (si_sup_ plus the lowercase name) while all share the help key si_support_help.
                // The range is 50-500 and the default 100.
                ConfigEntry<int> supportEntry = _file.Bind("116 - Structures", "Support_" + materialName, 100,
                    Desc("Maximum support of player-built " + materialName + " pieces. 100% = vanilla; higher = longer spans and taller buildings before pieces turn red and fall.", new AcceptableValueRange<int>(50, 500)));
                SiSupport.Add(new KeyValuePair<WearNTear.MaterialType, IntSetting>(material,
                    Register(new IntSetting(supportEntry, "si_sup_" + materialName.ToLowerInvariant(), "si_support_help", "%"))));
            }

            // 117 - Advanced building.
            AbEnabled = Bool("117 - Advanced building", "AdvancedBuilding", false, "ab_enabled",
                "Freeze the build ghost with a key and move or rotate it precisely with the keyboard; also changes the mouse wheel rotation step. Off keeps vanilla behavior.");
            AbKey = Key("117 - Advanced building", "FreezeKey", "Insert", KeyCode.Insert, "ab_key",
                "Key that freezes the build ghost where it is (and releases it again).");
            AbMoveStep = Float("117 - Advanced building", "MoveStep", 0.1f, 0.01f, 2f, "ab_move", "m",
                "Distance of one move of the frozen ghost. Hold Ctrl for 1/10, Shift for 10x.");
            AbRotStep = Float("117 - Advanced building", "RotateStep", 5f, 0.5f, 90f, "ab_rot", "°",
                "Angle of one rotation of the frozen ghost. Hold Ctrl for 1/10, Shift for 10x.");
            AbWheelStep = Float("117 - Advanced building", "WheelRotationStep", 22.5f, 1f, 90f, "ab_wheel", "°",
                "Rotation of one mouse wheel step while building. 22.5 = vanilla.");
            AbGrid = Float("117 - Advanced building", "GridSize", 0f, 0f, 4f, "ab_grid", "m",
                "When the ghost is frozen, its position is aligned to a world grid of this size. 0 = no grid.");

            // 115 - Difficulty.
            DifficultyCustom = Bool("115 - Difficulty", "CustomDifficulty", false, "df_enabled",
                "Turns on the difficulty values below. They multiply the world's own settings (world modifiers), so 100% always means 'as the world is'. Off keeps vanilla behavior.");
            DfEnemyHealth = Int("115 - Difficulty", "EnemyHealth", 100, 10, 1000, "df_enemy_hp", "%",
                "Health of creatures (not bosses, not tamed animals). Applied when a creature spawns or is at full health. 100% = vanilla.");
            DfBossHealth = Int("115 - Difficulty", "BossHealth", 100, 10, 1000, "df_boss_hp", "%",
                "Health of bosses. Applied when the boss spawns or is at full health. 100% = vanilla.");
            DfEnemyDamage = Int("115 - Difficulty", "EnemyDamage", 100, 0, 1000, "df_enemy_dmg", "%",
                "Damage dealt by creatures (bosses have their own value). 100% = vanilla, 0% = harmless.");
            DfBossDamage = Int("115 - Difficulty", "BossDamage", 100, 0, 1000, "df_boss_dmg", "%",
                "Damage dealt by bosses. 100% = vanilla, 0% = harmless.");
            DfPlayerDamage = Int("115 - Difficulty", "PlayerDamage", 100, 10, 1000, "df_player_dmg", "%",
                "Damage dealt by players. 100% = vanilla.");
            DfStars = Int("115 - Difficulty", "StarChancePerStar", 10, 0, 100, "df_stars", "%",
                "Chance of each star: the game rolls the stars one at a time and stops at the first miss. 10% = normal game, 0% = never with stars, 100% = always the most stars allowed. Not used when the world level option is on (the game ignores it there).");
            DfLoot = Int("115 - Difficulty", "LootAndResources", 100, 10, 1000, "df_loot", "%",
                "Amount of drops from creatures, trees, rocks, ore and pickables (the game's resource rate). 100% = vanilla.");
            DfRaids = Int("115 - Difficulty", "RaidFrequency", 100, 0, 1000, "df_raids", "%",
                "How often raids happen. 200% = twice as often, 50% = half, 0% = no raids. 100% = vanilla.");
            DfStamina = Int("115 - Difficulty", "StaminaUse", 100, 0, 500, "df_stamina", "%",
                "Stamina used by attacks, running, jumping and swimming. 100% = vanilla, 0% = free.");
            DfStaminaRegen = Int("115 - Difficulty", "StaminaRegen", 100, 10, 500, "df_stamina_regen", "%",
                "How fast stamina comes back. 100% = vanilla.");
            DfEitr = Int("115 - Difficulty", "EitrUse", 100, 0, 500, "df_eitr", "%",
                "Eitr used by magic. 100% = vanilla, 0% = free.");
            DfDurability = Int("115 - Difficulty", "DurabilityLoss", 100, 0, 500, "df_durability", "%",
                "Wear of tools, weapons and armor. 100% = vanilla, 0% = never wears out.");
            DfFood = Int("115 - Difficulty", "FoodDuration", 100, 10, 1000, "df_food", "%",
                "How long food lasts. 200% = twice as long. 100% = vanilla.");
            DfCarry = Int("115 - Difficulty", "CarryWeight", 100, 10, 1000, "df_carry", "%",
                "Maximum carry weight (after belts and effects). 100% = vanilla.");
            DfMpHealth = Int("115 - Difficulty", "MultiplayerHealth", 100, 0, 500, "df_mp_hp", "%",
                "Extra creature toughness per additional player nearby. 100% = vanilla, 0% = no extra toughness in groups.");
            DfMpDamage = Int("115 - Difficulty", "MultiplayerDamage", 100, 0, 500, "df_mp_dmg", "%",
                "Extra creature damage per additional player nearby. 100% = vanilla, 0% = no extra damage in groups.");
            DfMpMaxPlayers = Int("115 - Difficulty", "MultiplayerMaxPlayers", 0, 0, 10, "df_mp_max", "",
                "Maximum number of players counted for the group scaling. 0 = vanilla.");
            DfMpRange = Int("115 - Difficulty", "MultiplayerRange", 0, 0, 500, "df_mp_range", "m",
                "Distance in which other players count for the group scaling. 0 = vanilla.");
            DfMinStars = Int("115 - Difficulty", "CreatureMinStars", 0, 0, 10, "df_min_stars", "",
                "Minimum stars of every creature when it first appears (bosses not included). 0 = vanilla.");
            DfMaxStars = Int("115 - Difficulty", "CreatureMaxStars", 2, 0, 10, "df_max_stars", "",
                "Maximum stars of creatures. 2 = vanilla. Above 2, a creature that reached the game's own limit keeps rolling one more star at a time with the game's star chance.");
            DfBossMinStars = Int("115 - Difficulty", "BossMinStars", 0, 0, 10, "df_boss_min_stars", "",
                "Minimum stars of bosses when summoned. 0 = vanilla.");
            DfBossMaxStars = Int("115 - Difficulty", "BossMaxStars", 0, 0, 10, "df_boss_max_stars", "",
                "Maximum stars of bosses: above the minimum, each extra star is rolled with the game's star chance. 0 = vanilla.");
            DfSizePerStar = Int("115 - Difficulty", "CreatureSizePerStar", 0, 0, 50, "df_size_star", "%",
                "Creatures grow this much for each star. 0 = vanilla. Large values can get creatures stuck in doors, caves and dungeons.");
            DfBossSizePerStar = Int("115 - Difficulty", "BossSizePerStar", 0, 0, 50, "df_boss_size_star", "%",
                "Bosses grow this much for each star. 0 = vanilla. Large values can get bosses stuck in their arena.");

            // 121 - Stars.
            DfStarTable = Bool("121 - Stars", "UseStarTable", false, "df_table",
                "Uses the two tables below to decide how many stars creatures and bosses get (1 to 10 stars), instead of the star chance and the minimum/maximum stars. Needs the custom difficulty on. Creatures that already exist keep their stars.");
            // Rows 1 to 10 fill indices 1 to 10 of the 11-slot arrays; index 0 is never set.
            for (int r = 1; r <= 10; r++)
            {
                // Creature defaults are 9 for one star, 1 for two and 0 otherwise. The table then
                // sums to 10, so by its description the remaining 90 of 100 mean no star.
                int creatureDefault = r == 1 ? 9 : (r == 2 ? 1 : 0);
                ConfigEntry<int> creatureEntry = _file.Bind("121 - Stars", "Creature" + r.ToString() + "Stars", creatureDefault,
                    Desc("Chance (%) of a creature appearing with exactly " + r.ToString() + " star(s). What is left of 100% across the table = no star. The table total can never pass 100%.", new AcceptableValueRange<int>(0, 100)));
                // All ten creature rows share nameKey df_tc and all boss rows share df_tb. Only
                // the config keys Creature<N>Stars and Boss<N>Stars differ.
                DfCreatureStars[r] = Register(new IntSetting(creatureEntry, "df_tc", "df_tc_help", "%"));
                ConfigEntry<int> bossEntry = _file.Bind("121 - Stars", "Boss" + r.ToString() + "Stars", 0,
                    Desc("Chance (%) of a boss appearing with exactly " + r.ToString() + " star(s). What is left of 100% across the table = no star. The table total can never pass 100%.", new AcceptableValueRange<int>(0, 100)));
                DfBossStars[r] = Register(new IntSetting(bossEntry, "df_tb", "df_tb_help", "%"));
            }
            // The three scaling values are independent Ints. IncreaseEveryDays accepts 0, which
            // its description defines as off.
            DfScaleBossPct = Int("121 - Stars", "IncreasePerBossDefeated", 0, 0, 100, "df_scale_boss", "%",
                "Creature star chances grow this much (relative) for each boss defeated in the world. 10% with 3 bosses = chances x1.3. Bosses are not affected. 0 = off.");
            DfScaleDayPct = Int("121 - Stars", "IncreasePerDays", 0, 0, 100, "df_scale_day", "%",
                "Creature star chances grow this much (relative) every N days (next option). Adds to the boss increase. Bosses are not affected. 0 = off.");
            DfScaleDays = Int("121 - Stars", "IncreaseEveryDays", 0, 0, 500, "df_scale_days", "",
                "Number of days for each step of the increase above. 0 = off.");

            // 108 - Equipment sounds: one volume setting per sound, defined by the sound system.
            SoundSystem.Define((string id, string nameKey, int min, int max, string unit, string desc) =>
            {
                // SoundSystem.Define supplies an id, a translation key, a range, a unit and a text
                // for each volume. The entry is "<id>Volume" in "108 - Equipment sounds" with
                // default 100.
                ConfigEntry<int> volumeEntry = _file.Bind("108 - Equipment sounds", id + "Volume", 100, Desc(desc, new AcceptableValueRange<int>(min, max)));
                // Registered with the shared help key snd_help. Section 108 is not in
                // WorldSections, so volumes are not world rules.
                return Register(new IntSetting(volumeEntry, nameKey, "snd_help", unit));
            });

            // Subscribed last, after every entry is registered, so each edit the file raises can
            // find its setting in ByKey.
            file.SettingChanged += OnFileSettingChanged;
        }

        /// <summary>
        /// Creates one StationDef, binds its settings under one section and indexes it. Every
        /// station gets Automation and Range. The ore, fuel and output flags decide MaxOre, MaxFuel
        /// and the output trio, the Windmill adds IgnoreWind, and a game name adds OnlyInDeepNorth
        /// plus the game-name index.
        /// </summary>
        private static void AddStation(string id, string prefab, string nameKey, bool ore, bool fuel, bool output,
            string fixedSection = null, string gameName = null)
        {
            // HasOutput mirrors the output flag. MaxOre, MaxFuel and the output settings stay
            // unassigned when their flag is off.
            StationDef station = new StationDef { Id = id, Prefab = prefab, NameKey = nameKey, HasOutput = output, GameName = gameName };
            // Config sections keep the order of this code: 4 - ... for the first stations, fixed
            // numbers for the ones added later, so sections already in everybody's config files
            // keep their names.
            string section = (fixedSection ?? (4 + Stations.Count).ToString(CultureInfo.InvariantCulture)) + " - Station " + id;
            // Every station section uses the same key names and the same nameKey st_enabled. Only
            // the section keeps the entries apart in the file.
            station.Enabled = Bool(section, "Automation", false, "st_enabled",
                "Automatic input/output for this station type. Off keeps vanilla behavior.");
            // Range 0-100 with default 0, which its description defines as no automatic input.
            if (ore) station.MaxOre = Int(section, "MaxOre", 0, 0, 100, "st_max_ore", "",
                "0-100. 0 disables automatic input. The station is kept filled up to this amount from nearby containers.");
            if (fuel) station.MaxFuel = Int(section, "MaxFuel", 0, 0, 100, "st_max_fuel", "",
                "0-100. 0 disables automatic fuel. Fuel is refilled up to this amount when it drops to 10% of it (fixed).");
            station.Range = Float(section, "Range", 10f, 1f, 50f, "st_range", "m",
                "Distance (meters) in which this station looks for containers to take input/fuel from and store products into. Never searches the ground.");
            if (output)
            {
                station.StoreOutput = Bool(section, "StoreOutput", false, "st_store",
                    "Finished products go to a nearby container that already holds the same item first, then to any container with room. If none has room, the product drops normally.");
                // Range 1-200 percent. Per its description, time = vanilla x 100 / speed, so 200
                // halves the time and 50 doubles it.
                station.Speed = Int(section, "ProductionSpeed", 100, 1, 200, "st_speed", "%",
                    "100% = vanilla time. Effective time = vanilla x (100 / speed). Only time changes: never output, ore or fuel use.");
                station.ShowTime = Bool(section, "ShowProductionTime", false, "st_showtime",
                    "Shows the remaining time of the current cycle in the station's hover text. Information only.");
            }
            // Matched by id, so only the station registered as "Windmill" gets the wind setting.
            if (id == "Windmill")
            {
                station.IgnoreWind = Bool(section, "IgnoreWind", false, "st_ignore_wind",
                    "The windmill always works at the game's maximum power (1.0), ignoring wind and roof cover. Works even with automation off.");
                // Also published as Cfg.IgnoreWind, and both names refer to the same setting
                // object.
                IgnoreWind = station.IgnoreWind;
            }
            // Only stations given a game name get the Deep North rule and the game-name index; in
            // Initialize that is FrigidKiln alone.
            if (gameName != null)
            {
                station.OnlyDeepNorth = Bool(section, "OnlyInDeepNorth", false, "dn_only",
                    "When on, this station can only be built in the Deep North biome (the build ghost turns red elsewhere). Stations already built are never touched. Off keeps vanilla behavior.");
                StationByGameName[gameName] = station;
            }
            // Added after the section was computed, so Stations.Count above counted only earlier
            // stations.
            Stations.Add(station);
            // An empty prefab, as for Frigid's Kiln, is skipped here. ResolveGameNames adds it
            // once the prefab list is known.
            if (!string.IsNullOrEmpty(prefab)) StationByPrefab[prefab] = station;
        }

        // Tameable creatures usable by the automatic taming and by auto feeding.
        internal static readonly List<AnimalDef> Animals = new List<AnimalDef>(8);
        /// <summary>
        /// Prefabs that could be added as extra animals. DiscoverAnimals rebuilds the list and
        /// sorts it by title.
        /// </summary>
        internal static readonly List<AnimalCandidate> Candidates = new List<AnimalCandidate>(16);
        /// <summary>
        /// Maps a prefab name to its definition for both built-in and extra animals, and AddAnimal
        /// overwrites on a repeated prefab. DiscoverAnimals and SyncExtra use it to recognize
        /// prefabs that are already defined.
        /// </summary>
        private static readonly Dictionary<string, AnimalDef> AnimalByPrefab = new Dictionary<string, AnimalDef>(StringComparer.Ordinal);

        /// <summary>
        /// Builds an AnimalDef, binds its settings in one section and indexes it by prefab.
        /// Built-ins take the next counted section number, while every extra uses 90, so only the
        /// id keeps extra sections apart; that is why SyncExtra makes ids unique. Extras get Foods,
        /// and non-native extras also get AllowTaming and AllowBreeding. A young prefab adds
        /// GrowthSpeed, and canBreed adds the breeding group.
        /// </summary>
        private static AnimalDef AddAnimal(string id, string prefab, string nameKey, string icon, string young, bool isExtra, bool canBreed, bool native)
        {
            AnimalDef a = new AnimalDef { Id = id, Prefab = prefab, Young = young, NameKey = nameKey, IconPrefab = icon, Extra = isExtra, CanBreed = canBreed, Native = native };
            // Example: an extra with id Goat lands in "90 - Animal Goat". The built-in Wolf, added
            // after 7 stations, 8 devices and 1 animal, lands in "20 - Animal Wolf".
            string section = (isExtra ? 90 : 4 + Stations.Count + Devices.Count + Animals.Count).ToString(CultureInfo.InvariantCulture) + " - Animal " + id;
            // AllowTaming is bound only for extras whose prefab lacks Tameable.
            if (isExtra && !native) a.AllowTame = Bool(section, "AllowTaming", false, "an_allow_tame", "EXPERIMENTAL. This creature cannot be tamed in the vanilla game. When on (and at least one food is chosen) it can be tamed with that food. Creatures already in the world change after the world is reloaded.");
            if (isExtra) a.Foods = Text(section, "Foods", "", "an_foods", "Up to 3 food item prefab names (comma separated) this creature eats. Normally chosen with the panel. Empty = the creature's own food (vanilla).");
            a.Feed = Bool(section, "FeedFromContainers", false, "an_feed", "Tamed animals of this kind eat from nearby containers when their food is inside. Checked every 2 minutes (fixed), shortly before the animal would get hungry.");
            a.FeedRange = Float(section, "FeedRange", 20f, 1f, 50f, "an_feed_range", "m", "Distance (meters) around each animal in which containers are searched for its food. Default 20. Range 1-50.");
            a.TameSpeed = Int(section, "TamingSpeed", 100, 1, 500, "an_tame_speed", "%", "100% = vanilla. Effective taming time = vanilla x (100 / speed). Not used by creatures without AI (those are tamed by meals from containers).");
            a.FoodSpeed = Int(section, "FoodDuration", 100, 1, 500, "an_food_speed", "%", "100% = vanilla. How long one meal keeps the animal fed: vanilla x (speed / 100). Higher = hungry later.");
            // Bound only when a young prefab is known. Moose passes null, and an extra gets one
            // from its Procreation offspring.
            if (young != null) a.GrowSpeed = Int(section, "GrowthSpeed", 100, 1, 500, "an_grow_speed", "%", "100% = vanilla. Effective time for the young animal to grow up = vanilla x (100 / speed).");
            // Egg hatching applies only to the built-in Chicken and Asksvin.
            if (!isExtra && (id == "Chicken" || id == "Asksvin")) a.EggSpeed = Int(section, "EggHatchSpeed", 100, 1, 500, "an_egg_speed", "%", "100% = vanilla. Effective time for the egg to hatch = vanilla x (100 / speed).");
            if (isExtra && !native) a.AllowBreed = Bool(section, "AllowBreeding", false, "an_allow_breed", "EXPERIMENTAL. Tamed creatures of this kind may breed with each other (the baby is the same creature). Only used when taming is allowed.");
            // canBreed comes from the caller: Initialize passes true for all six built-ins, and
            // SyncExtra passes the IsCandidate result for extras.
            if (canBreed)
            {
                a.SkipPregnancy = Bool(section, "NoPregnancyTime", false, "an_skip_pregnancy", "Removes the pregnancy time: the baby is born at the next breeding update after the animal becomes pregnant.");
                a.NoCrowd = Bool(section, "NoCrowdProtection", false, "an_no_crowd", "Disables the game's rule that stops breeding when there are too many creatures close to the couple. Use the limits below instead.");
                a.MaxServer = Int(section, "MaxInServer", 0, 0, 1000, "an_max_server", "", "Maximum tamed animals of this kind (young included) in the whole world. 0 = no limit. Births wait while the limit is reached; nothing is removed.");
                a.MaxRange = Int(section, "MaxInRange", 0, 0, 200, "an_max_range", "", "Maximum tamed animals of this kind (young included) within the limit range of the couple. 0 = no limit. Births wait while the limit is reached.");
                a.LimitRange = Float(section, "LimitRange", 40f, 5f, 100f, "an_limit_range", "m", "Distance (meters) around the couple used by the per-range limit. Default 40. Range 5-100.");
            }
            // Indexed only after all bindings succeed. The prefab index is what AnimalFor,
            // AnimalAny, DiscoverAnimals and SyncExtra look up.
            Animals.Add(a);
            AnimalByPrefab[prefab] = a;
            return a;
        }

        // Display title of a creature prefab: the character's own title when there is one.
        private static string TitleOf(GameObject go)
        {
            // Starts from the prefab name and replaces it only with a localized Character.m_name
            // that does not begin with '$'. A leading '$' means the token was not translated, so a
            // Localize result of "$x_name" keeps the prefab name.
            string title = go.name;
            Character ch = go.GetComponent<Character>();
            if (ch != null && !string.IsNullOrEmpty(ch.m_name))
            {
                string localized = GameAccess.Localize(ch.m_name);
                if (!string.IsNullOrEmpty(localized) && localized[0] != '$') title = localized;
            }
            return title;
        }

        // A prefab usable as a tameable animal: a creature with the AI and network components and
        // no Player on it. Native = it already has Tameable; it can breed when it has Procreation
        // or is not native.
        private static bool IsCandidate(GameObject go, out bool canBreed, out bool native)
        {
            // Both outputs are reset first, so every early return leaves them false.
            canBreed = false;
            native = false;
            if (go == null) return false;
            Character ch = go.GetComponent<Character>();
            // Requires a Character component and rejects any object that also carries Player.
            if (ch == null || go.GetComponent<Player>() != null) return false;
            // A creature without BaseAI or ZNetView is not accepted.
            if (go.GetComponent<BaseAI>() == null || go.GetComponent<ZNetView>() == null) return false;
            native = go.GetComponent<Tameable>() != null;
            // Non-native creatures always report canBreed true. Examples: Tameable without
            // Procreation gives native true and canBreed false; no Tameable gives native false and
            // canBreed true.
            canBreed = go.GetComponent<Procreation>() != null || !native;
            return true;
        }

        // Fills Candidates from the registered prefabs (the built-in animals excepted), and turns on
        // the added ones that still exist.
        internal static void DiscoverAnimals(ZNetScene scene)
        {
            // Cleared even when the scene is missing. A null scene leaves the list empty while
            // SyncExtra and the panel refresh still run.
            Candidates.Clear();
            if (scene != null && scene.m_prefabs != null)
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject go = scene.m_prefabs[i];
                    bool breed, native;
                    if (!IsCandidate(go, out breed, out native)) continue;
                    AnimalDef added;
                    // A prefab that is already defined: built-ins are left out of the candidate
                    // list, and extras stay in it with their stored native and canBreed values
                    // instead of the ones just computed.
                    if (AnimalByPrefab.TryGetValue(go.name, out added))
                    {
                        if (!added.Extra) continue;
                        native = added.Native;
                        breed = added.CanBreed;
                    }
                    // NoAI is true when the prefab has no MonsterAI. It still has some BaseAI,
                    // since IsCandidate required one.
                    Candidates.Add(new AnimalCandidate { Prefab = go.name, Title = TitleOf(go), CanBreed = breed, Native = native, NoAI = go.GetComponent<MonsterAI>() == null });
                }
                // Sorted by display title with an ordinal, case-insensitive comparison; List.Sort
                // keeps no particular order among equal titles.
                Candidates.Sort((x, y) => string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase));
            }
            // Runs after the list is built so newly configured extras are created and activated
            // against the current prefabs.
            SyncExtra();
            UltimateQOL.ConfigPanel.MarkAnimalPagesDirty();
        }

        /// <summary>
        /// Splits comma-separated prefab names, trims them, drops empty and repeated ones (compared
        /// case-sensitively) and stops after 40. Example: " A, ,A,B" gives [A, B]. Null or empty
        /// input gives an empty list.
        /// </summary>
        internal static List<string> ExtraNames(string text)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(text)) return names;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length && names.Count < 40; i++)
            {
                string p = parts[i].Trim();
                if (p.Length > 0 && !names.Contains(p)) names.Add(p);
            }
            return names;
        }

        // Creates the configured animals whose prefab exists, and turns the added ones on or off
        // to match the configured list. Returns true when anything changed.
        internal static bool SyncExtra()
        {
            // Needs both the prefab scene and the AnimalExtra setting. Without either, nothing
            // changes and false is returned.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || AnimalExtra == null) return false;
            // Uses the setting's Effective value rather than reading the file entry directly.
            List<string> wanted = ExtraNames((string)AnimalExtra.Effective);
            bool changed = false, addedNew = false;
            // First pass: each existing extra is set Active exactly when its prefab is in the
            // list. Built-ins are skipped.
            for (int i = 0; i < Animals.Count; i++)
            {
                AnimalDef def = Animals[i];
                if (!def.Extra) continue;
                bool on = wanted.Contains(def.Prefab);
                if (def.Active != on) { def.Active = on; changed = true; }
            }
            // Second pass: listed names without a definition are created if the scene has the
            // prefab and IsCandidate accepts it. A name with no prefab fails IsCandidate, and
            // names of built-ins are skipped because they are already indexed.
            for (int i = 0; i < wanted.Count; i++)
            {
                AnimalDef exists;
                if (AnimalByPrefab.TryGetValue(wanted[i], out exists)) continue;
                GameObject go = scene.GetPrefab(wanted[i]);
                bool breed, native;
                if (!IsCandidate(go, out breed, out native)) continue;
                string id = SafeId(go.name);
                // Makes the id unique among all animals: if "Goat" is taken, Goat_2 is tried, then
                // Goat_3, and so on.
                for (int n = 2; IdTaken(id); n++) id = SafeId(go.name) + "_" + n.ToString(CultureInfo.InvariantCulture);
                Procreation p = go.GetComponent<Procreation>();
                // The extra is registered with its display title as name key, "Trophy" + prefab as
                // icon, and the offspring as young when Procreation has one. AddAnimal binds new
                // entries at this point, so All and ByKey grow.
                AnimalDef added = AddAnimal(id, go.name, TitleOf(go), "Trophy" + go.name, p != null && p.m_offspring != null ? p.m_offspring.name : null, true, breed, native);
                added.NoAI = go.GetComponent<MonsterAI>() == null;
                // Adds icon fallbacks from the prefab's drops and food items.
                FillIconAlt(added, go);
                changed = true;
                addedNew = true;
            }
            // Every extra, active or not, is applied to its prefab again on each call.
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Extra) AnimalSystem.ApplyPrefab(Animals[i]);
            // Only a newly created definition triggers SendHello; switching Active alone does not.
            if (addedNew) ConfigSync.SendHello();
            if (changed) UltimateQOL.ConfigPanel.MarkAnimalPagesDirty();
            // True if any Active flag moved or any animal was created.
            return changed;
        }

        // Extra (non native) animals: drop list and food list, read once from the character's
        // own components. Generic: knows nothing about any specific creature.
        private static void FillIconAlt(AnimalDef def, GameObject go)
        {
            // Adds drop prefab names first, then the food items' object names, to IconAlt,
            // skipping null entries. An exception ends the scan silently and keeps whatever was
            // added before it.
            try
            {
                CharacterDrop drop = go.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null)
                    for (int i = 0; i < drop.m_drops.Count; i++)
                        if (drop.m_drops[i] != null && drop.m_drops[i].m_prefab != null) def.IconAlt.Add(drop.m_drops[i].m_prefab.name);
                MonsterAI mai = go.GetComponent<MonsterAI>();
                if (mai != null && mai.m_consumeItems != null)
                    for (int i = 0; i < mai.m_consumeItems.Count; i++)
                        if (mai.m_consumeItems[i] != null) def.IconAlt.Add(mai.m_consumeItems[i].gameObject.name);
            }
            catch { }
        }

        /// <summary>
        /// Linear scan over the ids of every animal, built-in or extra.
        /// </summary>
        private static bool IdTaken(string id)
        {
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id) return true;
            return false;
        }

        /// <summary>
        /// Keeps letters, digits and underscores and turns any other character into '_', so the
        /// length is unchanged: "Goat (big)" becomes "Goat__big_".
        /// </summary>
        private static string SafeId(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++) sb.Append(char.IsLetterOrDigit(name[i]) || name[i] == '_' ? name[i] : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Finds any known animal by prefab, active or not. Returns null for an empty name or an
        /// unknown prefab.
        /// </summary>
        internal static AnimalDef AnimalAny(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            AnimalDef a;
            return AnimalByPrefab.TryGetValue(prefabName, out a) ? a : null;
        }

        // null unless the prefab is a known tameable animal that is active.
        internal static AnimalDef AnimalFor(string prefabName)
        {
            // Same index as AnimalAny, but the definition must also be Active.
            if (string.IsNullOrEmpty(prefabName)) return null;
            AnimalDef a;
            return AnimalByPrefab.TryGetValue(prefabName, out a) && a.Active ? a : null;
        }

        // Devices: automation of non-station pieces.

        private static readonly Dictionary<DeviceKind, DeviceDef> DeviceByKind = new Dictionary<DeviceKind, DeviceDef>();
        /// <summary>
        /// Cookers by prefab name, compared ignoring case. AddDevice fills it for cookers without a
        /// game name, and ResolveGameNames fills it for those with one.
        /// </summary>
        private static readonly Dictionary<string, DeviceDef> CookingByPrefab = new Dictionary<string, DeviceDef>(StringComparer.OrdinalIgnoreCase);

        // gameName: the game's internal name of the piece (the cooking station's m_name for cookers),
        // used for the Deep North-only rule.

        private static void AddDevice(DeviceKind kind, string id, string icon, string nameKey, bool fuel, bool ammo, bool fill, bool store,
            string fixedSection = null, string gameName = null)
        {
            // IntroKey is derived as nameKey + "_intro", for example dev_cooking_intro.
            DeviceDef d = new DeviceDef { Kind = kind, Id = id, IconPrefab = icon, NameKey = nameKey, IntroKey = nameKey + "_intro", GameName = gameName };
            // 4 - ... for the first pieces, fixed numbers for the cookers added later.
            string section = (fixedSection
                ?? (id == "CookingIron" ? "101"
                    : (id == "Oven" ? "102"
                    : (4 + Stations.Count + Devices.Count).ToString(CultureInfo.InvariantCulture)))) + " - Device " + id;
            // Section examples: CookingIron is always "101 - Device CookingIron", Oven "102 -
            // Device Oven", the Frost Foundry uses its passed "114", and the rest use 4 + stations
            // + earlier devices. Every device binds Automation and Range.
            d.Enabled = Bool(section, "Automation", false, "dv_enabled", "Automation for every device of this type with nearby containers. Off keeps vanilla behavior.");
            // Torch and Fire bind the same InfiniteFuel key with different name keys; other kinds
            // bind none.
            if (kind == DeviceKind.Torch) d.InfiniteFuel = Bool(section, "InfiniteFuel", false, "dv_infinite_fuel", "Torches, braziers and other lights built by players burn forever without fuel. Works with automation on or off. Off uses vanilla fuel consumption."); else if (kind == DeviceKind.Fire) d.InfiniteFuel = Bool(section, "InfiniteFuel", false, "dv_infinite_fuel_fire", "Campfires, hearths and other fires built by players burn forever without fuel. Works with automation on or off. Off uses vanilla fuel consumption.");
            if (fuel) d.MaxFuel = Int(section, "MaxFuel", 0, 0, 100, "dv_max_fuel", "",
                "0-100. 0 disables automatic fuel. Fuel is refilled up to this amount when it drops to 10% of it (fixed).");
            if (ammo) d.MaxAmmo = Int(section, "MaxAmmo", 0, 0, 100, "dv_max_ammo", "",
                "0-100. 0 disables automatic ammo. Ammo is refilled up to this amount when it drops to 10% of it.");
            if (fill) d.Fill = Bool(section, "FillInput", true, "dv_fill",
                "Puts ingredients from nearby containers into empty slots.");
            if (store) d.StoreOutput = Bool(section, "StoreOutput", true, "dv_store",
                "Moves finished products into nearby containers (same item first, then any with room).");
            d.Range = Float(section, "Range", 10f, 1f, 50f, "dv_range", "m",
                "Distance (meters) in which this device looks for containers. Never searches the ground.");
            // Speed exists only for Cooking, Fermenter, Beehive and SapCollector. Its range is
            // 1-500, while the station speed stops at 200.
            if (kind == DeviceKind.Cooking || kind == DeviceKind.Fermenter || kind == DeviceKind.Beehive || kind == DeviceKind.SapCollector)
                d.Speed = Int(section, "Speed", 100, 1, 500, "dv_speed", "%",
                    "100% = vanilla time. Effective time = vanilla x (100 / speed). Only time changes: never output or ingredients. Works even with automation off.");
            // In Initialize only FrostFoundry passes a game name, so among devices it alone binds
            // OnlyInDeepNorth.
            if (gameName != null)
            {
                d.OnlyDeepNorth = Bool(section, "OnlyInDeepNorth", false, "dn_only",
                    "When on, this station can only be built in the Deep North biome (the build ghost turns red elsewhere). Stations already built are never touched. Off keeps vanilla behavior.");
            }
            // A non-cooking kind has one definition, and each AddDevice of that kind overwrites
            // the kind slot.
            Devices.Add(d);
            // Cookers with a game name are matched by it, the others by their prefab; the first
            // cooker by prefab also answers the plain lookup by kind.
            if (kind == DeviceKind.Cooking && gameName != null)
            {
                // A cooker with a game name goes only into CookingByGameName. It never answers the
                // plain DeviceFor(Cooking) and has no prefab entry until ResolveGameNames adds
                // one.
                CookingByGameName[gameName] = d;
            }
            else if (kind == DeviceKind.Cooking)
            {
                // Cookers with a prefab are indexed under it. piece_cookingstation is added first,
                // so it keeps the kind slot, and CookingIron and Oven only get prefab entries.
                CookingByPrefab[icon] = d;
                if (!DeviceByKind.ContainsKey(kind)) DeviceByKind[kind] = d;
            }
            else DeviceByKind[kind] = d;
        }

        /// <summary>
        /// Plain kind lookup that returns null when no device of that kind was registered. For
        /// Cooking it answers the first cooker that has a prefab.
        /// </summary>
        internal static DeviceDef DeviceFor(DeviceKind kind)
        {
            DeviceDef d;
            return DeviceByKind.TryGetValue(kind, out d) ? d : null;
        }

        // Target-aware lookup: needed because Cooking has several device definitions. They share
        // the same CookingStation component, so the prefab name separates them; prefab-less ones
        // (the Frost Foundry) are matched by CookingStation.m_name.
        internal static DeviceDef DeviceFor(DeviceKind kind, Component target)
        {
            if (kind == DeviceKind.Cooking && target != null)
            {
                DeviceDef d;
                string prefab = Utils.GetPrefabName(target.gameObject);
                // prefab ?? "" avoids a null dictionary key, which TryGetValue would reject with
                // an exception.
                if (CookingByPrefab.TryGetValue(prefab ?? "", out d)) return d;
                // The game-name match needs the CookingStation component itself as the target,
                // because it casts instead of searching the object.
                CookingStation station = target as CookingStation;
                if (station != null && station.m_name != null && CookingByGameName.TryGetValue(station.m_name, out d)) return d;
                // Any cooker that matches neither index falls back to the plain cooking station
                // definition.
                return CookingByPrefab["piece_cookingstation"];
            }
            // Non-cooking kinds ignore the target.
            return DeviceFor(kind);
        }

        /// <summary>
        /// Tries the prefab name first, then the Smelter's m_name. Returns null when the smelter is
        /// null or neither matches. Frigid's Kiln is found by game name until ResolveGameNames adds
        /// its prefab.
        /// </summary>
        internal static StationDef StationFor(Smelter s)
        {
            if (s == null) return null;
            StationDef station;
            string prefab = Utils.GetPrefabName(s.gameObject);
            // An empty prefab name skips the prefab index and goes straight to the game-name
            // check.
            if (!string.IsNullOrEmpty(prefab) && StationByPrefab.TryGetValue(prefab, out station)) return station;
            return s.m_name != null && StationByGameName.TryGetValue(s.m_name, out station) ? station : null;
        }

        // The station setting that restricts a piece prefab to the Deep North biome, or null when
        // none of the stations the mod handles matches it.
        internal static BoolSetting DeepNorthRuleFor(GameObject go)
        {
            if (go == null) return null;
            // The true argument includes inactive children. Only stations and cookers registered
            // by game name are checked, so ordinary smelters and cookers return null.
            Smelter s = go.GetComponentInChildren<Smelter>(true);
            StationDef station;
            if (s != null && s.m_name != null && StationByGameName.TryGetValue(s.m_name, out station)) return station.OnlyDeepNorth;
            CookingStation cs = go.GetComponentInChildren<CookingStation>(true);
            DeviceDef device;
            // The Smelter check runs first, so a prefab carrying both components gets the
            // station's rule.
            if (cs != null && cs.m_name != null && CookingByGameName.TryGetValue(cs.m_name, out device)) return device.OnlyDeepNorth;
            return null;
        }

        /// <summary>
        /// Stations by prefab name, compared ignoring case. AddStation fills it for non-empty
        /// prefabs, and ResolveGameNames fills it for stations found by game name.
        /// </summary>
        private static readonly Dictionary<string, StationDef> StationByPrefab = new Dictionary<string, StationDef>(StringComparer.OrdinalIgnoreCase);
        // Stations and cookers registered by the game's internal name (Smelter / CookingStation m_name).
        private static readonly Dictionary<string, StationDef> StationByGameName = new Dictionary<string, StationDef>(StringComparer.Ordinal);
        /// <summary>
        /// Cookers registered by CookingStation.m_name, matched case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, DeviceDef> CookingByGameName = new Dictionary<string, DeviceDef>(StringComparer.Ordinal);
        /// <summary>
        /// Set once the prefab list has been walked and never reset.
        /// </summary>
        private static bool _gameNamesResolved;

        // Stations and cookers registered without a prefab get it from their game name the first
        // time the prefab list is read.
        internal static void ResolveGameNames()
        {
            // Returns without setting the flag while the scene or its prefab list is missing, so a
            // later call tries again. After one full pass it does nothing more.
            if (_gameNamesResolved || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;
            _gameNamesResolved = true;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                Smelter s = go.GetComponent<Smelter>();
                StationDef station;
                // Only fills definitions whose prefab is still empty. The first matching prefab in
                // the scene list wins, and later matches are skipped.
                if (s != null && s.m_name != null && StationByGameName.TryGetValue(s.m_name, out station) && string.IsNullOrEmpty(station.Prefab))
                {
                    station.Prefab = go.name;
                    StationByPrefab[go.name] = station;
                }
                CookingStation cs = go.GetComponent<CookingStation>();
                DeviceDef device;
                // The same applies to cookers: the icon prefab is empty only for cookers
                // registered by game name, such as the Frost Foundry.
                if (cs != null && cs.m_name != null && CookingByGameName.TryGetValue(cs.m_name, out device) && string.IsNullOrEmpty(device.IconPrefab))
                {
                    device.IconPrefab = go.name;
                    CookingByPrefab[go.name] = device;
                }
            }
        }

        #region Factories

        /// <summary>
        /// Every description gets the same suffix, personal keys included. A null acceptable means
        /// no range is attached.
        /// </summary>
        private static ConfigDescription Desc(string text, AcceptableValueBase acceptable)
        {
            return new ConfigDescription(text + " [Admin-controlled, synchronized by the server]", acceptable);
        }

        /// <summary>
        /// The help key is always nameKey + "_help", for example deposit_enabled_help.
        /// </summary>
        private static BoolSetting Bool(string section, string key, bool def, string nameKey, string desc)
        {
            ConfigEntry<bool> entry = _file.Bind(section, key, def, Desc(desc, null));
            return Register(new BoolSetting(entry, nameKey, nameKey + "_help"));
        }

        /// <summary>
        /// min and max become an AcceptableValueRange attached to the entry.
        /// </summary>
        private static IntSetting Int(string section, string key, int def, int min, int max, string nameKey, string unit, string desc)
        {
            ConfigEntry<int> entry = _file.Bind(section, key, def, Desc(desc, new AcceptableValueRange<int>(min, max)));
            return Register(new IntSetting(entry, nameKey, nameKey + "_help", unit));
        }

        private static FloatSetting Float(string section, string key, float def, float min, float max, string nameKey, string unit, string desc)
        {
            ConfigEntry<float> entry = _file.Bind(section, key, def, Desc(desc, new AcceptableValueRange<float>(min, max)));
            return Register(new FloatSetting(entry, nameKey, nameKey + "_help", unit));
        }

        /// <summary>
        /// Keys are stored as text, not as KeyCode. The fallback KeyCode goes to KeySetting along
        /// with that text, and empty text is a valid value.
        /// </summary>
        private static KeySetting Key(string section, string key, string def, KeyCode fallback, string nameKey, string desc)
        {
            // The KeyCode-name hint is appended before Desc adds its own suffix.
            ConfigEntry<string> entry = _file.Bind(section, key, def,
                Desc(desc + " Use Unity KeyCode names (N, K, LeftControl, F7...). Empty = disabled.", null));
            return Register(new KeySetting(entry, nameKey, nameKey + "_help", fallback));
        }

        /// <summary>
        /// Raw text with no range; the empty string is a valid value.
        /// </summary>
        private static TextSetting Text(string section, string key, string def, string nameKey, string desc)
        {
            ConfigEntry<string> entry = _file.Bind(section, key, def, Desc(desc, null));
            return Register(new TextSetting(entry, nameKey, nameKey + "_help"));
        }

        // Sections that are always world rules, and single keys that may sit in a client section.
        private static readonly HashSet<string> WorldSections = new HashSet<string>(StringComparer.Ordinal)
        {
            "95 - Server", "96 - Players", "97 - Achievements", "106 - Server save", "111 - Sea",
            "112 - Skills", "115 - Difficulty", "116 - Structures", "118 - Bosses", "119 - Creature infusions",
            "120 - Management", "121 - Stars", "122 - Character data", "123 - Connection",
            "125 - Wards", "128 - Items", "129 - Day and night", "130 - Build camera", "131 - Trees",
            "132 - Console", "136 - Dungeons", "137 - Dungeon reset"
        };
        /// <summary>
        /// Matched by key name in any section. A key named MaxPlayers, for instance, is a world
        /// rule wherever it is bound.
        /// </summary>
        private static readonly HashSet<string> WorldKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "PlantGrowthSpeed", "PlantYieldMultiplier", "CropsOutsideOriginalBiome", "ExtraCultivatorPlants", "StackableChests",
            "OverrideMaxPlayers", "MaxPlayers"
        };
        /// <summary>
        /// Checked only inside station or device sections. ProductionSpeed belongs to stations,
        /// Speed and InfiniteFuel to devices, IgnoreWind to the Windmill and OnlyInDeepNorth to
        /// both.
        /// </summary>
        private static readonly HashSet<string> WorldStationKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "ProductionSpeed", "Speed", "IgnoreWind", "InfiniteFuel", "OnlyInDeepNorth"
        };

        /// <summary>
        /// Worked cases: "4 - Station Smelter"/"ProductionSpeed" is true, while the same section
        /// with "MaxOre" is false. "99 - Farming"/"PlantGrowthSpeed" is true through WorldKeys, "20
        /// - Animal Wolf"/"FeedRange" is true through the " - Animal " test, and "24 - Animals
        /// list"/"AddedKinds" is false.
        /// </summary>
        private static bool IsWorldRule(ConfigEntryBase entry)
        {
            // A null section or key counts as empty, so the checks below never see null.
            string section = entry.Definition.Section ?? "";
            string key = entry.Definition.Key ?? "";
            if (WorldSections.Contains(section) || WorldKeys.Contains(key)) return true;
            // Any section containing " - Animal " is a world rule in full; the trailing space
            // keeps "Animals list" out.
            if (section.Contains(" - Animal ")) return true;
            // Substring tests: the section only needs to contain " - Station " or " - Device ",
            // followed by a key listed in WorldStationKeys.
            return (section.Contains(" - Station ") || section.Contains(" - Device ")) && WorldStationKeys.Contains(key);
        }

        /// <summary>
        /// Sets WorldRule from the bound entry before listing the setting, so the classification is
        /// fixed at registration. Renaming a section or key means the lists above must follow.
        /// Returns the same object so the caller can store it in its field.
        /// </summary>
        private static T Register<T>(T s) where T : Setting
        {
            s.WorldRule = IsWorldRule(s.Entry);
            All.Add(s);
            // Replaces any earlier setting with the same Key.
            ByKey[s.Key] = s;
            return s;
        }

        #endregion

        #region Change tracking

        /// <summary>
        /// Handles edits of the config file. It maps the entry back to its setting by section/key,
        /// raises Changed when Refresh returns true, and always forwards the setting to
        /// ConfigSync.OnLocalEntryChanged.
        /// </summary>
        private static void OnFileSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Missing args or a missing entry are ignored.
            ConfigEntryBase entry = args != null ? args.ChangedSetting : null;
            if (entry == null) return;
            Setting s;
            // An entry whose section/key is not in ByKey is ignored.
            if (!ByKey.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out s)) return;
            if (s.Refresh()) NotifyChanged();
            // Called even when Refresh reported no change.
            ConfigSync.OnLocalEntryChanged(s);
        }

        // Stores the server's value apart from the local file value; personal settings ignore it.
        internal static bool ApplyServerValue(Setting s, object value)
        {
            // Personal settings are left untouched and report false.
            if (s.LocalOnly) return false;
            // The setting normalizes the value, which is then kept beside the file value; the file
            // itself is not written.
            s.ServerValue = s.Normalize(value);
            s.HasServerValue = true;
            // Returns Refresh's result and raises nothing, so a caller applying several values can
            // raise Changed once afterwards.
            return s.Refresh();
        }

        /// <summary>
        /// Drops every server value, local-only ones included, and refreshes each setting. Changed
        /// is raised at most once, and only if some Refresh returned true.
        /// </summary>
        internal static void ClearServerValues()
        {
            bool changed = false;
            for (int i = 0; i < All.Count; i++)
            {
                Setting s = All[i];
                s.HasServerValue = false;
                s.ServerValue = null;
                if (s.Refresh()) changed = true;
            }
            if (changed) RaiseChanged();
        }

        /// <summary>
        /// Plain forwarder to RaiseChanged.
        /// </summary>
        internal static void NotifyChanged()
        {
            RaiseChanged();
        }

        // Bumps Version and runs every subscriber on its own, so one failing handler does not
        // stop the others.
        internal static void RaiseChanged()
        {
            // Bumped before the subscriber check, so Version moves on every call even with no
            // handlers.
            Version++;
            // The delegate is copied first, so handlers added or removed while this runs do not
            // affect the current round.
            Action handler = Changed;
            if (handler == null) return;
            // GetInvocationList splits the multicast delegate so each handler runs inside its own
            // try/catch.
            Delegate[] hooks = handler.GetInvocationList();
            for (int h = 0; h < hooks.Length; h++) SafeInvoke((Action)hooks[h]);
        }

        /// <summary>
        /// The warning names the declaring type of the handler's method, or "?" when there is none,
        /// followed by the exception message. The exception does not propagate.
        /// </summary>
        private static void SafeInvoke(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Plugin.Warn("Setting change handler failed (" + (a.Method != null && a.Method.DeclaringType != null ? a.Method.DeclaringType.Name : "?") + "): " + ex.Message);
            }
        }

        #endregion

        #region Display

        /// <summary>
        /// Turns a raw value into panel text according to the setting's type; other types fall back
        /// to ToString.
        /// </summary>
        internal static string Format(Setting s, object value)
        {
            // A null value shows as "-".
            if (value == null) return "-";
            // Bool values go through the translation table using the on and off keys.
            if (s is BoolSetting) return (bool)value ? Translation.T("on") : Translation.T("off");
            // Ints print with the invariant culture plus the unit: 50 with "%" gives "50%", 170
            // with "m" gives "170 m", and 4 with "" gives "4".
            if (s is IntSetting) return ((int)value).ToString(CultureInfo.InvariantCulture) + Unit(s);
            // Floats keep at most one decimal: 22.5 gives "22.5 °", 20 gives "20 m", and 0.01
            // rounds to "0 m".
            if (s is FloatSetting) return ((float)value).ToString("0.#", CultureInfo.InvariantCulture) + Unit(s);
            if (s is KeySetting)
            {
                // An empty or non-string key value shows the translated key_none.
                string k = value as string;
                return string.IsNullOrEmpty(k) ? Translation.T("key_none") : k;
            }
            return value.ToString();
        }

        /// <summary>
        /// An int with the "%" unit gets it appended directly, and any other int unit comes after a
        /// space. Float units always get a space, and an empty unit adds nothing.
        /// </summary>
        private static string Unit(Setting s)
        {
            IntSetting i = s as IntSetting;
            if (i != null && i.Unit.Length > 0) return (i.Unit == "%" ? "" : " ") + i.Unit;
            FloatSetting f = s as FloatSetting;
            if (f != null && f.Unit.Length > 0) return " " + f.Unit;
            return "";
        }

        #endregion
    }
}
