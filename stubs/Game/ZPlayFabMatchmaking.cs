// Stand-in for the game's ZPlayFabMatchmaking: the cross-play lobby a server opens on the PlayFab backend, kept as plain data.
public static class ZPlayFabMatchmaking
{
    // The lobby's settings as the backend receives them.
    public class LobbyRequest
    {
        public int MaxPlayers;
    }

    // The lobby opened last; null before the first.
    public static LobbyRequest s_lobby;

    public static void CreateLobby()
    {
        s_lobby = new LobbyRequest { MaxPlayers = 10 };
    }
}
