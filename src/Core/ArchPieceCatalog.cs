using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One construction cost: an item and the amount of it.</summary>
    public readonly struct ArchCost
    {
        public readonly string Item;
        public readonly int Amount;

        /// <summary>
        /// Neither value is checked here; ArchPieceSpec.Valid rejects an empty item or an amount
        /// below one.
        /// </summary>
        public ArchCost(string item, int amount) => (Item, Amount) = (item, amount);

        public override string ToString() => Item + "=" + Amount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>One construction material. Dimensions are quarters, the same convention as the binary format. PivotX/Y/Z is where the prefab origin sits inside that box, in its own axes before rotation.</summary>
    public sealed class ArchPieceSpec
    {
        public readonly string Prefab;
        public readonly ArchRole Role;
        public readonly ArchFamily Family;
        public readonly int SizeX, SizeY, SizeZ;

        /// <summary>Where the prefab origin sits inside that box, in quarters, measured from the box corner.</summary>
        public readonly int PivotX, PivotY, PivotZ;
        public readonly int Pitch;
        public readonly int RiseQ;
        public readonly ArchCost[] Costs;
        public readonly string Station;
        public readonly bool NeedsRoof;
        public readonly int Comfort;
        /// <summary>Net yaw of the prefab's own mesh against the emitter's box, in quarter turns, normalised to 0..3.</summary>
        public readonly int YawOffset;
        /// <summary>
        /// Settable after construction and read by neither Valid nor Fingerprint.
        /// </summary>
        public StructurePieceTemplate Live { get; set; }

        public ArchPieceSpec(string prefab, ArchRole role, ArchFamily family, int sizeX, int sizeY, int sizeZ, int pivotX, int pivotY, int pivotZ, IEnumerable<ArchCost> costs, string station = "", bool needsRoof = false, int pitch = 0, int riseQ = 0, int comfort = 0, int yawOffset = 0)
        {
            // Brings any integer into 0..3, including negatives: -1 becomes 3 and 5 becomes 1.
            YawOffset = ((yawOffset % 4) + 4) % 4;
            Prefab = prefab;
            Role = role;
            Family = family;
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
            PivotX = pivotX;
            PivotY = pivotY;
            PivotZ = pivotZ;
            // Copied once here, so later changes to the source sequence never reach the spec.
            Costs = costs.ToArray();
            Station = station;
            NeedsRoof = needsRoof;
            Pitch = pitch;
            RiseQ = riseQ;
            Comfort = comfort;
        }

        /// <summary>Internal sanity: a real prefab name, strictly positive dimensions and no hollow cost entry.</summary>
        public bool Valid => Prefab.Length > 0 && Prefab.Length <= 32 && SizeX > 0 && SizeY > 0 && SizeZ > 0 && Costs.All(c => c.Item.Length > 0 && c.Amount > 0);
    }

    /// <summary>The layout generator's catalogue. Entries are keyed by prefab with first registration winning, so a duplicate is dropped rather than overwriting; invalid entries are dropped too.</summary>
    public sealed class ArchPieceCatalog : IArchPieceCatalog
    {
        private readonly List<ArchPieceSpec> specs = new List<ArchPieceSpec>();
        private readonly Dictionary<string, ArchPieceSpec> byPrefab = new Dictionary<string, ArchPieceSpec>(StringComparer.Ordinal);

        public ArchPieceCatalog(IEnumerable<ArchPieceSpec> source)
        {
            foreach (ArchPieceSpec spec in source)
            {
                // First registration wins in source order, before sorting, so which of two
                // duplicate prefabs survives depends on the order they arrive in.
                if (spec == null || !spec.Valid || byPrefab.ContainsKey(spec.Prefab))
                {
                    continue;
                }

                specs.Add(spec);
                byPrefab[spec.Prefab] = spec;
            }

            // Sorted by ordinal prefab after deduplication, so All, TryFind's tie break and
            // Fingerprint do not depend on source order.
            specs.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
        }

        public IReadOnlyList<ArchPieceSpec> All => specs;

        /// <summary>
        /// A null prefab is looked up as an empty name, which Valid keeps out of the catalogue, so
        /// it misses instead of throwing.
        /// </summary>
        public bool TryGet(string prefab, out ArchPieceSpec spec) => byPrefab.TryGetValue(prefab ?? "", out spec);

        /// <summary>Piece for a role in a family, requiring an exact pitch match when one is asked for. With pitch zero any pitch qualifies and the gentlest is taken.</summary>
        public bool TryFind(ArchRole role, ArchFamily family, int pitch, out ArchPieceSpec spec)
        {
            ArchPieceSpec best = null;
            foreach (ArchPieceSpec c in specs)
            {
                if (c.Role != role || c.Family != family)
                {
                    continue;
                }

                // A nonzero pitch is an exact filter; no nearby pitch is taken as a fallback.
                if (pitch != 0 && c.Pitch != pitch)
                {
                    continue;
                }

                // The comparison is strict, so among equal pitches, and always when a pitch is
                // asked for, the first in prefab order wins.
                if (best == null || (pitch == 0 && c.Pitch < best.Pitch))
                {
                    best = c;
                }
            }

            spec = best;
            return best != null;
        }

        /// <summary>A copy of this catalogue with the matching pieces removed.</summary>
        public ArchPieceCatalog Without(Func<ArchPieceSpec, bool> remove)
            => new ArchPieceCatalog(specs.Where(s => !remove(s)));

        /// <summary>Fingerprint over everything the generator reads: identity, dimensions, role, pivot, YawOffset, pitch, rise and the costs. FNV-1a over the canonical values, so the value is stable across sessions and machines.</summary>
        public string Fingerprint
        {
            get
            {
                unchecked
                {
                    // FNV-1a 32 offset basis; the multiplier below is the matching FNV prime.
                    uint h = 2166136261u;
                    // Walks the sorted list, so two catalogues built from the same specs in
                    // different order share a fingerprint.
                    foreach (ArchPieceSpec s in specs)
                    {
                        foreach (char ch in s.Prefab)
                        {
                            // Each char is mixed as one 16 bit value, not as encoded bytes.
                            h = (h ^ ch) * 16777619u;
                        }

                        // Negative values wrap when cast: -1 mixes as 0xFFFFFFFF, still
                        // deterministic.
                        h = (h ^ (uint)s.SizeX) * 16777619u;
                        h = (h ^ (uint)s.SizeY) * 16777619u;
                        h = (h ^ (uint)s.SizeZ) * 16777619u;
                        h = (h ^ (byte)s.Role) * 16777619u;
                        h = (h ^ (uint)s.PivotX) * 16777619u;
                        h = (h ^ (uint)s.PivotY) * 16777619u;
                        h = (h ^ (uint)s.PivotZ) * 16777619u;
                        h = (h ^ (uint)s.YawOffset) * 16777619u;
                        h = (h ^ (uint)s.Pitch) * 16777619u;
                        h = (h ^ (uint)s.RiseQ) * 16777619u;
                        foreach (ArchCost c in s.Costs)
                        {
                            foreach (char ch in c.Item)
                            {
                                h = (h ^ ch) * 16777619u;
                            }

                            h = (h ^ (uint)c.Amount) * 16777619u;
                        }
                    }

                    // Eight hex digits, zero padded, lower case, independent of the current
                    // culture.
                    return h.ToString("x8", CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
