// Stand-in for the game's LiquidType: the kinds of liquid surface (water, tar).
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
