using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of <see cref="ArchGenerator.Generate"/>: a blueprint, or a typed
    /// failure naming what is missing. Failures are returned, not thrown.
    /// </summary>
    public sealed class ArchGenResult
    {
        public ArchBlueprint Blueprint;
        public ArchFailure Failure;
        public string Detail = "";
        /// <summary>
        /// Ok depends only on Blueprint being set.
        /// </summary>
        public bool Ok => Blueprint != null;

        /// <summary>The (role, family) of the first missing pick.</summary>
        public ArchRole MissingRole;

        public ArchFamily MissingFamily;

        /// <summary>
        /// Role and family default to Floor and Wood when a failure names no missing pick.
        /// </summary>
        public static ArchGenResult Fail(ArchFailure failure, string detail, ArchRole role = ArchRole.Floor, ArchFamily family = ArchFamily.Wood) =>
            new ArchGenResult { Failure = failure, Detail = detail, MissingRole = role, MissingFamily = family };
    }

    /// <summary>
    /// The standing-structure generator. The host supplies the piece catalog and
    /// the terrain; this normalizes the spec and hands it to the builder.
    /// </summary>
    public static class ArchGenerator
    {
        /// <summary>Small-build limit on the number of pieces.</summary>
        public const int MaximumPieces = 420;

        /// <summary>Small-build limit: footprint side in cells.</summary>
        public const int MaximumCells = 12;

        /// <summary>A floor this flat is flat; only real slopes step.</summary>
        public const int FlatToleranceQ = 1;

        /// <summary>The biggest bearable relief.</summary>
        public const int MaximumReliefQ = 24;

        public const int MinimumCells = 1;

        /// <summary>
        /// Validation: every dimension clamps into range before anything else.
        /// An invalid value is never rejected - the spec snaps to the nearest
        /// bound and generation proceeds.
        /// </summary>
        public static ArchSpec Normalize(ArchSpec input)
        {
            // Works on a clone so the caller's spec is left as given.
            ArchSpec spec = input.Clone();
            spec.Axis = Math.Max(MinimumCells, Math.Min(MaximumCells, spec.Axis));
            spec.Cross = Math.Max(MinimumCells, Math.Min(MaximumCells, spec.Cross));
            // Any pitch other than 45 becomes 26.
            spec.Pitch = spec.Pitch == 45 ? 45 : 26;
            if (spec.Kind == ArchKind.Tower)
            {
                // Towers keep 2 or 3 levels and a rectangular footprint, and every other kind gets
                // one level.
                spec.Levels = Math.Max(2, Math.Min(3, spec.Levels));
                spec.Shape = ArchShape.Rect;
            }
            else if (spec.Kind == ArchKind.SmallHouse || spec.Kind == ArchKind.Hall || spec.Kind == ArchKind.Workshop || spec.Kind == ArchKind.Storehouse)
            {
                spec.Levels = 1;
            }
            else
            {
                spec.Levels = 1;
            }

            if (spec.Kind == ArchKind.Fence || spec.Kind == ArchKind.Path || spec.Kind == ArchKind.Dock || spec.Kind == ArchKind.Shelter)
            {
                spec.Shape = ArchShape.Rect;
            }

            if (spec.Kind == ArchKind.Storehouse || spec.Kind == ArchKind.Workshop || spec.Kind == ArchKind.Hall)
            {
                if (spec.Shape != ArchShape.Rect)
                {
                    spec.Shape = ArchShape.Rect;
                }
            }

            // Axis runs along X. An "oblong shed 4 wide 3 deep" is Axis=3,
            // Cross=4 - swap so the long way is X, and rotate the named entrance
            // edge with it rather than silently changing the doorway.
            if (spec.Cross > spec.Axis && spec.Shape == ArchShape.Rect && spec.Kind != ArchKind.Path && spec.Kind != ArchKind.Dock && spec.Kind != ArchKind.Fence)
            {
                int swap = spec.Axis;
                spec.Axis = spec.Cross;
                spec.Cross = swap;
                spec.Entrance = ArchGrid.Rotate(spec.Entrance, 1);
            }

            // Non-rectangular shapes need a wing of at least one cell and a body
            // longer than it is deep; rectangles have no wing.
            if (spec.Shape != ArchShape.Rect)
            {
                // For example, an L with Axis 3, Cross 4 and Wing 0 becomes Cross 4, Wing 1, Axis
                // 5.
                spec.Cross = Math.Max(2, spec.Cross);
                spec.Wing = Math.Max(1, spec.Wing);
                spec.Axis = Math.Max(spec.Axis, spec.Cross + 1);

                // A T's arms must be of equal length (axis - cross even) so the
                // wing meets the body centred.
                if (spec.Shape == ArchShape.T && (spec.Axis - spec.Cross) % 2 != 0) spec.Axis++;

                // A hip closes the wing's diagonal(s); a gable there is ragged.
                spec.Roof = ArchRoofMode.Hip;
                // The growth above can pass the maximum, so Axis is clamped again and Wing is
                // capped at MaximumCells minus Cross.
                spec.Axis = Math.Min(spec.Axis, MaximumCells);
                spec.Wing = Math.Min(spec.Wing, MaximumCells - spec.Cross);
                if (spec.Wing < MinimumCells) spec.Wing = MinimumCells;
            }
            else
            {
                spec.Wing = 0;
            }

            // Towers take a hip in place of a gable or shed. Flat survives only for towers and
            // shelters.
            if (spec.Kind == ArchKind.Tower && spec.Roof == ArchRoofMode.Gable) spec.Roof = ArchRoofMode.Hip;
            if (spec.Kind == ArchKind.Tower && spec.Roof == ArchRoofMode.Shed) spec.Roof = ArchRoofMode.Hip;

            // Shed roofs are built as gables.
            if (spec.Roof == ArchRoofMode.Shed) spec.Roof = ArchRoofMode.Gable;
            // Any other kind asking for a flat roof gets a gable.
            if (spec.Kind != ArchKind.Shelter && spec.Kind != ArchKind.Tower && spec.Roof == ArchRoofMode.None)
            {
                spec.Roof = ArchRoofMode.Gable;
            }

            // This runs last because the style rule reads the final kind, shape, roof and levels.
            NormalizeStyle(spec);
            return spec;
        }

        /// <summary>
        /// The Nordic style applies only to single-level, rectangular, gabled
        /// houses and halls; anything else falls back to plain.
        /// </summary>
        private static void NormalizeStyle(ArchSpec spec)
        {
            if (spec.Style != ArchStyle.Nordic)
            {
                return;
            }

            bool ok = (spec.Kind == ArchKind.SmallHouse || spec.Kind == ArchKind.Hall)
                      && spec.Shape == ArchShape.Rect && spec.Roof == ArchRoofMode.Gable && spec.Levels == 1;
            if (!ok)
            {
                spec.Style = ArchStyle.Plain;
                return;
            }

            // Nordic depth is odd and at least 3, so 2 and 4 become 3 and 12 becomes 11. Axis then
            // reaches at least max(3, Cross), capped at MaximumCells.
            if (spec.Cross < 3)
            {
                spec.Cross = 3;
            }
            else if (spec.Cross % 2 == 0)
            {
                spec.Cross--;
            }

            spec.Axis = Math.Min(MaximumCells, Math.Max(spec.Axis, Math.Max(3, spec.Cross)));
        }

        public static void CellsOf(ArchSpec spec, out int cellsX, out int cellsZ)
        {
            cellsX = spec.Axis;
            // Depth in Z includes the wing for non-rectangular shapes, so Cross 4 with Wing 2
            // gives 6 cells.
            cellsZ = spec.Shape == ArchShape.Rect ? spec.Cross : spec.Cross + spec.Wing;
        }

        /// <summary>
        /// Generate from a normalized spec using the catalog and terrain sources.
        /// Failures are typed and returned.
        /// </summary>
        public static ArchGenResult Generate(ArchSpec input, IArchPieceCatalog catalog, IArchTerrain terrain)
        {
            // Null arguments are returned as an InvalidSpec failure rather than thrown.
            if (input == null || catalog == null || terrain == null)
            {
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "missing input");
            }

            ArchSpec spec = Normalize(input);
            // This is checked after Normalize, which passes an undefined kind through with one
            // level.
            if (!Enum.IsDefined(typeof(ArchKind), spec.Kind))
            {
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "kind");
            }

            var builder = new ArchBuilder(spec, catalog, terrain);
            return builder.Run();
        }
    }
}
