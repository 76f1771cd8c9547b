/*
 * Reads and writes the game's graphics settings state through GraphicsSettingsManager.Instance,
 * and applies or undoes three performance profiles on it. Reads go through Read, which keeps one
 * fetched state in _state for half a second; each successful Save sets _readAt to -1 so the next
 * read fetches again. Setters take the cached state, change one value and save it. ApplyProfile
 * first snapshots the heaviest profile's settings into the PfGameSnap config string, once, and
 * then lowers the shown ones; Restore parses that string back, saves, and clears it. When not
 * Ready, getters return false or 0 and setters return false.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    // The game's own graphics settings, the same ones the options menu uses
    // (`GraphicsSettingsState`, saved by GraphicsSettingsManager.SaveAndApplyGraphicsSettingsCustom).
    internal static class PerfGame
    {
        internal static readonly GraphicsSettingBool[] Bools = new GraphicsSettingBool[]
        {
            GraphicsSettingBool.ParticleLighting,
            GraphicsSettingBool.LowerLightDistance,
            GraphicsSettingBool.LodBias,
            GraphicsSettingBool.HighQualityInterior,
            GraphicsSettingBool.AdvancedCascades,
            GraphicsSettingBool.AdvancedCascadesDist,
            GraphicsSettingBool.ScaleSmallShadows,
            GraphicsSettingBool.DisablePlayerReflections,
            GraphicsSettingBool.FreeCameraShadow,
        };

        internal static readonly GraphicsSettingInt[] Ints = new GraphicsSettingInt[]
        {
            GraphicsSettingInt.Resolution,
            GraphicsSettingInt.ViewDist,
            GraphicsSettingInt.TerrainLodDist,
            GraphicsSettingInt.GrassDist,
            GraphicsSettingInt.GrassDensity,
            GraphicsSettingInt.FieldOfView,
            GraphicsSettingInt.DistantLightFading,
            GraphicsSettingInt.DistantLightDist,
            GraphicsSettingInt.ShadowQuality,
        };

        /// <summary>
        /// False on a headless run or while the manager instance is null; Read, Shown and Matches
        /// all test it first.
        /// </summary>
        internal static bool Ready
        {
            get { return !PerfSystem.Headless && M != null; }
        }

        /// <summary>The game's use of the setting — it must stay untouched when false.</summary>
        internal static bool Shown(GraphicsSettingBool b)
        {
            // An exception from the game's check counts as not shown.
            try { return Ready && b.IsShownToUser(); }
            catch { return false; }
        }

        internal static bool Shown(GraphicsSettingInt s)
        {
            try { return Ready && s.IsShownToUser(); }
            catch { return false; }
        }

        private static bool Read()
        {
            if (!Ready) return false;
            float now = Time.unscaledTime;
            // Example: a fetch at 10.0 s serves calls made before 10.5 s, and a call at 10.6 s
            // fetches again. A _readAt of -1 always forces a fetch.
            if (_readAt >= 0f && now - _readAt < 0.5f) return true; // one read serves a short while
            _state = M.GetCurrentSettingsWithCurrentPresetApplied(false, false);
            _readAt = now;
            return true;
        }

        internal static bool Get(GraphicsSettingBool b)
        {
            // Short-circuits to false when no state can be read; the int overload returns 0 then.
            return Read() && _state.GetValue(b);
        }

        internal static int Get(GraphicsSettingInt s)
        {
            return Read() ? _state.GetValue(s) : 0;
        }

        /// <summary>inclusive value range, already good for a spinner / a config bound.</summary>
        internal static void Range(GraphicsSettingInt s, out int min, out int max)
        {
            // Both stay 0 if GetRange throws. Set reads that as no range, and the profile code
            // reads it as a lowest value of 0.
            min = 0;
            max = 0;
            try
            {
                RangeIntInclusive r = s.GetRange();
                min = r.m_minValue;
                max = r.m_maxValue;
            }
            catch { }
        }

        internal static string Name(GraphicsSettingBool b)
        {
            // Falls back to the enum member name if localizing throws.
            try { return GameAccess.Localize(b.ToDisplayName()); } catch { return b.ToString(); }
        }

        internal static string Name(GraphicsSettingInt s)
        {
            try { return GameAccess.Localize(s.ToDisplayName()); } catch { return s.ToString(); }
        }

        internal static bool Set(GraphicsSettingBool b, bool v)
        {
            if (!Read()) return false;
            GraphicsSettingsState s = _state;
            s.SetValue(b, v);
            return Save(s);
        }

        internal static bool Set(GraphicsSettingInt i, int v)
        {
            if (!Read()) return false;
            int lo, hi;
            Range(i, out lo, out hi);
            // Clamped only when a real range exists: with a range of 0 to 4, 7 becomes 4. With a
            // failed lookup (0, 0), the value passes through unchanged.
            if (hi > lo) v = Mathf.Clamp(v, lo, hi);
            GraphicsSettingsState s = _state;
            s.SetValue(i, v);
            return Save(s);
        }

        /// <summary>writes + applies + saves to the custom preset. False when the game
        /// refuses.</summary>
        private static bool Save(GraphicsSettingsState s)
        {
            try
            {
                // Resetting _readAt makes the next Read fetch the state from the game instead of
                // reusing the cached one.
                M.SaveAndApplyGraphicsSettingsCustom(ref s);
                _readAt = -1f;
                return true;
            }
            catch (Exception e)
            {
                // A refusal only logs a warning and returns false; the cache stays as it was.
                Plugin.Warn("Performance: the game's graphics options could not be changed: " + e.Message);
                return false;
            }
        }

        private static GraphicsSettingsState _state;
        private static float _readAt = -1f;

        private static GraphicsSettingsManager M { get { return GraphicsSettingsManager.Instance; } }

        /// <summary>
        /// Target bool in every profile: on for LowerLightDistance and DisablePlayerReflections,
        /// off for the rest. So profiles 2 and 3 turn LowerLightDistance on, not off.
        /// </summary>
        private static bool ProfileValue(GraphicsSettingBool b)
        {
            return b == GraphicsSettingBool.LowerLightDistance
                || b == GraphicsSettingBool.DisablePlayerReflections;
        }

        /// <summary>the bool half of each profile, in profile order 1..3 — off, except the
        /// ones for which ProfileValue gives on.</summary>
        private static readonly GraphicsSettingBool[][] OffByProfile = new GraphicsSettingBool[][]
        {
            new GraphicsSettingBool[0],
            new[] { GraphicsSettingBool.HighQualityInterior, GraphicsSettingBool.AdvancedCascades,
                    GraphicsSettingBool.AdvancedCascadesDist },
            new[] { GraphicsSettingBool.HighQualityInterior, GraphicsSettingBool.AdvancedCascades,
                    GraphicsSettingBool.AdvancedCascadesDist, GraphicsSettingBool.ScaleSmallShadows,
                    GraphicsSettingBool.LowerLightDistance },
            new[] { GraphicsSettingBool.HighQualityInterior, GraphicsSettingBool.AdvancedCascades,
                    GraphicsSettingBool.AdvancedCascadesDist, GraphicsSettingBool.ScaleSmallShadows,
                    GraphicsSettingBool.LowerLightDistance, GraphicsSettingBool.LodBias,
                    GraphicsSettingBool.DisablePlayerReflections, GraphicsSettingBool.ParticleLighting },
        };

        /// <summary>the "lowest" values of a profile, same shape as OffByProfile.</summary>
        private static readonly GraphicsSettingInt[][] LowestByProfile = new GraphicsSettingInt[][]
        {
            new GraphicsSettingInt[0],
            new GraphicsSettingInt[0],
            new[] { GraphicsSettingInt.DistantLightFading },
            new[] { GraphicsSettingInt.DistantLightFading, GraphicsSettingInt.FieldOfView,
                    GraphicsSettingInt.DistantLightDist },
        };

        /// <summary>true when no shown setting of the profile differs from what it would set.</summary>
        internal static bool Matches(int profile)
        {
            // Outside 1 to 3, or without the game's settings, there is nothing to compare, so it
            // reports a match.
            if (!Ready || profile < 1 || profile > 3) return true;
            try
            {
                // The tables are indexed by the profile number itself, so entry 0 stays empty and
                // profiles 1 to 3 read entries 1 to 3.
                GraphicsSettingBool[] off = OffByProfile[profile];
                for (int i = 0; i < off.Length; i++)
                    if (Shown(off[i]) && Get(off[i]) != ProfileValue(off[i])) return false;
                GraphicsSettingInt[] low = LowestByProfile[profile];
                for (int i = 0; i < low.Length; i++)
                    if (Shown(low[i]))
                    {
                        int mn, mx;
                        Range(low[i], out mn, out mx);
                        // Lowest means the range minimum, which is 0 when the range lookup fails.
                        if (Get(low[i]) != mn) return false;
                    }
            }
            catch { }
            return true; // nothing provably differs — never claim a change that can't be checked
        }

        /// <summary>writes the profile's game options off/lowest, snapshotting the previous
        /// values first so DEFAULTS can give them back. Only shown settings are touched, and
        /// nothing is saved when nothing changed.</summary>
        internal static void ApplyProfile(int profile)
        {
            // Read runs first so _state is current for both the snapshot and the changes.
            if (!Read() || profile < 1 || profile > 3) return;
            try
            {
                // Stores the profile-3 lists whatever the profile, and only while no snapshot
                // exists. So going from profile 1 to profile 3 still keeps the values from before
                // profile 1.
                Snapshot();
                GraphicsSettingsState s = _state;
                // Set on the first real change; without one, nothing is saved.
                bool any = false;
                GraphicsSettingBool[] off = OffByProfile[profile];
                for (int i = 0; i < off.Length; i++)
                    if (Shown(off[i]) && s.GetValue(off[i]) != ProfileValue(off[i]))
                    {
                        s.SetValue(off[i], ProfileValue(off[i]));
                        any = true;
                    }
                GraphicsSettingInt[] low = LowestByProfile[profile];
                for (int i = 0; i < low.Length; i++)
                    if (Shown(low[i]))
                    {
                        int mn, mx;
                        Range(low[i], out mn, out mx);
                        if (s.GetValue(low[i]) != mn)
                        {
                            s.SetValue(low[i], mn);
                            any = true;
                        }
                    }
                // Save's result is not checked here; a refusal is logged inside Save.
                if (any) Save(s);
            }
            catch (Exception e)
            {
                Plugin.Warn("Performance: profile on the game's options failed: " + e.Message);
            }
        }

        /// <summary>remembers what the game options looked like before a profile touched them —
        /// once, while no snapshot is stored. Stored as
        /// "b&lt;bool id&gt;=0/1;i&lt;int id&gt;=value;".</summary>
        private static void Snapshot()
        {
            // Keeps the earliest snapshot: a stored non-empty string is never overwritten here,
            // and a missing config entry disables the snapshot.
            if (Cfg.PfGameSnap == null || !string.IsNullOrEmpty(Cfg.PfGameSnap.Value)) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
            // Records every setting a profile can touch, shown or not, with enum values written as
            // invariant integers.
            GraphicsSettingBool[] off = OffByProfile[3];
            for (int i = 0; i < off.Length; i++)
                sb.Append('b').Append(((int)off[i]).ToString(CultureInfo.InvariantCulture))
                  .Append('=').Append(_state.GetValue(off[i]) ? '1' : '0').Append(';');
            GraphicsSettingInt[] low = LowestByProfile[3];
            for (int i = 0; i < low.Length; i++)
                sb.Append('i').Append(((int)low[i]).ToString(CultureInfo.InvariantCulture))
                  .Append('=').Append(_state.GetValue(low[i]).ToString(CultureInfo.InvariantCulture)).Append(';');
            Cfg.PfGameSnap.Entry.BoxedValue = sb.ToString();
        }

        /// <summary>DEFAULTS: hands the profile's game options back as they were before it.</summary>
        internal static void Restore()
        {
            if (Cfg.PfGameSnap == null) return;
            string snap = Cfg.PfGameSnap.Value;
            // No stored snapshot means nothing to give back, and the string is left untouched.
            if (string.IsNullOrEmpty(snap)) return;
            try
            {
                if (Read())
                {
                    GraphicsSettingsState s = _state;
                    // The trailing ';' yields an empty last piece, which the length check skips.
                    string[] parts = snap.Split(new[] { ';' });
                    for (int k = 0; k < parts.Length; k++)
                    {
                        string p = parts[k];
                        int eq = p.IndexOf('=');
                        int id, raw;
                        // Parsing example: "b5=1" has '=' at index 2, id 5 from the text between
                        // the prefix and '=', and raw 1, so the bool is set true. Pieces shorter
                        // than 3 characters, or with '=' before index 2, are skipped.
                        if (p.Length < 3 || eq < 2
                            || !int.TryParse(p.Substring(1, eq - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                            || !int.TryParse(p.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) continue;
                        // Ids not defined in the current enums, and unknown prefixes, are ignored
                        // instead of written.
                        if (p[0] == 'b' && Enum.IsDefined(typeof(GraphicsSettingBool), (GraphicsSettingBool)id))
                            s.SetValue((GraphicsSettingBool)id, raw != 0);
                        else if (p[0] == 'i' && Enum.IsDefined(typeof(GraphicsSettingInt), (GraphicsSettingInt)id))
                            s.SetValue((GraphicsSettingInt)id, raw);
                    }
                    // Saved even when no piece applied, and Save's result is not checked.
                    Save(s);
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Performance: the game's options could not be given back: " + e.Message);
            }
            Cfg.PfGameSnap.Entry.BoxedValue = ""; // also on a failed attempt — never a second guess
        }
    }
}
