/*
 * Keeps, per companion, what it has learned about approaching chests, fires and smelters: a cached
 * standing point for each target and a backoff that pauses targets it failed to reach. Walk
 * resolves the stand point through StandFor, which probes with WorkStandChooser using StandOk,
 * Sighted and PathOk, with a keep-off radius from Measure. Walk then feeds the distance to that
 * point into a progress tracker, whose verdict becomes arrival, a single sidestep or giving up.
 * Giving up records an unreachable failure in the backoff, marks the point as tried and ends the
 * session, so the next Walk starts afresh. The collider buffers and the sight mask are static and
 * shared by every book.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // One per companion (weakly keyed with the work body): per distinct target, the standing point and
    // the failure a fruitless walk to it adds; the pick excludes points already given up on.
    internal sealed class WorkApproachBook
    {
        /// <summary>
        /// A weak table, so a book lives only as long as its companion body is reachable and needs
        /// no explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<CompanionHumanoid, WorkApproachBook> Books =
            new ConditionalWeakTable<CompanionHumanoid, WorkApproachBook>();

        /// <summary>
        /// Zero means not yet computed. Sighted fills it on first use.
        /// </summary>
        private static int sightMask;
        private readonly CompanionHumanoid body;
        /// <summary>
        /// Key of the target the running session belongs to. It is reset to default after a
        /// give-up, so the next Walk always opens a new session.
        /// </summary>
        private WorkTargetKey session;
        /// <summary>
        /// True until StandFor first runs in a session. It forces the one path re-check of a cached
        /// point.
        /// </summary>
        private bool sessionFresh;
        /// <summary>
        /// Makes the sidestep pick and its log happen once per stall. Later Sidestep verdicts reuse
        /// sidestepPoint and sidestepNote.
        /// </summary>
        private bool sidestepAnnounced;
        private bool haveSidestep;
        private Vector3 sidestepPoint;
        private readonly WorkTargetBackoff backoff = new WorkTargetBackoff();
        private readonly Dictionary<WorkTargetKey, Stand> stands = new Dictionary<WorkTargetKey, Stand>();
        /// <summary>
        /// Placeholder only: progressStall starts at -1, so the first Walk replaces this with a
        /// tracker built from the configured stall time.
        /// </summary>
        private WorkApproachProgress progress = new WorkApproachProgress(7.0);
        private string sidestepNote = "";
        /// <summary>
        /// A negative value means no session is running. Walk treats it as a request to start one.
        /// </summary>
        private double progressStall = -1.0;

        private WorkApproachBook(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal static WorkApproachBook For(CompanionHumanoid body)
        {
            if (Books.TryGetValue(body, out WorkApproachBook book)) return book;
            book = new WorkApproachBook(body);
            Books.Add(body, book);
            return book;
        }

        /// <summary>
        /// The key is built from the ZDOID's user and id parts, so keys are equal exactly when both
        /// parts match.
        /// </summary>
        internal static WorkTargetKey KeyOf(ZDOID id) => new WorkTargetKey(id.UserID, id.ID);

        // True while the target is skipped.
        internal static bool TargetSkipped(CompanionHumanoid body, ZDOID id)
            => For(body).backoff.Skipped(KeyOf(id), Time.timeAsDouble);

        internal bool Skipped(ZDOID id)
            => backoff.Skipped(KeyOf(id), Time.timeAsDouble);

        // The walk did not reach the target.
        internal static double NoteUnreachable(CompanionHumanoid body, ZDOID id)
            => For(body).backoff.Unreachable(KeyOf(id), Time.timeAsDouble);

        // Reaching the target clears its pause.
        internal static void NoteReached(CompanionHumanoid body, ZDOID id)
            => For(body).backoff.Succeeded(KeyOf(id));

        // Seconds until the target is trusted again (0 when it is not skipped).
        internal double RemainingSeconds(ZDOID id)
            => backoff.RemainingSeconds(KeyOf(id), Time.timeAsDouble);

        internal void NoteInUse(ZDOID id)
        {
            // InUse returns the pause it applied. Only a positive pause is logged.
            double paused = backoff.InUse(KeyOf(id), Time.timeAsDouble);
            if (paused > 0.0) CompanionDiagnostics.Record(body, "work-approach",
                "chest in use: skipped " + paused.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s");
        }

        // The walk's view of the target: the destination (a free standing point next to it, or the target
        // itself when there is none / when the loop must not replan) and its stop.
        // Off by setting: the old clamp, the old destination, no clock, no replanning.
        internal WorkApproachVerdict Walk(in WorkTarget t, bool enforce,
            out Vector3 destination, out float stop, out string note)
        {
            // The defaults are the legacy walk: the target centre and its legacy stop. They are
            // returned unchanged when the key is invalid or stand points are off.
            destination = t.Position;
            stop = t.LegacyStop;
            note = "";
            WorkTargetKey key = KeyOf(t.Id);
            if (!key.IsValid || !WorkApproachSettings.StandPoints) return WorkApproachVerdict.Walk;
            double now = Time.timeAsDouble;
            // A new session opens when the target changes or after a give-up. The stall time is
            // read here once per session, so a config change applies from the next session.
            if (!key.Equals(session) || progressStall < 0.0)
            {
                session = key;
                sessionFresh = true;
                sidestepAnnounced = haveSidestep = false;
                progressStall = WorkApproachSettings.StallSeconds;
                progress = new WorkApproachProgress(progressStall);
            }
            Stand stand = StandFor(in t, key, now);
            Vector3 stood = stand.Found ? stand.Point : t.Position;
            float walkStop = stand.Found ? stand.Stop : t.LegacyStop;
            destination = stood;
            stop = walkStop;
            // Without enforce the caller still gets the stand point, but no progress clock runs,
            // so no sidestep or give-up can happen.
            if (!enforce) return WorkApproachVerdict.Walk;
            // Progress is measured to the stand point, or to the target when none was found, not
            // to the target centre.
            float distance = Vector3.Distance(body.transform.position, stood);
            WorkApproachVerdict verdict = progress.Update(distance, walkStop, now);
            switch (verdict)
            {
                case WorkApproachVerdict.Arrived:
                    if (backoff.Failures(key) > 0) CompanionDiagnostics.Record(body, "work-approach",
                        Label(t.Kind) + " reached after earlier failures: the pause is cleared");
                    backoff.Succeeded(key);
                    // Arrival empties the given-up list, so points abandoned earlier become
                    // eligible again on the next probe.
                    stand.Tried.Clear();
                    sidestepAnnounced = haveSidestep = false;
                    return verdict;
                case WorkApproachVerdict.Sidestep:
                    if (!sidestepAnnounced)
                    {
                        sidestepAnnounced = true;
                        // Only one side point is picked per stall. If none is free, the
                        // destination stays the stand point and only the note changes.
                        haveSidestep = PickSidestep(stood, out sidestepPoint);
                        sidestepNote = Say("sidestep", t.Kind, 0.0);
                        CompanionDiagnostics.RecordDecision(body, "work-approach",
                            Label(t.Kind) + " no progress toward " + (stand.Found ? "the stand point" : "the target")
                            + " (distance " + distance.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                            + " m, " + progressStall.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s): one sidestep"
                            + (haveSidestep ? " to " + sidestepPoint.ToString("F1") : " (no free point to the side)"));
                    }
                    note = sidestepNote;
                    // A tight 0.4 m stop so the companion actually reaches the side point before
                    // heading on.
                    if (haveSidestep) { destination = sidestepPoint; stop = 0.4f; }
                    return verdict;
                case WorkApproachVerdict.GiveUp:
                    double pause = backoff.Unreachable(key, now);
                    if (stand.Found)
                    {
                        // The list holds at most 6 spots, the same limit passed to the chooser.
                        // The seventh give-up clears it before adding the current point.
                        if (stand.Tried.Count >= 6) stand.Tried.Clear();
                        stand.Tried.Add(new ApproachSpot(stand.Point.x, stand.Point.z, stand.Radius));
                    }
                    // Expiring the cache makes the next StandFor probe again, now excluding the
                    // point just given up.
                    stand.Until = 0.0;
                    note = Say("giveup", t.Kind, pause);
                    // A failing status report is swallowed so the session reset below still runs.
                    try { CompanionStatusReporter.Note(body, ActivityHintKind.BlockedPath, note); } catch (Exception) { }
                    CompanionDiagnostics.RecordDecision(body, "work-approach",
                        Label(t.Kind) + (progress.Sidestepped
                            ? " given up: a sidestep did not help"
                            : " given up: the NPC stands at the point and cannot work from it")
                        + ", skipped " + pause.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + " s (failure " + backoff.Failures(key).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    // Ends the session: with progressStall at -1, the next Walk for any target
                    // builds a fresh progress tracker.
                    session = default(WorkTargetKey);
                    progressStall = -1.0;
                    sidestepAnnounced = haveSidestep = false;
                    return verdict;
                default:
                    // Any other verdict re-arms the sidestep announcement, so a later stall picks
                    // and logs a new side point.
                    sidestepAnnounced = false;
                    return verdict;
            }
        }

        // True when a stand point exists and the way from here to it is on the navigation mesh.
        internal bool StandReachable(in WorkTarget t)
        {
            WorkTargetKey key = KeyOf(t.Id);
            if (!key.IsValid || !WorkApproachSettings.StandPoints) return false;
            // This may probe and cache a new stand point, and it consumes sessionFresh like a walk
            // would.
            Stand stand = StandFor(in t, key, Time.timeAsDouble);
            return stand.Found && PathOk(body.transform.position, stand.Point);
        }

        // The stand point for the current target: probed once and kept per distinct placement (refreshed
        // after 5 minutes or when the target moves), its path re-checked on the first walk of a session,
        // re-picked when that fails, and excluding the points already given up on this target.
        private Stand StandFor(in WorkTarget t, WorkTargetKey key, double now)
        {
            Stand stand;
            stands.TryGetValue(key, out stand);
            Vector3 here = body.transform.position;
            // A cache hit needs an unexpired entry and a target that has moved less than 0.3 m
            // (0.09 is 0.3 squared).
            if (stand != null && now < stand.Until && (stand.TargetAt - t.Position).sqrMagnitude < 0.09f)
            {
                // First walk toward a kept point: one navigation check (the point itself and the way from
                // here to it), because the navigation mesh can change between walks. Failure re-picks.
                if (!sessionFresh || !stand.Found || PathOk(here, stand.Point)) { sessionFresh = false; return stand; }
                // The path check failed, so the entry is expired and probed again below. Its Tried
                // list is kept.
                stand.Until = 0.0;
            }
            sessionFresh = false;
            if (stands.Count >= 32) PruneStands(now);
            // The existing Stand object is reused so its given-up spots survive a re-probe.
            if (stand == null) stand = new Stand();
            // Copied to a local because lambdas cannot capture an in parameter.
            WorkTarget target = t;
            Measure(in target, out float footprint, out float hazard);
            // The chooser keeps off the larger of the two radii. Example: footprint 0.8 m and fire
            // 1.5 m give 1.5 m.
            float footprintHazard = Mathf.Max(footprint, hazard);
            string trace = "";
            WorkStandPick pick = WorkStandChooser.Choose(target.Position.x, target.Position.z,
                footprintHazard, target.Reach, here.x, here.z,
                (float x, float z, out float y) => StandOk(in target, x, z, hazard, out y),
                (float x, float y, float z) => PathOk(here, new Vector3(x, y, z)), stand.Tried, 6);
            // A retry happens only when the fire radius was the one that mattered. The fire check
            // is dropped from StandOk as well.
            if (!pick.Found && hazard > footprint)
            {
                // The flame area left no room: pick again with the footprint alone.
                trace = " (flame area " + hazard.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m left no room: ignored)";
                hazard = 0f;
                pick = WorkStandChooser.Choose(target.Position.x, target.Position.z,
                    footprint, target.Reach, here.x, here.z,
                    (float x, float z, out float y) => StandOk(in target, x, z, 0f, out y),
                    (float x, float y, float z) => PathOk(here, new Vector3(x, y, z)), stand.Tried, 6);
            }
            stand.TargetAt = target.Position;
            stand.Found = pick.Found;
            // A found point is kept for 300 s. A failed probe is kept only 10 s so it is retried
            // soon.
            stand.Until = now + (pick.Found ? 300.0 : 10.0);
            if (pick.Found)
            {
                stand.Point = new Vector3(pick.X, pick.Y, pick.Z);
                stand.Stop = pick.Stop;
                stand.Radius = pick.Radius;
                CompanionDiagnostics.RecordDecision(body, "work-approach", Label(t.Kind) + " stand point " + stand.Point.ToString("F1")
                    + " at " + pick.Radius.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m, stop "
                    + pick.Stop.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                    + "; spots " + pick.Candidates + ", standable " + pick.Standable
                    + ", path queries " + pick.PathQueries + "; footprint "
                    + footprint.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m, fire "
                    + hazard.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m" + trace
                    + "; tried " + stand.Tried.Count);
            }
            else
                CompanionDiagnostics.RecordDecision(body, "work-approach", Label(t.Kind) + " no stand point: spots " + pick.Candidates
                    + ", standable " + pick.Standable + ", path queries " + pick.PathQueries + "; footprint "
                    + footprint.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m, fire "
                    + hazard.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m" + trace
                    + "; the walk goes to the target itself");
            stands[key] = stand;
            return stand;
        }

        private void PruneStands(double now)
        {
            var doomed = new List<WorkTargetKey>();
            foreach (System.Collections.Generic.KeyValuePair<WorkTargetKey, Stand> kv in stands)
                if (kv.Value.Until < now - 60.0) doomed.Add(kv.Key);
            for (int i = 0; i < doomed.Count; i++) stands.Remove(doomed[i]);
            if (stands.Count >= 32) stands.Clear();
        }

        private bool StandOk(in WorkTarget t, float x, float z, float hazard, out float y)
        {
            y = 0f;
            // The ground under the point, within reach of the target, outside the flame, in sight.
            if (!CompanionSeats.ValidApproach(new Vector3(x, t.GroundY, z), out Vector3 ground)) return false;
            // This is the 3D distance, kept within 95% of reach. Example: Reach 2.0 accepts up to
            // 1.9 m.
            if (Vector3.Distance(ground, t.Position) > t.Reach * 0.95f) return false;
            if (hazard > 0f)
            {
                Vector2 p = new Vector2(ground.x - t.Position.x, ground.z - t.Position.z);
                // The fire check is horizontal only: points within the hazard radius of the target
                // centre are rejected.
                if (p.magnitude <= hazard) return false;
            }
            // A negative SightUp turns the sight check off.
            if (t.SightUp >= 0f && !Sighted(ground, in t)) return false;
            y = ground.y;
            return true;
        }

        // Sighted when the line from eye height to the target hits nothing solid, or hits the target itself.
        private bool Sighted(Vector3 ground, in WorkTarget t)
        {
            if (sightMask == 0) sightMask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
            // Eye height is measured above the feet and clamped to 1.0–2.2 m, with 1.6 m when
            // there is no eye transform.
            float eye = body.m_eye != null ? Mathf.Clamp(body.m_eye.position.y - body.transform.position.y, 1.0f, 2.2f) : 1.6f;
            Vector3 from = ground + Vector3.up * eye;
            Vector3 to = t.Position + Vector3.up * t.SightUp;
            if (!Physics.Linecast(from, to, out RaycastHit hit, sightMask, QueryTriggerInteraction.Ignore)) return true;
            // A hit still counts as sight when the collider belongs to the target's own hierarchy.
            // The bool casts use Unity's destroyed-object check.
            return (bool)hit.collider && (bool)t.Root && hit.collider.transform.IsChildOf(t.Root);
        }

        // The NPC's own work agent asks the question; without a CompanionAI the no-swim humanoid agent does.
        private bool PathOk(Vector3 from, Vector3 point)
        {
            // With no pathfinding instance, every point is treated as reachable.
            if (Pathfinding.instance == null) return true;
            Pathfinding.AgentType agent = PathAgent();
            // The first query checks that the point itself lies on the mesh. The second checks the
            // route from here to it.
            return Pathfinding.instance.HavePath(point, point, agent)
                && Pathfinding.instance.HavePath(from, point, agent);
        }

        private Pathfinding.AgentType PathAgent()
        {
            CompanionAI ai = body.GetComponent<CompanionAI>();
            return ai != null ? ai.WorkPathAgent : Pathfinding.AgentType.HumanoidNoSwim;
        }

        /// <summary>
        /// Static buffers shared by all books, cleared before and after each use to avoid per-call
        /// allocation.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Collider> ColliderBuffer
            = new System.Collections.Generic.List<UnityEngine.Collider>(32);
        private static readonly System.Collections.Generic.List<EffectArea> AreaBuffer
            = new System.Collections.Generic.List<EffectArea>(8);

        // The seat radius in two parts, kept apart in the trace: the target's own footprint (the farthest
        // horizontal extent of its solid colliders, chest and fire only) and, for a fire, its fire and
        // burning effect areas.
        private static void Measure(in WorkTarget t, out float footprint, out float hazard)
        {
            footprint = 0f;
            hazard = 0f;
            if (!t.Root) return;
            if (t.Kind == WorkTargetKind.Chest || t.Kind == WorkTargetKind.Fire)
            {
                ColliderBuffer.Clear();
                // Inactive colliders are skipped here, while the effect-area search below includes
                // inactive ones.
                t.Root.GetComponentsInChildren(false, ColliderBuffer);
                int colliderCount = 0;
                for (int i = 0; i < ColliderBuffer.Count; i++)
                {
                    UnityEngine.Collider collider = ColliderBuffer[i];
                    if (!collider || collider.isTrigger) continue;
                    // At most 32 solid colliders are measured. Trigger colliders do not count
                    // toward that limit.
                    if (++colliderCount > 32) break;
                    Bounds b = collider.bounds;
                    float dx = Mathf.Max(Mathf.Abs(b.min.x - t.Position.x), Mathf.Abs(b.max.x - t.Position.x));
                    float dz = Mathf.Max(Mathf.Abs(b.min.z - t.Position.z), Mathf.Abs(b.max.z - t.Position.z));
                    // Each collider contributes the horizontal distance from the target centre to
                    // its farthest bounds corner. Example: bounds x from -0.6 to 0.4 and z
                    // half-extent 0.8 give dx 0.6, dz 0.8, so 1.0 m.
                    footprint = Mathf.Max(footprint, Mathf.Sqrt(dx * dx + dz * dz));
                }
                ColliderBuffer.Clear();
                // Clamped to 0.3–3 m. Smelters skip this block and keep a footprint of 0.
                footprint = Mathf.Clamp(footprint, 0.3f, 3f);
            }
            if (t.Kind != WorkTargetKind.Fire) return;
            AreaBuffer.Clear();
            t.Root.GetComponentsInChildren(true, AreaBuffer);
            for (int i = 0; i < AreaBuffer.Count; i++)
            {
                EffectArea area = AreaBuffer[i];
                // Only areas flagged Fire or Burning count.
                if (!area || (area.m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) == 0) continue;
                UnityEngine.Collider c = area.GetComponent<UnityEngine.Collider>();
                if (!c) continue;
                Vector3 s = c.transform.lossyScale;
                float radius;
                Vector3 at = c.transform.position;
                if (c is SphereCollider sphere)
                {
                    // A sphere scales by its largest axis, while a capsule below uses only its
                    // horizontal scales.
                    radius = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                    at = sphere.transform.TransformPoint(sphere.center);
                }
                else if (c is CapsuleCollider capsule)
                {
                    radius = capsule.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                    at = capsule.transform.TransformPoint(capsule.center);
                }
                else if (c is BoxCollider box)
                {
                    // Half the horizontal diagonal of the scaled box.
                    radius = 0.5f * Mathf.Sqrt(Mathf.Pow(box.size.x * s.x, 2f) + Mathf.Pow(box.size.z * s.z, 2f));
                    at = box.transform.TransformPoint(box.center);
                }
                else continue;
                // Distance from the target centre to the area centre, plus the area radius and a
                // 0.1 m margin. Example: a centre 0.5 m away with radius 1.0 gives 1.6 m.
                float d = new Vector2(at.x - t.Position.x, at.z - t.Position.z).magnitude + radius + .1f;
                if (d > hazard) hazard = d;
            }
            AreaBuffer.Clear();
            // Capped at 3 m, the same ceiling as the footprint.
            hazard = Mathf.Min(hazard, 3f);
        }

        // One sidestep attempt: a free point 1.6 m to either side of the bearing to the goal.
        private bool PickSidestep(Vector3 goal, out Vector3 point)
        {
            point = default(Vector3);
            Vector3 here = body.transform.position;
            // Tries one side first, then the mirrored side, and takes the first that is valid
            // ground with a path.
            for (int alternates = 0; alternates < 2; alternates++)
            {
                WorkApproachProgress.SidestepPoint(here.x, here.z, goal.x, goal.z, alternates == 1,
                    1.6f, out float cx, out float cz);
                if (CompanionSeats.ValidApproach(new Vector3(cx, here.y, cz), out Vector3 ground)
                    && PathOk(here, ground)) { point = ground; return true; }
            }
            return false;
        }

        private static string Label(WorkTargetKind kind)
        {
            switch (kind)
            {
                case WorkTargetKind.Chest: return "chest";
                case WorkTargetKind.Fire: return "fire";
                // The default branch labels every other kind as a smelter.
                default: return "smelter";
            }
        }

        private static string Say(string stage, WorkTargetKind kind, double seconds)
        {
            // The localized template for this stage and kind is fetched, then Format fills in the
            // seconds.
            string key = WorkApproachTexts.KeyOf(stage, kind);
            return WorkApproachTexts.Format(
                CompanionLocalization.Text(
                    key,
                    WorkApproachTexts.Template(key, false),
                    WorkApproachTexts.Template(key, true)),
                seconds);
        }

        /// <summary>
        /// One cached probe result per target. TargetAt is the target position at probe time, Until
        /// is the expiry, and Tried holds spots already given up on.
        /// </summary>
        private sealed class Stand
        {
            internal bool Found;
            internal Vector3 Point;
            internal Vector3 TargetAt;
            internal float Stop;
            internal float Radius;
            internal double Until;
            internal readonly List<ApproachSpot> Tried = new List<ApproachSpot>();
        }
    }
}
