using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Structure care: which pieces the companion may repair, how far she walks to them, and the shape of one
    // repair round.

    /// <summary>One damaged piece as care sees it.</summary>
    public sealed class StructureCareItem
    {
        public StructureRole Role;
        public StructureMaterial Material;
        public float Support;
        public float MinSupport;
        public float MaxSupport;
        public int Dependents;
        public bool Grounded;
        public bool RainExposed;
        public float Distance;
        public StructureCareSource Source;
        public string Id = "";
        public string Prefab = "";
        /// <summary>
        /// The defaults describe a full-health piece that is present and removable.
        /// </summary>
        public float HealthRatio = 1f;
        public bool Present = true;
        public bool CanBeRemoved = true;
    }

    /// <summary>Where the companion is allowed to repair.</summary>
    public static class StructureCareScope
    {
        /// <summary>Which of the base's pieces care may touch (CH6): a piece registered as the companion's own,
        /// or a piece the Commander built inside the base.</summary>
        public static bool Admit(bool registered, bool commanderBuilt, bool insideBase)
        {
            // A registered piece is admitted anywhere, a Commander-built piece only inside the
            // base, and any other piece never.
            return registered || (commanderBuilt && insideBase);
        }

        /// <summary>Registered pieces are the companion's own; every other piece is the Commander's (CH10).</summary>
        public static StructureCareSource SourceOf(bool registered)
        {
            return registered ? StructureCareSource.Own : StructureCareSource.Commander;
        }
    }

    /// <summary>CH5. A piece inside reach is taken where she stands; a walk to a piece farther away is only made
    /// while she guards the base, and only within the leash of the post.</summary>
    public static class StructureCareWalk
    {
        /// <summary>Repair with a hammer has roughly a three metre reach; the approach is planned to stop just
        /// inside it rather than on the piece.</summary>
        public const float Reach = 3.0f;
        /// <summary>
        /// The approach stops this far short of full reach: 2.2 m from the piece with the default
        /// reach.
        /// </summary>
        public const float StandMargin = 0.8f;

        /// <summary>How far from the post a piece may be for her to walk to it.</summary>
        public const float Leash = 24.0f;

        /// <summary>Repair when the piece is in reach, walk when she guards the base and the piece is within the
        /// leash, otherwise hold.</summary>
        public static StructureCareMove Decide(bool guardingBase, float pieceToCompanion, float pieceToPost,
            float reach = Reach, float leash = Leash)
        {
            // An unreadable or negative distance is neither an arrival nor a walk.
            if (float.IsNaN(pieceToCompanion) || float.IsInfinity(pieceToCompanion) || pieceToCompanion < 0f)
                return StructureCareMove.Hold;
            // Within reach she repairs even when she is not guarding the base.
            if (pieceToCompanion <= reach)
                return StructureCareMove.Repair;
            // The leash only applies to a walk - a piece already inside reach is taken wherever she stands (CH5).
            if (!guardingBase || float.IsNaN(pieceToPost) || pieceToPost < 0f || pieceToPost > leash)
                return StructureCareMove.Hold;
            // An infinite distance to the post exceeds the leash, so only a finite distance up to
            // the leash (24 m by default) leads here.
            return StructureCareMove.Walk;
        }

        /// <summary>A point a short way off the piece, on the companion's side of it, for the arrival phase of
        /// the walk. Where she is already close enough this is where she is - the walk then simply
        /// arrives.</summary>
        public static void StandPoint(float fromX, float fromZ, float pieceX, float pieceZ, float reach,
            out float x, out float z)
        {
            float dx = fromX - pieceX;
            float dz = fromZ - pieceZ;
            float d = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // With the default reach of 3 the stand-off is 2.2 m, and it never drops below 0.5 m.
            float standOff = System.Math.Max(0.5f, reach - StandMargin);
            // Because standOff is at least 0.5, this also covers a companion standing on the piece
            // and keeps dx / d from dividing by zero.
            if (d <= standOff || d < 0.0001f)
            {
                x = fromX;
                z = fromZ;
                return;
            }
            // Example: with the companion 5 m east of the piece and a reach of 3, the point is 2.2
            // m east of the piece.
            x = pieceX + dx / d * standOff;
            z = pieceZ + dz / d * standOff;
        }
    }

    public sealed class StructureCareOptions
    {
        /// <summary>Whether the structure-care round has been granted (CH4).</summary>
        public bool PermissionGranted;

        /// <summary>Whether the companion has the in-game Hammer.</summary>
        public bool HaveHammer;

        /// <summary>Whether the area is dangerous (CH7).</summary>
        public bool Danger;

        /// <summary>How far she may reach to a piece: the hammer's own range.</summary>
        public float MaxReach = StructureCareWalk.Reach;

        /// <summary>CH7: the maximum number of pieces one round works on, and the stamina set aside for
        /// repairs.</summary>
        public int MaximumPerRound = 8;
        /// <summary>
        /// The default int.MaxValue sets no stamina limit.
        /// </summary>
        public int StaminaForRepairs = int.MaxValue;

        public float SafetyMargin = 1.3f;

        /// <summary>The health ratio under which a piece counts as damaged (CH1).</summary>
        public float DamageThreshold = 0.999f;

        /// <summary>How far a round may walk; unlimited by default.</summary>
        public float MaxWalk = float.MaxValue;
    }

    /// <summary>One piece the round is going to repair, in priority order.</summary>
    public sealed class StructureCareStep
    {
        public StructureCareItem Item = new StructureCareItem();
        public int Rank;
        public bool NeedsWalk;
        public string Reason = "";
    }

    /// <summary>What one structure-care round will do, or why it will not (CH1-CH7).</summary>
    public sealed class StructureCarePlan
    {
        public StructureCareRefusal Refusal;
        public readonly List<StructureCareStep> Steps = new List<StructureCareStep>();

        /// <summary>Damaged pieces found, those left out of the round, and of the damaged ones how many are of
        /// weak structural material and how many are exposed to rain (CH2/CH3).</summary>
        public int Damaged;
        public int Skipped;
        public int WeakStructural;
        public int RotExposed;

        /// <summary>True when the budget cut the round short of everything damaged (CH7) - the plan shows that,
        /// so a partial round is never mistaken for a finished one.</summary>
        public bool BudgetCut;
        public int OutOfReach;
        public int CommanderPieces;

        /// <summary>
        /// A plan with no refusal but no steps is not ready.
        /// </summary>
        public bool Ready { get { return Refusal == StructureCareRefusal.None && Steps.Count > 0; } }
    }
}
