/*
 * Fills the static page model once: each AddPage call creates a page and Toggle, Number, Key and
 * StoneChoice add one card per setting. Most cards get lazy delegates (NoEffect, Example, Title,
 * DimNote) that re-read the values returned by Shown and ShownBool each time they are evaluated,
 * so dimming and notes follow toggles as they change without rebuilding. Some pages come from
 * separate Build helpers called in sequence between the inline pages. After every page exists,
 * ByFieldName is cleared and refilled by AssignFieldNames. Pages.Count is the only guard against a
 * second build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL;

/// The page list and how pages become cards.
internal sealed partial class ConfigPanel : MonoBehaviour
{
    /// <summary>Everything the home screen shows, built once the settings exist.</summary>
    private static void BuildModel()
    {
        // A non-empty page list means the model is already built, so repeated calls add nothing.
        // _integrationBuilt is only written on the first call.
        if (Pages.Count > 0) return;

        // Records which integration choice this build used, since a later call returns before
        // reaching this line.
        _integrationBuilt = _integrationWanted;
        if (_integrationWanted)
        {
            // The trailing string, like the other "side_" keys below, is a label key placed above
            // this page. The loop near the end shows the same use.
            PanelPage integration = AddPage("integration", "page_integration", "page_integration_intro",
                "Wishbone", true, null, "side_igao");
            integration.Custom = 30;
            integration.Public = true;
        }

        BuildManagementPages();
        BuildModManagerPage();

        PanelPage storage = AddPage("storage", "page_storage", "page_storage_intro", "piece_chest_wood",
            false, null, "side_general");
        // Example delegates run whenever the card is drawn, so the range text follows the shown
        // value rather than the value at build time.
        Number(storage, Cfg.StorageRange).Example =
            () => Translation.T("ex_range", Cfg.Format(Cfg.StorageRange, Shown(Cfg.StorageRange)));
        Toggle(storage, Cfg.DepositEnabled);
        // NoEffect returns true when the card currently does nothing because of another shown
        // setting. Here feedback matters only while depositing is on.
        Toggle(storage, Cfg.DepositFeedback).NoEffect = () => !ShownBool(Cfg.DepositEnabled);
        Key(storage, Cfg.DepositKey).NoEffect = () => !ShownBool(Cfg.DepositEnabled);
        Toggle(storage, Cfg.CartUnload);
        Number(storage, Cfg.CartUnloadRange).NoEffect = () => !ShownBool(Cfg.CartUnload);
        Toggle(storage, Cfg.ShipUnload);
        Number(storage, Cfg.ShipUnloadRange).NoEffect = () => !ShownBool(Cfg.ShipUnload);
        Toggle(storage, Cfg.ChestIgnoreOn);
        Toggle(storage, Cfg.SlotProtection);
        Key(storage, Cfg.ProtectModifier).NoEffect = () => !ShownBool(Cfg.SlotProtection);
        Toggle(storage, Cfg.ChestFinder);
        Key(storage, Cfg.ChestFinderModifier).NoEffect = () => !ShownBool(Cfg.ChestFinder);
        Key(storage, Cfg.ChestFinderKey).NoEffect = () => !ShownBool(Cfg.ChestFinder);
        Toggle(storage, Cfg.ChestFinderTake).NoEffect = () => !ShownBool(Cfg.ChestFinder);
        // The range card is kept in a local so that its Example can be set further down, after the
        // NearbyChests cards have been added.
        PanelCard chestFinderRange = Number(storage, Cfg.ChestFinderRange);
        // The range counts as effective while either feature is on and dims only when ChestFinder
        // and NearbyChests are both off.
        chestFinderRange.NoEffect = () => !ShownBool(Cfg.ChestFinder) &&
                                          !ShownBool(Cfg.NearbyChests);
        Toggle(storage, Cfg.NearbyChests);
        // Dims only when nearby chests are off and the finder cannot take. For example,
        // NearbyChests off, ChestFinder on and ChestFinderTake off evaluates to true, so the card
        // shows no effect.
        Toggle(storage, Cfg.NearbyChestsSanctuary).NoEffect = () =>
            !ShownBool(Cfg.NearbyChests) &&
            (!ShownBool(Cfg.ChestFinder) || !ShownBool(Cfg.ChestFinderTake));
        chestFinderRange.Example = () =>
            Translation.T("ex_range", Cfg.Format(Cfg.ChestFinderRange, Shown(Cfg.ChestFinderRange)));
        Toggle(storage, Cfg.AutoStack);
        Toggle(storage, Cfg.AutoSort);
        Toggle(storage, Cfg.RenameContainers);
        Toggle(storage, Cfg.ChestNameTags).NoEffect = () => !ShownBool(Cfg.RenameContainers);
        ChestNameCards(storage);
        Toggle(storage, Cfg.ChestPeek);
        Toggle(storage, Cfg.ChestPeekIcons).NoEffect = () => !ShownBool(Cfg.ChestPeek);
        Toggle(storage, Cfg.FillTopFirst);
        Toggle(storage, Cfg.DrawersOn);
        // One predicate is shared by the length choice and every drawer column and row card.
        Func<bool> drawersOff = () => !ShownBool(Cfg.DrawersOn);
        StoneChoice(storage, Cfg.DrawerLength, DrawerLenKeys, drawersOff);
        // The same index reads DrawerCols and DrawerRows, so DrawerRows needs at least as many
        // entries as DrawerCols.
        for (int kind = 0; kind < Cfg.DrawerCols.Length; kind++)
        {
            int capturedKind = kind;                            // Lambdas below run after this loop ends
            // cols and rows are new locals on each pass, so each lambda captures its own setting.
            IntSetting cols = Cfg.DrawerCols[kind];
            IntSetting rows = Cfg.DrawerRows[kind];
            PanelCard colsCard = Number(storage, cols);
            colsCard.NoEffect = drawersOff;
            colsCard.PlainExample = true;
            // A shown value below 0.5 (in practice 0) yields a note carrying the chest's own
            // column count for this kind. Any other value, such as 4, returns null and no example
            // appears.
            colsCard.Example = () => NumberOf(Shown(cols)) < 0.5f
                ? Translation.T("dr_same_chest", ItemDrawers.ChestCols0(capturedKind)) : null;
            PanelCard rowsCard = Number(storage, rows);
            rowsCard.NoEffect = drawersOff;
            rowsCard.PlainExample = true;
            rowsCard.Example = () => NumberOf(Shown(rows)) < 0.5f
                ? Translation.T("dr_same_chest", ItemDrawers.ChestRows0(capturedKind)) : null;
        }

        PanelPage ground = AddPage("ground_items", "page_ground", "page_ground_intro", "Stone",
            true);
        // Kept in a static field so that the loot-pile tip on the stars page can jump to this
        // card.
        _groundStackCard = Toggle(ground, Cfg.GroundStack);
        Number(ground, Cfg.GroundStackRange).NoEffect = () => !ShownBool(Cfg.GroundStack);
        Toggle(ground, Cfg.GroundStackCreatures).NoEffect = () => !ShownBool(Cfg.GroundStack);
        Toggle(ground, Cfg.GroundStackOres).NoEffect = () => !ShownBool(Cfg.GroundStack);
        Toggle(ground, Cfg.GroundStackTrees).NoEffect = () => !ShownBool(Cfg.GroundStack);
        Toggle(ground, Cfg.GroundStackBreakables).NoEffect = () => !ShownBool(Cfg.GroundStack);
        Toggle(ground, Cfg.SweepEnabled);
        Func<bool> sweepOff = () => !ShownBool(Cfg.SweepEnabled);
        Number(ground, Cfg.SweepRange).NoEffect = sweepOff;
        PanelCard sweepMinutes = Number(ground, Cfg.SweepMinutes);
        sweepMinutes.NoEffect = sweepOff;
        // Minutes are turned into seconds before formatting and floored at one. For example, 2.5
        // gives 150 and 0 gives 1.
        sweepMinutes.Example = () => Translation.T("sweep_ex",
            AutomationSystem.Duration(Mathf.Max(1f, NumberOf(Shown(Cfg.SweepMinutes)) * 60f)));

        PanelPage crafting = AddPage("crafting", "page_crafting", "page_crafting_intro", "piece_workbench");
        Toggle(crafting, Cfg.CraftFromContainers);
        Toggle(crafting, Cfg.BuildPullMaterials);
        // Keeping one item matters while any of the five container-pulling features is on. The
        // card dims only when all five are off.
        Toggle(crafting, Cfg.CraftKeepOne).NoEffect = () => !ShownBool(Cfg.CraftFromContainers) &&
                                                            !ShownBool(Cfg.BuildFromContainers) &&
                                                            !ShownBool(Cfg.BuildPullMaterials) &&
                                                            !ShownBool(Cfg.NearbyChests) &&
                                                            !ShownBool(Cfg.ChestFinder);
        Number(crafting, Cfg.CraftingRange).Example =
            () => Translation.T("ex_range", Cfg.Format(Cfg.CraftingRange, Shown(Cfg.CraftingRange)));
        Toggle(crafting, Cfg.RecipeSearch);
        Toggle(crafting, Cfg.RecipeTypeFilter);
        Toggle(crafting, Cfg.RecipeTypeButtons).NoEffect = () => !ShownBool(Cfg.RecipeTypeFilter);
        Toggle(crafting, Cfg.CraftQuantity);
        Toggle(crafting, Cfg.RepairOnWorkbenchOpen);
        Toggle(crafting, Cfg.StationSpacingOn);
        PanelCard spacing = Number(crafting, Cfg.StationSpacing);
        spacing.NoEffect = () => !ShownBool(Cfg.StationSpacingOn);
        // The stored value is in tenths and is formatted with the current culture. For example, 25
        // shows as "2.5", or "2,5" under a comma-decimal locale.
        spacing.Example = () => Translation.T("ss_ex",
            (NumberOf(Shown(Cfg.StationSpacing)) / 10f)
            .ToString("0.0", CultureInfo.CurrentCulture));
        Number(crafting, Cfg.StationReach);

        PanelPage building = AddPage("building", "page_building", "page_building_intro", "Hammer",
            true);
        Toggle(building, Cfg.BuildFromContainers);
        Number(building, Cfg.BuildingRange).Example =
            () => Translation.T("ex_range", Cfg.Format(Cfg.BuildingRange, Shown(Cfg.BuildingRange)));
        // A radius of zero or less selects the "none" text. Any positive radius selects the
        // formatted-radius text.
        Number(building, Cfg.BuildRadius).Example = () => Translation.T(
            NumberOf(Shown(Cfg.BuildRadius)) <= 0f ? "build_radius_none" : "build_radius_ex",
            Cfg.Format(Cfg.BuildRadius, Shown(Cfg.BuildRadius)));
        Toggle(building, Cfg.SmartSnap);
        Toggle(building, Cfg.SnapContainers).NoEffect = () => !ShownBool(Cfg.SmartSnap);
        Toggle(building, Cfg.SnapFences).NoEffect = () => !ShownBool(Cfg.SmartSnap);
        Toggle(building, Cfg.SnapStructures).NoEffect = () => !ShownBool(Cfg.SmartSnap);
        Toggle(building, Cfg.StackableChests);
        Toggle(building, Cfg.RepairAllEnabled);
        Number(building, Cfg.RepairAllRange).NoEffect = () => !ShownBool(Cfg.RepairAllEnabled);
        Toggle(building, Cfg.DismantleVehicles);
        Toggle(building, Cfg.BuildPieceMod);
        Toggle(building, Cfg.BuildPanelMove);
        Toggle(building, Cfg.BuildPanelResize);
        Toggle(building, Cfg.DemisterPostEnabled);
        Number(building, Cfg.DemisterPostRange).NoEffect = () => !ShownBool(Cfg.DemisterPostEnabled);

        PanelPage buildRules = AddPage("build_rules", "page_buildrules", "page_buildrules_intro",
            "piece_stonecutter");
        Toggle(buildRules, Cfg.BuildDungeon);
        Toggle(buildRules, Cfg.BuildTraders);
        Toggle(buildRules, Cfg.BuildBossAltars);
        Toggle(buildRules, Cfg.BuildForge);
        Toggle(buildRules, Cfg.ForgeDisabled);
        Toggle(buildRules, Cfg.SeasonalComfort);

        PanelPage abuild = AddPage("abuild", "page_abuild", "page_abuild_intro", "piece_workbench_ext3");
        Func<bool> abOff = () => !ShownBool(Cfg.AbEnabled);
        Toggle(abuild, Cfg.AbEnabled);
        Key(abuild, Cfg.AbKey).NoEffect = abOff;
        Number(abuild, Cfg.AbMoveStep).NoEffect = abOff;
        Number(abuild, Cfg.AbRotStep).NoEffect = abOff;
        Number(abuild, Cfg.AbWheelStep).NoEffect = abOff;
        PanelCard abGrid = Number(abuild, Cfg.AbGrid);
        abGrid.NoEffect = abOff;
        // Attaches a translation key that belongs to the zero value of this setting.
        abGrid.ZeroKey = "ab_grid_zero";
        Toggle(abuild, Cfg.AbKeepRotation);
        Toggle(abuild, Cfg.AbKeepHeight);

        BuildBuildCamPage();

        PanelPage structures = AddPage("structures", "page_struct", "page_struct_intro", "woodwall");
        Toggle(structures, Cfg.SiNoWear);
        Toggle(structures, Cfg.SiNoCollapse);
        Toggle(structures, Cfg.SiNoCreature);
        Toggle(structures, Cfg.SiNoPlayer);
        Toggle(structures, Cfg.SiNoHeightLimit);
        Toggle(structures, Cfg.NoRainDamage);
        // Entries whose Value is null are skipped. Unlike other cards, these dim when SiNoCollapse
        // is shown on, not off.
        for (int i = 0; i < Cfg.SiSupport.Count; i++)
            if (Cfg.SiSupport[i].Value != null) Number(structures, Cfg.SiSupport[i].Value).NoEffect = () => ShownBool(Cfg.SiNoCollapse);

        PanelPage qolWards = AddPage("qol_wards", "page_wards", "page_wards_intro", "guard_stone");
        Toggle(qolWards, Cfg.WardSystem);
        Func<bool> wardsOff = () => !ShownBool(Cfg.WardSystem);
        Toggle(qolWards, Cfg.WardAllowCircle).NoEffect = wardsOff;
        Toggle(qolWards, Cfg.WardAllowSquare).NoEffect = wardsOff;
        Toggle(qolWards, Cfg.WardAllowRect).NoEffect = wardsOff;
        Number(qolWards, Cfg.WardMinSize).NoEffect = wardsOff;
        Number(qolWards, Cfg.WardMaxSize).NoEffect = wardsOff;
        Toggle(qolWards, Cfg.WardVisible).NoEffect = wardsOff;
        Toggle(qolWards, Cfg.WardMapAreas).NoEffect = wardsOff;
        PanelCard wardLimit = Number(qolWards, Cfg.WardLimit);
        wardLimit.NoEffect = wardsOff;
        wardLimit.ZeroKey = "wd_limit_zero";
        Toggle(qolWards, Cfg.WardAdminBypass).NoEffect = wardsOff;
        // Sanctuary details dim when wards are off or sanctuary is off. The sanctuary toggle
        // itself depends only on wards.
        Func<bool> wardSanctuaryOff = () => wardsOff() || !ShownBool(Cfg.WardSanctuary);
        Toggle(qolWards, Cfg.WardSanctuary).NoEffect = wardsOff;
        Number(qolWards, Cfg.WardSanctuaryMinutes).NoEffect = wardSanctuaryOff;
        Toggle(qolWards, Cfg.WardSanctuaryNoPlantPins).NoEffect = wardSanctuaryOff;

        PanelPage signs = AddPage("signs", "page_signs", "page_signs_intro", "sign");
        Toggle(signs, Cfg.SignStylesEnabled);
        Func<bool> signOff = () => !ShownBool(Cfg.SignStylesEnabled);
        Toggle(signs, Cfg.SignAllowHidden).NoEffect = signOff;
        Number(signs, Cfg.SignMaxSize).NoEffect = signOff;
        Number(signs, Cfg.SignMaxChars).NoEffect = signOff;

        PanelPage difficulty = AddPage("difficulty", "page_difficulty", "page_difficulty_intro",
            "TrophySkeleton", true, null, "side_difficulty");
        Func<bool> dfOff = () => !ShownBool(Cfg.DifficultyCustom);
        Toggle(difficulty, Cfg.DifficultyCustom);
        // Array order sets card order on the page. Null entries are skipped by the loop below.
        IntSetting[] dfNumbers = { Cfg.DfEnemyHealth, Cfg.DfBossHealth, Cfg.DfEnemyDamage,
            Cfg.DfBossDamage, Cfg.DfPlayerDamage, Cfg.DfStars, Cfg.DfLoot, Cfg.DfRaids,
            Cfg.DfStamina, Cfg.DfStaminaRegen, Cfg.DfEitr, Cfg.DfDurability, Cfg.DfFood,
            Cfg.DfCarry, Cfg.DfMpHealth, Cfg.DfMpDamage, Cfg.DfMpMaxPlayers, Cfg.DfMpRange,
            Cfg.DfMinStars, Cfg.DfMaxStars, Cfg.DfBossMinStars, Cfg.DfBossMaxStars };
        // Star-related cards are overridden when the star table is on.
        Func<bool> tableOn = () => ShownBool(Cfg.DfStarTable);
        // With starsOdd, star cards dim when custom difficulty is off or the table is on.
        Func<bool> starsOdd = () => dfOff() || tableOn();
        // whyStars supplies the "df_by_table" note only when custom difficulty is on and the table
        // is on; otherwise it returns null.
        Func<string> whyStars = () => dfOff() || !tableOn() ? null : "df_by_table";
        for (int i = 0; i < dfNumbers.Length; i++)
        {
            if (dfNumbers[i] == null) continue;
            PanelCard card = Number(difficulty, dfNumbers[i]);
            card.NoEffect = dfOff;
            // Star odds are the Example for the generic star setting only.
            if (dfNumbers[i] == Cfg.DfStars) card.Example = StarOdds;
            if (dfNumbers[i] == Cfg.DfStars || dfNumbers[i] == Cfg.DfMinStars || dfNumbers[i] == Cfg.DfMaxStars
                || dfNumbers[i] == Cfg.DfBossMinStars || dfNumbers[i] == Cfg.DfBossMaxStars)
            {
                // This replaces the dfOff predicate set just above for the five star settings.
                card.NoEffect = starsOdd;
                card.DimNote = whyStars;
            }
            if (dfNumbers[i] == Cfg.DfMpMaxPlayers || dfNumbers[i] == Cfg.DfMpRange) card.ZeroKey = "df_zero_vanilla";
        }

        PanelPage stars = AddPage("stars", "page_stars", "page_stars_intro", "TrophyGoblinBrute", true);
        // The tip is an Action card built by hand and not tied to any setting, so it is added to
        // stars.Cards directly.
        PanelCard pileTip = new PanelCard { Kind = CardKind.Action, NameKey = "stars_pile_tip",
            HelpKey = "stars_pile_tip_help" };
        pileTip.PlainExample = true;
        pileTip.Example = () => Translation.T(LootPilesOn() ? "stars_pile_on" : "stars_pile_off");
        pileTip.ButtonText = () => Translation.T(LootPilesOn() ? "stars_pile_go" : "stars_pile_turn_on");
        pileTip.OnAction = i =>
        {
            // If loot piles are already on, the button jumps to the ground-stack card. Otherwise
            // it collects only those of the two settings not already shown true and commits them
            // together in one CommitMany call.
            if (LootPilesOn()) { GoToCard(_groundStackCard); return; }
            List<KeyValuePair<Setting, object>> piles = new List<KeyValuePair<Setting, object>>(2);
            if (!Equals(ShownBool(Cfg.GroundStack), true)) piles.Add(new KeyValuePair<Setting, object>(Cfg.GroundStack, true));
            if (!Equals(ShownBool(Cfg.GroundStackCreatures), true)) piles.Add(new KeyValuePair<Setting, object>(Cfg.GroundStackCreatures, true));
            CommitMany(piles);
        };
        stars.Cards.Add(pileTip);
        Func<bool> tablesOff = () => dfOff() || !tableOn();
        PanelCard tableSwitch = Toggle(stars, Cfg.DfStarTable);
        tableSwitch.NoEffect = dfOff;
        tableSwitch.PlainExample = true;
        tableSwitch.Example = () => dfOff() || !tableOn() ? null : TableOverview();
        // Table 0 is the creature table and table 1 is the boss table.
        for (int table = 0; table < 2; table++)
        {
            bool bossTable = table == 1;
            IntSetting[] list = bossTable ? Cfg.DfBossStars : Cfg.DfCreatureStars;
            // Indexes run from 1 to 10, so each star array needs at least 11 entries. Index 0 is
            // not read.
            for (int stars0 = 1; stars0 <= 10; stars0++)
            {
                if (list[stars0] == null) continue;
                // The loop counter is copied so that each Title shows its own star count, not the
                // final value of the loop.
                int capturedStars = stars0;
                PanelCard card = Number(stars, list[stars0]);
                card.NoEffect = tablesOff;
                card.Title = () => Translation.T(bossTable ? "df_tb_n" : "df_tc_n", capturedStars);
                // If the entry at index 1 is null, that table gets no summary note.
                if (stars0 == 1)        // One shared note per table
                {
                    card.PlainExample = true;
                    card.Example = () => TableSummary(bossTable);
                }
            }
        }
        PanelCard bossScale = Number(stars, Cfg.DfScaleBossPct);
        bossScale.NoEffect = tablesOff;
        bossScale.ZeroKey = "df_zero_off";
        PanelCard dayScale = Number(stars, Cfg.DfScaleDayPct);
        dayScale.NoEffect = tablesOff;
        dayScale.ZeroKey = "df_zero_off";
        PanelCard scaleDays = Number(stars, Cfg.DfScaleDays);
        scaleDays.NoEffect = tablesOff;
        scaleDays.ZeroKey = "df_zero_off";
        scaleDays.PlainExample = true;
        scaleDays.Example = TablePreview;
        Func<bool> extraStarsOff = () => dfOff() || !ShownBool(Cfg.DsOn);
        // Start, width, temple and map rings stay effective while either DsOn or DcOn is on. The
        // other extra-star settings need DsOn itself.
        Func<bool> borrowedStarsOff = () => dfOff() || (!ShownBool(Cfg.DsOn) && !ShownBool(Cfg.DcOn));
        Toggle(stars, Cfg.DsOn).NoEffect = dfOff;
        Setting[] dsItems = { Cfg.DsStart, Cfg.DsWidth, Cfg.DsChance, Cfg.DsMaxExtra, Cfg.DsMinEvery, Cfg.DsBosses, Cfg.DsTemple, Cfg.DsMapRings };
        for (int i = 0; i < dsItems.Length; i++)
        {
            if (dsItems[i] == null) continue;
            // The setting's type decides between a toggle card and a number card.
            PanelCard card = dsItems[i] is BoolSetting ? Toggle(stars, dsItems[i]) : Number(stars, dsItems[i]);
            bool borrowed = dsItems[i] == Cfg.DsStart || dsItems[i] == Cfg.DsWidth
                || dsItems[i] == Cfg.DsTemple || dsItems[i] == Cfg.DsMapRings;
            card.NoEffect = borrowed ? borrowedStarsOff : extraStarsOff;
            if (dsItems[i] == Cfg.DsMinEvery) card.ZeroKey = "df_zero_off";
        }
        Func<bool> dcOff = () => dfOff() || !ShownBool(Cfg.DcOn);
        Toggle(stars, Cfg.DcOn).NoEffect = dfOff;
        Number(stars, Cfg.DcBase).NoEffect = dcOff;
        PanelCard dcPerRing = Number(stars, Cfg.DcPerRing);
        dcPerRing.NoEffect = dcOff;
        dcPerRing.PlainExample = true;
        // The cap preview is shown only while the cap feature is effective.
        dcPerRing.Example = () => dcOff() ? null : CapPreview();
        Func<bool> subOff = () => dfOff() || !ShownBool(Cfg.NsOn);
        Toggle(stars, Cfg.NsOn).NoEffect = dfOff;
        Number(stars, Cfg.NsChance).NoEffect = subOff;
        Number(stars, Cfg.NsMax).NoEffect = subOff;
        Number(stars, Cfg.OfChance).ZeroKey = "df_zero_vanilla";
        PanelCard offeringLimit = Number(stars, Cfg.OfMax);
        // The offering limit depends only on OfChance: it dims when that setting is missing or
        // shown at zero or less, whatever the custom difficulty switch shows.
        offeringLimit.NoEffect = () => Cfg.OfChance == null || NumberOf(Shown(Cfg.OfChance)) <= 0f;
        offeringLimit.ZeroKey = "of_zero_nolimit";
        PanelCard sizePerStar = Number(stars, Cfg.DfSizePerStar);
        sizePerStar.NoEffect = dfOff;
        sizePerStar.ZeroKey = "df_zero_vanilla";
        PanelCard bossSizePerStar = Number(stars, Cfg.DfBossSizePerStar);
        bossSizePerStar.NoEffect = dfOff;
        bossSizePerStar.ZeroKey = "df_zero_vanilla";

        PanelPage infusions = AddPage("infusions", "page_infusions", "page_infusions_intro",
            "TrophyGreydwarfBrute", true);
        Func<bool> ciOff = () => !ShownBool(Cfg.CiEnabled);
        Toggle(infusions, Cfg.CiEnabled);
        Setting[] ciNumbers = { Cfg.CiTraitChance, Cfg.CiInfusionChance, Cfg.CiStarBonus,
            Cfg.CiBosses, Cfg.CiTraitPower, Cfg.CiInfusionPower, Cfg.CiHealthBonus, Cfg.CiLootBonus,
            Cfg.CiNameTag, Cfg.CiStarColors, Cfg.CiGlow };
        // Bool settings become toggles and all others become numbers. Every resulting card dims
        // with ciOff.
        for (int i = 0; i < ciNumbers.Length; i++)
            if (ciNumbers[i] != null) (ciNumbers[i] is BoolSetting ? Toggle(infusions, ciNumbers[i]) : Number(infusions, ciNumbers[i])).NoEffect = ciOff;
        // Both loops start at index 1, so entry 0 of CiTraits and CiElements gets no card.
        for (int t = 1; t < Cfg.CiTraits.Length; t++)
            if (Cfg.CiTraits[t] != null) Toggle(infusions, Cfg.CiTraits[t]).NoEffect = ciOff;
        for (int i = 1; i < Cfg.CiElements.Length; i++)
            if (Cfg.CiElements[i] != null) Toggle(infusions, Cfg.CiElements[i]).NoEffect = ciOff;

        PanelPage skills = AddPage("skills", "page_skills", "page_skills_intro", "SwordBronze",
            true);
        Func<bool> skOff = () => !ShownBool(Cfg.SkillsCustom);
        Toggle(skills, Cfg.SkillsCustom);
        Number(skills, Cfg.SkillDeathLoss).NoEffect = skOff;
        // PrPvpSkill, SkillRecovery and SkillCatchUp get no NoEffect, so they never dim with
        // SkillsCustom.
        Toggle(skills, Cfg.PrPvpSkill);
        Number(skills, Cfg.SkillLossFloor).NoEffect = skOff;
        Number(skills, Cfg.SkillRecovery); Number(skills, Cfg.SkillCatchUp);
        Toggle(skills, Cfg.XpShare);
        Func<bool> xpShareOff = () => !ShownBool(Cfg.XpShare);
        Number(skills, Cfg.XpSharePercent).NoEffect = xpShareOff;
        Number(skills, Cfg.XpShareRange).NoEffect = xpShareOff;
        // Gain and loss cards are added only for skill types that have an entry in the matching
        // dictionary. The type local is fresh each pass, so each Title names its own skill.
        for (int i = 0; i < SkillRules.Types.Count; i++)
        {
            Skills.SkillType type = SkillRules.Types[i];
            if (SkillRules.Gain.TryGetValue(type, out IntSetting gain))
            {
                PanelCard gainCard = Number(skills, gain);
                gainCard.Title = () => SkillRules.Name(type) + " · " + Translation.T("sk_gain");
                gainCard.NoEffect = skOff;
            }
            if (SkillRules.Loss.TryGetValue(type, out IntSetting loss))
            {
                PanelCard lossCard = Number(skills, loss);
                lossCard.Title = () => SkillRules.Name(type) + " · " + Translation.T("sk_loss");
                lossCard.NoEffect = skOff;
                IntSetting lossSetting = loss;
                // The shown death loss is scaled by this skill's percentage and rounded. For
                // example, a loss of 10 at 50 percent gives 10 × 50 / 100 = 5.
                lossCard.Example = () => Translation.T("sk_loss_ex",
                    Mathf.RoundToInt(NumberOf(Shown(Cfg.SkillDeathLoss)) *
                                     NumberOf(Shown(lossSetting)) / 100f));
            }
        }

        PanelPage tombstones = AddPage("tombstones", "page_tomb", "page_tomb_intro",
            "@death");
        Toggle(tombstones, Cfg.TombOwnerOnly);
        Toggle(tombstones, Cfg.TombClearsPin);
        Toggle(tombstones, Cfg.TombRestore);
        Toggle(tombstones, Cfg.TombReach);
        Key(tombstones, Cfg.TombReachModifier).NoEffect = () => !ShownBool(Cfg.TombReach);
        Key(tombstones, Cfg.TombReachKey).NoEffect = () => !ShownBool(Cfg.TombReach);

        BuildCombatPage();
        BuildBossPages();
        BuildSkillRewardPages();

        PanelPage pieceStation = AddPage("st_piece_panel", "page_piece_panel", "page_piece_panel_intro",
            "forge", false, null, "side_stations");
        Toggle(pieceStation, Cfg.StationFromContainers);
        PanelCard pieceStationRange = Number(pieceStation, Cfg.StationRange);
        pieceStationRange.NoEffect = () => !ShownBool(Cfg.StationFromContainers);
        pieceStationRange.Example = () =>
            Translation.T("ex_range", Cfg.Format(Cfg.StationRange, Shown(Cfg.StationRange)));
        Toggle(pieceStation, Cfg.PiecePanelAdminOnly);
        Key(pieceStation, Cfg.PiecePanelKey);
        Toggle(pieceStation, Cfg.SleepPause);
        Toggle(pieceStation, Cfg.StationNoRoof);

        for (int i = 0; i < Cfg.Stations.Count; i++)
        {
            StationDef station = Cfg.Stations[i];
            // Each station page id is "st_" followed by the station id. The StationDef is also
            // passed to AddPage.
            PanelPage page = AddPage("st_" + station.Id, station.NameKey, "page_station_intro",
                station.Prefab, false, station);
            page.GameName = station.GameName;
            StationDef captured = station;
            // Infinite fuel counts only when the station defines that setting and it is shown on.
            Func<bool> infinite = () => captured.InfiniteFuel != null && ShownBool(captured.InfiniteFuel);
            // Input, fuel, output and range cards dim when the station is disabled or fuel is
            // infinite.
            Func<bool> off = () => !ShownBool(captured.Enabled) || infinite();
            if (station.InfiniteFuel != null) Toggle(page, station.InfiniteFuel);
            PanelCard stationEnabled = Toggle(page, station.Enabled);
            // With infinite fuel on, the enabled switch itself is marked as having no effect.
            if (station.InfiniteFuel != null) stationEnabled.NoEffect = infinite;
            if (station.OnlyDeepNorth != null) Toggle(page, station.OnlyDeepNorth);
            // The all-ores option is added only to the blast furnace page.
            if (station.Id == "BlastFurnace") Toggle(page, Cfg.BfAllOres);
            if (station.MaxOre != null)
            {
                PanelCard ore = Number(page, station.MaxOre);
                ore.NoEffect = off;
                ore.ZeroKey = "zero_input_vanilla";
            }
            if (station.MaxFuel != null)
            {
                PanelCard fuel = Number(page, station.MaxFuel);
                fuel.NoEffect = off;
                fuel.ZeroKey = "zero_fuel_vanilla";
                fuel.Example = () =>
                {
                    // The shown value is cast to int. Zero or less yields no example; 25 yields 25
                    // and "2.5", and 30 yields "3" under the "0.#" format with invariant culture.
                    int units = (int)Shown(captured.MaxFuel);
                    return units <= 0 ? null
                        : Translation.T("ex_fuel", units,
                            (units * 0.1f).ToString("0.#", CultureInfo.InvariantCulture));
                };
            }
            if (station.StoreOutput != null) Toggle(page, station.StoreOutput).NoEffect = off;
            Number(page, station.Range).NoEffect = off;
            if (station.Speed != null)
                Number(page, station.Speed).Example = () => SpeedExample(captured);
            if (station.ShowTime != null) Toggle(page, station.ShowTime);
            if (station.IgnoreWind != null) Toggle(page, station.IgnoreWind);
            // The volume control is keyed by the station id.
            AddVolume(page, station.Id);
        }

        // The FrostFoundry device page is added first, with no label, so it sits directly after
        // the station pages.
        for (int i = 0; i < Cfg.Devices.Count; i++)
            if (Cfg.Devices[i].Id == "FrostFoundry") AddDevicePage(Cfg.Devices[i], null);
        bool dividerPending = true;
        // The remaining devices follow in list order, and FrostFoundry is skipped here because it
        // has already been added.
        for (int i = 0; i < Cfg.Devices.Count; i++)
        {
            DeviceDef device = Cfg.Devices[i];
            if (device.Id == "FrostFoundry") continue;
            AddDevicePage(device, dividerPending ? "side_devices" : null);
            dividerPending = false;                             // The label goes above the first of these
        }

        BuildAnimalPages();
        // The field-name index is emptied and then refilled from the finished page list, so it
        // reflects exactly the cards built above.
        ByFieldName.Clear();
        AssignFieldNames();
    }
}
