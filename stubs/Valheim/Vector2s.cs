// Stand-in for the game's Vector2s: a zone (sector) coordinate of two shorts.
using System;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s o) => this == o;
    public override bool Equals(object o) => o is Vector2s v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + "," + y + ")";
}
