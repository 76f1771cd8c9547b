// Stands in for the game's ZDOExtraData: kinds of connections between ZDOs.

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
    }
}
