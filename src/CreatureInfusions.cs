/*
 * Gives wild creatures a rolled trait and element and applies the effects in stats, combat, loot,
 * names, star colours and a glow. OnAwake and EnqueueAll add creatures to the Pending queue. Tick
 * works through that queue: Resolve lets CreatureLevels settle the level, then reads the packed
 * roll from the ZDO or has the owner write one, and Track keeps an InfusedState in both States and
 * StateList. Apply bakes the stat changes. The combat, death and drop hooks read that same state.
 * OnConfig compares setting signatures and then reverts, reapplies or re-enqueues. Initialize must
 * run first, because it fills the hex colour strings that Name uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Creature infusions: a wild creature may roll one trait — aggressive,
    // quick, regenerating, vigilant, splitting, armored, vampiric, shielded,
    // thorns, explosive, summoner, unshakable, giant, furious, draining,
    // corrosive, undying, leader, treasure or evolving — and may also be
    // steeped in an element: fire, frost, lightning, poison, spirit or chaos.
    // Higher-level creatures roll more often; bosses only when allowed, and
    // never as summoners, giants, splitters or treasure carriers.
    //
    // The trait and element tint the creature's name and its level stars,
    // and an element or treasure lights a soft glow around it.
    //
    // The roll lives on the creature's ZDO, so the owner decides once and
    // every client shows the same creature.
    internal static class CreatureInfusions
    {
        // Traits
        internal const int Aggressive = 1;
        internal const int Quick = 2;
        internal const int Regenerating = 3;
        internal const int Vigilant = 4;
        internal const int Splitting = 5;
        internal const int Armored = 6;
        /// <summary>
        /// Vampiric is the highest trait stored unshifted in bits 0-3, and Pack compares against
        /// it. A trait of 8 or more would not fit in four bits anyway.
        /// </summary>
        internal const int Vampiric = 7;
        // Elements
        internal const int Fire = 1;
        internal const int Frost = 2;
        internal const int Lightning = 3;
        internal const int Poison = 4;
        internal const int Spirit = 5;
        internal const int Chaos = 6;
        // Traits 8-20 are packed above the flags, so values already stored
        // for traits 1-7 stay readable.
        internal const int Shielded = 8;
        internal const int Thorns = 9;
        internal const int Explosive = 10;
        internal const int Summoner = 11;
        internal const int Unshakable = 12;
        internal const int Giant = 13;
        internal const int Furious = 14;
        internal const int Draining = 15;
        internal const int Corrosive = 16;
        internal const int Undying = 17;
        internal const int Leader = 18;
        internal const int Treasure = 19;
        /// <summary>
        /// Evolving is the largest trait value. Roll loops from 1 to TraitCount, and Track discards
        /// any decoded trait above TraitCount, so both constants must grow together.
        /// </summary>
        internal const int Evolving = 20;
        private const int TraitCount = 20;
        /// <summary>
        /// The element field spans bits 4-7 and could hold up to 15. Track drops any value above
        /// ElementCount to "no element".
        /// </summary>
        private const int ElementCount = 6;

        // ZDO layout: bits 0-3 traits 1-7, bits 4-7 element, bit 8 rolled,
        // bit 9 spawned from another creature, bit 10 one-time trait used,
        // bits 12-16 traits 8-20, bits 18-19 evolutions performed.
        private const int RolledFlag = 256;
        /// <summary>
        /// Bit 9 marks Summoner or Splitting copies. Their drops are cleared in OnDrops, and
        /// Resolve skips tracking once CreatureTraitFx reports them expired. The rolled flag (bit
        /// 8, 256) is what makes every decided value nonzero.
        /// </summary>
        private const int ChildFlag = 512;
        /// <summary>
        /// Bit 10 is shared by Summoner and Undying. A creature carries only one trait, so the same
        /// bit can record either one-time use.
        /// </summary>
        private const int UsedFlag = 1024;
        /// <summary>
        /// Two bits from here hold the evolution count, 0 to 3. Evolve stops at 2, so the value 3
        /// never appears.
        /// </summary>
        private const int EvolveShift = 18;

        /// <summary>
        /// Built lazily on the first OnDrops call. It reads CharacterDrop's m_character field,
        /// which is not public.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<CharacterDrop, Character> _dropCharacter;
        private static FieldInfo _hudsField;
        private static FieldInfo _level2;
        private static FieldInfo _level3;
        private static EnemyHud _hudOwner;
        /// <summary>
        /// The EnemyHud m_huds dictionary, keyed by Character. It is re-read only when a different
        /// EnemyHud instance calls OnShowHud.
        /// </summary>
        private static System.Collections.IDictionary _huds;
        private static Type _imageType;
        private static PropertyInfo _imageColor;
        /// <summary>
        /// Set on the first ResolveUi call whether or not the lookup succeeds, so a failed
        /// reflection search is not repeated.
        /// </summary>
        private static bool _uiResolved;
        /// <summary>
        /// Ready is the earliest time Resolve may look at the creature. GiveUp is when an
        /// unresolved wait is abandoned.
        /// </summary>
        private struct Waiting { internal Character C; internal float Ready; internal float GiveUp; }

        /// <summary>
        /// Snapshots of SettingOn and Difficulty.On. Tick compares them with the live values to
        /// notice changes that did not come through Cfg.Changed.
        /// </summary>
        private static bool _on;
        private static bool _levelsOn;
        /// <summary>
        /// The last setting signatures that were applied. OnConfig only acts when one of them
        /// differs.
        /// </summary>
        private static int _sig, _levelSig;
        /// <summary>
        /// Bumped on every infusion setting change and folded into the Name cache key, so cached
        /// tags are rebuilt.
        /// </summary>
        private static int _nameVersion;
        /// <summary>
        /// Throttles: the Pending queue is scanned at most every 0.25 s, and Regenerate runs every
        /// 2 s.
        /// </summary>
        private static float _nextPending, _nextRegen;
        /// <summary>
        /// Count of live glow lights. Pulse is skipped entirely while it is zero, so it must be
        /// kept in step wherever a light is created or destroyed.
        /// </summary>
        private static int _glows;

        /// <summary>
        /// GetStableHashCode produces the same number on every peer, so owner and clients read and
        /// write the same ZDO entry.
        /// </summary>
        private static readonly int ZdoKey = "Cynotix.UQ.Trait".GetStableHashCode();

        // Colours indexed like the traits and elements they stand for.
        private static readonly Color[] TraitColors = new Color[]
        {
            Color.white,
            new Color(1f, 0.26f, 0.2f),
            new Color(1f, 0.32f, 0.92f),
            new Color(0.32f, 1f, 0.42f),
            new Color(0.3f, 0.95f, 1f),
            new Color(1f, 1f, 1f),
            new Color(0.38f, 0.56f, 1f),
            new Color(0.86f, 0.1f, 0.36f),
            new Color(0.7f, 0.82f, 0.95f),
            new Color(0.55f, 0.75f, 0.15f),
            new Color(1f, 0.45f, 0.05f),
            new Color(0.62f, 0.35f, 1f),
            new Color(0.62f, 0.62f, 0.62f),
            new Color(0.72f, 0.48f, 0.25f),
            new Color(0.75f, 0.05f, 0.05f),
            new Color(0.85f, 1f, 0.25f),
            new Color(0.15f, 0.85f, 0.6f),
            new Color(1f, 0.95f, 0.7f),
            new Color(1f, 0.6f, 0.6f),
            new Color(1f, 0.84f, 0.1f),
            new Color(0.7f, 1f, 0.85f)
        };
        /// <summary>
        /// Element colours follow the element numbers. Index 0 stands for "none" and is never
        /// shown.
        /// </summary>
        private static readonly Color[] ElementColors = new Color[]
        {
            Color.white,
            new Color(1f, 0.48f, 0.1f),
            new Color(0.56f, 0.86f, 1f),
            new Color(1f, 0.94f, 0.38f),
            new Color(0.48f, 0.92f, 0.28f),
            new Color(0.86f, 0.86f, 1f),
            new Color(0.76f, 0.36f, 1f)
        };
        /// <summary>
        /// Six-digit RGB strings without a leading '#' (Name adds it). They are empty until
        /// Initialize fills them.
        /// </summary>
        private static readonly string[] TraitHex = new string[TraitColors.Length];
        private static readonly string[] ElementHex = new string[ElementColors.Length];

        /// <summary>
        /// States finds a creature's state quickly. StateList holds the same objects for ordered
        /// iteration. Regenerate rebuilds States from StateList whenever their counts differ.
        /// </summary>
        private static readonly Dictionary<Character, InfusedState> States = new Dictionary<Character, InfusedState>();
        private static readonly List<InfusedState> StateList = new List<InfusedState>();
        /// <summary>
        /// Work queue for Resolve. Entries are removed by swapping with the last one, so the order
        /// is not kept and the same creature may appear more than once.
        /// </summary>
        private static readonly List<Waiting> Pending = new List<Waiting>();
        /// <summary>
        /// Living Leader creatures, rebuilt on each 2-second Regenerate pass. OnHit and Led read
        /// this list, so a new or dead leader is noticed with up to that delay.
        /// </summary>
        private static readonly List<InfusedState> Leaders = new List<InfusedState>();
        /// <summary>
        /// Scratch lists, reused to avoid an allocation per roll or per Corrode call. Each is
        /// cleared before use.
        /// </summary>
        private static readonly List<int> Pick = new List<int>(8);
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        // Traits 1-7 sit in the low bits; later traits are shifted above
        // the flags.
        private static int Pack(int trait) => trait > Vampiric ? trait << 12 : trait;
        /// <summary>
        /// Reads the low nibble first. If it is zero, the trait comes from bits 12-16. Example:
        /// Shielded with Frost is 256 | (8 &lt;&lt; 12) | (2 &lt;&lt; 4) = 33056. The low nibble is
        /// 0, so (33056 &gt;&gt; 12) &amp; 31 gives 8. Element bits 4-7 never reach either field.
        /// </summary>
        private static int TraitOf(int v)
        {
            int u = v & 15;
            return u == 0 ? (v >> 12) & 31 : u;
        }

        // ---- player controls ----
        internal static bool Active => _on && StateList.Count > 0;

        /// <summary>
        /// Infusions count as on only when the option is set and this peer is the config authority
        /// or the server also runs the mod.
        /// </summary>
        private static bool SettingOn => Cfg.CiEnabled != null && Cfg.CiEnabled.Value
            && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);
        /// <summary>
        /// Percent settings become multipliers, so 100 becomes 1.0 and 150 becomes 1.5. A missing
        /// config entry counts as 1.
        /// </summary>
        private static float TraitPower => Cfg.CiTraitPower == null ? 1f : Cfg.CiTraitPower.Value / 100f;
        private static float InfusionPower => Cfg.CiInfusionPower == null ? 1f : Cfg.CiInfusionPower.Value / 100f;
        // ---- setup ----
        // The colours' rich text once instead of per name.
        internal static void Initialize()
        {
            // ColorUtility.ToHtmlStringRGB yields six hex digits without alpha, and Name wraps
            // them in a <color=#...> tag.
            for (int i = 0; i < TraitColors.Length; i++)
                TraitHex[i] = ColorUtility.ToHtmlStringRGB(TraitColors[i]);
            for (int i = 0; i < ElementColors.Length; i++)
                ElementHex[i] = ColorUtility.ToHtmlStringRGB(ElementColors[i]);

            // Snapshots taken here mean the first OnConfig call only reacts to a real change in
            // settings.
            _on = SettingOn;
            _levelsOn = Difficulty.On;
            _sig = Signature();
            _levelSig = CreatureLevels.Signature();
            Cfg.Changed += OnConfig;
        }

        // A creature has come alive. Effects apply a moment later, once its
        // ZDO is ready and any level has been set.
        internal static void OnAwake(Character c)
        {
            // && binds tighter than ||, so the method returns when both features are off, or when
            // the creature is null or a player.
            if (!_on && !_levelsOn || c == null || c.IsPlayer()) return;
            float now = Time.time;
            // Example: a creature waking at Time.time 100 becomes ready at 100.3 and is abandoned
            // at 140 if its level or roll never settles.
            Pending.Add(new Waiting { C = c, Ready = now + 0.3f, GiveUp = now + 40f });
        }

        // A creature has left the world. Its difficulty level is forgotten
        // whether or not infusions are on.
        internal static void OnDestroyed(Character c)
        {
            // The level record is dropped before any infusion check, so it is released even when
            // infusions are off.
            CreatureLevels.Forget(c);
            if (c == null || StateList.Count == 0) return;
            if (!States.TryGetValue(c, out InfusedState st)) return;
            States.Remove(c);
            StateList.Remove(st);
            // The glow light is a child of the creature's GameObject and goes with it, so only the
            // counter needs adjusting. Any queued Pending entry is left in place; Resolve discards
            // it once the creature reads as null.
            if (st.Glow != null) _glows--;
        }

        // ---- per-frame upkeep ----
        // Each tick handles a bounded number of work items; with many
        // creatures the per-frame cost stays flat.
        internal static void Tick()
        {
            // Catches a change in the master switch or the difficulty switch even when no
            // Cfg.Changed event fired.
            if (SettingOn != _on || Difficulty.On != _levelsOn) OnConfig();
            if (!_on && !_levelsOn) return;
            float now = Time.time;

            // 1. New arrivals get their roll and their effects.
            if (Pending.Count > 0 && now >= _nextPending)
            {
                _nextPending = now + 0.25f;
                // At most 48 ready items are resolved per pass. Entries still waiting for Ready do
                // not use up budget.
                int budget = 48;
                // The loop runs backwards because the swap-removal below moves in the last
                // element, which this pass has already visited. No unvisited entry is skipped.
                for (int i = Pending.Count - 1; i >= 0 && budget > 0; i--)
                {
                    Waiting w = Pending[i];
                    // A destroyed creature reads as null and skips the delay, so Resolve drops it
                    // at once.
                    if (w.C != null && now < w.Ready) continue;
                    budget--;
                    bool finished;
                    // A throw counts as finished, so a creature that keeps failing is not retried
                    // every quarter second.
                    try { finished = Resolve(w, now); }
                    catch { finished = true; }
                    if (finished)
                    {
                        // Removal in constant time by moving the last entry into slot i. Queue
                        // order does not matter.
                        int last = Pending.Count - 1;
                        Pending[i] = Pending[last];
                        Pending.RemoveAt(last);
                    }
                }
            }

            // 2. Slow trait upkeep: Leader, Regenerating, Furious.
            if (_on && now >= _nextRegen) { _nextRegen = now + 2f; Regenerate(); }

            // 3. Glow pulse.
            if (_glows > 0) Pulse(now);

            // 4. Delayed trait effects.
            if (CreatureTraitFx.Busy) CreatureTraitFx.Tick(now);
        }

        /// <summary>
        /// Unlike Active, this ignores whether any creature is tracked.
        /// </summary>
        internal static bool Running => _on;

        // Decide (owner) and read (everyone) one creature. Returns true
        // when the item can be dropped from the queue.
        private static bool Resolve(Waiting w, float now)
        {
            // Returning false keeps the item for another attempt on the next pass, every 0.25 s,
            // until GiveUp.
            Character c = w.C;
            if (c == null) return true;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();

            // Difficulty level first — the roll below prefers stronger foes.
            if (_levelsOn)
            {
                // Levels are decided and synced before the roll because Roll reads c.GetLevel()
                // for both the star bonus and the Splitting rule.
                CreatureLevels.Decide(c, nv, zdo);
                CreatureLevels.Sync(c, zdo);
                if (!CreatureLevels.Decided(zdo))
                {
                    // Not decided yet: wait, retrying until GiveUp.
                    return now > w.GiveUp;
                }
            }
            // With only difficulty levels enabled, the work ends once the level is settled.
            if (!_on) return true;

            // A value of 0 means no roll has been written yet. Every roll includes the rolled
            // flag, even one that gave nothing.
            int v = zdo.GetInt(ZdoKey, 0);
            if (v == 0)
            {
                // Only the owner rolls. Other peers wait for its value to reach the ZDO.
                if (!nv.IsOwner()) return now > w.GiveUp;   // owner not here yet
                v = Roll(c);
                // The value is written to the ZDO so every client tracks the same trait and
                // element.
                zdo.Set(ZdoKey, v);
            }
            // A summoned or split copy whose expiry CreatureTraitFx reports as passed is not
            // tracked at all.
            if ((v & ChildFlag) != 0 && CreatureTraitFx.Expired(nv, zdo)) return true;

            // Track is called even for plain rolls, which carry only the flag; Track returns early
            // for those.
            Track(c, nv, v);
            return true;
        }

        // ---- rolling ----
        private static bool Eligible(Character c)
        {
            if (c.IsPlayer() || c.IsTamed()) return false;
            Character.Faction f = c.GetFaction();
            // The Dverger-to-TrainingDummy check is a range over the enum's numeric order, so
            // every faction declared between those two is excluded as well.
            if (f == Character.Faction.Players || f == Character.Faction.AnimalsVeg
                || (f >= Character.Faction.Dverger && f <= Character.Faction.TrainingDummy)) return false;
            // A boss qualifies only when the boss option exists and is switched on.
            if (c.IsBoss() && (Cfg.CiBosses == null || !Cfg.CiBosses.Value)) return false;
            return true;
        }

        /// <summary>
        /// Example: a level-3 creature with a star bonus of 10 gets lift = 2 × 10 = 20. With a
        /// trait chance of 15, Random.value × 100 must fall below 35, a 35 % chance. A chance of 0
        /// disables the draw even when lift is positive, and chances at or above 100 always
        /// succeed.
        /// </summary>
        private static int Roll(Character c)
        {
            // Even an ineligible creature returns the rolled flag, so Resolve sees a nonzero value
            // and never rolls it again.
            int v = RolledFlag;
            if (!Eligible(c)) return v;
            // Stronger creatures draw a higher chance: a bonus per star.
            float lift = Mathf.Max(0, c.GetLevel() - 1)
                       * (Cfg.CiStarBonus != null ? Cfg.CiStarBonus.Value : 0);

            bool boss = c.IsBoss();
            int traitChance = Cfg.CiTraitChance != null ? Cfg.CiTraitChance.Value : 0;
            if (traitChance > 0 && UnityEngine.Random.value * 100f < traitChance + lift)
            {
                Pick.Clear();
                for (int t = 1; t <= TraitCount; t++)
                {
                    // Only traits switched on in the settings are candidates.
                    if (!Allowed(Cfg.CiTraits, t)) continue;
                    // Splitting needs a level to hand down, and never on bosses.
                    if (t == Splitting && (boss || c.GetLevel() < 2)) continue;
                    // Bosses do not summon, grow or carry treasure.
                    if (boss && (t == Summoner || t == Giant || t == Treasure)) continue;
                    // Treasure carriers need a monster AI to flee with.
                    if (t == Treasure && !(c.GetBaseAI() is MonsterAI)) continue;
                    Pick.Add(t);
                }
                // Every allowed trait has the same chance. If the rules leave nothing to pick, the
                // creature keeps just the flag.
                if (Pick.Count > 0)
                    v |= Pack(Pick[UnityEngine.Random.Range(0, Pick.Count)]);
            }

            int infusionChance = Cfg.CiInfusionChance != null ? Cfg.CiInfusionChance.Value : 0;
            if (infusionChance > 0 && UnityEngine.Random.value * 100f < infusionChance + lift)
            {
                Pick.Clear();
                // The chosen element is shifted into bits 4-7. Poison (4) becomes 64.
                for (int e = 1; e <= ElementCount; e++)
                    if (Allowed(Cfg.CiElements, e)) Pick.Add(e);
                if (Pick.Count > 0)
                    v |= Pick[UnityEngine.Random.Range(0, Pick.Count)] << 4;
            }
            return v;
        }

        /// <summary>
        /// The settings arrays are indexed by trait or element number. Index 0 and any index past
        /// the array's end count as not allowed.
        /// </summary>
        private static bool Allowed(BoolSetting[] list, int i)
            => i > 0 && i < list.Length && list[i] != null && list[i].Value;

        // ---- tracking and effects ----
        private static void Track(Character c, ZNetView nv, int v)
        {
            // Bits 4-7 hold the element, independent of where the trait is packed.
            int trait = TraitOf(v), element = (v >> 4) & 15;
            if (trait > TraitCount) trait = 0;     // infusions from a newer version
            if (element > ElementCount) element = 0;
            if (trait == 0 && element == 0) return;     // ordinary creature

            // Resolve can reach the same creature again, for example after EnqueueAll. The
            // existing state is then reused, which keeps its saved original stats.
            if (!States.TryGetValue(c, out InfusedState st))
            {
                st = new InfusedState { C = c, NView = nv };
                States[c] = st;
                StateList.Add(st);
            }
            st.Trait = trait;
            st.Element = element;
            // One-time use and evolution count are restored from the ZDO, so a creature that is
            // reloaded or seen by another peer keeps them.
            st.Used = (v & UsedFlag) != 0;
            st.Evolved = (v >> EvolveShift) & 3;
            Apply(st);
            RefreshHealth(st);
        }

        // The part of a creature's infusion the options still allow —
        // switching a trait off disables it without un-rolling the creature.
        internal static int ActiveTrait(InfusedState st)
            => st == null || !Allowed(Cfg.CiTraits, st.Trait) ? 0 : st.Trait;
        /// <summary>
        /// Like ActiveTrait, this filters the stored element through the current options. Null
        /// state yields 0.
        /// </summary>
        internal static int ActiveElement(InfusedState st)
            => st == null || !Allowed(Cfg.CiElements, st.Element) ? 0 : st.Element;
        /// <summary>
        /// True if either part is still allowed. HealthFactor and OnDrops use this to decide
        /// whether bonuses apply.
        /// </summary>
        private static bool Infused(InfusedState st)
            => ActiveTrait(st) != 0 || ActiveElement(st) != 0;

        // The infusion state of a creature. Null for the ordinary.
        internal static InfusedState Get(Character c)
            => c != null && States.TryGetValue(c, out InfusedState st) ? st : null;

        // Bakes the trait's statistic changes into the creature. The original
        // values are saved once, so the changes can be recomputed and undone.
        private static void Apply(InfusedState st)
        {
            // Apply may run many times per creature (on Track and on option changes). The
            // originals are captured only on the first call, and every call multiplies those
            // originals, so effects never compound.
            Character c = st.C;
            if (c == null) return;
            if (!st.Saved)
            {
                st.Saved = true;
                st.Speed = c.m_speed; st.Walk = c.m_walkSpeed; st.Run = c.m_runSpeed;
                st.Swim = c.m_swimSpeed; st.FlySlow = c.m_flySlowSpeed; st.FlyFast = c.m_flyFastSpeed;
                st.Ai = c.GetBaseAI();
                st.Monster = st.Ai as MonsterAI;
                if (st.Ai != null) { st.View = st.Ai.m_viewRange; st.Hear = st.Ai.m_hearRange; }
                if (st.Monster != null)
                {
                    st.AttackInterval = st.Monster.m_minAttackInterval;
                    st.FleeLow = st.Monster.m_fleeIfLowHealth;
                    st.FleeTime = st.Monster.m_fleeTimeSinceHurt;
                }
            }

            int trait = ActiveTrait(st);
            float tp = TraitPower;
            // Examples at trait power 100: Quick gives 1.4 and Giant gives 0.85. At power 400,
            // Giant would give 0.4 but is clamped to 0.5.
            float moveFactor = trait == Quick
                ? 1f + 0.4f * tp
                : trait == Giant ? Mathf.Clamp(1f - 0.15f * tp, 0.5f, 1f) : 1f;
            c.m_speed = st.Speed * moveFactor;     c.m_walkSpeed = st.Walk * moveFactor;
            c.m_runSpeed = st.Run * moveFactor;    c.m_swimSpeed = st.Swim * moveFactor;
            c.m_flySlowSpeed = st.FlySlow * moveFactor;
            c.m_flyFastSpeed = st.FlyFast * moveFactor;

            // Only Furious keeps its current rage state through a reapply, so a raging creature
            // keeps its faster attacks when settings change.
            if (trait != Furious) st.Enraged = false;
            if (st.Monster != null)
            {
                // At power 100, rage scales the attack interval by 0.6. At power 250 the factor
                // would drop to 0, but it is held at 0.2.
                bool rage = trait == Aggressive || (trait == Furious && st.Enraged);
                // Shorter recovery between attacks.
                st.Monster.m_minAttackInterval = st.AttackInterval
                    * (rage ? Mathf.Max(0.2f, 1f - 0.4f * tp) : 1f);
                // A flee threshold of 1.01 sits above any health fraction, so a Treasure carrier
                // counts as low on health all the time. It also keeps fleeing for at least 30 s
                // after being hurt.
                st.Monster.m_fleeIfLowHealth = trait == Treasure ? 1.01f : st.FleeLow;
                st.Monster.m_fleeTimeSinceHurt = trait == Treasure ? Mathf.Max(30f, st.FleeTime) : st.FleeTime;
            }
            if (st.Ai != null)
            {
                // Vigilant widens sight and hearing by 60 % at power 100. A 30 m view becomes 48
                // m.
                float wide = trait == Vigilant ? 1f + 0.6f * tp : 1f;
                st.Ai.m_viewRange = st.View * wide;
                st.Ai.m_hearRange = st.Hear * wide;
            }
            // Size is recomputed through CreatureLevels, because the trait behind the Giant size
            // bonus may have changed.
            CreatureLevels.ApplySize(c);
            UpdateGlow(st);
            // Clearing the HUD tint and its record lets OnShowHud repaint the stars in the current
            // colour. The -1 below forces Name to rebuild the tag.
            RestoreStars(st);
            st.NameVersion = -1;
        }

        // Undoes the changes — used to restore the creature's own values
        // when the master setting is switched off.
        private static void Revert(InfusedState st)
        {
            // Only runs from OnConfig when infusions are switched off. Without saved originals
            // there is nothing to restore, though the glow and stars are still cleaned up.
            Character c = st.C;
            if (c != null && st.Saved)
            {
                c.m_speed = st.Speed; c.m_walkSpeed = st.Walk; c.m_runSpeed = st.Run;
                c.m_swimSpeed = st.Swim; c.m_flySlowSpeed = st.FlySlow; c.m_flyFastSpeed = st.FlyFast;
                if (st.Monster != null)
                {
                    st.Monster.m_minAttackInterval = st.AttackInterval;
                    st.Monster.m_fleeIfLowHealth = st.FleeLow;
                    st.Monster.m_fleeTimeSinceHurt = st.FleeTime;
                }
                if (st.Ai != null) { st.Ai.m_viewRange = st.View; st.Ai.m_hearRange = st.Hear; }
                st.Enraged = false;
                try { CreatureLevels.ApplySize(c); } catch { }
            }
            if (st.Glow != null)
            {
                // The glow is destroyed and the counter decremented together, so that _glows
                // matches the lights that still exist.
                try { UnityEngine.Object.Destroy(st.Glow.gameObject); } catch { }
                st.Glow = null;
                _glows--;
            }
            RestoreStars(st);
        }

        // On the owner: max health from the creature's base health times its
        // level, preserving the creature's own health fraction.
        private static void RefreshHealth(InfusedState st)
        {
            // Only the owner changes health. Dead creatures are left alone.
            Character c = st.C;
            if (c == null || st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || c.IsDead()) return;
            float frac = c.GetHealthPercentage();
            // Example: base 100 at level 3 gives 300. If the current maximum is 200 with 100
            // health (50 %), the new maximum is 300 and health becomes 150. Differences under 0.5
            // are ignored to avoid needless writes.
            float max = c.GetMaxHealthBase() * c.GetLevel();
            if (max <= 0f || Mathf.Abs(max - c.GetMaxHealth()) < 0.5f) return;
            c.SetMaxHealth(max);
            c.SetHealth(max * Mathf.Clamp01(frac));
        }

        // Health multiplier for infused creatures from the health-bonus
        // setting, plus the Giant's extra heft.
        internal static float HealthFactor(Character c)
        {
            // Returns 1 whenever infusions are off, so health goes back to normal as soon as _on
            // is cleared.
            if (!_on || StateList.Count == 0) return 1f;
            if (!States.TryGetValue(c, out InfusedState st) || !Infused(st)) return 1f;
            // Example: a health bonus of 50 on a Giant at power 100 gives 1.5 × 1.5 = 2.25.
            float factor = 1f + (Cfg.CiHealthBonus != null ? Cfg.CiHealthBonus.Value : 0) / 100f;
            if (ActiveTrait(st) == Giant) factor *= 1f + 0.5f * TraitPower;
            return factor;
        }

        // The Giant's bonus size factor (1 when not a Giant or setting off).
        internal static float SizeFactor(Character c)
        {
            if (!_on || StateList.Count == 0) return 1f;
            if (!States.TryGetValue(c, out InfusedState st) || ActiveTrait(st) != Giant) return 1f;
            // At power 100 a Giant is 1.4 times its normal size. This is neutral for every other
            // trait.
            return 1f + 0.4f * TraitPower;
        }

        // ---- regeneration, leaders, rage, glow ----
        private static void Regenerate()
        {
            // The leader list is rebuilt on each pass, and destroyed creatures are pruned here
            // rather than only in OnDestroyed.
            Leaders.Clear();
            // The loop runs backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = StateList.Count - 1; i >= 0; i--)
            {
                InfusedState st = StateList[i];
                if (st.C == null)
                {
                    if (st.Glow != null) _glows--;
                    StateList.RemoveAt(i);
                    continue;
                }
                int tr = ActiveTrait(st);
                if (tr == Leader)
                {
                    if (!st.C.IsDead()) Leaders.Add(st);
                }
                else if (tr == Furious)
                {
                    // Raging under a third of its health; decided by every
                    // client so the attack pace stays in step locally.
                    try
                    {
                        // The 0.3 threshold matches the Furious damage bonus in OnHit. Rage is
                        // only reapplied when it changes, so the attack interval is not rewritten
                        // every pass.
                        bool rage = !st.C.IsDead() && st.C.GetHealthPercentage() < 0.3f;
                        if (rage != st.Enraged)
                        {
                            st.Enraged = rage;
                            if (st.Monster != null)
                                st.Monster.m_minAttackInterval = st.AttackInterval
                                    * (rage ? Mathf.Max(0.2f, 1f - 0.4f * TraitPower) : 1f);
                        }
                    }
                    catch { }
                }
                else if (tr == Regenerating)
                {
                    try
                    {
                        // Only the owner heals, so the heal is not applied once per client.
                        if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || st.C.IsDead()) continue;
                        float max = st.C.GetMaxHealth();
                        // Heals 2 % of maximum health per 2-second pass at power 100, about 1 %
                        // per second. A 500-health creature regains 10 per pass.
                        if (st.C.GetHealth() < max) st.C.Heal(max * 0.02f * TraitPower, false);
                    }
                    catch { }
                }
            }
            // Pruned creatures leave stale keys in States. A count mismatch triggers a rebuild
            // from StateList, the authoritative list.
            if (StateList.Count != States.Count)
            {
                States.Clear();
                for (int i = 0; i < StateList.Count; i++) States[StateList[i].C] = StateList[i];
            }
        }

        // The soft creature light: the infusion's own colour, gold for
        // treasure, or drifting hues for chaos. Nothing for ordinary
        // creatures, on a headless server, or with the glow option off.
        private static void UpdateGlow(InfusedState st)
        {
            // Gold takes precedence over the element colour, and chaos gets its drifting hue only
            // when it is not also a treasure carrier.
            int element = ActiveElement(st);
            st.GoldGlow = ActiveTrait(st) == Treasure;
            // && binds first: the light is removed when the creature has neither element nor
            // treasure, when the glow option is off, or in batch mode, where there is nothing to
            // render.
            if (element == 0 && !st.GoldGlow || Cfg.CiGlow == null || !Cfg.CiGlow.Value || Application.isBatchMode)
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
                GameObject g = new GameObject("UQ_InfusionGlow");
                g.transform.SetParent(st.C.transform, false);
                // The centre point is converted to local space so the light stays at the
                // creature's middle as it moves.
                Vector3 pt = st.C.GetCenterPoint();
                g.transform.localPosition = st.C.transform.InverseTransformPoint(pt);
                Light lt = g.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.shadows = LightShadows.None;
                // Sized to the creature.
                lt.range = Mathf.Clamp(st.C.GetRadius() * 4f + 2.5f, 3f, 12f);
                // Example ranges: radius 0.5 gives 4.5 m, radius 3 would give 14.5 m but is capped
                // at 12, and a tiny creature gets the 3 m minimum.
                st.Glow = lt;
                _glows++;
            }
            st.Glow.color = st.GoldGlow ? TraitColors[Treasure] : ElementColors[element];
            st.GlowBase = st.GoldGlow ? 2.2f : 1.6f;
            st.Glow.intensity = st.GlowBase;
        }

        /// <summary>
        /// Intensity swings between 0.8 and 1.0 of the base with a period of about 2.9 s. The
        /// instance ID offsets each creature's phase so that nearby glows do not pulse in unison.
        /// </summary>
        private static void Pulse(float now)
        {
            for (int i = 0; i < StateList.Count; i++)
            {
                InfusedState st = StateList[i];
                Light lt = st.Glow;
                if (lt == null) continue;
                float t = now * 2.2f + (st.C != null ? st.C.GetInstanceID() * 0.37f : 0f);
                lt.intensity = st.GlowBase * (0.8f + 0.2f * Mathf.Sin(t));
                // A chaos glow cycles through all hues about every 8.3 s, and its list index
                // shifts each creature along the wheel.
                if (st.Element == Chaos && !st.GoldGlow) // chaos drifts through the hues
                    lt.color = Color.HSVToRGB(Mathf.Repeat(now * 0.12f + i * 0.1f, 1f), 0.7f, 1f);
            }
        }

        // ---- combat hooks ----
        // Returns a record when anything should run after the hit lands
        // (healing, reflected damage, summoning, evolving); null otherwise.
        internal static InfusedHit OnHit(Character victim, HitData hit)
        {
            // Modifications happen in order. The leader bonus and the attacker's trait scale the
            // hit, the element is added from that boosted total, and the victim's reductions come
            // last. Example at both powers 100: a 100-damage hit from an Aggressive fire creature
            // becomes 130, plus 45.5 fire, for 175.5.
            if (hit == null || victim == null) return null;
            Character attacker = hit.GetAttacker();
            // Self-inflicted damage is handled as if it had no attacker.
            if (attacker == victim) attacker = null;
            InfusedState ost = attacker != null ? Get(attacker) : null;
            InfusedState vst = Get(victim);
            bool hasLeaders = Leaders.Count > 0;
            // Quick exit for ordinary fights when no leader is around.
            if (ost == null && vst == null && !hasLeaders) return null;

            float tp = TraitPower, ip = InfusionPower;
            InfusedHit rec = null;

            // ---- attacker side ----
            if (hasLeaders && attacker != null && !attacker.IsPlayer() && Led(attacker))
                hit.m_damage.Modify(1f + 0.15f * tp);
            if (ost != null)
            {
                int oTrait = ActiveTrait(ost);
                // DamageTypes.Modify scales every damage type. Aggressive adds 30 % at power 100,
                // and Furious adds 50 % while it is under 30 % health.
                if (oTrait == Aggressive) hit.m_damage.Modify(1f + 0.3f * tp);
                else if (oTrait == Furious && attacker.GetHealthPercentage() < 0.3f)
                    hit.m_damage.Modify(1f + 0.5f * tp);

                int oEl = ActiveElement(ost);
                if (oEl != 0)
                {
                    float total = hit.m_damage.GetTotalDamage();
                    // Chaos lashes out with a random element per strike; the
                    // added damage is a share of the hit's own.
                    if (total > 0f)
                    {
                        // Random.Range with int bounds excludes the upper bound, so chaos picks
                        // Fire through Spirit, never Chaos itself.
                        int el = oEl == Chaos ? UnityEngine.Random.Range(Fire, Chaos) : oEl;
                        // The added element is 35 % of the hit's total at infusion power 100, or
                        // 40.25 % for chaos.
                        AddElement(ref hit.m_damage, el,
                            total * 0.35f * ip * (oEl == Chaos ? 1.15f : 1f));
                    }
                }

                // Vampiric and Evolving record the victim's health before the hit, so AfterHit can
                // measure what was actually lost. Evolving only cares about players and tames.
                if (oTrait == Vampiric)
                    rec = new InfusedHit { Attacker = attacker, Health = victim.GetHealth(), Vampiric = true };
                else if (oTrait == Evolving && (victim.IsPlayer() || victim.IsTamed()))
                    rec = new InfusedHit { Attacker = attacker, Health = victim.GetHealth(), Evolve = true };
                else if ((oTrait == Draining || oTrait == Corrosive) && victim == Player.m_localPlayer)
                {
                    // Drain and Corrode only touch the local player, so each client applies them
                    // to its own player. They use the damage after the attacker's boosts but
                    // before the victim's reductions. Example: 40 damage drains 20 stamina and 10
                    // eitr, or wears 10 durability off each worn item.
                    float dealt = hit.m_damage.GetTotalDamage();
                    if (dealt > 0f)
                    {
                        if (oTrait == Draining) Drain(Player.m_localPlayer, dealt * 0.5f * tp);
                        else Corrode(Player.m_localPlayer, dealt * 0.25f * tp);
                    }
                }
            }

            // ---- victim side ----
            if (vst != null)
            {
                int vTrait = ActiveTrait(vst);
                // Armored takes 35 % off at power 100, with at least 10 % of the damage always
                // getting through.
                if (vTrait == Armored) hit.m_damage.Modify(Mathf.Clamp(1f - 0.35f * tp, 0.1f, 1f));
                else if (vTrait == Unshakable) { hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f; }
                else if (vTrait == Shielded) Absorb(vst, victim, hit, tp);
                else if (vTrait == Thorns)
                {
                    if (attacker != null && !hit.m_ranged)
                    {
                        // Thorns answers only melee hits. ??= reuses a record already created on
                        // the attacker side and adds the flag.
                        rec ??= new InfusedHit { Attacker = attacker, Health = victim.GetHealth() };
                        rec.Thorns = true;
                    }
                }
                else if (vTrait == Summoner && !vst.Used)
                {
                    // Until the summon has been used, every hit asks for one. AfterHit then checks
                    // the health threshold.
                    rec ??= new InfusedHit { Attacker = attacker, Health = victim.GetHealth() };
                    rec.Summon = true;
                }

                int vEl = ActiveElement(vst);
                // At infusion power 100, damage of the creature's own element is halved. At 200 or
                // more, it is removed completely.
                if (vEl != 0) Resist(ref hit.m_damage, vEl, Mathf.Clamp(1f - 0.5f * ip, 0f, 1f));
            }
            return rec;
        }

        // Called after the hit's effects ran, with the health it left.
        internal static void AfterHit(Character victim, InfusedHit h)
        {
            // The loss is the recorded health minus current health, so it includes everything the
            // hit did after OnHit returned.
            if (h == null || victim == null) return;
            float loss = h.Health - victim.GetHealth();
            float tp = TraitPower;
            if (h.Vampiric && loss > 0f && h.Attacker != null && !h.Attacker.IsDead())
                h.Attacker.Heal(loss * 0.3f * tp, true);
            if (h.Thorns && loss > 0f && h.Attacker != null && !h.Attacker.IsDead())
            {
                // Thorns returns 20 % of the loss as generic damage that cannot be blocked or
                // dodged. A 50-health loss sends 10 back.
                HitData f = new HitData();
                f.m_damage.m_damage = loss * 0.2f * tp;  // flat damage
                f.m_point = h.Attacker.GetCenterPoint();
                f.m_blockable = false;
                f.m_dodgeable = false;
                h.Attacker.Damage(f);
            }
            // The summon fires once the Summoner is alive at or below half its health.
            if (h.Summon && !victim.IsDead() && victim.GetHealth() > 0f
                && victim.GetHealthPercentage() <= 0.5f)
                Summon(victim);
            // Evolve counts as a kill only when this hit took the victim from above zero to zero
            // or less.
            if (h.Evolve && h.Attacker != null && h.Health > 0f && victim.GetHealth() <= 0f)
                CreatureTraitFx.SendEvolve(h.Attacker);
        }

        /// <summary>
        /// A leader boosts creatures of the same m_name within 15 m. Squared distances, 225, avoid
        /// a square root. The leader does not boost itself.
        /// </summary>
        private static bool Led(Character attacker)
        {
            Vector3 p = attacker.transform.position;
            for (int i = 0; i < Leaders.Count; i++)
            {
                InfusedState st = Leaders[i];
                if (st.C == null || st.C == attacker || ActiveTrait(st) != Leader) continue;
                if (!string.Equals(st.C.m_name, attacker.m_name)) continue; // same kind
                if ((st.C.transform.position - p).sqrMagnitude > 15f * 15f) continue;
                if (!st.C.IsDead()) return true;
            }
            return false;
        }

        // ---- Shielded: absorption pool ----
        // Absorbs incoming damage — thirty percent of the victim's maximum
        // health at full, rebuilt only after ten seconds without a hit.
        private static void Absorb(InfusedState st, Character victim, HitData hit, float tp)
        {
            // The pool refills to full on the first hit, or after more than 10 s without one.
            // ShieldAt moves on every hit, even with an empty pool, so steady pressure keeps it
            // empty.
            float now = Time.time;
            if (!st.ShieldReady || now - st.ShieldAt > 10f)
            {
                st.ShieldReady = true;
                st.Shield = victim.GetMaxHealth() * 0.3f * tp;
            }
            st.ShieldAt = now;
            if (st.Shield <= 0f) return;
            float total = hit.m_damage.GetTotalDamage();
            if (total <= 0f) return;
            // Example: max health 1000 at power 100 gives a 300 pool. A 200 hit is fully absorbed
            // (factor 0) and leaves 100 in the pool. A second hit of 250 absorbs 100 and passes
            // 0.6 × 250 = 150.
            float taken = Mathf.Min(st.Shield, total);
            st.Shield -= taken;
            hit.m_damage.Modify(Mathf.Clamp01(1f - taken / total));
        }

        // ---- Draining and Corrosive: effects on the local player ----
        private static void Drain(Player p, float amount)
        {
            if (p == null || p.IsDead() || amount <= 0f) return;
            p.UseStamina(amount);
            // Eitr is only drained from a player who has an eitr pool, at half the stamina amount.
            if (p.GetMaxEitr() > 0f) p.UseEitr(amount * 0.5f);
        }

        private static void Corrode(Player p, float amount)
        {
            if (p == null || p.IsDead() || amount <= 0f) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            Worn.Clear();
            inv.GetWornItems(Worn);
            for (int i = 0; i < Worn.Count; i++)
            {
                ItemDrop.ItemData item = Worn[i];
                // Only items that use durability and still have some are worn down. Durability is
                // clamped at zero.
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability || item.m_durability <= 0f) continue;
                item.m_durability = Mathf.Max(0f, item.m_durability - amount);
            }
            Worn.Clear();
        }

        // ---- Summoner: two short-lived copies, once ----
        private static void Summon(Character c)
        {
            InfusedState st = Get(c);
            // Only the owner summons, and only once.
            if (st == null || st.Used || st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner()) return;
            st.Used = true;
            ZDO zdo = st.NView.GetZDO();
            // The one-time flag is written before spawning, so a failed prefab lookup does not
            // lead to a retry.
            zdo.Set(ZdoKey, zdo.GetInt(ZdoKey, 0) | UsedFlag);

            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            if (prefab == null) return;
            Vector3 at = c.transform.position;
            for (int i = 0; i < 2; i++)
            {
                // The two copies appear at the creature's radius plus 1.2 m, in random directions,
                // facing randomly.
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * (c.GetRadius() + 1.2f);
                GameObject go = UnityEngine.Object.Instantiate(prefab,
                    at + new Vector3(off.x, 0.5f, off.y),
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) continue;
                // Copies get no trait and no level decision, drop nothing, and are set to expire
                // after 60 s.
                nv.GetZDO().Set(ZdoKey, RolledFlag | ChildFlag);  // child flag, no traits
                CreatureLevels.MarkDone(nv.GetZDO());
                CreatureTraitFx.Expire(nv, 60d);
            }
        }

        // Undying: the first hit that would kill the creature leaves it
        // standing on part of its health instead.
        internal static void OnDamageApplied(Character c)
        {
            // Runs after damage, once health has reached zero. Only the owner acts, and it does so
            // once per creature.
            if (c == null || c.GetHealth() > 0f) return;
            InfusedState st = Get(c);
            if (st == null || st.Used || ActiveTrait(st) != Undying) return;
            if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner()) return;
            st.Used = true;
            ZDO zdo = st.NView.GetZDO();
            zdo.Set(ZdoKey, zdo.GetInt(ZdoKey, 0) | UsedFlag);
            // Health is set to 30 % of maximum at power 100, clamped between 10 % and 100 %. A
            // 400-health creature stands back up with 120.
            c.SetHealth(c.GetMaxHealth() * Mathf.Clamp(0.3f * TraitPower, 0.1f, 1f));
        }

        // Evolving: one extra level for each player or tame it kills, at most
        // twice. The count rides on ZDO bits 18 and 19.
        internal static void Evolve(Character c)
        {
            // Evolve may run on any peer.
            InfusedState st = Get(c);
            if (st == null || ActiveTrait(st) != Evolving || st.Evolved >= 2
                || c.IsDead()) return;
            // The count goes up before the level check, so an evolution is spent even when the
            // level is already at its cap.
            st.Evolved++;
            // The level rises by one, up to 11, and StarBonus may lower that target further.
            int level = Mathf.Min(c.GetLevel() + 1, 11);
            level = StarBonus.KeepUnderCap(
                st.NView != null && st.NView.IsValid() ? st.NView.GetZDO() : null, c.GetLevel(), level);
            bool owned = st.NView != null && st.NView.IsValid() && st.NView.IsOwner();
            if (owned)
            {
                ZDO z = st.NView.GetZDO();
                int v = z.GetInt(ZdoKey, 0);
                // Bits 18-19 are cleared and then the count is written. Evolved = 2 stores 2 << 18
                // = 524288, and the other fields stay untouched.
                z.Set(ZdoKey, (v & ~(3 << EvolveShift)) | (st.Evolved << EvolveShift));
            }
            if (level <= c.GetLevel()) return;      // already maxed
            if (owned)
            {
                float frac = c.GetHealthPercentage();
                // The owner raises the networked level and keeps the health fraction. Other peers
                // only change their local view.
                c.SetLevel(level);
                c.SetHealth(c.GetMaxHealth() * Mathf.Clamp01(frac));
            }
            else CreatureLevels.SetLocalLevel(c, level);
            CreatureLevels.ApplySize(c);
        }

        // ---- element arithmetic ----
        private static void AddElement(ref HitData.DamageTypes d, int element, float amount)
        {
            // Every element past Poison lands on spirit. That covers Spirit itself; chaos never
            // arrives here because OnHit resolves it to one element first.
            if (element == Fire) d.m_fire += amount;
            else if (element == Frost) d.m_frost += amount;
            else if (element == Lightning) d.m_lightning += amount;
            else if (element == Poison) d.m_poison += amount;
            else d.m_spirit += amount;
        }

        private static void Resist(ref HitData.DamageTypes d, int element, float factor)
        {
            if (element == Fire) d.m_fire *= factor;
            else if (element == Frost) d.m_frost *= factor;
            else if (element == Lightning) d.m_lightning *= factor;
            else if (element == Poison) d.m_poison *= factor;
            else if (element == Spirit) d.m_spirit *= factor;
            else
            {
                // Chaos: all kinds toughen, but more gently.
                float f = Mathf.Lerp(1f, factor, 0.6f);
                // Lerp moves 60 % of the way to the resist factor. At factor 0.5, each type is
                // scaled by 0.7.
                d.m_fire *= f; d.m_frost *= f; d.m_lightning *= f; d.m_poison *= f; d.m_spirit *= f;
            }
        }

        // ---- death ----
        // Explosive blasts and Splitting copies run here.
        internal static void OnDeath(Character c)
        {
            // Only the owner acts for both death traits, so blasts and copies happen once.
            if (!_on || StateList.Count == 0) return;
            InfusedState st = Get(c);
            if (st == null) return;
            int trait = ActiveTrait(st);

            if (trait == Explosive)
            {
                if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner()) return;
                // Blast damage is 20 % of maximum health at power 100, clamped between 10 and 200.
                // The radius is 4 m plus the creature's radius, at most 8 m. The element is passed
                // along with it.
                float splash = Mathf.Clamp(c.GetMaxHealth() * 0.2f * TraitPower, 10f, 200f);
                CreatureTraitFx.SendBlast(c.transform.position,
                    Mathf.Clamp(4f + c.GetRadius(), 4f, 8f),
                    1.5f, splash, ActiveElement(st));
                return;
            }

            if (trait != Splitting) return;
            if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner() || c.IsTamed()) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(c.gameObject));
            if (prefab == null) return;

            // Two copies one level lower; they split again while they still
            // have a level to hand down.
            int childLevel = c.GetLevel() - 1;
            if (childLevel < 1) return;
            // Splitting (5) is written unshifted because it fits in the low bits. Example: a
            // level-4 splitter leaves two level-3 copies, each leaving two level-2 copies, each
            // leaving two level-1 copies that do not split, 14 copies in all. Every copy carries
            // the child flag, so none of them drop loot.
            int flag = RolledFlag | ChildFlag | (childLevel >= 2 ? Splitting : 0);
            Vector3 at = c.transform.position;
            for (int i = 0; i < 2; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * (c.GetRadius() + 0.8f);
                GameObject go = UnityEngine.Object.Instantiate(prefab,
                    at + new Vector3(off.x, 0.5f, off.y),
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView cnv = go.GetComponent<ZNetView>();
                if (cnv != null && cnv.GetZDO() != null)
                {
                    cnv.GetZDO().Set(ZdoKey, flag);
                    // Copies have their level marked as decided so CreatureLevels does not
                    // re-decide them. Level-1 copies skip SetLevel.
                    CreatureLevels.MarkDone(cnv.GetZDO());
                }
                Character copy = go.GetComponent<Character>();
                if (copy != null && childLevel > 1) copy.SetLevel(childLevel);
            }
        }

        // ---- drops ----
        // Creatures spawned from another one drop nothing; infused ones drop
        // more, and treasure carriers add coins.
        internal static void OnDrops(CharacterDrop drop, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> list)
        {
            // Nothing happens while infusions are off or the drop list is empty.
            if (!_on || list == null || list.Count == 0) return;
            if (_dropCharacter == null)
                _dropCharacter = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
            Character c = _dropCharacter(drop);
            if (c == null) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;
            // The flag travels on the ZDO, so every client agrees.
            if ((zdo.GetInt(ZdoKey, 0) & ChildFlag) != 0) { list.Clear(); return; }

            InfusedState st = Get(c);
            if (st == null || !Infused(st))
                return;
            float bonus = (Cfg.CiLootBonus != null ? Cfg.CiLootBonus.Value : 0) / 100f;
            if (ActiveTrait(st) == Treasure)
            {
                // A Treasure carrier adds a full extra share on top of the loot bonus.
                bonus += 1f;
                // Coins scaled with the creature's level.
                GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                // Coins are (15 + 10 × level) × 0.8 to 1.2 × trait power. A level-3 creature gives
                // 36 to 54 at power 100. Coins are added before the bonus loop, so they get the
                // bonus too.
                if (coins != null)
                    list.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(
                        coins, Mathf.RoundToInt(
                        (15 + 10 * c.GetLevel())
                        * UnityEngine.Random.Range(0.8f, 1.2f)
                        * TraitPower)));
            }
            if (bonus <= 0f) return;
            for (int i = 0; i < list.Count; i++)
            {
                System.Collections.Generic.KeyValuePair<GameObject, int> pair = list[i];
                if (pair.Key == null || pair.Value <= 0) continue;
                ItemDrop id = pair.Key.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null
                    && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) continue; // never extra trophies
                // Fractions round up at random. With three items and a bonus of 0.5, extra is 1.5,
                // so one more is added and a second one half the time.
                float extra = pair.Value * bonus;
                int whole = (int)extra;
                if (UnityEngine.Random.value < extra - whole) whole++;
                if (whole > 0) list[i] = new System.Collections.Generic.KeyValuePair<GameObject, int>(pair.Key, pair.Value + whole);
            }
        }

        // ---- name tags ----
        // The creature's name with its coloured trait and element tags,
        // cached until the options or the language change.
        internal static string Name(Character c, string baseName)
        {
            // Only tracked creatures get tags, and the cached name stays valid until the settings
            // version, the language version or the base name changes.
            if (!States.TryGetValue(c, out InfusedState st)) return baseName;
            int version = _nameVersion * 397 + Translation.Version;
            if (st.NameVersion == version && st.BaseName == baseName) return st.Name;
            st.NameVersion = version;
            st.BaseName = baseName;

            int trait = ActiveTrait(st), element = ActiveElement(st);
            if (trait == 0 && element == 0) { st.Name = baseName; return baseName; }
            StringBuilder tag = new StringBuilder(64);
            if (trait != 0)
            {
                // The trait tag comes first. When both are present they are separated by " · ",
                // each in its own colour.
                tag.Append("<color=#").Append(TraitHex[trait]).Append('>');
                tag.Append(Translation.T("ci_tag_t" + trait)).Append("</color>");
            }
            if (element != 0)
            {
                if (tag.Length > 0) tag.Append(" · ");
                tag.Append("<color=#").Append(ElementHex[element]).Append('>');
                tag.Append(Translation.T("ci_tag_e" + element)).Append("</color>");
            }
            // The ci_name_fmt translation decides how the base name and the tag are combined.
            st.Name = Translation.T("ci_name_fmt", baseName, tag.ToString());
            return st.Name;
        }

        // ---- level star colours ----
        // Tints the level stars in the hovered creature's HUD with its trait
        // or element colour, remembering the originals for restoring.
        internal static void OnShowHud(EnemyHud hud, Character c)
        {
            // Untracked creatures are left to the HUD's default colours.
            if (!States.TryGetValue(c, out InfusedState st)) return;

            // The HUD entries are found reflectively, once per HUD owner.
            if (!ReferenceEquals(hud, _hudOwner))
            {
                // The reflection for the HUD dictionary is done once per EnemyHud instance, and
                // the dictionary object is reused until another instance shows up.
                _hudOwner = hud;
                if (_hudsField == null) _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
                _huds = _hudsField != null ? _hudsField.GetValue(hud) as System.Collections.IDictionary : null;
            }
            if (_huds == null) return;
            object hudData = _huds[c];
            // Each HUD entry is painted once. A new entry object, or one cleared by RestoreStars,
            // triggers a fresh paint.
            if (hudData == null || ReferenceEquals(hudData, st.Hud)) return;
            st.Hud = hudData;
            st.Stars = null;
            st.StarOriginal = null;

            // Star-colouring is an opt-in extra: with the option off the
            // creature's own star colours stay in place.
            if (Cfg.CiStarColors == null || !Cfg.CiStarColors.Value) return;
            // The trait colour takes precedence over the element colour, the same rule StarColor
            // follows.
            int trait = ActiveTrait(st), element = ActiveElement(st);
            if (trait == 0 && element == 0) return;
            Color tint = trait != 0 ? TraitColors[trait] : ElementColors[element];
            if (!ResolveUi()) return;
            // The field lookups are cached from the first HUD entry's type and reused for all
            // later entries.
            if (_level2 == null) _level2 = hudData.GetType().GetField("m_level2");
            if (_level3 == null) _level3 = hudData.GetType().GetField("m_level3");
            st.Stars = new System.Collections.Generic.List<UnityEngine.Component>(4);
            st.StarOriginal = new System.Collections.Generic.List<Color>(4);
            // Both star groups are painted, and their Image colours are saved in matching order
            // for RestoreStars.
            Paint(_level2 != null ? _level2.GetValue(hudData) as Component : null, tint, st);
            Paint(_level3 != null ? _level3.GetValue(hudData) as Component : null, tint, st);
        }

        /// <summary>
        /// The same colour choice as OnShowHud, returned as a value. It gives false when infusions
        /// or star colours are off, or the creature has nothing active.
        /// </summary>
        internal static bool StarColor(Character c, out Color color)
        {
            color = Color.white;
            if (!_on || Cfg.CiStarColors == null || !Cfg.CiStarColors.Value) return false;
            if (c == null || !States.TryGetValue(c, out InfusedState st)) return false;
            int trait = ActiveTrait(st), element = ActiveElement(st);
            if (trait == 0 && element == 0) return false;
            color = trait != 0 ? TraitColors[trait] : ElementColors[element];
            return true;
        }

        // The UGUI Image type and its colour property, found by name.
        internal static PropertyInfo ImageColor
        {
            // Null when the UI Image type or its colour property cannot be found.
            get { if (!ResolveUi()) return null; return _imageColor; }
        }

        internal static Type ImageType
        {
            get { if (!ResolveUi()) return null; return _imageType; }
        }

        private static bool ResolveUi()
        {
            if (!_uiResolved)
            {
                _uiResolved = true;
                // Found by assembly-qualified name, so there is no compile-time reference to the
                // UI assembly.
                _imageType = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
                if (_imageType != null)
                    _imageColor = _imageType.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
            }
            return _imageType != null && _imageColor != null;
        }

        private static void Paint(Component root, Color color, InfusedState st)
        {
            if (root == null) return;
            // true includes inactive children, so stars that are hidden right now are tinted as
            // well.
            Component[] images = root.GetComponentsInChildren(_imageType, true);
            for (int i = 0; i < images.Length; i++)
            {
                Component image = images[i];
                if (image == null) continue;
                try
                {
                    // The original is saved before the tint, and the alpha is kept, so a faded
                    // star stays faded.
                    Color old = (Color)_imageColor.GetValue(image, null);
                    st.Stars.Add(image);
                    st.StarOriginal.Add(old);
                    _imageColor.SetValue(image, new Color(color.r, color.g, color.b, old.a), null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Originals are restored by index from the paired lists. Clearing Hud lets the next
        /// OnShowHud paint again.
        /// </summary>
        private static void RestoreStars(InfusedState st)
        {
            if (st.Stars != null && _imageColor != null)
            {
                for (int i = 0; i < st.Stars.Count; i++)
                {
                    Component image = st.Stars[i];
                    if (image == null) continue;
                    try { _imageColor.SetValue(image, st.StarOriginal[i], null); }
                    catch { }
                }
            }
            st.Stars = null;
            st.StarOriginal = null;
            st.Hud = null;
        }

        // Re-apply traits to everything that is still alive (settings changed).
        private static void EnqueueAll()
        {
            // Every non-player character is queued and ready at once. Track reuses existing
            // states, so this only re-reads the ZDO and reapplies.
            if (!_on && !_levelsOn) return;
            System.Collections.Generic.List<Character> all = Character.GetAllCharacters();
            float now = Time.time;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && !all[i].IsPlayer())
                    Pending.Add(new Waiting { C = all[i], Ready = now, GiveUp = now + 40f });
        }

        private static int Signature()
        {
            // Accumulated in C#'s default unchecked arithmetic, so overflow wraps silently. Only
            // equality with the stored value matters.
            int h = (SettingOn ? 1 : 0);
            h = h * 31 + (Cfg.CiTraitPower != null ? Cfg.CiTraitPower.Value : 0);
            h = h * 31 + (Cfg.CiInfusionPower != null ? Cfg.CiInfusionPower.Value : 0);
            h = h * 31 + (Cfg.CiHealthBonus != null ? Cfg.CiHealthBonus.Value : 0);
            h = h * 31 + (Cfg.CiNameTag != null && Cfg.CiNameTag.Value ? 1 : 0);
            h = h * 31 + (Cfg.CiStarColors != null && Cfg.CiStarColors.Value ? 1 : 0);
            h = h * 31 + (Cfg.CiGlow != null && Cfg.CiGlow.Value ? 1 : 0);
            // Per-trait and per-element switches are folded in, so toggling one of them counts as
            // a change.
            for (int i = 1; i < Cfg.CiTraits.Length; i++) h = h * 3 + (Allowed(Cfg.CiTraits, i) ? 1 : 0);
            for (int i = 1; i < Cfg.CiElements.Length; i++) h = h * 3 + (Allowed(Cfg.CiElements, i) ? 1 : 0);
            return h;
        }

        private static void OnConfig()
        {
            // Difficulty levels follow regardless of infusion traits.
            int levelSig = CreatureLevels.Signature();
            // The difficulty side is checked first and independently. A changed level signature
            // puts every creature back through Resolve to update its level.
            if (levelSig != _levelSig)
            {
                _levelSig = levelSig;
                _levelsOn = Difficulty.On;
                if (!_levelsOn) CreatureLevels.RestoreAll();
                EnqueueAll();
            }

            bool on = SettingOn;
            int sig = Signature();
            // Nothing changes unless the master switch or some infusion option differs.
            if (on == _on && sig == _sig) return;
            bool wasOn = _on;
            _on = on;
            _sig = sig;
            // Invalidates every cached name.
            _nameVersion++;            // option text or names changed

            if (!on)
            {
                // Off: restore the creatures' own values.
                System.Collections.Generic.List<InfusedState> vanished
                    = new System.Collections.Generic.List<InfusedState>(StateList);
                // A copy of the list is iterated because the collections are cleared right after.
                for (int i = 0; i < vanished.Count; i++)
                {
                    try { Revert(vanished[i]); } catch { }
                }
                States.Clear();
                StateList.Clear();
                Leaders.Clear();
                CreatureTraitFx.Clear();
                // Pending entries are kept while difficulty levels still need them.
                if (!_levelsOn) Pending.Clear();
                _glows = 0;
                // Health is refreshed after _on is false and the collections are cleared, so
                // HealthFactor reports 1 for every creature by then.
                for (int i = 0; i < vanished.Count; i++) { try { RefreshHealth(vanished[i]); } catch { } }
            }
            else if (!wasOn)
            {
                // Switched back on: every creature is queued again, and its stored roll is read
                // from the ZDO, not rolled anew.
                EnqueueAll();
            }
            else
            {
                // Options changed while enabled: each tracked creature is reapplied from its saved
                // originals and its health is refreshed.
                for (int i = 0; i < StateList.Count; i++)
                {
                    try { Apply(StateList[i]); RefreshHealth(StateList[i]); } catch { }
                }
            }
        }

    }
}
