// Stand-in for the game: Vector2s, a short-integer zone (sector) position.
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
