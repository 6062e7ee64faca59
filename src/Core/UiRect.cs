/*
 * An immutable float rectangle whose Bottom is Y plus Height. Panels use it to check layout before
 * anything is drawn: validity, overlap and containment tested with a small tolerance, a half-open
 * point test, offset and inset, and exact value equality.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Прямоугольник без движка: панели проверяют пересечение и границы до того,
    // как попасть в IMGUI.
    public readonly struct UiRect : IEquatable<UiRect>
    {
        public const float Epsilon = 0.001f;

        public readonly float X;
        public readonly float Y;
        public readonly float Width;
        public readonly float Height;

        public UiRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float Right => X + Width;

        public float Bottom => Y + Height;

        /// <summary>
        /// Zero width or height is valid; negative or non-finite values are not.
        /// </summary>
        public bool IsValid { get { return IsFinite(X) && IsFinite(Y) && IsFinite(Width) && IsFinite(Height) && Width >= 0f && Height >= 0f; } }

        // Касание краем считается допустимым; только ненулевое наложение запрещено.
        public bool Overlaps(UiRect other)
        {
            // Both sides are shrunk by Epsilon, so rectangles that share an edge at x = 100 do not
            // overlap. An overlap of 0.0005 is also ignored.
            return X < other.Right - Epsilon && other.X < Right - Epsilon
                && Y < other.Bottom - Epsilon && other.Y < Bottom - Epsilon;
        }

        public bool Contains(UiRect inner)
        {
            // The inner rectangle may stick out by up to Epsilon on any side.
            return inner.X >= X - Epsilon && inner.Y >= Y - Epsilon
                && inner.Right <= Right + Epsilon && inner.Bottom <= Bottom + Epsilon;
        }

        public bool ContainsPoint(float x, float y)
        {
            // Half-open, with no tolerance: a point on the left or top edge is inside, one on the
            // right or bottom edge is outside.
            return x >= X && y >= Y && x < Right && y < Bottom;
        }

        public UiRect Offset(float dx, float dy) { return new UiRect(X + dx, Y + dy, Width, Height); }

        public UiRect Inset(float amount)
        {
            // An inset larger than half the size collapses that dimension to zero, but X and Y
            // still move by the full amount.
            return new UiRect(X + amount, Y + amount, Math.Max(0f, Width - 2f * amount), Math.Max(0f, Height - 2f * amount));
        }

        /// <summary>
        /// Exact comparison with no Epsilon. A rectangle holding NaN is not equal to itself.
        /// </summary>
        public bool Equals(UiRect other) { return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height; }

        public override bool Equals(object? obj) { return obj is UiRect other && Equals(other); }

        public override int GetHashCode() { return ((X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Width.GetHashCode()) * 31 + Height.GetHashCode(); }

        /// <summary>
        /// Each value is printed with at most one decimal in invariant culture, for example
        /// "[10,20.5 100x40]".
        /// </summary>
        public override string ToString() { return "[" + X.ToString("0.#", CultureInfo.InvariantCulture) + "," + Y.ToString("0.#", CultureInfo.InvariantCulture) + " " + Width.ToString("0.#", CultureInfo.InvariantCulture) + "x" + Height.ToString("0.#", CultureInfo.InvariantCulture) + "]"; }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
