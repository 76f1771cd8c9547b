/*
 * Makes the ocean harsher while the NjordWrath option is on and this side is the authority or the
 * server has the mod. Every effect is scaled by a level from 1 to 5 that indexes the tables below.
 * A Harmony postfix reweights the ocean weather list toward wet environments, and Wind raises the
 * wind at sea and swings its direction. Tick works every two seconds: it shows a notice at sea,
 * spawns serpents near the local ship up to a per-level count, and removes spawned serpents later.
 * Spawned serpents are tracked in a list so Cleanup can destroy the ones this client owns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Off the coast Njord's anger settles over the water. Wet weather comes in often, the wind
    // rises and swings in gusts, and serpents are called up around the ship.
    internal static class NjordWrath
    {
        internal const string Key = "Cynotix.UQ.Njord";
        private const string SerpentPrefab = "Serpent";

        /// <summary>
        /// These hold Time.time values for the next hunt, the next two-second check and the next
        /// sea notice. A _nextHunt of 0 means the first hunt has not been scheduled yet.
        /// </summary>
        private static float _nextHunt;
        private static float _nextCheck;
        private static float _nextNotice;

        // index: Njord's anger
        private static readonly float[] WetWeight = { 1f, 4f, 8f, 16f, 32f, 80f };
        private static readonly float[] DryWeight = { 1f, 1f, 0.8f, 0.6f, 0.4f, 0.15f };
        private static readonly float[] WetWindFloor = { 0f, 0.55f, 0.65f, 0.75f, 0.9f, 1f };
        private static readonly float[] DryWindFloor = { 0f, 0.35f, 0.45f, 0.55f, 0.65f, 0.8f };
        private static readonly float[] GustAngle = { 0f, 25f, 40f, 60f, 90f, 140f };
        /// <summary>
        /// GustPeriod is in seconds, so level 5 swings about every 20 s.
        /// </summary>
        private static readonly float[] GustPeriod = { 1f, 90f, 70f, 50f, 35f, 20f };
        private static readonly int[] SerpentPct = { 100, 200, 300, 450, 650, 1000 };
        /// <summary>
        /// Hunt interval in seconds, and the most serpents allowed within 100 m of the ship. Level
        /// 1 has a maximum of 0, so it never spawns serpents.
        /// </summary>
        private static readonly float[] HuntInterval = { 0f, 0f, 240f, 150f, 90f, 45f };
        private static readonly int[] HuntMax = { 0, 0, 1, 2, 3, 5 };

        internal static bool On
        {
            // Needs the option plus either authority here or a server running the mod, so a client
            // on a server without the mod changes nothing.
            get { return Cfg.NjordWrath != null && Cfg.NjordWrath.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); }
        }

        internal static int Level
        {
            // Clamped to 1–5 so the level always stays inside the six-entry tables.
            get { return Cfg.NjordLevel != null ? Mathf.Clamp(Cfg.NjordLevel.Value, 1, 5) : 1; }
        }

        internal static int SerpentPercent
        {
            // Only the option is checked here, not authority. For example, level 3 gives 450, and
            // with the option off the result is 100.
            get { return Cfg.NjordWrath != null && Cfg.NjordWrath.Value ? SerpentPct[Level] : 100; }
        }

        private static bool AtSea()
        {
            EnvMan em = EnvMan.instance;
            return em != null && em.GetCurrentBiome() == Heightmap.Biome.Ocean;
        }

        internal static void Weather(BiomeSector sector, List<EnvEntry> list)
        {
            // Only ocean sectors are changed.
            if (list == null || sector == null || sector.Biome != Heightmap.Biome.Ocean) return;
            if (!On) return;

            int lvl = Level;
            for (int i = 0; i < list.Count; i++)
            {
                EnvEntry e = list[i];
                if (e == null || e.m_env == null) continue;

                float w;
                if (e.m_env.m_isWet)
                {
                    // Example at level 3: a wet entry's weight is multiplied by 16, or by 32 if
                    // its name contains "thunder" or "storm", and a dry entry's weight by 0.6.
                    w = WetWeight[lvl];
                    string n = e.m_env.m_name ?? "";
                    if (n.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0)
                        w *= 2f;
                }
                else w = DryWeight[lvl];

                // A new entry replaces the list element, so the original EnvEntry object keeps its
                // own weight.
                list[i] = new EnvEntry { m_environment = e.m_environment, m_env = e.m_env, m_weight = e.m_weight * w, m_ashlandsOverride = e.m_ashlandsOverride, m_deepnorthOverride = e.m_deepnorthOverride };
            }
        }

        // Skipped while the ship's wind control is active. The wind is raised to a floor and its
        // direction swings back and forth in gusts.
        internal static void Wind(ref Vector3 dir, ref float intensity)
        {
            if (!On || !AtSea()) return;

            Ship ship = Ship.GetLocalShip();
            if (ship != null && ship.IsWindControllActive()) return;

            int lvl = Level;
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            bool wet = env != null && env.m_isWet;
            // The floor only raises the wind: at level 2 in wet weather 0.3 becomes 0.65, while
            // 0.9 stays 0.9.
            intensity = Mathf.Clamp01(Mathf.Max(intensity, wet ? WetWindFloor[lvl] : DryWindFloor[lvl]));

            // Uses network time when ZNet exists and Time.time otherwise.
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float period = GustPeriod[lvl];
            // Two sines weighted 0.7 and 0.3 keep g within -1..1. The second sine runs at 0.37 of
            // the period, so the swing does not repeat evenly.
            float g = (float)(Math.Sin(t * 2 * Math.PI / period) * 0.7 + Math.Sin(t * 2 * Math.PI / (period * 0.37) + 1.3) * 0.3);
            // At level 5 in wet weather the direction swings up to ±140 degrees around the
            // vertical axis; dry weather halves that.
            float ang = GustAngle[lvl] * (wet ? 1f : 0.5f) * g;
            dir = Quaternion.Euler(0f, ang, 0f) * dir;
        }

        // Serpents called up around the local ship, kept so they can be removed again later.
        private static readonly List<Character> Hunters = new List<Character>();
        private static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// Holds the Time.time at which sailing stopped, or -1 while sailing.
        /// </summary>
        private static float _offShipSince = -1f;

        internal static void Tick()
        {
            float now = Time.time;
            if (now < _nextCheck) return;
            _nextCheck = now + 2f;

            Player me = Player.m_localPlayer;
            bool live = On && me != null && !me.IsDead();
            Ship ship = live ? Ship.GetLocalShip() : null;
            bool sailing = live && AtSea();

            // The sea notice repeats at most once every 900 seconds.
            if (sailing && ship != null && now >= _nextNotice)
            {
                _nextNotice = now + 900f;
                try { me.Message(MessageHud.MessageType.Center, Translation.T("njord_msg")); }
                catch { }
            }

            // Cleanup runs before the early return, so hunters are handled even when the player is
            // not sailing or the mode is off.
            Cleanup(me, ship != null && sailing, now);

            if (!sailing || ship == null) return;

            int lvl = Level;
            int max = HuntMax[lvl];
            if (max <= 0) return;

            // The first hunt waits half an interval, which is 75 s at level 3. Later hunts at that
            // level wait 112.5–187.5 s.
            if (_nextHunt <= 0f)
            {
                _nextHunt = now + HuntInterval[lvl] * 0.5f;
                return;
            }
            if (now < _nextHunt) return;
            _nextHunt = now + HuntInterval[lvl] * UnityEngine.Random.Range(0.75f, 1.25f);

            const float near = 100f;
            // Every live serpent within 100 m counts toward the limit, whatever spawned it.
            if (CountSerpents(ship.transform.position, near) >= max) return;

            Spawn(ship, me, lvl);
        }

        private static int CountSerpents(Vector3 at, float range)
        {
            int n = 0;
            List<Character> all = Character.GetAllCharacters();
            float d2 = range * range;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                // Matches on the object name prefix, which also covers the "(Clone)" suffix Unity
                // adds to instantiated objects.
                if (!c.gameObject.name.StartsWith(SerpentPrefab, StringComparison.Ordinal)) continue;
                if ((c.transform.position - at).sqrMagnitude <= d2) n++;
            }
            return n;
        }

        // Spawns one serpent 45-70 meters off in deep ocean, away from player structures and
        // outside sanctuaries.
        private static void Spawn(Ship ship, Player me, int lvl)
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zs = ZoneSystem.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(SerpentPrefab) : null;
            if (prefab == null || zs == null) return;

            float seaY = zs.m_waterLevel;
            Vector3 sp = ship.transform.position;

            // Up to eight random spots are tried. The first spot that passes every check gets the
            // serpent, and if all eight fail nothing spawns this time.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(45f, 70f);
                Vector2 off = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                Vector3 cand = new Vector3(sp.x + off.x, seaY, sp.z + off.y);

                if (Heightmap.FindBiome(cand) != Heightmap.Biome.Ocean) continue;
                if (NjordSea.AshlandsSea(cand.x, cand.z)) continue;
                // The sea floor must be at least 15 m below the water surface.
                if (zs.GetGroundHeight(cand) > seaY - 15f) continue;
                if (WardSystem.InSanctuary(cand)) continue;

                Pieces.Clear();
                // Any player-built piece within 30 m rejects the spot, and the shared list is
                // cleared after each use.
                Piece.GetAllPiecesInRadius(cand, 30f, Pieces);
                bool built = false;
                for (int i = 0; i < Pieces.Count; i++)
                    if (Pieces[i] != null && Pieces[i].IsPlacedByPlayer()) { built = true; break; }
                Pieces.Clear();
                if (built) continue;

                cand.y = SerpentSpawns.Under(cand);
                GameObject go = UnityEngine.Object.Instantiate(prefab, cand, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character ch = go.GetComponent<Character>();
                if (ch == null) return;

                ZNetView zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    // Tags the serpent's network data with this feature's key and the despawn key.
                    zn.GetZDO().Set(Key, 1);
                    zn.GetZDO().Set(MonsterDespawn.Key, true);
                }
                // At level 4 there is a 25% chance of SetLevel(2); at level 5 the chance is 50%.
                if (lvl >= 4 && UnityEngine.Random.value < (lvl == 5 ? 0.5f : 0.25f)) ch.SetLevel(2);

                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                    ai.Alert();
                }

                Hunters.Add(ch);
                return;
            }
        }

        // Removes hunters that drifted too far, once the player has been off the ship for a while,
        // or when the mode is off.
        private static void Cleanup(Player me, bool sailing, float now)
        {
            // _offShipSince keeps the first time the player was seen not sailing, so the 90 s
            // count does not restart on each check.
            if (sailing) _offShipSince = -1f;
            else if (_offShipSince < 0f) _offShipSince = now;

            // Once 90 s have passed since sailing stopped, every tracked hunter is removed.
            bool drop = !sailing && _offShipSince >= 0f && now - _offShipSince > 90f;
            for (int i = Hunters.Count - 1; i >= 0; i--)
            {
                Character c = Hunters[i];
                if (c == null || c.IsDead()) { Hunters.RemoveAt(i); continue; }
                // While sailing, or during the 90 s grace with the mode still on, a hunter within
                // 180 m of the player is kept.
                if (me != null && !drop && On && (c.transform.position - me.transform.position).sqrMagnitude <= 180f * 180f) continue;
                ZNetView zn = c.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) { Hunters.RemoveAt(i); continue; }
                // Only the network owner destroys the serpent; other clients just stop tracking
                // it.
                if (!zn.IsOwner()) { Hunters.RemoveAt(i); continue; }
                try { ZNetScene.instance.Destroy(c.gameObject); } catch { }
                Hunters.RemoveAt(i);
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
    internal static class NjordWeatherPatch
    {
        /// <summary>
        /// Postfix on the environment list the game builds for a sector; exceptions are swallowed.
        /// </summary>
        private static void Postfix(BiomeSector biome, List<EnvEntry> __result)
        {
            try { NjordWrath.Weather(biome, __result); }
            catch { }
        }
    }
}
