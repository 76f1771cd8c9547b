// Stand-in for the game's RangeIntInclusive: an integer range with both ends included.
public struct RangeIntInclusive
{
    public int m_minValue;
    public int m_maxValue;
}
