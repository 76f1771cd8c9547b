/*
 * Holds three performance presets as a table of per-setting values and turns it into lists of
 * setting/value pairs for a caller to apply; nothing here writes a setting. Changes gives one
 * column of the table, Defaults gives every setting in All that is off its default, and Current
 * matches effective values against the columns. Every comparison runs both sides through the
 * setting's Normalize before object.Equals. The table is built on first use and then cached.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace UltimateQOL
{
    // ---- presets + defaults ----
    internal static class PerfProfiles
    {
        // every performance setting, menu order — ALSO the DEFAULTS reset list
        internal static Setting[] All
        {
            // Builds a new array on every get; entries may be null, and Defaults skips those.
            get
            {
                return new Setting[]
                {
                    Cfg.PfOn, Cfg.PfSunShadow, Cfg.PfSmallShadows, Cfg.PfNatureShadow, Cfg.PfFireShadow,
                    Cfg.PfAutoLod, Cfg.PfLodTarget, Cfg.PfLodMin,
                    Cfg.PfGrassDist, Cfg.PfGrassDens, Cfg.PfAnimDist, Cfg.PfFireFx, Cfg.PfWeatherFx,
                    Cfg.PfSmoke, Cfg.PfDustC, Cfg.PfDustP, Cfg.PfDustFx,
                    Cfg.PfNoDamageText, Cfg.PfMinimapLight, Cfg.PfMemClean,
                    Cfg.PfCascades, Cfg.PfBuildShadow, Cfg.PfLightDist, Cfg.PfFlicker,
                    Cfg.PfSmallDraw, Cfg.PfTextures, Cfg.PfReflections, Cfg.PfWeatherNoCollide,
                    Cfg.PfFps, Cfg.PfFpsMs, Cfg.PfFpsSize, Cfg.PfFpsX, Cfg.PfFpsY, Cfg.PfFpsBg,
                    Cfg.PfFpsR, Cfg.PfFpsG, Cfg.PfFpsB, Cfg.PfHudR, Cfg.PfHudG, Cfg.PfHudB, Cfg.PfMistSize,
                    Cfg.PfHideSail, Cfg.PfPickList, Cfg.PfPickCorner, Cfg.PfPickSize, Cfg.PfPickSeconds,
                    Cfg.PfPickLines, Cfg.PfPickBg,
                    Cfg.PoStatusList, Cfg.PoStatusLayout, Cfg.PoClock, Cfg.PoFood, Cfg.PoSkills,
                    Cfg.PoBossHp, Cfg.PoEnemyHp, Cfg.PoVolume, Cfg.PoAutoEat,
                    Cfg.PfVoyageClean, Cfg.PfVoyageKm,
                    Cfg.PfVoices, Cfg.PfFarSounds, Cfg.PfStaticCheck, Cfg.PfFloatStep, Cfg.PfLightInv,
                    Cfg.PfStability, Cfg.PfCamClip, Cfg.PoComfort, Cfg.PfLadder,
                    Cfg.PfSplitMax, Cfg.PfSkipLogos, Cfg.PfJoinNotice, Cfg.PfLeaveNotice,
                    Cfg.PfMapIconLegend, Cfg.ViewBowOn, Cfg.ViewFpOn, Cfg.ViewFpKey, Cfg.ViewFarDist,
                };
            }
        }

        /// <summary>one profile as value changes (None → empty; the caller compares and applies)</summary>
        internal static List<KeyValuePair<Setting, object>> Changes(int profile)
        {
            List<KeyValuePair<Setting, object>> ch = new List<KeyValuePair<Setting, object>>();
            // Profile 0 (None) and any other number outside 1 to 3 give an empty list.
            if (profile < 1 || profile > 3) return ch;
            for (int i = 0; i < Rows.Length; i++)
            {
                Row r = Rows[i];
                // The column is the profile minus 1: profile 2 gives PfSunShadow 50 and PfCascades
                // 1. Every row is listed, including values already in effect.
                if (r.S != null) ch.Add(new KeyValuePair<Setting, object>(r.S, r.V[profile - 1]));
            }
            return ch;
        }

        /// <summary>DEFAULTS: every setting whose effective value isn't its built-in default</summary>
        internal static List<KeyValuePair<Setting, object>> Defaults()
        {
            List<KeyValuePair<Setting, object>> ch = new List<KeyValuePair<Setting, object>>();
            // All is evaluated again on each pass of this loop, since the property builds its
            // array on every get.
            for (int i = 0; i < All.Length; i++)
            {
                Setting s = All[i];
                // The pair carries the raw Default, not its normalized form.
                if (s != null && !object.Equals(s.Normalize(s.Effective), s.Normalize(s.Default)))
                    ch.Add(new KeyValuePair<Setting, object>(s, s.Default));
            }
            return ch;
        }

        /// <summary>0 = none of the 3,  1..3 = that profile,  -1 = a manual mix of all.</summary>
        internal static int Current()
        {
            // Only table rows count here; settings that appear only in All can differ without
            // changing the result.
            bool allDef = true;
            for (int i = 0; i < Rows.Length; i++)
                if (Rows[i].S != null && !object.Equals(Rows[i].S.Normalize(Rows[i].S.Effective),
                                                        Rows[i].S.Normalize(Rows[i].S.Default))) { allDef = false; break; }
            if (allDef) return 0;
            // Profiles are tried in order 1 to 3 and the first full match wins; a row with a null
            // setting matches anything.
            for (int p = 1; p <= 3; p++)
            {
                bool ok = true;
                for (int i = 0; i < Rows.Length; i++)
                    if (Rows[i].S != null && !object.Equals(Rows[i].S.Normalize(Rows[i].S.Effective),
                                                            Rows[i].S.Normalize(Rows[i].V[p - 1]))) { ok = false; break; }
                // ok stays true only when every non-null row equals that column after Normalize.
                if (ok) return p;
            }
            // Some row differs from its default and no column matches all rows.
            return -1;
        }

        /// <summary>
        /// S is the setting, and V holds its three values in column order.
        /// </summary>
        private struct Row { internal Setting S; internal object[] V; }
        private static Row[] _rows;
        private static Row[] Rows
        {
            get
            {
                // The setting references are captured from Cfg on first use and reused after that.
                if (_rows != null) return _rows;
                // setting,  Balanced      Performance    Ultimate/potato
                _rows = new[]
                {
                    R(Cfg.PfOn,            true,  true,  true),
                    R(Cfg.PfSunShadow,     80,    50,    30),
                    R(Cfg.PfSmallShadows,  true,  true,  true),
                    R(Cfg.PfNatureShadow,  100,   60,    35),
                    R(Cfg.PfFireShadow,    30,    20,    12),
                    R(Cfg.PfAutoLod,       true,  true,  true),
                    R(Cfg.PfLodTarget,     0,     0,     0),
                    R(Cfg.PfLodMin,        60,    45,    30),
                    R(Cfg.PfGrassDist,     85,    65,    45),
                    R(Cfg.PfGrassDens,     85,    65,    40),
                    R(Cfg.PfAnimDist,      80,    50,    30),
                    R(Cfg.PfFireFx,        75,    50,    25),
                    R(Cfg.PfWeatherFx,     75,    50,    30),
                    R(Cfg.PfSmoke,         false, true,  true),
                    R(Cfg.PfDustC,         true,  true,  true),
                    R(Cfg.PfDustP,         false, true,  true),
                    R(Cfg.PfDustFx,        false, true,  true),
                    R(Cfg.PfNoDamageText,  false, false, true),
                    R(Cfg.PfMinimapLight,  true,  true,  true),
                    R(Cfg.PfMemClean,      true,  true,  true),
                    R(Cfg.PfCascades,      0,     1,     2),
                    R(Cfg.PfBuildShadow,   80,    60,    40),
                    R(Cfg.PfLightDist,     100,   85,    70),
                    R(Cfg.PfFlicker,       30,    25,    15),
                    R(Cfg.PfSmallDraw,     0,    80,    50),
                    R(Cfg.PfTextures,      0,     0,     1),
                    R(Cfg.PfReflections,   true,  true,  true),
                    R(Cfg.PfWeatherNoCollide, false, true, true),
                    R(Cfg.PfMistSize,      false, true,  true),
                };
                return _rows;
            }
        }

        /// <summary>
        /// Packs the three values in column order Balanced, Performance, Ultimate. The values are
        /// boxed as written, so an int row stays int and a bool row stays bool.
        /// </summary>
        private static Row R(Setting s, object a, object b, object c) { return new Row { S = s, V = new[] { a, b, c } }; }
    }
}
