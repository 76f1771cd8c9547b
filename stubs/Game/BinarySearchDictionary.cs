// Stand-in for the game's BinarySearchDictionary: a key-sorted map looked up by binary search (the ZDO value tables).
using System;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : SortedList<TKey, TValue>, ICloneable
{
    public BinarySearchDictionary()
    {
    }

    public BinarySearchDictionary(IDictionary<TKey, TValue> values) : base(values)
    {
    }

    public object Clone()
    {
        return new BinarySearchDictionary<TKey, TValue>(this);
    }
}
