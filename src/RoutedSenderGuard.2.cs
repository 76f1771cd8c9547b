using System;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL
{
    // Keeps one player from sending routed messages in another player's name. Several features here take
    // the sender from the routed message and check wards against that player, so on the server a message
    // is dropped when its claimed sender is not the peer it arrived from. Well behaved clients are untouched.
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RoutedSenderGuard
    {
        private static readonly MethodInfo PeerOfMethod = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });
        /// <summary>
        /// Built once as a delegate; when the method is not found, the guard does nothing.
        /// </summary>
        private static readonly Func<ZNet, ZRpc, ZNetPeer> PeerOf = PeerOfMethod != null
            ? AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(PeerOfMethod)
            : null;

        private static float _warned = -100f;

        // Only while a feature that trusts the routed sender is on.
        private static bool Needed => (Cfg.RenameContainers != null && Cfg.RenameContainers.Value)
            || (Cfg.RemoveNaturalPlants != null && Cfg.RemoveNaturalPlants.Value)
            || SwampKeyPayment.Enabled || WardSystem.Active;

        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || rpc == null || pkg == null || PeerOf == null) return true;
            if (!Needed) return true;

            // The read position is saved and restored in finally, so the game still reads the
            // message from the start.
            int pos = pkg.GetPos();
            try
            {
                // Expects the message to begin with its id and then its sender; any other layout
                // throws and the message passes.
                pkg.ReadLong();                      // message id
                long sender = pkg.ReadLong();        // who the package says sent it
                ZNetPeer actual = PeerOf(znet, rpc); // who the connection actually belongs to
                if (actual == null || actual.m_uid == sender) return true;

                // At most one warning every 30 seconds, so a flood of forged messages does not
                // flood the log.
                if (UnityEngine.Time.unscaledTime - _warned > 30f)
                {
                    _warned = UnityEngine.Time.unscaledTime;
                    Plugin.Warn("Dropped a routed message from '" + actual.m_playerName
                        + "' because it claimed to come from another player.");
                }
                return false;
            }
            catch { return true; } // not a layout we recognise, so stay out of the way
            finally { pkg.SetPos(pos); }
        }
    }
}
