using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Structural identities.</summary>
    public static class ArchIdentity
    {
        /// <summary>FNV-1a 64 over (prefab, x, y, z, yaw) in build order, plus the grid and the kind. A yaw change is a different building. Lower case hex.</summary>
        public static string Of(ArchBlueprint bp)
        {
            unchecked
            {
                ulong h = 1469598103934665603UL;
                void Mix(long v) { h ^= unchecked((ulong)v); h *= 1099511628211UL; }
                // Pieces are mixed in list order, so the same pieces in another build order give
                // another identity.
                foreach (ArchPiece p in bp.Pieces)
                {
                    string s = p.Prefab;
                    for (int i = 0; i < s.Length; i++) Mix(s[i]);
                    Mix(p.X); Mix(p.Y); Mix(p.Z); Mix(p.Yaw);
                }
                // These are mixed after every piece, so identical pieces on another grid size or
                // of another kind still hash apart.
                Mix(bp.CellsX); Mix(bp.CellsZ); Mix((int)bp.Spec.Kind);
                return h.ToString("x16", CultureInfo.InvariantCulture);
            }
        }
    }
}
