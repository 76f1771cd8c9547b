/*
 * Turns player skill levels into extra abilities for the local player, each switched and tuned by
 * its own SkillAbility config entry and gated by Has(), which checks the entry, the local player
 * and a skill level read through a 0.5 s cache. Hit hooks (OnHit, OnShot, BeforeProjectileHit,
 * BeforeLogHit, AfterRockHit) either change the incoming HitData at once or record pending work:
 * bleed ticks, vein hits, chained log breaks, spear returns and summons to boost. Tick, run once
 * per frame, delivers that pending work and keeps the crouch speed, floating stamina, bow charge
 * and terraform circle up to date. The extra hits set Inside, _veinBusy or _logBusy while they
 * run, so the hooks can tell them from the player's own hits and avoid chaining. All state is
 * static and belongs to the one local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

/// <summary>
/// Player skills (Sneak, Swords, Bow, ...) with abilities unlocked at skill levels.
/// Each ability is its own config knob: On, unlock Level, Power. Local player only,
/// so the unlock checks never apply to creatures or other players.
/// </summary>
internal static class SkillRewards
{
    /// <summary>
    /// Config version that _anyOn was last counted for; the count is redone whenever Cfg.Version no
    /// longer matches it.
    /// </summary>
    private static int _ver = -1;
    private static bool _anyOn = false;

    /// <summary>True when some ability is on AND this game uses these config values
    /// (the host's, when this is a client). While false the patches return early.</summary>
    internal static bool AnyOn
    {
        get
        {
            // Recount only when the config version changed.
            if (_ver != Cfg.Version)
            {
                // The version is stored before the loop, so the count runs once per config change,
                // not once per read.
                _ver = Cfg.Version;
                _anyOn = false;
                for (int i = 0; i < All.Length; i++)
                    if (All[i].On != null && All[i].On.Value)
                    {
                        _anyOn = true;
                        break;
                    }
            }
            // Only the On count is cached; the authority and server-mod test runs on every read,
            // so a change in sync state takes effect without a config change.
            return _anyOn && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);
        }
    }

    internal static readonly SkillAbility Riposte = new SkillAbility("Riposte", Skills.SkillType.Swords, 0, 30, 0, 200, "%", "After a perfect block (parry), the next sword hit within 3 seconds deals this much more damage.");
    internal static readonly SkillAbility Bleed = new SkillAbility("Bleed", Skills.SkillType.Knives, 0, 30, 5, 200, "%", "Knife hits make the creature bleed: this share of the hit's damage again, over 4 seconds.");
    internal static readonly SkillAbility Stun = new SkillAbility("Stun", Skills.SkillType.Clubs, 0, 50, 0, 300, "%", "Club hits stagger creatures this much faster.");
    internal static readonly SkillAbility Sweep = new SkillAbility("Sweep", Skills.SkillType.Polearms, 0, 30, 0, 100, "%", "A polearm swing that hits 3 or more creatures gives back this share of the stamina the attack cost.");
    internal static readonly SkillAbility SpearReturn = new SkillAbility("SpearReturn", Skills.SkillType.Spears, 0, 3, 1, 30, "s", "A thrown spear comes back to the player by itself this many seconds after it lands (picked up again with auto pickup).");
    internal static readonly SkillAbility Guard = new SkillAbility("Guard", Skills.SkillType.Blocking, 0, 25, 0, 90, "%", "Blocking costs this much less stamina.");
    internal static readonly SkillAbility Fury = new SkillAbility("Fury", Skills.SkillType.Axes, 0, 25, 0, 200, "%", "While the player's health is under 30%, axe hits deal this much more damage.");
    internal static readonly SkillAbility Charged = new SkillAbility("Charged", Skills.SkillType.Bows, 0, 25, 0, 200, "%", "Holding a fully drawn bow 1 more second charges the shot (a golden mark shows it): the arrow deals this much more damage.");
    internal static readonly SkillAbility Pierce = new SkillAbility("Pierce", Skills.SkillType.Crossbows, 0, 50, 0, 100, "%", "A bolt that hits a creature also hits the next creature right behind it, with this share of its damage.");
    internal static readonly SkillAbility EitrEcho = new SkillAbility("EitrEcho", Skills.SkillType.ElementalMagic, 0, 10, 1, 100, "", "Killing a creature with elemental magic gives back this much eitr.");
    internal static readonly SkillAbility BloodBond = new SkillAbility("BloodBond", Skills.SkillType.BloodMagic, 0, 30, 0, 300, "%", "Creatures the player summons with blood magic have this much more health.");
    internal static readonly SkillAbility LightFists = new SkillAbility("LightFists", Skills.SkillType.Unarmed, 0, 30, 0, 90, "%", "Unarmed attacks cost this much less stamina and stagger this much faster.");
    internal static readonly SkillAbility Vein = new SkillAbility("Vein", Skills.SkillType.Pickaxes, 1, 40, 2, 200, "", "Holding the vein mining key while hitting an ore deposit breaks many of its pieces at once. The number grows with the skill: a fifth of this value at the unlock level, all of it at level 100.");
    internal static readonly SkillAbility Lumberjack = new SkillAbility("Lumberjack", Skills.SkillType.WoodCutting, 1, 100, 1, 100, "%", "Chance that a hit on a fallen log breaks it at once, together with every piece it splits into.");
    internal static readonly SkillAbility Net = new SkillAbility("Net", Skills.SkillType.Fishing, 1, 5, 1, 240, "min", "Unlocks the fishing net (built with the hammer, placed on water). It opens like a chest: bait put inside is taken by a fish of the biome every this many minutes, and the fish stays trapped until someone takes it.");
    internal static readonly SkillAbility Terraform = new SkillAbility("Terraform", Skills.SkillType.Farming, 1, 300, 110, 500, "%", "The hoe (level ground, paths, paved road) and the cultivator (cultivate, grass) work in a bigger circle: hold the terraform key and turn the mouse wheel. Each use costs stamina in proportion to the circle. The biggest circle grows with the skill, up to this size at level 100. Raising ground is never enlarged.");
    internal static readonly SkillAbility SoftLanding = new SkillAbility("SoftLanding", Skills.SkillType.Jump, 2, 50, 0, 100, "%", "Fall damage is this much lower.");
    internal static readonly SkillAbility Silent = new SkillAbility("Silent", Skills.SkillType.Sneak, 2, 30, 0, 100, "%", "Moving while sneaking is this much faster.");
    internal static readonly SkillAbility Ambush = new SkillAbility("Ambush", Skills.SkillType.Sneak, 2, 50, 0, 300, "%", "While sneaking, a hit on a creature that has not noticed the player deals this much more damage, and the Sneak skill gains experience from it.");
    internal static readonly SkillAbility Breath = new SkillAbility("Breath", Skills.SkillType.Run, 2, 50, 0, 90, "%", "Running costs this much less stamina.");
    internal static readonly SkillAbility Float = new SkillAbility("Float", Skills.SkillType.Swim, 2, 5, 1, 50, "/s", "Floating still in the water gives back this much stamina per second.");
    internal static readonly SkillAbility LightStep = new SkillAbility("LightStep", Skills.SkillType.Dodge, 2, 25, 0, 90, "%", "Dodging costs this much less stamina.");
    internal static readonly SkillAbility MountBond = new SkillAbility("MountBond", Skills.SkillType.Ride, 2, 50, 0, 300, "%", "The mount the player rides gets its stamina back this much faster.");
    internal static readonly SkillAbility Gourmand = new SkillAbility("Gourmand", Skills.SkillType.Cooking, 3, 25, 0, 200, "%", "Food the player eats lasts this much longer.");
    internal static readonly SkillAbility Thrifty = new SkillAbility("Thrifty", Skills.SkillType.Crafting, 3, 15, 1, 100, "%", "Chance to get one of the materials back when crafting or upgrading an item.");

    /// <summary>
    /// The list that AnyOn, LevelUp and TipFor walk: an ability left out of it never counts toward
    /// AnyOn, never announces its unlock and never shows in the skills tooltips, even though Has()
    /// would still work for it.
    /// </summary>
    internal static readonly SkillAbility[] All = new SkillAbility[]
    {
        Riposte, Bleed, Stun, Sweep, SpearReturn, Guard, Fury, Charged, Pierce, EitrEcho,
        BloodBond, LightFists, Vein, Lumberjack, Net, Terraform,
        SoftLanding, Silent, Ambush, Breath, Float, LightStep, MountBond,
        Gourmand, Thrifty
    };

    // --- Skill levels -----------------------------------------------------

    /// <summary>Drops the per-skill level cache every patch reads off.</summary>
    internal static void ForgetLevels()
    {
        // With _levelsFor null, the next LevelOf call sees a different player and clears Levels,
        // so every skill is read fresh from the game.
        _levelsFor = null;
    }

    /// <summary>True when the ability is on AND its skill is at least the configured level.</summary>
    internal static bool Has(SkillAbility a, Player p)
    {
        // An unbound On entry counts as off, and any player other than the local one is refused,
        // so creatures and remote players never get the abilities.
        if (a.On == null || !a.On.Value || p == null || p != Player.m_localPlayer)
            return false;
        // The skill level is a float and the unlock level an int: Level 30 with a skill of 29.9
        // stays locked until the skill reaches 30.0.
        return LevelOf(p, a.Skill) >= a.Level.Value;
    }

    // Skill levels for one player, cached for 0.5 s, since Has() is asked often.
    private static Player _levelsFor;
    private static float _levelsAt;

    internal static float LevelOf(Player p, Skills.SkillType skill)
    {
        // Unscaled time, so the cache still expires while the game's time scale is zero.
        float now = Time.unscaledTime;
        // The whole cache is dropped at once when another player asks or 0.5 s have passed. Skills
        // then read again one by one as they are asked for.
        if (p != _levelsFor || now >= _levelsAt)
        {
            _levelsFor = p;
            _levelsAt = now + 0.5f;
            Levels.Clear();
        }
        float cached;
        // Keyed by the skill enum as an int, so each skill type keeps at most one cached level.
        if (Levels.TryGetValue((int)skill, out cached))
            return cached;
        Skills skills = p.GetSkills();
        // A player without Skills reads as level 0. That 0 is cached too, so it unlocks only
        // abilities whose level is 0 until the cache resets.
        cached = skills != null ? skills.GetSkillLevel(skill) : 0f;
        Levels[(int)skill] = cached;
        return cached;
    }
    private static readonly Dictionary<int, float> Levels = new Dictionary<int, float>();
    /// <summary>
    /// Power read as a percentage: 30 gives 0.3. Negative powers become 0. Values over 100 are not
    /// capped here, so callers that subtract from 1 clamp the result themselves.
    /// </summary>
    internal static float Pct(SkillAbility a) { return Mathf.Max(0, a.Power.Value) * 0.01f; }

    /// <summary>Compiled field accessor, or null when the game's field is missing.</summary>
    private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
    {
        // FieldRefAccess throws when the field is not found. The catch turns that into null, and
        // every user of these accessors checks for null before calling.
        try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
    }
    private static readonly AccessTools.FieldRef<SEMan, Character> SemChar = Ref<SEMan, Character>("m_character");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurAttack = Ref<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = Ref<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjVel = Ref<Projectile, Vector3>("m_vel");
    /// <summary>The player an SE manager belongs to when this is the local player.</summary>
    internal static Player Owner(SEMan sem)
    {
        // Without the accessor there is no way to reach the manager's character, so every stamina
        // or stagger change keyed on Owner is skipped.
        if (sem == null || SemChar == null)
            return null;
        Player p = SemChar(sem) as Player;
        // Only the local player is returned; any other character's status effects are left
        // unchanged.
        return p != null && p == Player.m_localPlayer ? p : null;
    }

    // --- Lower cost / stagger by skill ------------------------------------

    /// <summary>Frame the player's current attack belongs to (once per swing for Sweep).</summary>
    private static int _sweepFrame = -1;
    /// <summary>
    /// Polearm hits counted in the frame stored in _sweepFrame.
    /// </summary>
    private static int _sweepHits;
    /// <summary>
    /// Set once the refund for the current frame is paid, so a fourth or fifth hit in the same
    /// frame pays nothing more.
    /// </summary>
    private static bool _sweepPaid;

    /// <summary>Scale a status effect value down if the player has this skill ability.</summary>
    internal static void Lower(SEMan sem, SkillAbility a, ref float value)
    {
        Player p = Owner(sem);
        if (p == null || !Has(a, p))
            return;
        // The factor is clamped to 0..1, so the value never goes negative: Power 25 turns a cost
        // of 20 into 15, and Power 150 turns it into 0.
        value = Mathf.Max(0f, value * (1f - Mathf.Clamp01(Pct(a))));
    }

    /// <summary>Attack stamina cost: LightFists for unarmed attacks.</summary>
    internal static void AttackStamina(SEMan sem, ref float value)
    {
        Player p = Owner(sem);
        if (p == null)
            return;
        if (Has(LightFists, p))
        {
            // The reduction applies only when the current weapon's skill type is Unarmed; any
            // other weapon keeps its full cost.
            ItemDrop.ItemData w = ((Humanoid)p).GetCurrentWeapon();
            if (w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Unarmed)
                value = Mathf.Max(0f, value * (1f - Mathf.Clamp01(Pct(LightFists))));
        }
    }

    // --- Damage / stagger / stamina-back by skill -------------------------

    /// <summary>Time until which the next sword hit deals the Riposte bonus.</summary>
    private static float _riposteUntil;

    /// <summary>Called from the Player.Blocking postfix when the perfect block path ran.</summary>
    internal static void Parried()
    {
        // The window runs on game time, which stops while the game is paused. With no local
        // player, Has returns false and no window opens.
        if (Has(Riposte, Player.m_localPlayer))
            _riposteUntil = Time.time + 3f;
    }

    /// <summary>A hit of the local player on a creature: the weapon skill's ability changes it.</summary>
    internal static void OnHit(Player p, Character target, HitData hit)
    {
        // Ambush is applied before the weapon switch, so it stacks by multiplication with the
        // weapon bonus: Ambush 50 with Riposte 30 gives 1.5 × 1.3 = 1.95 times the damage.
        if (Has(Ambush, p) && p.IsCrouching() && Unaware(target))
        {
            hit.m_damage.Modify(1f + Pct(Ambush));
            // The Sneak experience is limited to one raise per second of game time, however many
            // hits land in that time.
            if (Time.time >= _ambushAt)
            {
                _ambushAt = Time.time + 1f;
                p.RaiseSkill(Skills.SkillType.Sneak, 1f);
            }
        }
        switch (hit.m_skill)
        {
            case Skills.SkillType.Swords:
                // Only the first sword hit inside the 3 s window gets the bonus; setting the time
                // to 0 closes the window.
                if (Time.time < _riposteUntil && Has(Riposte, p))
                {
                    hit.m_damage.Modify(1f + Pct(Riposte));
                    _riposteUntil = 0f;
                }
                return;
            case Skills.SkillType.Axes:
                // Health share below 0.3, for example 29 of 100 health; exactly 30% does not
                // count.
                if (Has(Fury, p) && p.GetHealthPercentage() < 0.3f)
                    hit.m_damage.Modify(1f + Pct(Fury));
                return;
            case Skills.SkillType.Clubs:
                // The stagger multiplier is scaled: Stun 50 turns 1.0 into 1.5. Other multipliers
                // already on the hit are kept.
                if (Has(Stun, p))
                    hit.m_staggerMultiplier *= 1f + Pct(Stun);
                return;
            case Skills.SkillType.Unarmed:
                if (Has(LightFists, p))
                    hit.m_staggerMultiplier *= 1f + Pct(LightFists);
                return;
            case Skills.SkillType.Knives:
                if (Has(Bleed, p))
                    AddBleed(target, hit.GetTotalDamage() * Pct(Bleed));
                return;
            case Skills.SkillType.Polearms:
            {
                if (!Has(Sweep, p))
                    return;
                // Hits are grouped by frame. The first polearm hit in a new frame resets the count
                // and the paid flag, so hits from different frames never add up.
                if (Time.frameCount != _sweepFrame)
                {
                    _sweepFrame = Time.frameCount;
                    _sweepHits = 0;
                    _sweepPaid = false;
                }
                // The refund is paid on the third hit in one frame: hits one and two return here,
                // and any later hits find _sweepPaid set.
                if (++_sweepHits < 3 || _sweepPaid)
                    return;
                _sweepPaid = true;
                Attack attack = CurAttack != null ? CurAttack((Humanoid)p) : null;
                // The refund is based on the current attack's m_attackStamina. When there is no
                // current attack or the accessor is missing, the cost is 0 and nothing is paid: a
                // cost of 20 at 30% gives 6 stamina back.
                float cost = attack != null ? attack.m_attackStamina : 0f;
                if (cost > 0f)
                    p.AddStamina(cost * Mathf.Clamp01(Pct(Sweep)));
                return;
            }
            case Skills.SkillType.ElementalMagic:
                // The kill test compares the hit's total damage with the creature's current
                // health. The 0.2 s gap limits the eitr to one grant per 0.2 s. Power is added as
                // a flat amount of eitr, not as a percentage.
                if (Has(EitrEcho, p) && !target.IsDead() && hit.GetTotalDamage() >= target.GetHealth()
                    && Time.time >= _echoAt)
                {
                    _echoAt = Time.time + 0.2f;
                    p.AddEitr(EitrEcho.Power.Value);
                }
                return;
            default:
                return;
        }
    }

    /// <summary>True when the creature's AI has not been alerted.</summary>
    private static bool Unaware(Character target)
    {
        BaseAI ai = target != null ? target.GetComponent<BaseAI>() : null;
        // A creature without BaseAI counts as aware, so it never takes the Ambush bonus.
        return ai != null && !ai.IsAlerted();
    }

    // --- Bow features -----------------------------------------------------

    /// <summary>Time.time when the local bow reached a full draw, -1 for not drawn (Charged).</summary>
    private static float _fullSince = -1f;
    /// <summary>
    /// Last time the draw was seen at full. It starts at -10 so the first check reads as long ago.
    /// </summary>
    private static float _lastFull = -10f;
    /// <summary>
    /// The UI scale the cached _mark style was built for. A different scale rebuilds the style.
    /// </summary>
    private static float _markScale = -1f;
    private static GUIStyle _mark;

    private static void TickBow(Player p, float now)
    {
        // With Charged off or locked, any charge in progress is dropped.
        if (!Has(Charged, p))
        {
            _fullSince = -1f;
            return;
        }
        // 0.99 rather than 1, so a draw that stops just short of 1 still counts as full.
        if (p.IsDrawingBow() && p.GetAttackDrawPercentage() >= 0.99f)
        {
            // Only the first full frame sets the start time; while the bow stays drawn, only
            // _lastFull moves.
            if (_fullSince < 0f)
                _fullSince = now;
            _lastFull = now;
            return;
        }
        // The charge survives 0.3 s after the full draw ends. That lets the release, which ends
        // the draw, still reach OnShot with the charge intact.
        if (now - _lastFull > 0.3f)
            _fullSince = -1f;
    }

    internal static bool ChargedNow
    {
        get
        {
            float now = Time.time;
            // The draw must have been held full for at least 1 s and been seen full less than 0.3
            // s ago. For example, full from 10.0 to 11.2 and a shot at 11.3 gives 1.2 ≥ 1 and 0.1
            // < 0.3, so the shot is charged.
            return _fullSince >= 0f && _lastFull - _fullSince >= 1f
                && now - _lastFull < 0.3f;
        }
    }

    /// <summary>The arrow/bolt the local player fired fully charged deals more (Charged).</summary>
    internal static void OnShot(Character owner, HitData hit, ItemDrop.ItemData weapon)
    {
        Player p = owner as Player;
        if (p == null || hit == null || weapon == null || weapon.m_shared == null
            || p != Player.m_localPlayer)
            return;
        // Only bow shots qualify. Crossbow bolts never take the Charged bonus.
        if (weapon.m_shared.m_skillType != Skills.SkillType.Bows || !Has(Charged, p) || !ChargedNow)
            return;
        hit.m_damage.Modify(1f + Pct(Charged));
        // The charge is used up, so the next arrow needs a new one-second hold.
        _fullSince = -1f;
    }

    /// <summary>Golden mark over the crosshair while a full shot is ready.</summary>
    internal static void Draw()
    {
        // Drawing only on Repaint events keeps the mark to one draw per frame. Layout and input
        // events pass through doing nothing.
        if (_fullSince < 0f || Event.current.type != EventType.Repaint)
            return;
        Player p = Player.m_localPlayer;
        // Unlike ChargedNow, this reads only the start time and the draw state, so the mark shows
        // once the bow has been drawn for 1 s from the first full frame.
        if (p == null || !p.IsDrawingBow() || Time.time - _fullSince < 1f)
            return;
        float s = QolUi.Scale;
        // The style is rebuilt only when it does not exist yet or the UI scale has changed, so the
        // font size follows the scale.
        if (_mark == null || _markScale != s)
        {
            _markScale = s;
            _mark = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.RoundToInt(22f * s)
            };
        }
        // The alpha pulses between 0.5 and 1.0, one cycle about every 0.79 s (2π / 8).
        float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 8f);
        // An 80×30 box, scaled, centered across the screen and placed 26 units (scaled) below its
        // middle, under the crosshair.
        Rect r = new Rect(Screen.width * 0.5f - 40f * s, Screen.height * 0.5f + 26f * s, 80f * s, 30f * s);
        _mark.normal.textColor = new Color(0f, 0f, 0f, 0.7f * pulse);
        // A dark copy offset by 1.5 pixels is drawn first as a shadow; the gold mark is then drawn
        // over it.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), "✦", _mark);
        _mark.normal.textColor = new Color(1f, 0.78f, 0.2f, pulse);
        GUI.Label(r, "✦", _mark);
    }

    /// <summary>Bleeding: per target, the share of the hit that is left to deal over 4 s.</summary>
    private sealed class Bleeding
    {
        /// <summary>
        /// The creature being bled. Entries whose target is gone or dead are dropped by TickBleeds.
        /// </summary>
        internal Character Target;
        /// <summary>
        /// Damage dealt on each remaining tick.
        /// </summary>
        internal float PerTick;
        /// <summary>
        /// Game time of the next tick.
        /// </summary>
        internal float Next;
        /// <summary>
        /// Ticks still to deal; the entry is removed once this reaches 0.
        /// </summary>
        internal int Left;
    }
    private static readonly List<Bleeding> Bleeds = new List<Bleeding>(8);

    private static void AddBleed(Character target, float total)
    {
        // Totals of 0.5 or less are ignored, so weak hits start no bleed.
        if (target == null || total <= 0.5f)
            return;
        for (int i = 0; i < Bleeds.Count; i++)
            if (Bleeds[i].Target == target)
            {
                Bleeding b = Bleeds[i];
                // A fresh hit on a bleeding target adds what was left to the new total and spreads
                // it over 4 new ticks: 2 ticks of 3 left (6) plus 12 new gives 18, so 4.5 per
                // tick. Next is kept, so the tick timing does not shift.
                float left = b.PerTick * b.Left + total;
                b.Left = 4;
                b.PerTick = left / 4f;
                return;
            }
        // At most 24 targets bleed at once. New targets beyond that get no bleed; existing ones
        // can still be refreshed.
        if (Bleeds.Count >= 24)
            return;
        // The first tick lands 1 s after the hit that started the bleed.
        Bleeds.Add(new Bleeding { Target = target, PerTick = total / 4f, Left = 4, Next = Time.time + 1f });
    }

    private static void TickBleeds(Player p)
    {
        if (Bleeds.Count == 0)
            return;
        float now = Time.time;
        for (int i = Bleeds.Count - 1; i >= 0; i--)
        {
            Bleeding b = Bleeds[i];
            // A missing player also clears the entry, since the bleed damage needs the player as
            // its attacker.
            if (b.Target == null || b.Target.IsDead() || b.Left <= 0 || p == null)
            {
                Bleeds.RemoveAt(i);
                continue;
            }
            // One tick per second of game time for each target.
            if (now < b.Next)
                continue;
            b.Next = now + 1f;
            b.Left--;
            // A plain damage hit with no push, no stagger and no block or dodge. Its skill is
            // None, so none of the weapon cases in OnHit match it.
            HitData h = new HitData();
            h.m_damage.m_damage = b.PerTick;
            h.m_point = b.Target.GetCenterPoint();
            h.m_dir = Vector3.zero;
            h.m_pushForce = 0f;
            h.m_staggerMultiplier = 0f;
            h.m_blockable = false;
            h.m_dodgeable = false;
            h.m_skill = Skills.SkillType.None;
            h.SetAttacker(p);
            // Inside is cleared in the finally block, so it cannot stay set if Damage throws.
            Inside = true;
            try { b.Target.Damage(h); }
            finally { Inside = false; }
        }
    }

    // --- Projectile events ------------------------------------------------

    /// <summary>Set while an extra hit (bleed, pierce) is in progress so it does not chain.</summary>
    internal static bool Inside;
    /// <summary>
    /// Game time before which EitrEcho gives no more eitr.
    /// </summary>
    private static float _echoAt;
    /// <summary>
    /// Game time before which Ambush gives no more Sneak experience.
    /// </summary>
    private static float _ambushAt;

    /// <summary>Set when a spear of the local player with SpearReturn hits something.</summary>
    internal static bool SpearLanding;

    /// <summary>Called before a projectile's vanilla OnHit: continues a bolt behind its
    /// target (Pierce) and flags a spear that lands (SpearReturn).</summary>
    internal static void BeforeProjectileHit(Projectile pr, Collider col, Vector3 point)
    {
        Player p = Player.m_localPlayer;
        Character owner = ProjOwner != null ? ProjOwner(pr) : null;
        // Only projectiles whose owner is the local player are handled. When the owner accessor is
        // missing, owner stays null and nothing is done.
        if (p == null || owner != p)
            return;
        if (pr.m_skill == Skills.SkillType.Spears && Has(SpearReturn, p))
        {
            // A spear sets the flag and returns, so it never reaches the Pierce check below.
            SpearLanding = true;
            return;
        }
        if (pr.m_skill == Skills.SkillType.Crossbows && col != null && Has(Pierce, p))
            PierceBehind(p, pr, col, point);
    }

    /// <summary>
    /// End of the Lumberjack chain window. New logs near the last break only break at once before
    /// this time.
    /// </summary>
    private static float _chainUntil;
    /// <summary>
    /// Where the last chained break happened; new logs within 14 m of it join the chain.
    /// </summary>
    private static Vector3 _chainAt;
    /// <summary>
    /// Copy of the upgraded hit, cloned again for each log the chain breaks.
    /// </summary>
    private static HitData _chainHit;

    /// <summary>Lumberjack: a hit on a log may, by chance, be upgraded to a full break.
    /// The chain then extends to new logs that appear near that break.</summary>
    internal static void BeforeLogHit(TreeLog log, HitData hit)
    {
        // _logBusy skips the chain's own hits, so they never roll again. Hits without chop damage
        // are left as they are.
        if (_logBusy || log == null || hit == null || hit.m_damage.m_chop <= 0f)
            return;
        Player p = Player.m_localPlayer;
        // The attacker is compared by ZDOID, so only hits from the local player can be upgraded.
        if (p == null || hit.m_attacker != p.GetZDOID() || !Has(Lumberjack, p))
            return;
        // Power is a percent chance: Random.value times 100 is compared with it, so Power 30
        // upgrades a hit when the roll is under 30.
        if (UnityEngine.Random.value * 100f >= Lumberjack.Power.Value)
            return;
        // The hit itself is raised in place to at least 100000 chop before the game handles it,
        // which is meant to break the log in this one hit.
        hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, 100000f);
        // A clone is kept so that later changes to this hit do not reach the chain's template.
        _chainHit = hit.Clone();
        _chainAt = log.transform.position;
        // Opens a 4 s window for the pieces this break leaves behind.
        _chainUntil = Time.time + 4f;
    }

    /// <summary>Circle size factor for the terraform tools, stepped with the mouse wheel.</summary>
    private static float _terraFactor = 1f;

    /// <summary>
    /// Reads the player's placement ghost, the preview object whose CircleProjector shows the
    /// tool's area.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = Ref<Player, GameObject>("m_placementGhost");
    /// <summary>
    /// The projector last resized, with its unscaled radius kept in _terraBase so each resize
    /// starts from the original radius and never compounds.
    /// </summary>
    private static CircleProjector _terraCircle;
    private static GameObject _terraGhost;
    private static CircleProjector _terraGhostCircle;
    private static float _terraBase;
    /// <summary>
    /// The projector's CreateSegments method, looked up by reflection the first time a circle is
    /// resized.
    /// </summary>
    private static MethodInfo _circleBuild;
    /// <summary>
    /// The weapon the size hint was last shown for. Clearing it makes the hint show again.
    /// </summary>
    private static ItemDrop.ItemData _terraHintFor;

    /// <summary>TerrainOp on <paramref name="piece"/> when it actually alters terrain.</summary>
    internal static TerrainOp TerraOp(Piece piece)
    {
        if (piece == null)
            return null;
        TerrainOp t = piece.GetComponent<TerrainOp>();
        // Raising pieces are refused here, so they are never enlarged.
        if (t == null || t.m_settings == null || t.m_settings.m_raise)
            return null;
        TerrainOp.Settings s = t.m_settings;
        // Only pieces that level, smooth, clear paint or paint with a radius count as terraform
        // tools.
        if (!s.m_level && !s.m_smooth && !s.m_paintCleared && !(s.m_paintRadius > 0f))
            return null;
        return t;
    }

    /// <summary>The biggest circle the Terraform skill allows right now: 1.5 at the unlock
    /// level, the configured max at level 100, never below 1.</summary>
    internal static float TerraMax(Player p)
    {
        float level = LevelOf(p, Skills.SkillType.Farming);
        int from = Terraform.Level.Value;
        // Progress from the unlock level to 100, from 0 to 1. The max with 1 keeps the division
        // safe when the unlock level is 99 or higher. Example: unlock at 1 with skill 50.5 gives
        // 49.5 / 99 = 0.5.
        float t = Mathf.Clamp01((level - from) / Mathf.Max(1f, 100f - from));
        // Continuing the example, Power 300 gives Lerp(1.5, 3.0, 0.5) = 2.25. Any result below 1
        // is raised to 1, so a Power under 100 never shrinks the circle.
        return Mathf.Max(1f, Mathf.Lerp(1.5f, Terraform.Power.Value / 100f, t));
    }

    /// <summary>
    /// The radius factor BeforePlace last applied, which Stamina uses to scale the cost.
    /// </summary>
    private static float _terraStamina = 1f;
    /// <summary>
    /// The frame that factor belongs to; -1 once it has been used.
    /// </summary>
    private static int _terraStaminaFrame = -1;

    /// <summary>
    /// A readable name for the terraform key in the hint. Shift, Ctrl and Alt keep one name for
    /// both sides, and an empty result means no key is set.
    /// </summary>
    private static string TerraKeyText()
    {
        KeyCode k = Cfg.SrTerraKey != null ? Cfg.SrTerraKey.Value : KeyCode.None;
        if (k == KeyCode.None)
            return "";
        if (k == KeyCode.LeftShift || k == KeyCode.RightShift)
            return "Shift";
        if (k == KeyCode.LeftControl || k == KeyCode.RightControl)
            return "Ctrl";
        if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt)
            return "Alt";
        return k.ToString();
    }

    private static void TickTerraform(Player p)
    {
        if (!Has(Terraform, p))
        {
            // With the ability off, the factor returns to 1 and the hint resets, so the next
            // unlock starts small and shows the hint again.
            _terraFactor = 1f;
            _terraHintFor = null;
            return;
        }
        TerrainOp t = TerraOp(p.GetSelectedPiece());
        GameObject g = Ghost != null ? Ghost(p) : null;
        if (t == null || g == null)
        {
            // The hint state is only reset once build mode is left. A different piece chosen in
            // build mode does not bring the hint back.
            if (!p.InPlaceMode())
                _terraHintFor = null;
            return;
        }
        float max = TerraMax(p);
        // A one-time nudge when the current tool can be made bigger.
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        // The hint is shown once for each tool change, and only when the circle can really grow.
        if (w != _terraHintFor)
        {
            _terraHintFor = w;
            if (max > 1.001f)
            {
                string k = TerraKeyText();
                string msg = k.Length > 0
                    ? Translation.T("sr_terra_hint", k, Mathf.RoundToInt(max * 100f))
                    : Translation.T("sr_terra_hint_wheel", Mathf.RoundToInt(max * 100f));
                p.Message(MessageHud.MessageType.TopLeft, msg);
            }
        }
        // The old factor is kept to find out below whether this frame changed it.
        float was = _terraFactor;
        // If the maximum has dropped, for example after a config change, the factor is cut down to
        // it.
        if (_terraFactor > max)
            _terraFactor = max;
        // Circle size: with the ability key held (or no key set), the mouse wheel steps the
        // size between 1 and the skill's maximum.
        KeyCode key = Cfg.SrTerraKey != null ? Cfg.SrTerraKey.Value : KeyCode.None;
        // With no key set, the wheel resizes the circle whenever a terraform tool is in use.
        if (key == KeyCode.None || GameAccess.KeyHeld(key))
        {
            float scroll = 0f;
            // Any exception from the input read leaves scroll at 0, so the frame passes without a
            // resize.
            try { scroll = ZInput.GetMouseScrollWheel(); } catch { }
            // Steps of 0.25 within 1..max: with max 2.25, 2.0 goes to 2.25 and further scrolling
            // keeps it there.
            if (scroll > 0.01f)
                _terraFactor = Mathf.Min(max, _terraFactor + 0.25f);
            else if (scroll < -0.01f)
                _terraFactor = Mathf.Max(1f, _terraFactor - 0.25f);
        }
        // The projector belongs to the blueprint's ghost: look it up again for every new ghost.
        if (g != _terraGhost)
        {
            _terraGhost = g;
            // The search includes inactive children, so a projector that is currently hidden is
            // still found.
            _terraGhostCircle = g.GetComponentInChildren<CircleProjector>(true);
        }
        CircleProjector c = _terraGhostCircle;
        if (c != null && (c != _terraCircle || was != _terraFactor))
        {
            // The radius of a projector seen for the first time becomes its base. Every later
            // resize is base × factor, so repeated changes do not grow it step by step.
            if (c != _terraCircle)
            {
                _terraCircle = c;
                _terraBase = c.m_radius;
            }
            c.m_radius = _terraBase * _terraFactor;
            // CreateSegments is called after the radius change so the drawn circle follows the new
            // radius. Any error from the call is swallowed.
            if (_circleBuild == null)
                _circleBuild = AccessTools.Method(typeof(CircleProjector), "CreateSegments");
            try { _circleBuild?.Invoke(c, null); } catch { }
        }
        // Shown only when the factor changed this frame, as current and max percent, for example
        // 125 and 225.
        if (was != _terraFactor)
            p.Message(MessageHud.MessageType.TopLeft,
                Translation.T("sr_terra_size_max", Mathf.RoundToInt(_terraFactor * 100f),
                    Mathf.RoundToInt(max * 100f)));
    }

    /// <summary>Player.PlacePiece prefix for the tool's main action: grow the tile radii so the
    /// level / smooth / paint pass below keeps the new circle. Returns the radii to put back.</summary>
    internal static float[] BeforePlace(Player p, Piece piece)
    {
        // With a factor of about 1 nothing is changed, and the null return tells AfterPlace to
        // leave the radii alone.
        if (_terraFactor <= 1.001f || p == null || p != Player.m_localPlayer || !Has(Terraform, p))
            return null;
        TerrainOp t = TerraOp(piece);
        if (t == null)
            return null;
        TerrainOp.Settings s = t.m_settings;
        // Saved in the order level, smooth, paint; AfterPlace restores them by those same indexes.
        float[] keep = { s.m_levelRadius, s.m_smoothRadius, s.m_paintRadius };
        // The factor is capped again by the current maximum in case the skill or config changed
        // after the last Tick.
        _terraStamina = Mathf.Min(_terraFactor, TerraMax(p));
        // The frame is recorded so that only a stamina cost charged during this same frame gets
        // scaled.
        _terraStaminaFrame = Time.frameCount;
        // The piece's TerrainOp settings are changed in place, so AfterPlace has to put them back
        // or every later use would keep the larger radii.
        s.m_levelRadius *= _terraStamina;
        s.m_smoothRadius *= _terraStamina;
        s.m_paintRadius *= _terraStamina;
        return keep;
    }

    /// <summary>Player.PlacePiece postfix: restore the radii kept by BeforePlace.</summary>
    internal static void AfterPlace(Piece piece, float[] keep)
    {
        // A null keep means BeforePlace changed nothing.
        if (keep == null)
            return;
        TerrainOp t = piece != null ? piece.GetComponent<TerrainOp>() : null;
        if (t == null || t.m_settings == null)
            return;
        t.m_settings.m_levelRadius = keep[0];
        t.m_settings.m_smoothRadius = keep[1];
        t.m_settings.m_paintRadius = keep[2];
    }

    /// <summary>The enlarged action's stamina, scaled with the circle only when
    /// BeforePlace grew the radii for this very frame.</summary>
    internal static void Stamina(Player p, ref float v)
    {
        // The scaling applies once, in the frame BeforePlace ran; resetting the frame to -1 stops
        // a second cost in that frame from being scaled too.
        if (_terraStaminaFrame != Time.frameCount || p != Player.m_localPlayer)
            return;
        _terraStaminaFrame = -1;
        if (v > 0f)
            v *= _terraStamina;
    }

    /// <summary>Per-frame update of the local player's abilities.</summary>
    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        bool valid = AnyOn && p != null;
        // The crouch speed is restored before the validity check, so turning Silent off, losing
        // the ability or changing player puts back the stored original.
        if (_crouchFor != null)
        {
            if (_crouchFor != p || !valid || !Has(Silent, p))
            {
                if (_crouchFor != null && _crouchOrig >= 0f)
                    _crouchFor.m_crouchSpeed = _crouchOrig;
                _crouchFor = null;
                _crouchOrig = -1f;
            }
        }
        if (!valid)
        {
            // When the abilities stop applying, queued vein hits and running bleeds are dropped.
            // Returns, new logs and summons stay listed.
            if (VeinQueue.Count > 0)
                VeinQueue.Clear();
            if (Bleeds.Count > 0)
                Bleeds.Clear();
            return;
        }
        float now = Time.time;
        if (Has(Silent, p))
        {
            // The original speed is captured only once, so the boost is always applied to it and
            // never compounds: an original of 2 with Silent 30 gives 2.6 every frame.
            if (_crouchFor == null)
            {
                _crouchFor = p;
                _crouchOrig = p.m_crouchSpeed;
            }
            p.m_crouchSpeed = _crouchOrig * (1f + Pct(Silent));
        }

        // Swimmer: still in the water restores stamina.
        if (Has(Float, p) && p.IsSwimming())
        {
            Vector3 v = p.GetVelocity();
            v.y = 0f;
            // Only horizontal speed counts; 0.49 is 0.7 squared, so drifting slower than 0.7 m/s
            // still counts as floating still.
            if (v.sqrMagnitude < 0.49f)
                p.AddStamina(Float.Power.Value * Time.deltaTime);
        }

        // The bleed, bow, return, vein, log, summon and terraform updates run in this order every
        // valid frame.
        TickBleeds(p);
        TickBow(p, now);
        TickReturns(p, now);
        TickVein();
        TickLogs(now);
        TickSummons(p, now);
        TickTerraform(p);
    }

    /// <summary>
    /// Whether a rock prefab is an ore deposit, stored by prefab name so the drop table is scanned
    /// only once for each prefab.
    /// </summary>
    private static readonly Dictionary<string, bool> OreRocks = new Dictionary<string, bool>(System.StringComparer.Ordinal);

    /// <summary>True for a rock whose drops hold an ore or scrap item. Vein mining only
    /// breaks those.</summary>
    private static bool IsOre(MineRock5 rock)
    {
        // Negative results are cached too, so a rock found not to be ore is never scanned again.
        string name = Utils.GetPrefabName(rock.gameObject);
        bool hit;
        if (OreRocks.TryGetValue(name, out hit))
            return hit;
        hit = false;
        try
        {
            if (rock.m_dropItems != null && rock.m_dropItems.m_drops != null)
                foreach (DropTable.DropData d in rock.m_dropItems.m_drops)
                {
                    string iname = d.m_item != null ? d.m_item.name : "";
                    // An item name that contains Ore or Scrap, in any letter case, marks the rock
                    // as ore.
                    if (iname.IndexOf("Ore", StringComparison.OrdinalIgnoreCase) >= 0
                        || iname.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hit = true;
                        break;
                    }
                }
        }
        catch
        {
            // Any exception while reading the drops marks the rock as not ore, and that result is
            // cached.
            hit = false;
        }
        OreRocks[name] = hit;
        return hit;
    }

    /// <summary>Pickaxe vein mining: with the configured key held, an ore hit also breaks
    /// the nearest other pieces of that deposit with one full hit each. The extra hits go
    /// through a queue, a few per frame.</summary>
    private static FieldInfo _areasField;
    /// <summary>
    /// m_collider of the game's HitArea type, read through reflection.
    /// </summary>
    private static FieldInfo _areaCollider;
    private static FieldInfo _areaHealth;
    /// <summary>
    /// The reflection lookup runs only once. If any of the three fields is missing, vein mining
    /// stays off after that.
    /// </summary>
    private static bool _areasLooked;
    /// <summary>
    /// Set while a queued vein hit is dealt, so AfterRockHit ignores it and no vein starts from
    /// another vein.
    /// </summary>
    private static bool _veinBusy;

    /// <summary>
    /// One queued extra hit: the deposit and the prepared hit for one of its pieces.
    /// </summary>
    private sealed class VeinHit
    {
        internal MineRock5 Rock;
        internal HitData Hit;
    }

    /// <summary>
    /// Extra hits waiting for TickVein. AfterRockHit stops adding when it holds 400.
    /// </summary>
    private static readonly Queue<VeinHit> VeinQueue = new Queue<VeinHit>(64);
    /// <summary>
    /// Scratch list of the candidate pieces keyed by squared distance, reused and cleared on every
    /// call.
    /// </summary>
    private static readonly List<KeyValuePair<float, object>> VeinPick = new List<KeyValuePair<float, object>>(64);

    internal static void AfterRockHit(MineRock5 rock, HitData hit)
    {
        if (_veinBusy || rock == null || hit == null)
            return;
        Player p = Player.m_localPlayer;
        if (p == null || hit.m_attacker != p.GetZDOID() || hit.m_skill != Skills.SkillType.Pickaxes
            || !Has(Vein, p))
            return;
        KeyCode key = Cfg.SrVeinKey != null ? Cfg.SrVeinKey.Value : KeyCode.None;
        // With no key set, every qualifying pickaxe hit on ore starts a vein.
        if (key != KeyCode.None && !GameAccess.KeyHeld(key))
            return;
        if (!_areasLooked)
        {
            _areasLooked = true;
            _areasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
            Type areaType = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.Public | BindingFlags.NonPublic);
            if (areaType != null)
            {
                _areaCollider = AccessTools.Field(areaType, "m_collider");
                _areaHealth = AccessTools.Field(areaType, "m_health");
            }
        }
        if (_areasField == null || _areaCollider == null || _areaHealth == null)
            return;
        IList areas = _areasField.GetValue(rock) as IList;
        if (areas == null || areas.Count < 2)
            return; // a single deposit has nothing to vein
        // Only an ore deposit: any other mineable rock breaks normally.
        if (!IsOre(rock))
            return;
        // Scales with the skill: a fifth of the Vein Count at the unlock level, all of it at level 100.
        float level = LevelOf(p, Skills.SkillType.Pickaxes);
        int from = Vein.Level.Value;
        int all = Mathf.Max(2, Vein.Power.Value);
        float t = Mathf.Clamp01((level - from) / Mathf.Max(1f, 100f - from));
        // Example: Power 40, unlock at 1, skill 50.5 gives t 0.5 and Lerp(8, 40, 0.5) = 24 pieces,
        // minus the one already hit, so 23 extra. At the unlock level the same setting gives 8 − 1
        // = 7.
        int extra = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(Mathf.Max(2f, all / 5f), all, t)), 2, 200) - 1;
        Vector3 c = hit.m_point;
        VeinPick.Clear();
        for (int i = 0; i < areas.Count; i++)
        {
            object area = areas[i];
            if (area == null)
                continue;
            Collider col = _areaCollider.GetValue(area) as Collider;
            // The piece this hit struck and pieces already broken are left out.
            if (col == null || col == hit.m_hitCollider || (float)_areaHealth.GetValue(area) <= 0f)
                continue;
            // The key is the squared distance from the hit point to the piece's center, used only
            // for ordering.
            VeinPick.Add(new KeyValuePair<float, object>((col.bounds.center - c).sqrMagnitude, area));
        }
        // Nearest pieces first, so the vein spreads outward from the hit.
        VeinPick.Sort((x, y) => x.Key.CompareTo(y.Key));
        // Takes the nearest extra pieces, and stops adding once the queue holds 400 hits.
        for (int i = 0; i < VeinPick.Count && i < extra && VeinQueue.Count < 400; i++)
        {
            object area = VeinPick[i].Value;
            Collider col = (Collider)_areaCollider.GetValue(area);
            float hp = (float)_areaHealth.GetValue(area);
            HitData h = hit.Clone();
            h.m_hitCollider = col;
            h.m_point = col.bounds.center;
            // The pickaxe damage is raised to at least 1.1 × health + 5, so a piece with 50 health
            // takes 60 and breaks in one hit. Skill raise is set to 0, so the extra hits give no
            // experience.
            h.m_damage.m_pickaxe = Mathf.Max(h.m_damage.m_pickaxe, hp * 1.1f + 5f);
            h.m_skillRaiseAmount = 0f;
            VeinQueue.Enqueue(new VeinHit { Rock = rock, Hit = h });
        }
        VeinPick.Clear();
    }

    private static void TickVein()
    {
        // At most 4 extra hits per frame so a big vein spreads over a few frames.
        for (int n = 0; n < 4 && VeinQueue.Count > 0; n++)
        {
            VeinHit v = VeinQueue.Dequeue();
            // A deposit destroyed in the meantime is skipped, and its hit is dropped.
            if (v.Rock == null)
                continue;
            _veinBusy = true;
            // A failing hit is swallowed so the rest of the queue still runs, and the busy flag is
            // cleared either way.
            try { v.Rock.Damage(v.Hit); }
            catch { }
            finally { _veinBusy = false; }
        }
    }

    // --- Lumberjack: logs created by a hit ---------------------------------

    /// <summary>Logs that appeared a few frames ago, while Lumberjack arms.</summary>
    private sealed class NewLog
    {
        /// <summary>
        /// The log that appeared. Destroyed logs are dropped from the list.
        /// </summary>
        internal TreeLog Log;
        /// <summary>
        /// Game time the log appeared, used for its 1 s delay and 6 s lifetime.
        /// </summary>
        internal float Born;
    }
    private static readonly List<NewLog> NewLogs = new List<NewLog>(16);

    internal static void LogAppeared(TreeLog log)
    {
        // Recorded whenever Lumberjack is switched on, whatever the skill level; a log only breaks
        // if a chain is open.
        if (log == null || Lumberjack.On == null || !Lumberjack.On.Value)
            return;
        // At most 32 logs are tracked; the oldest is dropped to make room.
        if (NewLogs.Count >= 32)
            NewLogs.RemoveAt(0);
        NewLogs.Add(new NewLog { Log = log, Born = Time.time });
    }

    private static bool _logBusy;

    /// <summary>New logs right next to one upgraded by Lumberjack break at once too. The
    /// chain lives while pieces keep spawning close to the last break; then it stops.</summary>
    private static void TickLogs(float now)
    {
        if (NewLogs.Count == 0)
            return;
        for (int i = NewLogs.Count - 1; i >= 0; i--)
        {
            NewLog n = NewLogs[i];
            // Logs that are gone, or older than 6 s, leave the list.
            if (n.Log == null || now - n.Born > 6f)
            {
                NewLogs.RemoveAt(i);
                continue;
            }
            // A log must be at least 1 s old and the chain window must still be open.
            if (now >= _chainUntil || _chainHit == null || now - n.Born < 1f)
                continue;
            // Only logs within 14 m of the last chained break join the chain.
            if ((n.Log.transform.position - _chainAt).sqrMagnitude > 14f * 14f)
                continue;
            NewLogs.RemoveAt(i);
            // Each chained break clones the template, moves the chain point to this log and renews
            // the 4 s window, so the chain can walk along the pieces a fall leaves behind.
            HitData h = _chainHit.Clone();
            h.m_point = n.Log.transform.position;
            h.m_hitCollider = null;
            h.m_damage.m_chop = 100000f;
            _chainAt = n.Log.transform.position;
            _chainUntil = now + 4f;
            // _logBusy makes BeforeLogHit skip this hit, so it never rolls the chance again.
            _logBusy = true;
            try { n.Log.Damage(h); }
            catch { }
            finally { _logBusy = false; }
        }
    }

    // --- Blood Magic: a bigger pool ----------------------------------------

    /// <summary>Summoned tameables that just appeared: their health grows half a second later.</summary>
    private sealed class Summon
    {
        /// <summary>
        /// The summoned creature's Tameable.
        /// </summary>
        internal Tameable T;
        /// <summary>
        /// Game time at which its health is raised.
        /// </summary>
        internal float At;
    }
    private static readonly List<Summon> Summons = new List<Summon>(4);
    /// <summary>
    /// Hashed ZDO key marking a creature that already got the bonus, so it is never boosted twice.
    /// </summary>
    private static readonly int BondKey = "UQOL_sr_bloodbond".GetStableHashCode();

    internal static void TameableAppeared(Tameable t)
    {
        // Only tameables with an unsummon distance above 0 are taken as summons. At most 16 wait
        // at once.
        if (t == null || t.m_unsummonDistance <= 0f || BloodBond.On == null
            || !BloodBond.On.Value || Summons.Count >= 16)
            return;
        Summons.Add(new Summon { T = t, At = Time.time + 0.5f });
    }

    private static void TickSummons(Player p, float now)
    {
        for (int i = Summons.Count - 1; i >= 0; i--)
        {
            Summon s = Summons[i];
            if (s.T == null)
            {
                Summons.RemoveAt(i);
                continue;
            }
            if (now < s.At)
                continue;
            // An entry leaves the list once its time comes, whether or not it gets the bonus.
            Summons.RemoveAt(i);
            if (p == null || !Has(BloodBond, p))
                continue;
            ZNetView zn = s.T.GetComponent<ZNetView>();
            Character c = s.T.GetComponent<Character>();
            // Only the owner of the creature's network object writes its health and flag.
            if (zn == null || !zn.IsValid() || !zn.IsOwner() || c == null || c.IsDead())
                continue;
            ZDO z = zn.GetZDO();
            if (z.GetBool(BondKey, false))
                continue;
            // Only what this player just summoned, close by.
            if ((c.transform.position - p.transform.position).sqrMagnitude > 25f * 25f)
                continue;
            // The current max health is raised: 100 with BloodBond 30 becomes 130, and health is
            // then set to that full value.
            float max = c.GetMaxHealth() * (1f + Pct(BloodBond));
            c.SetMaxHealth(max);
            c.SetHealth(max);
            z.Set(BondKey, true);
        }
    }

    // --- Dropped spears come back -----------------------------------------

    private sealed class Returning
    {
        internal ItemDrop Item;
        internal float At;
    }
    private static readonly List<Returning> Returns = new List<Returning>(4);

    internal static void Dropped(ItemDrop drop)
    {
        if (drop == null || Returns.Count >= 8)
            return;
        // The return time is Power seconds after the drop, at least 1 s. At most 8 drops wait at
        // once.
        Returns.Add(new Returning { Item = drop, At = Time.time + Mathf.Max(1, SpearReturn.Power.Value) });
    }

    private static void TickReturns(Player p, float now)
    {
        for (int i = Returns.Count - 1; i >= 0; i--)
        {
            Returning r = Returns[i];
            // If the player is gone or dead, every pending return is dropped.
            if (r.Item == null || p == null || p.IsDead())
            {
                Returns.RemoveAt(i);
                continue;
            }
            if (now < r.At)
                continue;
            // An entry is handled once, even if the move below does not happen.
            Returns.RemoveAt(i);
            // Still there and within reason.
            if ((r.Item.transform.position - p.transform.position).sqrMagnitude > 120f * 120f)
                continue;
            ZNetView zn = r.Item.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
                continue;
            // Ownership is claimed first so this client can move the networked item.
            if (!zn.IsOwner())
                zn.ClaimOwnership();
            // The item is placed 0.6 m above the player's position, close enough for auto pickup.
            Vector3 at = p.transform.position + Vector3.up * 0.6f;
            r.Item.transform.position = at;
            Rigidbody rb = r.Item.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                // Its velocity is cleared so it stops there instead of carrying on its old fall or
                // flight.
                rb.linearVelocity = Vector3.zero;
            }
        }
    }

    /// <summary>Continues a bolt behind its target: when the hit spot is on a creature, the
    /// creature lying right behind it (along the bolt's flight line, at most 7 m behind,
    /// within 1.5 m of that line) takes this share of the damage. One level of chain only.</summary>
    private static void PierceBehind(Player p, Projectile pr, Collider col, Vector3 point)
    {
        Character target = col.GetComponentInParent<Character>();
        // Only a living creature struck by the bolt can pass the hit on; a player target does not.
        if (target == null || target.IsPlayer() || target.IsDead())
            return;
        // The flight line comes from the projectile's velocity, or its forward direction when the
        // velocity accessor is missing; a near-zero line stops the pierce.
        Vector3 dir = ProjVel != null ? ProjVel(pr) : pr.transform.forward;
        if (dir.sqrMagnitude < 0.0001f)
            return;
        dir.Normalize();
        Character best = null;
        // Starting at 7 m, each nearer candidate lowers the limit, so the loop ends with the
        // closest creature along the line.
        float bestAlong = 7f;
        List<Character> all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
        {
            Character v = all[i];
            // Players, dead creatures, tamed creatures and the struck target itself are never hit.
            if (v == null || v == target || v.IsPlayer() || v.IsDead() || v.IsTamed())
                continue;
            Vector3 rel = v.GetCenterPoint() - point;
            float along = Vector3.Dot(rel, dir);
            // A candidate must be more than 0.2 m past the hit point along the line.
            if (along <= 0.2f || along >= bestAlong)
                continue;
            // And within 1.5 m of the line, measured from its center point straight to the line.
            if ((rel - dir * along).sqrMagnitude > 1.5f * 1.5f)
                continue;
            best = v;
            bestAlong = along;
        }
        if (best == null)
            return;
        HitData h = new HitData();
        h.m_damage = pr.m_damage;
        // The share is clamped to 0..1: Pierce 50 gives half of the bolt's damage.
        h.m_damage.Modify(Mathf.Clamp01(Pct(Pierce)));
        h.m_point = best.GetCenterPoint();
        h.m_dir = dir;
        h.m_ranged = true;
        // Skill None keeps this extra hit out of the weapon cases in OnHit.
        h.m_skill = Skills.SkillType.None;
        h.SetAttacker(p);
        Inside = true;
        try { best.Damage(h); }
        finally { Inside = false; }
    }

    // --- Mount's bond -----------------------------------------------------

    internal static bool OwnMount(Sadle s)
    {
        Player p = Player.m_localPlayer;
        if (p == null || s == null || !p.IsRiding() || !Has(MountBond, p))
            return false;
        // Any saddle within 6 m counts while the player rides.
        return (s.transform.position - p.transform.position).sqrMagnitude < 6f * 6f;
    }

    // --- Gourmand: food lasts longer --------------------------------------

    private static readonly AccessTools.FieldRef<Player, List<Player.Food>> Foods = Ref<Player, List<Player.Food>>("m_foods");

    internal static void Ate(Player p, ItemDrop.ItemData item)
    {
        if (p == null || item == null || item.m_shared == null || Foods == null || !Has(Gourmand, p))
            return;
        List<Player.Food> foods = Foods(p);
        if (foods == null)
            return;
        for (int i = 0; i < foods.Count; i++)
        {
            Player.Food f = foods[i];
            // Foods are matched by the item's shared name, so only entries of the food just eaten
            // are extended.
            if (f == null || f.m_item == null || f.m_item.m_shared == null
                || f.m_item.m_shared.m_name != item.m_shared.m_name)
                continue;
            // The remaining time is raised to the burn time × (1 + power) and never lowered: a
            // 1800 s burn time with Gourmand 25 gives 2250 s.
            float full = f.m_item.m_shared.m_foodBurnTime * (1f + Pct(Gourmand));
            if (f.m_time < full)
                f.m_time = full;
        }
    }

    // --- Thrifty: part of crafting comes back -----------------------------

    /// <summary>One requirement with a result item is picked at random, each with the
    /// same chance.</summary>
    internal static void Crafted(Player p, Piece.Requirement[] reqs, int quality)
    {
        // Nothing comes back while CraftingSystem.Building is set, or when there are no
        // requirements.
        if (p == null || reqs == null || reqs.Length == 0 || CraftingSystem.Building || !Has(Thrifty, p))
            return;
        // Power is a percent chance: Power 15 refunds when the roll is under 15.
        if (UnityEngine.Random.value * 100f >= Thrifty.Power.Value)
            return;
        int pick = -1;
        int seen = 0;
        for (int i = 0; i < reqs.Length; i++)
        {
            Piece.Requirement r = reqs[i];
            if (r == null || r.m_resItem == null || r.GetAmount(quality) <= 0)
                continue;
            // Reservoir sampling: the n-th eligible requirement replaces the pick with chance 1/n,
            // so with 3 eligible ones each is picked with chance 1/3.
            if (UnityEngine.Random.Range(0, ++seen) == 0)
                pick = i;
        }
        if (pick < 0)
            return;
        ItemDrop res = reqs[pick].m_resItem;
        // One unit of the picked material is added, and the message shows only if the inventory
        // took it.
        if (p.GetInventory().AddItem(res.gameObject, 1))
            p.Message(MessageHud.MessageType.TopLeft, Translation.T("sr_thrifty_msg", GameAccess.Localize(res.m_itemData.m_shared.m_name)), 0, res.m_itemData.GetIcon());
    }

    // --- Player/skill events ----------------------------------------------

    private static Player _crouchFor;
    /// <summary>
    /// Original crouch speed of _crouchFor; -1 while nothing is stored.
    /// </summary>
    private static float _crouchOrig = -1f;

    internal static void LevelUp(Player p, Skills.SkillType skill, float level)
    {
        if (p == null || p != Player.m_localPlayer)
            return;
        // The cache is cleared so the new level takes effect at once instead of after up to 0.5 s.
        ForgetLevels();
        for (int i = 0; i < All.Length; i++)
        {
            SkillAbility a = All[i];
            // The message shows only when the new whole level equals the unlock level: Level 30
            // announces when the skill reaches 30.x, but not if it jumps from 29 to 31.
            if (a.Skill == skill && a.On != null && a.On.Value
                && Mathf.FloorToInt(level) == a.Level.Value)
                p.Message(MessageHud.MessageType.Center,
                    Translation.T("sr_unlocked", a.Name));
        }
    }

    // --- Skills window tooltips -------------------------------------------

    private static System.Type _tipType;
    private static System.Reflection.FieldInfo _tipText;
    private static bool _tipLooked;

    /// <summary>What a skill's unlock line adds when that ability is on and still locked or
    /// just unlocked - colored, so it stands out from the vanilla description.</summary>
    private static string TipFor(Skills.SkillType skill, float level)
    {
        // Empty when the skill has no ability switched on, which tells SkillsWindow to add
        // nothing.
        string txt = "";
        for (int i = 0; i < All.Length; i++)
        {
            SkillAbility a = All[i];
            if (a.Skill != skill || a.On == null || !a.On.Value)
                continue;
            // Green for an unlocked ability and amber for a locked one, with the help text taken
            // from the key a.Key + "_help".
            bool open = level >= a.Level.Value;
            txt += "\n\n<color=" + (open ? "#7CE06A" : "#FFC94A") + "><b>" + a.Name + "</b>  "
                + Translation.T(open ? "sr_tip_open" : "sr_tip_locked", a.Level.Value)
                + "</color>\n" + Translation.T(a.Key + "_help");
        }
        return txt;
    }

    /// <summary>Skills window: each skill line carries its unlock lines in its tooltip text.
    /// The tooltip objects keep their text between rebuilds, so a line is only appended once -
    /// text that already ends in it is left alone.</summary>
    internal static void SkillsWindow(SkillsDialog dialog, Player p)
    {
        if (dialog == null || p == null || !AnyOn)
            return;
        // The tooltip type and its text field are looked up once. If either is missing, the skills
        // window is never changed.
        if (!_tipLooked)
        {
            _tipLooked = true;
            _tipType = AccessTools.TypeByName("UITooltip");
            _tipText = _tipType != null ? AccessTools.Field(_tipType, "m_text") : null;
        }
        if (_tipType == null || _tipText == null)
            return;
        System.Reflection.FieldInfo fe = AccessTools.Field(typeof(SkillsDialog), "m_elements");
        List<GameObject> elements = fe != null ? fe.GetValue(dialog) as List<GameObject> : null;
        List<Skills.Skill> skills = p.GetSkills() != null ? p.GetSkills().GetSkillList() : null;
        if (elements == null || skills == null)
            return;
        for (int e = 0; e < elements.Count; e++)
        {
            GameObject go = elements[e];
            if (go == null)
                continue;
            Component tip = go.GetComponentInChildren(_tipType, true);
            string cur = tip != null ? _tipText.GetValue(tip) as string : null;
            if (string.IsNullOrEmpty(cur))
                continue;
            // The line is identified by its own description at the start of its text.
            Skills.Skill sk = null;
            // A tooltip is matched to a skill when its text starts with that skill's description,
            // either raw or localized.
            for (int i = 0; i < skills.Count && sk == null; i++)
            {
                Skills.Skill s = skills[i];
                if (s == null || s.m_info == null || string.IsNullOrEmpty(s.m_info.m_description))
                    continue;
                if (cur.StartsWith(s.m_info.m_description, System.StringComparison.Ordinal)
                    || cur.StartsWith(GameAccess.Localize(s.m_info.m_description), System.StringComparison.Ordinal))
                    sk = s;
            }
            if (sk == null)
                continue;
            string txt = TipFor(sk.m_info.m_skill, sk.m_level);
            // The lines are appended only when the text does not already end with them, so
            // rebuilding the window does not add them twice.
            if (txt.Length > 0 && !cur.EndsWith(txt, System.StringComparison.Ordinal))
                _tipText.SetValue(tip, cur + txt);
        }
    }
}
