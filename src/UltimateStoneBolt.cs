/*
 * Sets up the spark particles and the zap sound for the stone bolt. UStoneSparks configures
 * ParticleSystems: Setup makes an emitter that crackles with random bursts on a sphere surface,
 * SetupHit makes a system that only shows particles pushed in through Burst, and Play turns
 * emitting on or off. UStoneSound builds up to four zap clips in code and plays them through an
 * AudioSource reached by reflection. The caller keeps that source in a ref slot, so each stone
 * creates it once. If reflection fails, a flag switches every later call to instancing one of the
 * game's own sfx prefabs, which a one-time scan finds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class UStoneSparks
    {
        /// <summary>
        /// Shared setup: start colours are random between white and FlashBlue, fading to Blue as
        /// alpha goes 1 → 0.8 at half life → 0. Stretch rendering draws each spark as a streak
        /// along its velocity.
        /// </summary>
        private static void Common(ParticleSystem ps, int max, float life0, float life1,
                                   float speed0, float speed1, float size0, float size1, float gravity)
        {
            // A newly added system may already be playing, and Unity rejects a duration change on
            // a playing system, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.maxParticles = max;
            // Two constants make a MinMaxCurve pick a random value between them for each particle.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, UStoneArt.FlashBlue);
            main.gravityModifier = gravity;
            // World space keeps the sparks where they were emitted while the stone moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var life = ps.colorOverLifetime;
            life.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(UStoneArt.Blue, 1f) }, new[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f)
            });
            life.color = new ParticleSystem.MinMaxGradient(grad);
            var prend = ps.GetComponent<ParticleSystemRenderer>();
            if (prend != null)
            {
                prend.sharedMaterial = UStoneArt.SparkMat;
                prend.renderMode = ParticleSystemRenderMode.Stretch;
                prend.velocityScale = 0.06f;
                prend.lengthScale = 1.2f;
                prend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                prend.receiveShadows = false;
            }
        }

        /// <summary>
        /// There is no steady rate, only a burst entry. It fires 5–14 sparks, repeats every 0.28 s
        /// without end, and goes off on 75% of its cycles. That comes to about 3.6 tries and 2.7
        /// bursts a second.
        /// </summary>
        internal static void Setup(GameObject go)
        {
            var ps = go.AddComponent<ParticleSystem>();
            Common(ps, 60, 0.12f, 0.30f, 2f, 5f, 0.020f, 0.045f, 0f);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // The arguments are time, min count, max count, cycle count (0 repeats forever) and
            // repeat interval.
            var burst = new ParticleSystem.Burst(0f, 5, 14, 0, 0.28f);
            burst.probability = 0.75f;
            emission.SetBursts(new[] { burst });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // With a radiusThickness of 0, sparks spawn on the sphere's surface rather than inside
            // it.
            shape.radius = 0.136f;
            shape.radiusThickness = 0f;
        }

        /// <summary>
        /// Emission and shape are off, so particles come only from Burst's Emit calls. Gravity 0.4
        /// makes them drop. Play runs the system so emitted particles simulate.
        /// </summary>
        internal static void SetupHit(GameObject go)
        {
            var ps = go.AddComponent<ParticleSystem>();
            Common(ps, 96, 0.2f, 0.55f, 1f, 1f, 0.025f, 0.06f, 0.4f);
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            ps.Play(true);
        }

        /// <summary>
        /// Each spark takes the outward direction plus a random offset of up to 0.9, normalised, at
        /// a speed of 2.5–6. A count of zero or less emits nothing.
        /// </summary>
        internal static void Burst(ParticleSystem ps, Vector3 at, Vector3 outward, int count)
        {
            if (ps == null) return;
            if (!ps.isPlaying) ps.Play(true);
            var ep = new ParticleSystem.EmitParams();
            // Without the shape applied, every spark starts exactly at the given point.
            ep.applyShapeToPosition = false;
            for (int k = 0; k < count; k++)
            {
                ep.position = at;
                ep.velocity = (outward + UnityEngine.Random.insideUnitSphere * 0.9f).normalized
                              * UnityEngine.Random.Range(2.5f, 6f);
                ps.Emit(ep, 1);
            }
        }

        internal static void Play(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            if (on)
            {
                if (!ps.isPlaying) ps.Play(true);
            }
            else
            {
                // StopEmitting lets live sparks finish instead of clearing them.
                if (ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    /// <summary>
    /// The stone bolt's sound: a zap made by code, with one of the game's own
    /// electric sounds as the fallback. It is silent beyond HearDistance from the camera.
    /// </summary>
    internal static class UStoneSound
    {
        /// <summary>
        /// These reflection handles are filled once by Make.
        /// </summary>
        private static MethodInfo _oneShot, _create, _setData;
        private static object _mixer;
        /// <summary>
        /// _made means Make has run. _failed disables the code-made sound for the rest of the
        /// session.
        /// </summary>
        private static bool _made, _failed;
        internal const float HearDistance = 25f;

        /// <summary>
        /// The result is null when the audio module can't be resolved, and Make then fails.
        /// </summary>
        private static readonly Type SourceT = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        private static readonly Type ClipT = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");

        private static int Volume
        {
            // The value is treated as a percentage and divided by 100 in Play. When the config
            // entry is null, it defaults to 50.
            get { return Cfg.StoneBoltVolume == null ? 50 : Cfg.StoneBoltVolume.Value; }
        }

        internal static void Play(GameObject stone, ref Component source, Vector3 at)
        {
            int want = Volume;
            if (want <= 0) return;
            Camera cam = Utils.GetMainCamera();
            // The squared distance is compared with 25² = 625, so nothing plays beyond 25 units
            // from the camera.
            if (cam == null || (cam.transform.position - at).sqrMagnitude > HearDistance * HearDistance) return;
            // For example, a setting of 50 gives 0.5 × 0.75–1, which is 0.375–0.5.
            float volume = want / 100f * UnityEngine.Random.Range(0.75f, 1f);
            if (!_failed)
            {
                try
                {
                    if (Make())
                    {
                        if (source == null) source = NewSource(stone);
                        if (source != null)
                        {
                            source.transform.position = at;
                            Set(source, "pitch", UnityEngine.Random.Range(0.85f, 1.20f));
                            // The first four plays each make a new take, and later plays pick one
                            // of the four at random.
                            object clip = _clips.Count < 4 ? NextClip() : _clips[UnityEngine.Random.Range(0, _clips.Count)];
                            if (clip == null) clip = _clips.Count > 0 ? _clips[0] : null;
                            if (clip != null) _oneShot.Invoke(source, new object[] { clip, volume });
                            // The return skips the fallback. If no source could be made, control
                            // falls through to GameSound.
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    // One exception turns off the code-made path for good, and this call already
                    // uses the fallback.
                    _failed = true;
                    Plugin.Warn("Ultimate Stone bolt sound (made by code): " + e.Message + "; the game's own sound is used.");
                }
            }
            GameSound(at, volume);
        }

        private static readonly List<object> _clips = new List<object>(4);

        /// <summary>
        /// Make runs once, and later calls just report !_failed. It looks up Create(name, samples,
        /// channels, frequency, stream), SetData(samples, offset) and PlayOneShot(clip, volume).
        /// </summary>
        private static bool Make()
        {
            if (_made) return !_failed;
            _made = true;
            if (SourceT == null || ClipT == null)
            {
                _failed = true;
                return false;
            }
            _create = ClipT.GetMethod("Create", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            _setData = ClipT.GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
            _oneShot = SourceT.GetMethod("PlayOneShot", new Type[] { ClipT, typeof(float) });
            if (_create == null || _setData == null || _oneShot == null)
            {
                _failed = true;
                return false;
            }
            // A null mixer is allowed, and the source then keeps its default output.
            _mixer = FindMixer();
            return true;
        }

        /// <summary>Four takes, so a long spell is not the same noise repeated.</summary>
        private static object NextClip()
        {
            int n = _clips.Count;
            // The seeds for takes 0–3 are 1000, 1077, 1154 and 1231, so each take differs but
            // comes out the same every run. Each is 0.9 s at 44100 Hz, which is 39690 mono
            // samples.
            float[] s = Zap(44100, 0.9f, 1000 + n * 77);
            object clip = _create.Invoke(null, new object[] { "UQ_StoneZap" + n, s.Length, 1, 44100, false });
            _setData.Invoke(clip, new object[] { s, 0 });
            _clips.Add(clip);
            return clip;
        }

        /// <summary>A zap: random clicks, high-passed noise and a wavering buzz under a
        /// quick-attack envelope, put twice through a high-pass, then normalised and
        /// faded out at the end.</summary>
        private static float[] Zap(int rate, float seconds, int seed)
        {
            var rng = new System.Random(seed);
            int n = (int)(rate * seconds);
            var outp = new float[n];
            float click = 0f;
            float p1 = 0f, p2 = 0f, q1 = 0f, q2 = 0f;
            float lp = 0f, last = 0f;
            // The peak starts above zero, so the normalising division can't divide by zero.
            float peak = 0.0001f;
            // This is the random start phase of the buzz's wobble.
            float ph0 = (float)rng.NextDouble() * 6.28f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // The envelope rises linearly over 15 ms, then decays as exp(-3.5t). At 0.9 s it
                // is down to about 0.04.
                float env = Mathf.Clamp01(t / 0.015f) * Mathf.Exp(-t * 3.5f);
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // This is the chance of a click on each sample. The click rate starts at 400 a
                // second and decays toward 40, so at t=0 the chance is 400/44100 ≈ 0.009.
                float pw = (40f + 360f * Mathf.Exp(-t * 5f)) / rate;
                // A new click has an amplitude of ±0.2–1.0 and shrinks by 0.82 every sample, so it
                // lasts only a few samples.
                if (rng.NextDouble() < pw) click = (rng.NextDouble() < 0.5 ? -1f : 1f) * (0.2f + 0.8f * (float)rng.NextDouble());
                click *= 0.82f;
                // Half the first difference of the white noise acts as a simple high-pass.
                float hp = (w - lp) * 0.5f; lp = w;
                // This is a 120 Hz sawtooth in [-1,1) at 0.10. Its level wavers between 0.2 and
                // 1.0 at 23 rad/s.
                float buzz = 2f * (t * 120f - Mathf.Floor(t * 120f + 0.5f)) * 0.10f
                             * (0.6f + 0.4f * Mathf.Sin(t * 23f + ph0));
                float drive = (click * 0.9f + hp * 0.18f + buzz) * env;
                // Two one-pole high-passes in series each compute y = 0.96·(y + x − previous x),
                // which strips low rumble and DC.
                p2 = 0.96f * (p2 + drive - p1); p1 = drive;
                q2 = 0.96f * (q2 + p2 - q1); q1 = p2;
                float v = q2;
                outp[i] = v;
                if (Mathf.Abs(v) > peak) peak = Mathf.Abs(v);
            }
            // Scaling makes the loudest sample exactly 0.35.
            float norm = 0.35f / peak;
            // The edge is 1764 samples (40 ms), faded linearly to zero so the clip doesn't end on
            // a click.
            int edge = rate / 25;
            for (int i = 0; i < n; i++)
            {
                outp[i] *= norm;
                if (i > n - edge) outp[i] *= (float)(n - i) / edge;
            }
            return outp;
        }

        /// <summary>
        /// Takes the mixer group from the first sfx prefab that has both a ZSFX and an AudioSource,
        /// so the zap goes out like the game's effects. Any error yields null.
        /// </summary>
        private static object FindMixer()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                PropertyInfo prop = SourceT.GetProperty("outputAudioMixerGroup");
                if (scene == null || scene.m_nonNetViewPrefabs == null || prop == null) return null;
                for (int j = 0; j < scene.m_nonNetViewPrefabs.Count; j++)
                {
                    GameObject p = scene.m_nonNetViewPrefabs[j];
                    if (p == null || !p.name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.GetComponent<ZSFX>() == null) continue;
                    Component src = p.GetComponent(SourceT);
                    object g = src != null ? prop.GetValue(src, null) : null;
                    if (g != null) return g;
                }
            }
            catch { }
            return null;
        }

        private static Component NewSource(GameObject stone)
        {
            var host = new GameObject("UQ_StoneZap");
            // As a child of the stone, the source follows it and goes when the stone is destroyed.
            host.transform.SetParent(stone.transform, false);
            Component src = host.AddComponent(SourceT);
            Set(src, "playOnAwake", false);
            Set(src, "spatialBlend", 1f);
            Set(src, "dopplerLevel", 0f);
            Set(src, "minDistance", 2f);
            Set(src, "maxDistance", HearDistance);
            PropertyInfo rolloff = SourceT.GetProperty("rolloffMode");
            // Enum value 1 of AudioRolloffMode is Linear. The zap is at full volume inside 2 m and
            // fades to silence at HearDistance.
            if (rolloff != null) rolloff.SetValue(src, Enum.ToObject(rolloff.PropertyType, 1), null);
            if (_mixer != null) Set(src, "outputAudioMixerGroup", _mixer);
            return src;
        }

        private static void Set(Component c, string name, object value)
        {
            PropertyInfo p = SourceT.GetProperty(name);
            // Missing or read-only properties are skipped without error.
            if (p != null && p.CanWrite) p.SetValue(c, value, null);
        }

        /// <summary>
        /// Words are listed by priority, and a lower index wins. A name with a Skip word is left
        /// out.
        /// </summary>
        private static readonly string[] Words = new string[] { "electric", "zap", "shock", "lightning", "spark" };
        private static readonly string[] Skip = new string[] { "loop", "ambient", "rain", "wind", "music", "storm" };
        private static GameObject _sfx;

        /// <summary>
        /// The first call scans the prefabs once. After that, each call places a copy of the chosen
        /// prefab at the point, sets its volume and destroys it after 6 s.
        /// </summary>
        private static void GameSound(Vector3 at, float volume)
        {
            try
            {
                if (!_searched)
                {
                    _searched = true;
                    ZNetScene scene = ZNetScene.instance;
                    int best = int.MaxValue;
                    if (scene != null && scene.m_nonNetViewPrefabs != null)
                    {
                        for (int i = 0; i < scene.m_nonNetViewPrefabs.Count; i++)
                        {
                            GameObject p = scene.m_nonNetViewPrefabs[i];
                            if (p == null) continue;
                            string low = p.name.ToLowerInvariant();
                            if (!low.StartsWith("sfx", StringComparison.Ordinal)) continue;
                            int rank = -1;
                            for (int w = 0; w < Words.Length && rank < 0; w++)
                                if (low.IndexOf(Words[w], StringComparison.Ordinal) >= 0) rank = w;
                            // A name that contains none of the Words is not a candidate.
                            bool skip = rank < 0;
                            for (int w = 0; w < Skip.Length && !skip; w++)
                                if (low.IndexOf(Skip[w], StringComparison.Ordinal) >= 0) skip = true;
                            if (skip) continue;
                            if (p.GetComponent<ZNetView>() != null) continue;
                            if (p.GetComponentInChildren<ZSFX>(true) == null) continue;
                            // The strict comparison keeps the first prefab found on a tie. For
                            // example, a "zap" match (rank 1) gives way to a later "electric" one
                            // (rank 0).
                            if (rank < best) { best = rank; _sfx = p; }
                        }
                    }
                    Plugin.Log("Ultimate Stone bolt sound (game's own): " + (_sfx != null ? _sfx.name : "none found"));
                }
                // The scan never repeats, so if it finds nothing this path stays silent for the
                // session.
                if (_sfx == null) return;
                GameObject fx = UnityEngine.Object.Instantiate(_sfx, at, Quaternion.identity);
                ZSFX[] all = fx.GetComponentsInChildren<ZSFX>(true);
                for (int j = 0; j < all.Length; j++)
                    if (all[j] != null) all[j].SetVolumeModifier(volume);
                UnityEngine.Object.Destroy(fx, 6f);
            }
            catch (Exception e)
            {
                // Clearing _sfx after an error stops later attempts, since _searched stays set.
                _sfx = null;
                Plugin.Warn("Ultimate Stone bolt sound: " + e.Message);
            }
        }
        private static bool _searched;
    }
}
