/*
 * Limits how many portals the local player may place, counting the portal network objects whose
 * creator is that player. On a client, Tick asks the server for the count every three seconds
 * while a portal is selected in build mode. OnAsk answers with the count, or -1 for exempt admins,
 * and OnCount stores the answer in _count. MayPlace, called from the TryPlacePiece prefix,
 * compares that cached count with the limit (the server counts directly), and Placed raises the
 * cache after each placement. ResetSession and EnsureRegistered run on every ZNet.Awake, so state
 * and handlers follow each network session.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PortalLimit
    {
        /// <summary>
        /// -2 until the server answers, -1 when the player is exempt, otherwise the last known
        /// portal count.
        /// </summary>
        private static int _count = -2;
        /// <summary>
        /// Starts far in the past so the first Tick asks right away.
        /// </summary>
        private static float _askedAt = -100f;

        /// <summary>
        /// Any negative value turns the limit off, including the -1 used when the config entry is
        /// missing.
        /// </summary>
        internal static int Limit { get { return Cfg.PortalLimit == null ? -1 : Cfg.PortalLimit.Value; } }
        /// <summary>
        /// Admins are exempt when the PortalLimitAdmins setting is false.
        /// </summary>
        internal static bool AdminsFree { get { return Cfg.PortalLimitAdmins != null && !Cfg.PortalLimitAdmins.Value; } }
        private static bool Usable
        {
            // Limiting applies only when the limit is 0 or more and this instance is the authority
            // or ConfigSync reports the mod on the server; otherwise MayPlace allows every
            // placement.
            get { return Limit >= 0 && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); }
        }

        internal static void ResetSession()
        {
            _count = -2;
            _askedAt = -100f;
            _piece = null;
            _pieceIsPortal = false;
        }

        /// <summary>
        /// Both RPC payloads start with this number, and each side ignores a package whose number
        /// differs.
        /// </summary>
        private const int Protocol = 1;
        private const string RpcAsk = "Cynotix.UQ.PortalCountAsk";
        private const string RpcCount = "Cynotix.UQ.PortalCount";
        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance, so a new instance gets them again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// One-entry cache of the last piece checked, because Tick and MayPlace keep asking about
        /// the same selected piece.
        /// </summary>
        private static Piece _piece;
        private static bool _pieceIsPortal;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RpcAsk, OnAsk);
            rpc.Register<ZPackage>(RpcCount, OnCount);
        }

        private static bool IsPortal(Piece piece)
        {
            if (piece == null) return false;
            if (piece != _piece)
            {
                _piece = piece;
                _pieceIsPortal = piece.GetComponentInChildren<TeleportWorld>(true) != null;
            }
            return _pieceIsPortal;
        }

        internal static void Tick()
        {
            if (!Usable) return;
            Player p = Player.m_localPlayer;
            if (p == null || !p.InPlaceMode() || !IsPortal(p.GetSelectedPiece())) return;
            ZNet net = ZNet.instance;
            // The server counts directly in MayPlace, so only clients send the request.
            if (net == null || net.IsServer()) return;
            float now = Time.unscaledTime;
            if (now - _askedAt < 3f) return;
            _askedAt = now;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNetPeer host = net.GetServerPeer();
            if (rpc == null || host == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            rpc.InvokeRoutedRPC(host.m_uid, RpcAsk, pkg);
        }

        /// <summary>
        /// Counts portal ZDOs whose creator field equals playerId; returns 0 for id 0 or when the
        /// manager or list is missing.
        /// </summary>
        private static int CountOf(long playerId)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || playerId == 0) return 0;
            List<ZDO> all = man.GetPortalList();
            if (all == null) return 0;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                ZDO z = all[i];
                if (z != null && z.GetLong(ZDOVars.s_creator, 0L) == playerId) n++;
            }
            return n;
        }

        /// <summary>
        /// Runs on the server. After the protocol, rate and sender checks, it replies to the sender
        /// with -1 for an exempt host or admin, or with the count for the sender's resolved player
        /// id.
        /// </summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null) return;
                if (pkg.ReadInt() != Protocol) return;
                if (!ServerAuth.RateOk(sender)) return;
                Vector3 p;
                long real;
                if (!ServerAuth.Sender(sender, out p, out real)) return;
                bool free = AdminsFree && (sender == ZNet.GetUID() ||
                                           ConfigSync.IsPeerAdmin(net.GetPeer(sender)));
                ZPackage answer = new ZPackage();
                answer.Write(Protocol);
                answer.Write(free ? -1 : CountOf(real));
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCount, answer);
            }
            catch (System.Exception e) { Plugin.Warn("Portal limit request: " + e.Message); }
        }

        /// <summary>
        /// Runs on the client and stores the answer; a malformed package is dropped silently and
        /// the old value stays.
        /// </summary>
        private static void OnCount(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || pkg.ReadInt() != Protocol) return;
                _count = pkg.ReadInt();
            }
            catch { }
        }

        internal static bool MayPlace(Player p, Piece piece)
        {
            // Allowed outright when the check is unusable, when the placer is not the local
            // player, or when the piece is not a portal.
            if (!Usable || p == null || p != Player.m_localPlayer || !IsPortal(piece)) return true;
            if (AdminsFree && WardSystem.LocalIsAdmin) return true;
            int limit = Limit;
            int have;
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer()) have = CountOf(p.GetPlayerID());
            else have = _count;
            if (have < 0) return true;                     // unanswered: vanilla allows
            // Example: with limit 3, two known portals are allowed. Once Placed raises the cache
            // to 3, the next attempt is blocked until a newer answer says otherwise. A limit of 0
            // blocks every portal and shows its own message.
            if (have < limit) return true;
            string msg = limit == 0
                ? Translation.T("pt_limit_blocked")
                : Translation.T("pt_limit_reached", limit);
            p.Message(MessageHud.MessageType.Center, msg, 0);
            return false;
        }

        /// <summary>
        /// Keeps the cached count current between server answers; it is skipped while the count is
        /// unknown or the player is exempt.
        /// </summary>
        internal static void Placed(Player p, Piece piece)
        {
            if (_count >= 0 && p != null && p == Player.m_localPlayer && IsPortal(piece))
                _count++;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PortalLimitPlacePatch
    {
        /// <summary>
        /// Runs last so it can see whether an earlier prefix already skipped the original; in that
        /// case it keeps the skip and leaves __result alone. On refusal it skips the original with
        /// __result false, and any exception lets placement go ahead.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result,
                                   bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                if (PortalLimit.MayPlace(__instance, piece)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Counts only placements that succeeded.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, bool __result)
        {
            if (!__result) return;
            try { PortalLimit.Placed(__instance, piece); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class PortalLimitNetPatch
    {
        /// <summary>
        /// A new ZNet starts a new session, so cached counts are cleared before the handlers are
        /// registered.
        /// </summary>
        private static void Postfix()
        {
            try { PortalLimit.ResetSession(); PortalLimit.EnsureRegistered(); }
            catch (System.Exception e) { Plugin.Warn("Portal limit RPC registration failed: " + e.Message); }
        }
    }
}
