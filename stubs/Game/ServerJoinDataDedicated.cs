// Stand-in for the game's ServerJoinDataDedicated: a server joined by host name and port.
public class ServerJoinDataDedicated
{
    private string m_host;
    public ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }

    public string GetHost()
    {
        return m_host;
    }
}
