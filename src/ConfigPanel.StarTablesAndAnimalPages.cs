using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL;

internal sealed partial class ConfigPanel : MonoBehaviour
{
    private static void AddDevicePage(DeviceDef d, string section)
    {
        var page = AddPage("dv_" + d.Id, d.NameKey, d.IntroKey, d.IconPrefab, false, null, section);
        page.Device = d;
        page.GameName = d.GameName;

        // turning a device off switches the effects that depend on it off, their values stay where they are
        DeviceDef def = d;
        Func<bool> off = () => !ShownBool(def.Enabled);

        Toggle(page, d.Enabled);
        if (d.OnlyDeepNorth != null)
        {
            Toggle(page, d.OnlyDeepNorth);
        }

        if (d.InfiniteFuel != null)
        {
            Toggle(page, d.InfiniteFuel);
        }
        if (d.MaxFuel != null)
        {
            PanelCard card = Number(page, d.MaxFuel);
            card.NoEffect = off;
            card.ZeroKey = "dv_zero_vanilla";
            card.Example = () =>
            {
                int fuel = (int)Shown(def.MaxFuel);

                return fuel <= 0 ? null : Translation.T("dv_ex_fuel", fuel, (fuel * 0.1f).ToString("0.#", CultureInfo.InvariantCulture));
            };
        }
        if (d.MaxAmmo != null)
        {
            PanelCard card = Number(page, d.MaxAmmo);
            card.NoEffect = off;
            card.ZeroKey = "dv_zero_off";
        }

        if (d.Capacity != null)
        {
            Number(page, d.Capacity).ZeroKey = "dv_cap_zero";
        }
        if (d.Friendly != null)
        {
            Toggle(page, d.Friendly);
        }
        if (d.Fill != null)
        {
            Toggle(page, d.Fill).NoEffect = off;
        }
        if (d.StoreOutput != null)
        {
            Toggle(page, d.StoreOutput).NoEffect = off;
        }

        if (d.Speed != null)
        {
            Number(page, d.Speed).Example = () => DeviceSpeedExample(def);
        }
        if (d.ShowTime != null)
        {
            Toggle(page, d.ShowTime);
        }

        Number(page, d.Range).NoEffect = off;

        AddVolume(page, d.Id);
    }

    /// <summary>
    /// What the star roll works out to for the shown settings: the chance of each star count, from none to the most the settings allow.
    /// </summary>
    private static string StarOdds()
    {
        float step = Mathf.Clamp01(NumberOf(Shown(Cfg.DfStars)) / 100f);
        int max = Cfg.DfMaxStars != null ? Mathf.Clamp((int)NumberOf(Shown(Cfg.DfMaxStars)), 0, 10) : 2;
        var text = new System.Text.StringBuilder();
        float chance = 1f;
        for (int k = 0; k <= max; k++)
        {
            float chanceNow = k < max ? chance * (1f - step) : chance;
            if (text.Length > 0)
            {
                text.Append("   ");
            }
            text.Append(Translation.T("df_stars_n", k)).Append(' ').Append(Pct1(chanceNow * 100f));
            chance *= step;
        }

        return Translation.T("df_stars_ex", text.ToString());
    }

    // ---------------------------------------------------------------- the percent table

    private static int[] ShownTable(bool boss)
    {
        IntSetting[] row = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
        for (int k = 1; k <= 10; k++)
        {
            TableShown[k] = row[k] != null ? Mathf.Clamp((int)NumberOf(Shown(row[k])), 0, 100) : 0;
        }

        return TableShown;
    }

    private static int TableSum(bool boss)
    {
        int[] shown = ShownTable(boss);
        int sum = 0;
        for (int k = 1; k <= 10; k++)
        {
            sum += shown[k];
        }

        return sum;
    }

    /// <summary>How much of the 100% is used, and the share left over, named so nothing is left for the reader to work out.</summary>
    private static string TableSummary(bool boss)
    {
        int sum = TableSum(boss);
        if (sum > 100)
        {
            return "<color=#FF6060><b>" + Translation.T("df_tbl_over", sum) + "</b></color>";
        }

        return "<b>" + Translation.T("df_tbl_none", 100 - sum) + "</b>   " + Translation.T("df_tbl_sum", sum);
    }

