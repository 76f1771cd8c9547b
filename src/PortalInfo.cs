/*
 * Holds one portal's id, order, name, group, link target, distance, position, key and display
 * text; Distance defaults to -1.
 */
using UnityEngine;

namespace UltimateQOL;

// Data held for one portal.
internal sealed class PortalInfo
{
    internal ZDOID Id; internal int Order; internal string Name = ""; internal string Group = "";
    internal ZDOID Target = ZDOID.None; internal float Distance = -1f;
    internal Vector3 Pos; internal long Key; internal string Label; internal string Shown; internal string ShownSrc;
}
