/*
 * Static helpers that server handlers call to gate client requests. RateOk throttles each sender.
 * Sender resolves a sender id to a position and player id. WardAllows scans nearby ZDOs for
 * enabled guard stones. ToServer and Reply either route a package or hand it to the local handler
 * when the target is this instance. FromServer confirms that a message came from the server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Server-side checks shared by the requests clients send: rate, who sent it, where they stand, and wards.
    internal static class ServerAuth
    {
        /// <summary>
        /// Reused buffers, cleared before and after each WardAllows call so ZDO references do not
        /// linger between calls.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>(256);
        private static readonly List<ZDO> Far = new List<ZDO>(256);
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        /// <summary>
        /// -1 means the radius has not been looked up yet. After the first WardAllows call it holds
        /// the cached value.
        /// </summary>
        private static float _wardRadius = -1f;

        internal static bool RateOk(long sender)
        {
            float now = Time.unscaledTime;
            float last;
            // Example: a request at 10.00 is accepted, one at 10.15 is refused, and one at 10.25
            // is accepted. Refused requests do not move the stored time.
            if (LastAsk.TryGetValue(sender, out last) && now - last < 0.2f) return false;
            // Once more than 256 senders are tracked, the whole table is cleared, which resets
            // every sender's limit.
            if (LastAsk.Count > 256) LastAsk.Clear();
            LastAsk[sender] = now;
            return true;
        }

        internal static bool Sender(long sender, out Vector3 position, out long playerId)
        {
            // Callers get zeros whenever this returns false.
            position = Vector3.zero;
            playerId = 0;
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return false;

            // The host's own requests carry its own UID, so its position comes from the local
            // player.
            if (sender == ZNet.GetUID())
            {
                Player local = Player.m_localPlayer;
                if (local == null) return false;
                position = local.transform.position;
                playerId = local.GetPlayerID();
                return true;
            }

            ZNetPeer peer = znet.GetPeer(sender);
            if (peer == null) return false;
            position = peer.m_refPos;
            playerId = peer.m_playerID;
            // If the peer record has no player id, it is read from the character ZDO. It can still
            // end up 0.
            if (playerId == 0 && ZDOMan.instance != null)
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null) playerId = character.GetLong(ZDOVars.s_playerID, 0L);
            }
            return true;
        }

        // True when no active ward covers the spot, or when the player placed or is permitted on one that does.
        internal static bool WardAllows(Vector3 at, long playerId)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            // Without the managers, the answer is deny.
            if (zdoMan == null || scene == null) return false;

            int wardHash = "guard_stone".GetStableHashCode();
            if (_wardRadius < 0f)
            {
                GameObject prefab = scene.GetPrefab(wardHash);
                PrivateArea area = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                // If the prefab or its PrivateArea is missing, 10 is used and cached like a real
                // radius.
                _wardRadius = area != null ? area.m_radius : 10f;
            }

            Near.Clear();
            Far.Clear();
            zdoMan.FindSectorObjects(ZoneSystem.GetZone(at), SimulationDistance.OriginalDistance, Near, Far);

            bool covered = false;
            bool allowed = false;
            for (int pass = 0; pass < 2 && !allowed; pass++)
            {
                List<ZDO> list = pass == 0 ? Near : Far;
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO ward = list[i];
                    if (ward == null || !ward.IsValid() || ward.GetPrefab() != wardHash) continue;
                    if (!ward.GetBool(ZDOVars.s_enabled, false)) continue;

                    Vector3 wardPos = ward.GetPosition();
                    float dx = wardPos.x - at.x;
                    float dz = wardPos.z - at.z;
                    // Only horizontal distance counts. A ward at (0,50,0) with radius 10 does not
                    // cover (6,0,8), because the distance is exactly 10 and the test is >=.
                    if (Mathf.Sqrt(dx * dx + dz * dz) >= _wardRadius) continue;

                    covered = true;
                    // With player id 0, a covering ward can never grant access, so a covered spot
                    // is denied.
                    if (playerId == 0) continue;
                    if (ward.GetLong(ZDOVars.s_creator, 0L) == playerId) { allowed = true; break; }

                    int permitted = ward.GetInt(ZDOVars.s_permitted, 0);
                    for (int p = 0; p < permitted; p++)
                    {
                        // Permitted players are stored as a count plus keys "pu_id0", "pu_id1",
                        // and so on.
                        if (ward.GetLong("pu_id" + p.ToString(), 0L) == playerId) { allowed = true; break; }
                    }
                    if (allowed) break;
                }
            }

            Near.Clear();
            Far.Clear();
            return !covered || allowed;
        }

        // Sends a request to the server, or handles it right here when this is the server.
        internal static void ToServer(string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || pkg == null) return;
            if (znet.IsServer())
            {
                if (local != null)
                {
                    // The package was just written, so its read position is reset before the local
                    // handler reads it.
                    pkg.SetPos(0);
                    local(ZNet.GetUID(), pkg);
                }
                return;
            }
            ZNetPeer server = znet.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg);
        }

        internal static void Reply(long target, string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            if (target == ZNet.GetUID())
            {
                if (local != null)
                {
                    pkg.SetPos(0);
                    local(target, pkg);
                }
            }
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, pkg);
        }

        internal static bool FromServer(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return false;
            // On the server, only its own UID counts as the server.
            if (znet.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = znet.GetServerPeer();
            return server != null && sender == server.m_uid;
        }
    }
}
