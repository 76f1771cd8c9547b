using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Removes a wild pickable or plant the player looks at, on a key press. Same shape as the container
    // rename: ASK the server, which checks reach and wards and then destroys the object itself or through
    // its view.
    internal static class NaturalPlantRemoval
    {
        // What may be removed. Kept on the server rather than taken from the request, so a modified client
        // cannot point this at buildings or at anything that is not a natural plant.
        private static readonly HashSet<string> Allowed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Pickable_Dandelion", "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_Magecap",
            "Pickable_Mushroom_JotunPuffs", "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion",
            "Pickable_SeedCarrot", "Pickable_SeedTurnip", "Pickable_SeedOnion",
            "sapling_barley", "sapling_flax", "sapling_carrot", "sapling_turnip", "sapling_onion", "sapling_jotunpuff",
            "RaspberryBush", "BlueberryBush", "CloudberryBush",
            "Pickable_Thistle", "Pickable_Mushroom_blue"
        };

        internal const string RpcRequest = "Cynotix.UQ.PlantRemoveReq";

        private static float _lastAsk;

        internal static void Tick()
        {
            if (Cfg.RemoveNaturalPlants == null || !Cfg.RemoveNaturalPlants.Value) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            if (GameAccess.KeyboardBusy()) return;
            if (!GameAccess.KeyDown(Cfg.RemovePlantsKey.Value)) return;
            // A local 0.25 second pause between requests; the server also enforces its own rate
            // limit.
            if (Time.unscaledTime - _lastAsk < 0.25f) return;

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            // The 6 unit ray covers the same range as the server's reach check.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 6f)) return;

            Component pickable = hit.collider != null ? hit.collider.GetComponentInParent<Pickable>() : null;
            if (pickable == null && hit.collider != null) pickable = hit.collider.GetComponentInParent<Plant>();
            if (pickable == null) return;

            // Spawned objects carry a "(Clone)" suffix that the prefab names in the list do not
            // have.
            string prefab = pickable.gameObject.name.Replace("(Clone)", "").Trim();
            if (!Allowed.Contains(prefab)) return;
            // This ward check only saves a request; the server checks wards again for the sender.
            if (!PrivateArea.CheckAccess(pickable.transform.position, 0f, false, false)) return;

            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            _lastAsk = Time.unscaledTime;

            var pkg = new ZPackage();
            pkg.Write(view.GetZDO().m_uid);
            ServerAuth.ToServer(RpcRequest, pkg, OnRequest);
        }

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet znet = ZNet.instance;
                if (znet == null || !znet.IsServer() || pkg == null || Cfg.RemoveNaturalPlants == null || !Cfg.RemoveNaturalPlants.Value) return;

                ZDOID target = pkg.ReadZDOID();
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(target) : null;
                if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null) return;

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // The prefab comes from the server's own network object, not from the request, so
                // the list applies to what is really there.
                if (prefab == null || !Allowed.Contains(prefab.name)) return;
                if (prefab.GetComponent<Pickable>() == null && prefab.GetComponent<Plant>() == null) return;
                // The rate is checked only after the target is valid, so bad requests do not count
                // against the sender.
                if (!ServerAuth.RateOk(sender)) return;

                // Reach plus the guard stone, for the person who sent it.
                Vector3 where = zdo.GetPosition();
                if (!ServerAuth.Sender(sender, out Vector3 position, out long playerId)) return;
                // 100 is the square of the reach, so the sender must be within 10 units.
                if ((position - where).sqrMagnitude > 100f) return;
                if (!ServerAuth.WardAllows(where, playerId)) return;

                // Loaded on the server: its view claims and destroys it.
                ZNetView existing = ZNetScene.instance.FindInstance(zdo);
                if (existing != null)
                {
                    existing.ClaimOwnership();
                    // Destroyed only when the claim took effect; otherwise the request does
                    // nothing.
                    if (existing.IsOwner()) existing.Destroy();
                    return;
                }

                // Not loaded on the server: the server owns it, or claims it, and destroys the ZDO.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception e) { Plugin.Warn("Plant removal request: " + e.Message); }
        }
    }
}
