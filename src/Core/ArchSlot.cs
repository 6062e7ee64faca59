/*
 * A value type for one connection point of a piece, made of a kind and four integers whose meaning
 * depends on the kind, with C and D defaulting to 0. Equality compares all five fields, and the
 * hash combines them with the multiplier 31, so equal slots always hash alike.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One connection point, in quarters. The integers are interpreted per kind.</summary>
    public readonly struct ArchSlot : IEquatable<ArchSlot>
    {
        public readonly ArchSlotKind Kind;
        public readonly int A;
        public readonly int B;
        public readonly int C;
        public readonly int D;

        public ArchSlot(ArchSlotKind kind, int a, int b, int c = 0, int d = 0) => (Kind, A, B, C, D) = (kind, a, b, c, d);

        public bool Equals(ArchSlot other) => Kind == other.Kind && A == other.A && B == other.B && C == other.C && D == other.D;
        public override bool Equals(object obj) => obj is ArchSlot s && Equals(s);
        public override int GetHashCode() => ((((((byte)Kind * 31) + A) * 31 + B) * 31 + C) * 31) + D;
        public override string ToString() => Kind + "(" + A + "," + B + "," + C + "," + D + ")";
    }
}
