/*
 * Builds the server-side pages of the settings window by registering each page with AddPage and
 * filling it with cards from the Toggle, Number, Key, PickCard, StackCard and related helpers. A
 * dependent setting gets a NoEffect predicate that reads shown values through ShownBool, Shown and
 * NumberOf, so dimming follows unsaved edits. Some cards also get ZeroKey, DimNote, LockWhenDim,
 * Icon or Example delegates, and Example delegates turn the shown value into a preview line. The
 * static _rebuildSure timestamp carries the dungeon rebuild confirmation between clicks. Several
 * pages come from separate builders called in the middle of this sequence.
 */
using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// The in-game settings window: a category column, the sub-tabs of the chosen
    /// category in a row under it, and the feature cards for that sub-tab.
    /// </summary>
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Runs top to bottom and creates each page's cards in call order. All NoEffect, Example
        /// and ButtonText lambdas capture Cfg settings rather than values, so they are evaluated
        /// again on every read.
        /// </summary>
        private static void BuildServerPages()
        {
            /* ---- Automation page 1/2: Recycling ---- */
            var rc = AddPage("qol_recycle", "page_recycle", "page_recycle_intro",
                "BoneFragments", true, null, "side_qol");
            rc.Custom = PageIds.PageQol;
            Toggle(rc, Cfg.RecycleEnabled);
            // Gates are kept in local delegates so that several cards share one rule. A gate
            // returns true when the dependent card should be dimmed.
            Func<bool> rcOff = () => !ShownBool(Cfg.RecycleEnabled);
            Key(rc, Cfg.RecycleKey).NoEffect = rcOff;
            Number(rc, Cfg.RecyclePercent).NoEffect = rcOff;
            Toggle(rc, Cfg.ObliteratorRecycle);
            Func<bool> oblOff = () => !ShownBool(Cfg.ObliteratorRecycle);
            Number(rc, Cfg.ObliteratorPercent).NoEffect = oblOff;
            // Max level is shared by both recycling routes. It dims only when plain recycling and
            // obliterator recycling are both off.
            Number(rc, Cfg.RecycleMaxLevel).NoEffect = () => rcOff() && oblOff();
            // Item-kind toggles dim when neither route would return anything. A route counts as
            // idle when it is off or its percent is approximately zero. For example, recycling on
            // at 0% with the obliterator on at 50% leaves the right-hand clause false, so the
            // kinds stay lit.
            Func<bool> dimRc = () =>
                (!ShownBool(Cfg.RecycleEnabled) ||
                 Mathf.Approximately(NumberOf(Shown(Cfg.RecyclePercent)), 0f))
                && (oblOff() || Mathf.Approximately(NumberOf(Shown(Cfg.ObliteratorPercent)), 0f));
            // Every kind toggle gets the same dimRc predicate, so they all dim and light together.
            foreach (BoolSetting kind in new[]
            {
                Cfg.RecycleWeapons, Cfg.RecycleShields, Cfg.RecycleArmor,
                Cfg.RecycleAccessories, Cfg.RecycleTools, Cfg.RecycleAmmo,
                Cfg.RecycleFood, Cfg.RecycleMaterials
            })
                Toggle(rc, kind).NoEffect = dimRc;

            /* ---- Automation page 2/2: Coin Pouch ---- */
            var pch = AddPage("qol_pouch", "page_pouch", "page_pouch_intro",
                "Coins", true, null, null);
            pch.Custom = PageIds.PageQol;
            Toggle(pch, Cfg.CoinPouchEnabled);
            Func<bool> poOff = () => !ShownBool(Cfg.CoinPouchEnabled);
            Toggle(pch, Cfg.CoinPouchWeight).NoEffect = poOff;
            Toggle(pch, Cfg.CoinPouchKeepOnDeath).NoEffect = poOff;

            /* ---- Backpack & Slots ---- */
            var slots = AddPage("qol_slots", "page_slots", "page_slots_intro",
                "CapeDeerHide", true, null, null);
            slots.Custom = PageIds.PageQol;
            Number(slots, Cfg.ExtraInventoryRows);
            Toggle(slots, Cfg.AmmoCounter);
            Toggle(slots, Cfg.ExtraSlotsEnabled);
            Func<bool> xsOff = () => !ShownBool(Cfg.ExtraSlotsEnabled);
            Toggle(slots, Cfg.ExtraSlotsArmor).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsUtility).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsWisplight).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsWishbone).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsAmmo).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsQuick).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsFood).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsMead).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsAutoSlot).NoEffect = xsOff;
            Toggle(slots, Cfg.ExtraSlotsCtrlEquip).NoEffect = xsOff;
            Key(slots, Cfg.ExtraSlotsModifier).NoEffect = xsOff;
            Key(slots, Cfg.ExtraSlotsKey1).NoEffect = xsOff;
            Key(slots, Cfg.ExtraSlotsKey2).NoEffect = xsOff;
            Key(slots, Cfg.ExtraSlotsKey3).NoEffect = xsOff;
            // Tap and hold options apply only when extra slots and quick slots are both on and no
            // modifier key is set. Any non-empty modifier string dims them. A null or non-string
            // value counts as empty here.
            Func<bool> noQuickMod = () =>
                !ShownBool(Cfg.ExtraSlotsEnabled)
                || !ShownBool(Cfg.ExtraSlotsQuick)
                || !string.IsNullOrEmpty(Shown(Cfg.ExtraSlotsModifier) as string);
            Toggle(slots, Cfg.ExtraSlotsTapUses).NoEffect = noQuickMod;
            Number(slots, Cfg.ExtraSlotsHoldTime).NoEffect = noQuickMod;
            // The quick-slot HUD ignores the modifier and depends only on the two slot toggles.
            Toggle(slots, Cfg.ExtraSlotsHud).NoEffect = () =>
                !ShownBool(Cfg.ExtraSlotsEnabled)
                || !ShownBool(Cfg.ExtraSlotsQuick);

            /* ---- Items ---- */
            var itemTab = AddPage("qol_items", "page_items", "page_items_intro",
                "Wood", true, null, null);
            Func<bool> noFloat = () => !ShownBool(Cfg.FlOn);
            /* Read the gates from the shown (staged) values so changing a gate dims its
               pickers straight away, instead of waiting for the change to be saved. */
            Toggle(itemTab, Cfg.ItemMod);
            Toggle(itemTab, Cfg.FlOn);
            foreach (Setting gate in new Setting[]
            {
                Cfg.FlTrophies, Cfg.FlMeat, Cfg.FlHides, Cfg.FlGear, Cfg.FlTreasure
            })
                Toggle(itemTab, gate).NoEffect = noFloat;
            // Float and sink lists dim with the master float switch alone. The per-kind gates
            // above do not affect them.
            PickCard(itemTab, Cfg.FlFloatList, 5).NoEffect = noFloat;
            PickCard(itemTab, Cfg.FlSinkList, 5).NoEffect = noFloat;
            StackCard(itemTab, Cfg.StackMaterials, "Wood");
            StackCard(itemTab, Cfg.StackFood, "CookedMeat");
            StackCard(itemTab, Cfg.StackAmmo, "ArrowWood");
            StackCard(itemTab, Cfg.StackTrophies, "TrophyBoar");
            StackCard(itemTab, Cfg.StackOther, "Coins");
            // Number returns the card it created, so extra properties such as ZeroKey and Example
            // can be set on it afterwards.
            PanelCard pickupCard = Number(itemTab, Cfg.PickupRange);
            pickupCard.ZeroKey = "pickup_vanilla";
            pickupCard.Example = () =>
            {
                // The cast truncates, so a shown 3.7 becomes 3.
                int pr = (int)NumberOf(Shown(Cfg.PickupRange));
                // Zero or negative ranges give a null example, so only positive ranges show the
                // pickup_ex line.
                return pr > 0 ? Translation.T("pickup_ex", pr) : null;
            };
            pickupCard.PlainExample = true;
            Toggle(itemTab, Cfg.AutoPickupModes);
            Toggle(itemTab, Cfg.NoEncumbered);
            Toggle(itemTab, Cfg.PickupEncumbered);
            Toggle(itemTab, Cfg.QuickLoot);
            // The seconds card dims whenever QuickLoot is off and uses its own zero-value key.
            PanelCard questDropCard = Number(itemTab, Cfg.QuickLootSeconds);
            questDropCard.NoEffect = () => !ShownBool(Cfg.QuickLoot);
            questDropCard.ZeroKey = "qd_zero";
            Toggle(itemTab, Cfg.GrappleAutoPull);
            Toggle(itemTab, Cfg.WispUpgrade);
            Func<bool> noWisp = () => !ShownBool(Cfg.WispUpgrade);
            Number(itemTab, Cfg.WispLevels).NoEffect = noWisp;
            Number(itemTab, Cfg.WispPercent).NoEffect = noWisp;
            // The cost picker shares the wisp gate, and its example renders the shown cost string
            // through RecipeLine. The as-cast yields null for a non-string value.
            PanelCard wispCard = PickCard(itemTab, Cfg.WispCost, 3);
            wispCard.NoEffect = noWisp;
            wispCard.PlainExample = true;
            wispCard.Example = () => RecipeLine(Shown(Cfg.WispCost) as string);
            Toggle(itemTab, Cfg.MegUpgrade);
            Func<bool> noMeg = () => !ShownBool(Cfg.MegUpgrade);
            Number(itemTab, Cfg.MegLevels).NoEffect = noMeg;
            Number(itemTab, Cfg.MegPerLevel).NoEffect = noMeg;
            PanelCard megCard = PickCard(itemTab, Cfg.MegCost, 3);
            megCard.NoEffect = noMeg;
            megCard.PlainExample = true;
            megCard.Example = () => RecipeLine(Shown(Cfg.MegCost) as string);
            Toggle(itemTab, Cfg.SellFood);
            Toggle(itemTab, Cfg.SellHides);
            // One percent is shared by both sell toggles, so it dims only when food and hides
            // selling are both off.
            Number(itemTab, Cfg.SellPercent).NoEffect =
                () => !ShownBool(Cfg.SellFood) && !ShownBool(Cfg.SellHides);
            Toggle(itemTab, Cfg.StandSwap);
            Key(itemTab, Cfg.StandSwapKey).NoEffect = () => !ShownBool(Cfg.StandSwap);
            Toggle(itemTab, Cfg.StandWindow);
            Toggle(itemTab, Cfg.StandOneKind);

            /* ---- Farming & Harvesting ---- */
            var farm = AddPage("qol_farm", "page_farm", "page_farm_intro",
                "Cultivator", true, null, null);
            farm.Custom = PageIds.PageQol;
            Toggle(farm, Cfg.GridEnabled);
            Func<bool> noGrid = () => !ShownBool(Cfg.GridEnabled);
            Number(farm, Cfg.GridMaxRows).NoEffect = noGrid;
            Number(farm, Cfg.GridMaxCols).NoEffect = noGrid;
            Toggle(farm, Cfg.GridValidOnly).NoEffect = noGrid;
            Toggle(farm, Cfg.HarvestEnabled);
            Func<bool> noHarvest = () => !ShownBool(Cfg.HarvestEnabled);
            Number(farm, Cfg.HarvestRadius).NoEffect = noHarvest;
            Key(farm, Cfg.HarvestModifier).NoEffect = noHarvest;
            Key(farm, Cfg.HarvestKey).NoEffect = noHarvest;
            Key(farm, Cfg.ReplantKey).NoEffect = noHarvest;
            Toggle(farm, Cfg.ReplantNeedAllSeeds).NoEffect = noHarvest;
            Toggle(farm, Cfg.ShowGrowTimer);
            PanelCard rootCard = Number(farm, Cfg.AncientRootYield);
            rootCard.PlainExample = true;
            // The note appears only from 1000 upward. Any lower yield gives a null example.
            rootCard.Example = () =>
                NumberOf(Shown(Cfg.AncientRootYield)) >= 1000f
                    ? Translation.T("fm_root_inf") : null;
            Number(farm, Cfg.PlantGrowSpeed);
            Number(farm, Cfg.PlantYield);
            Toggle(farm, Cfg.CropsAnyBiome);
            Toggle(farm, Cfg.ExtraCultivatorPlants);
            // This toggle depends on ExtraCultivatorPlants and dims while that option is off.
            Toggle(farm, Cfg.WildPlantsOwnBiome).NoEffect =
                () => !ShownBool(Cfg.ExtraCultivatorPlants);
            Toggle(farm, Cfg.RemoveNaturalPlants);
            Key(farm, Cfg.RemovePlantsKey).NoEffect =
                () => !ShownBool(Cfg.RemoveNaturalPlants);
            Toggle(farm, Cfg.TreeRegrow);

            /* ---- Portals ---- */
            var portalsTab = AddPage("qol_portal", "page_portal", "page_portal_intro",
                "portal_wood", false, null, null);
            portalsTab.Custom = PageIds.PageQol;
            Toggle(portalsTab, Cfg.PortalsEnabled);
            Func<bool> noPortals = () => !ShownBool(Cfg.PortalsEnabled);
            Toggle(portalsTab, Cfg.PortalOrgAdminOnly).NoEffect = noPortals;
            Toggle(portalsTab, Cfg.PortalMapPins).NoEffect = noPortals;
            Key(portalsTab, Cfg.PortalOrganizeModifier).NoEffect = noPortals;
            // Portal limit has three cases. A negative value shows pt_limit_none, a positive value
            // shows the count, and zero falls back to the card's ZeroKey with no example.
            PanelCard portalLimit = Number(portalsTab, Cfg.PortalLimit);
            portalLimit.ZeroKey = "pt_limit_zero";
            portalLimit.PlainExample = true;
            portalLimit.Example = () =>
            {
                // Rounding happens before the sign test, so a shown 2.6 becomes 3 and reads as a
                // limit of 3.
                int lim = Mathf.RoundToInt(NumberOf(Shown(Cfg.PortalLimit)));
                if (lim < 0) return Translation.T("pt_limit_none");
                return lim > 0 ? Translation.T("pt_limit_ex", lim) : null;
            };
            // The admin toggle dims only for a negative limit, for example -1. Any value from -0.5
            // upward, including zero and positive limits, leaves it lit.
            Toggle(portalsTab, Cfg.PortalLimitAdmins).NoEffect =
                () => NumberOf(Shown(Cfg.PortalLimit)) < -0.5f;
            Toggle(portalsTab, Cfg.FastPortals);
            Toggle(portalsTab, Cfg.PortalPreview);
            Key(portalsTab, Cfg.PortalPreviewKey).NoEffect =
                () => !ShownBool(Cfg.PortalPreview);
            Toggle(portalsTab, Cfg.PtCarts);
            Toggle(portalsTab, Cfg.PtBoats);
            Toggle(portalsTab, Cfg.PtTames);
            // Range and modifier are shared by boat and tame calling, so they dim only when both
            // are off. Each call key dims on its own toggle alone.
            Func<bool> noCall = () =>
                !ShownBool(Cfg.PtBoats) && !ShownBool(Cfg.PtTames);
            Number(portalsTab, Cfg.PtRange).NoEffect = noCall;
            Key(portalsTab, Cfg.PtModifier).NoEffect = noCall;
            Key(portalsTab, Cfg.PtBoatKey).NoEffect = () => !ShownBool(Cfg.PtBoats);
            Key(portalsTab, Cfg.PtTameKey).NoEffect = () => !ShownBool(Cfg.PtTames);
            Toggle(portalsTab, Cfg.AllTamesFollow);
            Toggle(portalsTab, Cfg.PortalNoTarget);
            AddVolume(portalsTab, "Portals");

            /* ---- Dungeons ---- */
            var dung = AddPage("qol_dungeons", "page_dungeons", "page_dungeons_intro",
                "Ruby", true, null, null);
            dung.Custom = PageIds.PageQol;
            Toggle(dung, Cfg.FastDungeons);
            Toggle(dung, Cfg.DungeonOreToFeet);
            Toggle(dung, Cfg.WishboneFinds);
            Number(dung, Cfg.WishboneRange).NoEffect =
                () => !ShownBool(Cfg.WishboneFinds);
            Toggle(dung, Cfg.DgEnabled);
            Func<bool> noDungeonGen = () => !ShownBool(Cfg.DgEnabled);
            Number(dung, Cfg.DgMin).NoEffect = noDungeonGen;
            Number(dung, Cfg.DgMax).NoEffect = noDungeonGen;
            // Every per-dungeon min and max card gets the shared dg_general zero key and dims with
            // the dungeon generation switch.
            foreach (Setting numSetting in new[]
            {
                Cfg.DgBurialMin, Cfg.DgBurialMax, Cfg.DgSunkenMin, Cfg.DgSunkenMax,
                Cfg.DgCaveMin, Cfg.DgCaveMax, Cfg.DgMineMin, Cfg.DgMineMax, Cfg.DgQueenMin,
                Cfg.DgQueenMax, Cfg.DgHoleMin, Cfg.DgHoleMax, Cfg.DgMorkMin, Cfg.DgMorkMax
            })
            {
                // Number creates and registers the card. The loop then adjusts that card in place.
                PanelCard c = Number(dung, numSetting);
                c.ZeroKey = "dg_general";
                c.NoEffect = noDungeonGen;
            }
            Toggle(dung, Cfg.DgrEnabled);
            Func<bool> noDungeonReset = () => !ShownBool(Cfg.DgrEnabled);
            Number(dung, Cfg.DgrDays).NoEffect = noDungeonReset;
            // Per-dungeon reset-day cards follow the same pattern as the generation cards, but
            // they are gated on the reset switch.
            foreach (Setting numSetting in new[]
            {
                Cfg.DgrBurialDays, Cfg.DgrSunkenDays, Cfg.DgrCaveDays, Cfg.DgrMineDays,
                Cfg.DgrQueenDays, Cfg.DgrHoleDays, Cfg.DgrMorkDays
            })
            {
                PanelCard c = Number(dung, numSetting);
                c.ZeroKey = "dg_general";
                c.NoEffect = noDungeonReset;
            }
            Toggle(dung, Cfg.DgrKeepBuilds).NoEffect = noDungeonReset;
            // The rebuild action is built by hand as an Action card instead of through a setting
            // helper. Its button label reads _rebuildSure on each draw, so the confirm text shows
            // only while the arm window is open.
            var rebuild = new PanelCard
            {
                Kind = CardKind.Action,
                NameKey = "dgr_rebuild", HelpKey = "dgr_rebuild_help",
                ButtonText = () => Time.unscaledTime < _rebuildSure
                    ? Translation.T("dgr_rebuild_sure") : Translation.T("dgr_rebuild_btn"),
                OnAction = _ =>
                {
                    // The first click, or any click after the window has expired, only arms the
                    // action. For example, a click at t=10 sets the deadline to 15.
                    if (Time.unscaledTime >= _rebuildSure)
                    {
                        // Unscaled time is used, so the five-second window keeps running even if
                        // game time is slowed or paused.
                        _rebuildSure = Time.unscaledTime + 5f;
                        return;
                    }
                    // Disarms first so that the next click needs a fresh confirmation. A second
                    // click at t=12, which is before 15, reaches this point.
                    _rebuildSure = 0f;
                    // Bumps the epoch by one from its stored Value, not from a shown value. For
                    // example, 4 becomes 5.
                    Commit(Cfg.DgrEpoch, Cfg.DgrEpoch.Value + 1);
                    Toast(Translation.T("dgr_rebuild_sent"), 1);
                }
            };
            // The card is appended to the page's list directly, after the reset settings created
            // above.
            dung.Cards.Add(rebuild);
            // The stone page is built by its own method, right after the dungeon page is complete.
            BuildStonePage();

            /* ---- Boats & Sea ---- */
            var boats = AddPage("qol_boats", "page_boats", "page_boats_intro",
                "VikingShip", false, null, null);
            BoatCard(boats, Cfg.BoatRaft, "Raft");
            BoatCard(boats, Cfg.BoatKarve, "Karve");
            BoatCard(boats, Cfg.BoatLongship, "VikingShip");
            BoatCard(boats, Cfg.BoatDrakkar, "VikingShip_Ashlands");
            // The catch-all boat card passes null where the named boats pass an item name.
            BoatCard(boats, Cfg.BoatOther, null);
            BoatHealthCard(boats, Cfg.BoatHpRaft, "Raft");
            BoatHealthCard(boats, Cfg.BoatHpKarve, "Karve");
            BoatHealthCard(boats, Cfg.BoatHpLongship, "VikingShip");
            BoatHealthCard(boats, Cfg.BoatHpDrakkar, "VikingShip_Ashlands");
            BoatHealthCard(boats, Cfg.BoatHpOther, null);
            Number(boats, Cfg.BoatCameraDistance);
            Number(boats, Cfg.BoatRowing);
            Toggle(boats, Cfg.BoatNoWaveDamage);
            Toggle(boats, Cfg.BoatNudge);
            Key(boats, Cfg.BoatNudgeKey).NoEffect =
                () => !ShownBool(Cfg.BoatNudge);
            Number(boats, Cfg.BoatNudgeStrength).NoEffect =
                () => !ShownBool(Cfg.BoatNudge);
            Toggle(boats, Cfg.CaptainOwnsShip);
            Number(boats, Cfg.SerpentSpawnPercent);
            Toggle(boats, Cfg.SerpentsByDay);
            Toggle(boats, Cfg.NjordWrath);
            Func<bool> noNjord = () => !ShownBool(Cfg.NjordWrath);
            Number(boats, Cfg.NjordLevel).NoEffect = noNjord;
            Toggle(boats, Cfg.NjordFog).NoEffect = noNjord;
            Toggle(boats, Cfg.NjordLightning).NoEffect = noNjord;
            Toggle(boats, Cfg.NjordPoison).NoEffect = noNjord;
            Toggle(boats, Cfg.NjordWhirlpool).NoEffect = noNjord;
            Toggle(boats, Cfg.NjordGhost).NoEffect = noNjord;

            /* ---- View & Camera ---- */
            var view = AddPage("qol_view", "page_view", "page_view_intro",
                "TrophyGreydwarf", true, null, null);
            Toggle(view, Cfg.ViewBowAllow);
            Toggle(view, Cfg.ViewFpAllow);
            Toggle(view, Cfg.ViewFarAllow);
            Number(view, Cfg.ViewFarMax).NoEffect =
                () => !ShownBool(Cfg.ViewFarAllow);

            /* ---- Back Weapons ---- */
            var backTab = AddPage("qol_backweapons", "page_backweapons",
                "page_backweapons_intro", "SwordIron", true, null, null);
            Toggle(backTab, Cfg.BackWeapons);

            /* ---- Day & Night Cycle ---- */
            var clock = AddPage("clock", "page_clock", "page_clock_intro",
                "Lantern", true, null, null);
            // Day and night cards share one example, so each shows the same full-cycle length. For
            // example, 20 day minutes plus 10 night minutes gives 30 × 60 = 1800 seconds,
            // formatted by AutomationSystem.Duration.
            Func<string> dayNightTotal = () =>
            {
                float cycleSeconds =
                    (NumberOf(Shown(Cfg.DayMinutes))
                     + NumberOf(Shown(Cfg.NightMinutes))) * 60f;
                return Translation.T(
                    "dn_total", AutomationSystem.Duration(cycleSeconds));
            };
            // Both clock cards override Icon with a fixed item icon, a torch for day and a lantern
            // for night.
            PanelCard dayCard = Number(clock, Cfg.DayMinutes);
            dayCard.Example = dayNightTotal;
            dayCard.PlainExample = true;
            dayCard.Icon = () => GameAccess.ItemIcon("Torch");
            PanelCard nightCard = Number(clock, Cfg.NightMinutes);
            nightCard.Example = dayNightTotal;
            nightCard.PlainExample = true;
            nightCard.Icon = () => GameAccess.ItemIcon("Lantern");
            Toggle(clock, Cfg.SleepAnyBed);
            Toggle(clock, Cfg.RestVote);
            Number(clock, Cfg.RestStartPercent).NoEffect =
                () => !ShownBool(Cfg.RestVote);
            Number(clock, Cfg.RestApprovePercent).NoEffect =
                () => !ShownBool(Cfg.RestVote);
            Number(clock, Cfg.RestVoteSeconds).NoEffect =
                () => !ShownBool(Cfg.RestVote);

            /* ---- Survival ---- */
            var surv = AddPage("survival", "page_survival", "page_survival_intro",
                "CookedMeat", true, null, null);
            Toggle(surv, Cfg.FoodNoDecay);
            Toggle(surv, Cfg.AutoEat);
            Number(surv, Cfg.AutoEatSeconds).NoEffect =
                () => !ShownBool(Cfg.AutoEat);
            Toggle(surv, Cfg.TorchWarmth);
            Toggle(surv, Cfg.PlacedTorchWarmth);
            Toggle(surv, Cfg.KeepRested);

            /* ---- Fixes ---- */
            var fixes = AddPage("qol_fixes", "page_fixes", "page_fixes_intro",
                "BronzeNails", true, null, null);
            Toggle(fixes, Cfg.FxStationRange);
            Toggle(fixes, Cfg.FxTravelPause);
            Toggle(fixes, Cfg.FxPlants);
            Toggle(fixes, Cfg.FxWarmth);
            Toggle(fixes, Cfg.FxGroundFish);
            Number(fixes, Cfg.FxGroundLimit).NoEffect =
                () => !ShownBool(Cfg.FxGroundFish);

            /* ---- Base Building ---- */
            var build = AddPage("qol_base", "page_base", "page_base_intro",
                "piece_chair", false, null, null);
            Toggle(build, Cfg.DoorAuto);
            Number(build, Cfg.DoorSeconds).NoEffect =
                () => !ShownBool(Cfg.DoorAuto);
            Toggle(build, Cfg.SpawnFreeOn);
            Func<bool> noSpawnFree = () => !ShownBool(Cfg.SpawnFreeOn);
            Number(build, Cfg.SpawnFreeStation).NoEffect = noSpawnFree;
            Number(build, Cfg.SpawnFreeFire).NoEffect = noSpawnFree;
            Number(build, Cfg.SpawnFreePortal).NoEffect = noSpawnFree;
            Number(build, Cfg.ComfortRange);
            Number(build, Cfg.FireWarmthRange);
            Toggle(build, Cfg.ComfortHelper);

            /* ---- Client: Notifications & HUD (sub-tab of Notifications) ---- */
            var notify = AddPage("notifications", "adv_notify_page",
                "adv_notify_page_intro", "BellFragment", true, null, null);
            Key(notify, Cfg.PanelKey);
            Toggle(notify, Cfg.GroupUnlocks);
            Toggle(notify, Cfg.LeftSideNotifications);
            Number(notify, Cfg.NotificationSeconds).NoEffect =
                () => !ShownBool(Cfg.LeftSideNotifications);
            Number(notify, Cfg.NotificationMax).NoEffect =
                () => !ShownBool(Cfg.LeftSideNotifications);
            Toggle(notify, Cfg.DeathMessages);
            Toggle(notify, Cfg.HudShowTime);
            Toggle(notify, Cfg.HudShowDay);
            Toggle(notify, Cfg.Hud24Hour).NoEffect =
                () => !ShownBool(Cfg.HudShowTime);
            Toggle(notify, Cfg.SkillBars);
            Number(notify, Cfg.SkillBarsSeconds).NoEffect =
                () => !ShownBool(Cfg.SkillBars);
            Number(notify, Cfg.SkillBarsStep).NoEffect =
                () => !ShownBool(Cfg.SkillBars);
            Toggle(notify, Cfg.SkillBarsLoss).NoEffect =
                () => !ShownBool(Cfg.SkillBars);
            // This gate is inverted. The health option dims while its hide-bar option is on,
            // because a hidden bar leaves nothing to show health on.
            Toggle(notify, Cfg.HudBossHealth).NoEffect =
                () => ShownBool(Cfg.HudHideBossBar);
            Toggle(notify, Cfg.HudEnemyHealth).NoEffect =
                () => ShownBool(Cfg.HudHideEnemyBars);
            // The hide toggles come after the cards they gate, and they have no gate of their own.
            Toggle(notify, Cfg.HudHideBossBar);
            Toggle(notify, Cfg.HudHideEnemyBars);
            Toggle(notify, Cfg.FoodColors);
            Toggle(notify, Cfg.StatusList);
            // This gate is true when StatusList is on, so the size and offset cards dim while the
            // list is enabled.
            Func<bool> noStatusList = () => ShownBool(Cfg.StatusList);
            PanelCard statusRows = Number(notify, Cfg.StatusRows);
            statusRows.ZeroKey = "df_zero_vanilla";
            // The note delegate always returns the same key, unlike the map note that can return
            // null.
            Func<string> listSizeNote = () => "hud_st_list_dim";
            // statusRows is created earlier so it can get its own ZeroKey. The other three cards
            // are created inline in this array, and all four share one gate and note.
            foreach (PanelCard c in new[]
            {
                statusRows, Number(notify, Cfg.StatusScale),
                Number(notify, Cfg.StatusOffsetX), Number(notify, Cfg.StatusOffsetY)
            })
            {
                c.NoEffect = noStatusList;
                c.DimNote = listSizeNote;
            }

            /* ---- Server Performance ---- */
            var perfPg = AddPage("sv_opt", "page_opt", "page_opt_intro",
                "Coal", true, null, "side_server");
            // The performance page is the first page here to pass a side key, side_server, as the
            // last AddPage argument. The QOL pages pass side_qol on the recycling page.
            perfPg.Custom = PageIds.PagePerformance;
            Func<bool> noCleanup = () => !ShownBool(Cfg.CleanupEnabled);
            Toggle(perfPg, Cfg.CleanupEnabled);
            PanelCard cleanupCard = Number(perfPg, Cfg.CleanupHours);
            cleanupCard.NoEffect = noCleanup;
            // The example is built even while cleanup is off. Its duration is floored at one
            // second, so 2 hours gives 7200 seconds and 0 hours gives 1 second.
            cleanupCard.Example = () =>
            {
                float hours = NumberOf(Shown(Cfg.CleanupHours));
                return Translation.T(
                    "cl_ex", AutomationSystem.Duration(Mathf.Max(1f, hours * 3600f)));
            };
            Toggle(perfPg, Cfg.CleanOnStart).NoEffect = noCleanup;
            Toggle(perfPg, Cfg.MobDespawn);
            // The despawn example is floored at 300 seconds. For example, 3 minutes gives 180
            // seconds, which becomes 300 and shows as five minutes.
            PanelCard despawnCard = Number(perfPg, Cfg.MobDespawnMinutes);
            despawnCard.NoEffect = () => !ShownBool(Cfg.MobDespawn);
            despawnCard.Example = () => Translation.T(
                "md_ex", AutomationSystem.Duration(
                    Mathf.Max(300f, NumberOf(Shown(Cfg.MobDespawnMinutes)) * 60f)));
            Toggle(perfPg, Cfg.MobDespawnAnimals).NoEffect =
                () => !ShownBool(Cfg.MobDespawn);
            Toggle(perfPg, Cfg.BuildBigBase);
            Toggle(perfPg, Cfg.SmokeReduce);
            PanelCard smokeCard = Number(perfPg, Cfg.SmokeNear);
            smokeCard.NoEffect = () => !ShownBool(Cfg.SmokeReduce);
            smokeCard.ZeroKey = "vl_smoke_zero";
            Toggle(perfPg, Cfg.ErrorProtection);
            Toggle(perfPg, Cfg.LoadingCleanup);
            Toggle(perfPg, Cfg.DustCreatureSteps);
            Toggle(perfPg, Cfg.DustPlayerSteps);
            Toggle(perfPg, Cfg.DustEffects);
            Number(perfPg, Cfg.FireShadowDist).ZeroKey = "df_zero_off";

            /* ---- Lag Monitor ---- */
            AddPage("sv_mon", "page_mon", "page_mon_intro", "SurtlingCore", true, null, null).Custom = PageIds.PageMonitor;

            /* ---- Join & Leave ---- */
            Func<bool> noAfk = () => !ShownBool(Cfg.AfkEnabled);
            var afkPage = AddPage("sv_afk", "page_afk", "page_afk_intro",
                "TrophyWraith", true, null, null);
            Toggle(afkPage, Cfg.AfkEnabled);
            Number(afkPage, Cfg.AfkMinutes).NoEffect = noAfk;
            Toggle(afkPage, Cfg.AfkPatterns).NoEffect = noAfk;
            Toggle(afkPage, Cfg.AfkKick).NoEffect = noAfk;
            // Connection pages are added by their own builder, right after the AFK page.
            BuildConnectionPages();

            // The commands page gets no cards in this method. Only its Custom id is set.
            var cmdPage = AddPage("sv_cmd", "page_cmd", "page_cmd_intro",
                "Thistle", true, null, null);
            cmdPage.Custom = PageIds.PageCommands;

            /* ---- Admin Tools ---- */
            var toolsPage = AddPage("qol_freecam", "page_admintools",
                "page_admintools_intro", "Feathers", true, null, null);
            Toggle(toolsPage, Cfg.FreecamEnabled);
            Key(toolsPage, Cfg.FreecamKey).NoEffect =
                () => !ShownBool(Cfg.FreecamEnabled);
            // The tools page is passed into BuildExtraPages, so that builder receives the page
            // object itself.
            BuildExtraPages(toolsPage);

            /* ---- Players & Spawning ---- */
            var players = AddPage("sv_players", "page_players",
                "page_players_intro", "ShieldBanded", true, null, null);
            // StoneChoice takes one translation key per option. The respawn choice has three keys
            // and the arrival choice has four.
            StoneChoice(players, Cfg.PrPvp, new[] { "pr_pvp_0", "pr_pvp_1", "pr_pvp_2" }, null);
            StoneChoice(players, Cfg.PrRespawn,
                new[] { "pr_respawn_0", "pr_respawn_1", "pr_respawn_2" }, null);
            Toggle(players, Cfg.PrProtect);
            Number(players, Cfg.PrProtectSeconds).NoEffect =
                () => !ShownBool(Cfg.PrProtect);
            StoneChoice(players, Cfg.PrArrival,
                new[] { "pr_arrival_0", "pr_arrival_1", "pr_arrival_2", "pr_arrival_3" }, null);
            // The free-text arrival card is lit only when the arrival choice rounds to 3, the
            // fourth option. Every other choice dims it.
            Add(players, Cfg.PrArrivalText, CardKind.Text).NoEffect =
                () => Mathf.RoundToInt(NumberOf(Shown(Cfg.PrArrival))) != 3;
            Toggle(players, Cfg.PrNoValkyrie);
            // The spawn card is a text card with three action buttons. The button index passed to
            // OnAction follows the order of ActionKeys.
            PanelCard spawnCard = Add(players, Cfg.PrSpawn, CardKind.Text);
            spawnCard.ActionKeys = new[]
                { "pr_spawn_here", "pr_spawn_copy", "pr_spawn_clear" };
            spawnCard.PlainExample = true;
            // The preview summarizes the shown spawn text through PlayerRules.SpawnSummary, and it
            // is null when the value is not a string.
            spawnCard.Example = () => PlayerRules.SpawnSummary(
                Shown(Cfg.PrSpawn) as string);
            spawnCard.OnAction = i =>
            {
                // Buttons 0 and 1 need a local player. Without one they do nothing.
                Player me = Player.m_localPlayer;
                switch (i)
                {
                    // Writes the player's current position, formatted by PlayerRules.FormatPoint,
                    // into the card's text.
                    case 0:
                        if (me != null)
                            SetText(
                                spawnCard,
                                PlayerRules.FormatPoint(me.transform.position));
                        break;
                    // Puts the same formatted position on the system clipboard instead of into the
                    // card, then calls PlayerRules.Copied.
                    case 1:
                        if (me != null)
                        {
                            GUIUtility.systemCopyBuffer =
                                PlayerRules.FormatPoint(me.transform.position);
                            PlayerRules.Copied();
                        }
                        break;
                    // Any other index clears the text, which covers the third button.
                    default:
                        SetText(spawnCard, "");
                        break;
                }
            };

            /* ---- Achievements (sub-tab of Players & Spawning) ---- */
            var achPage = AddPage("sv_play", "page_ach", "page_ach_intro",
                "Tankard", true, null, null);
            achPage.Custom = AchPage;
            Toggle(achPage, Cfg.AchievementsAllowed);
            Toggle(achPage, Cfg.AchievementsAnyway).NoEffect =
                () => !ShownBool(Cfg.AchievementsAllowed);

            /* ---- Map & Pins ---- */
            var map = AddPage("sv_map", "page_map", "page_map_intro",
                "piece_cartographytable", false, null, null);
            map.Custom = PageIds.PageMap;
            Toggle(map, Cfg.ForcePublicMap);
            Toggle(map, Cfg.MapShareExplore);
            Toggle(map, Cfg.MapSharePins);
            Toggle(map, Cfg.LongPing);
            Toggle(map, Cfg.PingDistance);
            Toggle(map, Cfg.PingAntiSpam);
            Toggle(map, Cfg.DisableMinimap);
            Toggle(map, Cfg.DisableMap);
            // Map-table options are usable only while the full map is disabled. When DisableMap is
            // off, this gate is true and the cards dim.
            Func<bool> ctLocked = () => !ShownBool(Cfg.DisableMap);
            // Rows dim when they are locked or when CtOn itself is off.
            Func<bool> ctOff = () => ctLocked() || !ShownBool(Cfg.CtOn);
            // The lock note is returned only for the lock case. A row dimmed just because CtOn is
            // off gets a null note.
            Func<string> ctLockNote = () => ctLocked() ? "ct_locked" : null;
            PanelCard ctOnCard = Toggle(map, Cfg.CtOn);
            ctOnCard.NoEffect = ctLocked;
            ctOnCard.DimNote = ctLockNote;
            // LockWhenDim uses ctLocked, not ctOff, so only the map-disable condition locks these
            // cards.
            ctOnCard.LockWhenDim = ctLocked;
            // Each row shares the CtOn card's note and lock rule but adds the CtOn switch to its
            // dim condition.
            foreach (BoolSetting row in new[]
                { Cfg.CtPlayers, Cfg.CtPins, Cfg.CtBoats, Cfg.CtCarts, Cfg.CtEdit })
            {
                PanelCard card = Toggle(map, row);
                card.NoEffect = ctOff;
                card.DimNote = ctLockNote;
                card.LockWhenDim = ctLocked;
            }
            Toggle(map, Cfg.ShowShipsOnMap);
            Toggle(map, Cfg.ShowCartsOnMap);
            Toggle(map, Cfg.MapIconsNearOnly);
            Number(map, Cfg.MapIconsDistance).NoEffect =
                () => !ShownBool(Cfg.MapIconsNearOnly);
            Number(map, Cfg.MapRevealPct);
            Number(map, Cfg.MapRevealSailPct);

            /* ---- Automatic Pins (sub-tab of Map & Pins) ---- */
            Func<bool> noAutoPins = () => !ShownBool(Cfg.AutoPinsOn);
            // Every automatic-pin option except AutoPinLooted dims with the master switch.
            // AutoPinLooted has no gate.
            var autoPinsTab = AddPage("sv_autopins", "page_autopins",
                "page_autopins_intro", "TinOre", true, null, null);
            Toggle(autoPinsTab, Cfg.AutoPinsOn);
            Number(autoPinsTab, Cfg.AutoPinRange).NoEffect = noAutoPins;
            Number(autoPinsTab, Cfg.AutoPinPlantSpacing).NoEffect = noAutoPins;
            Number(autoPinsTab, Cfg.AutoPinOreSpacing).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinDungeons).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinOres).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinRunestones).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinBosses).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinPlants).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinFarms).NoEffect = noAutoPins;
            Toggle(autoPinsTab, Cfg.AutoPinLooted);

            /* ---- Manual World Save ---- */
            var savePage = AddPage("manual_save", "adv_save_page",
                "adv_save_page_intro", "piece_chest_blackmetal", false, null, null);
            Toggle(savePage, Cfg.ManualWorldSave);
            Toggle(savePage, Cfg.SaveForEveryone).NoEffect =
                () => !ShownBool(Cfg.ManualWorldSave);
            Number(savePage, Cfg.SaveCooldownMinutes).NoEffect =
                () => !ShownBool(Cfg.ManualWorldSave);
            // Smooth saving has no gate here, so it stays lit even when manual saving is off.
            Toggle(savePage, Cfg.SmoothSave);

            /* ---- Restart & Shutdown ---- */
            BuildRestartPage();

            /* ---- Your Character (everyone) ---- */
            BuildCharacterPage();

        }
    }
}
