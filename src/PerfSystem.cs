/*
 * Runs a set of optional graphics reductions from one call, Frame, which measures the frame rate
 * every half second and then runs each section in order. Each section reads its settings through B
 * and I, which report "off" whenever the master switch is off or there is no graphics device. So
 * turning the master switch off sends every section down its restore path on the next step.
 * Sections that change a game value remember both the game's own value and the value they last
 * wrote; if the live value no longer matches what was written, the live value becomes the new
 * baseline. A section that throws is skipped from then on. The Harmony patches at the end remove
 * dust prefabs from an effect list for the length of one call, and pass newly woken fireplaces to
 * the particle scaling.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL;

/// <summary>
/// All state is static, so the remembered originals persist until the section that owns them clears
/// them or sees that the object it changed has been replaced.
/// </summary>
internal static class PerfSystem
{
    /// <summary>
    /// True when Unity runs with the null graphics device. Frame then returns at once, and Active
    /// is false, so every setting reads as off.
    /// </summary>
    internal static readonly bool Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    /// <summary>
    /// -1 until the first step, which only records a baseline frame count and time without
    /// computing a rate.
    /// </summary>
    private static int _lastFrame = -1;
    private static float _lastTime;
    /// <summary>
    /// Unscaled time of the next measuring step; steps are at least half a second apart.
    /// </summary>
    private static float _nextStep;

    /// <summary>
    /// Starting values until the first real measurement. Afterwards they are averages over one
    /// step, e.g. 30 frames in 0.5 s gives Fps 60 and FrameMs 16.67.
    /// </summary>
    internal static float Fps = 60f;
    internal static float FrameMs = 16.7f;

    /// <summary>
    /// Goes up by one on every half-second step, including the first step, which only records a
    /// baseline.
    /// </summary>
    internal static int Sample;

    /// <summary>
    /// Index i here matches PartNames[i] and Failed[i]; all three arrays have 13 entries and must
    /// stay in step. The run order is the order of this list.
    /// </summary>
    private static readonly Action[] Parts =
    {
        SunShadow,
        SunLayers,
        FireShadows,
        Lod,
        Grass,
        Animations,
        Particles,
        Cascades,
        Textures,
        Lights,
        SmallDraw,
        Reflections,
        Flicker,
    };

    /// <summary>
    /// Used only in the warning when the section at the same index throws.
    /// </summary>
    private static readonly string[] PartNames =
    {
        "sun shadows",
        "shadow layers",
        "fire light shadows",
        "automatic detail",
        "grass",
        "creature animations",
        "fire and weather particles",
        "shadow cascades",
        "texture quality",
        "light distance",
        "small object distance",
        "reflections",
        "light flicker",
    };

    /// <summary>
    /// Once a flag is set it is never cleared anywhere in this class, so a failed section stays off
    /// for the rest of the session.
    /// </summary>
    private static readonly bool[] Failed = new bool[13];

    /// <summary>
    /// The master switch: off on a device without graphics, when the setting is missing, or when
    /// the setting is false.
    /// </summary>
    internal static bool Active => !Headless && Cfg.PfOn != null && Cfg.PfOn.Value;

    /// <summary>
    /// True only when the setting exists, is switched on, and Active holds; a missing setting
    /// counts as off.
    /// </summary>
    private static bool B(BoolSetting s) => s != null && s.Value && Active;

    /// <summary>
    /// Returns the given "off" value when the setting is missing or Active is false, otherwise the
    /// raw setting. For example, I(Cfg.PfGrassDist, 100) gives 100, meaning unchanged, while the
    /// feature is off.
    /// </summary>
    private static int I(IntSetting s, int off) => s == null || !Active ? off : s.Value;

    internal static bool HideSmoke => B(Cfg.PfSmoke);

    /// <summary>
    /// DustCreature and DustPlayer are read by PerfStepDustPatch, DustFx by PerfImpactDustPatch,
    /// each together with a server-side switch.
    /// </summary>
    internal static bool DustCreature => B(Cfg.PfDustC);

    internal static bool DustPlayer => B(Cfg.PfDustP);

    internal static bool DustFx => B(Cfg.PfDustFx);

    internal static bool NoDamageText => B(Cfg.PfNoDamageText);

    internal static bool MinimapLight => B(Cfg.PfMinimapLight);

    internal static bool MemClean => B(Cfg.PfMemClean);

    /// <summary>
    /// The player's limit in meters for fire light shadows; 0 means no limit of the player's own.
    /// </summary>
    internal static int FireShadow => I(Cfg.PfFireShadow, 0);

    /// <summary>
    /// A dust effect is known by its prefab's name, so sounds and other effects stay.
    /// </summary>
    internal static bool IsDust(GameObject prefab) => prefab != null && prefab.name.IndexOf("dust", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The half-second gate means each section runs at most twice a second, not every frame.
    /// </summary>
    internal static void Frame()
    {
        if (Headless)
        {
            return;
        }

        // This comes before the gate so CamPos follows the camera every frame while flicker
        // limiting is on. FlickerD2 itself changes only on steps.
        if (FlickerD2 > 0f)
        {
            var cam = Utils.GetMainCamera();
            if (cam != null)
            {
                CamPos = cam.transform.position;
            }
        }

        // Unscaled time, so pausing or a changed time scale does not distort the measured rate.
        var now = Time.unscaledTime;
        if (now < _nextStep)
        {
            return;
        }

        _nextStep = now + 0.5f;

        var fc = Time.frameCount;
        // A rate needs a previous sample, and time and frames must both have moved on; this also
        // avoids a division by zero.
        if (_lastFrame >= 0 && now > _lastTime && fc > _lastFrame)
        {
            var secs = now - _lastTime;
            var frames = fc - _lastFrame;
            Fps = frames / secs;
            FrameMs = secs * 1000f / frames;
        }

        // The new baseline is recorded even when no rate was computed, so the next step measures a
        // clean interval.
        _lastFrame = fc;
        _lastTime = now;
        Sample++;

        // One failing section must not stop the rest.
        for (var i = 0; i < Parts.Length; i++)
        {
            // A failed section is never retried.
            if (Failed[i])
            {
                continue;
            }

            try
            {
                Parts[i]();
            }
            catch (Exception e)
            {
                // Marked before logging, so each section warns at most once.
                Failed[i] = true;
                Plugin.Warn("Performance (" + PartNames[i] + ") stopped: " + e.Message);
            }
        }
    }

    // If the game retunes the distance, its value is saved instead of whatever this wrote last,
    // and restored when the feature turns off.
    private static float _shadowGame = -1f;
    /// <summary>
    /// -1 means this section has not written shadowDistance; otherwise it holds the value written
    /// last.
    /// </summary>
    private static float _shadowSet = -1f;

    /// <summary>
    /// Lowers the quality shadow distance to the setting, never above the game's value. Example:
    /// game 100 and setting 40 gives 40; setting 150 keeps 100.
    /// </summary>
    private static void SunShadow()
    {
        var want = I(Cfg.PfSunShadow, 0);
        var cur = QualitySettings.shadowDistance;

        // A difference of more than 0.01 from what was written means something else changed the
        // value.
        if (_shadowSet >= 0f && Mathf.Abs(cur - _shadowSet) > 0.01f)
        {
            _shadowGame = cur;
            _shadowSet = -1f;
        }

        // A setting of 0 or below, including any inactive state, puts back the saved game value,
        // but only if this section had written one.
        if (want <= 0)
        {
            if (_shadowSet >= 0f)
            {
                QualitySettings.shadowDistance = _shadowGame;
                _shadowSet = -1f;
            }

            return;
        }

        // The baseline is taken only while nothing of ours is applied, so the capped value is
        // never saved as the game's own.
        if (_shadowSet < 0f)
        {
            _shadowGame = cur;
        }

        var v = Mathf.Min(_shadowGame, want);
        // Writes only when the target value moved, so an unchanged game value is not written every
        // step.
        if (_shadowSet < 0f || Mathf.Abs(v - _shadowSet) > 0.01f)
        {
            QualitySettings.shadowDistance = v;
            _shadowSet = v;
        }
    }

    // The server's distance and the player's own both limit fire lights' shadows, so the shorter one
    // is used. The game's own distance of each light is kept and given back when both are 0.
    private static readonly Dictionary<LightLod, float> FireShadowOrig = new Dictionary<LightLod, float>();
    /// <summary>
    /// The limit applied in the last full pass. It is 0 after a restore, so a new non-zero limit
    /// forces a pass.
    /// </summary>
    private static int _fireShadowSet;
    /// <summary>
    /// Unscaled time at which the next full pass is due, even if the limit has not changed.
    /// </summary>
    private static float _fireShadowFull;

    /// <summary>
    /// The limit is the player's value or the server's, whichever is shorter among those above 0.
    /// Example: player 30 and server 20 gives 20; player 0 and server 20 gives 20; server 0 and
    /// player 30 gives 30.
    /// </summary>
    private static void FireShadows()
    {
        var d = FireShadow;
        var server = Cfg.FireShadowDist != null ? Cfg.FireShadowDist.Value : 0;
        if (server > 0 && (d <= 0 || server < d))
        {
            d = server;
        }

        // With no limit from either side, every tracked light gets its saved distance back and
        // tracking starts fresh.
        if (d <= 0)
        {
            foreach (var kv in FireShadowOrig)
            {
                if (kv.Key != null)
                {
                    kv.Key.m_shadowDistance = kv.Value;
                }
            }

            FireShadowOrig.Clear();
            _fireShadowSet = 0;
            return;
        }

        // m_lights is read as a static field of LightLod and cached once; Lights uses the same
        // cached set.
        if (_lightSet == null && LightsField != null)
        {
            _lightSet = LightsField.GetValue(null) as HashSet<LightLod>;
        }

        var now = Time.unscaledTime;
        // A fire lit later is found by the pass every 5 seconds.
        if (_lightSet == null || (d == _fireShadowSet && now < _fireShadowFull))
        {
            return;
        }

        _fireShadowSet = d;
        _fireShadowFull = now + 5f;
        foreach (var l in _lightSet)
        {
            // Only lights that have a Fireplace among their parents are limited.
            if (l == null || l.GetComponentInParent<Fireplace>() == null)
            {
                continue;
            }

            // The distance is saved the first time a light is seen. Later passes scale from that
            // saved value, not from the value this pass already changed.
            if (!FireShadowOrig.TryGetValue(l, out var orig))
            {
                orig = l.m_shadowDistance;
                FireShadowOrig[l] = orig;
            }

            // This only lowers the distance: a light of 10 m with a limit of 30 keeps 10.
            l.m_shadowDistance = Mathf.Min(orig, d);
        }

        // Lights come and go with their structures, so destroyed ones are dropped on each pass.
        DeadLights.Clear();
        // Unity objects that have been destroyed compare equal to null, which is how dead keys are
        // found here.
        foreach (var kv in FireShadowOrig)
        {
            if (kv.Key == null)
            {
                DeadLights.Add(kv.Key);
            }
        }

        for (var i = 0; i < DeadLights.Count; i++)
        {
            FireShadowOrig.Remove(DeadLights[i]);
        }

        DeadLights.Clear();
    }

    /// <summary>
    /// Layer names whose shadows stop at SmallDistance when the small-shadows switch is on. A name
    /// unknown to the project is skipped by Cap.
    /// </summary>
    private static readonly string[] SmallLayers = { "item", "Default_small", "piece_nonsolid" };
    /// <summary>
    /// The directional light's 32 per-layer shadow cull distances as they were before the first
    /// change, or null when nothing is applied.
    /// </summary>
    private static float[] _sunOrig;
    private static Light _sun;
    /// <summary>
    /// Encodes the settings applied last; -1 forces a recompute.
    /// </summary>
    private static int _layersKey = -1;

    /// <summary>
    /// Shadow distance in meters for the small layers.
    /// </summary>
    private const float SmallDistance = 12f;

    /// <summary>
    /// Limits the shadow cull distance per layer on the environment's directional light. Example
    /// key: small on, nature 50, build 0 gives 1 + 100 + 0 = 101.
    /// </summary>
    private static void SunLayers()
    {
        var small = B(Cfg.PfSmallShadows);
        var nature = I(Cfg.PfNatureShadow, 0);
        var build = I(Cfg.PfBuildShadow, 0);
        // Recompute even when all is off: when those switches are flipped off, this restores.
        var key = (small ? 1 : 0) + nature * 2 + build * 1000;

        var env = EnvMan.instance;
        var dir = env != null ? env.m_dirLight : null;

        // When the light object changes, the old light gets its saved distances back and the new
        // one starts with nothing saved.
        if (!ReferenceEquals(dir, _sun))
        {
            if (_sun != null && _sunOrig != null)
            {
                _sun.layerShadowCullDistances = _sunOrig;
            }

            _sun = dir;
            _sunOrig = null;
            _layersKey = -1;
        }

        if (dir == null || key == _layersKey)
        {
            return;
        }

        _layersKey = key;

        // All three settings off: the saved distances go back, and the next change takes a fresh
        // copy.
        if (key == 0)
        {
            if (_sunOrig != null)
            {
                dir.layerShadowCullDistances = _sunOrig;
            }

            _sunOrig = null;
            return;
        }

        // Anything other than a 32-entry array is replaced by zeros, which Cap treats as layers
        // without a limit of their own.
        if (_sunOrig == null)
        {
            var cur = dir.layerShadowCullDistances;
            _sunOrig = cur != null && cur.Length == 32 ? (float[])cur.Clone() : new float[32];
        }

        // Working on a copy keeps _sunOrig unchanged, so each recompute starts from the original
        // and not from earlier caps.
        var v = (float[])_sunOrig.Clone();

        if (small)
        {
            for (var i = 0; i < SmallLayers.Length; i++)
            {
                Cap(v, SmallLayers[i], SmallDistance);
            }
        }

        if (nature > 0)
        {
            Cap(v, "static_solid", nature);
        }

        if (build > 0)
        {
            Cap(v, "piece", build);
        }

        dir.layerShadowCullDistances = v;
    }

    /// <summary>
    /// Sets a layer's distance to the lower of its current value and d; 0 counts as no limit.
    /// Example: d 12 with 0 gives 12, with 8 keeps 8, with 50 gives 12.
    /// </summary>
    private static void Cap(float[] a, string layer, float d)
    {
        var i = LayerMask.NameToLayer(layer);
        if (i < 0 || i >= a.Length)
        {
            return;
        }

        a[i] = a[i] > 0f ? Mathf.Min(a[i], d) : d;
    }

    // Lowers the bias in 20 percent steps while the frame rate stays below the target and raises
    // it slowly again; during a teleport it drops to the floor and is held there for a while.
    private static float _lodGame = -1f;
    /// <summary>
    /// -1 means this section has not written lodBias; otherwise it holds the value written last.
    /// </summary>
    private static float _lodSet = -1f;
    /// <summary>
    /// The working bias, moved by steps and clamped between the floor and the game's value.
    /// </summary>
    private static float _lodNow;
    /// <summary>
    /// Until this unscaled time the bias may not rise again, which keeps it low just after a
    /// teleport.
    /// </summary>
    private static float _lodHold;
    /// <summary>
    /// Consecutive slow steps; with _high, this counts how many half-second steps in a row were
    /// outside the target band.
    /// </summary>
    private static int _low;
    private static int _high;
    /// <summary>
    /// Next time Target may read the refresh rate again; _target holds the last result, 60 by
    /// default.
    /// </summary>
    private static float _targetAt;
    private static float _target = 60f;

    /// <summary>
    /// Because steps come every half second, a drop needs two slow steps in a row (about 1 s) and a
    /// rise needs four fast steps (about 2 s). Example: game bias 2 with a 50 percent minimum gives
    /// a floor of 1; three drops give 1.6, 1.28, 1.024, and the next clamps to 1.
    /// </summary>
    private static void Lod()
    {
        var on = B(Cfg.PfAutoLod);
        var cur = QualitySettings.lodBias;
        if (_lodSet >= 0f && Mathf.Abs(cur - _lodSet) > 0.001f)
        {
            _lodGame = cur;
            _lodSet = -1f;
        }

        if (!on)
        {
            if (_lodSet >= 0f)
            {
                QualitySettings.lodBias = _lodGame;
                _lodSet = -1f;
            }

            return;
        }

        // On first use, or after an outside change, the current bias becomes both the baseline and
        // the starting point, and the counters reset.
        if (_lodSet < 0f)
        {
            _lodGame = cur;
            _lodNow = cur;
            _low = _high = 0;
        }

        // The minimum is PfLodMin percent of the game's bias, clamped to 20 to 100 percent and
        // never below 0.1. Example: bias 2 at 40 percent gives 0.8.
        var floor = Mathf.Max(0.1f, _lodGame * Mathf.Clamp(Cfg.PfLodMin.Value, 20, 100) * 0.01f);
        var p = Player.m_localPlayer;
        var now = Time.unscaledTime;

        // A teleport drops the bias straight to the floor and blocks any rise for 3 seconds.
        if (p != null && p.IsTeleporting())
        {
            _lodNow = floor;
            _lodHold = now + 3f;
            _low = _high = 0;
        }
        else if (p != null && Application.isFocused)
        {
            // Measuring happens only while a local player exists and the window has focus;
            // otherwise the counters keep their values.
            var target = Target();
            // Slow means below 85 percent of the target. At a target of 60 that is under 51 fps;
            // fast means over 57.
            if (Fps < target * 0.85f)
            {
                _high = 0;
                if (++_low >= 2)
                {
                    _lodNow *= 0.8f;
                    _low = 0;
                }
            }
            else if (Fps > target * 0.95f && now > _lodHold)
            {
                // Rising also waits until the hold after a teleport has ended.
                _low = 0;
                if (++_high >= 4)
                {
                    _lodNow *= 1.15f;
                    _high = 0;
                }
            }
            else
            {
                // Inside the 85 to 95 percent band both counters reset, so only steps in a row
                // count.
                _low = _high = 0;
            }
        }

        // The bias is never raised above the game's own value.
        _lodNow = Mathf.Clamp(_lodNow, floor, _lodGame);

        // A difference of more than 0.001 from the last written value triggers a write.
        if (_lodSet < 0f || Mathf.Abs(_lodNow - _lodSet) > 0.001f)
        {
            QualitySettings.lodBias = _lodNow;
            _lodSet = _lodNow;
        }
    }

    /// <summary>
    /// A configured target of 30 or more wins. Otherwise the refresh rate from the game's graphics
    /// settings (30 to 360) is used, then the screen's refresh ratio (30 to 500), then 60. The
    /// lookup is repeated at most every 5 seconds.
    /// </summary>
    private static float Target()
    {
        var set = Cfg.PfLodTarget != null ? Cfg.PfLodTarget.Value : 0;
        if (set >= 30)
        {
            return set;
        }

        var now = Time.unscaledTime;
        if (now < _targetAt)
        {
            return _target;
        }

        _targetAt = now + 5f;
        var got = 0f;
        try
        {
            var mgr = GraphicsSettingsManager.Instance;
            if (mgr != null)
            {
                var st = mgr.GetCurrentSettingsWithCurrentPresetApplied(false, false);
                var v = st.GetValue(GraphicsSettingInt.ScreenRefreshRate);
                if (v >= 30 && v <= 360)
                {
                    got = v;
                }
            }
        }
        catch
        {
        }

        if (got <= 0f)
        {
            try
            {
                var r = Screen.currentResolution.refreshRateRatio;
                // A denominator of 0 would make the ratio undefined, so such a ratio is ignored.
                if (r.denominator != 0)
                {
                    var v = (float)r.numerator / r.denominator;
                    if (v >= 30f && v <= 500f)
                    {
                        got = v;
                    }
                }
            }
            catch
            {
            }
        }

        _target = got > 0f ? got : 60f;
        return _target;
    }

    // The player's own value is stored and scaled, so it comes back on untouched.
    private static ClutterSystem _clutter;
    /// <summary>
    /// The game's distance and amount, taken when a clutter system instance is first seen. Settings
    /// are always applied as percentages of these.
    /// </summary>
    private static float _grassDist;
    private static float _grassAmount;
    /// <summary>
    /// Encodes the percentages applied last, e.g. distance 50 and density 100 give 50100; -1 forces
    /// an apply.
    /// </summary>
    private static int _grassKey = -1;

    private static void Grass()
    {
        var c = ClutterSystem.instance;
        var dist = I(Cfg.PfGrassDist, 100);
        var dens = I(Cfg.PfGrassDens, 100);
        var key = dist * 1000 + dens;

        // A new or vanished clutter system resets the key, and a new one has its values saved
        // before any change.
        if (!ReferenceEquals(c, _clutter))
        {
            _clutter = c;
            _grassKey = -1;
            if (c != null)
            {
                _grassDist = c.m_distance;
                _grassAmount = c.m_amountScale;
            }
        }

        if (c == null || key == _grassKey)
        {
            return;
        }

        _grassKey = key;
        var d = _grassDist * dist * 0.01f;
        var a = _grassAmount * dens * 0.01f;
        // When the values already match, nothing is written and the clutter is left as it is.
        if (Mathf.Approximately(c.m_distance, d) && Mathf.Approximately(c.m_amountScale, a))
        {
            return;
        }

        c.m_distance = d;
        c.m_amountScale = a;
        c.ClearAll();
    }

    /// <summary>
    /// Each character's animator is read through this private field as a Behaviour, so it can be
    /// enabled and disabled.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");
    /// <summary>
    /// Animator to its culling mode before this code changed it; null when the mode could not be
    /// read or set.
    /// </summary>
    private static readonly Dictionary<Behaviour, object> CullOrig = new Dictionary<Behaviour, object>();
    /// <summary>
    /// Only animators this code disabled, so ones disabled by anything else are never switched back
    /// on here.
    /// </summary>
    private static readonly HashSet<Behaviour> Paused = new HashSet<Behaviour>();
    private static readonly List<Behaviour> DeadAnims = new List<Behaviour>();
    private static float _animPurge;

    /// <summary>
    /// Pauses animators of non-player characters beyond the distance. Distances are compared
    /// squared, e.g. 60 m gives 3600. A setting of 0, or a missing field, undoes everything
    /// tracked.
    /// </summary>
    private static void Animations()
    {
        var dist = I(Cfg.PfAnimDist, 0);
        if (dist <= 0 || AnimatorField == null)
        {
            if (Paused.Count > 0 || CullOrig.Count > 0)
            {
                RestoreAnimations();
            }

            return;
        }

        var local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }

        var pos = local.transform.position;
        var max = (float)dist * dist;
        var all = Character.GetAllCharacters();
        for (var i = 0; i < all.Count; i++)
        {
            var ch = all[i];
            // Players, the local one included, are never touched.
            if (ch == null || ch.IsPlayer())
            {
                continue;
            }

            var w = AnimatorField.GetValue(ch) as Behaviour;
            if (w == null)
            {
                continue;
            }

            // Characters for which IsOwner is true keep full animation: re-enabled if paused here,
            // with their culling mode put back.
            if (ch.IsOwner())
            {
                if (Paused.Remove(w))
                {
                    w.enabled = true;
                }

                RestoreCulling(w);
                continue;
            }

            // The culling mode is changed once, the first time an animator is seen.
            if (!CullOrig.ContainsKey(w))
            {
                CullOffScreen(w);
            }

            // An animator that is already disabled is not added, so it will not be switched on
            // later.
            if ((ch.transform.position - pos).sqrMagnitude > max)
            {
                if (w.enabled && Paused.Add(w))
                {
                    w.enabled = false;
                }
            }
            else if (Paused.Remove(w))
            {
                w.enabled = true;
            }
        }

        // Destroyed animators are dropped once in a while.
        var now = Time.unscaledTime;
        // Every 30 seconds both collections drop keys whose objects have been destroyed.
        if (now > _animPurge)
        {
            _animPurge = now + 30f;

            DeadAnims.Clear();
            foreach (var kv in CullOrig)
            {
                if (kv.Key == null)
                {
                    DeadAnims.Add(kv.Key);
                }
            }

            foreach (var w in Paused)
            {
                if (w == null)
                {
                    DeadAnims.Add(w);
                }
            }

            for (var i = 0; i < DeadAnims.Count; i++)
            {
                CullOrig.Remove(DeadAnims[i]);
                Paused.Remove(DeadAnims[i]);
            }

            DeadAnims.Clear();
        }
    }

    // Value 2 of the culling mode enum is CullCompletely; the property is looked up by reflection.
    private static System.Reflection.PropertyInfo _culling;
    /// <summary>
    /// The boxed enum value 2, made once for the property's enum type.
    /// </summary>
    private static object _cullCompletely;

    /// <summary>
    /// The property is looked up once, from the type of the first animator seen. If it is missing
    /// or not an enum, null is stored, so this animator is not tried again and restoring skips it.
    /// </summary>
    private static void CullOffScreen(Behaviour w)
    {
        try
        {
            if (_culling == null)
            {
                _culling = w.GetType().GetProperty("cullingMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (_culling == null || !_culling.PropertyType.IsEnum)
                {
                    CullOrig[w] = null;
                    return;
                }

                _cullCompletely = Enum.ToObject(_culling.PropertyType, 2);
            }

            // The current mode is saved before the new one is set, so RestoreCulling can put it
            // back.
            CullOrig[w] = _culling.GetValue(w, null);
            _culling.SetValue(w, _cullCompletely, null);
        }
        catch
        {
            CullOrig[w] = null;
        }
    }

    /// <summary>
    /// Puts back one animator's saved mode; an entry saved as null is only removed.
    /// </summary>
    private static void RestoreCulling(Behaviour w)
    {
        if (!CullOrig.TryGetValue(w, out var orig))
        {
            return;
        }

        // Removed either way, so the next pass reads the current mode again.
        CullOrig.Remove(w);
        if (orig == null || _culling == null)
        {
            return;
        }

        try
        {
            _culling.SetValue(w, orig, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-enables every animator paused here and puts back every saved culling mode. Both
    /// collections end up empty, so the next active pass starts over.
    /// </summary>
    private static void RestoreAnimations()
    {
        foreach (var w in Paused)
        {
            if (w != null)
            {
                w.enabled = true;
            }
        }

        Paused.Clear();

        if (_culling != null)
        {
            foreach (var kv in CullOrig)
            {
                if (kv.Key != null && kv.Value != null)
                {
                    try
                    {
                        _culling.SetValue(kv.Key, kv.Value, null);
                    }
                    catch
                    {
                    }
                }
            }
        }

        CullOrig.Clear();
    }

    // Emission rates are scaled per particle system, and the originals are kept for restoring.
    private static readonly Dictionary<ParticleSystem, Vector2> FireOrig = new Dictionary<ParticleSystem, Vector2>();
    /// <summary>
    /// The same as FireOrig, for the environment's weather particle systems.
    /// </summary>
    private static readonly Dictionary<ParticleSystem, Vector2> WeatherOrig = new Dictionary<ParticleSystem, Vector2>();
    private static readonly List<ParticleSystem> DeadFx = new List<ParticleSystem>();
    /// <summary>
    /// The fire percentage applied last; 100 means nothing is scaled and FireOrig is empty.
    /// </summary>
    private static int _firePct = 100;
    private static int _weatherPct = 100;

    /// <summary>
    /// Called after each Fireplace wakes. While the fire rate is 100, nothing is tracked, so new
    /// fireplaces stay untouched.
    /// </summary>
    internal static void FireplaceAwake(Fireplace f)
    {
        if (_firePct >= 100 || f == null || Headless)
        {
            return;
        }

        try
        {
            TrackFire(f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tracks the particle systems under all three of the fireplace's enabled objects into the same
    /// map.
    /// </summary>
    private static void TrackFire(Fireplace f)
    {
        Track(f.m_enabledObject, FireOrig, _firePct, false);
        Track(f.m_enabledObjectLow, FireOrig, _firePct, false);
        Track(f.m_enabledObjectHigh, FireOrig, _firePct, false);
    }

    /// <summary>
    /// Saves and scales each particle system under root, including inactive children. Systems
    /// already tracked are skipped. So are systems with sub-emitters, lights or triggers, and, for
    /// fire only, those with collision on.
    /// </summary>
    private static void Track(GameObject root, Dictionary<ParticleSystem, Vector2> into, int pct, bool weather)
    {
        if (root == null)
        {
            return;
        }

        var list = root.GetComponentsInChildren<ParticleSystem>(true);
        for (var i = 0; i < list.Length; i++)
        {
            var p = list[i];
            if (p == null || into.ContainsKey(p))
            {
                continue;
            }

            if (!weather && p.collision.enabled)
            {
                continue;
            }

            if (p.subEmitters.enabled || p.lights.enabled || p.trigger.enabled)
            {
                continue;
            }

            var em = p.emission;
            var v = new Vector2(em.rateOverTimeMultiplier, em.rateOverDistanceMultiplier);
            into[p] = v;
            Scale(p, v, pct);
        }
    }

    /// <summary>
    /// Multipliers are always set from the saved originals. Example: original (20, 0) at 40 percent
    /// gives (8, 0).
    /// </summary>
    private static void Scale(ParticleSystem ps, Vector2 orig, int pct)
    {
        var em = ps.emission;
        var f = pct * 0.01f;
        em.rateOverTimeMultiplier = orig.x * f;
        em.rateOverDistanceMultiplier = orig.y * f;
    }

    /// <summary>
    /// Dead keys are skipped, not removed; fire keys are removed by the purge in Particles.
    /// </summary>
    private static void ApplyAll(Dictionary<ParticleSystem, Vector2> map, int pct)
    {
        foreach (var kv in map)
        {
            if (kv.Key != null)
            {
                Scale(kv.Key, kv.Value, pct);
            }
        }
    }

    private static EnvMan _env;
    private static bool _noCollide;
    /// <summary>
    /// Weather particle systems whose collision this code turned off; every value stored is true.
    /// </summary>
    private static readonly Dictionary<ParticleSystem, bool> CollideOrig = new Dictionary<ParticleSystem, bool>();
    private static float _fxPurge;

    /// <summary>
    /// Fire and weather each follow three paths: back to 100 restores and forgets, leaving 100
    /// tracks all systems, and a change between lowered values rescales from the originals.
    /// Example: 50 then 25 gives original times 0.25, not 0.125.
    /// </summary>
    private static void Particles()
    {
        var fire = I(Cfg.PfFireFx, 100);
        var weather = I(Cfg.PfWeatherFx, 100);

        if (fire != _firePct)
        {
            var wasOn = _firePct >= 100;
            _firePct = fire;

            if (fire >= 100)
            {
                ApplyAll(FireOrig, 100);
                FireOrig.Clear();
            }
            else if (wasOn)
            {
                // Leaving 100 means nothing is tracked yet, so every fireplace in the scene is
                // tracked at the new rate.
                foreach (var f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
                {
                    TrackFire(f);
                }
            }
            else
            {
                ApplyAll(FireOrig, fire);
            }
        }

        var env = EnvMan.instance;
        // A new environment manager drops all weather records without restoring them, since they
        // belonged to the old instance.
        if (!ReferenceEquals(env, _env))
        {
            _env = env;
            WeatherOrig.Clear();
            _weatherPct = 100;
            CollideOrig.Clear();
            _noCollide = false;
        }

        // Turns off collision on the weather particles; it is turned back on when switched off.
        var nc = B(Cfg.PfWeatherNoCollide);
        if (nc != _noCollide && env != null)
        {
            _noCollide = nc;
            if (nc)
            {
                var envs = env.m_environments;
                for (var i = 0; envs != null && i < envs.Count; i++)
                {
                    var syst = envs[i]?.m_psystems;
                    for (var j = 0; syst != null && j < syst.Length; j++)
                    {
                        if (syst[j] == null)
                        {
                            continue;
                        }

                        var list = syst[j].GetComponentsInChildren<ParticleSystem>(true);
                        for (var k = 0; k < list.Length; k++)
                        {
                            var m = list[k].collision;
                            // Only systems with collision on are recorded, so restoring turns back
                            // on exactly those.
                            if (m.enabled && !CollideOrig.ContainsKey(list[k]))
                            {
                                CollideOrig[list[k]] = true;
                                m.enabled = false;
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var kv in CollideOrig)
                {
                    if (kv.Key != null)
                    {
                        var m = kv.Key.collision;
                        m.enabled = true;
                    }
                }

                CollideOrig.Clear();
            }
        }

        if (weather != _weatherPct && env != null)
        {
            var hadWeather = _weatherPct >= 100;
            _weatherPct = weather;

            if (weather >= 100)
            {
                ApplyAll(WeatherOrig, 100);
                WeatherOrig.Clear();
            }
            else if (hadWeather)
            {
                var envs = env.m_environments;
                for (var i = 0; envs != null && i < envs.Count; i++)
                {
                    var syst = envs[i]?.m_psystems;
                    for (var j = 0; syst != null && j < syst.Length; j++)
                    {
                        // Track is called with weather set to true, so systems with collision on
                        // are scaled as well.
                        Track(syst[j], WeatherOrig, weather, true);
                    }
                }
            }
            else
            {
                ApplyAll(WeatherOrig, weather);
            }
        }

        var now = Time.unscaledTime;
        // Every 60 seconds, fire originals whose systems have been destroyed are removed.
        if (FireOrig.Count > 0 && now > _fxPurge)
        {
            _fxPurge = now + 60f;
            DeadFx.Clear();
            foreach (var kv in FireOrig)
            {
                if (kv.Key == null)
                {
                    DeadFx.Add(kv.Key);
                }
            }

            for (var i = 0; i < DeadFx.Count; i++)
            {
                FireOrig.Remove(DeadFx[i]);
            }

            DeadFx.Clear();
        }
    }

    private static int _cascGame = -1;
    /// <summary>
    /// -1 means this section has not written shadowCascades; otherwise it holds the value written
    /// last.
    /// </summary>
    private static int _cascSet = -1;

    /// <summary>
    /// Setting 1 caps cascades at 2, setting 2 caps them at 1, and any other value turns the cap
    /// off. Example: game 4 with setting 1 gives 2.
    /// </summary>
    private static void Cascades()
    {
        // Only lowers the setting, never raises it.
        var q = I(Cfg.PfCascades, 0);
        var cap = q == 1 ? 2 : q == 2 ? 1 : 0;
        var cur = QualitySettings.shadowCascades;
        // A changed live value becomes the new baseline, and the cap is applied to it again.
        if (_cascSet >= 0 && cur != _cascSet)
        {
            _cascGame = cur;
            _cascSet = -1;
        }

        if (cap == 0)
        {
            if (_cascSet >= 0)
            {
                QualitySettings.shadowCascades = _cascGame;
                _cascSet = -1;
            }

            return;
        }

        if (_cascSet < 0)
        {
            _cascGame = cur;
        }

        var need = Mathf.Max(1, Mathf.Min(_cascGame, cap));
        if (_cascSet != need)
        {
            QualitySettings.shadowCascades = need;
            _cascSet = need;
        }
    }

    private static int _texGame = -1;
    private static int _texSet = -1;

    /// <summary>
    /// Raises the global texture mipmap limit, where each step skips one more mip level. Example:
    /// game 0 with setting 2 gives 2; game 3 with setting 1 keeps 3.
    /// </summary>
    private static void Textures()
    {
        var q = I(Cfg.PfTextures, 0);
        var cur = QualitySettings.globalTextureMipmapLimit;
        if (_texSet >= 0 && cur != _texSet)
        {
            _texGame = cur;
            _texSet = -1;
        }

        if (q <= 0)
        {
            if (_texSet >= 0)
            {
                QualitySettings.globalTextureMipmapLimit = _texGame;
                _texSet = -1;
            }

            return;
        }

        if (_texSet < 0)
        {
            _texGame = cur;
        }

        // A limit the game already set higher than this is kept.
        var want = Mathf.Max(_texGame, Mathf.Clamp(q, 0, 3));
        // Writes only when the wanted limit differs from the one written last.
        if (_texSet != want)
        {
            QualitySettings.globalTextureMipmapLimit = want;
            _texSet = want;
        }
    }

    private static int _lightPct = 100;
    private static readonly System.Reflection.FieldInfo LightsField = AccessTools.Field(typeof(LightLod), "m_lights");
    /// <summary>
    /// Each light's distance before scaling; all scaling starts from this value.
    /// </summary>
    private static readonly Dictionary<LightLod, float> LightOrig = new Dictionary<LightLod, float>();
    private static readonly List<LightLod> DeadLights = new List<LightLod>();
    /// <summary>
    /// Number of lights in the last pass. A change forces a new pass before the 5-second timer runs
    /// out.
    /// </summary>
    private static int _lightCount = -1;

    /// <summary>
    /// Sets each light's distance to a percentage of its saved value. Example: saved 40 m at 50
    /// percent gives 20 m. At 100, or when inactive, the saved distances go back and tracking ends.
    /// </summary>
    private static void Lights()
    {
        var pct = I(Cfg.PfLightDist, 100);
        if (pct >= 100)
        {
            if (LightOrig.Count > 0)
            {
                foreach (var kv in LightOrig)
                {
                    if (kv.Key != null)
                    {
                        kv.Key.m_lightDistance = kv.Value;
                    }
                }

                LightOrig.Clear();
            }

            // Resetting these makes the next lowered setting do a full pass at once.
            _lightPct = 100;
            _lightCount = -1;
            return;
        }

        if (_lightSet == null && LightsField != null)
        {
            _lightSet = LightsField.GetValue(null) as HashSet<LightLod>;
        }

        if (_lightSet == null)
        {
            return;
        }

        var now = Time.unscaledTime;
        // A pass is skipped only while the percentage and light count are unchanged and the
        // 5-second timer has not run out.
        if (pct == _lightPct && _lightSet.Count == _lightCount && now < _lightFull)
        {
            return;
        }

        _lightPct = pct;
        _lightCount = _lightSet.Count;
        _lightFull = now + 5f;

        var f = pct * 0.01f;
        foreach (var l in _lightSet)
        {
            if (l == null)
            {
                continue;
            }

            if (!LightOrig.TryGetValue(l, out var orig))
            {
                orig = l.m_lightDistance;
                LightOrig[l] = orig;
            }

            l.m_lightDistance = orig * f;
        }

        // Lights come and go with their structures, so destroyed ones are dropped once a while.
        if (now > _lightPurge)
        {
            _lightPurge = now + 60f;
            DeadLights.Clear();
            foreach (var kv in LightOrig)
            {
                if (kv.Key == null)
                {
                    DeadLights.Add(kv.Key);
                }
            }

            for (var i = 0; i < DeadLights.Count; i++)
            {
                LightOrig.Remove(DeadLights[i]);
            }

            DeadLights.Clear();
        }
    }

    /// <summary>
    /// The game's set of LightLod objects, read once by reflection and shared by FireShadows and
    /// Lights.
    /// </summary>
    private static HashSet<LightLod> _lightSet;
    private static float _lightFull;
    private static float _lightPurge;
    /// <summary>
    /// Flicker distance stored squared, e.g. 40 m gives 1600; 0 means off. Frame uses it to decide
    /// whether to update CamPos.
    /// </summary>
    internal static float FlickerD2;
    /// <summary>
    /// The main camera's position, updated every frame while FlickerD2 is above 0.
    /// </summary>
    internal static Vector3 CamPos;

    private static void Flicker()
    {
        var d = I(Cfg.PfFlicker, 0);
        FlickerD2 = d > 0 ? (float)d * d : 0f;
    }

    // Caps the camera's cull distance for the small object layer.
    private static Camera _cam;
    /// <summary>
    /// The camera's 32 per-layer cull distances before the first change, or null when nothing is
    /// applied.
    /// </summary>
    private static float[] _camOrig;
    /// <summary>
    /// The distance applied last; -1 forces an apply.
    /// </summary>
    private static int _drawKey = -1;

    /// <summary>
    /// Follows the SunLayers pattern with one layer: the saved array is copied, Default_small is
    /// capped at the setting, and the copy is applied. A setting of 0 restores.
    /// </summary>
    private static void SmallDraw()
    {
        var d = I(Cfg.PfSmallDraw, 0);
        var cam = Utils.GetMainCamera();

        // When the main camera changes, the old one gets its saved distances back and the new one
        // starts fresh.
        if (!ReferenceEquals(cam, _cam))
        {
            if (_cam != null && _camOrig != null)
            {
                _cam.layerCullDistances = _camOrig;
            }

            _cam = cam;
            _camOrig = null;
            _drawKey = -1;
        }

        if (cam == null || d == _drawKey)
        {
            return;
        }

        _drawKey = d;
        if (d <= 0)
        {
            if (_camOrig != null)
            {
                cam.layerCullDistances = _camOrig;
            }

            _camOrig = null;
            return;
        }

        if (_camOrig == null)
        {
            var cur = cam.layerCullDistances;
            _camOrig = cur != null && cur.Length == 32 ? (float[])cur.Clone() : new float[32];
        }

        var v = (float[])_camOrig.Clone();
        Cap(v, "Default_small", d);
        cam.layerCullDistances = v;
    }

    private static ReflectionUpdate _refl;
    private static float _reflInterval;
    private static int _reflRes1;
    private static int _reflRes2;
    /// <summary>
    /// Whether the reduced values are on the current ReflectionUpdate; it resets to false when the
    /// instance changes.
    /// </summary>
    private static bool _reflOn;

    /// <summary>
    /// When switched on, the update interval becomes three times the game's, but at least 10, and
    /// probe resolutions above 64 drop to 64. Example: interval 2 gives 10, interval 5 gives 15.
    /// Switching off writes the saved values back.
    /// </summary>
    private static void Reflections()
    {
        var off = B(Cfg.PfReflections);
        var r = ReflectionUpdate.instance;
        if (!ReferenceEquals(r, _refl))
        {
            _refl = r;
            _reflOn = false;
        }

        if (r == null || off == _reflOn)
        {
            return;
        }

        _reflOn = off;
        if (off)
        {
            // The values are saved each time the reduction is switched on, so they reflect the
            // game's values at that moment.
            _reflInterval = r.m_interval;
            _reflRes1 = r.m_probe1 != null ? r.m_probe1.resolution : 0;
            _reflRes2 = r.m_probe2 != null ? r.m_probe2.resolution : 0;
            r.m_interval = Mathf.Max(_reflInterval * 3f, 10f);
            if (r.m_probe1 != null && _reflRes1 > 64)
            {
                r.m_probe1.resolution = 64;
            }

            if (r.m_probe2 != null && _reflRes2 > 64)
            {
                r.m_probe2.resolution = 64;
            }
        }
        else
        {
            r.m_interval = _reflInterval;
            // A resolution saved as 0 means that probe was missing when saved, so it is not
            // written back.
            if (r.m_probe1 != null && _reflRes1 > 0)
            {
                r.m_probe1.resolution = _reflRes1;
            }

            if (r.m_probe2 != null && _reflRes2 > 0)
            {
                r.m_probe2.resolution = _reflRes2;
            }
        }
    }

    /// <summary>
    /// Cached after the first call, so plugins loaded later are not seen.
    /// </summary>
    private static string _others;

    /// <summary>
    /// Returns the display names of loaded plugins whose ids are in a fixed list, joined by commas,
    /// with duplicate names left out. An exception ends the search, and the names found so far are
    /// kept.
    /// </summary>
    internal static string OtherMods()
    {
        if (_others != null)
        {
            return _others;
        }

        var guids = new[]
        {
            "moxy.fpsdoctor",
            "vpf.ValheimPerformanceFixes",
            "vsm.perf",
            "valheim.buildpieceprofiler",
            "domen.valheim.autolodbias",
            "com.Skarif.ValheimPerformanceOverhaul_WATER",
            "com.Skarif.ValheimPerformanceOverhaul",
        };

        var found = new List<string>();
        try
        {
            for (var i = 0; i < guids.Length; i++)
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guids[i], out var info) && info != null && info.Metadata != null && !found.Contains(info.Metadata.Name))
                {
                    found.Add(info.Metadata.Name);
                }
            }
        }
        catch
        {
        }

        _others = string.Join(", ", found.ToArray());
        return _others;
    }
}

/// <summary>The dust of a step is left out while the server's or the player's switch for that kind of
/// character is on; the step's other prefabs (its sound) are played.</summary>
[HarmonyPatch(typeof(FootStep), "DoEffect")]
internal static class PerfStepDustPatch
{
    /// <summary>
    /// Player steps use the player switches and all other characters use the creature switches;
    /// either the local switch or the server switch is enough. __state holds the full prefab list
    /// only when something was removed.
    /// </summary>
    private static void Prefix(FootStep __instance, FootStep.StepEffect effect, out GameObject[] __state)
    {
        __state = null;
        var c = __instance.GetComponent<Character>();
        var player = c != null && c.IsPlayer();
        var server = player ? Cfg.DustPlayerSteps : Cfg.DustCreatureSteps;
        if (!(player ? PerfSystem.DustPlayer : PerfSystem.DustCreature) && (server == null || !server.Value))
        {
            return;
        }

        var all = effect.m_effectPrefabs;
        var kept = all != null ? Array.FindAll(all, p => !PerfSystem.IsDust(p)) : null;
        // The list is swapped only when at least one dust prefab was found, so a null __state
        // tells the Finalizer there is nothing to put back.
        if (kept != null && kept.Length < all.Length)
        {
            __state = all;
            effect.m_effectPrefabs = kept;
        }
    }

    // Runs even when the game's method throws, so the step keeps its full list.
    private static void Finalizer(FootStep.StepEffect effect, GameObject[] __state)
    {
        if (__state != null)
        {
            effect.m_effectPrefabs = __state;
        }
    }
}

/// <summary>The dust of hits, falls, building and the like is left out the same way; footsteps do not
/// come through here.</summary>
[HarmonyPatch(typeof(EffectList), "Create")]
internal static class PerfImpactDustPatch
{
    /// <summary>
    /// Null entries are kept; only entries whose prefab name contains "dust" are removed for this
    /// call.
    /// </summary>
    private static void Prefix(EffectList __instance, out EffectList.EffectData[] __state)
    {
        __state = null;
        if (!PerfSystem.DustFx && (Cfg.DustEffects == null || !Cfg.DustEffects.Value))
        {
            return;
        }

        var all = __instance.m_effectPrefabs;
        var kept = all != null ? Array.FindAll(all, e => e == null || !PerfSystem.IsDust(e.m_prefab)) : null;
        if (kept != null && kept.Length < all.Length)
        {
            __state = all;
            __instance.m_effectPrefabs = kept;
        }
    }

    /// <summary>
    /// Puts back the full list after Create, so the next caller sees the original entries.
    /// </summary>
    private static void Finalizer(EffectList __instance, EffectList.EffectData[] __state)
    {
        if (__state != null)
        {
            __instance.m_effectPrefabs = __state;
        }
    }
}

/// <summary>A fireplace that appears while the fire rate is lowered gets the lowered rate too.</summary>
[HarmonyPatch(typeof(Fireplace), "Awake")]
internal static class PerfFireplaceAwakePatch
{
    /// <summary>
    /// FireplaceAwake does nothing while the fire rate is 100 or there is no graphics device, and
    /// it swallows any error.
    /// </summary>
    private static void Postfix(Fireplace __instance) { PerfSystem.FireplaceAwake(__instance); }
}
