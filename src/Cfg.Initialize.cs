using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    internal static partial class Cfg
    {
        internal static void Initialize(ConfigFile file)
        {
            _file = file;

            StorageRange = Float("1 - Storage", "StorageRange", 20f, 1f, 50f,
                "storage_range", "m",
                "Distance (meters) in which containers are used by the deposit key. Default 20. Range 1-50.");
            ChestPeek = Bool("1 - Storage", "ChestContentsOnHover", false,
                "peek_enabled",
                "Looking at a chest shows what is inside (largest amounts first, up to 8 lines), only for players who may open it (wards and private chests are respected). A renamed chest keeps its name on top. Off keeps vanilla behavior.");
            ChestPeekIcons = Bool("1 - Storage", "ChestContentsAsIcons", false,
                "peek_icons",
                "Needs \"Show chest contents on hover\" on. Instead of the text list, the item icons are drawn in a row under the hover text (largest amounts first, up to 12, with the amount under each). HUD only; the chest is never touched.");
            DepositEnabled = Bool("1 - Storage", "DepositEnabled", false,
                "deposit_enabled",
                "Enables the deposit key. Items only go to nearby containers that already hold at least one of the same item.");
            DepositFeedback = Bool("1 - Storage", "DepositFeedback", true,
                "deposit_feedback",
                "When depositing with N, briefly highlights each destination container green and shows a small indicator above it. Taking from chests (nearby chests panel, item finder) shows the other way round: red over the chest (- amount) and green over you (+ amount). Cosmetic, limited-duration client effect only.");
            DepositKey = Key("1 - Storage", "DepositKey", "N", KeyCode.N,
                "deposit_key",
                "Key that stores matching items into nearby containers. Default: N.");
            CartUnload = Bool("1 - Storage", "CartUnloadButton", false,
                "cu_on",
                "An open cart gets an Unload button: everything in it goes to the nearby chests (within the distance below, around the cart) that already hold the same item, like the deposit key. What no nearby chest holds stays in the cart. Above each chest appears what went in, above the cart what left. Off keeps vanilla behavior.");
            CartUnloadRange = Float("1 - Storage", "CartUnloadRange", 10f, 1f, 50f,
                "cu_range", "m",
                "Distance (meters) around the cart in which chests receive its items. Default 10. Range 1-50.");
            ShipUnload = Bool("1 - Storage", "ShipUnloadButton", false,
                "su_on",
                "An open ship gets an Unload button: everything in its hold goes to the nearby chests (within the distance below, around the ship) that already hold the same item, like the deposit key, so a dock of chests empties it in one click. What no nearby chest holds stays in the ship. Above each chest appears what went in, above the ship what left. Off keeps vanilla behavior.");
            ShipUnloadRange = Float("1 - Storage", "ShipUnloadRange", 20f, 1f, 50f,
                "su_range", "m",
                "Distance (meters) around the ship in which chests receive its items (a ship is long: a dock along it is reached). Default 20. Range 1-50.");
            SlotProtection = Bool("1 - Storage", "SlotProtection", false,
                "slot_protection",
                "Players may protect inventory slots. Protected slots are never moved by the deposit key.");
            ProtectModifier = Key("1 - Storage", "SlotProtectionModifier", "LeftControl", KeyCode.LeftControl,
                "protect_modifier",
                "Modifier held while right-clicking a slot to protect/unprotect it. Default: LeftControl (CTRL + right click).");
            ChestFinder = Bool("1 - Storage", "FindItemsInChests", false,
                "find_enabled",
                "Enables the item finder. A modifier + key opens a small wooden panel to search your nearby chests by item name, filter by type, and light up (for 30 s) every chest that holds the chosen item, with its amount shown above it. Only chests you may open are shown (wards are respected); nothing is moved unless Take from the item finder is on. Default: off.");
            ChestFinderModifier = Key("1 - Storage", "FindItemsModifier", "LeftControl", KeyCode.LeftControl,
                "find_modifier",
                "Modifier held with the finder key to open the search panel. Default: LeftControl.");
            ChestFinderKey = Key("1 - Storage", "FindItemsKey", "N", KeyCode.N,
                "find_key",
                "Key pressed with the modifier to open the search panel. Default: N (so CTRL + N, next to the deposit key N). When this matches the deposit key, holding the modifier opens the finder instead of depositing.");
            ChestFinderTake = Bool("1 - Storage", "FindItemsTake", false,
                "find_take",
                "On: the item finder panel gets a Take button under Locate. It opens a window to choose how many of the selected item to take from the chests in range (never more than fits in your inventory). Respects wards, private chests, Only inside a sanctuary and Leave 1 of each item in every chest. Default: off.");
            NearbyChests = Bool("1 - Storage", "NearbyChestsPanel", false,
                "sp_enabled",
                "Opening the inventory also shows a panel with every item of the chests in range (the range of Find items in chests): click takes a stack, Shift + click opens a window to choose the amount, right click takes one. Safe with several players: a chest is changed only by the game that owns it, after its newest contents arrived; a chest another player has open is skipped. Default: off.");
            NearbyChestsSanctuary = Bool("1 - Storage", "NearbyChestsPanelOnlyInSanctuary", false,
                "sp_sanct",
                "On: the nearby chests panel shows, and the Take button of the item finder works, only while the player is inside a sanctuary (needs the ward sanctuary). Default: off.");
            ChestFinderRange = Float("1 - Storage", "FindItemsRange", 50f, 10f, 100f,
                "find_range", "m",
                "Distance (meters) around you in which the item finder searches chests. Default 50. Range 10-100. Only chests the game has loaded around you can be searched.");
            AutoStack = Bool("1 - Storage", "AutoStack", false,
                "auto_stack",
                "When a container is opened, incomplete stacks of the same item are merged, never above the vanilla stack limit.");
            AutoSort = Bool("1 - Storage", "AutoSort", false,
                "auto_sort",
                "When a container is opened, its items are sorted by type, then name, then quality.");
            GroundStack = Bool("1 - Storage", "StackGroundItems", false,
                "gstack_enabled",
                "Items that fall on the ground (trees, rocks, creatures, players dropping them...) join a pile of the same item lying nearby, up to the item's normal stack size: 5 wood fall as one pile of 5. Fewer objects on the ground means less work for the game and the network. Only identical items are joined (same item, quality, variant and world level); nothing is created or lost. With the parts below on, loot of creatures, ore and rocks, trees and logs, and things that break falls as full piles right away (150 wood are 3 piles, not 150 objects), so there is no stutter from hundreds of objects made at once.");
            GroundStackRange = Float("1 - Storage", "StackGroundItemsRange", 4f, 1f, 10f,
                "gstack_range", "m",
                "Distance (meters) in which an item that falls looks for a pile of the same item. Default 4 (the game's own value when it joins piles itself). Range 1-10.");
            GroundStackCreatures = Bool("1 - Storage", "StackGroundItemsCreatures", true,
                "gstack_creatures",
                "Needs Join items on the ground into piles. Loot of creatures (monsters, animals, bosses) falls as full piles right away instead of one object per item. Default: on.");
            GroundStackOres = Bool("1 - Storage", "StackGroundItemsOres", true,
                "gstack_ores",
                "Needs Join items on the ground into piles. Ore veins and rocks drop their ore and stone as full piles. Default: on.");
            GroundStackTrees = Bool("1 - Storage", "StackGroundItemsTrees", true,
                "gstack_trees",
                "Needs Join items on the ground into piles. Trees and logs drop their wood as full piles. Default: on.");
            GroundStackBreakables = Bool("1 - Storage", "StackGroundItemsBreakables", true,
                "gstack_breakables",
                "Needs Join items on the ground into piles. Things that break (bushes, stumps, barrels, crates, pots, nests, bone piles...) drop their loot as full piles. Default: on.");
            DungeonOreToFeet = Bool("1 - Storage", "DungeonOreAtYourFeet", false,
                "dungeon_ore_feet",
                "Ore and stone mined from rocks and veins inside dungeons appear at the feet of the player who hit them, instead of scattering around the rock, where pieces can fall through the floor or get stuck in a wall and be lost. Outside dungeons nothing changes. Works with or without piles. Default: off.");
            SweepEnabled = Bool("1 - Storage", "GroundSweepEnabled", false,
                "sweep_enabled",
                "Items lying on the ground (carts and boats included) are moved into a nearby container that already holds the same item. Empty containers are never used. Items wait for the time below before they are moved.");
            SweepRange = Float("1 - Storage", "GroundSweepRange", 10f, 1f, 50f,
                "sweep_range", "m",
                "Distance (meters) from the item in which a container that already holds it is looked for. Default 10. Range 1-50.");
            SweepMinutes = Float("1 - Storage", "GroundSweepMinutes", 5f, 1f, 120f,
                "sweep_minutes", "min",
                "Minutes an item stays on the ground before it is moved to a container (and the pause between attempts when no container could take it). Default 5. Range 1-120.");

            CraftFromContainers = Bool("2 - Crafting", "CraftFromNearbyContainers", false,
                "craft_containers",
                "Crafting counts and uses materials from nearby containers. The player's inventory is always consumed first; only what is missing is taken from storage.");
            BuildPullMaterials = Bool("2 - Crafting", "RightClickTakeMaterials", false,
                "craft_pull",
                "With the build menu open (hammer), a right-click on a piece moves the materials of ONE such piece from the nearby containers into your inventory instead of building it. Uses the Building range and the same container rules as building from containers (privacy, wards, keep one in every container). Only what fits in your inventory is taken. Default: off.");
            CraftKeepOne = Bool("2 - Crafting", "KeepOneInContainers", false,
                "craft_keep_one",
                "Crafting and building with materials from containers, the nearby chests panel and the item finder always leave one of each item in every container (the counts already show one less per container), so every chest keeps showing what it is for. Your own inventory is used completely.");
            CraftingRange = Float("2 - Crafting", "CraftingRange", 20f, 1f, 50f,
                "craft_range", "m",
                "Distance (meters) in which containers are counted and used for crafting. Default 20. Range 1-50.");
            StationFromContainers = Bool("2 - Crafting", "FeedStationsFromContainers", false,
                "station_containers",
                "When you add something to a station by hand and you do not have it in your inventory, one unit is taken from a nearby container instead (your inventory is always used first): fuel and material of furnaces, kilns, blast furnaces, smelters, windmills, spinning wheels and Eitr refineries; fuel of campfires, hearths, braziers, torches, sconces and hot tubs; raw food of cooking stations and ovens (and the oven's fuel); mead bases of fermenters; fuel of shield generators; ammo of ballistas. If the station does not take it (full, turned off, no fire...) the unit goes back to a container. Wards, private chests and chests another player has open are respected. Default: off.");
            StationRange = Float("2 - Crafting", "StationRange", 20f, 1f, 50f,
                "station_range", "m",
                "Distance (meters) in which containers are used to feed a station by hand. Default 20. Range 1-50.");
            CraftQuantity = Bool("2 - Crafting", "CraftQuantity", false,
                "craft_qty",
                "Adds small - and + buttons inside the game's Craft button to choose how many to craft at once (mouse wheel over the button works too, Shift = 10 at a time). It uses the game's own multi-craft (the same one as Shift + Craft): the game shows the total materials, checks them, crafts and charges everything itself. Upgrades stay one at a time. Off keeps vanilla behavior.");

            BuildFromContainers = Bool("3 - Building", "BuildFromNearbyContainers", false,
                "build_containers",
                "Building counts and uses materials from nearby containers after the player's inventory.");
            BuildingRange = Float("3 - Building", "BuildingRange", 20f, 1f, 50f,
                "build_range", "m",
                "Distance (meters) in which container materials are counted and used while building. Default 20. Range 1-50.");
            BuildRadius = Int("3 - Building", "BuildStationRangePercent", 100, 0, 500,
                "build_radius", "%",
                "How far from a build station (workbench, stonecutter, forge and the rest) you can build, as a percentage of the game's own range. 100% = the normal range. Up to 500% reaches much farther. 0% = no station is needed at all to build. Applies to every build station, including modded ones. Default 100% (the normal game).");
            BuildDungeon = Bool("3 - Building", "AllowBuildingInDungeons", false,
                "build_dungeon",
                "Permits construction in the no-build zones of dungeons. All other placement, ward and material rules still apply. Disabled by default.");
            BuildTraders = Bool("3 - Building", "AllowBuildingAtTraders", false,
                "build_traders",
                "Permits construction inside protected trader locations. Other placement rules remain active. Disabled by default.");
            DemisterPostEnabled = Bool("106 - Buildable mist post", "EnableDemisterPost", false,
                "build_mist_post",
                "Allow building a player-owned black marble post with a large Dvergr demister. Off hides the piece in the hammer. No vanilla/world demisters are modified.");
            DemisterPostRange = Int("106 - Buildable mist post", "DemisterRangePercent", 100, 0, 1000,
                "build_mist_range", "%",
                "Mist-clearing radius of only this mod's built post. 0% = off, 100% = vanilla radius, 1000% = 10x radius. Applied live to these pieces only.");
            BuildBossAltars = Bool("3 - Building", "AllowBuildingAtBossAltars", false,
                "build_bosses",
                "Permits construction near protected boss altars. Other placement rules remain active. Disabled by default.");
            BuildForge = Bool("3 - Building", "AllowBuildingAtForgeOfPotential", false,
                "build_forge",
                "Permits construction in the protected area of the Forge of Potential (the refinement forge). Other placement rules remain active. Disabled by default.");
            ForgeDisabled = Bool("3 - Building", "DisableForgeOfPotential", false,
                "forge_disable",
                "The Forge of Potential cannot be used by any player: it does not open and the player sees a message. Off keeps vanilla behavior.");
            RepairAllEnabled = Bool("3 - Building", "RepairAllEnabled", false,
                "repair_enabled",
                "When a player repairs a damaged piece with the hammer, every other damaged structure in range is repaired too (vanilla rules: station in range, ward access).");
            RepairAllRange = Float("3 - Building", "RepairAllRange", 20f, 1f, 50f,
                "repair_range", "m",
                "Distance (meters) around the player searched by Repair All. Structures are only searched when a hammer repair happens. Default 20. Range 1-50.");
            BuildPieceMod = Bool("3 - Building", "ShowModOfPiece", false, "build_piece_mod",
                "Shows, under the description of the selected building piece, the name of the mod that added it. Nothing is shown for the game's own pieces. Useful when many mods add pieces to the hammer. Mods that do not register through Jotunn show as Other mod. Personal: only changes what you see. Default: off."); BuildPieceMod.LocalOnly = true;
            ItemMod = Bool("3 - Building", "ShowModOfItem", false, "item_mod",
                "Shows, at the end of an item's card, the name of the mod that added it. Nothing is shown for the game's own items. Useful when many mods add items. Mods that do not register through Jotunn show as Other mod. Personal: only changes what you see. Default: off."); ItemMod.LocalOnly = true;
            BuildPanelMove = Bool("3 - Building", "MoveBuildMenu", false, "build_panel_move",
                "The hammer's build menu window can be moved: drag any free part of it (not the piece grid). The place is remembered. Off puts it back where the game has it. Personal. Default: off."); BuildPanelMove.LocalOnly = true;
            BuildPanelResize = Bool("3 - Building", "ResizeBuildMenu", false, "build_panel_resize",
                "The hammer's build menu window can be resized: drag the small handle at its bottom right corner. The size is remembered. Off puts it back at the game's size. Personal. Default: off."); BuildPanelResize.LocalOnly = true;
            DismantleVehicles = Bool("3 - Building", "AllowDismantlingVehicles", false,
                "build_vehicles",
                "With the hammer's remove mode, boats (Raft, Karve, Longship, Drakkar), carts and battering rams can be dismantled, but only with the workbench (their crafting station) nearby, just as when they were built. Wards, protected zones and the game's own safety checks (for example nobody on board) stay active. Off keeps vanilla behavior. Disabled by default.");

            // Smelters and other stations.
            AddStation("Smelter", "smelter",
                "station_smelter", true, true, true);
            AddStation("BlastFurnace", "blastfurnace",
                "station_blastfurnace", true, true, true);
            AddStation("CharcoalKiln", "charcoal_kiln",
                "station_kiln", true, false, true);
            AddStation("SpinningWheel", "piece_spinningwheel",
                "station_spinningwheel", true, false, true);
            AddStation("Windmill", "windmill",
                "station_windmill", true, false, true);
            AddStation("EitrRefinery", "eitrrefinery",
                "station_eitrrefinery", true, true, true);
            AddStation("HotTub", "piece_bathtub",
                "station_hottub", false, true, false);
            StationDef hotTub = StationByPrefab["piece_bathtub"];
            HotTubDevice = new DeviceDef { Kind = DeviceKind.Fire, Id = "HotTub", IconPrefab = "piece_bathtub",
                NameKey = hotTub.NameKey, IntroKey = "page_station_intro", Enabled = hotTub.Enabled,
                MaxFuel = hotTub.MaxFuel, Range = hotTub.Range, InfiniteFuel = hotTub.InfiniteFuel };

            AddDevice(DeviceKind.Torch, "Torches", "piece_groundtorch_wood",
                "dev_torches", true, false, false, false);
            AddDevice(DeviceKind.Fire, "Fires", "fire_pit",
                "dev_fires", true, false, false, false);
            AddDevice(DeviceKind.Cooking, "Cooking", "piece_cookingstation",
                "dev_cooking", true, false, true, true);
            AddDevice(DeviceKind.Fermenter, "Fermenter", "fermenter",
                "dev_fermenter", false, false, true, true);
            AddDevice(DeviceKind.Beehive, "Beehive", "piece_beehive",
                "dev_beehive", false, false, false, false);
            AddDevice(DeviceKind.SapCollector, "SapCollector", "piece_sapcollector",
                "dev_sap", false, false, false, true);
            AddDevice(DeviceKind.Shield, "ShieldGenerator", "piece_shieldgenerator",
                "dev_shield", true, false, false, false);
            AddDevice(DeviceKind.Ballista, "Ballista", "piece_turret",
                "dev_ballista", false, true, false, false);

            // Tameable animals that can breed.
            AddAnimal("Boar", "Boar", "an_boar", "TrophyBoar", "Boar_piggy");
            AddAnimal("Wolf", "Wolf", "an_wolf", "TrophyWolf", "Wolf_cub");
            AddAnimal("Lox", "Lox", "an_lox", "TrophyLox", "Lox_calf");
            AddAnimal("Chicken", "Hen", "an_hen", "ChickenEgg", "Chick");
            AddAnimal("Asksvin", "Asksvin", "an_asksvin", "TrophyAsksvin", "Asksvin_hatchling");
            // Extra breedable kinds, added from the Animals page of the panel.
            {
                int groupIndex = 4 + Stations.Count + Devices.Count + Animals.Count;
                AnimalExtra = Register(new TextSetting(_file.Bind(groupIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - Animals list",
                    "AddedKinds", "",
                    Desc("Prefab names (comma separated) of extra tameable animals that can breed, added from the Animals page of the panel. Normally edited with the panel buttons.",
                        null)),
                    "an_added", "an_added_help"));
            }
            AddAnimal("Moose", "Moose", "an_moose", "TrophyMoose", null, false);
            AddDevice(DeviceKind.Cooking, "CookingIron", "piece_cookingstation_iron", "dev_cooking_iron", true, false, true, true);
            AddDevice(DeviceKind.Cooking, "Oven", "piece_oven", "dev_oven", true, false, true, true);
            AddStation("FrigidKiln", "", "station_frigidkiln", true, true, true, "113", "$piece_frostkiln");
            AddDevice(DeviceKind.Cooking, "FrostFoundry", "", "dev_frostfoundry", true, false, true, true, "114", "$piece_frostfoundry");
            // 95: Server.
            CleanupEnabled = Bool("95 - Server", "GroundCleanupEnabled", false,
                "cl_enabled",
                "Items lying on the ground longer than the time below are removed (bases included) when the area loads and while it stays loaded. Items in containers or inventories are never touched. Off keeps vanilla behavior.");
            CleanupHours = Float("95 - Server", "GroundCleanupHours", 6f, 1f, 24f,
                "cl_hours", "h",
                "Hours an item may stay on the ground (time the server was running). An item a player picks up and drops again starts a new timer. Default 6. Range 1-24.");
            CleanOnStart = Bool("95 - Server", "CleanOnStart", true,
                "cl_on_start",
                "When the server starts, items already older than the limit are removed so the world loads clean. Only used while the cleanup is on.");
            MobDespawn = Bool("95 - Server", "AbandonedMonsterDespawn", false,
                "md_enabled",
                "Hostile monsters spawned by the normal world spawning are removed after staying far from every player (and from every lit Ultimate Stone) for the time below. Never touched: tamed animals, bosses, dungeon/camp/village monsters, raid monsters, creatures of nests and spawners, young born from breeding. Wild animals only with the option below. Only creatures spawned while this is on. Off keeps vanilla behavior.");
            MobDespawnMinutes = Int("95 - Server", "AbandonedMonsterMinutes", 60, 5, 1440,
                "md_minutes", "min",
                "Minutes a wild monster must stay far from every player before it is removed. A player coming close starts the time again. Default 60. Range 5-1440.");
            MobDespawnAnimals = Bool("95 - Server", "AbandonedMonsterIncludeWildAnimals", false,
                "md_animals",
                "Also removes wild animals (deer, hares, untamed boars, wolves, lox...) spawned by the normal world spawning, with the same rules and time. A tamed animal is never removed. Off = only hostile monsters.");
            BlockedCommands = Text("95 - Server", "BlockedCommands", "printseeds,lodbias",
                "bc_list",
                "Console commands (comma separated, without devcommands) that players cannot use. Admins bypass the restriction only while devcommands are active. Empty list blocks nothing. Default: printseeds,lodbias.");

            // 96: Players.
            TombOwnerOnly = Bool("96 - Players", "TombstoneOwnerOnly", false,
                "pl_tomb_owner",
                "Only the player who died can open and loot their tombstone. Enforced by the server for every client. Off keeps vanilla behavior (anyone can loot it).");
            TombClearsPin = Bool("96 - Players", "TombstoneClearsDeathMark", false,
                "pl_tomb_pin",
                "When the owner recovers the whole tombstone, the death mark of that death is removed from their map. Off keeps vanilla behavior (the mark stays).");
            TombReach = Bool("96 - Players", "TombstoneWithinReach", false,
                "pl_tomb_reach",
                "Near a tombstone you may take (about 3 m), a line like a status effect named Tombstone shows your key combination, and that combination does what pressing E on it would do: everything back when it fits, otherwise its window opens. It works through a wall or the ground, for a tombstone stuck where it cannot be aimed at. With Only the dead player loots on, other players never see it and cannot take it. Default: off.");
            TombReachModifier = Key("96 - Players", "TombstoneWithinReachModifier", "LeftAlt", KeyCode.LeftAlt,
                "pl_tomb_mod", "Personal: the modifier held with the tombstone key. Default: LeftAlt."); TombReachModifier.LocalOnly = true;
            TombReachKey = Key("96 - Players", "TombstoneWithinReachKey", "L", KeyCode.L,
                "pl_tomb_key", "Personal: the key that takes a tombstone within reach (with the modifier). Default: L."); TombReachKey.LocalOnly = true;
            TombRestore = Bool("96 - Players", "TombstoneRestorePlaces", false,
                "pl_tomb_restore",
                "When a player takes everything back from their own tombstone, each item returns to the place it had (what was picked up since is moved aside when there is room) and what was equipped at death is equipped again; what the player wears now is taken off and stays in the inventory. Extra-slot items return to their slots. Off keeps vanilla behavior.");
            ForcePublicMap = Bool("96 - Players", "ForcePublicPosition", false,
                "pl_public",
                "Every player is always shown on the map to the others and cannot turn the public position off. Enforced by the server. Off keeps vanilla behavior (each player chooses).");
            DisableMinimap = Bool("96 - Players", "DisableMinimap", false,
                "pl_nomini",
                "The small minimap in the corner is turned off for every player. The big map (M) still works unless it is turned off too. Off keeps vanilla behavior.");
            DisableMap = Bool("96 - Players", "DisableMap", false,
                "pl_nomap",
                "The big map (M) cannot be opened by any player. Off keeps vanilla behavior.");
            ShowShipsOnMap = Bool("96 - Players", "ShowBoatsOnMap", false,
                "pl_mapboats",
                "Every boat in the world is shown on the map with its own icon, for all players, only where the player has already explored the map. Off keeps vanilla behavior.");
            ShowCartsOnMap = Bool("96 - Players", "ShowCartsOnMap", false,
                "pl_mapcarts",
                "Every cart in the world is shown on the map with its own icon, for all players, only where the player has already explored the map. Off keeps vanilla behavior.");
            CtOn = Bool("96 - Players", "CartographyTableOpensMap", false,
                "ct_on",
                "Only while DisableMap is on: reading a cartography table opens the big map for as long as the player stays at the table (walking away, dying or closing the map ends it). Off keeps vanilla behavior.");
            CtPlayers = Bool("96 - Players", "CartographyShowPlayers", true, "ct_players",
                "The table's map shows the other players (only those who share their position, like vanilla).");
            CtPins = Bool("96 - Players", "CartographyShowPins", true, "ct_pins",
                "The table's map shows the pins placed by the player and the ones shared by others.");
            CtBoats = Bool("96 - Players", "CartographyShowBoats", true, "ct_boats",
                "The table's map shows the boats around the players (only the ones loaded).");
            CtCarts = Bool("96 - Players", "CartographyShowCarts", true, "ct_carts",
                "The table's map shows the carts around the players (only the ones loaded).");
            CtEdit = Bool("96 - Players", "CartographyAllowPins", true, "ct_edit",
                "At the table the player can place, remove and check pins, like on the normal map. Off: the table's map is read only.");
            NoEncumbered = Bool("96 - Players", "DisableEncumbered", false,
                "pl_noenc",
                "Players are never slowed down or stopped from running because of weight: carrying more than the maximum has no effect. The weight limit itself is not changed. Off keeps vanilla behavior.");
            PickupEncumbered = Bool("96 - Players", "AutoPickupWhenOverweight", false,
                "pl_pickenc",
                "The automatic pickup of items from the ground keeps working while the player carries more than the weight limit. Off keeps vanilla behavior.");
            MapRevealPct = Int("96 - Players", "MapRevealRadiusPercent", 100, 25, 300,
                "pl_reveal", "%",
                "How much of the map a player reveals around themselves while walking, in % of the game's radius. 100% = vanilla. Range 25-300%. A very large radius costs a bit more processing each time the map is updated.");
            MapRevealSailPct = Int("96 - Players", "MapRevealWhileSailingPercent", 100, 25, 300,
                "pl_reveal_sail", "%",
                "Extra change of the reveal radius while the player is on a boat, in % of the value above. 100% = same as on land. Range 25-300%.");
            MapIconsNearOnly = Bool("96 - Players", "MapIconsOnlyNearby", false,
                "pl_mapnear",
                "Boat, cart and portal icons on the map are shown only when they are within the distance below from the player. Off shows them always (where explored).");
            MapIconsDistance = Int("96 - Players", "MapIconsDistance", 170, 20, 2000,
                "pl_mapdist", "m",
                "Distance in meters for the option above. Default 170, range 20-2000.");
            MapShareExplore = Bool("96 - Players", "ShareExploration", false,
                "pl_share_explore",
                "What any player explores is also revealed on the map of every other player online (and saved in their character). Players need this mod. Off keeps vanilla behavior.");
            KickWithoutMod = Bool("96 - Players", "KickPlayersWithoutMod", false,
                "pl_kick",
                "Players who join without Ultimate QOL (or with a version that cannot talk to this server) are disconnected about 30 seconds after joining. The rules of this mod are checked on each player's own game, so this keeps them for everyone. Admins are never kicked. Off keeps vanilla behavior.");
            MapSharePins = Bool("96 - Players", "SharePins", false,
                "pl_share_pins",
                "A pin a player places on the map (the normal icon pins) is copied to every other player online. Each copy belongs to that player: removing it does not remove the others. Players need this mod. Off keeps vanilla behavior.");
            LongPing = Bool("96 - Players", "LongPing", false,
                "pl_ping_long",
                "Three quick middle clicks on the large map leave an orange ping mark for 1 minute, seen by every player with this mod on the map, the minimap and in the world. Each player can have only one at a time: a new one is refused until the old one is gone. Off keeps vanilla behavior.");
            PingDistance = Bool("96 - Players", "PingDistance", false,
                "pl_ping_dist",
                "Ping texts show the distance in meters under the name, updated while you move. The 1 minute ping shows the player's name with a target icon instead of PING. Off keeps vanilla behavior.");
            PingAntiSpam = Bool("96 - Players", "PingAntiSpam", false,
                "pl_ping_spam",
                "Limits ping spam: a player can ping at most every 2 seconds, and pings sent faster by anyone (even without this mod) are ignored. Off keeps vanilla behavior (no limit).");

            // 97: Achievements.
            AchievementsAllowed = Bool("97 - Achievements", "AllowAchievements", false,
                "ac_allow",
                "Players can earn achievements while playing on this server even though the game is modded or the world has modifiers. Players who used cheats (devcommands, cheated items) still do not earn them. Players need this mod installed. Off keeps vanilla behavior.");
            AchievementsAnyway = Bool("97 - Achievements", "AchievementsEvenWithCheats", false,
                "ac_anyway",
                "Also allows achievements for players who used cheats. Same effect as the game command yesiuseddevcommandsbutiwantmyachievementsanyway, for everybody. Only used while the option above is on. Off keeps vanilla behavior.");

            // 98: Recycling.
            RecycleEnabled = Bool("98 - Recycling", "RecycleEnabled", false,
                "rc_enabled",
                "Adds a trash icon to the inventory and a key that recycles the selected item. Off hides the icon and disables the key (vanilla).");
            RecycleKey = Key("98 - Recycling", "RecycleKey", "Delete", KeyCode.Delete,
                "rc_key",
                "Key that recycles the item under the mouse in the inventory. Same function as dragging the item to the trash icon. Default: Delete.");
            RecyclePercent = Int("98 - Recycling", "RecyclePercent", 50, 0, 100,
                "rc_percent", "%",
                "Share of the materials returned (recipe plus upgrades, each material rounded down). 0 = the item is only destroyed. Default 50.");
            RecycleMaxLevel = Int("98 - Recycling", "RecycleMaxLevel", 4, 1, 100,
                "rc_maxlevel", "",
                "Highest item level that is counted. A level 25 item with limit 4 returns as a level 4 item. Default 4.");
            RecycleWeapons = Bool("98 - Recycling", "RecycleWeapons", true,
                "rc_cat_weapons",
                "Weapons (swords, axes, maces, spears, knives, atgeirs, bows, crossbows, staffs) give materials back. Off = they are only deleted.");
            RecycleShields = Bool("98 - Recycling", "RecycleShields", true,
                "rc_cat_shields",
                "Shields and bucklers give materials back. Off = they are only deleted.");
            RecycleArmor = Bool("98 - Recycling", "RecycleArmor", true,
                "rc_cat_armor",
                "Helmets, chest armor, legs and capes give materials back. Off = they are only deleted.");
            RecycleAccessories = Bool("98 - Recycling", "RecycleAccessories", true,
                "rc_cat_accessories",
                "Utility items (belts and the like) and trinkets give materials back. Off = they are only deleted.");
            RecycleTools = Bool("98 - Recycling", "RecycleTools", true,
                "rc_cat_tools",
                "Tools (hammer, hoe, cultivator, pickaxes, fishing rod, torches) give materials back. Off = they are only deleted.");
            RecycleAmmo = Bool("98 - Recycling", "RecycleAmmo", true,
                "rc_cat_ammo",
                "Arrows, bolts, missiles and bombs give materials back. Off = they are only deleted.");
            RecycleFood = Bool("98 - Recycling", "RecycleFood", true,
                "rc_cat_food",
                "Food, meads and potions give their ingredients back (the share set above). Off = they are only deleted.");
            RecycleMaterials = Bool("98 - Recycling", "RecycleMaterials", true,
                "rc_cat_materials",
                "Crafted materials (bronze, nails, refined goods...), trophies and every other item with a recipe give materials back (the share set above). Note: with this on, an alloy such as bronze gives back part of its copper and tin. Off = they are only deleted.");
            ObliteratorRecycle = Bool("98 - Recycling", "ObliteratorReturnsMaterials", false, "rc_obl",
                "The Obliterator gives back the materials of what it destroys, like the recycle button " +
                "(with its own share below, and the same kinds of items and highest level), instead of coal. " +
                "Items without a recipe, or of a kind switched off above, still become coal. Quest items, " +
                "enchanted items and backpacks with items inside stay in it untouched. What does not fit in it " +
                "falls in front of it. Off keeps vanilla behavior.");
            ObliteratorPercent = Int("98 - Recycling", "ObliteratorPercent", 50, 0, 100, "rc_obl_pct", "%",
                "Share of the materials the Obliterator gives back (recipe plus upgrades, each material " +
                "rounded down). 0 = it makes coal as in the game. Default 50.");

            // 140: Coin pouch.
            CoinPouchEnabled = Bool("140 - Coin pouch", "CoinPouch", false, "cp_enable",
                "Adds a coin pouch beside the inventory, in the column of the armor and weight panels (under the recycle panel when that is on), with the same look. It shows how many coins it holds. Click: up to one stack of coins (999) goes to the inventory. Ctrl + click: every coin that fits goes to the inventory. Drag coins onto it to store them. Nothing is ever dropped on the ground: what does not fit stays in the pouch. While it is on, coins picked up from the ground or taken from chests and tombstones go straight into it, and traders (Haldor, Hildir...) take the price from it first and put the money of what you sell into it. Coins already in the inventory stay there until you drag them. Turning it off sends the coins back to the inventory as room allows; the rest stays kept until it is turned on again. The coins are saved with the character. Applies to every player. Default: off.");
            CoinPouchWeight = Bool("140 - Coin pouch", "CoinPouchWeight", true, "cp_weight",
                "The coins in the pouch weigh as much as in the inventory (the game's coin weight, 0.1 each: 1000 coins weigh 100). Off: they weigh nothing. Applies to every player. Default: on.");
            CoinPouchKeepOnDeath = Bool("140 - Coin pouch", "CoinPouchKeepOnDeath", false, "cp_keep",
                "Off: on death the coins of the pouch go to the tombstone with the inventory (as many as fit there; the rest stays in the pouch). On: the pouch stays with the player. Applies to every player. Default: off.");

            // 127: Extra slots.
            ExtraSlotsEnabled = Bool("127 - Extra slots", "ExtraSlotsEnabled", false, "es_enabled", "Adds a grid of extra slots next to the inventory (3 wide, up to 6 rows): armor (helmet, chest, legs, cape), utility and trinket, Wisplight, Wishbone, ammo, three quick-use slots with hotkeys and, optionally, food and mead slots. Each group can be turned on or off below. Items in them are saved with the character and, if the character dies, come back to the same slots when the tombstone is looted. Off keeps vanilla behavior and returns anything left in the slots to the inventory. Not used when another inventory-slot mod is installed.");
            ExtraSlotsArmor = Bool("127 - Extra slots", "ArmorSlots", true, "es_armor", "Helmet, chest, legs and cape slots. An item dropped there is equipped. Only used while extra slots are on.");
            ExtraSlotsUtility = Bool("127 - Extra slots", "UtilitySlots", true, "es_utilityslots", "Utility (belt) and trinket slots. An item dropped there is equipped. Only used while extra slots are on.");
            ExtraSlotsWisplight = Bool("127 - Extra slots", "WisplightSlot", true, "es_wisp", "Own slot for the Wisplight: while it is there its light works together with the utility item (for example with Megingjord). Changes game balance. Only used while extra slots are on.");
            ExtraSlotsWishbone = Bool("127 - Extra slots", "WishboneSlot", true, "es_wishbone", "Own slot for the Wishbone: while it is there it finds buried treasure and ores together with the utility item. Changes game balance. Only used while extra slots are on.");
            ExtraSlotsAmmo = Bool("127 - Extra slots", "AmmoSlot", true, "es_ammo", "Ammo slot (arrows, bolts and other ammo): keeps the ammo out of the inventory grid; the bow or crossbow still uses it. Only used while extra slots are on.");
            ExtraSlotsQuick = Bool("127 - Extra slots", "QuickSlots", true, "es_quick", "Three quick-use slots (any item; its key uses or equips the item in the slot). Only used while extra slots are on.");
            ExtraSlotsFood = Bool("127 - Extra slots", "FoodSlots", false, "es_food",
                "Three more slots, Food A, Food B and Food C, that only accept food (items that fill a food place). They only store: right click on the slot eats, like in the inventory; there are no hotkeys. Food picked up joins a matching stack in them, as with any stack in the inventory. Off returns anything left in them to the inventory. Only used while extra slots are on.");
            ExtraSlotsMead = Bool("127 - Extra slots", "MeadSlotsEnabled", false, "es_mead",
                "Three more slots, Mead A, Mead B and Mead C, that only accept meads and potions (consumables that give an effect and no food; mead bases are not accepted). They only store: right click on the slot drinks, like in the inventory; there are no hotkeys. Meads picked up join a matching stack in them, as with any stack in the inventory. Off returns anything left in them to the inventory. Only used while extra slots are on. Default: off.");
            ExtraSlotsAutoSlot = Bool("127 - Extra slots", "EquipGoesToSlot", false, "es_auto", "Equipping an armor piece, cape, belt, trinket, Wisplight, Wishbone or ammo from the inventory moves it straight into its extra slot (when that slot is on); an item already in the slot goes to the inventory cell. Only used while extra slots are on.");
            ExtraSlotsCtrlEquip = Bool("127 - Extra slots", "CtrlClickToSlot", false, "es_ctrl", "Ctrl + click on an item of the inventory sends it to its extra slot (helmet, chest, legs, cape, belt, trinket, Wisplight, Wishbone, ammo) and equips it; if the slot holds an item, the two swap places. Food and meads go to a food / mead slot holding the same item with room left, or else to an empty one (never a swap). With a chest open, Ctrl + click keeps the game's own action (moving the item to the chest). Only used while extra slots are on.");
            ExtraSlotsModifier = Key("127 - Extra slots", "QuickSlotModifierKey", "", KeyCode.None, "es_mod", "Optional modifier held together with the quick-slot keys. Empty (default) = the keys work alone (see 'A tap uses the slot'). With a modifier (for example LeftAlt) the slot is used at once by modifier + key and the key alone keeps only its game action. Personal: each player keeps their own key, it is never synchronized."); ExtraSlotsModifier.LocalOnly = true;
            ExtraSlotsKey1 = Key("127 - Extra slots", "QuickSlot1Key", "Z", KeyCode.Z, "es_key1", "Key of quick slot 1. Personal. Default: Z."); ExtraSlotsKey1.LocalOnly = true;
            ExtraSlotsKey2 = Key("127 - Extra slots", "QuickSlot2Key", "X", KeyCode.X, "es_key2", "Key of quick slot 2. Personal. Default: X (in the game X also sits down)."); ExtraSlotsKey2.LocalOnly = true;
            ExtraSlotsKey3 = Key("127 - Extra slots", "QuickSlot3Key", "C", KeyCode.C, "es_key3", "Key of quick slot 3. Personal. Default: C (in the game C also switches walk / run)."); ExtraSlotsKey3.LocalOnly = true;
            ExtraSlotsTapUses = Bool("127 - Extra slots", "QuickSlotTapUses", true, "es_tap",
                "Only without a modifier. A key that has no action in the game (Z) always uses its slot at once. A key that also has a game action (X sits down, C switches walk / run) is told apart by how long it is held: On (default) = a quick tap uses the slot and holding the key does the game's action; Off = a quick tap does the game's action and holding uses the slot. Because the mod must wait to know which one it is, the game's action of that key comes a moment later (the hold time below). This only happens while the slot holds an item: with the slot empty the key is the game's, with no delay. Personal."); ExtraSlotsTapUses.LocalOnly = true;
            ExtraSlotsHoldTime = Int("127 - Extra slots", "QuickSlotHoldTimeMs", 300, 150, 1000, "es_hold", "ms",
                "How long (milliseconds) a quick-slot key must be held to count as held and not as a tap. Default 300. Personal."); ExtraSlotsHoldTime.LocalOnly = true;
            ExtraSlotsHud = Bool("127 - Extra slots", "QuickSlotsOnHud", false, "es_hud",
                "Shows the quick slots that hold an item as small cells at the bottom left of the screen, under the food, the size of the food icons, with the key letter and the amount (copies of the game's own hotbar cells). Empty slots are not shown. Only used while the extra slots and the quick slots are on.");
            AmmoCounter = Bool("127 - Extra slots", "AmmoCounter", false, "es_ammo_count",
                "A bow or crossbow on the hotbar shows, in the top-right corner of its cell, how many arrows or bolts of the kind it will shoot you carry (red at 0). Works by itself (the extra slots do not need to be on).");
            ExtraInventoryRows = Int("127 - Extra slots", "ExtraInventoryRows", 0, 0, 3, "es_rows", "",
                "Extra rows of 8 slots in the player's own inventory, on top of the rows the game gives (4, plus the 2 that Haldor sells). 0 = off (vanilla). The game shows at most 9 rows, so with both of Haldor's upgrades only what fits is added. Works by itself (the extra slots above do not need to be on). Lowering it never drops anything: items in a removed row move to free slots, and a row that still holds items stays until it is emptied. Not used when another inventory-slot mod is installed.");

            // 99: Farming.
            GridEnabled = Bool("99 - Farming", "PlantingGridEnabled", false,
                "fm_grid",
                "With the Cultivator equipped, CTRL + arrows resize a grid of plants (rows x columns) planted in one action. Off keeps vanilla behavior.");
            GridMaxRows = Int("99 - Farming", "GridMaxRows", 100, 1, 100,
                "fm_rows", "",
                "Most rows the planting grid may have. Default 100.");
            GridMaxCols = Int("99 - Farming", "GridMaxColumns", 100, 1, 100,
                "fm_cols", "",
                "Most columns the planting grid may have. Default 100.");
            GridValidOnly = Bool("99 - Farming", "GridPlantValidOnly", false,
                "fm_valid_only",
                "Off: if any position of the grid is invalid nothing is planted. On: only the valid (green) positions are planted.");
            HarvestEnabled = Bool("99 - Farming", "AreaHarvestEnabled", false,
                "fm_harvest",
                "Modifier + harvest key picks every ripe plant of the aimed kind within the radius; modifier + replant key also replants. Off keeps vanilla behavior.");
            HarvestRadius = Float("99 - Farming", "AreaHarvestRadius", 10f, 1f, 50f,
                "fm_radius", "m",
                "Radius (meters) searched only when the harvest key is pressed. Default 10.");
            AncientRootYield = Int("99 - Farming", "AncientRootYieldPercent", 100, 100, 1000,
                "fm_root", "%",
                "How much sap an ancient root gives before it dries up. 100 = vanilla; higher drains the root slower; 1000 = infinite (the root never dries up). Set by the admin, synchronized with clients. Default 100 (vanilla). Range: 100 to 1000.");
            HarvestModifier = Key("99 - Farming", "AreaHarvestModifier", "LeftShift", KeyCode.LeftShift,
                "fm_mod_key", "Modifier held with the harvest and replant keys. Default: LeftShift.");
            HarvestKey = Key("99 - Farming", "AreaHarvestKey", "E", KeyCode.E,
                "fm_harvest_key", "Key that harvests the area (with the modifier). Default: E.");
            ReplantKey = Key("99 - Farming", "AreaReplantKey", "R", KeyCode.R,
                "fm_replant_key", "Key that harvests and replants the area (with the modifier). Default: R.");
            ReplantNeedAllSeeds = Bool("99 - Farming", "ReplantRequiresAllSeeds", false,
                "fm_need_seeds",
                "On: harvest and replant does nothing unless there are seeds for every plant. Off: everything ripe is harvested and as many plants as there are seeds are replanted.");
            ShowGrowTimer = Bool("99 - Farming", "ShowGrowthTimer", false,
                "fm_timer",
                "Shows the time left until the plant you aim at is ripe. Only the aimed plant is calculated.");
            PlantGrowSpeed = Int("99 - Farming", "PlantGrowthSpeed", 100, 1, 1000,
                "fm_grow_speed", "%",
                "100% = vanilla. Higher grows faster (up to 1000%), lower slower (1%).");
            PlantYield = Float("99 - Farming", "PlantYieldMultiplier", 1f, 0.1f, 10f,
                "fm_yield", "x",
                "Multiplies what crops give when harvested. 1 = vanilla. Result is rounded and never below 1.");
            CropsAnyBiome = Bool("99 - Farming", "CropsOutsideOriginalBiome", false,
                "fm_any_biome",
                "Crops can be planted and grow in any biome. Off keeps vanilla behavior.");
            ExtraCultivatorPlants = Bool("99 - Farming", "ExtraCultivatorPlants", false,
                "fm_extra_plants",
                "Adds available natural saplings to the Cultivator when their plantable piece already has a valid recipe. This does not make wild pickable objects free to duplicate. Disabled by default.");
            WildPlantsOwnBiome = Bool("99 - Farming", "WildPlantsOnlyInOwnBiome", false,
                "fm_wild_biome",
                "Needs More cultivator plants. When on, each wild plant of that option can only be planted in the biome where it grows in the wild: raspberry - Meadows; blueberry - Black Forest; cloudberry - Plains; red mushroom - Meadows and Black Forest; yellow mushroom - Black Forest and Swamp; blue mushroom - Black Forest; thistle - Black Forest and Swamp; dandelion - Meadows; fiddlehead and smoke puff - Ashlands; lingonberry - Mountains and Deep North. Anywhere else the game shows its wrong biome sign and the plant is not placed. These are the usual places: when the game's own spawn data of the world lists the plant, that data is used instead (the blue mushroom is always Black Forest). Saplings and the game's own crops are not affected. Off = anywhere. Disabled by default.");

            // 100: Portals.
            PortalsEnabled = Bool("100 - Portals", "PortalsEnabled", false,
                "pt_enabled",
                "Portals use a global registry: any portal can choose any other portal as destination, with one list, names and groups shared by everybody. Off keeps vanilla tag matching. Needs the mod on the server and on the players.");
            PortalOrgAdminOnly = Bool("100 - Portals", "OrganizationAdminOnly", true,
                "pt_admin_only",
                "On: only admins change the order, groups and names of the list. Off: any player can.");
            PortalMapPins = Bool("100 - Portals", "ShowPortalsOnMap", true,
                "pt_map",
                "Portals of the registry are shown on the map with the portal icon. Click one to see its name and distance; click it again to open the portal list with it highlighted.");
            PortalOrganizeModifier = Key("100 - Portals", "OrganizeModifier", "LeftAlt", KeyCode.LeftAlt,
                "pt_org_mod",
                "Modifier + E on a portal opens the window that organizes the portal list (drag and drop, groups, names). E alone opens the destination window; Shift + E renames the portal with the game's own text input. Default: LeftAlt.");
            PortalLimit = Int("100 - Portals", "MaxPortalsPerPlayer", -1, -1, 500,
                "pt_limit", "",
                "The most portals each player may build in the world (every kind of portal counted together, also portals of other mods). -1 = no limit (vanilla), 0 = players cannot build portals. Portals already built are never removed. Admins follow the limit too unless the option below says otherwise. The server counts the portals of each player and tells them; works with the portal registry on or off.");
            PortalLimitAdmins = Bool("100 - Portals", "PortalLimitIncludesAdmins", true,
                "pt_limit_admins",
                "On (default): admins (and the host) follow the portal limit above like everybody. Off: admins may build portals without limit.");
            FastPortals = Bool("100 - Portals", "FastPortals", false,
                "pt_fast",
                "Portal teleports are as fast as possible: a very short fade, and no fade or black screen when the destination is already loaded. Otherwise the wait ends when the destination objects finished loading. The game's own floor check always stays active. Off uses vanilla timing.");
            PortalPreview = Bool("100 - Portals", "DestinationPreview", false,
                "pt_preview",
                "A portal shows, inside its opening, a photo of what is in front of its destination portal. Each player's game takes that photo when the player is at the destination portal (on arrival, and again later so it stays recent) and keeps it on that player's PC: nothing is loaded or woken up at the destination. Each player can switch it off with a key while looking at a portal (switching it off also deletes the saved photos). Default: off.");
            PortalPreviewKey = Key("100 - Portals", "DestinationPreviewKey", "P", KeyCode.P,
                "pt_preview_key",
                "Key that switches the destination preview on or off for you, while looking at a portal. Personal: each player keeps their own key, it is never synchronized. Default: P.");
            PortalPreviewKey.LocalOnly = true;

            // 103: Seasonal items.
            SeasonalComfort = Bool("103 - Seasonal comfort", "IgnoreSeasonalRestrictions", false,
                "season_comfort",
                "Unlocks seasonal decorations (maypole and holiday comfort pieces) and seasonal crafting recipes throughout the year. Off restores their original availability.");

            // 104: HUD. Status effect layout and game clock.
            StatusRows = Int("104 - HUD Clock", "StatusEffectRows", 0, 0, 20, "hud_st_rows", "",
                "How many status effects (the icons with timers at the top right) are stacked before a new column starts. 0 = the game's own single list. Applies to every player. Default: 0. Range: 0 to 20.");
            StatusList = Bool("104 - HUD Clock", "StatusEffectList", false, "hud_st_list",
                "Shows the status effects as a list under the minimap, like a column: the icon on the left, the name beside it and the time after the name. A long name continues on the next line and that line gets taller. It places itself (under the minimap, and under the sailing indicators while sailing); the rows, size and offset options are only for the game's own list. Without a minimap the list starts where the game's own list is. Applies to every player. Default: OFF.");
            FoodColors = Bool("104 - HUD Clock", "FoodColors", false, "hud_food_colors",
                "The eaten foods at the bottom left of the screen show what they are for. Their time, a light background and a thin border around their icon turn red (health food), yellow (stamina food) or blue-lilac (any eitr), the colors the game gives those values in food descriptions; foods whose health and stamina are within 10 % of each other stay white. The game's blinking when a food runs out is kept. Applies to every player. Default: off.");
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
            SkillBars = Bool("104 - HUD Clock", "ShowSkillProgress", false, "hud_skills",
                "When a skill gains experience, a line appears centered under the stamina bar: the skill's icon, name and level, a golden progress bar and the percentage. It fades out a few seconds after the last gain; a level up shines gold. Applies to every player. Default: off.");
            SkillBarsSeconds = Int("104 - HUD Clock", "SkillProgressSeconds", 4, 2, 15, "hud_skills_time", "s",
                "How long a skill line stays after its last gain before fading out (a level up stays 2 s longer). Default: 4. Range: 2 to 15.");
            SkillBarsStep = Int("104 - HUD Clock", "SkillProgressStep", 0, 0, 100, "hud_skills_step", "%",
                "0 = the line shows on every gain. Above 0 it only shows each time the progress passes another step of this size (10 = at 10%, 20%, 30%...) and on every level up. 100 = only on level ups. Default: 0.");
            HudBossHealth = Bool("104 - HUD Clock", "ShowBossHealthNumbers", false, "hud_boss_hp",
                "The boss bar at the top of the screen also shows the boss's health, its maximum and the percentage. Applies to every player. Default: off.");
            HudEnemyHealth = Bool("104 - HUD Clock", "ShowEnemyHealthNumbers", false, "hud_enemy_hp",
                "The health bar over creatures also shows their health, its maximum and the percentage (same format as the boss bar). Applies to every player. Default: off.");
            HudHideEnemyBars = Bool("104 - HUD Clock", "HideCreatureHealthBars", false, "hud_hide_enemy_bar",
                "The health bar over creatures is not shown (their name, stars and alert mark stay). For servers that want fights without numbers. Applies to every player. Default: off.");
            HudHideBossBar = Bool("104 - HUD Clock", "HideBossHealthBar", false, "hud_hide_boss_bar",
                "The boss bar at the top of the screen is not shown. Applies to every player. Default: off.");
            SkillBarsLoss = Bool("104 - HUD Clock", "SkillProgressShowDeathLoss", true, "hud_skills_loss",
                "With the skill progress on: after a death, the skills that were lowered are shown in red (how much was lost) once the player is back. Default: on.");

            // 128: Items.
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
            QuickLoot = Bool("128 - Items", "FasterLootFromBodies", false,
                "qd_enabled",
                "A dead creature or animal drops its loot (and its body goes away) sooner, after the time below. Bodies of players are never touched. Off keeps vanilla behavior.");
            QuickLootSeconds = Float("128 - Items", "LootDropSeconds", 0.5f, 0f, 10f,
                "qd_seconds", "s",
                "Seconds after death before the loot drops. 0 = at once. Never later than the game's own time. Default: 0.5 s.");
            GrappleAutoPull = Bool("128 - Items", "GrapplingHookAutoPull", false,
                "grapple_auto",
                "A grappling hook fired with the special attack (middle mouse button) pulls you at once when it catches, like the normal attack, instead of waiting for a jump. Jumping still works. Off keeps vanilla behavior.");

            // 129: Day and night.
            DayMinutes = Int("129 - Day and night", "DayMinutes", 21, 1, 720, "dn_day", "min",
                "Real minutes of daylight in one game day. Vanilla: 21 min. The day counter never jumps when this changes.");
            NightMinutes = Int("129 - Day and night", "NightMinutes", 9, 1, 720, "dn_night", "min",
                "Real minutes of night in one game day. Vanilla: 9 min (a whole day = 30 min).");

            // 105: Additional QOL.
            TorchWarmth = Bool("105 - Additional QOL", "TorchKeepsYouWarm", false, "torch_warm",
                "While you hold a lit torch, you get the warmth of a campfire (no more Cold or Freezing), and a player right beside you is warmed too (half the reach of a campfire); only when you are also under a shelter, a little comfort for the Rested bonus. A torch put out by rain or water gives nothing, as usual. A small status with the torch's own icon and name shows while it warms you. Makes the cold of the mountains much easier. Default: off.");
            PlacedTorchWarmth = Bool("105 - Additional QOL", "PlacedTorchesKeepYouWarm", false, "torch_placed",
                "Lit fires you build that give no warmth in the normal game (wall and ground torches, sconces, braziers, lanterns...) warm whoever stands right next to them (half the reach of a campfire): no Cold or Freezing, with a small status showing the piece's icon and name. Rain puts them out as usual. Campfires and hearths already warm and are left to the game. Default: off.");
            PanelKey = Key("105 - Additional QOL", "PanelKey", "F3", KeyCode.F3,
                "panel_key",
                "Key that opens and closes this settings panel (the console command ultimateqol_config keeps working). Personal: each player keeps their own key, it is never synchronized."); PanelKey.LocalOnly = true;
            PlayerLimitEnabled = Bool("105 - Additional QOL", "OverrideMaxPlayers", false,
                "adv_max_enabled",
                "Override the vanilla maximum connected players. Some network backends impose their own limits; larger populations raise CPU, memory and bandwidth usage.");
            PlayerLimit = Int("105 - Additional QOL", "MaxPlayers", 20, 1, 64,
                "adv_max_players", "",
                "Maximum players allowed when the override is enabled. Default 20, range 1-64. Requires server lobby re-publication or restart to update the advertised capacity.");
            SleepPause = Bool("105 - Additional QOL", "StationsPauseWhileSleeping", false,
                "adv_sleep_pause",
                "Smelters, kilns, furnaces, spinning wheels, windmills, refineries and cooking stations do not work during the hours skipped by sleeping: they continue exactly where they were when everyone went to bed. Off: the game catches up the whole night at once when the players wake up (all products appear at the same moment, and food left cooking burns).");
            StationNoRoof = Bool("105 - Additional QOL", "CraftingStationsNeedNoRoof",
                false, "adv_station_roof",
                "Workbenches, forges and other crafting stations can be used without a roof (no \"needs a roof\" / \"too exposed\" message). Off: vanilla, the station must be under a roof.");
            AutoPickupModes = Bool("105 - Additional QOL", "AutoPickupOnlyKnownItems", false,
                "adv_pickup_modes",
                "The game's auto pickup key gets a third mode: ON (everything) -> only items you already carry -> OFF -> ON. A short message tells the mode each time. Off: the key works as in the game (on/off).");
            KeepCrossbowLoaded = Bool("133 - Combat", "PreserveLoadedCrossbows",
                false, "adv_crossbow", "Keep a crossbow charged after unequipping and re-equipping it; the state belongs to each item, not to every crossbow.");
            ParryMaxExtraMs = Int("133 - Combat", "ParryLagCompensationMs", 0, 0, 500,
                "cb_parry", "ms",
                "The most extra time added to the perfect-block window of a player connected to a server, to make up for the delay of the attack reaching them. The mod measures that delay itself (ping to the server, doubled when the attacker is another player) and never adds more than this. 0 = the game's own window (0.25 s). Default: 0. Range: 0 to 500 ms.");
            BlockStaggerReliable = Bool("133 - Combat", "BlockReducesDamageWhenStaggered",
                false, "cb_block",
                "On: a block that ends in a stagger still reduces the damage like a normal block (in the game that hit does full damage). Applies to each player's own character. A player with no stamina left is not helped. Default: off.");
            FreeSprint = Bool("133 - Combat", "FreeSprintOutOfCombat", false, "cb_sprint",
                "Running costs no stamina while no enemy is targeting the player. As soon as something targets the player, running costs stamina as usual. Some stamina is still needed to start running. Applies to each player's own character. Off keeps vanilla behavior.");
            ParryWindowMs = Int("133 - Combat", "ParryWindowMs", 250, 100, 1000, "cb_parry_win", "ms",
                "How long after raising the shield a block counts as a perfect block (parry) for players. Default 250 ms = vanilla. Higher is easier. Monsters that block are not changed. The lag compensation option adds its time on top of this.");
            ParryCostPct = Int("133 - Combat", "ParryStaminaPercent", 100, 0, 200, "cb_parry_cost", "%",
                "Stamina a perfect block (parry) costs the player, in % of the game's value. 100% = vanilla, 0% = free. Range 0-200%.");
            KnockbackPct = Int("133 - Combat", "MeleeKnockbackPercent", 100, 0, 300, "cb_knock", "%",
                "Knockback of the hits players do to enemies with melee weapons (swords, knives, clubs, axes, spears, atgeirs and fists), in % of the game's. 100% = vanilla, 0% = no knockback. Range 0-300%.");
            StaggerResistSec = Int("133 - Combat", "StaggerResistSeconds", 0, 0, 30, "cb_stag_time", "s",
                "After an enemy is staggered it takes less stagger damage for this many seconds (counted from the moment it staggers), so it cannot be stunned again at once. 0 = off (vanilla).");
            StaggerResistPct = Int("133 - Combat", "StaggerResistTakenPercent", 100, 0, 100, "cb_stag_pct", "%",
                "Needs the time above. Stagger damage an enemy takes during that time, in % of normal. 100% = no change, 0% = cannot be staggered. Range 0-100%.");
            Bow = ArcheryOptions("141 - Bows", true);
            Crossbow = ArcheryOptions("142 - Crossbows", false);

            BindSkillRewards();
            BindNewSystems();
            BindPlayerView();
            BindQolExtras();

            // 134: Auto map pins.
            AutoPinsOn = Bool("134 - Auto map pins", "Enabled", false, "ap_enabled",
                "Players get a map pin on what they find: a dungeon when they go in, an ore deposit when they mine it with a pickaxe, a wild plant when they pick it; runestones, flametal, petrified tissue and Leviathans when they come close. Plants close together share one pin. The pins use the game's own pictures and are made on each player's own map only. Nothing is revealed from afar. Default: off.");
            AutoPinRange = Int("134 - Auto map pins", "Range", 25, 10, 100, "ap_range", "m",
                "How close a player must come to a runestone, a Leviathan, flametal (at most 12 m) or petrified tissue (at most 15 m) for it to be pinned. Dungeons, ores and plants do not use this: they are pinned when entered, mined or picked. Default: 25 m. Range: 10 to 100 m.");
            AutoPinLooted = Bool("134 - Auto map pins", "CrossOffLootedDungeons", false, "ap_looted",
                "When every chest inside a dungeon was opened and emptied, the pin of its entrance is crossed off on that player's map (the game's own cross). The cross goes away by itself when the dungeon is filled again (its reset, or any chest found full again). Only the player's own map. Default: off.");
            ChestIgnoreOn = Bool("134 - Auto map pins", "ChestIgnoreBox", false, "chest_ignore",
                "Adds a small \"Ignore\" box to every chest window. A chest with the box ticked is left alone by quick deposit, crafting and building from nearby chests and by station automation (good for trophy or collection chests). The choice is saved in the chest itself. Default: off.");
            AutoPinDungeons = Bool("134 - Auto map pins", "DungeonEntrances", true, "ap_dungeons",
                "Pin dungeon entrances with the game's own \"T\" pin, one color per kind: Burial Chambers, Sunken Crypts, Frost Caves, Infested Mines, Troll Caves, Putrid Holes and, in the Deep North, Winding Tunnels and Mörkhalla. A dungeon is pinned when the player goes in. The pin stays on the map. Default: on.");
            AutoPinOres = Bool("134 - Auto map pins", "OreDeposits", true, "ap_ores",
                "Pin ore deposits (copper, tin, silver, obsidian, scrap...) the first time the player mines them with a pickaxe, so silver still has to be found with the wishbone. Flametal, petrified tissue and Leviathans are pinned when the player comes close. These pins are saved with the character (for each world), disappear when the deposit is gone and can be removed with a right click on the map. Default: on.");
            AutoPinRunestones = Bool("134 - Auto map pins", "Runestones", true, "ap_runes",
                "Pin runestones. The pin stays on the map. Default: on.");
            AutoPinBosses = Bool("134 - Auto map pins", "BossAltars", true, "ap_bosses",
                "The pin that appears when a player uses a boss altar (vegvisir) gets its own color and a line in the map legend, so players can show or hide it. Default: on.");
            AutoPinPlants = Bool("134 - Auto map pins", "WildPlants", true, "ap_plants",
                "Pin wild plants that the game does not let players plant: raspberry, blueberry and cloudberry bushes, thistle, dandelion and mushrooms. Each is pinned when the player comes within 10 m of it and shows the icon of what it gives; plants of a patch share one pin. These pins are saved with the character (for each world), disappear when the plant is gone and can be removed with a right click on the map. Default: on.");
            AutoPinFarms = Bool("134 - Auto map pins", "Plantations", false, "ap_farms",
                "Pin what the players grow: crops (carrot, turnip, onion, barley, flax) and plants that a player planted (for example berry bushes planted with the cultivator). All plants of a plantation that grow close together share ONE pin, whatever their kind; a plantation with several kinds shows the pictures of up to four of them (the most numerous first). A plantation of 10 plants or more gets a pin twice as big. Pinned when the player passes within 10 m of a grown plant. The distance between plants is the one of the plant pins below. Default: off.");
            AutoPinPlantSpacing = Int("134 - Auto map pins", "PlantPinSpacing", 10, 2, 30, "ap_plant_space", "m",
                "Wild plants of the same kind closer to each other than this belong to the same patch and share ONE pin, which stands on the plant in the middle of what was found. A patch of any size is one icon, because neighbours are followed one by one (a patch is never wider than 60 m). A patch of 3 plants or more gets a pin 1.5 times as big. Lower = a patch is split into several pins, higher = fewer pins. Default: 10 m. Range: 2 to 30 m.");
            AutoPinOreSpacing = Int("134 - Auto map pins", "OrePinSpacing", 20, 5, 60, "ap_ore_space", "m",
                "Ore deposits closer to each other than this belong to the same vein and share ONE pin, which stands on the deposit in the middle of what was found. Neighbours are followed one by one (a vein is never wider than 60 m). Lower = more pins, higher = fewer pins. Default: 20 m. Range: 5 to 60 m.");
            SmokeReduce = Bool("135 - Visual lag", "ReduceSmoke", false, "vl_smoke",
                "Reduces the smoke of fires, hearths, braziers, smelters, kilns and ovens, which costs frame rate in big bases. Fire, heat, fuel and cooking are not changed. Applies to every player. Default: off.");
            SmokeNear = Int("135 - Visual lag", "SmokeOnlyWithin", 0, 0, 200, "vl_smoke_near",
                "m",
                "Needs the option above. Smoke is only made while the player is this close to the fire; farther away there is none. 0 = no smoke at all. Default: 0. Range: 0 to 200 m.");
            DustCreatureSteps = Bool("135 - Visual lag", "HideCreatureFootstepDust", false,
                "vl_dust_c",
                "Hides the dust clouds raised by the footsteps of creatures (not players). Sounds and everything else stay. Off keeps vanilla behavior.");
            DustPlayerSteps = Bool("135 - Visual lag", "HidePlayerFootstepDust", false,
                "vl_dust_p",
                "Hides the dust clouds raised by the footsteps of players. Sounds and everything else stay. Off keeps vanilla behavior.");
            DustEffects = Bool("135 - Visual lag", "HideImpactDust", false, "vl_dust_fx",
                "Hides the dust clouds of hits, falls, building and similar effects (not footsteps). Sounds and everything else stay. Off keeps vanilla behavior.");
            FireShadowDist = Int("135 - Visual lag", "FireLightShadowDistance", 0, 0, 100, "vl_shadow",
                "m",
                "Lights of torches, campfires, braziers and other fires cast shadows only within this distance from the camera; farther away there are none. Saves frame rate in big bases. 0 = the game's own distance (vanilla). Range 0-100 m.");
            BindPerformance();
            ErrorProtection = Bool("135 - Visual lag", "ErrorProtection", true,
                "vl_guard",
                "Stops three known game errors that, once they start, repeat every frame and cost frame rate (usually caused by another mod or by a mod the server has and the player lacks): a broken entry in the list of loaded objects, objects of a kind the game does not have (tried again every frame), and breeding of a creature with missing parts. The guard only acts when the error happens; otherwise it costs nothing. Each case is written once in the log. Applies to every player. Default: on.");
            LoadingCleanup = Bool("135 - Visual lag", "CleanMemoryOnLoadingScreens",
                false, "vl_loadclean",
                "The game frees unused memory (textures, meshes and sounds nobody uses any more) once an hour in the middle of play, which is a visible stutter. With this on it is done on the black screens instead: when sleeping, respawning, pausing and on every long teleport (portal), at most every 3 minutes; in the middle of play only after 2 hours without any other cleanup. Off keeps vanilla behavior.");
            RepairOnWorkbenchOpen = Bool("105 - Additional QOL", "RepairAtWorkbenchOpen", false,
                "adv_repair_open",
                "Automatically use the current workstation's normal item-repair action until no more valid items can be repaired; never repairs items unavailable at that station.");
            RenameContainers = Bool("105 - Additional QOL", "RenameContainers", false,
                "adv_chest_name",
                "Alt+E on a player-built chest opens the game's text editor. Names are synchronized via the chest's ZDO; wards still protect access.");
            ChestNameTags = Bool("105 - Additional QOL", "ChestNameOnChest", false, "chest_tag",
                "Needs Rename chests. The name given to a chest is written on the chest itself: on the front and both sides (on the lid of a barrel), sized to fit, shown within 20 m. A chest without a name shows nothing. Carts and ships are never written on. Default: off.");
            ChestNameFaces = Int("105 - Additional QOL", "ChestNameFaces", 0, 0, 3, "chest_faces", "",
                "Where the name is written: 0 = front and sides (default), 1 = front only, 2 = sides only, 3 = all four sides. Faces that are not used cost nothing. A barrel always has it on its lid.");
            ChestNameStyle = Int("105 - Additional QOL", "ChestNameStyle", 0, 0, 2, "chest_style", "",
                "Look of the names written on chests: 0 = dark burnt paint on the wood (default), 1 = light gold, 2 = the color chosen below (red, green, blue). Gold and the chosen color are dimmed by the light of the scene.");
            ChestNameRed = Int("105 - Additional QOL", "ChestNameRed", 255, 0, 255, "chest_red", "",
                "Red part of the chosen color (0-255). Used when the look is 2.");
            ChestNameGreen = Int("105 - Additional QOL", "ChestNameGreen", 220, 0, 255, "chest_green", "",
                "Green part of the chosen color (0-255). Used when the look is 2.");
            ChestNameBlue = Int("105 - Additional QOL", "ChestNameBlue", 150, 0, 255, "chest_blue", "",
                "Blue part of the chosen color (0-255). Used when the look is 2.");
            ConsumeSwampKey = Bool("105 - Additional QOL", "ConsumeSwampKey", false,
                "adv_swamp_key",
                "Consumes one Swamp Key on successful opening of a locked Sunken Crypt door. Off preserves vanilla reusable keys.");
            RemoveNaturalPlants = Bool("105 - Additional QOL", "RemoveNaturalPlants", false,
                "adv_remove_plants",
                "Allow removing selected wild mushrooms, dandelions and cultivated plants directly while aiming at them. Never deletes containers or built structures.");
            RemovePlantsKey = Key("105 - Additional QOL", "RemovePlantsKey", "Delete", KeyCode.Delete,
                "adv_remove_key",
                "While aiming closely at a removable plant, press Delete to remove it. Only locally owned network objects are removed; existing harvesting stays vanilla.");
            SmartSnap = Bool("105 - Additional QOL", "SmartSnap", false,
                "adv_snap",
                "Generate a limited set of temporary snap points on selected buildable pieces that lack convenient anchors. Only generated when the build system requests snap points.");
            SnapContainers = Bool("105 - Additional QOL", "SnapContainers", true,
                "adv_snap_chests",
                "Add corner/edge snaps to buildable chests, including modded ones with a Container component.");
            SnapFences = Bool("105 - Additional QOL", "SnapFences", true,
                "adv_snap_fences",
                "Add simple edge snaps to common fences, stake walls and narrow structural pieces.");
            SnapStructures = Bool("105 - Additional QOL", "SnapSimpleStructures", false,
                "adv_snap_structures",
                "Also add simple edge snap points to basic buildable beams, walls, floors and wooden construction parts that have no native snap anchors. Off by default.");
            RecipeSearch = Bool("105 - Additional QOL", "RecipeSearch", false,
                "adv_recipe_search",
                "Adds a search box above the crafting list: type part of an item name, its description or an ingredient and only the matching recipes are listed. Off keeps vanilla behavior.");
            RecipeTypeFilter = Bool("105 - Additional QOL", "RecipeTypeFilter", false,
                "adv_recipe_types",
                "Adds a column of type buttons right under the game's repair button, beside the crafting window. The groups follow the station: at the cauldron the food by what it fills (health, stamina, eitr, balanced; dough and uncooked dishes count as the food they become); at the mead ketill the meads by what they do (healing, stamina, eitr, resistance, other effects); at the food preparation table the food, the feasts and the fishing baits; at every other station the item types (Food & potions, Weapons, Ammo, Armor, Shields, Materials, Tools, Trophies & other). Only the groups with something at this station are shown, plus All. Click one and only the recipes you know for that group are listed; click it again or All to see everything. Point at a button to see its name and how many recipes of that group you know here. Works in the Craft and Upgrade tabs and together with the recipe search. While it is on, the game's repair button is drawn as a matching hammer-and-anvil button at the top of the column and repairs exactly as before; at stations where nothing ever needs repairs (cauldron, mead ketill, food table) it is not shown. Off keeps vanilla behavior. Default: OFF.");
            RecipeTypeButtons = Bool("105 - Additional QOL", "RecipeTypeButtonsFramed", false,
                "adv_recipe_types_framed",
                "Your own look for the Recipe type buttons: ON = each icon sits on a button exactly like the game's repair button (dark, lighter while selected, with its wooden back); OFF = bare icons on a soft shade (transparent). Only the look changes. Default: OFF."); RecipeTypeButtons.LocalOnly = true;
            StackableChests = Bool("105 - Additional QOL", "StackableChests", false,
                "adv_snap_stack",
                "Chests (any player-built piece with a container) carry what is built on top of them, so a chest placed on another chest keeps its support instead of slowly breaking. Chest snap points also get the centre of the lid and of the bottom, so chests of different sizes stack centred. Off keeps vanilla behavior.");
            RestVote = Bool("105 - Additional QOL", "SleepVoting", false,
                "adv_sleep_vote",
                "Open a non-modal Y/N poll when the configured fraction of connected players lies in bed. Sleeping players count as yes. Server validates replies and decides when morning begins.");
            RestStartPercent = Int("105 - Additional QOL", "SleepRequestThreshold", 50, 1, 100,
                "adv_sleep_start", "%",
                "Percentage of players who must be in bed for a sleep vote to start. Default 50%; rounds up.");
            RestApprovePercent = Int("105 - Additional QOL", "SleepApprovalThreshold", 60, 1, 100,
                "adv_sleep_approve", "%",
                "Percentage of connected players whose approval is required. Sleeping players vote yes automatically. Default 60%; rounds up.");
            RestVoteSeconds = Int("105 - Additional QOL", "SleepVoteTimeout", 20, 5, 120,
                "adv_sleep_time", "s",
                "Seconds to respond with Y or N before the poll closes. Nonresponses count as no.");
            FoodNoDecay = Bool("105 - Additional QOL", "FoodNoDecay", false,
                "adv_food_full",
                "Food keeps giving its full health, stamina and eitr until it runs out, instead of fading as its time passes. The duration does not change. Off keeps vanilla behavior.");

            // 106: Server save
            ManualWorldSave = Bool("106 - Server save", "EnableEscServerSave", false,
                "adv_save_enabled",
                "Add a Save Server action to the Esc menu. Request is always verified by the server before a world save.");
            SaveForEveryone = Bool("106 - Server save", "AllowEveryoneToSave", false,
                "adv_save_all",
                "Off: only authorized server admins may request a save. On: any connected player may request a save; cooldown still applies globally.");
            SaveCooldownMinutes = Int("106 - Server save", "SaveCooldownMinutes", 1, 1, 60,
                "adv_save_cooldown", "min",
                "Global minimum interval between manually requested saves. At least one minute; server-enforced and shared by all players.");
            SmoothSave = Bool("106 - Server save", "SaveWithoutFreezing", false,
                "adv_smooth_save",
                "Automatic saves no longer freeze the game. Character (every player): the explored-map data is built on a worker thread, so saving no longer stutters for players who have explored much of the map; this works on every game version. World (server/host): recent game versions save the world in a new, much lighter way, writing only the parts that changed, so on those versions the game's own save is used and this setting changes nothing for the world. On older game versions, the copy the game makes before writing is spread over several frames, and anything that changes meanwhile is copied again at the end, so nothing is duplicated or lost. Logout, exit and immediate saves stay vanilla. Off keeps vanilla behavior.");

            // 122: Character data kept on the server.
            CharServerEnabled = Bool("122 - Character data", "SaveCharactersOnServer", false,
                "cd_enabled",
                "Off (default): characters stay on each player's computer, exactly as in the vanilla game. On: the server becomes the official source of every character (players, the host and administrators included). A character is registered on the first connection, restored from the server on every later connection, and saved by the server one character at a time. Changes made to the character in other servers are never imported afterwards. Saved automatically (no setting): about 3 minutes after a change, every 10 minutes when idle, never two characters at once, and at once on leaving, death, world save, kick and server stop. Players already online are controlled from their next connection. Leaving (logout or closing the game) waits until the server confirms the last version. Needs Ultimate QOL on the server and on every PC client; consoles cannot join.");
            CharAllowImport = Bool("122 - Character data", "AllowInitialImport", false,
                "cd_import",
                "First-access policy. Off (default): a character must be brand new (never played in any world) to be registered. On: a character that already exists on the player's computer is imported once, on the first connection, and becomes the official version. Afterwards the server version is always used. The original local character is never deleted.");
            CharLimit = Int("122 - Character data", "MaxCharactersPerAccount", 1, 1, 20,
                "cd_limit", "",
                "Maximum number of characters one account may register on this server. Default 1. Lowering it later never deletes registered characters.");

            // 148: Scheduled server restart (dedicated server only).
            RsEnabled = Bool("148 - Server restart", "ScheduledRestart", false, "rs_enabled", "Dedicated servers only. On: at the chosen times the server warns the players, saves everything, disconnects them safely and shuts down. Most hostings start a stopped server again by themselves, so in practice it restarts; when nothing starts it again, it stays off. In the last minute new connections are refused. Off (default): nothing of this page runs.");
            RsTimes = Text("148 - Server restart", "RestartTimesUtc", "", "rs_times", "Restart times of every day, in UTC, as HH:mm separated by commas (for example 05:00, 17:00). The panel shows and takes them in the admin's own time. Empty = no restart.");
            RsSkip = Text("148 - Server restart", "SkipRestartAt", "", "rs_skip", "The one next restart that was cancelled (UTC, yyyyMMddHHmm), set by the panel's button. Empty = none cancelled.");
            RsWarn60 = Bool("148 - Server restart", "Warn60Minutes", true, "rs_warn60", "Chat warning 1 hour before the restart. Default: on.");
            RsWarn30 = Bool("148 - Server restart", "Warn30Minutes", true, "rs_warn30", "Chat warning 30 minutes before the restart. Default: on.");
            RsWarn15 = Bool("148 - Server restart", "Warn15Minutes", true, "rs_warn15", "Chat warning 15 minutes before the restart. Default: on.");
            RsWarn5 = Bool("148 - Server restart", "Warn5Minutes", true, "rs_warn5", "Chat warning 5 minutes before the restart. Default: on.");
            RsWarn1 = Bool("148 - Server restart", "Warn1Minute", true, "rs_warn1", "Chat warning 1 minute before the restart. The message in the middle of the screen and the countdown at the bottom of the last minute are always shown. Default: on.");

            // 107: Notifications.
            LeftSideNotifications = Bool("107 - Notifications", "LeftSideNotificationQueue", false,
                "adv_notify_enabled",
                "Route small top-left game notifications into an unobtrusive left-aligned list. Ordinary important modal and center messages remain unchanged.");
            NotificationSeconds = Int("107 - Notifications", "NotificationLifetimeSeconds", 5, 1, 30,
                "adv_notify_seconds", "s",
                "Time a message stays visible. Oldest notifications expire first and new ones never extend older messages.");
            NotificationMax = Int("107 - Notifications", "MaximumNotifications", 6, 1, 12,
                "adv_notify_max", "",
                "Maximum simultaneous messages. When full, the oldest is removed before a new one is added.");
            GroupUnlocks = Bool("107 - Notifications", "GroupUnlockNotifications", false,
                "nt_group",
                "When many recipes or buildings unlock at once (a new material), one message per workbench or station shows how many and which (its icon cycles through them) instead of one popup each. Unlocks and the compendium are not changed. Off keeps vanilla behavior.");
            DeathMessages = Bool("107 - Notifications", "DeathMessages", false, "dm_enabled",
                "When a player dies, every player of the server sees it in the top-left messages (or in the left notification list when it is on), with the game's tombstone icon: the name and what killed them (a creature, another player, a fall, drowning, fire, frost, poison, smoke, lava, being crushed, the edge of the world). The server takes the name from its own list of players, so nobody can send a message in another player's name. Default: off.");

            // 109: Sleeping in other players' beds.
            SleepAnyBed = Bool("109 - Beds and boat camera", "SleepInAnyBed", false,
                "adv_any_bed",
                "Any player can sleep in a bed claimed by another player. Only sleeping: the bed keeps its owner and the sleeper's spawn point does not change. Every vanilla sleep rule still applies (night, roof, fire, no enemies, dry) and wards keep outsiders out. Off keeps vanilla behavior.");

            // 109: Boat camera.
            BoatCameraDistance = Int("109 - Beds and boat camera", "BoatCameraMaxDistance", 0, 0, 100,
                "adv_boat_cam", "m",
                "Extra maximum camera distance (zoom out with the mouse wheel) while steering a ship or standing on one, so big sails do not block the view. 0 = vanilla limit. Only raises the limit, never lowers it.");

            // 110: Signs.
            SignStylesEnabled = Bool("110 - Signs", "CustomSigns", false,
                "sg_enabled",
                "Using a sign opens this mod's editor: several lines of text, font, bold, italic, underline, capitals, alignment, size, text color, outline and soft glow, with a live preview on the sign. The look is saved on the sign and seen by every player with the mod. Off keeps the vanilla editor and look.");
            SignAllowHidden = Bool("110 - Signs", "AllowHiddenBoard", false,
                "sg_hidden",
                "Lets players hide the wooden board so only the letters remain, moved back against the wall. A hidden sign shows up only to someone holding the hammer and aiming at it (then E edits it and the hammer can remove it).");
            SignMaxSize = Int("110 - Signs", "MaxTextSize", 300, 100, 1000,
                "sg_max_size", "%",
                "Biggest letter size players may choose. 100% = vanilla size. Default 300%.");
            SignMaxChars = Int("110 - Signs", "MaxCharacters", 0, 0, 500,
                "sg_max_chars", "",
                "Maximum characters per sign. 0 = vanilla limit.");

            // 111: Sea serpents.
            SerpentSpawnPercent = Int("111 - Sea", "SerpentSpawnPercent", 100, 100, 1000,
                "sea_serpents", "%",
                "How many Sea Serpents the ocean spawns. 100% = vanilla. 200% = twice as often, twice the chance and up to twice as many around; up to 1000%. Serpents still appear only in deep ocean.");
            SerpentsByDay = Bool("111 - Sea", "SerpentsAlsoByDay", false, "sea_serpents_day",
                "Sea Serpents may also appear during the day (vanilla: mostly at night or in storms). Off keeps vanilla behavior.");

            // 111: Njord's Wrath.
            NjordWrath = Bool("111 - Sea", "NjordsWrath", false, "njord",
                "Njord's Wrath: only on the ocean, more storms, stronger wind that turns in gusts, rough sea and serpents hunting the ships (from intensity 2). The rest of the world does not change. Off = vanilla.");
            NjordLevel = Int("111 - Sea", "NjordsWrathIntensity", 1, 1, 5, "njord_lvl", "",
                "How angry Njord is: 1 = already hard sailing, 5 = endless storm, wind turning all the time and many serpents chasing the ship.");
            NjordFog = Bool("111 - Sea", "NjordsWrathNightFog", false, "njord_fog",
                "Njord's Wrath: thick fog on the ocean at night (a bit in the evening), thicker with the intensity. Needs Njord's Wrath on.");
            NjordLightning = Bool("111 - Sea", "NjordsWrathLightning", false, "njord_bolt",
                "Njord's Wrath: in rain and storms lightning strikes the sea around the ships, more often and closer with the intensity; at intensity 4 and 5 a strike next to a player hurts. Needs Njord's Wrath on.");
            NjordPoison = Bool("111 - Sea", "NjordsWrathPoisonWater", false, "njord_poison",
                "Njord's Wrath (from intensity 2): some circles of deep ocean are poisoned for half an hour, with a green haze around them; swimming or sailing inside poisons the player, and a circle once entered shows on the map. Needs Njord's Wrath on.");
            NjordWhirlpool = Bool("111 - Sea", "NjordsWrathWhirlpools", false, "njord_whirl",
                "Njord's Wrath (from intensity 3): some circles of deep ocean pull and spin the boats (a turning spiral on the water, and on the map only when right next to one); a full sail always gets out. Needs Njord's Wrath on.");
            NjordGhost = Bool("111 - Sea", "NjordsWrathGhostShip", false, "njord_ghost",
                "Njord's Wrath: now and then a ghost ship with draugr archers appears far from a ship in deep ocean and shoots accurate fire arrows at the players (only players are hurt; a boat only gets a scratch). It sinks away when a boat gets close; after it kills someone it leaves that region alone for 30 minutes. Needs Njord's Wrath on.");

            // 111: Player boat speed (per boat type; 100% = vanilla).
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

            // 111: Hull strength per boat type (% of each boat's own game health).
            BoatHpRaft = Int("111 - Sea", "HealthRaft", 100, 10, 1000, "boat_hp_raft", "%",
                "Health of the Raft, in % of the game's (300). 100% = vanilla. A damaged boat keeps the same share of its health when this changes (half health stays half). Repairs fill it up to the new value.");
            BoatHpKarve = Int("111 - Sea", "HealthKarve", 100, 10, 1000, "boat_hp_karve", "%",
                "Health of the Karve, in % of the game's. 100% = vanilla. A damaged boat keeps the same share of its health when this changes.");
            BoatHpLongship = Int("111 - Sea", "HealthLongship", 100, 10, 1000, "boat_hp_longship", "%",
                "Health of the Longship, in % of the game's. 100% = vanilla. A damaged boat keeps the same share of its health when this changes.");
            BoatHpDrakkar = Int("111 - Sea", "HealthDrakkar", 100, 10, 1000, "boat_hp_drakkar", "%",
                "Health of the Drakkar (Ashlands), in % of the game's. 100% = vanilla. A damaged boat keeps the same share of its health when this changes.");
            BoatHpOther = Int("111 - Sea", "HealthOtherBoats", 100, 10, 1000, "boat_hp_other", "%",
                "Health of every boat added by another mod, in % of its own. 100% = vanilla. A damaged boat keeps the same share of its health when this changes.");

            // 111: Rowing speed and nudge.
            BoatRowing = Int("111 - Sea", "RowingSpeed", 100, 100, 500, "boat_rowing", "%",
                "Speed of every boat while rowing (paddles, sail down), on top of the boat's own speed. 100% = vanilla. Range 100-500%.");
            BoatNudge = Bool("111 - Sea", "BoatNudge", false, "boat_nudge",
                "The player who steers a boat can press a key to give it a short push in the direction the camera looks (a little lift too), to get it off a shore or a rock. It only works while the boat is almost stopped, at most once every 1.5 seconds. Off keeps vanilla behavior.");
            BoatNudgeKey = Key("111 - Sea", "BoatNudgeKey", "J", KeyCode.J, "boat_nudge_key",
                "Key that gives the boat its push (needs the option above).");
            BoatNudgeStrength = Int("111 - Sea", "BoatNudgeStrength", 4, 1, 10, "boat_nudge_str", "m/s",
                "How much speed the push gives the boat, the same for a small boat and a big one. Default 4. Range 1-10.");

            // 111: No damage to boats from bumps on the water.
            BoatNoWaveDamage = Bool("111 - Sea", "NoWaveDamage", false, "boat_nowave",
                "Boats take no damage from hitting waves, rocks or the shore, nor from being upside down. Off keeps vanilla behavior.");

            // 112: Skills: gain per skill and loss on death.
            SkillsCustom = Bool("112 - Skills", "CustomSkills", false, "sk_enabled",
                "Turns on the skill rules below: experience gain per skill, loss on death and protected level. Off keeps vanilla behavior (including world modifiers).");
            SkillDeathLoss = Int("112 - Skills", "DeathLossPercent", 5, 0, 100, "sk_death_loss", "%",
                "Percentage of each skill level lost when the player dies (the game's normal difficulty uses 5%). 0% = skills never drop. Replaces the world modifier while custom skills are on.");
            SkillLossFloor = Int("112 - Skills", "ProtectedLevel", 0, 0, 100, "sk_floor", "",
                "Dying never takes a skill below this level. Skills already at or below it are not lowered. 0 = no protection.");
            SkillRecovery = Int("112 - Skills", "SkillRecoveryBonus", 0, 0, 200, "sk_recovery", "%",
                "After a death, a skill gains this much more experience until it is back at the highest level the player had reached (kept in the character). 0% = off, 100% = twice as fast. Not added to the catch up bonus: the bigger one counts. Range 0-200%.");
            SkillCatchUp = Int("112 - Skills", "WeaponCatchUpBonus", 0, 0, 200, "sk_catchup", "%",
                "A weapon skill (swords, knives, clubs, polearms, spears, axes, bows, crossbows, unarmed and the magics) that is behind the player's best weapon skill gains this much more experience until it catches up. 0% = off, 100% = twice as fast. Not added to the recovery bonus: the bigger one counts. Range 0-200%.");

            // 112: Shared combat experience.
            XpShare = Bool("112 - Skills", "SharedCombatExperience", false, "xp_share",
                "When a player's weapon skill rises from hitting a creature, the players close by get a part of it in the weapon they hold. Only real hits on creatures count (never players, tamed animals or a shared rise), players marked away get nothing, and each player gets at most what one busy fighter would share, however many fight around them. Off keeps vanilla behavior.");
            XpSharePercent = Int("112 - Skills", "SharedExperiencePercent", 25, 1, 100, "xp_share_pct", "%",
                "Part of the rise the players close by get. Default: 25%. Range: 1 to 100%.");
            XpShareRange = Int("112 - Skills", "SharedExperienceRange", 30, 5, 100, "xp_share_range", "m",
                "How close a player must be to the one who hits to get a part. Default: 30 m. Range: 5 to 100 m.");

            // One gain/loss pair per registered skill.
            SkillRules.CollectTypes();
            SkillRules.Gain.Clear();
            SkillRules.Loss.Clear();
            for (int i = 0; i < SkillRules.Types.Count; i++)
            {
                Skills.SkillType skill = SkillRules.Types[i];
                string name = skill.ToString();
                SkillRules.Gain[skill] = Int("112 - Skills", "Gain_" + name, 100, 0, 1000,
                    "sk_gain", "%",
                    "Experience gained in " + name + ". 100% = vanilla, 200% = twice as fast, 0% = never rises.");
                SkillRules.Loss[skill] = Int("112 - Skills", "Loss_" + name, 100, 0, 1000,
                    "sk_loss", "%",
                    "Share of the death loss for " + name + ". 100% = the general percentage, 50% = half of it, 0% = this skill never drops.");
            }

            // 118: Boss progression.
            BgLock = Bool("118 - Bosses", "LockAllBosses", false, "bg_lock",
                "Master lock: no boss can be summoned, on any day, whatever the other settings say. The offering is refused and not consumed.");
            BossRules.Define((order, name) => Int("118 - Bosses", "UnlockDay_" + order + "_" + name.Replace(" ", ""), 0, 0, 9999,
                "bg_day", "", "Game day from which " + name + " can be summoned (the day number the game shows). 0 = no day limit. The offering is refused and not consumed before that day."));
            BgPrevious = Bool("118 - Bosses", "RequirePreviousBossDefeated", false, "bg_previous",
                "A boss can only be summoned after ALL the bosses before it (Eikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader, Kall Fimbulbringer) have been defeated. Works together with the unlock days. Eikthyr is never affected.");
            BgPerPlayer = Bool("118 - Bosses", "PerPlayerProgress", false, "bg_perplayer",
                "Whose kills count for the boss order, the portal ores, the dungeons and the mist. Off: a boss killed by anyone counts for everybody. On: each player only counts the bosses they took part in killing in this world (hit it, or were within 40 m when it died).");
            BgPowers = Bool("118 - Bosses", "ForsakenPowerRequiresKill", false, "bg_powers",
                "A Forsaken stone only gives its power to a player who took part in killing that boss (hit it, or was within 40 m when it died). A player who already had that power, or who knows the boss's trophy (killed it before this rule), keeps access. Off keeps vanilla behavior.");
            BgKeyItems = Bool("118 - Bosses", "KeyItemsRequireKill", false, "bg_keyitems",
                "The antler pickaxe, the crypt key, the wishbone and the wisp light only work for a player who killed the boss before them (Eikthyr, The Elder, Bonemass, Yagluth), even when another player gave them the item. Off keeps vanilla behavior.");
            BgTraders = Bool("118 - Bosses", "TradersFollowPlayerProgress", false, "bg_traders",
                "What Haldor, Hildir and the Bog Witch only sell after a boss is only sold to players who took part in killing it (the game uses the world's progress). Off keeps vanilla behavior.");
            BgMinPlayers = Int("118 - Bosses", "MinPlayersToSummon", 1, 1, 10, "bg_minplayers", "",
                "Players needed within 30 m of the altar to summon a boss (the one summoning included). 1 = vanilla. The offering is refused and not consumed when there are fewer.");
            BgDropsPerPlayer = Bool("118 - Bosses", "BossDropsPerPlayer", false, "bg_drops",
                "Each player within 50 m when a boss dies gets the boss's trophy and its single items (antler, crypt key, wishbone...): the boss drops one per player. Items the game drops in stacks (dragon tears...) stay as they are. Off keeps vanilla behavior.");
            PlCraft = Bool("118 - Bosses", "ProgressLockCrafting", false, "pl_craft",
                "Crafting and upgrading an item that belongs to a biome whose boss the player has not killed yet is refused: the player needs the boss of the PREVIOUS biome dead (Black Forest items after Eikthyr, Swamp items after The Elder, and so on). Food and drinks are the Cooking option. What an item belongs to comes from its materials, so items of other mods follow too. Nothing is taken from the inventory. Follows personal progress. Off keeps vanilla behavior.");
            PlBuild = Bool("118 - Bosses", "ProgressLockBuilding", false, "pl_build",
                "Placing a building piece made of materials of a biome whose boss the player has not killed yet (the boss of the PREVIOUS biome) is refused. Follows personal progress. Off keeps vanilla behavior.");
            PlCook = Bool("118 - Bosses", "ProgressLockCooking", false, "pl_cook",
                "Cooking food and drinks (cauldron, prep table), putting raw food on the cooking station and filling the fermenter is refused while the player has not killed the boss of the PREVIOUS biome of the food's ingredients. Follows personal progress. Off keeps vanilla behavior.");
            PlUse = Bool("118 - Bosses", "ProgressLockUsing", false, "pl_use",
                "Equipping an item or eating a food of a biome whose boss the player has not killed yet (the boss of the PREVIOUS biome) is refused, even when another player gave it. Such items show a small ? in the inventory and a line on their card. Nothing is taken from the inventory, and what the player already wears when entering the world stays worn. Follows personal progress. Off keeps vanilla behavior.");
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
            BgDespawnMinutes = Int("118 - Bosses", "AbandonedBossMinutes", 0, 0, 120, "bg_despawn", "min",
                "A summoned boss gets a timer of this many minutes. When it ends and no player is within 300 m the boss is removed; if someone is near, the timer starts again. Killing the boss drops the timer. Only bosses summoned after a change use the new value. 0 = off.");
            BgSwampWeather = Bool("118 - Bosses", "SwampClearsAfterBonemass", false, "bg_swamp_weather",
                "Once Bonemass is defeated the Swamp stops raining and gets dry weather. Follows personal progress.");
            BgNorthWeather = Bool("118 - Bosses", "DeepNorthCalmsAfterKall", false, "bg_north_weather",
                "Once Kall Fimbulbringer is defeated the Deep North stops snowing: calm weather without freezing blizzards. Follows personal progress.");
            BgNoVegvisir = Bool("118 - Bosses", "DisableVegvisirs", false, "bg_novegvisir",
                "The boss stones (Vegvisir) show no text when looked at and do nothing when E is pressed, so they never add a boss pin to the map. Players have to find the altars themselves. Off keeps vanilla behavior.");

            // Boss scoreboard: the damage of each player when a boss dies.
            BossScoreboard = Bool("118 - Bosses", "BossScoreboard", false, "boss_board",
                "When a boss dies, a panel appears on screen for everyone with the damage of each player (percent, a bar, damage per second and deaths), the fight time, the biggest hit and the final blow. It does not block the character. It hides after 15 seconds or with the key below. Off keeps vanilla behavior.");
            BossScoreboardKey = Key("118 - Bosses", "BossScoreboardKey", "Backspace", KeyCode.Backspace, "boss_board_key",
                "The key that hides the boss panel at once. It hides on its own after 15 seconds anyway.");

            // Boss records kept on the server, shown at the altar.
            BossRecords = Bool("118 - Bosses", "BossRecords", false, "boss_records",
                "Keeps the server's records of each boss (fastest times, most kills, best damage per second, last kill). Looked at on the boss altar, with tabs. Needs the boss panel option to be useful. Off keeps vanilla behavior.");
            BossRecordsKey = Key("118 - Bosses", "BossRecordsKey", "LeftAlt", KeyCode.LeftAlt, "boss_rec_key",
                "The modifier held with the use key at a boss altar to open its records. Only used when records are on.");

            // 120: Server management and managed mod lists.
            MgAdminManage = Bool("120 - Management", "MasterManagesAdmins", false, "mg_admin_manage",
                "Lets the admin master (the first ID of adminlist.txt) add and remove admins in the panel. Only the master can change this option. Off: admins are only changed in adminlist.txt.");
            MgModCheck = Bool("120 - Management", "RequireSameMods", false, "mg_mod_check",
                "Every player must run the same mods as the server, with exactly the same versions (optional mods excepted). Players who differ are disconnected and see in the main menu exactly what is missing, different or extra. Requires Ultimate QOL on every player.");
            MgPatcherCheck = Bool("120 - Management", "BlockUnknownPatchers", false, "mg_patcher_check",
                "Players may only have the BepInEx patchers (BepInEx/patchers) the server also has, with the same versions.");
            MgOptionalMods = Text("120 - Management", "OptionalMods", "", "mg_optional_mods",
                "GUIDs of server mods that players may or may not have (separated by ;). Edited on the Mods page.");

            // The admin's own recipe changes, edited on the Recipes page.
            RecipeChanges = Text("120 - Management", "RecipeChanges", "", "rc_changes",
                "The admin's changes to recipes (game and other mods), edited on the Recipes page. Empty = every recipe as the game and the mods made it.");
            // Buildable pieces: costs, station and on/off.
            BuildCostChanges = Text("120 - Management", "BuildCostChanges", "", "rc_build_changes",
                "The admin's changes to building pieces (costs, station, on/off), edited on the Recipes page. Empty = every piece as the game and the mods made it.");

            // Mod manager: the admin's changes to creatures, items and texts.
            MmOn = Bool("120 - Management", "ModManager", false, "mm_on",
                "Mod Manager: the admin's changes to creatures (health, speed, resistances, attacks, drops) and the admin's translations are used. Off: every creature and text as the game and the mods made them (the changes are kept for later).");
            CreatureChanges = Text("120 - Management", "CreatureChanges", "", "mm_changes",
                "The admin's changes to creatures, edited on the Mod Manager page. Empty = every creature as the game and the mods made it.");
            ItemChanges = Text("120 - Management", "ItemChanges", "", "mm_item_changes",
                "The admin's changes to item attributes (weight, stack, food values, armor, damage and so on), edited on the Mod Manager page. Empty = every item as the game and the mods made it.");
            if (RecipeChanges != null) RecipeChanges.MaxText = 60000;
            if (BuildCostChanges != null) BuildCostChanges.MaxText = 60000;
            if (CreatureChanges != null) CreatureChanges.MaxText = 60000;
            if (ItemChanges != null) ItemChanges.MaxText = 60000;
            MgAdminMods = Text("120 - Management", "AdminOnlyMods", "", "mg_admin_mods",
                "GUIDs of mods only admins (adminlist.txt) and the host may use (separated by ;). Other players who have one are disconnected.");

            // 123: Connection.
            NetCapacity = Bool("123 - Connection", "AdaptiveSendCapacity", false, "cn_capacity",
                "Adaptive send capacity (Steamworks only, decided for each connection on its own). The game sends at a fixed 150 KB/s and queues at most 10 KB of world data per player. On: every connection starts with up to 256 KB/s and a world-data queue sized for it; a connection that shows packet loss or a growing queue is lowered step by step (below the game's value if needed, so a weak link gets less data at once instead of falling behind), and recovers slowly when it is good again. A connection that really needs more is raised up to 512 KB/s. Nothing is needed on the other players. Off keeps vanilla behavior.");
            NetCompress = Bool("123 - Connection", "WorldDataCompression", false, "cn_compress",
                "Compresses the world synchronization data between two machines that both run this mod on Steamworks (PlayFab already compresses by itself). Negotiated first: a player without the mod keeps the normal messages. Cuts a large part of that traffic for a small CPU cost. Off keeps vanilla behavior.");
            NetTimeout = Int("123 - Connection", "ConnectionTimeoutSeconds", 30, 30, 600, "cn_timeout", "s",
                "Seconds without an answer before a connection is dropped. The game uses 30 s, which drops players on heavy worlds, big bases or slow loading. Also used for the configuration other mods send on joining (ServerSync and Jotunn mods), which the game also cuts at 30 s. Never lowers a value another mod raised. 30 = vanilla.");
            NetMonsters = Bool("123 - Connection", "SmartMonsterManagement", false, "cn_mon",
                "When the player who owns nearby monsters is in trouble for 10 s (bad connection, or their game under about 25 FPS or hitching), the monsters go to a nearby player who is clearly better (health 0.8+, at least 0.3 better, within 48 m, at most 15 monsters). Health = worst of connection and performance (players with the mod report their FPS; others are judged by connection only). Never bosses or tamed animals; a monster changes owner at most once every 30 s. Off keeps vanilla behavior.");

            // 125: Wards.
            WardSystem = Bool("125 - Wards", "WardSystem", false, "wd_enabled",
                "Off: vanilla wards. On: the wards of this mod: the admin chooses the allowed shapes and the size limits, each owner chooses shape and size in the ward panel (Alt + E), only the owner adds and removes permitted players (nobody adds themselves any more), permitted players can turn it on and off, items of other players are protected (chests, carts, ships, stations, item stands, crops, items on the ground, pieces), a limit of wards per player, wards are never placed in dungeons and never overlap a ward of another owner. Admins remove any ward with the hammer.");
            WardAllowCircle = Bool("125 - Wards", "AllowCircle", true, "wd_circle", "Owners may give their ward a circle area (the vanilla shape).");
            WardAllowSquare = Bool("125 - Wards", "AllowSquare", true, "wd_square", "Owners may give their ward a square area. It turns with the ward when it is built.");
            WardAllowRect = Bool("125 - Wards", "AllowRectangle", true, "wd_rect", "Owners may give their ward a rectangle area (width and length chosen separately). It turns with the ward when it is built.");
            WardMinSize = Int("125 - Wards", "MinimumSize", 8, 1, 100, "wd_min", "m",
                "Smallest reach an owner can choose: distance from the ward to the edge of its area (circle: radius; square and rectangle: half of the side). Default 8.");
            WardMaxSize = Int("125 - Wards", "MaximumSize", 32, 1, 100, "wd_max", "m",
                "Largest reach an owner can choose (vanilla ward: 32). Lowering it shrinks the wards that were bigger at once. Default 32.");
            WardVisible = Bool("125 - Wards", "ShowArea", true, "wd_visible", "On: the edge of the area is drawn on the ground while looking at the ward, and the shield flashes when someone without permission tries something. Off: nothing is shown, the protection works the same.");
            WardLimit = Int("125 - Wards", "WardsPerPlayer", 1, 0, 50, "wd_limit", "",
                "How many wards each player may have in the world. 0 = no limit. Wards that already exist are kept; only new ones are refused. Admins have no limit. Default 1.");
            WardAdminBypass = Bool("125 - Wards", "AdminsIgnoreWards", false, "wd_admin_pass",
                "On: admins open chests and doors and use everything inside any ward as if they were permitted. Off: admins follow the wards like everybody (they can still remove a ward with the hammer).");
            WardSanctuary = Bool("125 - Wards", "Sanctuary", false, "wd_sanct",
                "A ward can become a sanctuary: nobody gets hurt inside (no PvP either), monsters do not enter, do not spawn and ignore the players and tamed animals inside, and nobody inside can hurt a monster outside. Players without permission cannot enter and are put outside if they arrive by portal or log in inside. Bosses ignore all of this, and a living boss within 200 m switches the sanctuary off until about 10 s after it dies or leaves (a sanctuary is never a safe spot to fight a boss from). Needs a bed and a workbench inside the area and the minimum time below. The owner of each ward can let monsters in from the ward panel.");
            WardSanctuaryMinutes = Int("125 - Wards", "SanctuaryMinutes", 60, 1, 1440, "wd_sanct_min", "min",
                "How long a ward must exist, with a bed and a workbench inside its area, before it becomes a sanctuary. The ward checks every 30 minutes.");
            WardSanctuaryNoPlantPins = Bool("125 - Wards", "NoPlantPinsInSanctuary", false, "wd_sanct_noplants",
                "Needs Wards on. Lets the owner of a ward choose, in the ward panel, that wild plants and plantations inside its area get no map pin (a base is full of berry bushes and flowers); the pins already there are taken away. It works in any ward, sanctuary or not. Off = the switch is not shown and every plant keeps its pin. Default: off.");
            WardMapAreas = Bool("125 - Wards", "ShowWardsOnMap", false, "wd_map",
                "Needs Wards on. Lets the owner of a ward choose, in the ward panel, to show its area on the large map of every player (the exact shape, in the blue of the dome). Only switched on wards are shown. Off = the switch is not shown and no ward appears on the map. Default: off.");
            FreecamEnabled = Bool("126 - Admin camera", "FreeCamera", false, "fc_enabled",
                "Admins can switch to a free camera with the key below, to record fights: the camera flies freely, the character becomes invisible to everyone (body, name, health bar and map marker), takes no damage, does not get hungry and monsters ignore it, and every HUD disappears. The key again returns the character to where it was.");
            FreecamKey = Key("126 - Admin camera", "FreeCameraKey", "F10", KeyCode.F10, "fc_key",
                "Key that turns the admin free camera on and off. Default: F10.");
            BuildCamEnabled = Bool("130 - Build camera", "BuildCamera", false, "bc_enabled",
                "Players can detach the camera to place buildings from a distance, only with the hammer in hand and only while standing inside an active sanctuary (or next to a workbench when Require a sanctuary is off). The character stays where it is, visible and vulnerable, and cannot move at all (auto-run included); attacking, using items and eating are blocked while the camera is out, and the camera leaves automatically on damage, when an enemy gets close, when the sanctuary switches off (a boss nearby) or when the hammer is put away. Esc, the game menu and the settings panel close it too. The server also checks the sanctuary. Needs Wards and Sanctuary on. Default: off.");
            BuildCamRequireSanct = Bool("130 - Build camera", "RequireSanctuary", true, "bc_reqsanct",
                "On: the camera can only be used inside an active sanctuary (Wards and Sanctuary must be on). Off: it can also be used outside a sanctuary, anywhere there is a workbench close by (within its building range, the same rule as for building); inside a sanctuary it still works with or without a workbench. The maximum distance below applies either way. Default: on (as in 1.0.0).");
            BuildCamKey = Key("130 - Build camera", "BuildCameraKey", "F8", KeyCode.F8, "bc_key",
                "Key that sends the camera out and brings it back. Default: F8."); BuildCamKey.LocalOnly = true;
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
            // 136: Dungeons.
            FastDungeons = Bool("136 - Dungeons", "FastEntryAndExit", false, "dg_fast",
                "Going into a dungeon and coming out is as fast as possible: no fade or black screen when the other side is already loaded (the usual case, because a dungeon is part of the same area as its entrance). If it is not loaded yet, a very short fade and the game waits until the ground is there. Off uses vanilla timing.");
            DgEnabled = Bool("136 - Dungeons", "CustomRoomCount", false, "dg_enabled",
                "On: every dungeon built from rooms (burial chambers, sunken crypts, caves, mines...) gets a number of rooms between the minimum and maximum below. Off: the game's own numbers. Camps are never changed. Only dungeons not generated yet are affected: the game builds a dungeon once, when a player first loads its area (getting close is enough, going in is not needed), and saves it in the world, so dungeons already generated keep their rooms, even with this option on. All players must use the same numbers: they are synchronized. Default: off.");
            DgMin = Int("136 - Dungeons", "MinRooms", 20, 10, 150, "dg_min", "",
                "Fewest rooms a dungeon may get. Needs the option above. Default: 20. Range: 10 to 150.");
            DgMax = Int("136 - Dungeons", "MaxRooms", 40, 10, 500, "dg_max", "",
                "Most rooms a dungeon may get. Never below the minimum. Dungeons stop growing when the space they have is full, so very high numbers only slow the generation down. Needs the option above. Default: 40. Range: 10 to 500.");
            // Per dungeon: a minimum and a maximum of its own (0 = the general ones).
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
                "Fewest rooms of the Infested Citadel (Queen) (Mistlands). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 150.");
            DgQueenMax = Int("136 - Dungeons", "InfestedCitadelMaxRooms", 0, 0, 500, "dg_queen_max", "",
                "Most rooms of the Infested Citadel (Queen) (Mistlands). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 500.");
            DgHoleMin = Int("136 - Dungeons", "WindingTunnelsMinRooms", 0, 0, 150, "dg_hole_min", "",
                "Fewest rooms of Winding Tunnels (Deep North). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 150.");
            DgHoleMax = Int("136 - Dungeons", "WindingTunnelsMaxRooms", 0, 0, 500, "dg_hole_max", "",
                "Most rooms of Winding Tunnels (Deep North). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 500.");
            DgMorkMin = Int("136 - Dungeons", "MorkhallaMinRooms", 0, 0, 150, "dg_mork_min", "",
                "Fewest rooms of Mörkhalla (Deep North). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 150.");
            DgMorkMax = Int("136 - Dungeons", "MorkhallaMaxRooms", 0, 0, 500, "dg_mork_max", "",
                "Most rooms of Mörkhalla (Deep North). 0 = use the game's own number (the general numbers do not apply). Range: 0 to 500.");
            // 137: Dungeon reset. One timer per dungeon, each kind can get its own days.
            DgrEnabled = Bool("137 - Dungeon reset", "ResetDungeons", false, "dgr_enabled",
                "On: the inside of every dungeon is built again (new loot, creatures and doors; the layout stays the same only if the room numbers have not changed since the dungeon was built) every so many game days. Off: dungeons never reset, like vanilla. The entrance, the terrain and everything built outside stay as they are. Each dungeon has its own timer, which starts the first time the mod sees it. A dungeon is only reset while no player is inside it, by the game that owns it and stands near its entrance. Needs the mod on the server too. A dungeon found incomplete (missing rooms the game requires, such as a lower floor) is rebuilt right away, once nobody is inside. Default: off.");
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
                "On: a dungeon is not reset while something a player built is inside it (it is tried again later). Off: anything built inside is lost at the reset. A player inside or a tombstone always stops the reset. Default: on.");
            // The counter of the panel's "Rebuild all dungeons".
            DgrEpoch = Int("137 - Dungeon reset", "RebuildAllCounter", 0, 0, 1000000, "dgr_rebuild", "",
                "Counts the presses of the panel's \"Rebuild all dungeons\" button (do not edit it by hand). Every press makes each dungeon that was built before it be built again, one at a time, when its area is loaded and nobody is inside. Default 0.");

            // 138: Anti-AFK.
            AfkEnabled = Bool("138 - Anti AFK", "AntiAFK", false, "afk_enabled",
                "Players who are away, or let a program play for them, must type a random code to go on. Until then the character cannot act and the other players see AFK above it. Always works on a dedicated server (even with one player) and in a hosted world while someone is connected; not in single player. Off = nothing runs.");
            AfkMinutes = Int("138 - Anti AFK", "AwayMinutes", 10, 5, 120, "afk_minutes", "min",
                "Time before a player counts as away. Default: 10 minutes. Range: 5 to 120.");
            AfkPatterns = Bool("138 - Anti AFK", "DetectAutoClickers", true, "afk_patterns",
                "Also catches programs that play for the player (auto clickers, macros). A person playing normally is not caught. Default: on.");
            AfkKick = Bool("138 - Anti AFK", "KickInsteadOfLock", false, "afk_kick",
                "Off: the character stays locked until the code is typed. On: a player who does not type the code within 60 seconds is disconnected from the server. Default: off.");

            // 139: Ultimate Stone.
            StoneEnabled = Bool("139 - Ultimate Stone", "Enable", false, "us_enable",
                "Turns the Ultimate Stone on: a buildable stone that, lit and fed with fuel, keeps the zones around it running with no player near (tamed animals, plants, stations, allowed spawners). Off: the stone leaves the hammer and stones already built do nothing. Default: off.");
            StoneAdminsBuild = Bool("139 - Ultimate Stone", "OnlyAdminsCanBuild", true, "us_admin_build",
                "On: only admins see the stone in the hammer, and a stone placed by anyone else can only be lit by an admin. Other players can still use a stone an admin built (see WhoCanUse). Default: on.");
            StoneWhoUses = Int("139 - Ultimate Stone", "WhoCanUse", 1, 0, 2, "us_who_use", "",
                "Who can light, put out, refuel and switch the spawners of a stone: 0 = its owner and admins, 1 = also players with access to the ward that covers it (no ward: owner and admins), 2 = anyone. Checked by the server. Default: 1.");
            StoneAdminsIgnoreLimits = Bool("139 - Ultimate Stone", "AdminsIgnoreLimits", false, "us_admin_limits",
                "On: stones owned by admins do not count in the limits per player and per server. Default: off.");
            StoneArea = Int("139 - Ultimate Stone", "AreaSize", 1, 0, 1, "us_area", "",
                "0 = only the zone of the stone (64 x 64 m). 1 = the zone of the stone and the 8 around it (192 x 192 m). Default: 1.");
            StonePerPlayer = Int("139 - Ultimate Stone", "StonesPerPlayer", 1, 0, 10, "us_per_player", "",
                "How many lit stones each player may own. 0 = players cannot light their stones (only admins' stones, when admins ignore the limits). Checked when a stone is lit: lowering it does not put out stones already lit. Default: 1. Range: 0 to 10.");
            StoneServerMax = Int("139 - Ultimate Stone", "StonesOnServer", 5, 0, 50, "us_server_max", "",
                "How many stones may be lit in the whole world (stones of admins who ignore the limits are not counted). 0 = none. Default: 5. Range: 0 to 50.");
            StoneEmptyMinutes = Int("139 - Ultimate Stone", "EmptyServerMinutes", 60, 0, 720, "us_empty", "min",
                "Dedicated server: the game stops the world clock while nobody is online, so nothing grows, breeds or ferments. With a stone lit, the clock keeps going for this many minutes after the last player leaves (fuel is used during that time). 0 = the game's own rule. Default: 60. Range: 0 to 720.");
            StoneFuelItem = Text("139 - Ultimate Stone", "FuelItem", "SurtlingCore", "us_fuel_item",
                "Prefab name of the item burned as fuel. Default: SurtlingCore.");
            StoneMinutesPerFuel = Int("139 - Ultimate Stone", "MinutesPerFuel", 15, 5, 240, "us_minutes", "min",
                "Real minutes one fuel item lasts while the server runs (a game day is 30 minutes). Default: 15 (4 per hour). Range: 5 to 240.");
            StoneCapacity = Int("139 - Ultimate Stone", "FuelCapacity", 48, 1, 200, "us_capacity", "",
                "Most fuel items a stone holds. Full time = capacity x minutes per fuel (default: 48 x 15 min = 12 h). Range: 1 to 200.");
            StoneInfinite = Bool("139 - Ultimate Stone", "InfiniteFuel", false, "us_infinite",
                "On: a lit stone never uses fuel. Default: off.");
            StoneRecipe = Text("139 - Ultimate Stone", "Recipe",
                "Thunderstone:20,SurtlingCore:20,Iron:10,GreydwarfEye:20,Stone:30", "us_recipe",
                "Build cost as Item:amount separated by commas (prefab names). Unknown names are skipped and written in the log. Default: Thunderstone:20,SurtlingCore:20,Iron:10,GreydwarfEye:20,Stone:30.");
            StoneStation = Text("139 - Ultimate Stone", "CraftingStation", "piece_stonecutter", "us_station",
                "Prefab name of the crafting station that must be near to build the stone. Empty = none. Default: piece_stonecutter.");
            StoneNests = Bool("139 - Ultimate Stone", "NestsWorkWithoutPlayers", false, "us_nests",
                "Nests (greydwarf nest, bone pile, ...) inside the area of a lit stone keep spawning with no player near, while the stone's spawners are switched on. Default: off.");
            StoneFixed = Bool("139 - Ultimate Stone", "FixedSpawnersWorkWithoutPlayers", false, "us_fixed",
                "Fixed creature spawners (one creature that comes back after it dies, like the surtlings of a fire geyser) work the same way. Default: off.");
            StoneSpawnerFilter = Int("139 - Ultimate Stone", "SpawnerFilter", 0, 0, 1, "us_filter", "",
                "0 = every nest or spawner of an allowed kind. 1 = only the names in SpawnerList. Default: 0.");
            StoneSpawnerList = Text("139 - Ultimate Stone", "SpawnerList", "", "us_list",
                "Spawner prefab names separated by commas, used when SpawnerFilter is 1. Every name in this game is written in BepInEx/config/UltimateQOL/UltimateStone_spawners.txt.");
            StoneSpawnerFuel = Float("139 - Ultimate Stone", "SpawnerFuelMultiplier", 2f, 1f, 5f, "us_spawn_fuel", "x",
                "With the stone's spawners switched on, fuel is used this many times faster. Default: 2. Range: 1 to 5.");
            StoneMaxCreatures = Int("139 - Ultimate Stone", "MaxSpawnedCreatures", 20, 0, 100, "us_max_creatures", "",
                "Most living creatures from the stone's spawners in the area of one stone; at the limit its spawners pause until some die. Default: 20. Range: 0 to 100.");
            StoneSpawnedHarm = Bool("139 - Ultimate Stone", "SpawnedCreaturesHarmBuildings", false, "us_harm",
                "Off: while no player is near, creatures from the stone's spawners do no damage to buildings and tamed animals (they still die on defenses and drop their loot). On: they damage everything, as in the game. Default: off.");
            StoneProtectDrops = Bool("139 - Ultimate Stone", "ProtectDrops", true, "us_drops",
                "Items on the ground in the area of a lit stone are never removed by the game's 1 hour cleanup. Default: on.");
            StoneMapVisibility = Int("139 - Ultimate Stone", "ShowStonesOnMap", 1, 0, 2, "us_map", "",
                "Who sees the stones on the map: 0 = everyone, 1 = their owner and admins, 2 = only their owner. Default: 1.");
            StoneShowSeconds = Int("139 - Ultimate Stone", "ShowAreaSeconds", 30, 5, 60, "us_show_secs", "s",
                "Personal: how long Show area keeps the area marked (only you see it; it cannot be used again until it ends). Default: 30. Range: 5 to 60."); StoneShowSeconds.LocalOnly = true;
            StoneEffectsDistance = Int("139 - Ultimate Stone", "EffectsDistance", 40, 15, 100, "us_fx_dist", "m",
                "Personal: farther than this the stone stops its animation, sparks, bolts, light and sound (saves frame rate). Default: 40. Range: 15 to 100."); StoneEffectsDistance.LocalOnly = true;
            StoneColorR = Int("139 - Ultimate Stone", "AreaColorRed", 192, 0, 255, "us_color_r", "",
                "Personal: red part of the area color. Default: 192."); StoneColorR.LocalOnly = true;
            StoneColorG = Int("139 - Ultimate Stone", "AreaColorGreen", 132, 0, 255, "us_color_g", "",
                "Personal: green part of the area color. Default: 132."); StoneColorG.LocalOnly = true;
            StoneColorB = Int("139 - Ultimate Stone", "AreaColorBlue", 252, 0, 255, "us_color_b", "",
                "Personal: blue part of the area color. Default: 252."); StoneColorB.LocalOnly = true;
            StoneStatusIcon = Bool("139 - Ultimate Stone", "InsideAreaStatusIcon", true, "us_status",
                "Personal: shows the Ultimate Stone icon among the status effects while you are inside the area of a lit stone. Default: on."); StoneStatusIcon.LocalOnly = true;
            StoneFlashLight = Bool("139 - Ultimate Stone", "LightningFlashLight", true, "us_flash",
                "Personal: a lit stone glows blue and every bolt that hits it lights up the stone and the ground around it. Default: on."); StoneFlashLight.LocalOnly = true;
            StoneBoltVolume = Int("139 - Ultimate Stone", "BoltSoundVolume", 50, 0, 100, "us_bolt_vol", "%",
                "Personal: volume of the crackle when a bolt hits a lit stone near you (it follows the game's sound volume too). 0 = silent. Default: 50."); StoneBoltVolume.LocalOnly = true;
            StoneSpawnerKey = Key("139 - Ultimate Stone", "SpawnerModifier", "LeftAlt", KeyCode.LeftAlt, "us_key",
                "Personal: modifier + E on a stone switches its spawners on or off. Default: LeftAlt."); StoneSpawnerKey.LocalOnly = true;

            // 132: Console commands for admins.
            DevAllCommands = Bool("132 - Console", "AllDevCommandsForAdmins", false, "dv_all",
                "Administrators on the server admin list (adminlist.txt) can use every devcommands command on this server, like in a local game. Nobody else is affected. Commands that only exist on the server run on the admin's own game: see the README for the limits. Default: off.");
            DevAutoLocal = Bool("132 - Console", "DevcommandsOnInLocalGame", false, "dv_local",
                "In a local game (single player or the host of a world) devcommands is switched on by itself when you enter the world. Default: off.");
            DevAutoMaster = Bool("132 - Console", "DevcommandsOnForAdminMaster", false, "dv_master",
                "On a dedicated server devcommands is switched on by itself for the admin master only (first line of adminlist.txt), who then can use every command like in a local game. Default: off.");
            AdminAllowedCommands = Text("132 - Console", "CommandsReleasedForOtherAdmins", "", "dv_allowed",
                "Console commands (comma separated) that the admin master releases for the OTHER admins. Empty = none released. Ignored while All devcommands for admins is on. Only the admin master can change it. Default: empty.");
            AdminTrusted = Text("132 - Console", "TrustedAdmins", "", "dv_trusted",
                "Admins (ids, comma separated) that the admin master gave full access: the released-commands list does not apply to them, they can use every devcommands command without being the master. Normally chosen with the buttons of the Admin permissions page. Only the admin master can change it. Default: empty.");

            // 124: Automation panel of stations and devices.
            PiecePanelAdminOnly = Bool("124 - Station panel", "OnlyAdminsConfigurePieces", false, "pp_admin_only",
                "On: only admins change the automation panel of each station or device (on/off, accepted items, production limits); other players can open it to look. Off: any player with access to the area (ward) can change it.");
            PiecePanelKey = Key("124 - Station panel", "PanelModifier", "LeftAlt", KeyCode.LeftAlt, "pp_key",
                "Modifier + E (the use key) on a station or device whose automation is on opens its automation panel: turn the automation of that one piece off, choose which items it accepts and set a production limit. Personal: each player keeps their own key, it is never synchronized. Default: LeftAlt."); PiecePanelKey.LocalOnly = true;

            // 119: Creature infusions.
            CiEnabled = Bool("119 - Creature infusions", "CreatureInfusions", false, "ci_enabled",
                "Creatures may spawn with a trait (colored stars) and/or an elemental infusion (glow and elemental hits). Rolled once per creature by its owner and saved in the world. Off keeps vanilla behavior (rolled creatures act normal again).");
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
            string[] traitNames = { null, "Aggressive", "Quick", "Regenerating", "Vigilant", "Splitting",
                "Armored", "Vampiric", "Shielded", "Thorns", "Explosive", "Summoner", "Unshakable", "Giant",
                "Furious", "Draining", "Corrosive", "Undying", "Leader", "Treasure", "Evolving" };
            for (int t = 1; t < traitNames.Length; t++)
                CiTraits[t] = Bool("119 - Creature infusions", "Trait_" + traitNames[t], true, "ci_t" + t,
                    "The " + traitNames[t] + " trait can appear.");
            string[] infusionNames = { null, "Fire", "Frost", "Lightning", "Poison", "Spirit", "Chaos" };
            for (int e = 1; e < infusionNames.Length; e++)
                CiElements[e] = Bool("119 - Creature infusions", "Infusion_" + infusionNames[e], true, "ci_e" + e,
                    "The " + infusionNames[e] + " infusion can appear.");

            // 116: Structures.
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
            BuildBigBase = Bool("116 - Structures", "LighterBigBases", false, "bld_bigbase",
                "Less lag in big bases. The game checks again and again, many times a second, every object around the player to see what must appear or disappear, and while it rains every piece without a roof looks up for one every few seconds, all in the same frame. With this on, those checks are skipped while nothing has changed (a full check is still made twice a second) and a piece remembers that it has no roof for about a minute (building or removing a piece close by makes it look again at once). The support of each piece is also kept while nothing changes around it (it is checked again every 8 to 12 seconds anyway). Building, damage, support rules and what you see are not changed. Off keeps vanilla behavior.");

            // Support of each material: 100% = vanilla, higher = longer spans and taller buildings.
            SiSupport.Clear();
            foreach (WearNTear.MaterialType mt in Enum.GetValues(typeof(WearNTear.MaterialType)))
            {
                string name = mt.ToString();
                ConfigEntry<int> e = _file.Bind("116 - Structures", "Support_" + name, 100,
                    Desc("Maximum support of player-built " + name + " pieces. 100% = vanilla; higher = longer spans and taller buildings before pieces turn red and fall.", new AcceptableValueRange<int>(50, 500)));
                SiSupport.Add(new KeyValuePair<WearNTear.MaterialType, IntSetting>(mt, Register(new IntSetting(e, "si_sup_" + name.ToLowerInvariant(), "si_support_help", "%"))));
            }

            // 117: Freeze the build ghost with a key and move or rotate it precisely.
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
            // Keep the rotation of the build ghost for pieces the game rotates at random.
            AbKeepRotation = Bool("117 - Advanced building", "KeepPlacedRotation", false, "ab_keep_rot",
                "Some pieces get a random angle from the game when they are placed (mostly rocks, plants and other nature pieces, often added to the hammer by other mods). On: a piece placed while this is on keeps exactly the rotation of the build ghost, also after its area loads again and for every player. Pieces placed while it was off and the world's own rocks and plants keep the game's random angle. Off later: marked pieces get the random angle again the next time their area loads. Pieces without a random angle are not affected. Default: off.");

            // Keep the height of pieces the game moves back to the ground.
            AbKeepHeight = Bool("117 - Advanced building", "KeepPlacedHeight", false, "ab_keep_height",
                "Some pieces correct their own height about every 20 s: the game drops them to the ground or pushes them out of it (mostly rocks, logs, stumps and plants, often added to the hammer by other mods). On: a piece placed while this is on stays exactly where you put it (half buried in a slope, standing on a floor), also after its area loads again. Pieces placed while it was off and the world's own rocks and trees behave as in the game. Off later: marked pieces fall or rise again. Walls, floors, furniture and other pieces without this check are not affected. Default: off.");

            // 115: Difficulty rules: multipliers over the world's own difficulty (100% = as now).
            DifficultyCustom = Bool("115 - Difficulty", "CustomDifficulty", false, "df_enabled",
                "Turns on the difficulty values below. They multiply the world's own settings (world modifiers), so 100% always means 'as the world is'. Off keeps vanilla behavior.");
            Igxd = Int("115 - Difficulty", "igxd", 0, -90, 1000, "igxd", "", " ");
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

            // 121: Stars: chances by number of stars, increases, bonus by distance.
            DfStarTable = Bool("121 - Stars", "UseStarTable", false, "df_table",
                "Uses the two tables below to decide how many stars creatures and bosses get (1 to 10 stars), instead of the star chance and the minimum/maximum stars. Needs the custom difficulty on. Creatures that already exist keep their stars.");
            for (int i = 1; i <= 10; i++)
            {
                int deflt = i == 1 ? 9 : i == 2 ? 1 : 0;
                ConfigEntry<int> ce = _file.Bind("121 - Stars", "Creature" + i + "Stars", deflt,
                    Desc("Chance (%) of a creature appearing with exactly " + i + " star(s). What is left of 100% across the table = no star. The table total can never pass 100%.", new AcceptableValueRange<int>(0, 100)));
                DfCreatureStars[i] = Register(new IntSetting(ce, "df_tc", "df_tc_help", "%"));
                ConfigEntry<int> be = _file.Bind("121 - Stars", "Boss" + i + "Stars", 0,
                    Desc("Chance (%) of a boss appearing with exactly " + i + " star(s). What is left of 100% across the table = no star. The table total can never pass 100%.", new AcceptableValueRange<int>(0, 100)));
                DfBossStars[i] = Register(new IntSetting(be, "df_tb", "df_tb_help", "%"));
            }
            DfScaleBossPct = Int("121 - Stars", "IncreasePerBossDefeated", 0, 0, 100, "df_scale_boss", "%",
                "Creature star chances grow this much (relative) for each boss defeated in the world. 10% with 3 bosses = chances x1.3. Bosses are not affected. 0 = off.");
            DfScaleDayPct = Int("121 - Stars", "IncreasePerDays", 0, 0, 100, "df_scale_day", "%",
                "Creature star chances grow this much (relative) every N days (next option). Adds to the boss increase. Bosses are not affected. 0 = off.");
            DfScaleDays = Int("121 - Stars", "IncreaseEveryDays", 0, 0, 500, "df_scale_days", "",
                "Number of days for each step of the increase above. 0 = off.");
            // More stars to creatures far from the center of the world.
            DsOn = Bool("121 - Stars", "StarsByDistance", false, "ds_on",
                "Creatures far from the center of the world get extra stars. The world is split in rings: each ring a creature is in gives it one more roll for +1 star. Decided once, when the creature first appears. Needs the custom difficulty on.");
            DsStart = Int("121 - Stars", "DistanceWithoutBonus", 1000, 0, 10000, "ds_start", "m",
                "Up to this distance from the center nothing changes. The first ring starts here. Also used by the star cap by distance.");
            DsWidth = Int("121 - Stars", "RingWidth", 1000, 250, 5000, "ds_width", "m",
                "Width of each ring. A new ring starts every time this distance is crossed. Also used by the star cap by distance.");
            DsChance = Int("121 - Stars", "ChancePerRing", 10, 0, 100, "ds_chance", "%",
                "Chance of +1 star for each ring the creature is in (ring 3 = three rolls).");
            DsMaxExtra = Int("121 - Stars", "MaxExtraStars", 3, 0, 10, "ds_max", "",
                "The most stars the distance can add to one creature. The total never passes 10 stars.");
            DsMinEvery = Int("121 - Stars", "GuaranteedStarEveryRings", 0, 0, 20, "ds_min", "",
                "Every this many rings, one of the extra stars is guaranteed (3 = from ring 3 on at least +1, from ring 6 on at least +2). 0 = off.");
            DsBosses = Bool("121 - Stars", "DistanceAffectsBosses", false, "ds_bosses",
                "Bosses also get the extra stars of the distance.");
            DsTemple = Bool("121 - Stars", "MeasureFromStartTemple", false, "ds_temple",
                "Measures the distance from the starting temple instead of the middle of the world. Also used by the star cap by distance.");
            // The rings on the maps.
            DsMapRings = Bool("121 - Stars", "ShowRingsOnMap", true, "ds_map",
                "Draws the rings on the map and the minimap while the stars by distance or the star cap by distance are on (each ring shows its chance and/or its cap). Each player can hide them with the button at the bottom left of the big map.");
            // Star cap by distance: only the excess above the cap of the zone is taken off.
            DcOn = Bool("121 - Stars", "StarCapByDistance", false, "dc_on",
                "Limits how many stars a creature can have, by zone. Uses the same rings as the stars by distance (DistanceWithoutBonus, RingWidth, MeasureFromStartTemple), even when StarsByDistance is off. Checked last, after the game's own stars, the minimum and maximum stars, the star table and the stars by distance and at night: a creature above the cap of its zone is lowered to it; it never adds stars. Decided once, when the creature first appears (creatures already in the world do not change). A creature that wins stars in a fight (Evolving) also stays under it. Bosses and tamed animals are never limited. Needs the custom difficulty on.");
            DcBase = Int("121 - Stars", "StarCapBeforeFirstRing", 1, 0, 10, "dc_base", "",
                "The most stars a creature can have in the center zone, before the first ring (DistanceWithoutBonus). 0 = no stars in the center.");
            DcPerRing = Int("121 - Stars", "StarCapExtraPerRing", 1, 0, 10, "dc_per", "",
                "How many more stars are allowed in each ring farther from the center. Example: 1 in the center and 1 per ring = 1 star in the center, 2 in ring 1, 3 in ring 2... 0 = the same cap everywhere. Never more than 10 stars.");
            NsOn = Bool("121 - Stars", "NightStars", false, "ns_on",
                "Creatures that first appear at night can get extra stars. Needs the custom difficulty on.");
            NsChance = Int("121 - Stars", "NightStarChance", 15, 0, 100, "ns_chance", "%",
                "Chance of each extra star at night (rolled one at a time, stops at the first miss).");
            NsMax = Int("121 - Stars", "NightMaxExtraStars", 1, 1, 5, "ns_max", "",
                "The most stars the night can add to one creature. The total never passes 10 stars.");
            // The chance of an extra star for the newborns of tamed animals.
            OfChance = Int("121 - Stars", "OffspringExtraStarChance", 0, 0, 100, "of_chance", "%",
                "Chance for a newborn of tamed animals to have one star more than the game gives it (the game already passes the parent's stars on). 0 = vanilla. Animals that hatch from eggs are not affected.");
            OfMax = Int("121 - Stars", "OffspringExtraStarLimit", 0, 0, 10, "of_max", "",
                "The extra star above is only given while the newborn stays at or under this many stars. 0 = no limit (up to 10 stars).");

            // 141: Player rules: PvP, respawn point, spawn protection, arrival message and start of new players.
            PrPvp = Int("141 - Player rules", "FixedPvp", 0, 0, 2, "pr_pvp", "",
                "0 = normal (each player chooses), 1 = PvP always on, 2 = PvP always off. Players cannot change it. Inside a sanctuary nobody is hurt anyway.");
            PrRespawn = Int("141 - Player rules", "RespawnAtDeathPlace", 0, 0, 2, "pr_respawn", "",
                "0 = normal (bed or spawn), 1 = after every death the player comes back where they died, 2 = only after a death caused by another player.");
            PrPvpSkill = Bool("141 - Player rules", "NoSkillLossOnPvpDeath", false, "pr_pvp_skill",
                "A death caused by another player does not lower the skills.");
            PrProtect = Bool("141 - Player rules", "SpawnProtection", false, "pr_protect",
                "After joining the world or coming back to life the player takes no damage for a few seconds (a light bubble shows it). Attacking ends it at once.");
            PrProtectSeconds = Int("141 - Player rules", "SpawnProtectionSeconds", 5, 1, 15, "pr_protect_time", "s",
                "How long the protection lasts.");
            PrArrival = Int("141 - Player rules", "ArrivalMessage", 0, 0, 3, "pr_arrival", "",
                "The message of a player arriving in the world: 0 = normal (shout), 1 = normal talk, 2 = no message, 3 = the text below, shouted.");
            PrArrivalText = Text("141 - Player rules", "ArrivalText", "", "pr_arrival_text",
                "Text of the arrival message for choice 3. Empty = the game's own text.");
            PrNoValkyrie = Bool("141 - Player rules", "NoValkyrieIntro", false, "pr_valkyrie",
                "New characters start on the ground: no Valkyrie flight and no introduction text.");
            PrSpawn = Text("141 - Player rules", "SpawnPoint", "", "pr_spawn",
                "Where new players start and where players without a bed come back after dying, as X, Y, Z (or X, Z). Empty = the game's starting temple.");

            // The blast furnace takes any ore or scrap.
            BfAllOres = Bool("141 - Player rules", "BlastFurnaceAllOres", false, "bf_all",
                "The blast furnace also smelts copper, tin, iron and silver ores and the copper, bronze and iron scrap.");

            // 142: Map icons hidden for everybody.
            MiHideTemple = Bool("142 - Map icons", "HideStartTemple", false, "mi_temple",
                "The starting temple icon is not shown on the map, for everyone.");
            MiHideHaldor = Bool("142 - Map icons", "HideHaldor", false, "mi_haldor",
                "Haldor's icon is not shown on the map, for everyone.");
            MiHideHildir = Bool("142 - Map icons", "HideHildir", false, "mi_hildir",
                "Hildir's icon is not shown on the map, for everyone.");
            MiHideBogWitch = Bool("142 - Map icons", "HideBogWitch", false, "mi_bogwitch",
                "The Bog Witch's icon is not shown on the map, for everyone.");
            MiHideForge = Bool("142 - Map icons", "HideRefinementForge", false, "mi_forge",
                "The icon of the Refinement Forge (Forge of Potential mod) is not shown on the map, for everyone.");
            MiHideOther = Text("142 - Map icons", "HideOtherIcons", "", "mi_other",
                "Other map icons to hide, by the name of their place, separated by commas (any part of the name works).");
            FlOn = Bool("143 - Floating items", "FloatingItems", false, "fl_on",
                "Items dropped in water float instead of sinking (the groups below and the list).");
            FlTrophies = Bool("143 - Floating items", "FloatTrophies", true, "fl_trophies", "Trophies float.");
            FlMeat = Bool("143 - Floating items", "FloatMeatAndFood", true, "fl_meat", "Meat, food and meads float.");
            FlHides = Bool("143 - Floating items", "FloatHides", true, "fl_hides", "Hides, leathers, pelts and cloth float.");
            FlGear = Bool("143 - Floating items", "FloatGear", true, "fl_gear",
                "Weapons, tools, armor and everything that is crafted float.");
            FlTreasure = Bool("143 - Floating items", "FloatTreasure", true, "fl_treasure",
                "Coins and valuables that traders buy float.");
            FlFloatList = Text("143 - Floating items", "AlwaysFloat", "SerpentScale, BonemawSerpentTooth", "fl_float_list",
                "Items that always float (prefab names, separated by commas).");
            FlSinkList = Text("143 - Floating items", "AlwaysSink", "BronzeNails, IronNails", "fl_sink_list",
                "Items that always sink (prefab names, separated by commas).");

            // 108: Equipment sound volumes.
            SoundSystem.Define((id, nameKey, min, max, unit, desc) =>
                Register(new IntSetting(_file.Bind("108 - Equipment sounds", id + "Volume", 100,
                    Desc(desc, new AcceptableValueRange<int>(min, max))),
                    nameKey, "snd_help", unit)));
            _file.SettingChanged += OnFileSettingChanged;
        }
    }
}