    /// <summary>
    /// What the cap works out to: the stars at the center, and the rings outward from it with the stars each one raises to.
    /// </summary>
    private static string CapPreview()
    {
        int start = Mathf.Max(0, (int)NumberOf(Shown(Cfg.DsStart)));
        int width = Mathf.Max(250, (int)NumberOf(Shown(Cfg.DsWidth)));
        int baseMin = Mathf.Clamp((int)NumberOf(Shown(Cfg.DcBase)), 0, 10);
        int perRing = Mathf.Clamp((int)NumberOf(Shown(Cfg.DcPerRing)), 0, 10);
        var text = new System.Text.StringBuilder();
        text.Append(Translation.T("dc_ex_center", start, baseMin));
        for (int k = 1; k <= MgConflicts; k++)
        {
            int distance = start + (k - 1) * width;
            if (distance >= 10500)
            {
                break;
            }

            int raise = Mathf.Min(10, baseMin + k * perRing);
            text.Append("  ·  ");
            if (perRing == 0 || raise >= 10 || k >= 6 || distance + width >= 10500)
            {
                text.Append(Translation.T("dc_ex_from", k, distance, raise));
                if (perRing > 0 && raise < 10 && distance + width < 10500)
                {
                    text.Append(' ').Append(Translation.T("dc_ex_more", perRing));
                }
                break;
            }

            text.Append(Translation.T("dc_ex_ring", k, distance, distance + width, raise));
        }
        string result = "<b>" + Translation.T("dc_ex") + "</b> " + text;
        // with the star table switched on the minimum is not mentioned here
        bool dropper = Cfg.DfStarTable != null && ShownBool(Cfg.DfStarTable);
        int minimum = Cfg.DfMinStars != null ? Mathf.Clamp((int)NumberOf(Shown(Cfg.DfMinStars)), 0, 10) : 0;
        if (!dropper && minimum > baseMin)
        {
            result += "\n" + Translation.T("dc_ex_min", minimum);
        }

        return result;
    }

