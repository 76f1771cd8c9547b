/*
 * When a tamed creature's patrol point is set, the same point becomes its spawn point. It is
 * written to the creature's network data when this client owns it, and to the BaseAI field, making
 * it the creature's home.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class TameHome
{
    /// <summary>
    /// Null when the field is not found, in which case only the network data is written.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPointRef = MakeSpawn();
    internal static bool On => Cfg.TameHome != null && Cfg.TameHome.Value;

    private static AccessTools.FieldRef<BaseAI, Vector3> MakeSpawn()
    {
        try { return AccessTools.Field(typeof(BaseAI), "m_spawnPoint") != null ? AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint") : null; }
        catch { return null; }
    }

    internal static void SetHome(ZDO zdo, BaseAI ai, Vector3 pos)
    {
        try
        {
            // Stored with the creature as well, so the home is kept after a reload
            if (zdo != null && zdo.IsOwner()) zdo.Set(ZDOVars.s_spawnPoint, pos);
            if (ai != null && SpawnPointRef != null) SpawnPointRef(ai) = pos;
        }
        catch (System.Exception ex) { Plugin.Warn("Tamed home: " + ex.Message); }
    }
}

[HarmonyPatch(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) })]
internal static class TameHomePatrolPatch
{
    private static void Postfix(BaseAI __instance, Vector3 point)
    {
        if (!TameHome.On || __instance == null) return;
        try
        {
            var ch = __instance.GetComponent<Character>();
            // Untamed creatures keep their spawn point unchanged.
            if (ch == null || !ch.IsTamed()) return;
            var nz = __instance.GetComponent<ZNetView>();
            TameHome.SetHome(nz != null ? nz.GetZDO() : null, __instance, point);
        }
        catch { }
    }
}
