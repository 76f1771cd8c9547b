/*
 * Hooks game methods through Harmony so that the zones listed by UStoneServer keep working with no
 * player near. The reflected delegates and field reference are resolved once, and each patch that
 * needs them does nothing when they are null. ZonesChanged must run whenever UStoneServer.Zones
 * changes, because every patch reads the array copy, not the set. Two shared values link the
 * patches: InCreateDestroy holds only during ZNetScene.CreateDestroyObjects, so sector searches
 * add forced zones only there, and SpawnerDepth counts kept spawner updates in progress so the
 * range checks and Character.Awake can react. Other patches block IgnoreHarm hits on owned tames
 * and pieces, keep drops, run the clock with no players, and strip active-area objects from an
 * optional ZoneUnload list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Server side of the Ultimate Stone: the zones it keeps running stay loaded, their objects
// stay simulated, their spawners run as if a player stood by, and the clock keeps going.
internal static class UStonePatches
{
    /// <summary>
    /// Per thread; above zero while at least one kept spawner update is running on that thread.
    /// </summary>
    [ThreadStatic]
    internal static int SpawnerDepth;
    /// <summary>
    /// True only inside CreateDestroyObjects on a server with active zones.
    /// </summary>
    internal static bool InCreateDestroy;

    /// <summary>
    /// Null when the method isn't found, in which case AddForced does nothing.
    /// </summary>
    internal static readonly Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> FindObjects = MakeFind();
    internal static readonly Func<ZoneSystem, Vector2s, bool> PokeZone = MakePoke();
    internal static readonly AccessTools.FieldRef<ZNet, double> NetTime = MakeNetTime();
    /// <summary>
    /// Starts empty, so every zone-dependent patch stays idle until ZonesChanged runs.
    /// </summary>
    static Vector2s[] _zones = new Vector2s[0];
    /// <summary>
    /// Reused for each zone and cleared before every search.
    /// </summary>
    static readonly HashSet<ZoneSystem.SectorIndex> TmpVisited = new HashSet<ZoneSystem.SectorIndex>();

    static Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> MakeFind()
    {
        try
        {
            // Matches the overload taking a sector, a result list and a visited-sector set.
            MethodInfo method = AccessTools.Method(typeof(ZDOMan), "FindObjects", new[] { typeof(Vector2s), typeof(List<ZDO>), typeof(HashSet<ZoneSystem.SectorIndex>) });
            return method != null ? AccessTools.MethodDelegate<Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(method) : null;
        }
        catch (Exception e)
        {
            Plugin.Warn("Ultimate Stone: the game's object search was not found (" + e.Message + "); stones cannot keep areas running.");
            return null;
        }
    }

    static Func<ZoneSystem, Vector2s, bool> MakePoke()
    {
        try
        {
            MethodInfo method = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) });
            return method != null ? AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(method) : null;
        }
        catch
        {
            return null;
        }
    }

    static AccessTools.FieldRef<ZNet, double> MakeNetTime()
    {
        try
        {
            // The field is looked up first, so a missing field gives null rather than an
            // exception.
            return AccessTools.Field(typeof(ZNet), "m_netTime") != null ? AccessTools.FieldRefAccess<ZNet, double>("m_netTime") : null;
        }
        catch
        {
            return null;
        }
    }

    // Copies the server's active zones into a plain array for the per-frame loops.
    internal static void ZonesChanged()
    {
        HashSet<Vector2s> zones = UStoneServer.Zones;
        // The array is reallocated only when the count changes, and CopyTo fills all of it.
        if (_zones.Length != zones.Count) _zones = new Vector2s[zones.Count];
        zones.CopyTo(_zones);
    }

    internal static int ZoneCount => _zones.Length;

    internal static Vector2s ZoneAt(int i) => _zones[i];

    // Adds the objects of every active zone outside the near simulation distance of this
    // sector, keeping only those already created or allowed to be created.
    internal static void AddForced(ZDOMan zm, Vector2s sector, SimulationDistance distance, List<ZDO> into)
    {
        if (FindObjects == null || into == null) return;
        int near = distance.NearSimulationDistance;
        for (int i = 0; i < _zones.Length; i++)
        {
            Vector2s zone = _zones[i];
            // A zone counts as near when both axis differences are at most near; with near 2 and
            // sector (0,0), zone (2,-1) is skipped and (3,0) is added.
            if (Mathf.Abs(zone.x - sector.x) <= near && Mathf.Abs(zone.y - sector.y) <= near) continue;
            // first marks where this zone's results begin, so the filter below touches only the
            // new entries.
            int first = into.Count;
            TmpVisited.Clear();
            FindObjects(zm, zone, into, TmpVisited);
            int kept = first;
            for (int k = first; k < into.Count; k++)
            {
                ZDO zdo = into[k];
                if (zdo == null) continue;
                // Compacts in place: kept entries shift down over null or refused ones, and the
                // leftover tail is cut off next.
                if (zdo.Created || UStoneServer.MayCreate(zdo)) into[kept++] = zdo;
            }
            if (kept < into.Count) into.RemoveRange(kept, into.Count - kept);
        }
    }
}

// Keeps the active zones loaded: loaded ones are poked every time, an unloaded one only
// while nothing else was created this round.
[HarmonyPatch(typeof(ZoneSystem), "CreateLocalZones")]
internal static class UStoneLocalZonesPatch
{
    /// <summary>
    /// __result says whether a zone was created this round. Loaded active zones are always poked.
    /// An unloaded one is poked only while nothing has been created yet, so this loop adds at most
    /// one zone per call, and none if the game already created one.
    /// </summary>
    static void Postfix(ZoneSystem __instance, ref bool __result)
    {
        if (UStonePatches.ZoneCount == 0 || UStonePatches.PokeZone == null || !UStoneServer.IsServer) return;
        try
        {
            bool created = __result;
            for (int i = 0; i < UStonePatches.ZoneCount; i++)
            {
                Vector2s zone = UStonePatches.ZoneAt(i);
                if (__instance.IsZoneLoaded(zone)) UStonePatches.PokeZone(__instance, zone);
                else if (!created && UStonePatches.PokeZone(__instance, zone)) created = true;
            }
            // Reports the extra creation back to the caller.
            __result = created;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
internal static class UStoneCreateDestroyPatch
{
    static void Prefix()
    {
        UStonePatches.InCreateDestroy = UStonePatches.ZoneCount > 0 && UStoneServer.IsServer;
    }

    /// <summary>
    /// The finalizer runs even when the method throws, so the flag can't stay set; returning
    /// __exception lets the exception continue.
    /// </summary>
    static Exception Finalizer(Exception __exception)
    {
        UStonePatches.InCreateDestroy = false;
        return __exception;
    }
}

[HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
internal static class UStoneSectorObjectsPatch
{
    static void Postfix(ZDOMan __instance, Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects)
    {
        if (!UStonePatches.InCreateDestroy) return;
        try
        {
            UStonePatches.AddForced(__instance, sector, simulationDistance, sectorObjects);
        }
        catch (Exception e)
        {
            Plugin.Warn("Ultimate Stone zones: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
internal static class UStoneCreatureSpawnerPatch
{
    /// <summary>
    /// __state records whether this call raised SpawnerDepth, so the finalizer lowers it only for
    /// its own call.
    /// </summary>
    static void Prefix(CreatureSpawner __instance, out bool __state)
    {
        __state = false;
        if (UStonePatches.ZoneCount == 0 || !UStoneServer.IsServer) return;
        try
        {
            // The second argument marks the call as coming from a spawn area (true) or a creature
            // spawner (false).
            if (!UStoneServer.SpawnerMayRun(__instance, false)) return;
        }
        catch (Exception e)
        {
            // Logged only once under this key, and the spawner then runs as normal.
            ErrorGuards.Once("p:UStoneSpawner", "Ultimate Stone spawner: " + e.Message);
            return;
        }
        __state = true;
        UStonePatches.SpawnerDepth++;
    }

    static Exception Finalizer(bool __state, Exception __exception)
    {
        // Runs after a throw too; the zero check keeps the count from going negative.
        if (__state && UStonePatches.SpawnerDepth > 0) UStonePatches.SpawnerDepth--;
        return __exception;
    }
}

[HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
internal static class UStoneSpawnAreaPatch
{
    static void Prefix(SpawnArea __instance, out bool __state)
    {
        __state = false;
        if (UStonePatches.ZoneCount == 0 || !UStoneServer.IsServer) return;
        try
        {
            if (!UStoneServer.SpawnerMayRun(__instance, true)) return;
        }
        catch (Exception e)
        {
            ErrorGuards.Once("p:UStoneArea", "Ultimate Stone spawn area: " + e.Message);
            return;
        }
        __state = true;
        UStonePatches.SpawnerDepth++;
    }

    static Exception Finalizer(bool __state, Exception __exception)
    {
        if (__state && UStonePatches.SpawnerDepth > 0) UStonePatches.SpawnerDepth--;
        return __exception;
    }
}

// While a kept spawner runs, a player counts as in range.
[HarmonyPatch]
internal static class UStonePlayerInRangePatch
{
    /// <summary>
    /// Patches whichever of the two overloads exist; if neither is found, the list is empty.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        List<MethodBase> methods = new List<MethodBase>(2);
        MethodInfo near = AccessTools.Method(typeof(Player), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float) });
        MethodInfo nearWithHeight = AccessTools.Method(typeof(Player), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float), typeof(float) });
        if (near != null) methods.Add(near);
        if (nearWithHeight != null) methods.Add(nearWithHeight);
        return methods;
    }

    static void Postfix(ref bool __result)
    {
        if (UStonePatches.SpawnerDepth > 0) __result = true;
    }
}

[HarmonyPatch(typeof(ZNetScene), "OutsideActiveArea", new Type[] { typeof(Vector3) })]
internal static class UStoneOutsideAreaPatch
{
    static void Postfix(ref bool __result)
    {
        // While a kept spawner runs, its position never counts as outside the active area.
        if (UStonePatches.SpawnerDepth > 0) __result = false;
    }
}

// Marks creatures born from a kept spawner.
[HarmonyPatch(typeof(Character), "Awake")]
internal static class UStoneSpawnedMarkPatch
{
    static void Postfix(Character __instance)
    {
        if (UStonePatches.SpawnerDepth <= 0 || __instance == null) return;
        try
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // The mark is written only where this peer owns the new creature's ZDO, and never on
            // players.
            if (zdo != null && view.IsOwner() && !__instance.IsPlayer()) zdo.Set(UStone.KSpawned, true);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class UStoneTameHarmPatch
{
    /// <summary>
    /// Returning false skips the game's damage handling. Only hits on tamed creatures owned here,
    /// on the server, are checked against IgnoreHarm; every other case, and any error, lets the
    /// damage through.
    /// </summary>
    static bool Prefix(Character __instance, HitData hit, ZNetView ___m_nview)
    {
        if (UStonePatches.ZoneCount == 0 || __instance == null || ___m_nview == null) return true;
        try
        {
            if (!___m_nview.IsOwner() || !UStoneServer.IsServer || !__instance.IsTamed()) return true;
            return !UStoneServer.IgnoreHarm(hit);
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class UStonePieceHarmPatch
{
    static bool Prefix(HitData hit, ZNetView ___m_nview)
    {
        if (UStonePatches.ZoneCount == 0 || ___m_nview == null) return true;
        try
        {
            // The same rule as for tames, applied to building pieces owned on the server.
            if (!___m_nview.IsOwner() || !UStoneServer.IsServer) return true;
            return !UStoneServer.IgnoreHarm(hit);
        }
        catch
        {
            return true;
        }
    }
}

// Dropped items in an active zone do not despawn (when the option is on).
[HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
internal static class UStoneDropsPatch
{
    static bool Prefix(ItemDrop __instance)
    {
        // With the option missing or off, drops despawn as usual.
        if (UStonePatches.ZoneCount == 0 || __instance == null || Cfg.StoneProtectDrops == null || !Cfg.StoneProtectDrops.Value) return true;
        try
        {
            // On clients, or outside active zones, the game's timed destruction runs as usual.
            return !UStoneServer.IsServer || !UStoneServer.InActiveZone(__instance.transform.position);
        }
        catch
        {
            return true;
        }
    }
}

// With no player online the server clock would stand still: keep it running.
[HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
internal static class UStoneClockPatch
{
    static void Postfix(ZNet __instance, float dt)
    {
        if (!UStoneServer.KeepClock || UStonePatches.NetTime == null || __instance == null) return;
        try
        {
            if (!__instance.IsServer() || __instance.GetNrOfPlayers() > 0) return;
            // A ref into m_netTime, so adding the frame's dt writes straight back into the field;
            // this happens only on a server with zero players.
            ref double time = ref UStonePatches.NetTime(__instance);
            time = time + dt;
        }
        catch { }
    }
}

// SteadyFrame's zone unloading: objects inside an active area are taken back off its list.
[HarmonyPatch]
internal static class UStoneSteadyFramePatch
{
    static List<ZDO> _removed;
    static readonly Type ZoneUnload = AccessTools.TypeByName("SteadyFrame.SceneStreaming.ZoneUnload");
    /// <summary>
    /// Cached once so each call doesn't build a new delegate.
    /// </summary>
    static readonly Predicate<ZDO> InArea = zdo => zdo != null && UStoneServer.InActiveZone(zdo.GetPosition());

    /// <summary>
    /// Returning false makes Harmony skip this patch; on success it also caches the static Removed
    /// list for Postfix.
    /// </summary>
    static bool Prepare()
    {
        if (ZoneUnload == null) return false;
        FieldInfo removed = AccessTools.Field(ZoneUnload, "Removed");
        _removed = removed != null ? removed.GetValue(null) as List<ZDO> : null;
        if (_removed == null || AccessTools.Method(ZoneUnload, "Collect") == null)
        {
            Plugin.Warn("SteadyFrame is installed but has changed: if its 'Unload by zone' is on, turn it off on the server or Ultimate Stone areas will not keep running.");
            return false;
        }
        Plugin.Log("SteadyFrame found: its zone unloading leaves Ultimate Stone areas alone.");
        return true;
    }

    static MethodBase TargetMethod()
    {
        return AccessTools.Method(ZoneUnload, "Collect");
    }

    static void Postfix()
    {
        if (_removed == null || _removed.Count == 0 || UStonePatches.ZoneCount == 0) return;
        try
        {
            // Runs after Collect has filled the list and drops every object whose position lies in
            // an active zone.
            _removed.RemoveAll(InArea);
        }
        catch { }
    }
}
