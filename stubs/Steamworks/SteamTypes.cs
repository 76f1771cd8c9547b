// Stand-in for Steamworks.NET's plain ids, handles and result enums that the game and the plug-in pass around.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public struct CGameID
    {
        public ulong m_GameID;

        public CGameID(ulong id) { m_GameID = id; }
    }

    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint handle) { m_HSteamNetConnection = handle; }
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3
    }
}
