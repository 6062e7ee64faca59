using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Tunable numbers for the ship passenger feature.
    ///
    /// These are deliberately kept in one place: boarding and disembarking a
    /// moving ship in Valheim is physically brittle, so every threshold must
    /// be reviewable and adjustable from a single file.
    /// </summary>
    public static class ShipPassengerRules
    {
        /// <summary>True when the value is a real, finite number.  Every entry
        /// point that receives world-derived floats checks this first: a NaN or
        /// infinity in this feature leads straight into bad positions on a moving
        /// deck, so it is refused instead of defaulted.</summary>
        public static bool Finite(float value)
        {
            // Every comparison with NaN is false, so without this check a NaN could silently take
            // whichever branch the false side leads to. Example: NaN < RoughShipSpeed is false,
            // which would pick the rough margin.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Horizontal distance (m) within which boarding may start.
        /// </summary>
        public const float BoardStartDistance = 14f;

        /// <summary>
        /// Horizontal distance (m) beyond which an attempt already in progress
        /// is given up on.  Larger than BoardStartDistance so a companion that
        /// drifts a little while committed does not bounce between two states.
        /// </summary>
        public const float BoardAbandonDistance = 24f;

        /// <summary>
        /// Maximum ship speed (m/s) at which a new attempt may begin.
        /// </summary>
        public const float BoardStartSpeed = 1.2f;

        /// <summary>
        /// Maximum ship speed (m/s) tolerated while already boarding.  It sits
        /// above the BoardStartSpeed ceiling by the same hysteresis as distance:
        /// an attempt that was allowed to begin must be able to finish.
        /// </summary>
        public const float BoardContinueSpeed = 2.5f;

        /// <summary>
        /// Maximum ship speed (m/s) at which coming off the ship is still
        /// tolerated.  Wider than BoardStartSpeed.
        /// </summary>
        public const float DisembarkMaxSpeed = 2.5f;

        /// <summary>How far above the NPC's feet a deck point may lie and still
        /// be reached (m).  Beyond this the point counts as too high.</summary>
        public const float MaxStepUp = 2.2f;

        /// <summary>How far below the NPC's feet a deck point may lie and still
        /// be reached by stepping down (m).</summary>
        public const float MaxStepDown = 1.2f;

        /// <summary>Height above the NPC's feet (m) from which a committed jump
        /// is needed instead of a step.</summary>
        public const float JumpFromHeight = 0.35f;

        /// <summary>Water depth (m) that a path may cross without a climb.
        /// Ankle deep is ordinary wading; anything deeper is a climb.</summary>
        public const float MaxWadeDepth = 0.6f;

        /// <summary>Water depth (m) that an exit path may cross.  Wider than the
        /// boarding limit: companions routinely step off into knee-deep water.
        /// </summary>
        public const float ExitMaxWadeDepth = 1.2f;

        /// <summary>Drop (m) between sampled points beyond which a step off the
        /// deck becomes a jump.</summary>
        public const float ExitStepGapMeters = 0.8f;

        /// <summary>Largest gap (m) the jump that ends the exit may clear.
        /// Wider than the step gap.</summary>
        public const float ExitJumpGapMeters = 2f;

        /// <summary>How far above the deck the landing point may lie for an
        /// exit to clear the rail (m).  The navmesh point has to be steppable
        /// unassisted after the jump; beyond this the rail is in the way.
        /// </summary>
        public const float ExitLandingMaxRise = 1f;

        /// <summary>Extra length (m) a walked path may have over the straight
        /// line to the exit point, in excess of the companion's own separation
        /// from the hold the path starts at, before the judgment is "the shore
        /// cannot be reached": past this the difference is real walking around,
        /// not the hold's drift.</summary>
        public const float BridgeJumpTriggerMeters = 3f;

        /// <summary>Horizontal distance (m) of a jump aimed at the hull.  At
        /// ship speed this must be generous so the vertical lift, rather than
        /// the distance closed, is the limiting factor.</summary>
        public const float ClimbDistance = 2.6f;

        /// <summary>Horizontal gap (m) between the commander and the deck below
        /// which he counts as back on the deck.</summary>
        public const float ReachMeters = 0.9f;

        /// <summary>Height band (m) around the deck within which the commander
        /// counts as back on the deck.</summary>
        public const float ReachHeight = 1.3f;

        /// <summary>Seconds an approach to the hull may stay without getting
        /// closer before escalating.</summary>
        public const float ApproachBudgetSeconds = 18f;

        /// <summary>Seconds spent jumping and climbing before falling back to
        /// an ordinary water exit.</summary>
        public const float ClimbBudgetSeconds = 8f;

        /// <summary>Total seconds for one episode from the first climb attempt
        /// to the controlled ending.</summary>
        public const float EpisodeBudgetSeconds = 28f;

        /// <summary>Seconds within which an attempt must reduce its distance
        /// to the target by ProgressMeters.
        /// </summary>
        public const float ProgressSeconds = 3f;

        /// <summary>Metres of closure within ProgressSeconds that counts as
        /// progress.</summary>
        public const float ProgressMeters = 0.6f;

        /// <summary>Maximum jumps toward the deck within one climb episode.</summary>
        public const int MaxJumps = 3;

        /// <summary>Seconds a companion needs after landing before repeating.</summary>
        public const float JumpIntervalSeconds = 1.4f;

        /// <summary>Seconds without a fresh sample before the sample is held to
        /// be stale and the attempt fails safe.</summary>
        public const float StaleSeconds = 1.5f;

        /// <summary>Failed boarding or disembark attempts inside
        /// FailureWindowSeconds before the commander stops trying for a while.
        /// </summary>
        public const int MaxFailuresPerWindow = 2;

        /// <summary>Window (s) in which failures count toward the cooldown.</summary>
        public const float FailureWindowSeconds = 120f;

        /// <summary>Cooldown (s) after exceeding MaxFailuresPerWindow.</summary>
        public const float FailureCooldownSeconds = 60f;

        /// <summary>Cooldown (s) after a danger interruption before the next
        /// attempt is tried, so a companion that was chased off does not run
        /// straight back into the fight.</summary>
        public const float DangerCooldownSeconds = 8f;

        /// <summary>Seconds to pause after a failed retry before trying
        /// again.</summary>
        public const float RetryPauseSeconds = 10f;

        /// <summary>Minimum seconds between repeated reports of the same
        /// reason, so chat is not flooded while the commander waits.
        /// </summary>
        public const float AnnounceRepeatSeconds = 30f;

        /// <summary>Distance (m) at which the commander is considered arrived
        /// at the middle of the deck while holding still.</summary>
        public const float HoldArriveMeters = 0.4f;

        /// <summary>Distance (m) the deck must drift before a held commander
        /// settles again.  Wider than HoldArriveMeters: a companion that
        /// corrects to the slightest drift while arrived visibly jitters around
        /// the middle.</summary>
        public const float HoldResumeMeters = 0.9f;

        /// <summary>Seconds the commander must be out of fixed-attachment mode
        /// before the walk back down the deck is abandoned, so the brief
        /// detachment around a landing is not mistaken for a completed exit.
        /// </summary>
        public const float LeftShipConfirmSeconds = 1.2f;

        /// <summary>
        /// How long (s) a companion waits above the deck before reporting why
        /// it has not gone down yet.  Other systems hold the NPC still for
        /// seconds at a time, and the final condition may need a tick or two
        /// to form, so the report must not fire on a single first frame.
        /// </summary>
        public const float WaitReportSeconds = 20f;

        /// <summary>Seconds one attempt to come off the deck may take on foot
        /// before it counts as a failure.</summary>
        public const float DisembarkBudgetSeconds = 15f;

        /// <summary>How far (m) a walked path may leave the ship and still
        /// count as following it.</summary>
        public const float DisembarkReachMeters = 30f;

        /// <summary>How long (s) the commander must hold a confirmed fall
        /// before the overboard handling engages.</summary>
        public const float OverboardConfirmSeconds = 1f;

        /// <summary>How many times one fall may be walked back down before
        /// giving up on the deck and leaving the ship by swimming.</summary>
        public const int MaxDisembarkAttempts = 2;

        /// <summary>Spacing (m) of the deck sampling grid.</summary>
        public const float GridStep = 1f;

        /// <summary>Maximum grid points examined per scan.  Bounds the cost of
        /// a ray cast stage per attempt.</summary>
        public const int MaxDeckSamples = 256;

        /// <summary>Closest a companion's jump landing may be placed to the
        /// nearest edge of the mid-deck hull surface.</summary>
        public const float EdgeMarginMeters = 0.6f;

        /// <summary>Height above a deck point (m) that must be clear of any
        /// ship collider for the point to count as walkable interior.  Rails,
        /// mast base and a half-room wall all stick up into interior samples.
        /// </summary>
        public const float MastClearanceMeters = 0.6f;

        /// <summary>Clearance (m) for the helm.  Taller than the rest.</summary>
        public const float HelmClearanceMeters = 1.1f;

        /// <summary>Clearance (m) for the commander's own spot.</summary>
        public const float CommanderClearanceMeters = 0.9f;

        /// <summary>Clearance (m) for the deck just behind the mast and the
        /// steering.  Only enough to clear the rope pile a boat wraps around
        /// the mounting point.</summary>
        public const float CargoClearanceMeters = 0.3f;

        /// <summary>Metres behind the mast the commander stands.</summary>
        public const float FollowBackMeters = 1.75f;

        /// <summary>Metres to the player's starboard side the commander
        /// stands, so the companion trails rather than blocks.</summary>
        public const float FollowSideMeters = 1f;

        /// <summary>Minimum cosine between deck normal and world up for a
        /// sampled surface to count as a walkable deck.  Rails, the stern
        /// uprights and the mast all fail this.</summary>
        public const float MinDeckNormalY = 0.7f;

        /// <summary>Height above the deck reference (m) the sampling ray is
        /// cast from, downward.</summary>
        public const float SampleRaiseMeters = 4f;

        /// <summary>
        /// Ship speed (m/s) from which a hold keeps the wider rough-sea edge
        /// margin.  Below it the ordinary margin applies.
        /// </summary>
        public const float RoughShipSpeed = 3f;

        /// <summary>Metres a rough-sea hold keeps off the deck edge.</summary>
        public const float RoughEdgeMarginMeters = 1.6f;

        /// <summary>Distance (m) a hold must have drifted from the middle
        /// before it walks back to it at rough-sea speed.</summary>
        public const float RoughWalkMaxMeters = 3f;

        /// <summary>Metres above a candidate standing point the contact probe
        /// starts from — high enough to clear any rail or mast base.</summary>
        public const float FootingProbeRise = 0.5f;

        /// <summary>Metres below that start the probe reaches.</summary>
        public const float FootingProbeDepth = 0.6f;

        /// <summary>
        /// Edge margin (m) for a hold on the deck at a given ship speed: the
        /// ordinary margin below RoughShipSpeed, the rough-sea margin from it
        /// on.
        /// </summary>
        public static float HoldEdgeMargin(float shipSpeed)
        {
            // Non-finite speed gets the ordinary margin. The threshold belongs to the rough side:
            // 2.9 m/s gives 0.6 m, while 3.0 m/s gives 1.6 m.
            if (!Finite(shipSpeed) || shipSpeed < RoughShipSpeed)
            {
                return EdgeMarginMeters;
            }
            return RoughEdgeMarginMeters;
        }

        /// <summary>
        /// Whether a deck hold may walk across to the middle point: always
        /// below RoughShipSpeed, and above it only once the hold has drifted
        /// more than RoughWalkMaxMeters.
        /// </summary>
        public static bool AllowStationWalk(float shipSpeed, float holdDistance)
        {
            // Any non-finite input allows the walk. At 4 m/s, a drift of 2.5 m or exactly 3 m
            // returns false, while 3.5 m returns true.
            return !Finite(shipSpeed)
                || shipSpeed < RoughShipSpeed
                || !Finite(holdDistance)
                || holdDistance > RoughWalkMaxMeters;
        }

        public static bool SpeedAllowsBoarding(float speed, bool boardingInProgress)
        {
            // Negative speed is refused like a non-finite one, so a later sign error cannot pass
            // as slow.
            if (!Finite(speed) || speed < 0) return false;
            // Both limits are inclusive. Example: 2.0 m/s refuses a new start (over 1.2) but lets
            // an attempt in progress continue (at most 2.5).
            return speed <= (boardingInProgress ? BoardContinueSpeed : BoardStartSpeed);
        }

        public static bool DistanceAllowsBoarding(float distance, bool boardingInProgress)
        {
            if (!Finite(distance) || distance < 0) return false;
            // Example: at 20 m a new attempt is refused (over 14), while one already in progress
            // carries on (at most 24). Exactly 14 m may still start.
            return distance <= (boardingInProgress ? BoardAbandonDistance : BoardStartDistance);
        }

        /// <summary>
        /// Whether a point given as a height difference above or below the NPC's
        /// feet lies within the range the companion can step or climb.
        /// </summary>
        public static bool HeightReachable(float heightAboveNpc)
        {
            // The band from -1.2 to 2.2 m is inclusive at both ends. A point 2.2 m up is reachable
            // and 2.3 m up is not.
            return Finite(heightAboveNpc)
                && heightAboveNpc <= MaxStepUp
                && heightAboveNpc >= -MaxStepDown;
        }

        public static bool NeedsJump(float heightAboveNpc)
        {
            // Exactly 0.35 m is still a step, and 0.36 m needs a jump. Points below the feet and
            // non-finite heights never need one.
            return Finite(heightAboveNpc) && heightAboveNpc > JumpFromHeight;
        }

        /// <summary>
        /// Index of the first sample along a path where the ground is unknown
        /// or too far below the water surface to wade, or -1 when the whole
        /// path is walkable.  The caller passes the ground elevation and the
        /// water elevation for each sample.  Invalid input yields 0.
        /// </summary>
        public static int FirstUnwadeablePoint(float[] groundY, float[] liquidY, int count)
        {
            return FirstUnwadeablePoint(groundY, liquidY, count, MaxWadeDepth);
        }

        /// <summary>See the three-argument overload; this one lets an exit path
        /// use its own, deeper, allowance.</summary>
        public static int FirstUnwadeablePoint(float[] groundY, float[] liquidY, int count, float maxDepth)
        {
            // Invalid input returns 0 rather than -1, so the caller sees the path as failing at
            // its very first point and never as fully walkable.
            if (!Finite(maxDepth))
            {
                return 0;
            }
            if (groundY == null || liquidY == null || count <= 0 || count > groundY.Length || count > liquidY.Length)
            {
                return 0;
            }

            for (var i = 0; i < count; i++)
            {
                // Unknown ground stops the path at this point, even when water readings exist.
                if (!Finite(groundY[i]))
                {
                    return i;
                }
                var liquid = liquidY[i];
                // A non-finite water reading means no water, and the point passes. Depth is water
                // minus ground, and equal to the limit still passes. Example: ground 10.0 and
                // water 10.7 give 0.7, which fails at 0.6 but passes the 1.2 exit allowance.
                if (Finite(liquid) && liquid - groundY[i] > maxDepth)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether the landing point of an exit lies within the jump gap and
        /// within the rise and drop a companion can manage.  Rejects NaN and
        /// infinity.
        /// </summary>
        public static bool ExitLandingFits(float riseAboveDeck, float gapMeters)
        {
            // The gap may be 0 to 2 m and the rise -1.2 to 1.0 m, all inclusive. A landing 1.1 m
            // above the deck fails however short the gap is.
            return Finite(riseAboveDeck)
                && Finite(gapMeters)
                && gapMeters >= 0f
                && gapMeters <= ExitJumpGapMeters
                && riseAboveDeck <= ExitLandingMaxRise
                && riseAboveDeck >= -MaxStepDown;
        }

        /// <summary>
        /// True when the depth is past what a companion wades.
        /// </summary>
        public static bool BeyondWade(float depth)
        {
            // Always measured against the boarding limit of 0.6 m, never the exit allowance. An
            // unknown depth is not treated as beyond wading.
            return Finite(depth) && depth > MaxWadeDepth;
        }

        /// <summary>
        /// A footprint position is deck footing only while its contact probe
        /// reports this ship's deck there with an upward normal.
        /// </summary>
        public static bool DeckFooting(bool hitThisShip, float hitNormalY)
        {
            // A normal of 0.7 allows a slope up to about 45.6 degrees from level. A hit on another
            // ship never counts, whatever its angle.
            return hitThisShip && Finite(hitNormalY) && hitNormalY >= MinDeckNormalY;
        }

        /// <summary>
        /// Whether the approach counts as dry: either the hull holds the way,
        /// or the straight line to it is wadeable.
        /// </summary>
        public static bool ApproachDry(bool heldByThisHull, bool straightLineWadeable)
        {
            // Either fact is enough alone, so a hull-held approach counts as dry even across deep
            // water.
            return heldByThisHull || straightLineWadeable;
        }

        /// <summary>
        /// Where the hull meets free space along a sampled walk:
        /// <paramref name="hullIndex"/> is the hull point at the boundary and
        /// <paramref name="freeIndex"/> the free point beside it.  An approach
        /// looks for the first hull point; an exit for the first free point
        /// after the leading run of hull points.  Returns false when the input
        /// is invalid or no such boundary exists.
        /// </summary>
        public static bool HullBoundary(bool[] hull, int count, bool exit, out int freeIndex, out int hullIndex)
        {
            // Both outs are set before any return, so they are -1 whenever the result is false.
            freeIndex = hullIndex = -1;
            if (hull == null || count <= 0 || count > hull.Length)
            {
                return false;
            }
            if (!exit)
            {
                // An approach runs from the free end towards the hull.
                for (var i = 0; i < count; i++)
                {
                    if (!hull[i])
                    {
                        continue;
                    }
                    hullIndex = i;
                    // A path that starts on the hull returns true with freeIndex -1, and callers
                    // must check for that. Example: [free, free, hull] gives hullIndex 2 and
                    // freeIndex 1.
                    freeIndex = i - 1;
                    return true;
                }
                return false;
            }
            // An exit starts on the hull: the boundary is the last hull point
            // before the first free one.
            var firstFree = 0;
            while (firstFree < count && hull[firstFree]) firstFree++;
            // Fails when the first point is already free or when the whole path is hull. Example:
            // [hull, hull, free, hull] gives hullIndex 1 and freeIndex 2, and the later hull point
            // is ignored.
            if (firstFree == 0 || firstFree >= count)
            {
                return false;
            }
            hullIndex = firstFree - 1;
            freeIndex = firstFree;
            return true;
        }

        /// <summary>
        /// Writes a walked path's hull readings into its ground and liquid
        /// arrays: hull points become dry ground at zero height, and the
        /// boundary point takes the given edge readings when they are finite.
        /// </summary>
        public static void ApplyHull(
            float[] groundY, float[] liquidY, bool[] hull, int count, bool exit,
            float edgeGroundY, float edgeLiquidY)
        {
            // Invalid input leaves all three arrays unchanged.
            if (groundY == null || liquidY == null || hull == null
                || count <= 0 || count > groundY.Length || count > liquidY.Length || count > hull.Length)
            {
                return;
            }
            int boundary = -1;
            if (!exit)
            {
                for (var i = 0; i < count; i++)
                {
                    if (hull[i]) { boundary = i; break; }
                }
            }
            else
            {
                var firstFree = 0;
                while (firstFree < count && hull[firstFree]) firstFree++;
                // If the exit path starts free, the boundary is -1 and no point gets the edge
                // readings. If the whole path is hull, the last point becomes the boundary.
                boundary = firstFree - 1;
            }
            for (var i = 0; i < count; i++)
            {
                if (!hull[i])
                {
                    continue;
                }
                if (i == boundary)
                {
                    // The edge readings are written only when the edge ground is finite. The edge
                    // water is copied as given, and NaN there means no water. With non-finite edge
                    // ground, the boundary keeps its sampled readings.
                    if (Finite(edgeGroundY))
                    {
                        groundY[i] = edgeGroundY;
                        liquidY[i] = edgeLiquidY;
                    }
                    continue;
                }
                // Finite ground with NaN water passes FirstUnwadeablePoint, so hull points never
                // stop a wade check.
                groundY[i] = 0f;
                liquidY[i] = float.NaN;
            }
        }

        /// <summary>
        /// Pure boarding verdict.  Every input is computed by the caller; the
        /// ordering here encodes safety priority: feature safety first,
        /// command intent second, commander presence third, and only then the
        /// vehicle dynamics.
        /// </summary>
        public static ShipBoardVerdict Evaluate(in ShipBoardFacts f)
        {
            // The first failing check decides the verdict. If danger is present and the ship is
            // too fast, the result is Danger. Reordering these lines changes which reason reaches
            // chat.
            if (!f.Enabled) return ShipBoardVerdict.Disabled;
            if (!f.FollowMode) return ShipBoardVerdict.NotFollow;
            if (f.Danger) return ShipBoardVerdict.Danger;
            if (f.NpcBusy) return ShipBoardVerdict.NpcBusy;
            if (f.NpcAboard) return ShipBoardVerdict.AlreadyAboard;
            if (!f.CommanderOnShip) return ShipBoardVerdict.CommanderNotOnShip;
            // Non-finite inputs are reported here, so every later check sees finite values. This
            // comes after the mode and presence checks, which is why a disabled feature with a bad
            // reading still reports Disabled.
            if (!f.ShipKnown || !Finite(f.ShipSpeed) || !Finite(f.DistanceToDeck) || !Finite(f.HeightAboveNpc))
            {
                return ShipBoardVerdict.ShipUnknown;
            }
            // Cooldown is checked before the ship dynamics, so during a cooldown the report is
            // Cooldown even when the ship is also too fast or too far.
            if (f.CooldownActive) return ShipBoardVerdict.Cooldown;
            // BoardingInProgress widens both the speed limit (1.2 to 2.5 m/s) and the distance
            // limit (14 to 24 m) for an attempt already under way.
            if (!SpeedAllowsBoarding(f.ShipSpeed, f.BoardingInProgress)) return ShipBoardVerdict.ShipTooFast;
            if (!DistanceAllowsBoarding(f.DistanceToDeck, f.BoardingInProgress)) return ShipBoardVerdict.TooFar;
            // The deck point is checked before height, so TooHigh is only reported when a point
            // exists.
            if (!f.DeckPointAvailable) return ShipBoardVerdict.NoDeckPoint;
            if (!HeightReachable(f.HeightAboveNpc)) return ShipBoardVerdict.TooHigh;
            if (!f.DryApproach) return ShipBoardVerdict.NoDryApproach;
            return ShipBoardVerdict.Board;
        }

        /// <summary>
        /// True for the verdicts that concern the ship or the chosen boarding
        /// spot — the ones reported to chat because the player would otherwise
        /// not know why nothing is happening.  The others are the ordinary
        /// "not relevant right now" reasons and would only spam.
        /// </summary>
        public static bool IsReportable(ShipBoardVerdict verdict)
        {
            // Disabled, NotFollow, Danger, NpcBusy, AlreadyAboard, CommanderNotOnShip, ShipUnknown
            // and Board are never reported, nor is any verdict added later unless it is listed
            // here.
            switch (verdict)
            {
                case ShipBoardVerdict.ShipTooFast:
                case ShipBoardVerdict.TooFar:
                case ShipBoardVerdict.NoDeckPoint:
                case ShipBoardVerdict.TooHigh:
                case ShipBoardVerdict.Cooldown:
                case ShipBoardVerdict.NoDryApproach:
                    return true;
                default:
                    return false;
            }
        }
    }
}
