using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Own difficulty curve. Each setting is a percentage of the world's own rate:
    /// player and enemy damage, loot, stamina, stamina regen, eitr, durability and carry weight
    /// multiply; food and raid rates divide; stars set the level-up rate directly (value / 10).
    /// 100 = the world's value for every row.
    /// OFF = every rate goes back to the values read from the world.
    /// It only applies on the authority, or on a client while the server also carries the mod.
    /// </summary>
    internal static class Difficulty
    {
        #region applying
        /// <summary>
        /// Group scaling is captured from each Game object once, so applying again never multiplies
        /// onto values already scaled.
        /// </summary>
        static Game _game;                                      // group scaling base, never compound
        static float _mpHealth, _mpDamage, _mpRange; static int _mpMax;

        /// <summary>
        /// Not on a client that talks to a server without the mod, so its rates are not changed on
        /// its own.
        /// </summary>
        internal static bool On { get { return Cfg.DifficultyCustom != null && Cfg.DifficultyCustom.Value
            && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); } }

        internal static void Initialize()
        {
            ReadWorld();
            // While off, Apply writes the captured world values back, so switching off restores
            // them.
            Cfg.Changed += () => Difficulty.Apply(); // apply on every change; restores base while OFF
        }

        static void ReadWorld()
        {
            // These captured rates are the base for every multiplication, so Apply can run any
            // number of times without stacking.
            _playerDmg = Game.m_playerDamageRate;
            _enemyDmg = Game.m_enemyDamageRate;
            _levelUp = Game.m_enemyLevelUpRate;
            _resource = Game.m_resourceRate;
            _event = Game.m_eventRate;
            _stamina = Game.m_staminaRate;
            _moveStamina = Game.m_moveStaminaRate;
            _regen = Game.m_staminaRegenRate;
            _eitr = Game.m_eitrRate;
            _durability = Game.m_durabilityRate;
            _food = Game.m_foodRate;
            _carry = Game.m_carryWeightRate;
        }

        /// <summary>The world rates were updated: re-read them and re-apply.</summary>
        internal static void OnWorldRates() { ReadWorld(); Apply(); }

        /// <summary>
        /// Negative settings count as 0; a null setting counts as 100%.
        /// </summary>
        static float Pct(IntSetting s) { return s != null ? Mathf.Max(0, s.Value) / 100f : 1f; }

        /// <summary>Boss damage rate: answers only while custom difficulty is on and the boss
        /// setting differs from the enemy setting; otherwise -1.</summary>
        internal static float BossDamageRate()
        {
            if (!(On && Cfg.DfBossDamage != null) || Cfg.DfEnemyDamage == null) return -1f;
            // Equal values return -1, so bosses use the enemy damage rate.
            if (Cfg.DfBossDamage.Value == Cfg.DfEnemyDamage.Value) return -1f;
            return _enemyDmg * Pct(Cfg.DfBossDamage);
        }

        internal static float EnemyHealth { get { return On ? Mathf.Max(0.1f, Pct(Cfg.DfEnemyHealth)) : 1f; } }
        internal static float BossHealth { get { return On ? Mathf.Max(0.1f, Pct(Cfg.DfBossHealth)) : 1f; } }

        /// <summary>The health factor the health texts divide by: boss or enemy health while on,
        /// else 1.</summary>
        internal static float ExtraHealth(bool boss) { return boss ? BossHealth : EnemyHealth; }

        /// <summary>Stamina regen factor on top of the world rate while on, else 1.</summary>
        internal static float RegenFactor { get { return On ? Mathf.Max(0.1f, Pct(Cfg.DfStaminaRegen)) : 1f; } }

        internal static void Apply()
        {
            try
            {
                bool on = On;
                Game.m_playerDamageRate = _playerDmg * (on ? Mathf.Max(0.1f, Pct(Cfg.DfPlayerDamage)) : 1f);
                Game.m_enemyDamageRate = _enemyDmg * (on ? Pct(Cfg.DfEnemyDamage) : 1f);
                // Stars ignore the world rate: a setting of 50 gives level-up rate 5, and any
                // value is clamped to 0 to 100.
                Game.m_enemyLevelUpRate = on && Cfg.DfStars != null
                    ? Mathf.Clamp(Cfg.DfStars.Value, 0, 100) / 10f
                    : _levelUp;
                Game.m_resourceRate = _resource * (on ? Mathf.Max(0.1f, Pct(Cfg.DfLoot)) : 1f);
                float raid = on ? Pct(Cfg.DfRaids) : 1f;
                // Higher percentages mean more raids: 200% halves the stored rate and 0% stores 0.
                Game.m_eventRate = raid <= 0f ? 0f : _event / raid; // 0 % turns the rate to 0
                float stam = on ? Pct(Cfg.DfStamina) : 1f;
                Game.m_staminaRate = _stamina * stam;
                Game.m_moveStaminaRate = _moveStamina * stam;
                Game.m_staminaRegenRate = _regen * (on ? Mathf.Max(0.1f, Pct(Cfg.DfStaminaRegen)) : 1f);
                Game.m_eitrRate = _eitr * (on ? Pct(Cfg.DfEitr) : 1f);
                Game.m_durabilityRate = _durability * (on ? Pct(Cfg.DfDurability) : 1f);
                // Divided, so 200% halves the food rate; the 0.1 floor caps the divisor, at most
                // 10 times the world rate.
                Game.m_foodRate = _food / (on ? Mathf.Max(0.1f, Pct(Cfg.DfFood)) : 1f);
                Game.m_carryWeightRate = _carry * (on ? Mathf.Max(0.1f, Pct(Cfg.DfCarry)) : 1f);
                ApplyGroupScaling(on);
            }
            catch (Exception e)
            {
                Plugin.Warn("Difficulty: " + e.Message);
            }
        }

        /// <summary>Per-player group scaling on the current Game. The base values are captured
        /// once per Game instance. For max players and range, 0 = base.</summary>
        private static void ApplyGroupScaling(bool on)
        {
            Game g = Game.instance;
            if (g == null) return;
            if (!ReferenceEquals(g, _game))
            {
                _game = g;
                _mpHealth = g.m_healthScalePerPlayer; _mpDamage = g.m_damageScalePerPlayer;
                _mpRange = g.m_difficultyScaleRange; _mpMax = g.m_difficultyScaleMaxPlayers;
            }
            g.m_healthScalePerPlayer = _mpHealth * (on ? Pct(Cfg.DfMpHealth) : 1f);
            g.m_damageScalePerPlayer = _mpDamage * (on ? Pct(Cfg.DfMpDamage) : 1f);
            int max = on && Cfg.DfMpMaxPlayers != null ? Cfg.DfMpMaxPlayers.Value : 0;
            // A setting of 0 or less keeps the captured value instead of setting the limit to 0.
            g.m_difficultyScaleMaxPlayers = max > 0 ? max : _mpMax;
            int range = on && Cfg.DfMpRange != null ? Cfg.DfMpRange.Value : 0;
            g.m_difficultyScaleRange = range > 0 ? range : _mpRange;
        }
        #endregion

        #region world rates
        static float _playerDmg = 1f;
        static float _enemyDmg = 1f;
        static float _levelUp = 1f;
        static float _resource = 1f;
        static float _event = 1f;
        static float _stamina = 1f;
        static float _moveStamina = 1f;
        static float _regen = 1f;
        static float _eitr = 1f;
        static float _durability = 1f;
        static float _food = 1f;
        static float _carry = 1f;

        /// <summary>The world's own rates, before the multipliers above.</summary>
        internal static float WorldEnemyDamage { get { return _enemyDmg; } }
        internal static float WorldPlayerDamage { get { return _playerDmg; } }
        internal static float WorldLevelUp { get { return _levelUp; } }
        #endregion
    }

    // Re-read the world rates whenever the game updates them
    [HarmonyPatch(typeof(Game), "UpdateWorldRates")]
    internal static class DifficultyWorldRatesPatch
    {
        /// <summary>
        /// Game recomputes its rates here, so re-read them as the new base and apply again on top.
        /// </summary>
        static void Postfix() { Difficulty.OnWorldRates(); }
    }

    // Re-apply once the game has started
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class DifficultyGameStartPatch
    {
        /// <summary>
        /// Game.instance does not exist before Start, so group scaling can only be captured and
        /// applied from here on.
        /// </summary>
        static void Postfix() { Difficulty.Apply(); }
    }
}
