/*
 * Routes single-parameter ZDOData RPC calls through NetCompression instead of the normal send,
 * registers a receive handler on each new peer's RPC, and notifies NetCompression when a peer
 * disconnects; on errors the unpatched call goes ahead.
 */
using HarmonyLib;
using System;
using System.IO.Compression;
using Object = UnityEngine.Object;

namespace UltimateQOL;

[HarmonyPatch]
internal static class NetCompressionPatch
{
    [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Invoke))]
    [HarmonyPrefix]
    static bool InvokePrefix(ZRpc __instance, string method, object[] parameters, bool __runOriginal)
    {
        // When an earlier prefix has already cancelled the call, returning false keeps it
        // cancelled.
        if (!__runOriginal) return false;
        if (!Cfg.NetCompress.Value) return true;
        if (parameters == null || parameters.Length != 1 ||
            method != "ZDOData") return true;
        try
        {
            if (!NetCompression.MayCompress()) return true;
            // When TrySend reports success, returning false skips the original send; otherwise the
            // plain call proceeds.
            return !NetCompression.TrySend(__instance, parameters[0] as ZPackage);
        }
        catch
        {
            return true; // On any error the original call goes through.
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    [HarmonyPostfix]
    static void OnNewConnectionPostfix(ZNetPeer peer)
    {
        try
        {
            // The handler is registered per connection, so each peer's RPC can receive frames sent
            // under this name.
            if (peer != null && peer.m_rpc != null)
                peer.m_rpc.Register<ZPackage>("Cynotix.UQ.ZDOZ", NetCompression.OnFrame);
        }
        catch (Exception e)
        {
            Plugin.Warn("Connection: compressed messages cannot be received on this link: " + e.Message);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    [HarmonyPostfix]
    static void DisconnectPostfix(ZNetPeer peer) => NetCompression.OnPeerGone(peer);
}
