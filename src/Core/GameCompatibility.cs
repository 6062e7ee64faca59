/*
 * Small static checks on saved inventory item versions and marks: which version strings are
 * audited, how many bytes an item count takes, whether a cheat bit is present, and whether a
 * stored variant index can be loaded.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Pure small compatibility constants. These names document the audited game versions.</summary>
    public static class GameCompatibility
    {
        public const int OldestInventoryItemVersion = 101;
        public const int SmallerInventoryItemVersion = 108;
        public const int ChunksNCheatsInventoryItemVersion = 109;
        public const int AuditedInventoryItemVersion = 110;
        public const int CheatedRevision2 = 2;

        public static bool IsAuditedVersion(string version) => version != null && Array.IndexOf(AuditedVersions, version) >= 0;
        public static int InventoryCountBytes(int itemVersion)
        {
            // Versions 108 through 110 give 2, 101 through 107 give 4, and any other value gives
            // 0.
            if (itemVersion >= SmallerInventoryItemVersion && itemVersion <= AuditedInventoryItemVersion) return 2;
            return itemVersion >= OldestInventoryItemVersion && itemVersion < SmallerInventoryItemVersion ? 4 : 0;
        }
        public static bool IsCheatBitInventoryItemVersion(int itemVersion) => itemVersion >= ChunksNCheatsInventoryItemVersion && itemVersion <= AuditedInventoryItemVersion;
        /// <summary>
        /// With the revised mark only the value 2 means cheated; without it any nonzero value does.
        /// </summary>
        public static bool IsCheatedMark(int stored, bool revisedCheatMark) => revisedCheatMark ? stored == CheatedRevision2 : stored != 0;
        /// <summary>
        /// Example: variant 3 with 4 declared and 2 icons fails because 3 is not below 2. Variant 0
        /// always passes.
        /// </summary>
        public static bool IsLoadStableVariant(int variant, int declaredVariants, int iconCount) => variant >= 0 && (iconCount <= 0 || variant < iconCount) && (variant == 0 || variant < declaredVariants);
        private static readonly string[] AuditedVersions = { "1.0.16", "1.0.17", "1.0.20" };
    }
}
