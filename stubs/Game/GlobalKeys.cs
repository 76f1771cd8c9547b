// Stand-in for the game's GlobalKeys: the world settings kept as global keys.
public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost
}
