// Stand-in for the game's Vector2i: an integer 2D vector (inventory grid positions).
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i && Equals((Vector2i)obj); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
