/*
 * Resolves game members on Game, ZNet, PlayerProfile, UserInfo and FejdStartup by reflection. Most
 * are resolved once into static fields, while MapBytesOf and LocalUserId look up per call. Most
 * accessors return null, false or 0 when a member is absent. LoadProfile and SaveProfile instead
 * throw MissingMethodException, and they rethrow the game's own exception through Call. CdGameExt
 * exposes a few of these under the game's method names so calling code can use the familiar call
 * syntax.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace UltimateQOL
{
    // Reflection access to the game members this mod uses that differ between game versions, or
    // that are not public at all.
    internal static class CdGame
    {
        private static readonly FieldInfo F_playerProfile = AccessTools.Field(typeof(Game), "m_playerProfile");
        private static readonly FieldInfo F_world = AccessTools.Field(typeof(ZNet), "m_world");
        private static readonly FieldInfo F_connectionStatus = AccessTools.Field(typeof(ZNet), "m_connectionStatus");
        private static readonly FieldInfo F_worldData = AccessTools.Field(typeof(PlayerProfile), "m_worldData");
        private static readonly MethodInfo M_loadPlayer = AccessTools.Method(typeof(PlayerProfile), "LoadPlayerFromDisk", Type.EmptyTypes);
        private static readonly MethodInfo M_savePlayer = AccessTools.Method(typeof(PlayerProfile), "SavePlayerToDisk", Type.EmptyTypes);
        private static readonly MethodInfo M_getPeer = AccessTools.Method(typeof(ZNet), "GetPeer", new Type[] { typeof(ZRpc) });
        /// <summary>
        /// Built once into a typed delegate so that PeerOf avoids a reflective Invoke on every
        /// call; it is null when GetPeer was not found.
        /// </summary>
        private static readonly Func<ZNet, ZRpc, ZNetPeer> GetPeerDelegate =
            M_getPeer != null ? AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(M_getPeer) : null;

        internal static ZNetPeer PeerOf(ZNet z, ZRpc rpc)
        {
            return z != null && rpc != null && GetPeerDelegate != null ? GetPeerDelegate(z, rpc) : null;
        }

        internal static PlayerProfile ProfileOf(Game game)
        {
            return game != null ? game.GetPlayerProfile() : null;
        }

        internal static bool SetProfile(Game game, PlayerProfile profile)
        {
            if (game == null || profile == null || F_playerProfile == null) return false;
            F_playerProfile.SetValue(game, profile);
            // Reports success only if the game's getter now returns this profile, which confirms
            // that the field written is the one the getter reads.
            return ReferenceEquals(ProfileOf(game), profile);
        }

        internal static World CurrentWorld
        {
            // Read with a null target, so the field is treated as static; the same holds for the
            // connection status below.
            get { return F_world != null ? F_world.GetValue(null) as World : null; }
        }

        internal static void SetConnectionStatus(ZNet.ConnectionStatus status)
        {
            if (F_connectionStatus != null) F_connectionStatus.SetValue(null, status);
        }

        // The game's own result of the load; true when the game's routine returns nothing.
        internal static bool LoadProfile(PlayerProfile p)
        {
            if (M_loadPlayer == null) throw new MissingMethodException("PlayerProfile.LoadPlayerFromDisk");
            object r = Call(M_loadPlayer, p);
            // A routine returning void gives null from Invoke, and null counts as success.
            return r is bool ? (bool)r : true;
        }

        internal static void SaveProfile(PlayerProfile p)
        {
            if (M_savePlayer == null) throw new MissingMethodException("PlayerProfile.SavePlayerToDisk");
            Call(M_savePlayer, p);
        }

        private static object Call(MethodInfo m, object target)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException tie)
            {
                // Unwraps the reflection wrapper so callers see the game's own exception with its
                // original stack trace; the bare rethrow runs only when there is no inner
                // exception.
                if (tie.InnerException != null) ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        }

        // The per-world data the game keeps per character.
        internal static IDictionary WorldData(PlayerProfile p)
        {
            if (p == null || F_worldData == null) return null;
            return F_worldData.GetValue(p) as IDictionary;
        }

        internal static int MapBytesOf(PlayerProfile p, long worldUid)
        {
            IDictionary d = WorldData(p);
            // The lookup uses the boxed long, so it matches only when the dictionary keys are
            // longs.
            if (d == null || !d.Contains(worldUid)) return 0;
            object ws = d[worldUid];
            if (ws == null) return 0;
            // Looked up on the runtime type of the stored value on every call.
            FieldInfo f = AccessTools.Field(ws.GetType(), "m_mapData");
            byte[] map = f != null ? f.GetValue(ws) as byte[] : null;
            return map != null ? map.Length : 0;
        }

        // The platform user id of the local player as the game sees it.  Returns null when the
        // game offers no such call or no user is known yet.
        internal static string LocalUserId()
        {
            MethodInfo m = AccessTools.Method(typeof(UserInfo), "GetLocalUser");
            object u = m != null ? m.Invoke(null, null) : null;
            if (u == null) return null;
            Type t = u.GetType();
            object v = null;
            // UserId is read as a field when there is one, otherwise as a property.
            FieldInfo f = AccessTools.Field(t, "UserId");
            if (f != null) v = f.GetValue(u);
            else
            {
                PropertyInfo p = AccessTools.Property(t, "UserId");
                if (p != null) v = p.GetValue(u, null);
            }
            return v != null ? v.ToString() : null;
        }

        private static readonly FieldInfo F_failedError = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");

        // Shows a message in the server browser's own connection error view.
        internal static bool ShowConnectionError(FejdStartup menu, string message)
        {
            if (menu == null || F_failedError == null) return false;
            object g = F_failedError.GetValue(menu);
            if (g == null) return false;
            // Sets a public text property on whatever object the field holds, resolved by
            // reflection.
            PropertyInfo pr = g.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (pr == null) return false;
            // The panel is shown only when it exists, but the method still returns true without
            // it.
            if (menu.m_connectionFailedPanel != null) menu.m_connectionFailedPanel.SetActive(true);
            pr.SetValue(g, message, null);
            return true;
        }
    }

    /// <summary>
    /// Extension methods named like the game's members; each one forwards to CdGame.
    /// </summary>
    internal static class CdGameExt
    {
        internal static ZNetPeer GetPeer(this ZNet z, ZRpc rpc)
        {
            return CdGame.PeerOf(z, rpc);
        }

        internal static bool LoadPlayerFromDisk(this PlayerProfile p)
        {
            return CdGame.LoadProfile(p);
        }

        internal static void SavePlayerToDisk(this PlayerProfile p)
        {
            CdGame.SaveProfile(p);
        }
    }
}
