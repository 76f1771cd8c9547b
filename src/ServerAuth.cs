/*
 * Server-side checks and routing shared by rename requests and their replies. ToServer and Reply
 * either call a handler directly, rewinding the package first, or send a routed RPC. A server
 * handler then uses RateOk, Sender and WardAllows on the request. Clients use FromServer to accept
 * only replies that come from the server.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Helpers for server-validated RPCs: per-sender rate limit, sender lookup, ward checks and routing.
    internal static class ServerAuth
    {
        /// <summary>
        /// Static scratch lists for FindSectorObjects, cleared before and after each WardAllows
        /// call.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>(256);
        private static readonly List<ZDO> Far = new List<ZDO>(256);
        /// <summary>
        /// Time of each sender's last accepted request.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        /// <summary>
        /// Ward radius, read once from the guard_stone prefab; -1 means not read yet.
        /// </summary>
        private static float _wardRadius = -1f;

        /// <summary>
        /// Rejects a request less than 0.2 s after the sender's last accepted one; rejected
        /// requests don't move that time. With more than 256 senders stored, the whole table is
        /// cleared, which resets every limit.
        /// </summary>
        internal static bool RateOk(long sender)
        {
            float now = Time.unscaledTime;
            if (LastAsk.TryGetValue(sender, out float last) && now - last < 0.2f) return false;
            if (LastAsk.Count > 256) LastAsk.Clear();
            LastAsk[sender] = now;
            return true;
        }

        // Who asked: the local host is resolved through the local player, others through their peer.
        internal static bool Sender(long sender, out Vector3 position, out long playerId)
        {
            position = Vector3.zero;
            playerId = 0L;
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return false;
            // The host has no peer entry for itself, so it is located through the local player.
            if (sender == ZNet.GetUID())
            {
                var local = Player.m_localPlayer;
                if (local == null) return false;
                position = local.transform.position;
                playerId = local.GetPlayerID();
                return true;
            }
            var peer = znet.GetPeer(sender);
            if (peer == null) return false;
            position = peer.m_refPos;
            playerId = peer.m_playerID;
            // When the peer carries no player id, it is read from that peer's character ZDO.
            if (playerId == 0L && ZDOMan.instance != null)
            {
                var pzdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (pzdo != null) playerId = pzdo.GetLong(ZDOVars.s_playerID, 0L);
            }
            return true;
        }

        /// <summary>
        /// True when no enabled ward covers the point, or when a covering ward lists the player as
        /// creator or permitted. Distance is horizontal only. Example: radius 10 and a ward 6 m
        /// east and 9 m north gives about 10.8 m, so it does not cover. Player id 0 is never
        /// allowed, so any covered point refuses it.
        /// </summary>
        internal static bool WardAllows(Vector3 at, long playerId)
        {
            var zm = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (zm == null || scene == null) return false;
            int hash = "guard_stone".GetStableHashCode();
            if (_wardRadius < 0f)
            {
                var prefab = scene.GetPrefab(hash);
                var pa = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                // Falls back to 10 m if the prefab or its PrivateArea is missing.
                _wardRadius = pa != null ? pa.m_radius : 10f;
            }
            Near.Clear();
            Far.Clear();
            zm.FindSectorObjects(ZoneSystem.GetZone(at), SimulationDistance.OriginalDistance, Near, Far);
            bool covered = false;
            bool allowed = false;
            // Near objects are scanned first, and Far ones only while no allowing ward has been
            // found.
            for (int pass = 0; pass < 2 && !allowed; pass++)
            {
                var list = pass == 0 ? Near : Far;
                for (int i = 0; i < list.Count; i++)
                {
                    var zdo = list[i];
                    if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != hash) continue;
                    if (!zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                    var wp = zdo.GetPosition();
                    float dx = wp.x - at.x;
                    float dz = wp.z - at.z;
                    if (Mathf.Sqrt(dx * dx + dz * dz) >= _wardRadius) continue;
                    covered = true;
                    if (playerId == 0L) continue;
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId) { allowed = true; break; }
                    // Permitted players are stored as a count plus the keys pu_id0, pu_id1 and so
                    // on.
                    int n = zdo.GetInt(ZDOVars.s_permitted, 0);
                    for (int k = 0; k < n; k++)
                    {
                        if (zdo.GetLong("pu_id" + k.ToString(), 0L) == playerId) { allowed = true; break; }
                    }
                    if (allowed) break;
                }
            }
            Near.Clear();
            Far.Clear();
            return !covered || allowed;
        }

        internal static void ToServer(string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            var znet = ZNet.instance;
            if (znet == null || pkg == null) return;
            if (znet.IsServer())
            {
                // SetPos(0) rewinds the package so the handler reads it from the start, as if it
                // had been received.
                if (local != null) { pkg.SetPos(0); local(ZNet.GetUID(), pkg); }
                return;
            }
            var server = znet.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg);
        }

        internal static void Reply(long target, string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            if (target == ZNet.GetUID()) { if (local != null) { pkg.SetPos(0); local(target, pkg); } return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, pkg);
        }

        /// <summary>
        /// On the host only its own id counts as the server; on a client only the server peer's id
        /// does.
        /// </summary>
        internal static bool FromServer(long sender)
        {
            var znet = ZNet.instance;
            if (znet == null) return false;
            if (znet.IsServer()) return sender == ZNet.GetUID();
            var server = znet.GetServerPeer();
            return server != null && sender == server.m_uid;
        }
    }
}
