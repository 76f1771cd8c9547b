// Stand-in for the game's UserInfo: the name and platform id a chat line is sent under.
public class UserInfo
{
    public string Name;
    public string UserId;

    public static UserInfo GetLocalUser()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        return new UserInfo { Name = player.GetPlayerName(), UserId = player.GetPlayerID().ToString() };
    }
}
