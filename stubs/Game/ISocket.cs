// Stands in for the game's ISocket: a connection the network sends packages over.

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    void Close();
    string GetHostName();
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
