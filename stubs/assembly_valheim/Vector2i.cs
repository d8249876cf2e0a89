// Stand-in for the game's integer grid position (Vector2i).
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

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object other) => other is Vector2i v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 16);
    public override string ToString() => $"({x}, {y})";
}
