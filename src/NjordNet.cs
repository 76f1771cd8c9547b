/*
 * Handles two kinds of routed RPC traffic: admin test triggers and ghost-ship state. For a test,
 * Test builds a package. Send then broadcasts it directly on the server, or on a client asks the
 * server through RpcTestReq. The server rebroadcasts only its own requests or those from admin
 * peers. Receivers pass a test to NjordSea.ApplyTest only if it came from the server. Ghost state
 * goes to everyone, and every receiver except the sender hands it to NjordGhost.OnState.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class NjordNet
    {
        internal const string RpcTestReq = "Cynotix.UQ.NjordTestReq";
        internal const string RpcTest = "Cynotix.UQ.NjordTest";
        internal const string RpcGhost = "Cynotix.UQ.NjordGhostState";

        /// <summary>
        /// Bit flags packed into the flags int of the ghost state. They are distinct powers of two,
        /// so they combine.
        /// </summary>
        internal const int Sinking = 1, Rising = 2, Ceasing = 4, Gone = 8;

        static readonly FieldInfo RoutedId = AccessTools.Field(typeof(ZRoutedRpc), "m_id");

        /// <summary>
        /// Reads this peer's id from the private m_id of ZRoutedRpc. Returns 0 when that is
        /// unavailable or reading throws.
        /// </summary>
        static long OwnId() { try { return ZRoutedRpc.instance != null && RoutedId != null ? (long)RoutedId.GetValue(ZRoutedRpc.instance) : 0L; } catch { return 0L; } }

        internal static ZPackage Test(string kind)
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            return pkg;
        }

        /// <summary>
        /// Returns false when nothing was sent: no network, no routed RPC, no server peer, or the
        /// local player lacks edit rights.
        /// </summary>
        internal static bool Send(ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null || !ConfigSync.LocalCanEdit) return false;
            ConfigSync.EnsureRegistered();
            if (net.IsServer()) { Broadcast(pkg); return true; }
            ZNetPeer peer = net.GetServerPeer();
            if (peer == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcTestReq, new object[] { pkg });
            return true;
        }

        static void Broadcast(ZPackage pkg)
        {
            // Copies the raw bytes into a new package and sends it to target 0L, the routed
            // broadcast id.
            var fwd = new ZPackage(pkg.GetArray());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTest, new object[] { fwd });
        }

        internal static void OnTestRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                ZNetPeer peer = net.GetPeer(sender);
                // The server's own request skips the peer lookup. Any other sender must be a
                // connected admin peer, or the request is dropped silently.
                if (sender != OwnId() && (peer == null || !ConfigSync.IsPeerAdmin(peer))) return;
                Broadcast(pkg);
            }
            catch { }
        }

        internal static void OnTest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return;
                // приказ свысока только от хозяина; хозяин слушает только себя
                if (net.IsServer()) { if (sender != OwnId()) return; }
                else
                {
                    ZNetPeer peer = net.GetServerPeer();
                    if (peer == null || peer.m_uid != sender) return;
                }
                // The first string is the test kind; the rest of the package is left for ApplyTest
                // to read.
                NjordSea.ApplyTest(pkg.ReadString(), pkg, Player.m_localPlayer);
            }
            catch { }
        }

        /// <summary>
        /// True when someone else could receive a message: always on a client, and on a server only
        /// while peers are connected.
        /// </summary>
        internal static bool Others()
        {
            ZNet net = ZNet.instance;
            return net != null && (!net.IsServer() || net.GetPeers().Count > 0);
        }

        /// <summary>
        /// Write order must match the reads in OnGhost: id, leader, position x/y/z, yaw, sink,
        /// flags. An id of 0 sends nothing.
        /// </summary>
        internal static void Ghost(long id, long leaderPlayer, Vector3 pos, float yaw, float sink, int flags)
        {
            try
            {
                if (ZRoutedRpc.instance == null || id == 0L) return;
                ConfigSync.EnsureRegistered();
                var pkg = new ZPackage();
                pkg.Write(id);
                pkg.Write(leaderPlayer);
                pkg.Write(pos.x);
                pkg.Write(pos.y);
                pkg.Write(pos.z);
                pkg.Write(yaw);
                pkg.Write(sink);
                pkg.Write(flags);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGhost, new object[] { pkg });
            }
            catch { }
        }

        internal static void OnGhost(long sender, ZPackage pkg)
        {
            try
            {
                // Ignores its own broadcast when it comes back, so the sender never applies its
                // own state twice.
                if (sender == OwnId()) return;
                long id = pkg.ReadLong();
                long leader = pkg.ReadLong();
                var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                float yaw = pkg.ReadSingle();
                float sink = pkg.ReadSingle();
                int flags = pkg.ReadInt();
                NjordGhost.OnState(id, leader, pos, yaw, sink, flags);
            }
            catch { }
        }
    }
}
