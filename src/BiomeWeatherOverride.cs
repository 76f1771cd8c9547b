using System.Collections.Generic;
using HarmonyLib;

namespace UltimateQOL
{
    // Once Bonemass is defeated, wet weather no longer rolls in the Swamp.
    // Once Kall is defeated, freezing, wet and snowy weather no longer
    // rolls in the Deep North. If nothing is left, Clear is used, or the
    // first environment that is neither wet, freezing nor always dark.
    [HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
    internal static class WeatherRewardsPatch
    {
        /// <summary>
        /// Exceptions are swallowed so a failure here never breaks the game's environment pick, but
        /// any entries already removed stay removed.
        /// </summary>
        private static void Postfix(BiomeSector biome, List<EnvEntry> __result)
        {
            try { WeatherRewards.Filter(biome, __result); }
            catch { }
        }
    }

    internal static class WeatherRewards
    {
        private static float _nextCheck;
        private static bool _swamp;
        private static bool _north;
        private static EnvSetup _clear;
        /// <summary>
        /// The EnvMan instance that _clear was found in; a different instance forces a fresh
        /// lookup.
        /// </summary>
        private static EnvMan _clearOf;

        // Only when this peer is the authority or the server runs the mod.
        private static bool Active => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

        // The boss flags are global, so checking every two seconds is enough.
        private static void Refresh()
        {
            // Filter runs on every environment query, so the boss checks are throttled.
            if (UnityEngine.Time.time < _nextCheck) return;
            _nextCheck = UnityEngine.Time.time + 2f;
            bool on = Active;
            try
            {
                _swamp = on && Cfg.BgSwampWeather != null && Cfg.BgSwampWeather.Value
                    && BossRules.IsDefeated(BossRules.ByKey("Bonemass"));
                _north = on && Cfg.BgNorthWeather != null && Cfg.BgNorthWeather.Value
                    && BossRules.IsDefeated(BossRules.ByKey("Kall"));
            }
            catch { _swamp = _north = false; }
        }

        internal static void Filter(BiomeSector sector, List<EnvEntry> list)
        {
            // Cheap checks come first, so other biomes and disabled settings never reach the boss
            // lookups.
            if (list == null || sector == null) return;
            if (Cfg.BgSwampWeather == null || Cfg.BgNorthWeather == null) return;
            if (!Cfg.BgSwampWeather.Value && !Cfg.BgNorthWeather.Value) return;

            var biome = sector.Biome;
            if (biome != Heightmap.Biome.Swamp && biome != Heightmap.Biome.DeepNorth) return;

            Refresh();
            bool cold = biome == Heightmap.Biome.DeepNorth;
            // Leave the list alone until this biome's boss is down and its setting is on.
            if (cold ? !_north : !_swamp) return;

            // Walk backwards so RemoveAt never shifts an entry that has not been checked yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var env = list[i] != null ? list[i].m_env : null;
                if (env == null) continue;
                // Snow buildup above zero counts as snowy even when the environment is not flagged
                // freezing.
                bool drop = cold
                    ? env.m_isFreezing || env.m_isFreezingAtNight
                      || env.m_isWet || env.m_snowBuildup > 0f
                    : env.m_isWet;
                if (drop) list.RemoveAt(i);
            }

            // Keep some weather if every option was filtered out.
            if (list.Count > 0) return;
            var clear = Clear();
            if (clear != null)
            {
                // As the only entry, it is always the one picked, whatever its weight.
                list.Add(new EnvEntry { m_environment = clear.m_name, m_env = clear, m_weight = 1f });
            }
        }

        private static EnvSetup Clear()
        {
            var env = EnvMan.instance;
            if (_clear != null && ReferenceEquals(env, _clearOf)) return _clear;
            _clear = null;
            _clearOf = env;
            if (env == null || env.m_environments == null) return null;
            for (int i = 0; i < env.m_environments.Count; i++)
            {
                var e = env.m_environments[i];
                if (e != null && string.Equals(e.m_name, "Clear", System.StringComparison.OrdinalIgnoreCase))
                {
                    _clear = e;
                    break;
                }
            }
            // No environment named Clear, so take the first mild one instead.
            if (_clear == null)
            {
                for (int i = 0; i < env.m_environments.Count; i++)
                {
                    var e = env.m_environments[i];
                    if (e == null) continue;
                    if (e.m_isWet || e.m_isFreezing || e.m_isFreezingAtNight || e.m_alwaysDark) continue;
                    _clear = e;
                    break;
                }
            }
            // May be null when every environment is wet, freezing or dark; Filter then leaves the
            // list empty.
            return _clear;
        }
    }
}
