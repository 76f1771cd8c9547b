// Stand-in for the game's ServerJoinData: the server the start menu is to join, a dedicated address or a crossplay user.
public class ServerJoinData
{
    public enum Type
    {
        Dedicated,
        PlayFabUser
    }

    public Type m_type;
    public ServerJoinDataDedicated Dedicated { get; private set; }
    public ServerJoinDataPlayFabUser PlayFabUser { get; private set; }

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_type = Type.Dedicated;
        Dedicated = dedicated;
    }

    public ServerJoinData(ServerJoinDataPlayFabUser playFabUser)
    {
        m_type = Type.PlayFabUser;
        PlayFabUser = playFabUser;
    }
}
