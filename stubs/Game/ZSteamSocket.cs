// Stands in for the game's ZSteamSocket: a Steam connection (by handle m_con), carried in process like ZLoopbackSocket.
using Steamworks;

public class ZSteamSocket : ZLoopbackSocket
{
    public HSteamNetConnection m_con;

    public ZSteamSocket(string hostName, uint handle) : base(hostName)
    {
        m_con = new HSteamNetConnection(handle);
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
        inByteSec = 0f;
    }
}
