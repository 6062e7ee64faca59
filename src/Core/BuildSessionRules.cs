using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One piece of a transport batch, in world coordinates.</summary>
    public sealed class BuildBatchPiece
    {
        public int Index;
        public string Prefab = "";
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
    }

    /// <summary>
    /// Pure session logic for one staged construction project.
    /// </summary>
    public static class BuildSessionRules
    {
        /// <summary>Default number of parts in one batch.</summary>
        public const int DefaultBatchParts = 20;
        /// <summary>spread radius in metres for any one batch</summary>
        public const float BatchRadiusMetres = 12f;

        /// <summary>
        /// Cut clamps any requested batch size into 1..24.
        /// </summary>
        private const int MaximumBatch = 24;

        /// <summary>Snapshot the confirmed placement into a new session.</summary>
        public static BuildSession Create(ArchBlueprint blueprint, ArchSiteFrame frame,
            long worldUid, long commander, string companionId, long utcTicks,
            bool campaignConsent = false, string campaignId = "")
        {
            if (blueprint == null) { throw new ArgumentNullException(nameof(blueprint)); }
            // A structure must have between 1 and MaximumPieces pieces, inclusive.
            if (blueprint.Pieces.Count == 0 || blueprint.Pieces.Count > BuildSession.MaximumPieces)
            {
                throw new ArgumentException("A structure needs 1.." + BuildSession.MaximumPieces + " pieces");
            }
            // The origin and yaw must be finite before anything is snapshotted.
            if (!BuildingPlan.FinitePosition(frame.OriginX, frame.OriginY, frame.OriginZ) ||
                !BuildingPlan.Finite(frame.YawDegrees))
            {
                throw new ArgumentException("Invalid site");
            }
            // Yaw is normalised into [0, 360): -90 becomes 270 and 450 becomes 90. The spec is
            // cloned and the cost copied below, so later blueprint edits do not change the
            // session.
            var session = new BuildSession
            {
                Id = Guid.NewGuid().ToString("N"),
                CompanionId = companionId,
                WorldUid = worldUid,
                Commander = commander,
                CreatedUtcTicks = utcTicks,
                Phase = BuildSessionPhase.Proposed,
                Spec = blueprint.Spec.Clone(),
                OriginX = frame.OriginX,
                OriginY = frame.OriginY,
                OriginZ = frame.OriginZ,
                YawDegrees = ((frame.YawDegrees % 360f) + 360f) % 360f,
                CenterXQ = blueprint.CenterXQ,
                CenterZQ = blueprint.CenterZQ,
                BlueprintId = blueprint.Id,
                CatalogFingerprint = blueprint.CatalogFingerprint,
                CampaignConsent = campaignConsent,
                CampaignId = campaignId ?? "",
                FloorTopQ = blueprint.FloorTopQ
            };
            foreach (var piece in blueprint.Pieces)
            {
                session.Pieces.Add(new BuildSessionPiece
                {
                    Prefab = piece.Prefab,
                    Role = piece.Role,
                    Stage = piece.Stage,
                    Yaw = ((piece.Yaw + (piece.Spec?.YawOffset ?? 0)) & 3),
                    X = piece.X,
                    Y = piece.Y,
                    Z = piece.Z
                });
            }
            foreach (var kv in blueprint.Cost())
            {
                session.Cost[kv.Key] = kv.Value;
            }
            return session;
        }

        /// <summary>A proposal that is not approved in 30 minutes is void.</summary>
        public static bool ProposalExpired(BuildSession s, long utcTicks) =>
            s.Phase == BuildSessionPhase.Proposed &&
            utcTicks - s.CreatedUtcTicks > TimeSpan.FromMinutes(BuildSession.ProposalMinutes).Ticks;

        /// <summary>
        /// Only an unexpired proposal can be approved. Expiry is strict, so a proposal exactly 30
        /// minutes old still passes. An expired proposal is refused but keeps its Proposed phase.
        /// </summary>
        public static bool Approve(BuildSession s, long utcTicks, out string error)
        {
            error = "";
            if (s.Phase != BuildSessionPhase.Proposed) { error = "not a proposal"; return false; }
            if (ProposalExpired(s, utcTicks)) { error = "expired"; return false; }
            s.Phase = BuildSessionPhase.Building;
            s.ApprovedUtcTicks = utcTicks;
            s.Reason = "";
            return true;
        }

        /// <summary>
        /// Material headroom: the plan cost plus ten percent of it,
        /// and at least two more of each material.
        /// </summary>
        public static Dictionary<string, int> Budget(BuildSession s)
        {
            var budget = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var kv in s.Cost)
            {
                // Integer headroom: a cost of 50 gives 55, a cost of 15 gives 17 (15/10 = 1,
                // raised to 2), and a cost of 0 gives 2.
                budget[kv.Key] = kv.Value + Math.Max(2, kv.Value / 10);
            }
            return budget;
        }

        /// <summary>
        /// Next batch: up to <paramref name="maxParts"/> pieces within
        /// <paramref name="radiusMetres"/> of the first one. Lost pieces are skipped,
        /// and finished ones too while building; verification resumes at the sweep point.
        /// </summary>
        public static List<int> NextBatch(BuildSession s,
            int maxParts = DefaultBatchParts, float radiusMetres = BatchRadiusMetres)
        {
            // Proposed, Paused, Blocked and terminal sessions get an empty batch.
            if (s.Phase != BuildSessionPhase.Building && s.Phase != BuildSessionPhase.Verifying)
            {
                return new List<int>();
            }
            return Cut(s, s.Phase == BuildSessionPhase.Verifying, maxParts, radiusMetres);
        }

        /// <summary>
        /// The next batch of unfinished pieces WITHOUT taking it, in any phase that
        /// is neither terminal nor a proposal; it neither moves the sweep cursor
        /// nor changes the phase.
        /// </summary>
        public static List<int> PeekBatch(BuildSession s,
            int maxParts = DefaultBatchParts, float radiusMetres = BatchRadiusMetres)
        {
            // Unlike NextBatch this also answers while paused or blocked, and always as if
            // building: from the start, skipping done pieces.
            return s.IsTerminal || s.Phase == BuildSessionPhase.Proposed
                ? new List<int>()
                : Cut(s, false, maxParts, radiusMetres);
        }

        /// <summary>
        /// Match a standing structure plan against the session's next batch. The
        /// batch is returned only when every part of the plan has the same prefab,
        /// lies within the tolerance on each axis and turns within half a degree
        /// of its piece; otherwise the result is empty.
        /// </summary>
        public static int[] RestoreBatch(BuildSession s, BuildingPlan plan, float toleranceMetres = 0.05f)
        {
            if (s == null || plan == null || plan.Template != BuildingTemplate.Structure ||
                plan.IsTerminal || plan.Parts.Count == 0 || s.IsTerminal ||
                s.Phase == BuildSessionPhase.Proposed)
            {
                return Array.Empty<int>();
            }
            // Paused or blocked sessions try the building cut first, then the verifying cut.
            var phases = s.Phase == BuildSessionPhase.Verifying ? new[] { true } :
                s.Phase == BuildSessionPhase.Building ? new[] { false } : new[] { false, true };
            foreach (var verifying in phases)
            {
                var indices = Cut(s, verifying, DefaultBatchParts, BatchRadiusMetres);
                // The plan must have exactly as many parts as the batch. Parts are compared slot
                // by slot, so their order must match too.
                if (indices.Count != plan.Parts.Count) { continue; }
                var matches = true;
                for (var slot = 0; slot < indices.Count && matches; slot++)
                {
                    var world = World(s, indices[slot]);
                    var part = plan.Parts[slot];
                    // Wraps the difference into 0..180. For 359 against 1: 358 becomes 178 after
                    // +540 and %360, minus 180 gives -2, so the delta is 2.
                    var yawDelta = Math.Abs(((part.Yaw - world.Yaw) % 360f + 540f) % 360f - 180f);
                    matches = part.Prefab == world.Prefab &&
                        Math.Abs(part.X - world.X) <= toleranceMetres &&
                        Math.Abs(part.Y - world.Y) <= toleranceMetres &&
                        Math.Abs(part.Z - world.Z) <= toleranceMetres &&
                        yawDelta <= 0.5;
                }
                if (matches) { return indices.ToArray(); }
            }
            return Array.Empty<int>();
        }

        // The batch selection: from the sweep point while verifying, else from the
        // start; it ends at the first piece farther than the radius from the first one.
        private static List<int> Cut(BuildSession s, bool verifying, int maxParts, float radiusMetres)
        {
            var indices = new List<int>();
            // A request of 0 or less still yields batches of one.
            maxParts = Math.Max(1, Math.Min(MaximumBatch, maxParts));
            var from = verifying ? s.SweepIndex : 0;
            ArchWorldPiece first = null;
            for (var i = from; i < s.Pieces.Count && indices.Count < maxParts; i++)
            {
                var p = s.Pieces[i];
                // While verifying, done pieces are included so they get rechecked. Lost pieces are
                // skipped in both modes.
                if (!verifying && p.Done) { continue; }
                if (p.State == BuildPieceState.Lost) { continue; }
                var world = World(s, i);
                // The radius is measured in x/z from the first kept piece. The first piece beyond
                // it ends the batch, so a batch is always a run in ascending index order.
                if (first == null) { first = world; }
                else
                {
                    var dx = world.X - first.X;
                    var dz = world.Z - first.Z;
                    if (Math.Sqrt(dx * dx + dz * dz) > radiusMetres) { break; }
                }
                indices.Add(i);
            }
            return indices;
        }

        public static ArchWorldPiece World(BuildSession s, int index)
        {
            var piece = s.Pieces[index];
            var frame = new ArchSiteFrame(s.OriginX, s.OriginY, s.OriginZ, s.YawDegrees);
            frame.ToWorld(s.CenterXQ, s.CenterZQ, piece.X, piece.Y, piece.Z, out var x, out var y, out var z);
            // lowered by the seat plan's drop for this piece
            y -= ArchSeatPlan.ForSession(s).DropOf(piece);
            return new ArchWorldPiece
            {
                Index = index,
                Prefab = piece.Prefab,
                Role = piece.Role,
                Stage = piece.Stage,
                X = x,
                Y = y,
                Z = z,
                Yaw = frame.PieceYaw(piece.Yaw)
            };
        }

        /// <summary>One transport batch for the commander, in world coordinates.</summary>
        public static List<BuildBatchPiece> Batch(BuildSession s, IList<int> indices)
        {
            var map = new List<BuildBatchPiece>();
            foreach (var index in indices)
            {
                var world = World(s, index);
                map.Add(new BuildBatchPiece
                {
                    Index = index,
                    Prefab = world.Prefab,
                    X = world.X,
                    Y = world.Y,
                    Z = world.Z,
                    Yaw = world.Yaw
                });
            }
            return map;
        }

        /// <summary>
        /// Apply one batch result, one outcome per piece; a Planned outcome leaves
        /// its piece as it was.
        /// </summary>
        public static void ApplyBatch(BuildSession s, IList<int> indices, IList<BuildPieceState> outcomes)
        {
            // Mismatched lengths throw before any piece is touched.
            if (indices.Count != outcomes.Count)
            {
                throw new ArgumentException("one outcome per piece");
            }
            for (var i = 0; i < indices.Count; i++)
            {
                var piece = s.Pieces[indices[i]];
                var outcome = outcomes[i];
                // A Planned outcome leaves its piece alone, but while verifying its index still
                // moves the sweep point.
                if (outcome == BuildPieceState.Planned) { continue; }
                // Reconfirming an already confirmed piece during verification counts as a rebuild
                // toward MaximumRebuilds.
                if (s.Phase == BuildSessionPhase.Verifying &&
                    piece.State == BuildPieceState.Confirmed && outcome == BuildPieceState.Confirmed)
                {
                    s.Rebuilds++;
                }
                piece.State = outcome;
            }
            // A batch counts only if at least one outcome is something other than Planned.
            if (outcomes.Any(o => o != BuildPieceState.Planned))
            {
                s.Batches++;
            }
            if (s.Phase == BuildSessionPhase.Verifying)
            {
                // The sweep point moves to one past the last index and never backwards. An empty
                // batch leaves it in place. This relies on indices ascending, as Cut returns them.
                s.SweepIndex = Math.Max(s.SweepIndex, indices.Count == 0
                    ? s.SweepIndex
                    : indices[indices.Count - 1] + 1);
                // Completion happens before the lost-piece check below, which skips terminal
                // sessions.
                if (s.SweepIndex >= s.Pieces.Count) { Complete(s); }
            }
            else if (s.Phase == BuildSessionPhase.Building && s.AllDone)
            {
                // Verification restarts its sweep from the first piece.
                s.Phase = BuildSessionPhase.Verifying;
                s.SweepIndex = 0;
                s.Reason = "";
            }
            // any lost piece blocks the session
            if (s.Pieces.Any(p => p.State == BuildPieceState.Lost) && !s.IsTerminal)
            {
                s.Phase = BuildSessionPhase.Blocked;
                s.Reason = "a confirmed piece is gone";
            }
        }

        public static void Complete(BuildSession s)
        {
            s.Phase = BuildSessionPhase.Completed;
            s.Reason = "";
        }

        public static void Block(BuildSession s, string reason)
        {
            // Blocking a completed or cancelled session has no effect.
            if (!s.IsTerminal)
            {
                s.Phase = BuildSessionPhase.Blocked;
                s.Reason = Clip(reason, 200);
            }
        }

        public static void Pause(BuildSession s, string reason)
        {
            // Only building or verifying sessions can pause. Proposed and blocked sessions stay as
            // they are.
            if (s.IsActive)
            {
                s.Phase = BuildSessionPhase.Paused;
                s.Reason = Clip(reason, 200);
            }
        }

        public static void Cancel(BuildSession s, string reason)
        {
            if (!s.IsTerminal)
            {
                // a terminal session stays as it is
                s.Phase = BuildSessionPhase.Cancelled;
                s.Reason = Clip(reason, 200);
            }
        }

        /// <summary>
        /// Withdraw the standing proposal.
        /// </summary>
        /// <param name="current">The session currently owning the commission.</param>
        /// <param name="reason">Reason kept on the session.</param>
        /// <returns>True only when a proposal was actually withdrawn.</returns>
        public static bool WithdrawProposal(BuildSession current, string reason)
        {
            if (current == null || current.Phase != BuildSessionPhase.Proposed) { return false; }
            // Always succeeds here, since a proposal is never terminal.
            Cancel(current, reason);
            return true;
        }

        /// <summary>Resume is possible after a pause or a fixable block, never after cancel.</summary>
        public static bool Resume(BuildSession s)
        {
            if (s.Phase != BuildSessionPhase.Paused && s.Phase != BuildSessionPhase.Blocked) { return false; }
            // Going past the rebuild limit makes a session unresumable.
            if (s.Rebuilds > BuildSession.MaximumRebuilds) { return false; }
            foreach (var p in s.Pieces)
            {
                // Lost pieces go back to Planned so they are placed again.
                if (p.State == BuildPieceState.Lost)
                {
                    p.State = BuildPieceState.Planned;
                }
            }
            // Every resume returns to building with the sweep restarting at zero, even one paused
            // while verifying.
            s.Phase = BuildSessionPhase.Building;
            s.Reason = "";
            s.SweepIndex = 0;
            return true;
        }

        /// <summary>
        /// Null gives an empty string. Longer text is cut to its first max characters.
        /// </summary>
        public static string Clip(string text, int max) =>
            text == null ? "" : (text.Length <= max ? text : text.Substring(0, max));
    }
}
