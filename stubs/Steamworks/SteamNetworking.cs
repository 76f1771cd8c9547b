// Stand-in for Steamworks.NET's networking sockets and utils: connection status and the config values (send rates), kept as plain data.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1,
        k_ESteamNetworkingConfig_Connection = 4
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1
    }

    public enum ESteamNetworkingGetConfigValueResult
    {
        k_ESteamNetworkingGetConfigValue_BadValue = -1,
        k_ESteamNetworkingGetConfigValue_BufferTooSmall = -3,
        k_ESteamNetworkingGetConfigValue_OK = 1,
        k_ESteamNetworkingGetConfigValue_OKInherited = 2
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>Stand-in data: the live status of each open connection, by handle.</summary>
        public static readonly Dictionary<uint, SteamNetConnectionRealTimeStatus_t> Status = new Dictionary<uint, SteamNetConnectionRealTimeStatus_t>();

        /// <summary>
        /// The lane count and lane status are ignored, so no lane data is filled in, and the status
        /// is whatever the Status table holds rather than one measured on a live connection.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            SteamNetConnectionRealTimeStatus_t s;
            if (!Status.TryGetValue(hConn.m_HSteamNetConnection, out s)) return EResult.k_EResultNoConnection;
            pStatus = s;
            return EResult.k_EResultOK;
        }
    }

    public static class SteamNetworkingSockets
    {
        /// <summary>A closed connection has no status any more.</summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            return SteamGameServerNetworkingSockets.Status.Remove(hPeer.m_HSteamNetConnection);
        }
    }

    /// <summary>The Int32 config values set so far, by value, scope and scope object; a connection inherits the global value.</summary>
    internal static class SteamConfigValues
    {
        private static readonly Dictionary<(ESteamNetworkingConfigValue, ESteamNetworkingConfigScope, IntPtr), int> Values = new Dictionary<(ESteamNetworkingConfigValue, ESteamNetworkingConfigScope, IntPtr), int>();

        /// <summary>
        /// Only Int32 values are kept, and any other data type returns false in this stub, whereas
        /// Steamworks also accepts its other data types.
        /// </summary>
        internal static bool Set(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            if (eDataType != ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32) return false;
            if (eScopeType == ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global) scopeObj = IntPtr.Zero;
            Values[(eValue, eScopeType, scopeObj)] = System.Runtime.InteropServices.Marshal.ReadInt32(pArg);
            return true;
        }

        internal static ESteamNetworkingGetConfigValueResult Get(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult, ref ulong cbResult)
        {
            pOutDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
            if (eScopeType == ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global) scopeObj = IntPtr.Zero;
            int value;
            ESteamNetworkingGetConfigValueResult result = ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OK;
            if (!Values.TryGetValue((eValue, eScopeType, scopeObj), out value))
            {
                // With nothing set for the scope or globally, this stub returns BadValue, whereas
                // Steamworks falls back to the value's built-in default.
                if (!Values.TryGetValue((eValue, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero), out value))
                    return ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_BadValue;
                result = ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OKInherited;
            }
            if (cbResult < 4) { cbResult = 4; return ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_BufferTooSmall; }
            System.Runtime.InteropServices.Marshal.WriteInt32(pResult, value);
            cbResult = 4;
            return result;
        }
    }

    public static class SteamNetworkingUtils
    {
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            return SteamConfigValues.Set(eValue, eScopeType, scopeObj, eDataType, pArg);
        }

        public static ESteamNetworkingGetConfigValueResult GetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult, ref ulong cbResult)
        {
            return SteamConfigValues.Get(eValue, eScopeType, scopeObj, out pOutDataType, pResult, ref cbResult);
        }
    }

    public static class SteamGameServerNetworkingUtils
    {
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            return SteamConfigValues.Set(eValue, eScopeType, scopeObj, eDataType, pArg);
        }

        public static ESteamNetworkingGetConfigValueResult GetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult, ref ulong cbResult)
        {
            return SteamConfigValues.Get(eValue, eScopeType, scopeObj, out pOutDataType, pResult, ref cbResult);
        }
    }
}
