/*
 * Gives eligible non-player creatures a random trait and element, stores the roll in the
 * creature's ZDO so every client agrees, and applies the effects locally. Awake creatures are
 * queued in Pending and resolved in small batches from Tick: the ZDO owner rolls a value, other
 * peers wait for it, and Track records an InfusedState and scales speed, attack interval and
 * senses, and adds a glow light. OnHit and AfterHit adjust damage, OnDeath spawns split children,
 * OnDrops changes loot, and Name and OnShowHud decorate the enemy HUD. States and StateList hold
 * the same tracked creatures and are kept in step by OnDestroyed, Regenerate and OnConfig.
 * Initialize must run first, since it fills the hex colour tables and subscribes to config
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UltimateQOL
{
    internal static class CreatureInfusions
    {
        /// <summary>
        /// Trait ids occupy the low four bits of the stored value; 0 means no trait, and they also
        /// index TraitColors and the CiTraits settings.
        /// </summary>
        internal const int Aggressive = 1, Quick = 2, Regenerating = 3, Vigilant = 4, Splitting = 5, Armored = 6, Vampiric = 7;
        /// <summary>
        /// Element ids are stored shifted left by four bits, so Quick with Frost packs as 2 | (2
        /// &lt;&lt; 4) = 34; they index ElementColors and CiElements.
        /// </summary>
        internal const int Fire = 1, Frost = 2, Lightning = 3, Poison = 4, Spirit = 5, Chaos = 6;

        private const int TraitCount = 7;
        private const int ElementCount = 6;
        /// <summary>
        /// Set on every rolled value so it is never 0, letting non-owners tell a roll of nothing
        /// apart from a creature that has not been rolled yet.
        /// </summary>
        private const int RolledFlag = 256;            // rolled at spawn, even as nothing
        /// <summary>
        /// Marks a creature spawned by a split; OnDrops empties its loot list.
        /// </summary>
        private const int ChildFlag = 512;

        /// <summary>
        /// ZDO key holding the packed value: trait bits 0-3, element bits 4-7, RolledFlag and
        /// ChildFlag.
        /// </summary>
        private static readonly int ZdoKey = "Cynotix.UQ.Trait".GetStableHashCode();

        /// <summary>
        /// Index 0 is the no-trait slot; indices 1 to 7 follow the trait ids above.
        /// </summary>
        private static readonly Color[] TraitColors =
        {
            Color.white,
            new Color(1.00f, 0.26f, 0.20f),     // aggressive
            new Color(1.00f, 0.32f, 0.92f),     // quick
            new Color(0.32f, 1.00f, 0.42f),     // regenerating
            new Color(0.30f, 0.95f, 1.00f),     // vigilant
            new Color(1.00f, 1.00f, 1.00f),     // splitting
            new Color(0.38f, 0.56f, 1.00f),     // armored
            new Color(0.86f, 0.10f, 0.36f),     // vampiric
        };
        private static readonly Color[] ElementColors =
        {
            Color.white,
            new Color(1.00f, 0.48f, 0.10f),     // fire
            new Color(0.56f, 0.86f, 1.00f),     // frost
            new Color(1.00f, 0.94f, 0.38f),     // lightning
            new Color(0.48f, 0.92f, 0.28f),     // poison
            new Color(0.86f, 0.86f, 1.00f),     // spirit
            new Color(0.76f, 0.36f, 1.00f),     // chaos
        };
        /// <summary>
        /// Hex strings for the colour tables, filled by Initialize and used in the rich-text name
        /// tags.
        /// </summary>
        private static readonly string[] TraitHex = new string[TraitColors.Length], ElementHex = new string[ElementColors.Length];

        /// <summary>
        /// Cached results of SettingOn and Difficulty.On, compared each Tick to notice when either
        /// flag flips.
        /// </summary>
        private static bool _on, _levelsOn;
        /// <summary>
        /// _sig is the last settings hash from Signature; _nameVersion is bumped on each applied
        /// config change so every cached name is rebuilt.
        /// </summary>
        private static int _sig, _nameVersion;
        private static int _levelSig;
        /// <summary>
        /// Dictionary for lookup by character and list for ordered iteration over the same tracked
        /// states; anything that adds or removes must touch both.
        /// </summary>
        private static readonly Dictionary<Character, InfusedState> States = new Dictionary<Character, InfusedState>();
        private static readonly List<InfusedState> StateList = new List<InfusedState>();

        /// <summary>
        /// A creature waiting to be resolved: it is not tried before Ready, and is dropped after
        /// GiveUp if its level or roll never arrives.
        /// </summary>
        private struct Waiting { internal Character C; internal float Ready, GiveUp; }
        private static readonly List<Waiting> Pending = new List<Waiting>();

        /// <summary>
        /// Next times the pending queue and the regeneration pass may run, which limits them to
        /// every 0.25 s and every 2 s.
        /// </summary>
        private static float _nextPending, _nextRegen;
        /// <summary>
        /// Count of live glow lights; Pulse is skipped while it is zero, so every create or destroy
        /// of a Light adjusts it.
        /// </summary>
        private static int _glows;
        /// <summary>
        /// Shared scratch list of candidate ids reused by Roll.
        /// </summary>
        private static readonly List<int> Pick = new List<int>(8);

        /// <summary>
        /// Reflection handles resolved on first use and then kept.
        /// </summary>
        private static AccessTools.FieldRef<CharacterDrop, Character> _dropCharacter;
        private static FieldInfo _hudsField, _level2, _level3;
        /// <summary>
        /// The EnemyHud whose m_huds dictionary is cached in _huds; it is re-read when a different
        /// hud instance calls in.
        /// </summary>
        private static EnemyHud _hudOwner;
        private static IDictionary _huds;
        private static Type _imageType;
        private static PropertyInfo _imageColor;
        private static bool _uiResolved;

        /// <summary>
        /// True only while the feature is on and at least one creature is tracked.
        /// </summary>
        internal static bool Active { get { return _on && StateList.Count > 0; } }

        /// <summary>
        /// Needs the setting on and this peer either being the config authority or connected to a
        /// server that also runs the mod.
        /// </summary>
        private static bool SettingOn { get { return Cfg.CiEnabled != null && Cfg.CiEnabled.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); } }
        /// <summary>
        /// Settings are percentages, so 100 becomes a multiplier of 1; an unbound setting counts as
        /// 100%.
        /// </summary>
        private static float TraitPower { get { return Cfg.CiTraitPower != null ? Cfg.CiTraitPower.Value / 100f : 1f; } }
        private static float InfusionPower { get { return Cfg.CiInfusionPower != null ? Cfg.CiInfusionPower.Value / 100f : 1f; } }

        internal static void Initialize()
        {
            // Fills the hex tables once; Name depends on these.
            for (int i = 0; i < TraitColors.Length; i++) TraitHex[i] = ColorUtility.ToHtmlStringRGB(TraitColors[i]);
            for (int i = 0; i < ElementColors.Length; i++) ElementHex[i] = ColorUtility.ToHtmlStringRGB(ElementColors[i]);
            // Records the starting state and signatures so the first OnConfig only acts on a real
            // change.
            _on = SettingOn;
            _levelsOn = Difficulty.On;
            _sig = Signature();
            _levelSig = CreatureLevels.Signature();
            Cfg.Changed += OnConfig;
        }

        internal static void OnAwake(Character c)
        {
            // Levels need resolving too, so queue whenever either feature is on.
            if (!(_on || _levelsOn) || c == null || c.IsPlayer()) return;
            float now = Time.time;
            // Tried no sooner than 0.3 s after awake and given up after 40 s.
            Pending.Add(new Waiting { C = c, Ready = now + 0.3f, GiveUp = now + 40f });
        }

        internal static void OnDestroyed(Character c)
        {
            // Levels are forgotten for every destroyed character, even when infusions are off or
            // nothing is tracked.
            CreatureLevels.Forget(c);
            // skip the hash if we never tracked anybody – this runs for every
            // destroyed character, which on a big map is a lot of them
            if (c == null || StateList.Count == 0) return;
            InfusedState st;
            if (!States.TryGetValue(c, out st)) return;
            States.Remove(c);
            StateList.Remove(st);
            // The glow Light goes with the destroyed character, so only the counter needs
            // adjusting.
            if (st.Glow != null) _glows--;
        }

        internal static void Tick()
        {
            // Polled every tick, so a flip of either flag is acted on even without a Cfg.Changed
            // event.
            if (SettingOn != _on || Difficulty.On != _levelsOn) OnConfig();
            if (!_on && !_levelsOn) return;
            float now = Time.time;

            if (Pending.Count > 0 && now >= _nextPending)
            {
                _nextPending = now + 0.25f;
                // At most 48 entries are attempted per pass; the rest wait for the next pass 0.25
                // s later.
                int budget = 48;
                // Walks backwards so the swap-with-last removal below only moves an entry that has
                // already been visited.
                for (int i = Pending.Count - 1; i >= 0 && budget > 0; i--)
                {
                    Waiting w = Pending[i];
                    // Live creatures not yet ready are skipped without using budget; destroyed
                    // ones fall through and are removed.
                    if (w.C != null && now < w.Ready) continue;
                    budget--;
                    bool done;
                    // An exception counts as done, so a failing creature leaves the queue instead
                    // of throwing on every pass.
                    try { done = Resolve(w, now); }
                    catch { done = true; }
                    // Swap-remove: the last entry fills slot i, which keeps removal O(1) but does
                    // not keep queue order.
                    if (done) { int last = Pending.Count - 1; Pending[i] = Pending[last]; Pending.RemoveAt(last); }
                }
            }

            if (_on && now >= _nextRegen)
            {
                _nextRegen = now + 2f;
                Regenerate();
            }

            // Pulse only runs while some glow exists.
            if (_glows > 0) Pulse(now);
        }

        /// <summary>
        /// Returns true when the entry can leave the queue: resolved, invalid, or waited past
        /// GiveUp.
        /// </summary>
        private static bool Resolve(Waiting w, float now)
        {
            Character c = w.C;
            if (c == null) return true;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();

            if (_levelsOn)
            {
                CreatureLevels.Decide(c, nv, zdo);
                CreatureLevels.Sync(c, zdo);
                // Levels come first; while they are still undecided the entry stays queued until
                // GiveUp, and infusions are not looked at.
                if (!CreatureLevels.Decided(zdo)) return now > w.GiveUp;
            }

            if (!_on) return true;

            // 0 means no peer has rolled yet; any rolled value carries RolledFlag and is never 0.
            int v = zdo.GetInt(ZdoKey, 0);
            if (v == 0)
            {
                // Only the ZDO owner rolls, so the creature ends up with a single result; the rest
                // keep waiting until GiveUp.
                if (!nv.IsOwner()) return now > w.GiveUp;     // the owner rolls, everyone else waits for the value
                v = Roll(c);
                zdo.Set(ZdoKey, v, false);
            }
            Track(c, nv, v);
            return true;
        }

        /// <summary>
        /// Excludes players, tamed creatures and the listed factions; bosses qualify only when
        /// CiBosses is on.
        /// </summary>
        private static bool Eligible(Character c)
        {
            if (c.IsPlayer() || c.IsTamed()) return false;
            Character.Faction f = c.GetFaction();
            if (f == Character.Faction.Players || f == Character.Faction.AnimalsVeg
                || f == Character.Faction.Dverger || f == Character.Faction.PlayerSpawned || f == Character.Faction.TrainingDummy) return false;
            if (c.IsBoss() && (Cfg.CiBosses == null || !Cfg.CiBosses.Value)) return false;
            return true;
        }

        /// <summary>
        /// Builds the packed value; an ineligible creature gets RolledFlag alone, which Track
        /// ignores.
        /// </summary>
        private static int Roll(Character c)
        {
            int v = RolledFlag;
            if (!Eligible(c)) return v;
            // Each level above 1 adds CiStarBonus percentage points: a level 3 creature with a
            // bonus of 5 gets +10 on both chances.
            float bonus = Mathf.Max(0, (int)c.GetLevel() - 1) * (Cfg.CiStarBonus != null ? Cfg.CiStarBonus.Value : 0);
            bool boss = c.IsBoss();

            int tc = Cfg.CiTraitChance != null ? Cfg.CiTraitChance.Value : 0;
            // With a 20% chance plus that +10, a random value under 0.30 wins a trait; the element
            // is rolled independently below.
            if (tc > 0 && Random.value * 100f < tc + bonus)
            {
                Pick.Clear();
                for (int i = 1; i <= TraitCount; i++)
                    if (Allowed(Cfg.CiTraits, i) && (i != Splitting || (!boss && c.GetLevel() >= 2))) Pick.Add(i);
                // A win with no allowed candidates leaves the value without a trait.
                if (Pick.Count > 0) v |= Pick[Random.Range(0, Pick.Count)];
            }

            int ic = Cfg.CiInfusionChance != null ? Cfg.CiInfusionChance.Value : 0;
            if (ic > 0 && Random.value * 100f < ic + bonus)
            {
                Pick.Clear();
                for (int i = 1; i <= ElementCount; i++)
                    if (Allowed(Cfg.CiElements, i)) Pick.Add(i);
                // The element is shifted into bits 4-7, above the trait.
                if (Pick.Count > 0) v |= Pick[Random.Range(0, Pick.Count)] << 4;
            }
            return v;
        }

        private static bool Allowed(BoolSetting[] list, int i)
        {
            // Index 0 and any index past the end of the setting array count as disabled.
            return i > 0 && i < list.Length && list[i] != null && list[i].Value;
        }

        // --- tracked state ---------------------------------------------

        private static void Track(Character c, ZNetView nv, int v)
        {
            // Unpacks the value; out-of-range ids are treated as nothing.
            int t = v & 15;
            int e = (v >> 4) & 15;
            if (t > TraitCount) t = 0;
            if (e > ElementCount) e = 0;
            // A creature that rolled nothing is never put in States.
            if (t == 0 && e == 0) return;        // nothing rolled, nothing left behind

            InfusedState st;
            // Already-tracked creatures, such as those re-queued by EnqueueAll, are updated in
            // place rather than added twice.
            if (!States.TryGetValue(c, out st))
            {
                st = new InfusedState { C = c, NView = nv };
                States[c] = st;
                StateList.Add(st);
            }
            st.Trait = t;
            st.Element = e;
            // Apply sets movement and senses, then RefreshHealth lets the owner fix max health.
            Apply(st);
            RefreshHealth(st);
        }

        /// <summary>
        /// The stored trait only counts while it is still enabled in settings, so switching a trait
        /// off disables it on creatures that already carry it.
        /// </summary>
        internal static int ActiveTrait(InfusedState st) { return st != null && Allowed(Cfg.CiTraits, st.Trait) ? st.Trait : 0; }
        internal static int ActiveElement(InfusedState st) { return st != null && Allowed(Cfg.CiElements, st.Element) ? st.Element : 0; }
        private static bool Infused(InfusedState st) { return ActiveTrait(st) != 0 || ActiveElement(st) != 0; }

        internal static InfusedState Get(Character c)
        {
            InfusedState st;
            return c != null && States.TryGetValue(c, out st) ? st : null;
        }

        /// <summary>
        /// Scales stats from the saved originals, never from current values, so applying again
        /// after a power change does not stack.
        /// </summary>
        private static void Apply(InfusedState st)
        {
            Character c = st.C;
            if (c == null) return;

            if (!st.Saved)
            {
                // Originals are captured only on the first Apply, before any change; Revert
                // restores these.
                st.Saved = true;
                st.Speed = c.m_speed; st.Walk = c.m_walkSpeed; st.Run = c.m_runSpeed;
                st.Swim = c.m_swimSpeed; st.FlySlow = c.m_flySlowSpeed; st.FlyFast = c.m_flyFastSpeed;
                st.Ai = c.GetBaseAI();
                st.Monster = st.Ai as MonsterAI;
                if (st.Ai != null) { st.View = st.Ai.m_viewRange; st.Hear = st.Ai.m_hearRange; }
                if (st.Monster != null) st.AttackInterval = st.Monster.m_minAttackInterval;
            }

            int t = ActiveTrait(st);

            float pw = TraitPower;
            // Quick at 100% power gives 1.4x every movement speed; other traits reset to 1x.
            float sp = t == Quick ? 1f + 0.40f * pw : 1f;
            c.m_speed = st.Speed * sp; c.m_walkSpeed = st.Walk * sp; c.m_runSpeed = st.Run * sp;
            c.m_swimSpeed = st.Swim * sp; c.m_flySlowSpeed = st.FlySlow * sp; c.m_flyFastSpeed = st.FlyFast * sp;
            if (st.Monster != null)
                st.Monster.m_minAttackInterval = st.AttackInterval * (t == Aggressive ? Mathf.Max(0.2f, 1f - 0.40f * pw) : 1f);

            if (st.Ai != null)
            {
                // Vigilant widens both view and hearing range, 1.6x at 100% power.
                float sight = t == Vigilant ? 1f + 0.60f * pw : 1f;
                st.Ai.m_viewRange = st.View * sight;
                st.Ai.m_hearRange = st.Hear * sight;
            }

            UpdateGlow(st);
            // Clears any star tint so OnShowHud repaints with the current colours, and the -1
            // version forces Name to rebuild.
            RestoreStars(st);
            st.NameVersion = -1;
        }

        /// <summary>
        /// Undoes Apply: stats return to saved values, the glow is removed and star colours
        /// restored.
        /// </summary>
        private static void Revert(InfusedState st)
        {
            Character c = st.C;
            if (c != null && st.Saved)
            {
                c.m_speed = st.Speed; c.m_walkSpeed = st.Walk; c.m_runSpeed = st.Run;
                c.m_swimSpeed = st.Swim; c.m_flySlowSpeed = st.FlySlow; c.m_flyFastSpeed = st.FlyFast;
                if (st.Monster != null) st.Monster.m_minAttackInterval = st.AttackInterval;
                if (st.Ai != null) { st.Ai.m_viewRange = st.View; st.Ai.m_hearRange = st.Hear; }
            }
            if (st.Glow != null)
            {
                try { UnityEngine.Object.Destroy(st.Glow.gameObject); } catch { }
                st.Glow = null;
                _glows--;
            }
            RestoreStars(st);
        }

        /// <summary>
        /// Only the owner of a live creature rewrites health; the target maximum is the base
        /// maximum times the level.
        /// </summary>
        private static void RefreshHealth(InfusedState st)
        {
            Character c = st.C;
            if (c == null || st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || c.IsDead()) return;
            float f = c.GetHealthPercentage();
            float max = c.GetMaxHealthBase() * c.GetLevel();
            // Skips when the maximum is already within half a point, so repeated calls do not
            // rewrite health every time.
            if (max <= 0f || Mathf.Abs(max - c.GetMaxHealth()) < 0.5f) return;
            c.SetMaxHealth(max);
            // Keeps the same fraction: at 40% of 100, a new maximum of 150 leaves 60 health.
            c.SetHealth(max * Mathf.Clamp01(f));
        }

        // extra health for infused creatures
        internal static float HealthFactor(Character c)
        {
            // Returns the multiplier for infused creatures only; with CiHealthBonus at 50 it is
            // 1.5.
            if (!_on || StateList.Count == 0) return 1f;
            InfusedState st;
            if (!States.TryGetValue(c, out st) || !Infused(st)) return 1f;
            return 1f + (Cfg.CiHealthBonus != null ? Cfg.CiHealthBonus.Value : 0) / 100f;
        }

        private static void Regenerate()
        {
            // Runs backwards so removing entries for destroyed characters does not skip any.
            for (int i = StateList.Count - 1; i >= 0; i--)
            {
                InfusedState st = StateList[i];
                // Also clears entries OnDestroyed missed, keeping the glow count right.
                if (st.C == null) { if (st.Glow != null) _glows--; StateList.RemoveAt(i); continue; }
                if (ActiveTrait(st) != Regenerating) continue;
                try
                {
                    if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || st.C.IsDead()) continue;
                    float max = st.C.GetMaxHealth();
                    // Heals 2% of max health per 2 s pass at 100% power, only on the owner and
                    // only when hurt.
                    if (st.C.GetHealth() < max) st.C.Heal(max * 0.02f * TraitPower, false);
                }
                catch { }
            }
            // A mismatch means entries were dropped above, so the dictionary is rebuilt from the
            // list to match it again.
            if (StateList.Count != States.Count)
            {
                States.Clear();
                for (int i = 0; i < StateList.Count; i++) States[StateList[i].C] = StateList[i];
            }
        }

        // --- element glow ----------------------------------------------

        private static void UpdateGlow(InfusedState st)
        {
            int e = ActiveElement(st);
            // A glow needs an active element, the glow setting, and a graphics session; in batch
            // mode no light is made.
            bool want = e != 0 && Cfg.CiGlow != null && Cfg.CiGlow.Value && !Application.isBatchMode;
            if (!want)
            {
                if (st.Glow != null)
                {
                    try { UnityEngine.Object.Destroy(st.Glow.gameObject); } catch { }
                    st.Glow = null;
                    _glows--;
                }
                return;
            }

            if (st.Glow == null)
            {
                GameObject go = new GameObject("UQ_InfusionGlow");
                go.transform.SetParent(st.C.transform, false);
                Vector3 center = st.C.GetCenterPoint();
                // Placed at the creature's centre point, converted to local space, so it follows
                // the creature as a child.
                go.transform.localPosition = st.C.transform.InverseTransformPoint(center);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;          // never worth it at 80 lights on screen
                // Range grows with body size: radius 0.5 gives 0.5 * 4 + 2.5 = 4.5, held between 3
                // and 12.
                l.range = Mathf.Clamp(st.C.GetRadius() * 4f + 2.5f, 3f, 12f);
                st.Glow = l;
                _glows++;
            }
            st.Glow.color = ElementColors[e];
            // GlowBase is the peak that Pulse swings below.
            st.GlowBase = 1.6f;
            st.Glow.intensity = st.GlowBase;
        }

        private static void Pulse(float now)
        {
            for (int i = 0; i < StateList.Count; i++)
            {
                InfusedState st = StateList[i];
                Light l = st.Glow;
                if (l == null) continue;
                // The instance id shifts the phase so nearby creatures do not pulse in step.
                float phase = now * 2.2f + (st.C != null ? st.C.GetInstanceID() * 0.37f : 0f);
                // Intensity swings between 60% and 100% of GlowBase.
                l.intensity = st.GlowBase * (0.8f + 0.2f * Mathf.Sin(phase));
                // Chaos cycles hue over about 8.3 s, offset by list position.
                if (st.Element == Chaos) l.color = Color.HSVToRGB(Mathf.Repeat(now * 0.12f + i * 0.1f, 1f), 0.7f, 1f);
            }
        }

        // --- combat ------------------------------------------------------

        internal static InfusedHit OnHit(Character victim, HitData hit)
        {
            // Called before damage is applied; the returned hook, if any, goes to AfterHit
            // afterwards.
            if (hit == null || victim == null) return null;
            Character attacker = hit.GetAttacker();
            // Self-hits are not treated as attacks, so a creature's own damage is not boosted.
            InfusedState a = attacker != null && attacker != victim ? Get(attacker) : null;
            InfusedState v = Get(victim);
            if (a == null && v == null) return null;

            float pw = TraitPower;
            float iw = InfusionPower;
            InfusedHit hook = null;

            if (a != null)
            {
                int at = ActiveTrait(a);
                // Aggressive scales every damage type, 1.3x at 100% power.
                if (at == Aggressive) hit.m_damage.Modify(1f + 0.30f * pw);

                int ae = ActiveElement(a);
                if (ae != 0)
                {
                    // The elemental bonus is based on the total after the Aggressive boost.
                    float dmg = hit.m_damage.GetTotalDamage();
                    if (dmg > 0f)
                    {
                        // Chaos picks fire to spirit at random per hit, since Unity's integer
                        // Range excludes 6.
                        int el = ae == Chaos ? Random.Range(1, 6) : ae;
                        // Adds 35% of the total at 100% power, 15% more for Chaos: a 100 damage
                        // hit from a fire creature gains 35 fire.
                        AddElement(ref hit.m_damage, el, dmg * 0.35f * iw * (ae == Chaos ? 1.15f : 1f));
                    }
                }

                // Records the victim's health before the hit so AfterHit can measure what was
                // really dealt.
                if (at == Vampiric) hook = new InfusedHit { Attacker = attacker, Health = victim.GetHealth() };
            }

            if (v != null)
            {
                // Armored cuts all damage to 0.65x at 100% power, never below 0.1x.
                if (ActiveTrait(v) == Armored) hit.m_damage.Modify(Mathf.Clamp(1f - 0.35f * pw, 0.1f, 1f));
                int ve = ActiveElement(v);
                // A creature resists its own element: 0.5x at 100% infusion power, down to 0x at
                // 200%.
                if (ve != 0) Resist(ref hit.m_damage, ve, Mathf.Clamp(1f - 0.50f * iw, 0f, 1f));
            }
            return hook;
        }

        internal static void AfterHit(Character victim, InfusedHit h)
        {
            if (h == null || h.Attacker == null || victim == null) return;
            // Only health actually lost counts, after armour and resistances; the attacker heals
            // 30% of it at 100% power.
            float dealt = h.Health - victim.GetHealth();
            if (dealt <= 0f || h.Attacker.IsDead()) return;
            h.Attacker.Heal(dealt * 0.30f * TraitPower, true);
        }

        private static void AddElement(ref HitData.DamageTypes d, int element, float amount)
        {
            switch (element)
            {
                case Fire:      d.m_fire += amount; break;
                case Frost:     d.m_frost += amount; break;
                case Lightning: d.m_lightning += amount; break;
                case Poison:    d.m_poison += amount; break;
                // Spirit, and any other id, goes to spirit damage.
                default:        d.m_spirit += amount; break;
            }
        }

        private static void Resist(ref HitData.DamageTypes d, int element, float factor)
        {
            switch (element)
            {
                case Fire:      d.m_fire *= factor; break;
                case Frost:     d.m_frost *= factor; break;
                case Lightning: d.m_lightning *= factor; break;
                case Poison:    d.m_poison *= factor; break;
                case Spirit:    d.m_spirit *= factor; break;
                default:
                    // chaos bites a little softer, so nothing ends up unkillable
                    float cf = Mathf.Lerp(1f, factor, 0.6f);
                    d.m_fire *= cf; d.m_frost *= cf; d.m_lightning *= cf; d.m_poison *= cf; d.m_spirit *= cf;
                    break;
            }
        }

        // --- split-on-death ---------------------------------------------

        internal static void OnDeath(Character c)
        {
            if (!_on || StateList.Count == 0) return;
            InfusedState st = Get(c);
            if (st == null || ActiveTrait(st) != Splitting) return;
            // Only the owner spawns children, so a split happens once on the network.
            if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || c.IsTamed()) return;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(c.gameObject));
            if (prefab == null) return;

            // Children are one level below the parent; a level 1 parent would give level 0, so it
            // does not split.
            int parentLv = (int)c.GetLevel() - 1;
            if (parentLv < 1) return;           // a level 1 creature does not split
            // Children of a level 3 or higher parent split again; a level 2 parent yields plain
            // level 1 children, ending the chain.
            int v = RolledFlag | ChildFlag | (parentLv >= 2 ? Splitting : 0);

            Vector3 at = c.transform.position;
            for (int i = 0; i < 2; i++)
            {
                // Each child is placed on a ring just outside the parent's radius, raised half a
                // unit.
                Vector2 off = Random.insideUnitCircle.normalized * (c.GetRadius() + 0.8f);
                GameObject go = UnityEngine.Object.Instantiate(prefab, at + new Vector3(off.x, 0.5f, off.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ZNetView child = go.GetComponent<ZNetView>();
                if (child != null && child.GetZDO() != null)
                {
                    // Writing the value at once means the child's own Resolve finds it non-zero
                    // and does not roll.
                    child.GetZDO().Set(ZdoKey, v, false);
                    // Marks the level decided so the level logic does not re-roll what SetLevel
                    // sets next.
                    CreatureLevels.MarkDone(child.GetZDO());    // the level is set below, not rolled
                }
                Character cc = go.GetComponent<Character>();
                // Level 1 is the spawned default, so only higher levels are set.
                if (cc != null && parentLv > 1) cc.SetLevel(parentLv);
            }
        }

        // --- extra loot ---------------------------------------------------

        internal static void OnDrops(CharacterDrop drop, List<KeyValuePair<GameObject, int>> list)
        {
            if (!_on || list == null || list.Count == 0) return;
            // The CharacterDrop's character field is read by reflection, bound once.
            if (_dropCharacter == null) _dropCharacter = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
            Character c = _dropCharacter(drop);
            if (c == null) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;
            int v = zdo.GetInt(ZdoKey, 0);

            // Split children drop nothing, so splitting cannot multiply loot.
            if ((v & ChildFlag) != 0)
            {
                list.Clear();
                return;
            }
            InfusedState st = Get(c);
            if (st == null || !Infused(st)) return;
            float bonus = (Cfg.CiLootBonus != null ? Cfg.CiLootBonus.Value : 0) / 100f;
            if (bonus <= 0f) return;

            // Trophies are left as they are; other stacks gain the bonus.
            for (int i = 0; i < list.Count; i++)
            {
                KeyValuePair<GameObject, int> drp = list[i];
                if (drp.Key == null || drp.Value <= 0) continue;
                ItemDrop item = drp.Key.GetComponent<ItemDrop>();
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) continue;
                float extra = drp.Value * bonus;
                int whole = (int)extra;
                // The fractional part becomes a chance: 3 items at 50% gives 1.5, so +1 or, half
                // the time, +2.
                if (Random.value < extra - whole) whole++;
                if (whole > 0) list[i] = new KeyValuePair<GameObject, int>(drp.Key, drp.Value + whole);
            }
        }

        // --- name + marker -----------------------------------------------

        internal static string Name(Character c, string baseName)
        {
            InfusedState st;
            if (!States.TryGetValue(c, out st)) return baseName;
            // Cache key mixing the config version and the translation version; either change
            // forces a rebuild.
            int key = _nameVersion * 397 + Translation.Version;
            // The cached name is also rebuilt when the base name passed in changes.
            if (st.NameVersion == key && st.BaseName == baseName) return st.Name;
            st.NameVersion = key;
            st.BaseName = baseName;

            int t = ActiveTrait(st);
            int e = ActiveElement(st);
            if (t == 0 && e == 0) { st.Name = baseName; return baseName; }

            StringBuilder sb = new StringBuilder(64);
            // Each tag is wrapped in a rich-text colour matching its trait or element.
            if (t != 0) sb.Append("<color=#").Append(TraitHex[t]).Append('>').Append(Translation.T("ci_tag_t" + t)).Append("</color>");
            if (e != 0)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append("<color=#").Append(ElementHex[e]).Append('>').Append(Translation.T("ci_tag_e" + e)).Append("</color>");
            }
            // The base name and tags are joined by the translated format string.
            st.Name = Translation.T("ci_name_fmt", baseName, sb.ToString());
            return st.Name;
        }

        internal static void OnShowHud(EnemyHud hud, Character c)
        {
            InfusedState st;
            if (!States.TryGetValue(c, out st)) return;

            // m_huds is fetched by reflection only when a different EnemyHud instance calls.
            if (!ReferenceEquals(hud, _hudOwner))
            {
                _hudOwner = hud;
                if (_hudsField == null) _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
                _huds = _hudsField != null ? _hudsField.GetValue(hud) as IDictionary : null;
            }
            if (_huds == null) return;
            object data = _huds[c];
            // Repaints only when the character's hud entry differs from the one already painted.
            if (data == null || data == st.Hud) return;
            st.Hud = data;
            // A new entry starts a fresh record; the old one's images are not restored here.
            st.Stars = null;
            st.StarOriginal = null;

            if (Cfg.CiStarColors == null || !Cfg.CiStarColors.Value) return;
            int t = ActiveTrait(st);
            int e = ActiveElement(st);
            if (t == 0 && e == 0) return;
            // Trait colour takes priority; the element colour is used only when there is no trait.
            Color color = t != 0 ? TraitColors[t] : ElementColors[e];
            if (!ResolveUi()) return;

            // Field handles are taken from the first hud entry's type and then reused.
            if (_level2 == null) _level2 = data.GetType().GetField("m_level2");
            if (_level3 == null) _level3 = data.GetType().GetField("m_level3");
            st.Stars = new List<Component>(4);
            st.StarOriginal = new List<Color>(4);
            Paint(_level2 != null ? _level2.GetValue(data) as Component : null, color, st);
            Paint(_level3 != null ? _level3.GetValue(data) as Component : null, color, st);
        }

        /// <summary>
        /// Same colour choice as OnShowHud, given to callers that paint stars themselves; false
        /// means leave them alone.
        /// </summary>
        internal static bool StarColor(Character c, out Color color)
        {
            color = Color.white;
            if (!_on || Cfg.CiStarColors == null || !Cfg.CiStarColors.Value) return false;
            InfusedState st;
            if (c == null || !States.TryGetValue(c, out st)) return false;
            int t = ActiveTrait(st);
            int e = ActiveElement(st);
            if (t == 0 && e == 0) return false;
            color = t != 0 ? TraitColors[t] : ElementColors[e];
            return true;
        }

        /// <summary>
        /// Null when the UI Image type cannot be found.
        /// </summary>
        internal static PropertyInfo ImageColor { get { return ResolveUi() ? _imageColor : null; } }
        internal static Type ImageType { get { return ResolveUi() ? _imageType : null; } }

        private static bool ResolveUi()
        {
            if (!_uiResolved)
            {
                // Set first, so a failed lookup is not retried.
                _uiResolved = true;
                _imageType = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
                if (_imageType != null) _imageColor = _imageType.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);
            }
            return _imageType != null && _imageColor != null;
        }

        private static void Paint(Component root, Color color, InfusedState st)
        {
            if (root == null) return;
            // Includes inactive children, so hidden star images are tinted too.
            Component[] imgs = root.GetComponentsInChildren(_imageType, true);
            for (int i = 0; i < imgs.Length; i++)
            {
                Component img = imgs[i];
                if (img == null) continue;
                try
                {
                    // The original colour is stored before tinting so RestoreStars can undo it;
                    // alpha is kept.
                    Color o = (Color)_imageColor.GetValue(img, null);
                    st.Stars.Add(img);
                    st.StarOriginal.Add(o);
                    _imageColor.SetValue(img, new Color(color.r, color.g, color.b, o.a), null);
                }
                catch { }
            }
        }

        private static void RestoreStars(InfusedState st)
        {
            if (st.Stars != null && _imageColor != null)
            {
                for (int i = 0; i < st.Stars.Count; i++)
                {
                    Component img = st.Stars[i];
                    if (img == null) continue;
                    // Originals pair with Stars by index.
                    try { _imageColor.SetValue(img, st.StarOriginal[i], null); } catch { }
                }
            }
            st.Stars = null;
            st.StarOriginal = null;
            // Clearing Hud lets the next OnShowHud repaint.
            st.Hud = null;
        }

        // --- settings / state ----------------------------------------------

        private static void EnqueueAll()
        {
            if (!_on && !_levelsOn) return;
            List<Character> all = Character.GetAllCharacters();
            float now = Time.time;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && !all[i].IsPlayer()) Pending.Add(new Waiting { C = all[i], Ready = now, GiveUp = now + 40f });
        }

        /// <summary>
        /// Hash of the infusion settings; any difference from _sig makes OnConfig re-apply.
        /// </summary>
        private static int Signature()
        {
            int s = SettingOn ? 1 : 0;
            s = s * 31 + (Cfg.CiTraitPower != null ? Cfg.CiTraitPower.Value : 0);
            s = s * 31 + (Cfg.CiInfusionPower != null ? Cfg.CiInfusionPower.Value : 0);
            s = s * 31 + (Cfg.CiHealthBonus != null ? Cfg.CiHealthBonus.Value : 0);
            s = s * 31 + (Cfg.CiNameTag != null && Cfg.CiNameTag.Value ? 1 : 0);
            s = s * 31 + (Cfg.CiStarColors != null && Cfg.CiStarColors.Value ? 1 : 0);
            s = s * 31 + (Cfg.CiGlow != null && Cfg.CiGlow.Value ? 1 : 0);
            // Each trait and element toggle adds one digit, so enabling or disabling one changes
            // the hash.
            for (int i = 1; i < Cfg.CiTraits.Length; i++) s = s * 3 + (Allowed(Cfg.CiTraits, i) ? 1 : 0);
            for (int i = 1; i < Cfg.CiElements.Length; i++) s = s * 3 + (Allowed(Cfg.CiElements, i) ? 1 : 0);
            return s;
        }

        private static void OnConfig()
        {
            // Level settings are checked first; a change restores levels if they were turned off
            // and re-queues everyone.
            int ls = CreatureLevels.Signature();
            if (ls != _levelSig)
            {
                _levelSig = ls;
                _levelsOn = Difficulty.On;
                if (!_levelsOn) CreatureLevels.RestoreAll();    // everyone back to their own level
                EnqueueAll();
            }
            bool on = SettingOn;
            int s = Signature();
            if (on == _on && s == _sig) return;

            bool wasOn = _on;
            _on = on;
            _sig = s;
            // Bumping the version invalidates every cached name.
            _nameVersion++;

            if (!on)
            {
                // Reverts from a copy before the collections are cleared.
                List<InfusedState> all = new List<InfusedState>(StateList);
                for (int i = 0; i < all.Count; i++) { try { Revert(all[i]); } catch { } }
                States.Clear();
                StateList.Clear();
                // The queue is kept while levels still need resolving.
                if (!_levelsOn) Pending.Clear();       // nothing left to resolve
                _glows = 0;
                // Runs after _on is false, so HealthFactor reports 1 for each creature being
                // refreshed.
                for (int i = 0; i < all.Count; i++) { try { RefreshHealth(all[i]); } catch { } }
            }
            else if (!wasOn)
            {
                // Turning on queues every existing creature to read or roll its value.
                EnqueueAll();
            }
            else
            {
                // Settings changed while on: re-applies stats from saved originals and refreshes
                // health for each tracked creature.
                for (int i = 0; i < StateList.Count; i++) { try { Apply(StateList[i]); RefreshHealth(StateList[i]); } catch { } }
            }
        }
    }
}
