// Stands in for the game's ZDOHelper: copies of the ZDO tables.
using System.Collections.Generic;

public static class ZDOHelper
{
    public static Dictionary<ZDOID, Dictionary<ZDOExtraData.ConnectionType, ZDOID>> Clone(Dictionary<ZDOID, Dictionary<ZDOExtraData.ConnectionType, ZDOID>> connections)
    {
        Dictionary<ZDOID, Dictionary<ZDOExtraData.ConnectionType, ZDOID>> copy = new Dictionary<ZDOID, Dictionary<ZDOExtraData.ConnectionType, ZDOID>>();
        foreach (KeyValuePair<ZDOID, Dictionary<ZDOExtraData.ConnectionType, ZDOID>> kv in connections)
            copy[kv.Key] = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>(kv.Value);
        return copy;
    }
}