    /// <summary>
    /// The chances a random creature is given right now, with today's scaling applied; the empty share is whatever is left of 100%.
    /// </summary>
    private static string TablePreview()
    {
        int day = BossRules.CurrentDay();
        int bosses = StarTable.BossesDefeated();
        float factor;
        try
        {
            int bossPct = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleBossPct)), 0, 100);
            int dayPct = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleDayPct)), 0, 100);
            int days = Mathf.Max(0, (int)NumberOf(Shown(Cfg.DfScaleDays)));
            factor = 1f + bossPct * bosses / 100f;
            if (dayPct > 0 && days > 0 && day > 0)
            {
                factor += dayPct * (day / days) / 100f;
            }
        }
        catch
        {
            factor = 1f;
        }
        float none = StarTable.Compute(ShownTable(false), factor, TableChances);
        var text = new System.Text.StringBuilder();
        text.Append(Translation.T("df_stars_n", 0)).Append(' ').Append(Pct1(none));
        for (int k = 1; k <= 10; k++)
        {
            if (!(TableChances[k] <= 0f))
            {
                text.Append("  ·  ").Append(Translation.T("df_tbl_n", k)).Append(' ').Append(Pct1(TableChances[k]));
            }
        }

        return "<b>" + Translation.T("df_tbl_now", day, bosses, "x" + factor.ToString("0.##", CultureInfo.InvariantCulture)) + "</b> " + text;
    }

    /// <summary>The same line TablePreview reads out, for any set of chances and whatever that set left over, so the summary can use it twice.</summary>
    private static string TableLine(float none, float[] chances)
    {
        var text = new System.Text.StringBuilder();
        text.Append(Translation.T("df_stars_n", 0)).Append(' ').Append(Pct1(none));
        for (int k = 1; k <= 10; k++)
        {
            if (!(chances[k] <= 0f))
            {
                text.Append("  ·  ").Append(Translation.T("df_tbl_n", k)).Append(' ').Append(Pct1(chances[k]));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// One place that says what both tables give right now and what each scaling term adds, so the numbers above it do not have to be
    /// followed by hand.
    /// </summary>
    private static string TableOverview()
    {
        int day = BossRules.CurrentDay();
        int bosses = StarTable.BossesDefeated();
        int bossPct = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleBossPct)), 0, 100);
        int dayPct = Mathf.Clamp((int)NumberOf(Shown(Cfg.DfScaleDayPct)), 0, 100);
        int days = Mathf.Max(0, (int)NumberOf(Shown(Cfg.DfScaleDays)));
        int bossAdd = bossPct * bosses;
        int dayCount = dayPct > 0 && days > 0 && day > 0 ? day / days : 0;
        int dayAdd = dayPct > 0 && days > 0 ? dayPct * dayCount : 0;
        float factor = 1f + (bossAdd + dayAdd) / 100f;

        var text = new System.Text.StringBuilder();
        text.Append("<b>").Append(Translation.T("df_sum_title")).Append("</b>");
        float shareCreatures = StarTable.Compute(ShownTable(false), factor, TableChances);
        text.Append("\n<b>").Append(Translation.T("df_sum_creatures")).Append("</b> ").Append(TableLine(shareCreatures, TableChances));
        if (factor > 1f && TableSum(false) * factor > 100.001f)
        {
            text.Append("  <i>").Append(Translation.T("df_sum_capped")).Append("</i>");
        }

        float neverCheap = StarTable.Compute(ShownTable(true), 1f, TableChances);
        text.Append("\n<b>").Append(Translation.T("df_sum_bosses")).Append("</b> ").Append(TableLine(neverCheap, TableChances));
        text.Append("\n").Append(Translation.T("df_sum_day", day));
        if (bossPct > 0)
        {
            text.Append("\n").Append(Translation.T("df_sum_boss", bossPct, bosses, bossAdd));
        }
        if (dayPct > 0 && days > 0)
        {
            text.Append("\n").Append(Translation.T("df_sum_days", dayPct, days, dayCount, dayAdd));
        }
        if (bossPct > 0 || dayPct > 0 && days > 0)
        {
            text.Append("\n<b>").Append(Translation.T("df_sum_factor", factor.ToString("0.##", CultureInfo.InvariantCulture))).Append("</b>");
        }
        else
        {
            text.Append("\n").Append(Translation.T("df_sum_noscale"));
        }
        // both tables named, so neither looks silently shorter than it is
        for (int k = 0; k < 2; k++)
        {
            if (TableSum(k == 1) > 100)
            {
                text.Append("\n<color=#FF6060><b>").Append(Translation.T(k == 1 ? "df_sum_over_b" : "df_sum_over_c", TableSum(k == 1))).Append("</b></color>");
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// A chance entered so its table would pass 100% does not survive: the refusal is said once and the shown values are refreshed.
    /// Both the creature table and the boss table are checked.
    /// </summary>
    private static bool TableRefuses(Setting s, object value)
    {
        bool boss;
        if (Array.IndexOf(Cfg.DfCreatureStars, s) > 0)
        {
            boss = false;
        }
        else if (Array.IndexOf(Cfg.DfBossStars, s) > 0)
        {
            boss = true;
        }
        else
        {
            return false;
        }

        IntSetting[] row = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
        int sum = 0;
        for (int k = 1; k <= 10; k++)
        {
            if (row[k] != null)
            {
                sum += ReferenceEquals(row[k], s) ? Mathf.Clamp((int)NumberOf(value), 0, 100) : Mathf.Clamp((int)NumberOf(Shown(row[k])), 0, 100);
            }
        }

        if (sum <= 100)
        {
            return false;
        }

        Toast(Translation.T("df_tbl_refused", sum), 2);
        _localVersion++;
        return true;
    }

    /// <summary>One decimal below 10%, and a floor a real chance never shows below.</summary>
    private static string Pct1(float v)
    {
        if (v >= 10f || v == 0f)
        {
            return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) + "%";
        }

        return v >= 0.1f ? v.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "<0.1%";
    }

    /// <summary>
    /// Every card without a field name gets one, written once, and is listed under it so the name leads back to the card.
    /// </summary>
    private static void AssignFieldNames()
    {
        int next = ByFieldName.Count;
        foreach (PanelPage page in Pages)
        {
            foreach (PanelCard c in page.Cards)
            {
                if (c.FieldName == null)
                {
                    c.FieldName = "UQ_Field_" + next++;
                    ByFieldName[c.FieldName] = c;
                }
            }
        }
    }

    // ---------------------------------------------------------------- the generated pages

    internal static void MarkAnimalPagesDirty()
    {
        _animalDirty = true;
    }

    /// <summary>
    /// The animal pages are rebuilt from what is in Cfg right now. The page that was open keeps its place when it is still there,
    /// otherwise the page for adding an animal is opened.
    /// </summary>
    private static void RebuildAnimalPages()
    {
        _animalDirty = false;
        if (Pages.Count == 0)
        {
            return; // the panel has never been built, the next open builds the current set
        }

        string keep = _pageIndex >= 0 && _pageIndex < Pages.Count ? Pages[_pageIndex].Id : null;
        Pages.Clear();
        ByFieldName.Clear();
        BuildModel();
        int found = -1;
        for (int i = 0; i < Pages.Count; i++)
        {
            if (Pages[i].Id == keep)
            {
                found = i;
                break;
            }
        }
        if (found < 0)
        {
            // the page is gone: somewhere that is still there, and no scroll position that may not exist any more
            found = Pages.FindIndex(pg => pg.Id == "an_add");
            if (found < 0)
            {
                found = Pages.Count - 1;
            }
            _scroll = 0f;
        }

        _pageIndex = found;
        ResolvePageData();
        FieldText.Clear();
        _focused = null;
        _capture = null;
        _dragCard = null;
        ResetFocus();
    }

    /// <summary>
    /// The animal pages: one for tames in general, one per active animal, one for adding a new animal, then the server pages.
    /// </summary>
    private static void BuildAnimalPages()
    {
        // the page for tames in general
        PanelPage tames = AddPage("qol_tames", "page_tames", "page_tames_intro", "SaddleLox", true, null, "side_animals");
        Toggle(tames, Cfg.SafeTames);
        Toggle(tames, Cfg.BreedStatus);
        Toggle(tames, Cfg.TameHome);

        for (int i = 0; i < Cfg.Animals.Count; i++)
        {
            AnimalDef def = Cfg.Animals[i];
            if (!def.Active)
            {
                continue;
            }

            PanelPage page = AddPage("an_" + def.Id, def.NameKey, "page_animal_intro", def.IconPrefab, true, null, null);
            page.Animal = def;
            page.Custom = def.Extra ? 2 : 3;

            // a wild thing switches off what only a tame one has, the values keep their places
            Func<bool> wildOff = () => def.AllowTame != null && !ShownBool(def.AllowTame);
            Func<bool> noFeed = () => wildOff() || !ShownBool(def.Feed);

            if (def.AllowTame != null)
            {
                Toggle(page, def.AllowTame);
            }
            Toggle(page, def.Feed).NoEffect = wildOff;
            PanelCard r = Number(page, def.FeedRange);
            r.NoEffect = noFeed;
            r.Example = () => Translation.T("an_ex_range", Cfg.Format(def.FeedRange, Shown(def.FeedRange)));

            // taming and eating speed first, then growth and eggs where the animal has them
            AnimalSpeedCard(page, def.TameSpeed, def, 2, true, wildOff);
            AnimalSpeedCard(page, def.FoodSpeed, def, 3, false, wildOff);
            if (def.GrowSpeed != null)
            {
                AnimalSpeedCard(page, def.GrowSpeed, def, 0, true, wildOff);
            }
            if (def.EggSpeed != null)
            {
                AnimalSpeedCard(page, def.EggSpeed, def, 1, true, wildOff);
            }

            if (def.CanBreed)
            {
                if (def.AllowBreed != null)
                {
                    Toggle(page, def.AllowBreed).NoEffect = wildOff;
                }
                if (def.BlockBreed != null)
                {
                    Toggle(page, def.BlockBreed).NoEffect = wildOff;
                }

                // blocked breeding switches off what only breeding uses
                Func<bool> breedOff = () => wildOff() || (def.BlockBreed != null && ShownBool(def.BlockBreed));
                Toggle(page, def.SkipPregnancy).NoEffect = breedOff;
                Toggle(page, def.NoCrowd).NoEffect = breedOff;
                Number(page, def.MaxServer).ZeroKey = "an_zero_off";
                page.Cards[page.Cards.Count - 1].NoEffect = breedOff;
                Number(page, def.MaxRange).ZeroKey = "an_zero_off";
                page.Cards[page.Cards.Count - 1].NoEffect = breedOff;
                Number(page, def.LimitRange).NoEffect = () => breedOff() || Mathf.Approximately(NumberOf(Shown(def.MaxRange)), 0f);
            }
        }

        // the page for what does not exist yet
        AddPage("an_add", "an_add_title", "an_add_intro", null, true, null, null).Custom = 1;
        BuildServerPages();
    }
}
