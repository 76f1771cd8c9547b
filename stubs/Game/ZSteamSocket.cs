// Stands in for the game's ZSteamSocket: a Steam connection (by handle m_con), carried in process like ZLoopbackSocket.
using Steamworks;

public class ZSteamSocket : ZLoopbackSocket
{
    public HSteamNetConnection m_con;

    private static bool s_registered;

    public ZSteamSocket(string hostName, uint handle) : base(hostName)
    {
        m_con = new HSteamNetConnection(handle);
        RegisterGlobalCallbacks();
    }

    // The game sets Steam's global send rates (150 KB/s both) once, with its first Steam connection.
    private static void RegisterGlobalCallbacks()
    {
        if (s_registered) return;
        s_registered = true;
        System.IntPtr rate = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        System.Runtime.InteropServices.Marshal.WriteInt32(rate, 153600);
        SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, System.IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, rate);
        SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, System.IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, rate);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(rate);
    }

    public override void Close()
    {
        SteamNetworkingSockets.CloseConnection(m_con, 0, "", false);
        base.Close();
    }

    public override void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        SteamNetConnectionRealTimeStatus_t status = new SteamNetConnectionRealTimeStatus_t();
        SteamNetConnectionRealTimeLaneStatus_t lanes = new SteamNetConnectionRealTimeLaneStatus_t();
        SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(m_con, ref status, 0, ref lanes);
        localQuality = status.m_flConnectionQualityLocal;
        remoteQuality = status.m_flConnectionQualityRemote;
        ping = status.m_nPing;
        outByteSec = status.m_flOutBytesPerSec;
        // This stub always reports the incoming rate as zero, unlike the game, which returns the
        // connection's received bytes per second from the same status.
        inByteSec = 0f;
    }
}
