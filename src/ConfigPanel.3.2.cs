/*
 * Builds the server-side pages of the settings panel and draws the pages that need their own
 * layout: the clean-now button, the blocked-command list, the monitoring readout, and the list of
 * creatures that can still be added. BuildServerPages adds each page in turn and fills it with
 * setting cards, many carrying NoEffect closures that are re-run later against the values the
 * panel currently shows. The Draw methods share one contract: called with draw false they only
 * measure, with draw true they paint, and either way they return the height used. CustomHeight
 * relies on that contract, picking a measuring call by the page's Custom tag. Static fields carry
 * state between frames: the clean button's arm deadline, the command input text, and cached lists
 * for commands and addable creatures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Pages are added in the order of the AddPage calls here, with the helper builders called
        /// between them. The NoEffect and Example lambdas are stored on the cards and run again
        /// later, so they follow whatever value is shown at that moment rather than the value when
        /// the page was built.
        /// </summary>
        private static void BuildServerPages()
        {
            PanelPage rc = AddPage("qol_recycle", "page_recycle", "page_recycle_intro",
                "BoneFragments", true, null, "side_qol");

            // Custom tags the page with a number; CustomHeight and the drawing code branch on that
            // tag to give the page its own section.
            rc.Custom = 8;
            Toggle(rc, Cfg.RecycleEnabled);
            // One predicate is shared by every card that only matters while recycling is switched
            // on, so switching the toggle off marks all of them as having no effect together.
            Func<bool> rcOff = () => !ShownBool(Cfg.RecycleEnabled);
            Key(rc, Cfg.RecycleKey).NoEffect = rcOff;
            Number(rc, Cfg.RecyclePercent).NoEffect = rcOff;
            Number(rc, Cfg.RecycleMaxLevel).NoEffect = rcOff;
            // The item-kind toggles also have no effect when the recycle percentage is zero.
            // Mathf.Approximately treats a value a tiny float error away from zero as zero too.
            Func<bool> rcZero = () => !ShownBool(Cfg.RecycleEnabled)
                || Mathf.Approximately(NumberOf(Shown(Cfg.RecyclePercent)), 0f);

            // There are eight item kinds, and each gets the stricter rcZero predicate rather than
            // rcOff.
            foreach (BoolSetting kind in new BoolSetting[] { Cfg.RecycleWeapons, Cfg.RecycleShields,
                                                             Cfg.RecycleArmor, Cfg.RecycleAccessories,
                                                             Cfg.RecycleTools, Cfg.RecycleAmmo,
                                                             Cfg.RecycleFood, Cfg.RecycleMaterials })
            {
                Toggle(rc, kind).NoEffect = rcZero;
            }

            PanelPage sl = AddPage("qol_slots", "page_slots", "page_slots_intro",
                "CapeDeerHide", true, null, null);

            sl.Custom = 8;
            Number(sl, Cfg.ExtraInventoryRows);
            Toggle(sl, Cfg.AmmoCounter);
            Toggle(sl, Cfg.ExtraSlotsEnabled);

            // Every extra-slot option below depends on the master toggle for extra slots.
            Func<bool> slOff = () => !ShownBool(Cfg.ExtraSlotsEnabled);
            Toggle(sl, Cfg.ExtraSlotsArmor).NoEffect = slOff;
            Toggle(sl, Cfg.ExtraSlotsUtility).NoEffect = slOff;
            Toggle(sl, Cfg.ExtraSlotsWisplight).NoEffect = slOff;
            Toggle(sl, Cfg.ExtraSlotsWishbone).NoEffect = slOff;
            Toggle(sl, Cfg.ExtraSlotsAmmo).NoEffect = slOff;
            Toggle(sl, Cfg.ExtraSlotsQuick).NoEffect = slOff;

            Key(sl, Cfg.ExtraSlotsModifier).NoEffect = slOff;
            Key(sl, Cfg.ExtraSlotsKey1).NoEffect = slOff;
            Key(sl, Cfg.ExtraSlotsKey2).NoEffect = slOff;
            Key(sl, Cfg.ExtraSlotsKey3).NoEffect = slOff;

            // The tap and hold options only matter while extra slots and quick slots are both on
            // and no modifier key is set. Any non-empty modifier string makes them inert. A value
            // that is not a string becomes null through the as cast, and IsNullOrEmpty then counts
            // it as no modifier.
            Func<bool> slND = () => !ShownBool(Cfg.ExtraSlotsEnabled)
                || !ShownBool(Cfg.ExtraSlotsQuick)
                || !string.IsNullOrEmpty(Shown(Cfg.ExtraSlotsModifier) as string);

            Toggle(sl, Cfg.ExtraSlotsTapUses).NoEffect = slND;
            Number(sl, Cfg.ExtraSlotsHoldTime).NoEffect = slND;
            // The quick-slot HUD ignores the modifier, so it checks only the two toggles.
            Toggle(sl, Cfg.ExtraSlotsHud).NoEffect = () => !ShownBool(Cfg.ExtraSlotsEnabled) || !ShownBool(Cfg.ExtraSlotsQuick);

            PanelPage it = AddPage("qol_items", "page_items", "page_items_intro",
                "Wood", true, null, null);

            StackCard(it, Cfg.StackMaterials, "Wood");
            StackCard(it, Cfg.StackFood, "CookedMeat");
            StackCard(it, Cfg.StackAmmo, "ArrowWood");
            StackCard(it, Cfg.StackTrophies, "TrophyBoar");
            StackCard(it, Cfg.StackOther, "Coins");

            // Number returns the card, so it can be given a zero label and an example after it is
            // created.
            PanelCard pk = Number(it, Cfg.PickupRange);
            pk.ZeroKey = "pickup_vanilla";
            // The example is shown only for a positive range. The cast truncates, so a shown value
            // of 3.7 appears as 3, and 0 or less returns null, which means no example.
            pk.Example = () =>
            {
                int range = (int)NumberOf(Shown(Cfg.PickupRange));
                return range > 0 ? Translation.T("pickup_ex", range) : null;
            };

            pk.PlainExample = true;
            Toggle(it, Cfg.AutoPickupModes);
            Toggle(it, Cfg.FoodNoDecay);

            PanelPage farm = AddPage("qol_farm", "page_farm", "page_farm_intro",
                "Cultivator", true, null, null);

            farm.Custom = 8;

            Toggle(farm, Cfg.GridEnabled);
            // Row, column and valid-only settings depend on the grid toggle. Harvest and replant
            // settings further down use their own toggle.
            Func<bool> gridOff = () => !ShownBool(Cfg.GridEnabled);
            Number(farm, Cfg.GridMaxRows).NoEffect = gridOff;
            Number(farm, Cfg.GridMaxCols).NoEffect = gridOff;
            Toggle(farm, Cfg.GridValidOnly).NoEffect = gridOff;

            Toggle(farm, Cfg.HarvestEnabled);
            Func<bool> harvOff = () => !ShownBool(Cfg.HarvestEnabled);
            Number(farm, Cfg.HarvestRadius).NoEffect = harvOff;
            Key(farm, Cfg.HarvestModifier).NoEffect = harvOff;
            Key(farm, Cfg.HarvestKey).NoEffect = harvOff;
            Key(farm, Cfg.ReplantKey).NoEffect = harvOff;
            Toggle(farm, Cfg.ReplantNeedAllSeeds).NoEffect = harvOff;
            Toggle(farm, Cfg.ShowGrowTimer);
            Number(farm, Cfg.PlantGrowSpeed);
            Number(farm, Cfg.PlantYield);
            Toggle(farm, Cfg.CropsAnyBiome);
            Toggle(farm, Cfg.ExtraCultivatorPlants);
            Toggle(farm, Cfg.RemoveNaturalPlants);
            // The removal key only matters while removing natural plants is enabled.
            Key(farm, Cfg.RemovePlantsKey).NoEffect =
                () => !ShownBool(Cfg.RemoveNaturalPlants);
            Toggle(farm, Cfg.TreeRegrow);

            PanelPage po = AddPage("qol_portal", "page_portal", "page_portal_intro",
                "portal_wood", false, null, null);

            po.Custom = 8;
            Toggle(po, Cfg.PortalsEnabled);
            // The organise and pin options hang off the portal toggle. Fast portals and the volume
            // section do not.
            Func<bool> poOff = () => !ShownBool(Cfg.PortalsEnabled);
            Toggle(po, Cfg.PortalOrgAdminOnly).NoEffect = poOff;
            Toggle(po, Cfg.PortalMapPins).NoEffect = poOff;
            Key(po, Cfg.PortalOrganizeModifier).NoEffect = poOff;
            Toggle(po, Cfg.FastPortals);
            AddVolume(po, "Portals");

            PanelPage dg = AddPage("qol_dungeons", "page_dungeons", "page_dungeons_intro",
                "Ruby", true, null, null);

            dg.Custom = 8;
            Toggle(dg, Cfg.DgEnabled);
            // The general dungeon minimum and maximum, and every per-kind override, stop counting
            // when dungeon settings are switched off.
            Func<bool> dgOff = () => !ShownBool(Cfg.DgEnabled);
            Number(dg, Cfg.DgMin).NoEffect = dgOff;
            Number(dg, Cfg.DgMax).NoEffect = dgOff;

            // There are seven min/max pairs, fourteen settings in all, and each card gets the same
            // zero label and the same predicate.
            Setting[] override3 =
            {
                Cfg.DgBurialMin, Cfg.DgBurialMax, Cfg.DgSunkenMin, Cfg.DgSunkenMax,
                Cfg.DgCaveMin, Cfg.DgCaveMax, Cfg.DgMineMin, Cfg.DgMineMax,
                Cfg.DgQueenMin, Cfg.DgQueenMax, Cfg.DgHoleMin, Cfg.DgHoleMax,
                Cfg.DgMorkMin, Cfg.DgMorkMax
            };
            foreach (Setting s in override3)
            {
                PanelCard c = Number(dg, s);
                c.ZeroKey = "dg_general";
                c.NoEffect = dgOff;
            }

            Toggle(dg, Cfg.DgrEnabled);
            // Regeneration settings are tied to their own toggle, not to dgOff.
            Func<bool> dgrOff = () => !ShownBool(Cfg.DgrEnabled);
            Number(dg, Cfg.DgrDays).NoEffect = dgrOff;

            // These seven per-kind day counts reuse the dg_general zero label but depend on the
            // regeneration toggle.
            Setting[] perDays =
            {
                Cfg.DgrBurialDays, Cfg.DgrSunkenDays, Cfg.DgrCaveDays,
                Cfg.DgrMineDays, Cfg.DgrQueenDays, Cfg.DgrHoleDays, Cfg.DgrMorkDays
            };

            foreach (Setting s in perDays)
            {
                PanelCard c = Number(dg, s);
                c.ZeroKey = "dg_general";
                c.NoEffect = dgrOff;
            }

            Toggle(dg, Cfg.DgrKeepBuilds).NoEffect = dgrOff;

            // Boats: one card per boat, then the camera and the serpents.
            PanelPage bo = AddPage("qol_boats", "page_boats", "page_boats_intro",
                "VikingShip", false, null, null);

            BoatCard(bo, Cfg.BoatRaft, "Raft");
            BoatCard(bo, Cfg.BoatKarve, "Karve");
            BoatCard(bo, Cfg.BoatLongship, "VikingShip");
            BoatCard(bo, Cfg.BoatDrakkar, "VikingShip_Ashlands");
            // The last card passes null instead of a name, so it stands for boats outside the four
            // named ones.
            BoatCard(bo, Cfg.BoatOther, null);

            Number(bo, Cfg.BoatCameraDistance);
            Number(bo, Cfg.SerpentSpawnPercent);
            Toggle(bo, Cfg.SerpentsByDay);

            // Both length cards show the length of a whole day and night.
            PanelPage time = AddPage("clock", "page_clock", "page_clock_intro",
                "Lantern", true, null, null);

            // One closure serves both cards, so both show the same whole-cycle total. Minutes are
            // added and then turned into seconds: 20 day minutes plus 10 night minutes gives 30 ×
            // 60 = 1800 seconds for Duration to format.
            Func<string> cycle = () =>
            {
                float tot = (NumberOf(Shown(Cfg.DayMinutes)) + NumberOf(Shown(Cfg.NightMinutes))) * 60f;
                return Translation.T("dn_total", AutomationSystem.Duration(tot));
            };

            PanelCard d = Number(time, Cfg.DayMinutes);
            d.Example = cycle;
            d.PlainExample = true;
            d.Icon = () => GameAccess.ItemIcon("Torch");

            PanelCard n = Number(time, Cfg.NightMinutes);
            n.Example = cycle;
            n.PlainExample = true;
            n.Icon = () => GameAccess.ItemIcon("Lantern");

            Toggle(time, Cfg.HudShowTime);
            Toggle(time, Cfg.HudShowDay);
            // The 24-hour option only matters while the time itself is shown on the HUD.
            Toggle(time, Cfg.Hud24Hour).NoEffect =
                () => !ShownBool(Cfg.HudShowTime);

            Toggle(time, Cfg.SleepAnyBed);
            Toggle(time, Cfg.RestVote);
            // Number's result takes a zero label directly, so zero status rows has its own
            // wording.
            Number(time, Cfg.StatusRows).ZeroKey = "df_zero_vanilla";
            Number(time, Cfg.StatusScale);
            Number(time, Cfg.StatusOffsetX);
            Number(time, Cfg.StatusOffsetY);

            // Start percentage, approval percentage and vote time are inert while rest voting is
            // off.
            Func<bool> restOff = () => !ShownBool(Cfg.RestVote);
            Number(time, Cfg.RestStartPercent).NoEffect = restOff;
            Number(time, Cfg.RestApprovePercent).NoEffect = restOff;
            Number(time, Cfg.RestVoteSeconds).NoEffect = restOff;

            PanelPage hud = AddPage("notifications", "adv_notify_page", "adv_notify_page_intro",
                "Thunderstone", true, null, null);

            Key(hud, Cfg.PanelKey);
            Toggle(hud, Cfg.LeftSideNotifications);
            // Both notification cards depend on left-side notifications, each through its own
            // identical closure.
            Number(hud, Cfg.NotificationSeconds).NoEffect =
                () => !ShownBool(Cfg.LeftSideNotifications);
            Number(hud, Cfg.NotificationMax).NoEffect =
                () => !ShownBool(Cfg.LeftSideNotifications);

            PanelPage op = AddPage("sv_opt", "page_opt", "page_opt_intro",
                "Coal", true, null, "side_server");

            op.Custom = 4;

            // The predicate is created before its toggle, which works because it is only run
            // later, when the panel is drawn.
            Func<bool> clOff = () => !ShownBool(Cfg.CleanupEnabled);
            Toggle(op, Cfg.CleanupEnabled);

            PanelCard ch = Number(op, Cfg.CleanupHours);
            ch.NoEffect = clOff;
            // Hours are turned into seconds with a floor of one second. 0.5 hours gives 1800
            // seconds, and 0 gives 1 second, so Duration always gets a positive time.
            ch.Example = () =>
            {
                float h = NumberOf(Shown(Cfg.CleanupHours));
                return Translation.T("cl_ex", AutomationSystem.Duration(Mathf.Max(1f, h * 3600f)));
            };

            Toggle(op, Cfg.CleanOnStart).NoEffect = clOff;

            Toggle(op, Cfg.SmokeReduce);
            PanelCard sn = Number(op, Cfg.SmokeNear);
            sn.NoEffect = () => !ShownBool(Cfg.SmokeReduce);
            // Smoke distance has its own zero label and depends on the smoke-reduction toggle.
            sn.ZeroKey = "vl_smoke_zero";

            PanelPage sm = AddPage("sv_mon", "page_mon", "page_mon_intro",
                "SurtlingCore", true, null, null);

            sm.Custom = 5;
            // Because of call order, whatever BuildConnectionPages adds is added after the
            // monitoring page and before the command page.
            BuildConnectionPages();

            PanelPage cmd = AddPage("sv_cmd", "page_cmd", "page_cmd_intro",
                "Torch", true, null, null);

            // Tag 6 sends this page through DrawCommandBlock when CustomHeight measures it.
            cmd.Custom = 6;

            PanelPage pl = AddPage("sv_play", "page_ach", "page_ach_intro",
                "Tankard", true, null, null);

            // AchPage is a named tag that CustomHeight matches in its last branch.
            pl.Custom = AchPage;
            Toggle(pl, Cfg.AchievementsAllowed);
            Toggle(pl, Cfg.AchievementsAnyway).NoEffect =
                () => !ShownBool(Cfg.AchievementsAllowed);

            // The map's rules.
            PanelPage mp = AddPage("sv_map", "page_map", "page_map_intro",
                "piece_cartographytable", false, null, null);

            mp.Custom = 7;
            Toggle(mp, Cfg.ForcePublicMap);
            Toggle(mp, Cfg.MapShareExplore);
            Toggle(mp, Cfg.MapSharePins);
            Toggle(mp, Cfg.DisableMinimap);
            Toggle(mp, Cfg.DisableMap);
            Toggle(mp, Cfg.ShowShipsOnMap);
            Toggle(mp, Cfg.ShowCartsOnMap);
            Toggle(mp, Cfg.MapIconsNearOnly);
            Number(mp, Cfg.MapIconsDistance).NoEffect =
                () => !ShownBool(Cfg.MapIconsNearOnly);

            // Automatic pins - range and spacing, and which kinds get pinned.
            Func<bool> apOff = () => !ShownBool(Cfg.AutoPinsOn);
            // apOff is defined just above and is only evaluated later, so this order of lines is
            // fine.
            Toggle(mp, Cfg.AutoPinsOn);
            Number(mp, Cfg.AutoPinRange).NoEffect = apOff;
            Number(mp, Cfg.AutoPinPlantSpacing).NoEffect = apOff;
            Number(mp, Cfg.AutoPinOreSpacing).NoEffect = apOff;
            Toggle(mp, Cfg.AutoPinDungeons).NoEffect = apOff;
            Toggle(mp, Cfg.AutoPinOres).NoEffect = apOff;
            Toggle(mp, Cfg.AutoPinRunestones).NoEffect = apOff;
            Toggle(mp, Cfg.AutoPinBosses).NoEffect = apOff;
            Toggle(mp, Cfg.AutoPinPlants).NoEffect = apOff;

            // The manual save button, who may use it, its cooldown, and smoother saves.
            PanelPage sv = AddPage("manual_save", "adv_save_page", "adv_save_page_intro",
                "Coins", true, null, null);

            // Save-for-everyone and the cooldown depend on the manual save toggle. Smooth save
            // does not.
            Toggle(sv, Cfg.ManualWorldSave);
            Toggle(sv, Cfg.SaveForEveryone).NoEffect =
                () => !ShownBool(Cfg.ManualWorldSave);
            Number(sv, Cfg.SaveCooldownMinutes).NoEffect =
                () => !ShownBool(Cfg.ManualWorldSave);
            Toggle(sv, Cfg.SmoothSave);

            BuildCharacterPage();

            PanelPage fc = AddPage("qol_freecam", "page_admintools", "page_admintools_intro",
                "Feathers", true, null, null);

            Toggle(fc, Cfg.FreecamEnabled);
            Key(fc, Cfg.FreecamKey).NoEffect =
                () => !ShownBool(Cfg.FreecamEnabled);

            // The admin-tools page is passed on, so BuildExtraPages can work with it after the
            // freecam cards.
            BuildExtraPages(fc);
        }

        // A speed card for one animal, with an example of the vanilla time
        // against the time at the chosen percentage.
        private static void AnimalSpeedCard(PanelPage page, IntSetting setting,
            AnimalDef def, int kind, bool shorter, Func<bool> off)
        {
            // A null setting adds no card at all, so callers can pass settings that may be
            // missing.
            if (setting == null)
            {
                return;
            }

            PanelCard c = Number(page, setting);
            c.NoEffect = off;

            // The example returns null, and so shows nothing, when AnimalSystem reports no vanilla
            // time above zero.
            c.Example = () =>
            {
                float vanilla = AnimalSystem.VanillaTime(def, kind);
                if (vanilla <= 0f)
                {
                    return null;
                }

                // The percentage is clamped to 1–500, which keeps the division below from dividing
                // by zero.
                int pct = Mathf.Clamp((int)Shown(setting), 1, 500);
                // With shorter set, a higher percentage shortens the time: vanilla 600 s at 200%
                // gives 600 × 100 / 200 = 300 s. Otherwise time grows with the percentage, giving
                // 600 × 200 / 100 = 1200 s.
                float now = shorter ? vanilla * 100f / pct : vanilla * pct / 100f;
                return Translation.T("an_ex_time", AutomationSystem.Duration(vanilla),
                    pct, AutomationSystem.Duration(now));
            };
        }

        // The clean-now button below the optimisation settings; the first
        // press arms it, a second press within six seconds sends the request.
        private static float DrawOptimizeExtra(Rect r, bool draw)
        {
            // Returns the same height whether drawing or measuring, because no height depends on
            // the draw flag or on which button text is shown.
            float y = r.y + 6f * _scale;
            float w = r.width;
            bool allow = ConfigSync.LocalCanEdit;
            // Unscaled time keeps the six-second window running even while game time is paused or
            // slowed.
            bool armed = Time.unscaledTime < _cleanArmUntil;
            string clText = Translation.T(armed ? "cl_now_confirm" : "cl_now_button");
            string help = Translation.T("cl_now_help");
            float helpH = HeightOf(help, _sMeta, w);

            if (draw)
            {
                // The button is at least 260 scaled units wide and grows to fit a longer label
                // plus 40 units of padding.
                float bw = Mathf.Max(260f * _scale, Measure(clText, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 38f * _scale), clText, 3, allow))
                {
                    // The second press within the window clears the deadline, so a third press
                    // arms again rather than sending twice. The bool from RequestWorldClean picks
                    // between the sent toast and the refused toast.
                    if (armed)
                    {
                        _cleanArmUntil = 0f;
                        Toast(Translation.T(ServerMonitor.RequestWorldClean()
                            ? "cl_now_sent" : "toast_refused"), 1);
                    }
                    else
                    {
                        // The first press only arms the button. The label changes to the confirm
                        // text until the deadline passes.
                        _cleanArmUntil = Time.unscaledTime + 6f;
                    }
                }
                Label(new Rect(r.x, y + 52f * _scale, w, helpH), help, _sMeta);
            }

            // The height is the 6 top offset plus 52 for the button row, then the help text, then
            // 10 of spacing, all scaled.
            return (y - r.y) + 52f * _scale + helpH + 10f * _scale;
        }

        // Which commands players are refused.
        private static float DrawCommandBlock(Rect r, bool draw)
        {
            // The same sequence of y steps runs in both modes, so the measured height matches the
            // drawn one.
            float y = r.y + 4f * _scale;
            float w = r.width;
            bool allow = ConfigSync.LocalCanEdit;

            float rowH = 34f * _scale;
            // The input field and the command cards are capped at 640 scaled units wide even on a
            // wide panel.
            float colW = Mathf.Min(w, 640f * _scale);

            Setting s = Cfg.BlockedCommands;
            string intro = Translation.T("bc_list_help");
            float introH = HeightOf(intro, _sDesc, w);

            if (draw)
            {
                Label(new Rect(r.x, y, w, introH), intro, _sDesc);
            }

            y += introH + 10f * _scale;

            float addW = Mathf.Max(120f * _scale, Measure(Translation.T("bc_add"), _sBtnText).x + 36f * _scale);
            // The field takes the column width minus the add button and its gap, but never less
            // than 120 scaled units.
            Rect fieldR = new Rect(r.x, y, Mathf.Max(120f * _scale, colW - addW - 8f * _scale), 38f * _scale);
            string add = null;

            if (draw)
            {
                Fill(fieldR, _texBox);
                Frame(fieldR, 1f, _texLine);

                GUI.SetNextControlName("UQ_BlockCmd");
                // Input is limited to 40 characters, and a null field is shown as empty.
                _cmdInput = GUI.TextField(new Rect(fieldR.x + 8f * _scale, fieldR.y + 7f * _scale,
                    fieldR.width - 16f * _scale, fieldR.height - 12f * _scale), _cmdInput ?? "", 40, _sField);

                // The placeholder is drawn only while the field is empty and not focused, so it
                // disappears as soon as typing starts.
                if (string.IsNullOrEmpty(_cmdInput) && GUI.GetNameOfFocusedControl() != "UQ_BlockCmd")
                {
                    Label(new Rect(fieldR.x + 10f * _scale, fieldR.y + 8f * _scale,
                        fieldR.width - 20f * _scale, 22f * _scale), Translation.T("bc_placeholder"), _sMeta);
                }

                if (Button(new Rect(fieldR.xMax + 8f * _scale, y, addW, 38f * _scale),
                    Translation.T("bc_add"), 0, allow))
                {
                    // add is only set in a drawing pass when the button is clicked. It holds the
                    // input after CommandBlock.Clean.
                    add = CommandBlock.Clean(_cmdInput);
                }
            }

            y += 38f * _scale + 12f * _scale;

            // Rebuilt only when the setting itself changes.
            string source = s != null ? s.Effective as string : null;

            // The list is parsed again only when the setting's text differs from the text last
            // parsed, compared ordinally, or after the cache was dropped.
            if (_cmdNames == null || !string.Equals(source, _cmdSource, StringComparison.Ordinal))
            {
                _cmdSource = source;
                _cmdNames = CommandBlock.Parse(source);
            }

            // names is the cached list itself, so the edits below change the cache directly. That
            // is why the cache is dropped afterwards.
            List<string> names = _cmdNames;

            // -1 means no remove button was clicked this frame.
            int remove = -1;

            // Nothing to show becomes a line saying so, so the card is never blank.
            if (names.Count == 0)
            {
                if (draw)
                {
                    Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("bc_none"), _sMeta);
                }

                y += 28f * _scale;
            }

            // One card per command, with a button to remove it.
            for (int i = 0; i < names.Count; i++)
            {
                if (draw)
                {
                    Rect cardR = new Rect(r.x, y, colW, rowH);
                    Fill(cardR, _texCard);
                    Frame(cardR, 1f, _texLine);

                    Label(new Rect(cardR.x + 10f * _scale, cardR.y + 8f * _scale,
                        cardR.width - 70f * _scale, 22f * _scale), names[i], _sName);
                    if (Button(new Rect(cardR.xMax - 52f * _scale, cardR.y + 3f * _scale, 48f * _scale, rowH - 6f * _scale), "x", 3, allow))
                    {
                        remove = i;
                    }
                }

                y += rowH + 4f * _scale;
            }

            string note = Translation.T("bc_note");
            float noteH = HeightOf(note, _sMeta, w);
            if (draw)
            {
                Label(new Rect(r.x, y + 6f * _scale, w, noteH), note, _sMeta);
            }

            y += noteH + 16f * _scale;

            if (draw && s != null && (remove >= 0 || !string.IsNullOrEmpty(add)))
            {
                bool changed = false;

                // A removal is applied before an addition, and the index is checked against the
                // current count before RemoveAt.
                if (remove >= 0 && remove < names.Count)
                {
                    names.RemoveAt(remove);
                    changed = true;
                }

                if (!string.IsNullOrEmpty(add))
                {
                    // An entry is rejected if it has a space or a comma, since commas separate the
                    // stored list. It is also rejected if it is already listed or if the list
                    // already has 100 commands. Rejection shows a toast and leaves the typed text
                    // in place.
                    if (add.IndexOf(' ') >= 0 || add.IndexOf(',') >= 0 || names.Contains(add) || names.Count >= 100)
                    {
                        Toast(Translation.T("bc_invalid"), 2);
                    }
                    else
                    {
                        names.Add(add);
                        _cmdInput = "";
                        changed = true;
                    }
                }

                // A fresh parse next frame, off the setting that changed too.
                _cmdNames = null;

                // Dropping keyboard focus before committing stops the text field from holding on
                // to its old content.
                if (changed)
                {
                    GUIUtility.keyboardControl = 0;
                    // The list is stored back as one comma-joined string, the form that
                    // CommandBlock.Parse reads the next time.
                    Commit(s, string.Join(",", names.ToArray()));
                }
            }

            return y - r.y;
        }

        /// <summary>
        /// The number of decimals falls as the value grows: 0.5 gives "0.500", 5 gives "5.00",
        /// 12.34 gives "12.3" and 12 gives "12". Invariant culture always uses a dot as the decimal
        /// point.
        /// </summary>
        private static string Ms(float v)
        {
            return v.ToString(v < 1f ? "0.000" : v < 10f ? "0.00" : "0.#", CultureInfo.InvariantCulture);
        }

        // The monitoring page: a verdict bar, then a list of the server's
        // readings and what each of the mod's systems costs.
        private static float DrawMonitor(Rect r, bool draw)
        {
            float y = r.y;
            float w = r.width;

            if (draw)
            {
                // Watch is called only in drawing passes, so measuring alone never touches the
                // monitor.
                ServerMonitor.Watch();
            }

            MonitorSnapshot snap = ServerMonitor.Latest;

            // A missing snapshot, or one received more than 9 seconds ago, shows a waiting line
            // that takes 44 scaled units.
            if (snap == null || Time.unscaledTime - snap.ReceivedAt > 9f)
            {
                if (draw)
                {
                    Label(new Rect(r.x, y + 6f * _scale, w, 30f * _scale),
                        Translation.T("mon_wait"), _sIntro);
                }

                return (y - r.y) + 44f * _scale;
            }

            if (!draw)
            {
                // The fixed measure matches the drawn layout when snap.Mod has at least five
                // entries. That is the 70 bar plus 12, twenty 28-unit rows, two 10-unit gaps and
                // 10 at the end: 82 + 560 + 20 + 10 = 672. Adding or removing rows below means
                // changing this number.
                return 672f * _scale;
            }

            int verdict = snap.Verdict;
            float mod = snap.ModTotal;
            // The mod's cost is shown as a share of the average frame. An average frame of 0.01 ms
            // or less gives 0% instead of dividing by almost nothing. For example, 0.5 ms of a 20
            // ms frame gives 2.5%.
            float share = snap.FrameAvg > 0.01f ? mod / snap.FrameAvg * 100f : 0f;

            // Verdict 0 reads as ok and 1 as busy. Any other value reads as bad and gets the red
            // accent below.
            string verdictText = Translation.T(verdict == 0 ? "mon_ok" : verdict == 1 ? "mon_busy" : "mon_bad");

            string shareText = Translation.T("mon_share",
                share.ToString(share < 1f ? "0.##" : "0.#", CultureInfo.InvariantCulture),
                Ms(mod));

            const float barH = 70f;
            float cardH = barH * _scale;

            if (draw)
            {
                Rect bar = new Rect(r.x, y, w, cardH);
                Fill(bar, _texCard);
                Frame(bar, 1f, _texLine);

                Rect accent = new Rect(bar.x, bar.y, 8f * _scale, bar.height);
                Fill(accent, verdict == 0 ? _texGreen : verdict == 1 ? _texGold : _texRed);

                Label(new Rect(bar.x + 22f * _scale, bar.y + 8f * _scale, bar.width - 34f * _scale,
                    28f * _scale), verdictText, _sName);
                Label(new Rect(bar.x + 22f * _scale, bar.y + 38f * _scale, bar.width - 34f * _scale,
                    24f * _scale), shareText, _sDesc);
            }

            y += cardH + 12f * _scale;

            List<string[]> readings = new List<string[]>(24);

            readings.Add(new[] { Translation.T("mon_row_frame"), Ms(snap.FrameAvg) + " ms  ·  " + Ms(snap.FrameMax) + " ms" });
            // A negative CPU value is shown as not available instead of as a number.
            readings.Add(new[] { Translation.T("mon_row_cpu"), snap.Cpu < 0f ? Translation.T("mon_cpu_na") :
                Translation.T("mon_cpu_val", snap.Cpu.ToString("0.#", CultureInfo.InvariantCulture), snap.Cores) });
            readings.Add(new[] { Translation.T("mon_row_mem"),
                snap.MemMb.ToString("0", CultureInfo.InvariantCulture) + " MB  (" +
                snap.ManagedMb.ToString("0", CultureInfo.InvariantCulture) + " MB)" });
            readings.Add(new[] { Translation.T("mon_row_zdo"), snap.Zdos.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_row_players"), snap.Players.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_row_items"), snap.Items.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_row_creatures"), snap.Creatures.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_row_containers"), snap.Containers.ToString(CultureInfo.InvariantCulture) });
            // Null entries are not rows. The drawing loop turns them into 10-unit gaps between
            // groups.
            readings.Add(null);
            readings.Add(new[] { Translation.T("mon_mod_title"), Ms(mod) + " ms" });

            string[] per =
            {
                "mon_sys_devices", "mon_sys_animals", "mon_sys_stations",
                "mon_sys_cleanup", "mon_sys_sweep"
            };

            // The loop stops at the shorter of the label list and snap.Mod, so a shorter array
            // just drops the later system lines.
            for (int i = 0; i < per.Length && i < snap.Mod.Length; i++)
            {
                readings.Add(new[] { "    " + Translation.T(per[i]), Ms(snap.Mod[i]) + " ms" });
            }

            readings.Add(null);
            readings.Add(new[] { Translation.T("mon_q_devices"), snap.DeviceQueue.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_q_cleanup"),
                Translation.T("mon_q_cleanup_val", snap.CleanTracked, snap.CleanQueued) });
            readings.Add(new[] { Translation.T("mon_q_sweep"), snap.SweepTracked.ToString(CultureInfo.InvariantCulture) });
            readings.Add(new[] { Translation.T("mon_adaptive"),
                Translation.T("mon_adaptive_val", Ms(snap.DeviceBudget),
                    snap.DeviceInterval.ToString("0.#", CultureInfo.InvariantCulture),
                    Translation.T(snap.Pressure ? "mon_pressure_yes" : "mon_pressure_no")) });
            readings.Add(new[] { Translation.T("mon_world"), snap.WorldRunning
                ? Translation.T("mon_world_run", Mathf.RoundToInt(snap.WorldProgress * 100f), snap.WorldPending)
                : Translation.T("mon_world_idle") });
            readings.Add(new[] { Translation.T("mon_session"),
                Translation.T("mon_session_val", snap.Removed, snap.Moved) });

            float rowH = 28f * _scale;
            // The label column takes 45% of the width, at most 380 scaled units, and the value
            // fills the rest.
            float nameW = Mathf.Min(w * 0.45f, 380f * _scale);

            for (int i = 0; i < readings.Count; i++)
            {
                if (readings[i] == null)
                {
                    y += 10f * _scale;
                    continue;
                }

                if (draw)
                {
                    Rect row = new Rect(r.x, y, w, rowH - 2f * _scale);
                    Fill(row, _texCard);
                    Label(new Rect(row.x + 12f * _scale, row.y + 4f * _scale, nameW, 22f * _scale),
                        readings[i][0], _sDesc);
                    Label(new Rect(row.x + 12f * _scale + nameW, row.y + 4f * _scale,
                        w - nameW - 24f * _scale, 22f * _scale), readings[i][1], _sName);
                }

                y += rowH;
            }

            return (y - r.y) + 10f * _scale;
        }

        // The creatures already on the extra animal list.
        private static List<string> AddedNames()
        {
            // A missing setting becomes null, which is passed on to Cfg.ExtraNames as it is.
            return Cfg.ExtraNames(Cfg.AnimalExtra != null ? Cfg.AnimalExtra.Effective as string : null);
        }

        // The creatures that can still be added, kept until the settings
        // change or the candidate list grows or shrinks.
        private static List<AnimalCandidate> Addable()
        {
            // The cached list is reused while Cfg.Version and the candidate count are both
            // unchanged. If either differs, the list is built again.
            if (_addable != null && _addableVersion == Cfg.Version && _addableCount == Cfg.Candidates.Count)
            {
                return _addable;
            }

            _addableVersion = Cfg.Version;
            _addableCount = Cfg.Candidates.Count;
            _addable = BuildAddable();
            return _addable;
        }

        private static List<AnimalCandidate> BuildAddable()
        {
            List<string> added = AddedNames();
            List<AnimalCandidate> list = new List<AnimalCandidate>();

            for (int i = 0; i < Cfg.Candidates.Count; i++)
            {
                // Candidates are matched by exact prefab name, so one already on the extra list is
                // left out.
                if (!added.Contains(Cfg.Candidates[i].Prefab))
                {
                    list.Add(Cfg.Candidates[i]);
                }
            }

            return list;
        }

        // The custom page's own height, measured without drawing.
        private static float CustomHeight(PanelPage page, float width)
        {
            // Each branch passes a rect at the origin with zero height, since only the width
            // matters when measuring.
            if (page.Custom == 4)
            {
                return DrawOptimizeExtra(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == 5)
            {
                return DrawMonitor(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == 6)
            {
                return DrawCommandBlock(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == 1)
            {
                return DrawAddPage(new Rect(0f, 0f, width, 0f), false);
            }

            // Tags 2 and 3 are measured only when the page has an animal attached. Without one,
            // they fall through to the later checks.
            if ((page.Custom == 2 || page.Custom == 3) && page.Animal != null)
            {
                return DrawAnimalExtra(new Rect(0f, 0f, width, 0f), false, page.Animal);
            }

            if (page.Custom >= 20 && page.Custom <= BossRewards)
            {
                return DrawBossPage(page.Custom, new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == 30)
            {
                return DrawIntegration(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == 60)
            {
                return DrawCharacterData(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom >= MgPlayers && page.Custom <= MgMods)
            {
                return DrawManagement(page.Custom, new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == CnPage)
            {
                return DrawConnection(new Rect(0f, 0f, width, 0f), false);
            }

            if (page.Custom == AchPage)
            {
                return DrawAchievementPromo(new Rect(0f, 0f, width, 0f), false);
            }

            // A tag that matches no branch adds no height of its own.
            return 0f;
        }
    }
}
