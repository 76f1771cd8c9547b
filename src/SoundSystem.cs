/*
 * Gives each kind of loud machine its own volume setting and applies it to the sounds those
 * machines make. Define builds the machine list from prefab-name fragments. When a matching piece
 * wakes with a network object, a SoundScale component snapshots its sound sources, registers the
 * EffectLists held by its scripts, and scales them once. A settings change recomputes the shared
 * AnyChanged flag and re-applies every live SoundScale. Harmony patches then scale sounds the game
 * spawns or resets later: effect-list spawns, windmill loops and fading sources. Define should run
 * before Initialize, because the first flag computation reads Defs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Equipment Sound: each loud machine gets its own loudness control.</summary>
    internal static class SoundSystem
    {
        /// <summary>Every machine whose loudness can be set. Built once.</summary>
        internal static readonly List<SoundDef> Defs = new List<SoundDef>(18);

        /// <summary>
        /// Maps an exact prefab name to its machine, including null for names that matched nothing.
        /// DefFor fills it lazily and nothing clears it.
        /// </summary>
        private static readonly Dictionary<string, SoundDef> ByPrefab =
            new Dictionary<string, SoundDef>(StringComparer.Ordinal);

        /// <summary>
        /// Per script type, the EffectList fields found by EffectListFields. Empty arrays are
        /// cached as well.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> EffectFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>EffectList -> machine. Weak, so despawned machines are released.</summary>
        internal static readonly ConditionalWeakTable<EffectList, SoundDef> Effects =
            new ConditionalWeakTable<EffectList, SoundDef>();

        /// <summary>Live machines that hold a sound controller. Re-applied when the settings change.</summary>
        internal static readonly HashSet<SoundScale> Live = new HashSet<SoundScale>();

        /// <summary>
        /// Resolved by name when the class loads. If the audio module is not found it stays null:
        /// PlainSources then returns nothing, volume reads return 1 and writes do nothing.
        /// </summary>
        private static readonly Type AudioType =
            Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        private static readonly PropertyInfo AudioVolume =
            AudioType != null ? AudioType.GetProperty("volume") : null;
        /// <summary>
        /// Built once in static initialization. When the property or the emitted method is
        /// unavailable these stay null, and GetVolume and SetVolume fall back to PropertyInfo
        /// calls.
        /// </summary>
        private static readonly Func<Component, float> FastGet = MakeGet();
        private static readonly Action<Component, float> FastSet = MakeSet();

        /// <summary>Compiled <c>((AudioSource)c).volume</c> getter.</summary>
        private static Func<Component, float> MakeGet()
        {
            // Emits a method that casts its argument to AudioSource and calls the volume getter
            // with visibility checks skipped, so each read avoids a reflection invoke. A component
            // that is not an AudioSource makes the cast throw, which GetVolume turns into 1.
            try
            {
                MethodInfo g = AudioVolume != null ? AudioVolume.GetGetMethod() : null;
                if (g == null) return null;
                DynamicMethod dm = new DynamicMethod("UQ_GetVolume", typeof(float),
                    new Type[] { typeof(Component) }, typeof(SoundSystem).Module, true);
                ILGenerator il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, AudioType);
                il.Emit(OpCodes.Callvirt, g);
                il.Emit(OpCodes.Ret);
                return (Func<Component, float>)dm.CreateDelegate(typeof(Func<Component, float>));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Compiled <c>((AudioSource)c).volume = v</c> setter.</summary>
        private static Action<Component, float> MakeSet()
        {
            // Same shape as MakeGet, with the float argument pushed before the setter call. A
            // failed cast throws, and SetVolume swallows it.
            try
            {
                MethodInfo s = AudioVolume != null ? AudioVolume.GetSetMethod() : null;
                if (s == null) return null;
                DynamicMethod dm = new DynamicMethod("UQ_SetVolume", null,
                    new Type[] { typeof(Component), typeof(float) }, typeof(SoundSystem).Module, true);
                ILGenerator il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, AudioType);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Callvirt, s);
                il.Emit(OpCodes.Ret);
                return (Action<Component, float>)dm.CreateDelegate(typeof(Action<Component, float>));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when any machine is off 100 and the effect patches here do the scaling.</summary>
        internal static bool AnyChanged;

        /// <summary>True when any machine is off 100.</summary>
        internal static bool AnyServer;

        /// <summary>
        /// A machine whose Volume is anything but exactly 100 sets both flags. With only Ballista
        /// at 40, AnyServer is true, and AnyChanged is true unless OwnVolume is on. Live machines
        /// are re-applied whatever OwnVolume says, so placed sources follow the new values either
        /// way.
        /// </summary>
        private static void OnSettingsChanged()
        {
            bool changed = false;
            for (int i = 0; i < Defs.Count; i++)
            {
                IntSetting v = Defs[i].Volume;
                if (v != null && v.Value != 100)
                {
                    changed = true;
                    break;
                }
            }
            AnyServer = changed;
            AnyChanged = changed && !OwnVolume;
            foreach (SoundScale s in Live)
                if (s != null) s.Apply();
        }

        /// <summary>
        /// Order matters, because DefFor takes the first definition whose fragment appears in the
        /// lower-cased prefab name. A prefab named piece_cookingstation_iron contains both
        /// cookingstation_iron and cookingstation, and it matches CookingIron only because
        /// CookingIron is added before Cooking.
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

        /// <summary>True when Cfg.PoVolume is on; the effect patches here then stand aside.</summary>
        internal static bool OwnVolume
        {
            get { return Cfg.PoVolume != null && Cfg.PoVolume.Value; }
        }

        /// <summary>
        /// Linear search by Id. Returns null for an unknown id, or when the factory returned null
        /// for that id.
        /// </summary>
        internal static IntSetting VolumeOf(string id)
        {
            for (int i = 0; i < Defs.Count; i++) if (Defs[i].Id == id) return Defs[i].Volume;
            return null;
        }

        private static void Add(Func<string, string, int, int, string, string, IntSetting> makeInt,
            string id, params string[] words)
        {
            SoundDef d = new SoundDef { Id = id, Words = words };
            // Every machine is created with the same key, range 0..100, unit and description; only
            // the id differs.
            d.Volume = makeInt(id, "snd_volume", 0, 100, "%",
                "Volume of every sound made by this equipment for all players. 100 = vanilla, 0 = silent. Decided by the admin.");
            Defs.Add(d);
        }

        internal static void Initialize()
        {
            // Subscribing first means later changes are not missed. The immediate call sets the
            // flags for the values already loaded.
            Cfg.Changed += OnSettingsChanged;
            OnSettingsChanged();
        }

        /// <summary>
        /// The cache uses the name as given with ordinal comparison, while matching uses a
        /// lower-cased copy. "Smelter" and "smelter" therefore get separate cache entries but
        /// resolve to the same machine. Null or empty names return null and are not cached.
        /// </summary>
        internal static SoundDef DefFor(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            SoundDef known;
            if (ByPrefab.TryGetValue(prefab, out known)) return known;
            string n = prefab.ToLowerInvariant();
            SoundDef found = null;
            for (int i = 0; i < Defs.Count && found == null; i++)
            {
                string[] words = Defs[i].Words;
                for (int w = 0; w < words.Length; w++)
                {
                    if (n.Contains(words[w])) { found = Defs[i]; break; }
                }
            }
            // Cache the misses too, so the hot patch never re-walks the definitions.
            ByPrefab[prefab] = found;
            return found;
        }

        /// <summary>The AudioSources a machine plays itself. ZSFX and fading sources are left out.</summary>
        internal static Component[] PlainSources(GameObject root)
        {
            // Without a resolved AudioSource type the result is empty, and SoundScale then manages
            // only ZSFX sources.
            if (AudioType == null || AudioVolume == null) return new Component[0];
            Component[] all = root.GetComponentsInChildren(AudioType, true);
            List<Component> keep = new List<Component>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                // ZSFX sources are scaled through SetVolumeModifier, and EffectFade sources by the
                // fade patch, so both are left out here. Inactive children are included.
                if (all[i].GetComponent<ZSFX>() != null) continue;
                if (all[i].GetComponent<EffectFade>() != null) continue;
                keep.Add(all[i]);
            }
            return keep.ToArray();
        }

        /// <summary>The fields of a custom script that hold an <see cref="EffectList"/>.</summary>
        internal static FieldInfo[] EffectListFields(Type type)
        {
            FieldInfo[] cached;
            if (EffectFields.TryGetValue(type, out cached)) return cached;
            List<FieldInfo> found = new List<FieldInfo>();
            // Walks each class up to MonoBehaviour, excluding MonoBehaviour itself, and asks for
            // declared fields only. Private fields of base classes are found, and no field is
            // listed twice. Only fields typed exactly EffectList qualify; arrays or lists of them
            // are not collected.
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(EffectList)) found.Add(f);
            cached = found.ToArray();
            EffectFields[type] = cached;
            return cached;
        }

        /// <summary>Scale the sound on the spawned sources, in game volume units (1 = normal).</summary>
        internal static void ScaleEffect(GameObject[] created, float factor)
        {
            if (created == null) return;
            for (int i = 0; i < created.Length; i++)
            {
                GameObject go = created[i];
                if (go == null) continue;
                // Inactive children are included, and null objects and null components are
                // skipped.
                ZSFX[] sfx = go.GetComponentsInChildren<ZSFX>(true);
                for (int s = 0; s < sfx.Length; s++)
                    if (sfx[s] != null) sfx[s].SetVolumeModifier(factor);
            }
        }

        internal static float GetVolume(Component source)
        {
            // Any failure, including a missing property or a component that is not an AudioSource,
            // returns 1, the neutral volume.
            try { return FastGet != null ? FastGet(source) : (float)AudioVolume.GetValue(source, null); }
            catch { return 1f; }
        }

        internal static void SetVolume(Component source, float v)
        {
            // Failures are swallowed, so one bad source never interrupts a caller's loop.
            try
            {
                if (FastSet != null) FastSet(source, v);
                else AudioVolume.SetValue(source, v, null);
            }
            catch { }
        }
    }

    /// <summary>
    /// Holds a machine's sound sources and scales them to its loudness setting.
    /// </summary>
    internal sealed class SoundScale : MonoBehaviour
    {
        internal SoundDef Def;
        private ZSFX[] _sfx;
        private Component[] _plain;
        /// <summary>
        /// Volumes of _plain captured at Setup, matched by index. Apply multiplies these rather
        /// than the current volume, so repeated applies do not compound: a base of 0.8 at factor
        /// 0.5 is written as 0.4 every time.
        /// </summary>
        private float[] _plainBase;
        /// <summary>
        /// Last factor written. It starts at 1 to match sources that have not been touched.
        /// </summary>
        private float _applied = 1f;

        internal void Setup(SoundDef def)
        {
            Def = def;
            _sfx = GetComponentsInChildren<ZSFX>(true);
            _plain = SoundSystem.PlainSources(gameObject);
            _plainBase = new float[_plain.Length];
            for (int i = 0; i < _plain.Length; i++) _plainBase[i] = SoundSystem.GetVolume(_plain[i]);
            // Each EffectList held in a field of any script on the machine or its children is
            // mapped to this machine, so SoundEffectCreate can scale what it spawns. An EffectList
            // already mapped keeps its first owner; ConditionalWeakTable.Add would throw on a
            // duplicate key.
            MonoBehaviour[] scripts = GetComponentsInChildren<MonoBehaviour>(true);
            for (int s = 0; s < scripts.Length; s++)
            {
                if (scripts[s] == null || scripts[s] is SoundScale) continue;
                FieldInfo[] holds = SoundSystem.EffectListFields(scripts[s].GetType());
                for (int f = 0; f < holds.Length; f++)
                {
                    EffectList e = holds[f].GetValue(scripts[s]) as EffectList;
                    SoundDef owner;
                    if (e != null && !SoundSystem.Effects.TryGetValue(e, out owner)) SoundSystem.Effects.Add(e, def);
                }
            }
            // Registered before Apply, so later settings changes reach this machine too.
            SoundSystem.Live.Add(this);
            Apply();
        }

        /// <summary>Re-apply after a settings change, on every machine already placed.</summary>
        internal void Apply()
        {
            if (Def == null) return;
            float f = Def.Factor;
            // Skips work only when the factor is 1 and 1 is also what was last applied, as on a
            // fresh machine at default volume. Going back from 0.5 to 1 still runs and restores
            // the captured base volumes.
            if (Mathf.Approximately(f, _applied) && Mathf.Approximately(f, 1f)) return;
            _applied = f;
            if (_sfx != null)
                for (int i = 0; i < _sfx.Length; i++)
                    if (_sfx[i] != null) _sfx[i].SetVolumeModifier(f);
            if (_plain != null)
                for (int i = 0; i < _plain.Length; i++)
                    if (_plain[i] != null) SoundSystem.SetVolume(_plain[i], _plainBase[i] * f);
        }

        private void OnDestroy()
        {
            // Dropping the entry keeps the static set from holding destroyed machines.
            SoundSystem.Live.Remove(this);
        }
    }

    /// <summary>Give each known machine its sound controller when it is built or loaded.</summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class SoundPieceAwake
    {
        private static void Postfix(Piece __instance)
        {
            try
            {
                // Pieces whose ZNetView has no ZDO are ignored. An existing SoundScale stops this
                // patch from adding a second one.
                if (__instance == null || SoundSystem.Defs.Count == 0) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null) return;
                SoundDef def = SoundSystem.DefFor(Utils.GetPrefabName(__instance.gameObject));
                if (def == null || __instance.GetComponent<SoundScale>() != null) return;
                __instance.gameObject.AddComponent<SoundScale>().Setup(def);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the exception does not propagate out of the
                // piece's Awake.
                Plugin.Warn("Equipment sound: " + e.Message);
            }
        }
    }

    /// <summary>Scale sounds spawned by a machine's effect lists.</summary>
    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class SoundEffectCreate
    {
        private static void Postfix(EffectList __instance, GameObject[] __result)
        {
            // AnyChanged is false both when every volume is 100 and when OwnVolume is on. In those
            // cases the patch costs one flag check.
            if (!SoundSystem.AnyChanged || __instance == null || __result == null || __result.Length == 0) return;
            SoundDef def;
            // Only EffectLists registered by SoundScale.Setup are in the table, so spawns from
            // other effect lists are left alone.
            if (!SoundSystem.Effects.TryGetValue(__instance, out def) || def == null) return;
            float f = def.Factor;
            // Factors of 0.999 or more count as unchanged.
            if (f >= 0.999f) return;
            try { SoundSystem.ScaleEffect(__result, f); }
            catch { }
        }
    }

    /// <summary>The windmill sets its loop volume on every update; keep it scaled.</summary>
    [HarmonyPatch(typeof(Windmill), "UpdateAudio")]
    internal static class SoundWindmill
    {
        /// <summary>
        /// Read by reflection and cast as Component[]. Array covariance lets an AudioSource array
        /// pass that cast.
        /// </summary>
        private static readonly FieldInfo Loops =
            AccessTools.Field(typeof(Windmill), "m_sfxLoops");
        /// <summary>
        /// Maps an instance id to its controller. A cached null or destroyed controller is looked
        /// up again on the next call, and the whole cache is dropped once it exceeds 512 entries.
        /// </summary>
        private static readonly Dictionary<int, SoundScale> Scales =
            new Dictionary<int, SoundScale>();

        private static float FactorOf(Windmill w)
        {
            if (w == null) return 1f;
            int id = w.GetInstanceID();
            SoundScale s;
            if (!Scales.TryGetValue(id, out s) || s == null)
            {
                if (Scales.Count > 512) Scales.Clear();
                s = w.GetComponent<SoundScale>();
                Scales[id] = s;
            }
            return s != null && s.Def != null ? s.Def.Factor : 1f;
        }

        /// <summary>
        /// Undo the scaling before the game updates the loops; the postfix scales them again.
        /// </summary>
        private static void Prefix(Windmill __instance, out float __state)
        {
            __state = 1f;
            if (!SoundSystem.AnyChanged) return;
            try
            {
                float f = FactorOf(__instance);
                // Hands the factor to the postfix. It stays 1 when scaling is off, which makes the
                // postfix return at once.
                __state = f;
                // Near-zero factors are not divided, since dividing by them would produce huge
                // volumes. The postfix then forces silence.
                if (f >= 0.999f || f <= 0.001f || Loops == null) return;
                Component[] s = Loops.GetValue(__instance) as Component[];
                if (s == null) return;
                for (int i = 0; i < s.Length; i++)
                    if (s[i] != null) SoundSystem.SetVolume(s[i], SoundSystem.GetVolume(s[i]) / f);
            }
            catch { }
        }

        private static void Postfix(Windmill __instance, float __state)
        {
            try
            {
                if (__state >= 0.999f || Loops == null) return;
                Component[] s = Loops.GetValue(__instance) as Component[];
                if (s == null) return;
                for (int i = 0; i < s.Length; i++)
                    if (s[i] != null)
                        SoundSystem.SetVolume(s[i],
                            __state <= 0.001f ? 0f : Mathf.Min(1f, SoundSystem.GetVolume(s[i]) * __state));
            }
            catch { }
        }
    }

    /// <summary>Fading sources set their own volume on every update; scale it after them.</summary>
    [HarmonyPatch(typeof(EffectFade), "Update")]
    internal static class SoundEffectFade
    {
        private static readonly FieldInfo Source =
            AccessTools.Field(typeof(EffectFade), "m_audioSource");
        /// <summary>
        /// Unlike the windmill cache, a null owner is cached too, so a fade outside any machine
        /// costs one lookup. The cache resets past 2048 entries.
        /// </summary>
        private static readonly Dictionary<int, SoundScale> Owners =
            new Dictionary<int, SoundScale>();

        private static void Postfix(EffectFade __instance)
        {
            if (!SoundSystem.AnyChanged || Source == null || __instance == null) return;
            try
            {
                int id = __instance.GetInstanceID();
                SoundScale owner;
                if (!Owners.TryGetValue(id, out owner))
                {
                    if (Owners.Count > 2048) Owners.Clear();
                    owner = __instance.GetComponentInParent<SoundScale>();
                    Owners[id] = owner;
                }
                if (owner == null || owner.Def == null) return;
                float f = owner.Def.Factor;
                if (f >= 0.999f) return;
                Component src = Source.GetValue(__instance) as Component;
                if (src == null) return;
                // Runs after the fade has written its own volume, so multiplying scales that
                // update's value, and near-zero factors force silence. PlainSources leaves these
                // sources out, so SoundScale.Apply never touches them.
                SoundSystem.SetVolume(src, f <= 0.001f ? 0f : SoundSystem.GetVolume(src) * f);
            }
            catch { }
        }
    }
}
