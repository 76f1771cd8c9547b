// Stand-in for the game's UserInfo: the name and platform id a chat line is sent under.
public class UserInfo
{
    public string Name;
    public string UserId;

    // The user this game runs under: known from the start, before a player is spawned.
    public static UserInfo GetLocalUser()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return null;
        return new UserInfo { Name = profile.GetName(), UserId = profile.GetPlayerID().ToString() };
    }
}
