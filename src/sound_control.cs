// Sound control for crafting and refining equipment.
// ===================================================================
// Every equipment kind gets one admin-decided volume, applied to the
// sounds it makes for all players. 100 = vanilla, 0 = silent.
// ===================================================================

using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Keeps the equipment sound definitions, caches by prefab name and by type, and the set of
    /// live SoundScale components. A settings change recomputes AnyChanged and reapplies every live
    /// component.
    /// </summary>
    internal static class SoundSystem
    {
        /// <summary>
        /// True when any definition's volume differs from 100. The Create, Windmill and EffectFade
        /// hooks return at once while it is false, so at all-vanilla volumes they do nothing.
        /// </summary>
        internal static bool AnyChanged;

        /// <summary>
        /// Order matters because DefFor takes the first definition with a matching word.
        /// "piece_cookingstation_iron" contains both "cookingstation_iron" and "cookingstation";
        /// CookingIron is added first, so it wins.
        /// </summary>
        internal static void Define(
            Func<string, string, int, int, string, string, IntSetting> makeInt)
        {
            Add(makeInt, "BlastFurnace", "blastfurnace");
            Add(makeInt, "Smelter", "smelter");
            Add(makeInt, "CharcoalKiln", "charcoal_kiln");
            Add(makeInt, "EitrRefinery", "eitrrefinery");
            Add(makeInt, "SpinningWheel", "piece_spinningwheel", "spinningwheel");
            Add(makeInt, "Windmill", "windmill");
            Add(makeInt, "CookingIron", "cookingstation_iron");
            Add(makeInt, "Cooking", "piece_cookingstation", "cookingstation");
            Add(makeInt, "Oven", "piece_oven");
            Add(makeInt, "Fermenter", "fermenter");
            Add(makeInt, "Beehive", "piece_beehive", "beehive");
            Add(makeInt, "SapCollector", "piece_sapcollector", "sapcollector");
            Add(makeInt, "ShieldGenerator", "piece_shieldgenerator", "shieldgenerator");
            Add(makeInt, "Ballista", "piece_turret");
            Add(makeInt, "Portals", "portal_wood", "portal");
            Add(makeInt, "HotTub", "piece_bathtub", "bathtub");
            Add(makeInt, "Torches", "torch", "brazier", "sconce", "lantern", "candle", "lamp");
            Add(makeInt, "Fires", "fire_pit", "hearth", "bonfire", "campfire");
        }

        /// <summary>
        /// Linear search by id; returns null for an id that was never added.
        /// </summary>
        internal static IntSetting VolumeOf(string id)
        {
            for (int i = 0; i < Defs.Count; i++)
                if (Defs[i].Id == id) return Defs[i].Volume;
            return null;
        }

        /// <summary>
        /// Words are lowercase substrings tested against the lowercased prefab name. Every
        /// definition gets its own 0..100 "%" setting from makeInt under its id and the
        /// "snd_volume" key.
        /// </summary>
        private static void Add(
            Func<string, string, int, int, string, string, IntSetting> makeInt,
            string id, params string[] words)
        {
            SoundDef def = new SoundDef { Id = id, Words = words };
            def.Volume = makeInt(id, "snd_volume", 0, 100, "%",
                "Volume of every sound made by this equipment for all players. 100 = vanilla, 0 = silent. Decided by the admin.");
            Defs.Add(def);
        }

        /// <summary>
        /// Runs the handler once right after subscribing so AnyChanged reflects the current values.
        /// It reads Defs, so it belongs after Define.
        /// </summary>
        internal static void Initialize()
        {
            Cfg.Changed += OnSettingsChanged;
            OnSettingsChanged();
        }

        // Matched by the first definition whose word the prefab name holds;
        // the answer, found or not, is cached per prefab.
        internal static SoundDef DefFor(string prefab)
        {
            // The cache is keyed by the exact, case-sensitive name, while matching ignores case. A
            // null answer is cached too, so names that match no definition are not scanned again.
            if (string.IsNullOrEmpty(prefab)) return null;
            SoundDef def;
            if (ByPrefab.TryGetValue(prefab, out def)) return def;

            string lower = prefab.ToLowerInvariant();
            def = null;
            for (int d = 0; d < Defs.Count && def == null; d++)
            {
                for (int w = 0; w < Defs[d].Words.Length; w++)
                {
                    if (lower.Contains(Defs[d].Words[w]))
                    {
                        def = Defs[d];
                        break;
                    }
                }
            }
            ByPrefab[prefab] = def;
            return def;
        }

        /// <summary>
        /// Stops at the first volume other than 100, then asks each live component to reapply its
        /// factor.
        /// </summary>
        private static void OnSettingsChanged()
        {
            bool changed = false;
            for (int i = 0; i < Defs.Count; i++)
            {
                if (Defs[i].Volume != null && Defs[i].Volume.Value != 100)
                {
                    changed = true;
                    break;
                }
            }
            AnyChanged = changed;

            foreach (SoundScale s in Live)
                if (s != null) s.Apply();
        }

        /// <summary>
        /// Walks from the given type up to, but not including, MonoBehaviour. DeclaredOnly on each
        /// level keeps an inherited field from being counted twice. Only fields typed exactly
        /// EffectList are collected, and the result is cached per type, including empty arrays.
        /// </summary>
        internal static FieldInfo[] EffectListFields(Type type)
        {
            FieldInfo[] fields;
            if (EffectFields.TryGetValue(type, out fields)) return fields;

            List<FieldInfo> found = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour);
                t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly
                    | BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic))
                {
                    if (f.FieldType == typeof(EffectList)) found.Add(f);
                }
            }
            fields = found.ToArray();
            EffectFields[type] = fields;
            return fields;
        }

        /// <summary>
        /// Includes inactive children, so effect parts that switch on later are scaled too.
        /// </summary>
        internal static void ScaleEffect(GameObject[] created, float factor)
        {
            if (created == null) return;
            for (int i = 0; i < created.Length; i++)
            {
                GameObject go = created[i];
                if (go == null) continue;
                ZSFX[] sfx = go.GetComponentsInChildren<ZSFX>(true);
                for (int s = 0; s < sfx.Length; s++)
                    if (sfx[s] != null) sfx[s].SetVolumeModifier(factor);
            }
        }

        // Audio sources that neither a ZSFX nor an EffectFade drives.
        internal static Component[] PlainSources(GameObject root)
        {
            // When the audio type or its volume property cannot be resolved, callers get no plain
            // sources and only ZSFX sounds are scaled.
            if (AudioType == null || AudioVolume == null)
                return new Component[0];

            Component[] all = root.GetComponentsInChildren(AudioType, true);
            List<Component> plain = new List<Component>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                // The ZSFX and EffectFade test looks only at the source's own game object, not at
                // its parents.
                if (all[i] != null
                    && all[i].GetComponent<ZSFX>() == null
                    && all[i].GetComponent<EffectFade>() == null)
                    plain.Add(all[i]);
            }
            return plain.ToArray();
        }

        internal static float GetVolume(Component source)
        {
            try
            {
                // Any reflection failure reads as full volume 1, a neutral base for the callers
                // that multiply or divide by it.
                return (float)AudioVolume.GetValue(source, null);
            }
            catch
            {
                return 1f;
            }
        }

        internal static void SetVolume(Component source, float v)
        {
            try
            {
                AudioVolume.SetValue(source, v, null);
            }
            catch { /* never interrupt the noise */ }
        }

        /// <summary>
        /// The capacity of 18 matches the 18 Add calls in Define.
        /// </summary>
        internal static readonly List<SoundDef> Defs = new List<SoundDef>(18);
        private static readonly Dictionary<string, SoundDef> ByPrefab =
            new Dictionary<string, SoundDef>(StringComparer.Ordinal);
        private static readonly Dictionary<Type, FieldInfo[]> EffectFields =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Keyed by list reference without keeping lists alive; the first instance to claim a list
        /// sets its definition.
        /// </summary>
        internal static readonly ConditionalWeakTable<EffectList, SoundDef> Effects =
            new ConditionalWeakTable<EffectList, SoundDef>();
        internal static readonly HashSet<SoundScale> Live =
            new HashSet<SoundScale>();

        // The audio module is not referenced, so its type is reached by name.
        private static readonly Type AudioType =
            Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        /// <summary>
        /// Null whenever AudioType is null, which the helpers below check before use.
        /// </summary>
        private static readonly PropertyInfo AudioVolume =
            AudioType != null ? AudioType.GetProperty("volume") : null;
    }

    // ===================== Server-decided category sounds =====================
    //
    // One component per equipment instance: it scales that instance's own
    // sources and tags its effect lists so sounds created later follow.
    internal sealed class SoundScale : MonoBehaviour
    {
        internal SoundDef Def;
        private ZSFX[] _sfx;
        private Component[] _plain;
        private float[] _plainBase;

        // Apply and remove from the static table here.
        internal void Setup(SoundDef def)
        {
            // Base volumes are captured once here, so later factors scale from them instead of
            // compounding. A source at 0.6 with factor 0.5 becomes 0.3, and a later factor of 1
            // restores 0.6.
            Def = def;
            _sfx = GetComponentsInChildren<ZSFX>(true);
            _plain = SoundSystem.PlainSources(gameObject);
            _plainBase = new float[_plain.Length];
            for (int i = 0; i < _plain.Length; i++) _plainBase[i] = SoundSystem.GetVolume(_plain[i]);

            // Remember this instance's effect lists so the sounds they
            // create later can be identified.
            MonoBehaviour[] behaviours =
                GetComponentsInChildren<MonoBehaviour>(true);
            for (int b = 0; b < behaviours.Length; b++)
            {
                if (behaviours[b] == null) continue;
                // Its own fields are skipped while tagging lists.
                if (behaviours[b] is SoundScale) continue;
                FieldInfo[] fields =
                    SoundSystem.EffectListFields(behaviours[b].GetType());
                for (int i = 0; i < fields.Length; i++)
                {
                    EffectList list = fields[i].GetValue(behaviours[b])
                        as EffectList;
                    if (list == null) continue;
                    SoundDef owner;
                    // ConditionalWeakTable.Add throws on an existing key, so a list already tagged
                    // by another instance keeps its first definition.
                    if (!SoundSystem.Effects.TryGetValue(list, out owner))
                        SoundSystem.Effects.Add(list, def);
                }
            }

            // Registered before the first Apply so later settings changes reach this component.
            SoundSystem.Live.Add(this);
            Apply();
        }

        internal void Apply()
        {
            if (Def == null) return;
            float f = Def.Factor;
            // Returns early only when both the new factor and the last applied one are 1. Any
            // other case reapplies, so going back to 1 resets the modifiers and base volumes.
            if (Mathf.Approximately(f, _applied)
                && Mathf.Approximately(f, 1f)) return;
            _applied = f;

            if (_sfx != null)
            {
                for (int i = 0; i < _sfx.Length; i++)
                    if (_sfx[i] != null) _sfx[i].SetVolumeModifier(f);
            }
            if (_plain != null)
            {
                for (int i = 0; i < _plain.Length; i++)
                    if (_plain[i] != null)
                        SoundSystem.SetVolume(_plain[i], _plainBase[i] * f);
            }
        }

        private void OnDestroy()
        {
            // Keeps Live from holding components whose objects are gone.
            SoundSystem.Live.Remove(this);
        }

        /// <summary>
        /// Starts at 1, so a fresh component at factor 1 does no work on its first Apply.
        /// </summary>
        private float _applied = 1f;
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class SoundPieceAwake
    {
        /// <summary>
        /// Pieces whose ZNetView is missing or has no ZDO are skipped. Otherwise the first matching
        /// definition attaches one scaler per object.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            try
            {
                if (__instance == null || SoundSystem.Defs.Count == 0) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;

                SoundDef def = SoundSystem.DefFor(
                    Utils.GetPrefabName(__instance.gameObject));
                if (def == null) return;
                if (__instance.GetComponent<SoundScale>() != null) return;

                __instance.gameObject.AddComponent<SoundScale>().Setup(def);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the piece's own Awake still completes.
                Plugin.Warn("Equipment sound: " + e.Message);
            }
        }
    }

    // Sounds created from an effect list that a tagged instance owns.
    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class SoundEffectCreate
    {
        /// <summary>
        /// Scales only objects created by a list tagged in Setup. A factor of 0.999 or more leaves
        /// them at the volume Create gave them.
        /// </summary>
        private static void Postfix(EffectList __instance,
            GameObject[] __result)
        {
            if (!SoundSystem.AnyChanged || __instance == null || __result == null
                || __result.Length == 0) return;

            SoundDef def;
            if (!SoundSystem.Effects.TryGetValue(__instance, out def)
                || def == null) return;
            float f = def.Factor;
            if (f >= 0.999f) return;
            try { SoundSystem.ScaleEffect(__result, f); }
            catch { /* never refuse to play a sound */ }
        }
    }

    // The windmill sets its loop volumes itself each update: the scaling is
    // undone before it runs and applied again after.
    [HarmonyPatch(typeof(Windmill), "UpdateAudio")]
    internal static class SoundWindmill
    {
        /// <summary>
        /// When the field cannot be found, both hooks leave the loops alone.
        /// </summary>
        private static readonly FieldInfo Loops = AccessTools.Field(
            typeof(Windmill), "m_sfxLoops");

        private static float FactorOf(Windmill w)
        {
            SoundScale s = w != null
                ? w.GetComponent<SoundScale>() : null;
            return s != null && s.Def != null ? s.Def.Factor : 1f;
        }

        /// <summary>
        /// __state is set to 1 before anything can fail, so the postfix does nothing on an early
        /// return. With factor 0.5, a loop at 0.4 is raised to 0.8 so the windmill's update starts
        /// from the unscaled level.
        /// </summary>
        private static void Prefix(Windmill __instance, out float __state)
        {
            __state = 1f;
            if (!SoundSystem.AnyChanged) return;
            try
            {
                float f = FactorOf(__instance);
                __state = f;
                // Factors at or below 0.001 skip the division to avoid dividing by near zero; the
                // postfix sets those loops to 0.
                if (f >= 0.999f || f <= 0.001f || Loops == null) return;
                Component[] loops =
                    Loops.GetValue(__instance) as Component[];
                if (loops == null) return;
                for (int i = 0; i < loops.Length; i++)
                    if (loops[i] != null)
                        SoundSystem.SetVolume(loops[i],
                            SoundSystem.GetVolume(loops[i]) / f);
            }
            catch { /* never interrupt the noise */ }
        }

        /// <summary>
        /// Multiplies whatever the windmill left by the factor, capped at 1. In the example, 0.8
        /// becomes 0.4 again when the windmill left it unchanged.
        /// </summary>
        private static void Postfix(Windmill __instance, float __state)
        {
            try
            {
                if (__state >= 0.999f || Loops == null) return;
                Component[] loops =
                    Loops.GetValue(__instance) as Component[];
                if (loops == null) return;
                for (int i = 0; i < loops.Length; i++)
                    if (loops[i] != null)
                        SoundSystem.SetVolume(loops[i], __state <= 0.001f
                            ? 0f
                            : Mathf.Min(1f,
                                SoundSystem.GetVolume(loops[i]) * __state));
            }
            catch { /* never interrupt the noise */ }
        }
    }

    [HarmonyPatch(typeof(EffectFade), "Update")]
    internal static class SoundEffectFade
    {
        /// <summary>
        /// When the field cannot be found, the postfix returns before touching anything.
        /// </summary>
        private static readonly FieldInfo Source = AccessTools.Field(
            typeof(EffectFade), "m_audioSource");

        // Resolved once per fade, then not again, and the table cleared
        // when it outgrows any real load.
        private static readonly Dictionary<int, SoundScale> Owners =
            new Dictionary<int, SoundScale>();

        /// <summary>
        /// Runs after the fade has set its volume for the frame and scales that result. A fade at
        /// 0.8 with factor 0.25 plays at 0.2, and a factor at or below 0.001 silences it.
        /// </summary>
        private static void Postfix(EffectFade __instance)
        {
            if (!SoundSystem.AnyChanged || Source == null
                || __instance == null) return;
            try
            {
                int key = __instance.GetInstanceID();
                SoundScale scale;
                if (!Owners.TryGetValue(key, out scale))
                {
                    // Passing 2048 entries empties the whole table, so owners are looked up again
                    // afterwards.
                    if (Owners.Count > 2048) Owners.Clear();
                    // Found once, even when nothing is there: the answer
                    // is the same every frame this fader runs.
                    scale = __instance.GetComponentInParent<SoundScale>();
                    Owners[key] = scale;
                }
                if (scale == null || scale.Def == null) return;
                float f = scale.Def.Factor;
                if (f >= 0.999f) return;
                Component a = Source.GetValue(__instance) as Component;
                if (a == null) return;
                SoundSystem.SetVolume(a, f <= 0.001f
                    ? 0f
                    : SoundSystem.GetVolume(a) * f);
            }
            catch { /* never interrupt the noise */ }
        }
    }
}
