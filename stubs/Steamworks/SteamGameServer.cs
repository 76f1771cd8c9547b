// Stand-in for Steamworks.NET's SteamGameServer: the dedicated server's listing settings, kept as plain data.
namespace Steamworks
{
    public static class SteamGameServer
    {
        public static int MaxPlayerCount;

        public static void SetMaxPlayerCount(int cPlayersMax)
        {
            MaxPlayerCount = cPlayersMax;
        }
    }
}
