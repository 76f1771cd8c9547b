using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // How fast the boats go, per kind of boat.
    //
    // Every boat remembers the game's own numbers from when it was made, and the speed set is applied as a percentage of
    // those, so one hundred percent is the game's own.
    internal static class BoatSpeed
    {
        // ---- the boats made so far ----------------------------------------------------------------------------------------------
        static readonly List<Ship> Ships = new List<Ship>();
        static int _version = -1;

        // ---- a boat that has been made: its own scale, remembered -----------------------------------------------------------------
        internal static void OnAwake(Ship ship)
        {
            if (ship == null || ship.GetComponent<Original>() != null) return;
            Original o = ship.gameObject.AddComponent<Original>();
            o.enabled = false;
            o.Sail = ship.m_sailForceFactor; o.Back = ship.m_backwardForce; o.Drag = ship.m_dampingForward;
            Ships.Add(ship);
            Apply(ship, o);
        }

        // ---- when a setting changes, which is rare ------------------------------------------------------------------------------
        internal static void Tick()
        {
            if (Cfg.Version == _version) return;
            _version = Cfg.Version;
            for (int i = Ships.Count - 1; i >= 0; i--)
            {
                Ship s = Ships[i];
                if (s == null) { Ships.RemoveAt(i); continue; }
                Apply(s, s.GetComponent<Original>());
            }
        }

        internal static IntSetting SettingFor(string prefab)
        {
            switch (prefab)
            {
                case "Raft": return Cfg.BoatRaft;
                case "Karve": return Cfg.BoatKarve;
                case "VikingShip": return Cfg.BoatLongship;
                case "VikingShip_Ashlands": return Cfg.BoatDrakkar;
                default: return Cfg.BoatOther;			// any other kind of boat the game adds later
            }
        }

        static void Apply(Ship ship, Original o)
        {
            if (o == null) return;
            IntSetting s = SettingFor(Utils.GetPrefabName(ship.gameObject));
            int pct = s != null ? Mathf.Clamp(s.Value, 100, 1000) : 100;
            if (pct == o.Applied) return;
            o.Applied = pct;
            float f = pct / 100f;
            ship.m_sailForceFactor = o.Sail * f; ship.m_backwardForce = o.Back * f; ship.m_dampingForward = o.Drag / f;
        }

        sealed class Original : MonoBehaviour
        {
            // what the game set each of these numbers to, back at one hundred percent
            internal float Sail, Back, Drag;
            internal int Applied = -1;
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    static class BoatSpeedAwakePatch
    {
        static void Postfix(Ship __instance) { try { BoatSpeed.OnAwake(__instance); } catch (System.Exception e) { Plugin.Warn("Boat speed: " + e.Message); } }
    }
}
