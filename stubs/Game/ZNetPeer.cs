// Stands in for the game's ZNetPeer: one connected peer of ZNet (its connection, id, name and reference position).
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // Ready once the peer info has arrived and given the peer its id.
    public bool IsReady()
    {
        return m_uid != 0L;
    }

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }
}
