/*
 * Lets a player remove a wild pickable or plant from a fixed list by looking at it and pressing a
 * key. On the client, Tick raycasts from the camera, checks the list and ward access, and sends
 * the object's ZDO id to the server. On the server, OnRequest repeats the list check and adds a
 * rate limit, a sender distance check and a ward check before destroying the object. Both sides
 * act only while RemoveNaturalPlants is on.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static class NaturalPlantRemoval
    {
        /// <summary>
        /// Route name under which the request is sent to the server with OnRequest as its handler.
        /// </summary>
        internal const string RpcRequest = "Cynotix.UQ.PlantRemoveReq";

        // Pickables and plants that may be removed.
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Pickable_Dandelion", "Pickable_Mushroom", "Pickable_Mushroom_yellow",
            "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs",
            "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion",
            "Pickable_SeedCarrot", "Pickable_SeedTurnip", "Pickable_SeedOnion",
            "sapling_barley", "sapling_flax", "sapling_carrot", "sapling_turnip",
            "sapling_onion", "sapling_jotunpuff",
            "RaspberryBush", "BlueberryBush", "CloudberryBush", "Pickable_Thistle",
            "Pickable_Mushroom_blue", "Pickable_Fiddlehead", "Pickable_SmokePuff",
            "LingonberryBush"
        };

        /// <summary>
        /// Unscaled time of the last request sent, so at most one request goes out per 0.25 s.
        /// </summary>
        private static float _lastAsk;

        internal static void Tick()
        {
            if (Cfg.RemoveNaturalPlants == null || !Cfg.RemoveNaturalPlants.Value) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || GameAccess.KeyboardBusy()) return;
            if (!GameAccess.KeyDown(Cfg.RemovePlantsKey.Value)) return;

            if (Time.unscaledTime - _lastAsk < 0.25f) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            // Only colliders within 6 m of the camera along its view direction can be targeted.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 6f)) return;

            // A Pickable is preferred. A Plant is looked for only when the hit collider has no
            // Pickable above it.
            Component target = hit.collider != null ? hit.collider.GetComponentInParent<Pickable>() : null;
            if (target == null && hit.collider != null) target = hit.collider.GetComponentInParent<Plant>();
            if (target == null) return;

            // Spawned instances carry a "(Clone)" suffix, which is stripped so the name matches
            // the prefab names in the list.
            string name = target.gameObject.name.Replace("(Clone)", "").Trim();
            if (!Allowed.Contains(name)) return;

            // Plants inside someone else's ward stay untouched.
            if (!PrivateArea.CheckAccess(target.transform.position, 0f, false, false)) return;

            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            // The cooldown starts only when a request is actually sent, so a rejected look doesn't
            // delay the next try.
            _lastAsk = Time.unscaledTime;
            ZPackage pkg = new ZPackage();
            pkg.Write(view.GetZDO().m_uid);
            ServerAuth.ToServer(RpcRequest, pkg, OnRequest);
        }

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                // Only the server acts; the request is ignored anywhere else.
                if (net == null || !net.IsServer() || pkg == null) return;
                if (Cfg.RemoveNaturalPlants == null || !Cfg.RemoveNaturalPlants.Value) return;

                ZDOID zid = pkg.ReadZDOID();
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zid) : null;
                if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null) return;

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // The list check is repeated on the prefab taken from the ZDO itself, so a request
                // naming any object outside the list does nothing.
                if (prefab == null || !Allowed.Contains(prefab.name)) return;
                if (prefab.GetComponent<Pickable>() == null && prefab.GetComponent<Plant>() == null) return;

                if (!ServerAuth.RateOk(sender)) return;
                Vector3 zp = zdo.GetPosition();
                if (!ServerAuth.Sender(sender, out Vector3 pos, out long id)) return;
                // 100 is 10 m squared, so the sender must be within 10 m of the plant. For
                // example, 8 m away gives 64 and passes.
                if ((pos - zp).sqrMagnitude > 100f) return; // must be near the plant

                if (!ServerAuth.WardAllows(zp, id)) return;

                // When the object is loaded on the server, its view claims ownership and destroys
                // it only if the claim took effect.
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null)
                {
                    view.ClaimOwnership();
                    if (view.IsOwner()) view.Destroy();
                    return;
                }
                // Not loaded here: take ownership of the ZDO before destroying it.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                // The ZDO is destroyed only if the ownership change succeeded.
                if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception e) { Plugin.Warn("Plant removal request: " + e.Message); }
        }
    }
}
