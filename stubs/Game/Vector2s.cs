// Stand-in for the game's Vector2s: a short 2D vector (zone ids).
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2s && Equals((Vector2s)obj); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2s a, Vector2s b) { return !(a == b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
