// Stand-in for the game's IPlaced (placed-piece interface).
using System.Collections.Generic;
using UnityEngine;

public interface IPlaced
{
    void OnPlaced();
}
