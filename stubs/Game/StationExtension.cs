// Stand-in for the game's StationExtension: an upgrade (chopping block, tanning rack, ...) that raises the level of a crafting station near it.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public void Awake()
    {
        m_allExtensions.Add(this);
    }

    public void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    // Two extensions of one kind (a placement ghost bears the prefab's name, a placed copy the clone's) may not stand closer than the given distance.
    public bool OtherExtensionInRange(float radius)
    {
        foreach (StationExtension other in m_allExtensions)
        {
            if (other == this || other.name.Replace("(Clone)", "") != name.Replace("(Clone)", "")) continue;
            if (Vector3.Distance(other.transform.position, transform.position) < radius) return true;
        }
        return false;
    }
}
