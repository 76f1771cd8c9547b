/*
 * On the server, drops routed RPC messages whose payload names a sender other than the uid of the
 * peer connection that delivered them. The peer is looked up through ZNet.GetPeer, found by
 * reflection. The check runs only while one of the listed features is on. The package read
 * position is restored afterwards, so the game's handler reads the message from its start.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RoutedSenderGuard
    {
        private static readonly MethodInfo PeerOfMethod = AccessTools.Method(typeof(ZNet), "GetPeer", new Type[] { typeof(ZRpc) });
        /// <summary>
        /// If GetPeer isn't found, PeerOf stays null and every message passes unchecked.
        /// </summary>
        private static readonly Func<ZNet, ZRpc, ZNetPeer> PeerOf = PeerOfMethod != null ? AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(PeerOfMethod) : null;
        /// <summary>
        /// Starts far in the past so the first mismatch is logged at once; later ones are logged at
        /// most once every 30 s.
        /// </summary>
        private static float _warned = -100f;

        // The check stays off while no feature of ours needs it, so turning
        // everything off costs nothing.
        private static bool Needed
        {
            get
            {
                return (Cfg.RenameContainers != null && Cfg.RenameContainers.Value)
                    || (Cfg.RemoveNaturalPlants != null && Cfg.RemoveNaturalPlants.Value)
                    || SwampKeyPayment.Enabled || WardSystem.Active || UStone.Enabled;
            }
        }

        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || rpc == null || pkg == null || PeerOf == null || !Needed) return true;
            int before = pkg.GetPos();
            try
            {
                // The payload starts with the message id, followed by the claimed sender id.
                pkg.ReadLong(); // message id, not needed here
                long claimed = pkg.ReadLong();
                ZNetPeer peer = PeerOf(net, rpc);
                if (peer == null || peer.m_uid == claimed) return true;

                if (Time.unscaledTime - _warned > 30f)
                {
                    _warned = Time.unscaledTime;
                    Plugin.Warn("Dropped a routed message from '" + peer.m_playerName + "' because it claimed to come from another player.");
                }
                return false;
            }
            catch { return true; }
            finally { pkg.SetPos(before); }
        }
    }
}
