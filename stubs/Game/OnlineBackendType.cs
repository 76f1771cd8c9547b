// Stand-in for the game's OnlineBackendType: the network backend a session runs on.
public enum OnlineBackendType
{
    Steamworks,
    PlayFab,
    CustomSocket
}
