/*
 * Builds the settings panel's model: an ordered list of pages, each holding cards for toggles,
 * numbers and keys, with predicates that decide when a card has no effect and closures that
 * produce its example text. BuildModel runs once per Build, is guarded by a non-empty page list,
 * and hands per-station, per-device and per-animal work to helpers before naming every card
 * through AssignFieldNames. The star-table helpers share the TableShown and TableChances arrays,
 * so each caller must read a result before the next call overwrites it. RebuildAnimalPages empties
 * the list and reruns BuildModel, keeping the visible page where it still exists.
 */
using System;
using System.Text;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>Rebuilds the page list on demand – it carries every setting card. Once.</summary>
        private static void BuildModel()
        {
            // The early return makes repeated calls free; a rebuild must clear Pages first, which
            // RebuildAnimalPages does before calling back in here.
            if (Pages.Count > 0) return;

            // Fixed for this Build: whether the Integration page is there.
            _integrationBuilt = _integrationWanted;
            // _integrationBuilt records this build's choice, so a later change of
            // _integrationWanted does not alter the page list until the pages are rebuilt.
            if (_integrationWanted)
            {
                PanelPage p0 = AddPage("integration", "page_integration", "page_integration_intro",
                    "Wishbone", root: true, section: "side_igao");
                p0.Custom = 30;
                p0.Public = true;
            }
            BuildManagementPages();

            PanelPage storage = AddPage("storage", "page_storage", "page_storage_intro", "piece_chest_wood",
                section: "side_general");
            // The example closure runs whenever it is asked for, so it formats the range value
            // shown at that moment rather than the one present at build time.
            Number(storage, Cfg.StorageRange).Example = () =>
                Translation.T("ex_range", Cfg.Format(Cfg.StorageRange, Shown(Cfg.StorageRange)));
            Toggle(storage, Cfg.DepositEnabled);
            // Each NoEffect predicate reads its switch through ShownBool every time it runs, so
            // the dependency follows the switch as it is edited.
            Toggle(storage, Cfg.DepositFeedback).NoEffect = () => !(bool)ShownBool(Cfg.DepositEnabled);
            Key(storage, Cfg.DepositKey).NoEffect = () => !(bool)ShownBool(Cfg.DepositEnabled);
            Toggle(storage, Cfg.SlotProtection);
            Key(storage, Cfg.ProtectModifier).NoEffect = () => !(bool)ShownBool(Cfg.SlotProtection);
            Toggle(storage, Cfg.AutoStack);
            Toggle(storage, Cfg.AutoSort);
            Toggle(storage, Cfg.RenameContainers);
            Toggle(storage, Cfg.GroundStack);
            Number(storage, Cfg.GroundStackRange).NoEffect = () => !(bool)ShownBool(Cfg.GroundStack);
            Toggle(storage, Cfg.SweepEnabled);
            Func<bool> sweepOff = () => !(bool)ShownBool(Cfg.SweepEnabled);
            Number(storage, Cfg.SweepRange).NoEffect = sweepOff;
            PanelCard sweepMinutes = Number(storage, Cfg.SweepMinutes);
            sweepMinutes.NoEffect = sweepOff;
            // The shown minutes become seconds, never below 1: 5 minutes gives 300, and 0 gives 1.
            sweepMinutes.Example = () => Translation.T("sweep_ex",
                AutomationSystem.Duration(Mathf.Max(1f, NumberOf(Shown(Cfg.SweepMinutes)) * 60f)));

            PanelPage crafting = AddPage("crafting", "page_crafting", "page_crafting_intro", "piece_workbench");
            Toggle(crafting, Cfg.CraftFromContainers);
            Toggle(crafting, Cfg.BuildPullMaterials);
            // Keep-one has an effect while any of the three pulling switches is on;
            // BuildFromContainers is a card on the building page, so this predicate reaches across
            // pages.
            Toggle(crafting, Cfg.CraftKeepOne).NoEffect = () => !(bool)ShownBool(Cfg.CraftFromContainers) &&
                                                                  !(bool)ShownBool(Cfg.BuildFromContainers) && !(bool)ShownBool(Cfg.BuildPullMaterials);
            Number(crafting, Cfg.CraftingRange).Example = () =>
                Translation.T("ex_range", Cfg.Format(Cfg.CraftingRange, Shown(Cfg.CraftingRange)));
            Toggle(crafting, Cfg.RecipeSearch);
            Toggle(crafting, Cfg.CraftQuantity);
            Toggle(crafting, Cfg.RepairOnWorkbenchOpen);

            PanelPage building = AddPage("building", "page_building", "page_building_intro", "Hammer", root: true);
            Toggle(building, Cfg.BuildFromContainers);
            Number(building, Cfg.BuildingRange).Example = () =>
                Translation.T("ex_range", Cfg.Format(Cfg.BuildingRange, Shown(Cfg.BuildingRange)));
            Toggle(building, Cfg.SmartSnap);
            Toggle(building, Cfg.SnapContainers).NoEffect = () => !(bool)ShownBool(Cfg.SmartSnap);
            Toggle(building, Cfg.SnapFences).NoEffect = () => !(bool)ShownBool(Cfg.SmartSnap);
            Toggle(building, Cfg.SnapStructures).NoEffect = () => !(bool)ShownBool(Cfg.SmartSnap);
            Toggle(building, Cfg.StackableChests);
            Toggle(building, Cfg.BuildDungeon);
            Toggle(building, Cfg.BuildTraders);
            Toggle(building, Cfg.BuildBossAltars);
            Toggle(building, Cfg.BuildForge);
            Toggle(building, Cfg.ForgeDisabled);
            Toggle(building, Cfg.RepairAllEnabled);
            Number(building, Cfg.RepairAllRange).NoEffect = () => !(bool)ShownBool(Cfg.RepairAllEnabled);
            Toggle(building, Cfg.DismantleVehicles);
            Toggle(building, Cfg.SeasonalComfort);
            Toggle(building, Cfg.DemisterPostEnabled);
            Number(building, Cfg.DemisterPostRange).NoEffect = () => !(bool)ShownBool(Cfg.DemisterPostEnabled);

            // Advanced Build: everything but its switch is dead while it is off; the camera has
            // its own page.
            PanelPage abuild = AddPage("abuild", "page_abuild", "page_abuild_intro", "piece_workbench_ext3");
            // One shared predicate makes every Advanced Build card depend on the AbEnabled switch.
            Func<bool> abOff = () => !(bool)ShownBool(Cfg.AbEnabled);
            Toggle(abuild, Cfg.AbEnabled);
            Key(abuild, Cfg.AbKey).NoEffect = abOff;
            Number(abuild, Cfg.AbMoveStep).NoEffect = abOff;
            Number(abuild, Cfg.AbRotStep).NoEffect = abOff;
            Number(abuild, Cfg.AbWheelStep).NoEffect = abOff;
            PanelCard abGrid = Number(abuild, Cfg.AbGrid);
            abGrid.NoEffect = abOff;
            abGrid.ZeroKey = "ab_grid_zero";

            BuildBuildCamPage();

            // Structures: the wear, collapse and damage switches, then the support values, which
            // mean nothing while collapse is off.
            PanelPage structures = AddPage("structures", "page_struct", "page_struct_intro", "woodwall");
            Toggle(structures, Cfg.SiNoWear);
            Toggle(structures, Cfg.SiNoCollapse);
            Toggle(structures, Cfg.SiNoCreature);
            Toggle(structures, Cfg.SiNoPlayer);
            Toggle(structures, Cfg.SiNoHeightLimit);
            // Entries whose Value is null are skipped, so only the support values that exist get a
            // card.
            for (int si = 0; si < Cfg.SiSupport.Count; si++)
            {
                if (Cfg.SiSupport[si].Value == null) continue;
                PanelCard c = Number(structures, Cfg.SiSupport[si].Value);
                // Unlike the other predicates this one has no negation: support values count as
                // having no effect while the no-collapse switch is on, because support only
                // matters when collapse can happen.
                c.NoEffect = () => (bool)ShownBool(Cfg.SiNoCollapse);
            }

            // Wards: all but the system switch are dead while the system is off.
            PanelPage wards = AddPage("qol_wards", "page_wards", "page_wards_intro", "guard_stone");
            Toggle(wards, Cfg.WardSystem);

            Func<bool> wdOff = () => !(bool)ShownBool(Cfg.WardSystem);
            Toggle(wards, Cfg.WardAllowCircle).NoEffect = wdOff;
            Toggle(wards, Cfg.WardAllowSquare).NoEffect = wdOff;
            Toggle(wards, Cfg.WardAllowRect).NoEffect = wdOff;
            Number(wards, Cfg.WardMinSize).NoEffect = wdOff;
            Number(wards, Cfg.WardMaxSize).NoEffect = wdOff;
            Toggle(wards, Cfg.WardVisible).NoEffect = wdOff;
            PanelCard wardLimit = Number(wards, Cfg.WardLimit);
            wardLimit.NoEffect = wdOff;
            wardLimit.ZeroKey = "wd_limit_zero";
            Toggle(wards, Cfg.WardAdminBypass).NoEffect = wdOff;
            Toggle(wards, Cfg.WardSanctuary).NoEffect = wdOff;
            // Sanctuary minutes need both switches on; turning either one off is enough to make
            // the card count as having no effect.
            Number(wards, Cfg.WardSanctuaryMinutes).NoEffect =
                () => !(bool)ShownBool(Cfg.WardSystem) || !(bool)ShownBool(Cfg.WardSanctuary);

            // Signs: the styles switch, then what it allows.
            PanelPage signs = AddPage("signs", "page_signs", "page_signs_intro", "sign");
            Toggle(signs, Cfg.SignStylesEnabled);
            Toggle(signs, Cfg.SignAllowHidden).NoEffect = () => !(bool)ShownBool(Cfg.SignStylesEnabled);
            Number(signs, Cfg.SignMaxSize).NoEffect = () => !(bool)ShownBool(Cfg.SignStylesEnabled);
            Number(signs, Cfg.SignMaxChars).NoEffect = () => !(bool)ShownBool(Cfg.SignStylesEnabled);

            PanelPage difficulty = AddPage("difficulty", "page_difficulty", "page_difficulty_intro",
                "TrophySkeleton", root: true, section: "side_difficulty");
            Func<bool> dfOff = () => !(bool)ShownBool(Cfg.DifficultyCustom);
            Toggle(difficulty, Cfg.DifficultyCustom);
            // Card order on the difficulty page follows this array; null entries are skipped
            // below.
            IntSetting[] spreads = new IntSetting[]
            {
                Cfg.DfEnemyHealth, Cfg.DfBossHealth, Cfg.DfEnemyDamage, Cfg.DfBossDamage,
                Cfg.DfPlayerDamage, Cfg.DfStars, Cfg.DfLoot, Cfg.DfRaids,
                Cfg.DfStamina, Cfg.DfStaminaRegen, Cfg.DfEitr, Cfg.DfDurability, Cfg.DfFood, Cfg.DfCarry,
                Cfg.DfMpHealth, Cfg.DfMpDamage, Cfg.DfMpMaxPlayers, Cfg.DfMpRange,
                Cfg.DfMinStars, Cfg.DfMaxStars, Cfg.DfBossMinStars, Cfg.DfBossMaxStars
            };
            // starsOff treats star cards as having no effect while custom difficulty is off or the
            // star table is on; byTable only gives a note key when custom difficulty is on and the
            // table is what is replacing them.
            Func<bool> tableOn = () => (bool)ShownBool(Cfg.DfStarTable);
            Func<bool> starsOff = () => dfOff() || tableOn();
            Func<string> byTable = () => !dfOff() && tableOn() ? "df_by_table" : null;
            for (int i = 0; i < spreads.Length; i++)
            {
                if (spreads[i] == null) continue; // an optional line on an old installed plugin
                PanelCard fx = Number(difficulty, spreads[i]);
                // Every spread depends on the custom switch, but the star cards get a different
                // predicate further down in this same pass.
                fx.NoEffect = dfOff;
                if (spreads[i] == Cfg.DfStars)
                    fx.Example = StarOdds;
                // This assignment must come after the line that sets dfOff, because it replaces
                // that predicate for the five star settings; swapping the two would leave them
                // ignoring the table switch.
                if (spreads[i] == Cfg.DfStars || spreads[i] == Cfg.DfMinStars || spreads[i] == Cfg.DfMaxStars ||
                    spreads[i] == Cfg.DfBossMinStars || spreads[i] == Cfg.DfBossMaxStars)
                {
                    fx.NoEffect = starsOff;
                    fx.DimNote = byTable;
                }
                if (spreads[i] == Cfg.DfMpMaxPlayers || spreads[i] == Cfg.DfMpRange)
                    fx.ZeroKey = "df_zero_vanilla";
            }

            // Stars: who levels up. The table page is always there – edit it before you switch on.
            PanelPage stars = AddPage("stars", "page_stars", "page_stars_intro",
                "TrophyGoblinBrute", root: true);
            // Table rows count as having no effect unless custom difficulty and the table switch
            // are both on.
            Func<bool> tblOff = () => dfOff() || !tableOn();

            PanelCard tableSw = Toggle(stars, Cfg.DfStarTable);
            tableSw.NoEffect = dfOff;   // the flat preset owns the star chances while it is off
            tableSw.PlainExample = true; // no stat color – the overview uses its own markup
            // The overview is only built while the table is actually in force; otherwise the
            // example is null.
            tableSw.Example = () => !dfOff() && tableOn() ? TableOverview() : null;

            // Pass 0 adds the creature rows and pass 1 the boss rows. Indices run from 1 to 10, so
            // slot 0 of each array is never read.
            for (int tableSet = 0; tableSet < 2; tableSet++)
            {
                bool boss = tableSet == 1;
                IntSetting[] cfgOdds = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
                for (int star = 1; star <= 10; star++)
                {
                    if (cfgOdds[star] == null)
                    {
                        continue; // an installed plugin from before this tier existed
                    }
                    // star is copied because a C# for-loop variable is shared across iterations; a
                    // Title closure that captured star directly would read 11 once the loop had
                    // finished.
                    int starLevel = star;
                    PanelCard row = Number(stars, cfgOdds[star]);
                    row.NoEffect = tblOff;
                    row.Title = () => Translation.T(boss ? "df_tb_n" : "df_tc_n", starLevel);
                    // Only the first row of each tier carries the tier total, so the summary
                    // appears once per tier and not ten times.
                    if (star == 1)
                    {
                        row.PlainExample = true;
                        row.Example = () => TableSummary(boss);
                    }
                }
            }

            // The scaling values only matter while the table is in force, while the two
            // size-per-star values below depend only on the custom switch.
            PanelCard tableBoss = Number(stars, Cfg.DfScaleBossPct);
            tableBoss.NoEffect = tblOff;
            tableBoss.ZeroKey = "df_zero_off";
            PanelCard tablePerDay = Number(stars, Cfg.DfScaleDayPct);
            tablePerDay.NoEffect = tblOff;
            tablePerDay.ZeroKey = "df_zero_off";
            PanelCard tableDays = Number(stars, Cfg.DfScaleDays);
            tableDays.NoEffect = tblOff;
            tableDays.ZeroKey = "df_zero_off";
            tableDays.PlainExample = true; // no stat color – the preview uses its own markup
            tableDays.Example = TablePreview;
            PanelCard tableResist = Number(stars, Cfg.DfSizePerStar);
            tableResist.NoEffect = dfOff;
            tableResist.ZeroKey = "df_zero_vanilla";
            PanelCard tableResistBoss = Number(stars, Cfg.DfBossSizePerStar);
            tableResistBoss.NoEffect = dfOff;
            tableResistBoss.ZeroKey = "df_zero_vanilla";

            PanelPage infusions = AddPage("infusions", "page_infusions", "page_infusions_intro",
                "TrophyGreydwarfBrute", root: true);
            Func<bool> ciOff = () => !(bool)ShownBool(Cfg.CiEnabled);
            Toggle(infusions, Cfg.CiEnabled);
            // A mixed list: the loop picks a Toggle for a BoolSetting and a Number for anything
            // else, and all of them depend on CiEnabled.
            Setting[] ciKnobs = new Setting[]
            {
                Cfg.CiTraitChance, Cfg.CiInfusionChance, Cfg.CiStarBonus, Cfg.CiBosses,
                Cfg.CiTraitPower, Cfg.CiInfusionPower, Cfg.CiHealthBonus, Cfg.CiLootBonus, Cfg.CiNameTag,
                Cfg.CiStarColors, Cfg.CiGlow
            };
            for (int i = 0; i < ciKnobs.Length; i++)
            {
                if (ciKnobs[i] == null) continue;
                PanelCard ck = ciKnobs[i] is BoolSetting ? Toggle(infusions, ciKnobs[i]) : Number(infusions, ciKnobs[i]);
                ck.NoEffect = ciOff;
            }
            // Both loops start at 1, so index 0 of CiTraits and CiElements never gets a card.
            for (int k = 1; k < Cfg.CiTraits.Length; k++)
                if (Cfg.CiTraits[k] != null) Toggle(infusions, Cfg.CiTraits[k]).NoEffect = ciOff;
            for (int k = 1; k < Cfg.CiElements.Length; k++)
                if (Cfg.CiElements[k] != null) Toggle(infusions, Cfg.CiElements[k]).NoEffect = ciOff;

            // Skills: gain per action and loss per death, one row per skill that exists.
            PanelPage skills = AddPage("skills", "page_skills", "page_skills_intro", "SwordBronze",
                root: true);
            Func<bool> skillsOff = () => !(bool)ShownBool(Cfg.SkillsCustom);
            Toggle(skills, Cfg.SkillsCustom);
            Number(skills, Cfg.SkillDeathLoss).NoEffect = skillsOff;
            Number(skills, Cfg.SkillLossFloor).NoEffect = skillsOff;
            // A skill gets a gain card, a loss card, both or neither, depending on which
            // dictionaries hold it; st is declared inside the loop body, so each Title closure
            // keeps its own skill.
            for (int i = 0; i < SkillRules.Types.Count; i++)
            {
                Skills.SkillType st = SkillRules.Types[i];
                IntSetting gain;
                if (SkillRules.Gain.TryGetValue(st, out gain))
                {
                    PanelCard gc = Number(skills, gain);
                    gc.Title = () => SkillRules.Name(st) + " · " + Translation.T("sk_gain");
                    gc.NoEffect = skillsOff;
                }
                IntSetting loss;
                if (SkillRules.Loss.TryGetValue(st, out loss))
                {
                    PanelCard lc = Number(skills, loss);
                    lc.Title = () => SkillRules.Name(st) + " · " + Translation.T("sk_loss");
                    lc.NoEffect = skillsOff;
                    IntSetting lossSetting = loss;
                    // The example multiplies the death loss by this skill's percentage: a 10 death
                    // loss at 50 gives 5.
                    lc.Example = () => Translation.T("sk_loss_ex",
                        Mathf.RoundToInt(NumberOf(Shown(Cfg.SkillDeathLoss)) * NumberOf(Shown(lossSetting)) / 100f));
                }
            }

            // Tombstones: whose boxes, what happens to the waypoint.
            PanelPage tomb = AddPage("tombstones", "page_tomb", "page_tomb_intro", "TrophyDraugrFem",
                root: true);
            Toggle(tomb, Cfg.TombOwnerOnly);
            Toggle(tomb, Cfg.TombClearsPin);

            BuildBossPages();
            BuildCombatPage();

            PanelPage piece = AddPage("st_piece_panel", "page_piece_panel", "page_piece_panel_intro",
                "Chain", root: true, section: "side_stations");
            Toggle(piece, Cfg.PiecePanelAdminOnly);
            Key(piece, Cfg.PiecePanelKey);
            Toggle(piece, Cfg.SleepPause);
            // def is declared inside the loop body, so every closure built for a station keeps
            // that station's definition.
            for (int i = 0; i < Cfg.Stations.Count; i++)
            {
                StationDef def = Cfg.Stations[i];
                PanelPage page = AddPage("st_" + def.Id, def.NameKey, "page_station_intro", def.Prefab, false, def);
                page.GameName = def.GameName;
                Func<bool> off = () => !(bool)ShownBool(def.Enabled);
                Toggle(page, def.Enabled);
                if (def.OnlyDeepNorth != null) Toggle(page, def.OnlyDeepNorth);
                if (def.MaxOre != null) { PanelCard c = Number(page, def.MaxOre); c.NoEffect = off; c.ZeroKey = "zero_input_off"; }
                if (def.MaxFuel != null)
                {
                    PanelCard c = Number(page, def.MaxFuel); c.NoEffect = off; c.ZeroKey = "zero_fuel_off";
                    // Zero or less gives no example; otherwise the count is shown along with a
                    // tenth of it, so 25 shows 2.5.
                    c.Example = () => { int n = (int)Shown(def.MaxFuel); return n <= 0 ? null :
                        Translation.T("ex_fuel", n, (n * 0.1f).ToString("0.#", CultureInfo.InvariantCulture)); };
                }
                if (def.StoreOutput != null) Toggle(page, def.StoreOutput).NoEffect = off;
                // Range is added without a null check, unlike the optional station settings around
                // it.
                Number(page, def.Range).NoEffect = off;
                if (def.Speed != null)
                {
                    PanelCard c = Number(page, def.Speed);
                    c.Example = () => SpeedExample(def);
                }
                if (def.ShowTime != null) Toggle(page, def.ShowTime);
                if (def.IgnoreWind != null) Toggle(page, def.IgnoreWind);
                AddVolume(page, def.Id);
            }

            // The frost foundry comes right after the stations.
            for (int i = 0; i < Cfg.Devices.Count; i++)
                if (Cfg.Devices[i].Id == "FrostFoundry") AddDevicePage(Cfg.Devices[i], null);

            // Only the first remaining device carries the side_devices heading. If FrostFoundry is
            // the only device, no device heading is added.
            bool devices = true;
            for (int i = 0; i < Cfg.Devices.Count; i++)
            {
                if (Cfg.Devices[i].Id == "FrostFoundry") continue;
                AddDevicePage(Cfg.Devices[i], devices ? "side_devices" : null);
                devices = false;
            }

            // Animals: one page per active animal, the add page, then the servers.
            BuildAnimalPages();

            // The field-name map is cleared just before names are handed out, so the counter in
            // AssignFieldNames starts from 0 on every build.
            ByFieldName.Clear();
            AssignFieldNames();
        }

        /// <summary>
        /// One page for a device. Section, when given, heads the group in the page list.
        /// </summary>
        private static void AddDevicePage(DeviceDef d, string section)
        {
            // Device pages follow the station layout but use their own zero key and fuel example
            // key. Speed is not given a NoEffect predicate, and Range is always added.
            PanelPage page = AddPage("dv_" + d.Id, d.NameKey, d.IntroKey, d.IconPrefab, section: section);
            page.Device = d;
            page.GameName = d.GameName;
            Func<bool> off = () => !(bool)ShownBool(d.Enabled);
            Toggle(page, d.Enabled);
            if (d.OnlyDeepNorth != null) Toggle(page, d.OnlyDeepNorth);
            if (d.InfiniteFuel != null) Toggle(page, d.InfiniteFuel);
            if (d.MaxFuel != null)
            {
                PanelCard c = Number(page, d.MaxFuel); c.NoEffect = off; c.ZeroKey = "dv_zero_off";
                c.Example = () => { int n = (int)Shown(d.MaxFuel); return n <= 0 ? null :
                    Translation.T("dv_ex_fuel", n, (n * 0.1f).ToString("0.#", CultureInfo.InvariantCulture)); };
            }
            if (d.MaxAmmo != null) { PanelCard c = Number(page, d.MaxAmmo); c.NoEffect = off; c.ZeroKey = "dv_zero_off"; }
            if (d.Fill != null) Toggle(page, d.Fill).NoEffect = off;
            if (d.StoreOutput != null) Toggle(page, d.StoreOutput).NoEffect = off;
            if (d.Speed != null)
            {
                PanelCard c = Number(page, d.Speed);
                c.Example = () => DeviceSpeedExample(d);
            }
            Number(page, d.Range).NoEffect = off;
            AddVolume(page, d.Id);
        }

        /// <summary>The shown settings' consequence: each star's chance, whatever the table says.</summary>
        private static string StarOdds()
        {
            // The spread: each star's chance, and below it what of that the next one gets.
            float keep = Mathf.Clamp01(NumberOf(Shown(Cfg.DfStars)) / 100f);
            // A missing max-stars setting falls back to 2; a present one is clamped to 0..10.
            int top = Cfg.DfMaxStars != null ? Mathf.Clamp((int)NumberOf(Shown(Cfg.DfMaxStars)), 0, 10) : 2;
            StringBuilder sb = new StringBuilder();
            float reach = 1f;
            for (int s = 0; s <= top; s++)
            {
                // Each star below the top one takes (1 − keep) of what is still within reach, and
                // the top star takes the rest. With keep 0.2 and top 2: star 0 gets 80%, star 1
                // gets 16%, star 2 gets 4%, which adds up to 100.
                float chance = s < top ? reach * (1f - keep) : reach; // the top star is what is left over
                if (sb.Length > 0) sb.Append("   ");
                sb.Append(Translation.T("df_stars_n", s)).Append(' ').Append(Pct1(chance * 100f));
                reach *= keep;
            }
            return Translation.T("df_stars_ex", sb.ToString());
        }

        /// <summary>The typed table, clamped 0..100, whichever tier this is.</summary>
        private static int[] ShownTable(bool boss)
        {
            // The same static TableShown array is filled and returned on every call, so a second
            // call overwrites the first result. Slot 0 is never written, and missing rows count as
            // 0.
            IntSetting[] row = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
            for (int s = 1; s <= 10; s++)
                TableShown[s] = row[s] != null ? Mathf.Clamp((int)NumberOf(Shown(row[s])), 0, 100) : 0;
            return TableShown;
        }

        /// <summary>
        /// Adds slots 1 to 10 of the clamped table, so each slot contributes 0 to 100 and the total
        /// can reach 1000.
        /// </summary>
        private static int TableSum(bool boss)
        {
            int[] t = ShownTable(boss);
            int sum = 0;
            for (int s = 1; s <= 10; s++) sum += t[s];
            return sum;
        }

        /// <summary>The row's own consequence: the odds it adds up to, nothing else.</summary>
        private static string TableSummary(bool boss)
        {
            int sum = TableSum(boss);
            // A tier over 100 is shown in red. Otherwise the remainder is the share that gets no
            // star: rows of 30 and 10 leave 60.
            if (sum > 100)
                return "<color=#FF6060><b>" + Translation.T("df_tbl_over", sum) + "</b></color>";
            return "<b>" + Translation.T("df_tbl_none", 100 - sum) + "</b>   " + Translation.T("df_tbl_sum", sum);
        }

        /// <summary>The table's own consequence, whatever its switch says today: where you stand,
        /// what the levels stack up to right now, and each star's share of that stack – computed
        /// by the very composer that runs, so the numbers cannot drift apart.</summary>
        private static string TablePreview()
        {
            int day = BossRules.CurrentDay();
            int bosses = StarTable.BossesDefeated();
            float factor;
            // The factor starts at 1, adds perBoss × bosses percent, and adds perDay for every
            // whole block of days, using integer division. With perBoss 10, 2 bosses, perDay 5,
            // days 10 and day 25, the result is 1 + 0.2 + 0.1 = 1.3. Any exception falls back to
            // 1.
            try
            {
                int perBoss = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleBossPct)), 0, 100);
                int perDay = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleDayPct)), 0, 100);
                int days = Mathf.Max(0, (int)NumberOf(Shown(Cfg.DfScaleDays)));
                factor = 1f + perBoss * bosses / 100f;
                if (perDay > 0 && days > 0 && day > 0) factor += perDay * (day / days) / 100f;
            }
            catch
            {
                factor = 1f;
            }
            // Compute's return is printed as the no-star share and fills TableChances[1..10];
            // tiers at 0 or below are left out of the line.
            float none = StarTable.Compute(ShownTable(false), factor, TableChances);
            StringBuilder sb = new StringBuilder();
            sb.Append(Translation.T("")).Append(' ').Append(Pct1(none));
            for (int s = 1; s <= 10; s++)
            {
                if (TableChances[s] <= 0f) continue;
                sb.Append("  ·  ").Append(Translation.T("df_tbl_n", s)).Append(' ').Append(Pct1(TableChances[s]));
            }
            return "<b>" + Translation.T("df_tbl_now", day, bosses, "x" + factor.ToString("0.##", CultureInfo.InvariantCulture))
                   + "</b> " + sb;
        }

        /// <summary>One tier's spread as text.</summary>
        private static string TableLine(float none, float[] chances)
        {
            // Formats the way the loop in TablePreview does, taking the arrays as arguments so
            // TableOverview can reuse it.
            StringBuilder sb = new StringBuilder();
            sb.Append(Translation.T("")).Append(' ').Append(Pct1(none));
            for (int s = 1; s <= 10; s++)
            {
                if (chances[s] <= 0f) continue;
                sb.Append("  ·  ").Append(Translation.T("df_tbl_n", s)).Append(' ').Append(Pct1(chances[s]));
            }
            return sb.ToString();
        }

        /// <summary>The whole table at the current place and time: both tiers' odds with the scale
        /// factor applied, plus the lines that say what that factor came out of.</summary>
        private static string TableOverview()
        {
            int day = BossRules.CurrentDay();
            int bosses = StarTable.BossesDefeated();
            int perBoss = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleBossPct)), 0, 100);
            int perDay = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleDayPct)), 0, 100);
            int days = Mathf.Max(0, (int)NumberOf(Shown(Cfg.DfScaleDays)));
            // Integer parts are kept so that the detail lines below can show exactly the
            // percentages that make up the factor. dayStep is 0 before day 1.
            int bossPart = perBoss * bosses;
            int dayStep = perDay > 0 && days > 0 && day > 0 ? day / days : 0;
            int dayPart = perDay > 0 && days > 0 ? perDay * dayStep : 0;
            float factor = 1f + (bossPart + dayPart) / 100f;

            StringBuilder sb = new StringBuilder();
            sb.Append("<b>").Append(Translation.T("df_sum_title")).Append("</b>");
            // The creature line is appended before the boss tier is computed because both tiers
            // write into the shared TableChances array.
            float none = StarTable.Compute(ShownTable(false), factor, TableChances);
            sb.Append("\n<b>").Append(Translation.T("df_sum_creatures")).Append("</b> ").Append(TableLine(none, TableChances));
            // The capped note appears only when scaling pushes the creature total past 100; the
            // small margin above 100 absorbs float error.
            if (factor > 1f && TableSum(false) * factor > 100.001f)
                sb.Append("  <i>").Append(Translation.T("df_sum_capped")).Append("</i>");

            // Bosses are computed with a factor of 1, so scaling by bosses and days only affects
            // the creature tier.
            float noneB = StarTable.Compute(ShownTable(true), 1f, TableChances);
            sb.Append("\n<b>").Append(Translation.T("df_sum_bosses")).Append("</b> ").Append(TableLine(noneB, TableChances));

            sb.Append("\n").Append(Translation.T("df_sum_day", day));
            if (perBoss > 0)
                sb.Append("\n").Append(Translation.T("df_sum_boss", perBoss, bosses, bossPart));
            if (perDay > 0 && days > 0)
                sb.Append("\n").Append(Translation.T("df_sum_days", perDay, days, dayStep, dayPart));
            if (perBoss > 0 || (perDay > 0 && days > 0))
                sb.Append("\n<b>").Append(Translation.T("df_sum_factor", factor.ToString("0.##", CultureInfo.InvariantCulture))).Append("</b>");
            else
                sb.Append("\n").Append(Translation.T("df_sum_noscale"));
            // t 0 checks creatures and t 1 checks bosses; each tier over 100 gets its own red
            // warning.
            for (int t = 0; t < 2; t++)
                if (TableSum(t == 1) > 100)
                    sb.Append("\n<color=#FF6060><b>").Append(Translation.T(t == 1 ? "df_sum_over_b" : "df_sum_over_c", TableSum(t == 1))).Append("</b></color>");
            return sb.ToString();
        }

        /// <summary>Refuses a star% that would push its tier past 100 in total – the composer runs
        /// only up to 100%. Updates nothing and asks you to fix it.</summary>
        private static bool TableRefuses(Setting s, object value)
        {
            bool boss;
            // IndexOf must be greater than 0: -1 means the setting is in neither table, and slot 0
            // is never a star row. Any other setting passes unchecked.
            if (Array.IndexOf(Cfg.DfCreatureStars, s) > 0) boss = false;
            else if (Array.IndexOf(Cfg.DfBossStars, s) > 0) boss = true;
            else return false;
            IntSetting[] row = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
            int sum = 0;
            for (int x = 1; x <= 10; x++)
                if (row[x] != null)
                    sum += ReferenceEquals(row[x], s) ? Mathf.Clamp((int)NumberOf(value), 0, 100)
                                                      : Mathf.Clamp((int)NumberOf(Shown(row[x])), 0, 100);
            if (sum <= 100) return false;
            Toast(Translation.T("df_tbl_refused", sum), 2);
            // Returning true means the change was refused, after the toast has been raised.
            _localVersion++; // put the field back
            return true;
        }

        /// <summary>As pct, but a tenth of a percent never rounds down to a 0% that reads as none.</summary>
        private static string Pct1(float v)
        {
            // Values of 10 and up, or exactly 0, are rounded to whole numbers (12.6 gives 13%).
            // Below that one decimal is kept (3.46 gives 3.5%), and anything under 0.1, negatives
            // included, shows as <0.1%.
            if (v >= 10f || v == 0f) return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) + "%";
            return v >= 0.1f ? v.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "<0.1%";
        }
        // ---------- wiring ----------

        private static void AssignFieldNames()
        {
            // Cards that already carry a name keep it; every other one gets a generated one
            // and is registered under it.
            int counter = ByFieldName.Count;
            // Names are handed out in page order and then card order as UQ_Field_0, UQ_Field_1 and
            // so on, continuing from however many entries the map already holds.
            foreach (PanelPage page in Pages)
                foreach (PanelCard card in page.Cards)
                {
                    if (card.FieldName != null)
                        continue;
                    card.FieldName = "UQ_Field_" + (counter++).ToString(CultureInfo.InvariantCulture);
                    ByFieldName[card.FieldName] = card;
                }
        }

        /// <summary>Called when an animal is saved or deleted; the pages are rebuilt lazily.</summary>
        internal static void MarkAnimalPagesDirty()
        {
            // Only the flag is set here; RebuildAnimalPages is where it is cleared and the pages
            // are made again.
            _animalDirty = true;
        }

        private static void RebuildAnimalPages()
        {
            // Keep whatever page is on screen; if it was the one that went away, the add page.
            _animalDirty = false;
            // If the model has never been built, only the flag is cleared.
            if (Pages.Count == 0) return; // the next Build makes them anyway
            // The id is saved before clearing because the page objects and their indices do not
            // survive the rebuild.
            string wasId = _pageIndex >= 0 && _pageIndex < Pages.Count ? Pages[_pageIndex].Id : null;
            // Pages must be emptied, or BuildModel would return at its guard and rebuild nothing.
            Pages.Clear();
            ByFieldName.Clear();
            BuildModel();
            int found = -1;
            for (int i = 0; i < Pages.Count; i++)
                if (Pages[i].Id == wasId) { found = i; break; }
            // If the old page is gone, the add page is shown, or the last page if there is no add
            // page, and scrolling resets to the top.
            if (found < 0)
            {
                found = Pages.FindIndex(pg => pg.Id == "an_add");
                if (found < 0) found = Pages.Count - 1;
                _scroll = 0f;
            }
            _pageIndex = found;
            ResolvePageData();  // the pages it found are this Build's, not last time's
            FieldText.Clear();  // typed numbers are gone for good
            _focused = null;
            _capture = null;
            _dragCard = null;
            // Focus, capture and drag state are all dropped because they may point at cards from
            // the discarded model.
            ResetFocus();       // anything lit up points at cards that no longer exist
        }

        // ---------- animals ----------

        private static void BuildAnimalPages()
        {
            bool tamingHeading = true; // the animal sections heading the page list, once, at its first page
            for (int i = 0; i < Cfg.Animals.Count; i++)
            {
                AnimalDef def = Cfg.Animals[i];
                // Inactive animals get no page, and they do not use up the section heading.
                if (!def.Active)
                    continue;

                PanelPage page = AddPage("an_" + def.Id, def.NameKey, "page_animal_intro", def.IconPrefab,
                                         root: true, section: tamingHeading ? "side_animals" : null);
                tamingHeading = false;
                page.Animal = def;
                page.Custom = def.Extra ? 2 : 3;

                // An animal that may not be tamed leaves the rest without effect.
                Func<bool> wildOff = () => def.AllowTame != null && !(bool)ShownBool(def.AllowTame);
                Func<bool> noFeed = () => wildOff() || !(bool)ShownBool(def.Feed);
                if (def.AllowTame != null) Toggle(page, def.AllowTame);
                Toggle(page, def.Feed).NoEffect = wildOff;
                PanelCard feedRange = Number(page, def.FeedRange);
                feedRange.NoEffect = noFeed;
                feedRange.Example = () => Translation.T("an_ex_range",
                    Cfg.Format(def.FeedRange, Shown(def.FeedRange)));
                AnimalSpeedCard(page, def.TameSpeed, def, Timers.Tame, true, wildOff);
                AnimalSpeedCard(page, def.FoodSpeed, def, Timers.Food, false, wildOff);
                if (def.GrowSpeed != null) AnimalSpeedCard(page, def.GrowSpeed, def, Timers.Grow, true, wildOff);
                if (def.EggSpeed != null) AnimalSpeedCard(page, def.EggSpeed, def, Timers.Egg, true, wildOff);

                if (def.CanBreed)
                {
                    if (def.AllowBreed != null) Toggle(page, def.AllowBreed).NoEffect = wildOff;
                    Toggle(page, def.SkipPregnancy).NoEffect = wildOff;
                    Toggle(page, def.NoCrowd).NoEffect = wildOff;
                    // ZeroKey is assigned in the same expression that adds the card, so its
                    // NoEffect is set through the last card on the page.
                    Number(page, def.MaxServer).ZeroKey = "an_zero_off";
                    page.Cards[page.Cards.Count - 1].NoEffect = wildOff;
                    Number(page, def.MaxRange).ZeroKey = "an_zero_off";
                    page.Cards[page.Cards.Count - 1].NoEffect = wildOff;
                    // The limit range has no effect while taming is off or MaxRange is 0, compared
                    // approximately because the shown value is a float.
                    Number(page, def.LimitRange).NoEffect = () => wildOff() || Mathf.Approximately(NumberOf(Shown(def.MaxRange)), 0f);
                }
            }

            // The add page always comes after every animal page, and it is the page
            // RebuildAnimalPages falls back to.
            PanelPage add = AddPage("an_add", "an_add_title", "an_add_intro", null, root: true);
            add.Custom = 1;
            BuildServerPages();
        }
    }
}
