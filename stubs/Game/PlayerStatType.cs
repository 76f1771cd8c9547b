// Stand-in for the game's PlayerStatType: the kinds of statistics a character profile counts.
public enum PlayerStatType
{
    Deaths,
    Builds,
    Crafts
}
