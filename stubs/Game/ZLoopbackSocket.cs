// Stand-in only (no game counterpart): one end of an in-process socket pair, so a host or a test can connect peers to ZNet.
using System.Collections.Generic;

public class ZLoopbackSocket : ISocket
{
    public ZLoopbackSocket m_other;
    public string m_hostName;
    public bool m_connected = true;
    public Queue<byte[]> m_received = new Queue<byte[]>();
    public int m_sentBytes;
    public int m_queuedBytes;

    public ZLoopbackSocket(string hostName)
    {
        m_hostName = hostName;
    }

    // Two connected ends: what one sends, the other receives. Each end names the host on the other side.
    public static void CreatePair(string hostA, string hostB, out ZLoopbackSocket a, out ZLoopbackSocket b)
    {
        a = new ZLoopbackSocket(hostB);
        b = new ZLoopbackSocket(hostA);
        a.m_other = b;
        b.m_other = a;
    }

    public bool IsConnected() { return m_connected && m_other != null && m_other.m_connected; }

    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        byte[] data = pkg.GetArray();
        m_sentBytes += data.Length;
        m_other.m_received.Enqueue(data);
        m_other.m_queuedBytes += data.Length;
    }

    public ZPackage Recv()
    {
        if (m_received.Count == 0) return null;
        byte[] data = m_received.Dequeue();
        m_queuedBytes -= data.Length;
        return new ZPackage(data);
    }

    public bool GotNewData() { return m_received.Count > 0; }

    public virtual void Close() { m_connected = false; }

    public string GetHostName() { return m_hostName; }

    // Bytes sent that the other end has not read yet.
    public int GetSendQueueSize() { return m_other != null ? m_other.m_queuedBytes : 0; }

    public virtual void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 1f;
        remoteQuality = 1f;
        ping = 0;
        outByteSec = 0f;
        inByteSec = 0f;
    }
}
