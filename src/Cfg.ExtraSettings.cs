/*
 * Creates the mod's extra settings and stores each one in a static field of the partial Cfg class.
 * BindNewSystems covers portal transport, auto-eat, upgradable items, station upgrade spacing and
 * item drawers. BindQolExtras covers game fixes, base, tame, item, sea and performance options.
 * BindSkillRewards covers the skill abilities and fishing-net tuning. Every setting goes through
 * one of the helpers Bool, Int, Key and Text, or through PBool and PInt, which take no section
 * argument. BindQolExtras also carries an old repair switch over to its replacement, which only
 * happens if RepairOnWorkbenchOpen was bound before that method runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static partial class Cfg
    {
        /// <summary>
        /// Binds the portal transport, auto-eat, item upgrade, station spacing and item drawer
        /// settings, in that order. It reads no other setting, so it does not depend on when the
        /// other bind methods run.
        /// </summary>
        private static void BindNewSystems()
        {
            // Bool takes the section, the key, the default, a short id and the player-facing text.
            // Every Bool and PBool in this file defaults to false, so each feature stays off until
            // it is switched on.
            PtCarts = Bool("100 - Portals", "CartsThroughPortals", false,
                "ptr_carts",
                "The cart you are pulling goes through the portal with you, with its " +
                "load, and is hooked to you again on the other side. Only when " +
                "everything in it may go through portals. Default: off.");
            // The boat option shares its search distance (PtRange) and its modifier (PtModifier)
            // with the tamed-animal option below. Only the key that is pressed with the modifier
            // differs.
            PtBoats = Bool("100 - Portals", "BoatsThroughPortals", false,
                "ptr_boats",
                "Looking at a portal, the key combination sends you through it with the " +
                "nearest boat that has nobody on board within the distance below; it " +
                "waits in the nearest water by the destination portal. Only when " +
                "everything in it may go through portals and there is water near the " +
                "destination. Default: off.");
            // The description points to AllTamesFollow for animals the game won't let follow.
            // Those animals only qualify for portal transport when that other switch is also on.
            PtTames = Bool("100 - Portals", "TamedAnimalsThroughPortals", false,
                "ptr_tames",
                "Looking at a portal, the key combination sends you through it with " +
                "your tamed animals that follow you within the distance below; they " +
                "keep following you. Only animals that follow you go; an animal that " +
                "cannot be told to follow (boar, lox, hen) needs the option below. " +
                "Default: off.");
            // Int takes the default followed by the lowest and highest allowed value, then the id
            // and a unit string. Here the distance is 30 by default and limited to 5 through 100,
            // in metres.
            PtRange = Int("100 - Portals", "PortalTransportDistance", 30, 5, 100,
                "ptr_range", "m",
                "How far from the portal a boat or a following animal may be to go " +
                "with the key combination. Default 30 m. Range 5-100.");
            // Key receives the key both as its text name and as the matching KeyCode. Both
            // arguments name the same key (LeftShift), and so do the B, V and G keys further down.
            PtModifier = Key("100 - Portals", "PortalTransportModifier",
                "LeftShift", KeyCode.LeftShift,
                "ptr_mod",
                "Key held together with the boat or animal key while looking at a " +
                "portal. Default: LeftShift.");
            // The boat key and the animal key below are separate keys that both need the modifier
            // above held. Changing the modifier affects both actions at once.
            PtBoatKey = Key("100 - Portals", "PortalBoatKey", "B", KeyCode.B,
                "ptr_boatkey",
                "Looking at a portal (with the key above held): go through with the " +
                "nearest boat. Default: B.");
            PtTameKey = Key("100 - Portals", "PortalAnimalsKey", "V", KeyCode.V,
                "ptr_tamekey",
                "Looking at a portal (with the key above held): go through with the " +
                "animals that follow you. Default: V.");
            // This switch widens which animals count as followers, and PtTames relies on that to
            // decide who may travel.
            AllTamesFollow = Bool("100 - Portals", "AllTamedAnimalsCanFollow", false,
                "ptr_follow",
                "Every tamed animal can be told to follow you or to stay with E, like a " +
                "wolf (boars, lox, hens...). Default: off (only the animals the game " +
                "allows).");

            // Auto-eat has a global on switch here and a timing value below. The description adds
            // that each player can still opt out in their personal options.
            AutoEat = Bool("105 - Additional QOL", "AutoEat", false,
                "ae_on",
                "A food you ate is eaten again by itself, from your inventory, shortly " +
                "before it runs out (one food at a time, never while you attack, dodge, " +
                "sleep or teleport). Each player can turn it off in their personal " +
                "options. Default: off.");
            // The lead time ranges from 0 to 600 seconds, so the longest lead is ten minutes. 0 is
            // described as eating at the moment the food runs out.
            AutoEatSeconds = Int("105 - Additional QOL", "AutoEatSecondsBefore", 30,
                0, 600, "ae_secs", "s",
                "How many seconds before a food runs out it is eaten again (the game " +
                "only lets a food be eaten again in the second half of its time). " +
                "0 = when it runs out. Default 30. Range 0-600.");

            // Wisplight upgrades use a switch, a level cap and a per-level range bonus, plus a
            // cost string further down. The Megingjord uses the same shape of settings.
            WispUpgrade = Bool("128 - Items", "WisplightLevels", false,
                "wl_on",
                "The Wisplight can be upgraded at the Galdr table like any equipment; " +
                "each level clears the mist farther. " +
                "Default: off.");
            // The minimum of 2 means that enabling upgrades always allows at least one level above
            // the base item. The maximum of 4 caps it at three upgrades.
            WispLevels = Int("128 - Items", "WisplightMaxLevel", 4, 2, 4,
                "wl_levels", "",
                "Highest level of the Wisplight. Default 4. Range 2-4.");
            // The percentage applies to each level above the first, so level 1 itself gets no
            // bonus from this value.
            WispPercent = Int("128 - Items", "WisplightRangePerLevel", 25, 5, 100,
                "wl_pct", "%",
                "How much farther the mist is cleared at each level above the first. " +
                "Default 25%. Range 5-100%.");
            MegUpgrade = Bool("128 - Items", "MegingjordLevels", false,
                "mg_on",
                "The Megingjord can be upgraded at the forge (it is never crafted new: " +
                "only upgraded); each level adds carry weight. " +
                "Default: off.");
            // Same 2-4 cap as the Wisplight level setting.
            MegLevels = Int("128 - Items", "MegingjordMaxLevel", 4, 2, 4,
                "mg_levels", "",
                "Highest level of the Megingjord. Default 4. Range 2-4.");
            // Limited to 10-150 carry weight per level. The unit string is empty, so the value is
            // shown as a bare number.
            MegPerLevel = Int("128 - Items", "MegingjordCarryPerLevel", 50, 10, 150,
                "mg_per", "",
                "Carry weight added by each level above the first (on top of the " +
                "game's +150). Default 50. Range 10-150.");
            // Text stores a raw string and does no parsing here. The cost string uses Item:amount
            // entries separated by commas, so the default holds two entries: Iron x20 and
            // TrollHide x10.
            MegCost = Text("128 - Items", "MegingjordUpgradeCost",
                "Iron:20,TrollHide:10",
                "mg_cost",
                "Cost of each upgrade of the Megingjord as Item:amount separated by " +
                "commas (prefab names); level 3 costs twice, level 4 three times. " +
                "Default: Iron:20,TrollHide:10.");
            // The Wisplight cost string uses the same Item:amount format as the Megingjord cost
            // above. Its default holds two entries: Silver x5 and Wisp x5.
            WispCost = Text("128 - Items", "WisplightUpgradeCost",
                "Silver:5,Wisp:5",
                "wl_cost",
                "Cost of each upgrade of the Wisplight as Item:amount separated by " +
                "commas (prefab names); level 3 costs twice, level 4 three times. " +
                "Default: Silver:5,Wisp:5.");
            // This switch decides whether StationSpacing replaces the game's gap between upgrades.
            // StationReach below has no switch of its own.
            StationSpacingOn = Bool("2 - Crafting", "StationUpgradeSpacingOn", false,
                "ss_on",
                "Use the distance below between the upgrades of a crafting station " +
                "(chopping block, tanning rack...) instead of the game's. " +
                "Default: off.");
            // The value is in tenths of a metre, so the range 0-20 covers 0 to 2.0 m. For example,
            // 5 gives 0.5 m and 12 gives 1.2 m.
            StationSpacing = Int("2 - Crafting", "StationUpgradeSpacing", 5,
                0, 20, "ss_dist", "",
                "Least distance between two upgrades of the same station (chopping " +
                "block, tanning rack...), in tenths of a meter (5 = 0.5 m), so you can " +
                "place them closer together. 0 = they may touch. This is the gap " +
                "between upgrades, not how far an upgrade can be from its station - " +
                "for that use 'Station upgrade reach' below. The station's reach and " +
                "bonuses do not change. Default 5. Range 0-20.");
            // The minimum equals the default of 100%, so the setting can only widen the reach. At
            // 400% an upgrade may sit four times the game's distance from its station.
            StationReach = Int("2 - Crafting", "StationUpgradeReach", 100,
                100, 400, "ss_reach", "%",
                "How far an upgrade (chopping block, tanning rack, adze...) can be " +
                "placed from its crafting station. 100% = the game's reach. Raise it " +
                "to place upgrades further from the workbench or forge. Only raises " +
                "the reach, never shrinks it, so upgrades already placed stay " +
                "connected. Default 100%. Range 100-400.");
            // This single switch turns all six drawer materials on together. Their sizes come from
            // DrawerCols and DrawerRows, which are bound just below.
            DrawersOn = Bool("1 - Storage", "ItemDrawers", false,
                "dr_on",
                "Item drawers can be built with the hammer in six materials " +
                "(wood, reinforced, stone, black metal, black marble, grausten): " +
                "chests in the shape of a long drawer. The first stack put in decides " +
                "what a drawer keeps; after that only that item goes in (any item " +
                "again once it is empty). The front shows the item's picture, the " +
                "amount and a fill bar. Each one costs what the game's matching chest " +
                "costs (without trophies) plus 1 Surtling core (change it with the " +
                "recipe editor, like any piece), and by default holds as much as that " +
                "chest. They fit on top of and beside each other, inside wall sections " +
                "and frames (3 x 3 in 2 x 2 m), and hang on walls. Default: off.");
            // Only three values are accepted: 0 for full length, 1 for half length and 2 for the
            // lid only.
            DrawerLength = Int("1 - Storage", "ItemDrawerLength", 0, 0, 2,
                "dr_length", "",
                "How long the item drawers are: 0 = the usual length (default), " +
                "1 = half as long, 2 = only the lid. The front of the drawer stays " +
                "where it is and the back is cut, so a drawer already built in a wall " +
                "keeps its front but leaves a gap behind. Set by the admin and applied " +
                "at once, also to the drawers already built.");
            // The drawer material names and the chest names below are parallel arrays. Index i in
            // one must describe the same material as index i in the other, because the loop reads
            // both by the same index.
            string[] drawerNames = { "Wood", "Reinforced", "Stone", "BlackMetal", "BlackMarble", "Grausten" };
            // Stone shares the reinforced chest and black marble shares the black metal chest, so
            // both chest names appear twice.
            string[] drawerVanilla = { "wood chest", "reinforced chest", "reinforced chest",
                                       "black metal chest", "black metal chest", "grausten chest" };
            // Both arrays are sized from drawerNames, so adding a material means adding a name to
            // both string arrays. A shorter drawerVanilla would throw inside the loop.
            DrawerCols = new IntSetting[drawerNames.Length];
            DrawerRows = new IntSetting[drawerNames.Length];
            // Each material gets a column setting and a row setting. Their ids are numbered from
            // 1, so the ids run dr_cols1..dr_cols6 and dr_rows1..dr_rows6.
            for (int i = 0; i < drawerNames.Length; i++)
            {
                // For example, i = 3 gives the key ItemDrawerBlackMetalWidth with id dr_cols4, and
                // its text names the black metal chest. Columns are limited to 0-8, and 0 stands
                // for the size of the matching game chest.
                DrawerCols[i] = Int("1 - Storage", "ItemDrawer" + drawerNames[i] + "Width", 0, 0, 8,
                    "dr_cols" + (i + 1), "",
                    "Columns of places in the " + drawerNames[i] + " drawer. 0 = as many as the game's "
                    + drawerVanilla[i] + ". A drawer never gets smaller than the places its content uses. "
                    + "Default 0. Range 0-8.");
                // Rows allow up to 10, against 8 for columns. 0 again means the size of the
                // matching game chest.
                DrawerRows[i] = Int("1 - Storage", "ItemDrawer" + drawerNames[i] + "Height", 0, 0, 10,
                    "dr_rows" + (i + 1), "",
                    "Rows of places in the " + drawerNames[i] + " drawer. 0 = as many as the game's "
                    + drawerVanilla[i] + ". A drawer never gets smaller than the places its content uses. "
                    + "Default 0. Range 0-10.");
            }
        }

        /// <summary>
        /// Binds the fixes, base, tame, storage, trader, wishbone, armor stand, sea and performance
        /// settings. In the middle it carries the old repair switch over to RepairOnWorkbenchOpen.
        /// </summary>
        private static void BindQolExtras()
        {
            // Each setting in the game fixes section is an independent on/off switch. FxGroundFish
            // is the only one with a companion number, FxGroundLimit.
            FxStationRange = Bool("145 - Game fixes", "StationSpawnRangeOnLoad", false,
                "fx_station",
                "A workbench, forge or other crafting station keeps enemies from " +
                "spawning in its whole range (upgrades included) as soon as it is " +
                "loaded, instead of only 20 m until a player walks up to it. Default: off.");
            FxTravelPause = Bool("145 - Game fixes", "TravelPause", false,
                "fx_travel",
                "While a portal or dungeon loads, meads, Rested and every other effect " +
                "stop counting down, and so does the Forsaken power's wait, like the " +
                "foods already do. Default: off.");
            FxPlants = Bool("145 - Game fixes", "StuckPlantsGrow", false,
                "fx_plants",
                "Crops and saplings that look grown but never become ready (the game " +
                "stops checking a plant for good when its check came more than 10 s " +
                "late) are checked again. Default: off.");
            FxWarmth = Bool("145 - Game fixes", "FireWarmthLeftover", false,
                "fx_warmth",
                "When rain puts out a fire's warmth while you stand by it and you walk " +
                "away, the game can keep you counted as standing by that fire, wherever " +
                "you go. That leftover is cleared as soon as you are clearly away. " +
                "Default: off.");
            // The fish-exclusion switch and the threshold below form a pair. The description says
            // the number below is used when the switch is on.
            FxGroundFish = Bool("145 - Game fixes", "GroundMergeIgnoresFish", false,
                "fx_fish",
                "The game joins items on the ground into stacks once more than 200 " +
                "items are loaded, and every fish swimming nearby counts as one. Fish " +
                "are left out of that count, and the number below is used. Default: off.");
            // The minimum equals the default of 200, so the threshold can only be raised, up to
            // 5000.
            FxGroundLimit = Int("145 - Game fixes", "GroundMergeThreshold", 200,
                200, 5000, "fx_fish_limit", "",
                "How many items (fish not counted) must be loaded before the game " +
                "joins items on the ground. Default 200 (the game's). Range 200-5000.");
            // The auto-close switch is paired with DoorSeconds, which sets the delay.
            DoorAuto = Bool("146 - Base and buildings", "AutoCloseDoors", false,
                "bs_doors",
                "Doors that players built close by themselves some seconds after they " +
                "were opened, never while someone stands in the doorway. Dungeon doors " +
                "and doors that need a key are not touched. Default: off.");
            // The delay is limited to 3-300 seconds, with a default of 15.
            DoorSeconds = Int("146 - Base and buildings", "AutoCloseDoorSeconds", 15,
                3, 300, "bs_door_secs", "s",
                "Seconds an opened door stays open. Default 15. Range 3-300.");
            PortalNoTarget = Bool("146 - Base and buildings", "EnemiesIgnorePortals", false,
                "bs_portal_target",
                "Enemies no longer go for portals on purpose (the game makes every " +
                "portal a favourite target of raids). They still hit one that stands " +
                "in their way. Default: off.");
            // The three size percentages below belong to this switch. Each is limited to 50-400%,
            // and the default of 100 matches the game's size.
            SpawnFreeOn = Bool("146 - Base and buildings", "SpawnFreeRadius", false,
                "bs_spawnfree",
                "Use the sizes below for the area around crafting stations, fires and " +
                "portals where enemies do not spawn. Default: off.");
            SpawnFreeStation = Int("146 - Base and buildings", "SpawnFreeStationPercent",
                100, 50, 400, "bs_spawn_station", "%",
                "Size of the spawn-free area of crafting stations (workbench, " +
                "forge...). 100% = the game's. Range 50-400.");
            SpawnFreeFire = Int("146 - Base and buildings", "SpawnFreeFirePercent",
                100, 50, 400, "bs_spawn_fire", "%",
                "Size of the spawn-free area of campfires, hearths and other fires. " +
                "100% = the game's. Range 50-400.");
            SpawnFreePortal = Int("146 - Base and buildings", "SpawnFreePortalPercent",
                100, 50, 400, "bs_spawn_portal", "%",
                "Size of the spawn-free area of portals. 100% = the game's. Range 50-400.");
            // Comfort range is limited to 50-300%. At 150% the game's 10 m becomes 15 m.
            ComfortRange = Int("146 - Base and buildings", "ComfortRangePercent",
                100, 50, 300, "bs_comfort", "%",
                "How far comfort pieces (fires, beds, banners, chairs, tables...) still " +
                "count for the Rested comfort. 100% = the game's 10 m. Range 50-300.");
            // The warmth range is separate from the spawn-free and comfort sizes. Its 50-300%
            // limits match the comfort range.
            FireWarmthRange = Int("146 - Base and buildings", "FireWarmthRangePercent",
                100, 50, 300, "bs_warmth", "%",
                "How far the warmth of a fire reaches - the heat that keeps away Cold " +
                "and Freezing. 100% = the game's reach. Raise it to warm a wider area " +
                "around campfires, hearths and bonfires, or lower it for a smaller " +
                "warm spot. Does not change the no-spawn area or comfort. " +
                "Default 100%. Range 50-300.");
            // The comfort assistant is a global switch that each player can turn off for
            // themselves, as described in its text.
            ComfortHelper = Bool("146 - Base and buildings", "ComfortAssistant", false,
                "bs_assist",
                "Comfort assistant for every player: with the hammer's piece menu " +
                "open, a comfort piece that would raise the comfort where you stand " +
                "shows a small green +N (amber: one is here but not lit); with the " +
                "mouse over a comfort piece, a small card says what it does here " +
                "(comfort and Rested time it adds, or why it adds nothing) and the " +
                "piece it competes with glows softly. Each player can turn it off for " +
                "themselves. Default: off.");
            NoRainDamage = Bool("146 - Base and buildings", "NoRainDamage",
                false, "bs_rain",
                "Buildings take no damage from rain, and pieces standing in water " +
                "(docks, piers) no longer rot. Default: off.");
            // The tame settings (safety, breeding info, home move) do not read one another. The
            // text for TameHome refers to PtTames for the portal case.
            SafeTames = Bool("147 - Tamed animals", "TamesSafeFromPlayers", false,
                "tm_safe",
                "Tamed animals take no damage from players or from other tamed animals " +
                "(weapons, arrows, bombs, staffs, fire). The Butcher knife still works. " +
                "Default: off.");
            BreedStatus = Bool("147 - Tamed animals", "BreedingStatusOnHover", false,
                "tm_breed",
                "Looking at a tamed animal shows why it is or is not breeding: love " +
                "points, hungry, scared, no partner near, too many animals near, or " +
                "how long until the young one is born. Default: off.");
            TameHome = Bool("147 - Tamed animals", "TamedAdoptNewHome", false,
                "tm_home",
                "A tamed animal that is not following you and was not told to stay " +
                "slowly wanders around the spot where it was tamed, and walks back to " +
                "it. After you move it far away this becomes a problem: it tries to " +
                "cross the map to get back, and can get stuck or disappear. With this " +
                "on, its home moves to the new place in two cases: when it goes through " +
                "a portal with you (needs the portal animals option), and when you tell " +
                "it to stay somewhere (that spot becomes its new home). Following and " +
                "the stay command keep working exactly as in the game; only the point " +
                "the animal calls home moves with it. Default: off.");
            // The keep-Rested switch sits in the same section as AutoEat, "105 - Additional QOL".
            KeepRested = Bool("105 - Additional QOL", "KeepRestedOnLogout", false,
                "qs_rested",
                "The Rested effect is kept when the player logs out and comes back, " +
                "with the time it had left. Default: off.");
            // This setting only exists to carry an old choice over. The block below reads it once
            // and copies it onto RepairOnWorkbenchOpen.
            RepairAtStations = Bool("105 - Additional QOL", "RepairAtStations", false,
                "qs_repair",
                "Not used any more: the same as RepairAtWorkbenchOpen, which does it " +
                "now. When this is on it turns RepairAtWorkbenchOpen on once and goes " +
                "back off.");
            // Any exception raised while reading or writing the two values is swallowed here. A
            // failed carry-over does not stop the rest of this method from binding.
            try
            {
                // RepairOnWorkbenchOpen is checked for null because it is bound outside this
                // method. If it has not been bound yet, the carry-over is skipped and
                // RepairAtStations keeps its value. BoxedValue is cast to bool, so the entry must
                // hold a bool.
                if (RepairOnWorkbenchOpen != null && (bool)RepairAtStations.Entry.BoxedValue)
                {
                    // The new switch is turned on first and the old one reset afterwards. A true
                    // RepairAtStations therefore becomes a true RepairOnWorkbenchOpen once, and
                    // the next run finds the old switch false and does nothing.
                    RepairOnWorkbenchOpen.Entry.BoxedValue = true;
                    RepairAtStations.Entry.BoxedValue = false;
                }
            }
            catch { }
            FillTopFirst = Bool("1 - Storage", "ChestsFillFromTop", false,
                "st_topfill",
                "Items put in a chest, cart or ship go into the first free place from " +
                "the top left, instead of the game's bottom row first. Default: off.");
            // Food and hide selling are separate switches, and both use the single price
            // percentage bound below.
            SellFood = Bool("128 - Items", "TradersBuyFood", false,
                "it_sellfood",
                "Traders also buy food (cooked meals, feasts, berries, mushrooms...). " +
                "Its price follows how much health, stamina and eitr it gives. " +
                "Default: off.");
            SellHides = Bool("128 - Items", "TradersBuyHides", false,
                "it_sellhides",
                "Traders also buy leather scraps, hides and pelts. Default: off.");
            // The price factor is limited to 10-500%, where 100% is the mod's base price.
            SellPercent = Int("128 - Items", "TradersBuyPricePercent", 100, 10, 500,
                "it_sellpct", "%",
                "Price of the food and hides sold to traders. 100% = the mod's base " +
                "price. Range 10-500.");
            // The dungeon search switch for the Wishbone is paired with its ping distance, bound
            // just below.
            WishboneFinds = Bool("128 - Items", "WishboneFindsDungeons", false,
                "it_wishbone",
                "The Wishbone also finds dungeon entrances and Vegvisirs (the runestones " +
                "that show a boss), not only buried treasure and ores. Default: off.");
            // The ping distance is limited to 10-200 m, with a default of 50.
            WishboneRange = Int("128 - Items", "WishboneDungeonRange", 50, 10, 200,
                "it_wishbone_range", "m",
                "How far from a dungeon entrance or Vegvisir the Wishbone starts to " +
                "ping. Default 50 m. Range 10-200.");
            // The swap switch uses StandSwapKey, which is bound just below with G as its default.
            StandSwap = Bool("128 - Items", "ArmorStandSwap", false,
                "it_stand",
                "Looking at an armor stand, one key swaps your equipment with the " +
                "stand's: your armor and weapons go on the stand and the stand's are " +
                "taken and equipped. Default: off.");
            StandSwapKey = Key("128 - Items", "ArmorStandSwapKey", "G", KeyCode.G,
                "it_standkey",
                "Key that swaps the equipment while looking at an armor stand. " +
                "Default: G.");
            // The window and one-of-each-kind options are separate switches from the key swap, so
            // any combination can be on.
            StandWindow = Bool("128 - Items", "ArmorStandWindow", false,
                "it_standwin",
                "E on an armor stand opens the inventory with a window that shows every " +
                "place of the stand (helmet, chest, legs, cape, utility, hands and back). " +
                "Drag an item onto a free place or click it to choose one of your items " +
                "that fit; click a place to take its item. Buttons: take everything and " +
                "wear it, swap everything, store what you wear. Off keeps vanilla " +
                "behavior (E drops the item of that place).");
            StandOneKind = Bool("128 - Items", "ArmorStandOneOfEachKind", false,
                "it_standone",
                "An armor stand holds at most one item of each kind: never two shields, " +
                "two bows, two one-handed or two two-handed weapons, two torches or two " +
                "tools (the hand and back places included). Armor already has one place per " +
                "piece. Off keeps vanilla behavior.");
            // Ship steering is a single switch in the sea section.
            CaptainOwnsShip = Bool("111 - Sea", "CaptainOwnsShip", false,
                "sea_captain",
                "The player at the helm becomes the one whose game moves the ship, so " +
                "steering does not lag when other players are on board or nearby. " +
                "Default: off.");

            // PBool and PInt take no section argument, unlike Bool and Int. Their other arguments
            // (default, range, id, unit, text) follow the same order.
            PfVoyageClean = PBool("CleanMemoryAfterVoyages", false, "pf_voyage",
                "After a long sea voyage, unused memory (textures and models of the places left " +
                "behind) is freed, as after a long teleport. A short pause when it happens.");
            // The voyage cleanup distance is limited to 1-20 km, with a default of 3. It only
            // matters when PfVoyageClean is on.
            PfVoyageKm = PInt("VoyageCleanDistance", 3, 1, 20, "pf_voyage_km", "km",
                "Distance sailed before the memory is freed. Default 3 km.");
            // The range 0-255 lets 0 mean the game's own count. The description says a change
            // takes effect at the next start.
            PfVoices = PInt("SoundVoices", 0, 0, 255, "pf_voices", "",
                "How many sounds can play at the same time (the game: 32). More voices = no sounds " +
                "cut off where many creatures and machines play. 0 = the game's. Used from the next " +
                "start of the game.");
            PfFarSounds = PBool("PauseFarSounds", false, "pf_farsound",
                "Looping sounds far beyond where they can be heard are paused, so their voices go to " +
                "the sounds you can hear. They play again when you come back.");
            // The ground check interval is limited to 0-10 seconds, where 0 keeps the game's
            // timing.
            PfStaticCheck = PInt("GroundCheckSeconds", 0, 0, 10, "pf_static", "s",
                "Rocks, stumps, logs and similar things check the ground under them every fraction of " +
                "a second, forever. Seconds between two checks of a thing that did not move. 0 = the game's.");
            // The float sync step is in centimetres, up to 50 (half a metre), where 0 keeps the
            // game's behaviour.
            PfFloatStep = PInt("FloatingSyncStep", 0, 0, 50, "pf_floatstep", "cm",
                "Crates, logs and items floating in water are sent to the other players only when they " +
                "moved this far. Less upload in multiplayer. 0 = the game's (every small move).");
            PfLightInv = PBool("LighterInventory", false, "pf_lightinv",
                "The inventory and chest windows are redrawn when something in them changes (and a few " +
                "times a second), instead of every frame.");
            PfLadder = PBool("ClimbLaddersByWalking", false, "pf_ladder",
                "Walking into a ladder makes you climb it smoothly, instead of the game's small jumps " +
                "that often get stuck. Only while you walk towards the ladder; stop or turn away and the " +
                "game's own behavior comes back.");
            PfSplitMax = PBool("SplitWindowMaxButton", false, "pf_splitmax",
                "Adds a Max button above the slider of the window that splits a stack. It only moves " +
                "the slider (nothing moves until you confirm). Taking from a chest or a drawer: it sets " +
                "the most that still fits in your carry weight. Splitting a stack in your own inventory " +
                "while you are overweight: it sets the least you must let go of to stop being overweight " +
                "(if you are not overweight, it only tells you so). It follows your real carry weight, " +
                "including any extra weight from this mod.");
            PfMapIconLegend = PBool("MapLegendAllIcons", false, "pf_mapicons",
                "The map legend opens with the big map and also lists every other kind of map icon " +
                "(deaths, beds, your markers, bosses, players, pings, events, Hildir's quests, " +
                "traders, places, portals, boats, carts, rams, Ultimate Stones, wards, others), with " +
                "how many there are: a click hides or shows that kind, for you only (nothing is " +
                "removed from the map). Also without the automatic map pins.");
            PfSkipLogos = PBool("SkipStartLogos", false, "pf_logos",
                "The game's logo screens at start-up are skipped, so the main menu appears sooner. " +
                "Takes effect the next time the game starts.");
            // The join and leave notices are two independent switches for the same list, so either
            // one can be on alone.
            PfJoinNotice = PBool("PlayerJoinedNotice", false, "pf_join",
                "When a player connects to the server, a line with their name appears in the list of " +
                "the pickup list's corner (green, with a player icon). Works with the pickup list on " +
                "or off.");
            PfLeaveNotice = PBool("PlayerLeftNotice", false, "pf_leave",
                "When a player leaves the server, a line with their name appears in the list of the " +
                "pickup list's corner (red, with a player icon). Works with the pickup list on or off.");
            PfStability = PBool("StabilityMeter", false, "pf_stability",
                "With the hammer in hand, the stability of the piece you aim at is shown under the " +
                "crosshair, with a warning when it is about to collapse.");
            PfCamClip = PBool("CameraNoClipping", false, "pf_camclip",
                "In third person the camera no longer goes partly into a wall, a roof or the floor " +
                "above: it comes closer instead.");
        }

        /// <summary>
        /// Binds three settings for every entry in SkillRewards.All, then the vein and terraform
        /// keys and the fishing-net limits, prices, chances, times and recipes. Every setting here
        /// uses the SR section.
        /// </summary>
        private static void BindSkillRewards()
        {
            // One on/level/strength trio per ability.
            foreach (SkillAbility s in SkillRewards.All)
            {
                // The skill's name string is reused in the descriptions of both the On setting and
                // the Level setting.
                string skill = s.Skill.ToString();
                // The three settings are written back onto the SkillAbility object itself, through
                // its On, Level and Power members. The On switch uses the ability's own Key as its
                // id.
                s.On = Bool(SR, s.Id, false, s.Key, skill + " skill: " + s.Desc +
                    " Only for players whose " + skill + " skill reached the level below. Default: off.");
                // All abilities share the id sr_level. Each one gets its own key (Id + "Level")
                // and defaults to skill level 50 within 1-100.
                s.Level = Int(SR, s.Id + "Level", 50, 1, 100, "sr_level", "",
                    "Skill level (" + skill + ") a player needs for this ability. Default 50. Range 1-100.");
                // Range and unit come from the ability itself. For example, an ability with
                // default 25, min 5, max 100 and unit "%" gets the text "Default 25%. Range
                // 5-100%.".
                s.Power = Int(SR, s.Id + "Strength", s.PowerDefault, s.PowerMin, s.PowerMax,
                    "sr_power", s.Unit,
                    "Strength of this ability (see its description). Default " + s.PowerDefault
                    + s.Unit + ". Range " + s.PowerMin + "-" + s.PowerMax + s.Unit + ".");
            }

            // Vein mining and terraform both default to LeftAlt. One key is held while hitting ore
            // and the other while turning the mouse wheel with the hoe.
            SrVeinKey = Key(SR, "VeinMiningKey", "LeftAlt", KeyCode.LeftAlt, "sr_vein_key",
                "Hold this key while hitting an ore deposit to mine the whole vein (needs the Vein " +
                "ability). Empty = every hit mines the vein.");
            SrTerraKey = Key(SR, "TerraformKey", "LeftAlt", KeyCode.LeftAlt, "sr_terra_key",
                "Hold this key and turn the mouse wheel to change the size of the hoe's level " +
                "ground circle (needs the Terraform ability).");
            // The fish limit is limited to 1-100, with a default of 10.
            NetMaxFish = Int(SR, "FishingNetFishLimit", 10, 1, 100, "sr_net_max", "",
                "Most fish a fishing net keeps inside before someone collects them (the net takes " +
                "as many baits as fish). Fish stack ten to a place and the net has 20 places. Only " +
                "10 fish and 5 baits are drawn on the water. Default 10. Range 1-100.");
            // The bait price is limited to 1-1000 coins, with a default of 10.
            BaitPrice = Int(SR, "FishingBaitPrice", 10, 1, 1000, "sr_baitprice", "",
                "Price in coins of a fishing bait at the traders (Haldor and others that sell it). " +
                "Default 10. Range 1-1000.");
            // Ordinal comparison means a fish id lookup must match exactly, including case.
            NetChance = new Dictionary<string, IntSetting>(StringComparer.Ordinal);
            // FishIds and FishDefault are read by the same index, so the default chance at
            // position i belongs to the fish at position i. A repeated fish id would overwrite the
            // earlier entry instead of throwing.
            for (int i = 0; i < FishingNet.FishIds.Length; i++)
            {
                // Each fish gets its own key (FishingNetChance_ plus the fish id) but shares the
                // id sr_netf, with a chance limited to 0-100%.
                NetChance[FishingNet.FishIds[i]] = Int(SR, "FishingNetChance_" + FishingNet.FishIds[i],
                    FishingNet.FishDefault[i], 0, 100, "sr_netf", "%",
                    "Chance that a " + FishingNet.FishIds[i] + " jumps into the net each time the " +
                    "waiting time passes (the bait is only used up when one does). Default " +
                    FishingNet.FishDefault[i] + "%. Range 0-100%.");
            }
            // Biome times use their own ordinal dictionary, filled in the same way as the fish
            // chances.
            NetTime = new Dictionary<string, IntSetting>(StringComparer.Ordinal);
            for (int i = 0; i < FishingNet.Biomes.Length; i++)
            {
                // Each biome's time is a percentage of the Net ability's general time, within
                // 1-1000%. At 200% a bite takes twice as long, and at 50% half as long.
                NetTime[FishingNet.Biomes[i]] = Int(SR, "FishingNetTime_" + FishingNet.Biomes[i],
                    100, 1, 1000, "sr_netb", "%",
                    "How long a fish takes to bite in the " + FishingNet.Biomes[i] + " as a percentage " +
                    "of the net's general time (the Net ability's minutes). Default 100%. Range 1-1000%.");
            }
            // The four net recipes are Text cost strings in the same Item:amount format used for
            // the item upgrade costs.
            NetRecipe = Text(SR, "FishingNetCostWood", "Wood:8,LeatherScraps:10", "sr_net_recipe",
                "Build cost of the wooden fishing net (Meadows, Black Forest, Swamp, Mountain) as " +
                "Item:amount separated by commas (prefab names). Default: Wood:8,LeatherScraps:10.");
            NetRecipe2 = Text(SR, "FishingNetCostHardwood", "RoundLog:8,BronzeNails:20,Bronze:10",
                "sr_net_recipe2",
                "Build cost of the hardwood fishing net (Plains, Mistlands, Ocean) as Item:amount " +
                "separated by commas (prefab names). " +
                "Default: RoundLog:8,BronzeNails:20,Bronze:10.");
            NetRecipe3 = Text(SR, "FishingNetCostNordic", "Frostwood:8,IronNails:20,Gold:10",
                "sr_net_recipe3",
                "Build cost of the nordic fishing net (Deep North) as Item:amount separated by commas " +
                "(prefab names). Default: Frostwood:8,IronNails:20,Gold:10.");
            NetRecipe4 = Text(SR, "FishingNetCostCharred", "Blackwood:8,IronNails:20,FlametalNew:10",
                "sr_net_recipe4",
                "Build cost of the charred-wood fishing net (Ashlands) as Item:amount separated by " +
                "commas (prefab names). Default: Blackwood:8,IronNails:20,FlametalNew:10.");
            // The array lists the recipes in order: wood, hardwood, nordic, charred. It is built
            // after all four are bound so that none of its elements is still unassigned.
            NetRecipes = new[] { NetRecipe, NetRecipe2, NetRecipe3, NetRecipe4 };
        }
    }
}
