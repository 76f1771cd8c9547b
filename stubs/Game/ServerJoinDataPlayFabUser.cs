// Stand-in for the game's ServerJoinDataPlayFabUser: a crossplay server joined by its host's player id.
public class ServerJoinDataPlayFabUser
{
    public string m_remotePlayerId;

    public ServerJoinDataPlayFabUser(string remotePlayerId)
    {
        m_remotePlayerId = remotePlayerId;
    }
}
