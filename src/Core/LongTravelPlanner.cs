namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The long-distance walk, decided as data: no Unity or game code. One stretch at a
    /// time toward the goal, each sampled for walkability before it is chosen.
    /// </summary>
    public static class LongTravelPlanner
    {
        /// <summary>
        /// A walk needs stretches only when it is longer than one stretch plus the arrival zone.
        /// </summary>
        public static bool NeedsSegments(float distance, LongTravelSettings s)
        {
            // A NaN distance never needs stretches. With 40 m stretches and a 4 m arrival zone, a
            // 44 m walk goes in one piece and a 45 m walk is split.
            return !float.IsNaN(distance) && distance > s.SegmentMeters + s.ArrivalMeters;
        }

        /// <summary>
        /// The long way is open only when neither end lies on an interior level.
        /// </summary>
        public static bool AppliesTo(float npcY, float targetY)
        {
            return !ActiveWorldGeometry.IsInteriorLevel(npcY)
                && !ActiveWorldGeometry.IsInteriorLevel(targetY);
        }

        /// <summary>
        /// How long a stretch may take: 28 seconds plus two and a half times the walk at 3.5 m/s.
        /// </summary>
        public static double SegmentDeadlineSeconds(float length)
        {
            // A negative length counts as zero, so the floor is 28 s. A 70 m stretch gets 28 + 70
            // / 3.5 * 2.5 = 78 s.
            return 28.0 + System.Math.Max(0f, length) / 3.5f * 2.5;
        }

        /// <summary>
        /// The compatibility overload: terrain only, no avoided biome, no threat.
        /// </summary>
        public static bool StretchWalkable(float fromX, float fromZ, float fromY,
            float toX, float toZ, LongTravelSettings s, ITravelProbe probe, out bool unloaded)
        {
            TravelStretchReject reject;
            bool ok = StretchWalkable(fromX, fromZ, fromY, toX, toZ, s, probe, 0, false, null, out reject);
            // With no biome mask and no zones, only an unloaded sample is reported here. Terrain
            // rejects leave unloaded false.
            unloaded = reject == TravelStretchReject.Unloaded;
            return ok;
        }

        /// <summary>
        /// The physical walkability of a stretch: every sample along it loaded, on ground, not
        /// a hazard, not water (when water is avoided), within a step's height of the last one,
        /// outside the avoided biomes, and not through a threat zone.
        /// </summary>
        public static bool StretchWalkable(float fromX, float fromZ, float fromY,
            float toX, float toZ, LongTravelSettings s, ITravelProbe probe,
            int avoidBiomes, bool startInsideAvoided, TravelAvoidZones zones, out TravelStretchReject reject)
        {
            reject = TravelStretchReject.None;
            float hDist = ActiveWorldGeometry.DistanceXZ(fromX, fromZ, toX, toZ);
            // A stretch under 1 cm is accepted without sampling, and reject stays None.
            if (hDist < 0.01f)
            {
                return true;
            }
            // The samples sit at the quarter points. The start is never sampled, but the end
            // always is.
            const int steps = 4;
            float prevY = fromY;
            // Each sample may differ in height from the one before by runMax * 0.9 + 0.6. A 40 m
            // stretch has 10 m between samples, so 9.6 m is allowed.
            float runMax = hDist / steps;
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps;
                float x = fromX + (toX - fromX) * f;
                float z = fromZ + (toZ - fromZ) * f;
                TravelProbeSample sample = probe.Sample(x, z);
                // Unloaded is tested first so the caller can wait for the ground instead of
                // treating it as terrain.
                if (!sample.Loaded) { reject = TravelStretchReject.Unloaded; return false; }
                if (!sample.HasGround || !ActiveWorldGeometry.Finite(sample.GroundY)) { reject = TravelStretchReject.Terrain; return false; }
                if (sample.Hazard) { reject = TravelStretchReject.Terrain; return false; }
                // Ground below 30.8 counts as water.
                if (s.AvoidWater && sample.GroundY < 30.8f) { reject = TravelStretchReject.Terrain; return false; }
                // The first sample is compared with fromY, the walker's own height, not with
                // sampled ground.
                if (System.Math.Abs(sample.GroundY - prevY) > runMax * 0.9f + 0.6f) { reject = TravelStretchReject.Terrain; return false; } // a cliff or a roof
                if (avoidBiomes != 0 && (sample.Biome & avoidBiomes) != 0)
                {
                    // A walk that begins on avoided ground may cross it, but no stretch
                    // may end inside it.
                    if (!startInsideAvoided || i == steps) { reject = TravelStretchReject.Biome; return false; }
                }
                // Each sample tests the line from the stretch start to that sample, so later
                // samples test longer lines.
                if (zones != null && zones.Count > 0 && zones.Blocks(fromX, fromZ, x, z))
                {
                    reject = TravelStretchReject.Threat;
                    return false;
                }
                prevY = sample.GroundY;
            }
            return true;
        }

        /// <summary>
        /// Headings tried, in degrees off the straight line to the goal.
        /// </summary>
        public static readonly float[] AnglesDegrees = { 0f, 15f, -15f, 30f, -30f, 45f, -45f, 60f, -60f, 90f, -90f };

        /// <summary>
        /// The next stretch from here toward the goal: straight first, then the preferred side,
        /// then the other. A stretch is chosen only when it is sampled walkable; once straight
        /// ahead is unloaded, headings of 45 degrees or more are skipped. False, with the reason,
        /// when no stretch is found.
        /// </summary>
        public static bool TryNextSegment(float fromX, float fromZ, float fromY,
            float goalX, float goalZ, LongTravelSettings s, ITravelProbe probe, float preferSide,
            LongTravelFailedPoints failed, float playerX, float playerZ, float maxPlayerDistance,
            out TravelSegment segment, out TravelBlock block)
        {
            // This overload has no biome mask and no threat zones.
            return TryNextSegment(fromX, fromZ, fromY, goalX, goalZ, s, probe, preferSide, failed,
                playerX, playerZ, maxPlayerDistance, 0, null, out segment, out block);
        }

        public static bool TryNextSegment(float fromX, float fromZ, float fromY,
            float goalX, float goalZ, LongTravelSettings s, ITravelProbe probe, float preferSide,
            LongTravelFailedPoints failed, float playerX, float playerZ, float maxPlayerDistance,
            int avoidBiomes, TravelAvoidZones zones,
            out TravelSegment segment, out TravelBlock block)
        {
            segment = default(TravelSegment);
            block = TravelBlock.None;
            if (!ActiveWorldGeometry.FinitePoint(fromX, fromZ) || !ActiveWorldGeometry.FinitePoint(goalX, goalZ)
                || !ActiveWorldGeometry.Finite(fromY) || probe == null)
            {
                block = TravelBlock.InvalidInput;
                return false;
            }
            float fromGoal = ActiveWorldGeometry.DistanceXZ(fromX, fromZ, goalX, goalZ);
            if (fromGoal <= s.ArrivalMeters)
            {
                // Inside the arrival zone the goal itself is the stretch. It has length 0 and is
                // final, no probe sample is taken, and its Y is the walker's height.
                segment = new TravelSegment(goalX, fromY, goalZ, 0f, 0f, true);
                return true;
            }
            // Only the straight heading lands exactly on the goal. Angled headings still run len
            // metres in their own direction.
            float len = System.Math.Min(s.SegmentMeters, fromGoal);
            bool reachesGoal = fromGoal <= s.SegmentMeters;
            double straight = System.Math.Atan2(goalZ - fromZ, goalX - fromX);
            // A NaN or non-positive maxPlayerDistance, or a non-finite player, turns the lead
            // check off.
            bool hasLead = !float.IsNaN(maxPlayerDistance) && maxPlayerDistance > 0f
                && ActiveWorldGeometry.FinitePoint(playerX, playerZ);

            // A stretch that drifts too far from the player is a blocked sample.
            int stretches = 0, blocked = 0;
            int biomeStretches = 0, threatStretches = 0;
            int unloadedAhead = 0;
            bool startInsideAvoided = avoidBiomes != 0 && (probe.Sample(fromX, fromZ).Biome & avoidBiomes) != 0;
            bool straightBlocked = false;
            // Pass 0 tries straight and then the preferred side; pass 1 tries the other side. With
            // preferSide 0 every heading counts as preferred and falls in pass 0.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < AnglesDegrees.Length; i++)
                {
                    float degrees = AnglesDegrees[i];
                    if (degrees != 0f)
                    {
                        bool otherSide = (preferSide > 0f && degrees < 0f) || (preferSide < 0f && degrees > 0f);
                        if (otherSide != (pass == 1)) continue;
                    }
                    else if (pass == 1)
                    {
                        continue;
                    }
                    // Straight is always tried first, so once it is unloaded, the wide headings
                    // are skipped in both passes.
                    if (straightBlocked && System.Math.Abs(degrees) >= 45f) continue;
                    double a = straight + degrees * System.Math.PI / 180.0;
                    float x, z;
                    if (degrees == 0f && reachesGoal)
                    {
                        x = goalX;
                        z = goalZ;
                    }
                    else
                    {
                        x = fromX + (float)System.Math.Cos(a) * len;
                        z = fromZ + (float)System.Math.Sin(a) * len;
                    }
                    stretches++;
                    // A heading within 6 m of a failed point counts as blocked without sampling.
                    if (failed != null && failed.Near(x, z, 6.0f)) { blocked++; continue; }
                    if (hasLead && ActiveWorldGeometry.DistanceXZ(x, z, playerX, playerZ) > maxPlayerDistance)
                    {
                        blocked++;
                        continue;
                    }
                    TravelStretchReject reject;
                    if (!StretchWalkable(fromX, fromZ, fromY, x, z, s, probe, avoidBiomes, startInsideAvoided, zones, out reject))
                    {
                        // Terrain rejects, failed points and a player too far all add to blocked.
                        // Any of them keeps ThreatAhead and the mixed Unloaded reason from being
                        // reported.
                        if (reject == TravelStretchReject.Unloaded) { unloadedAhead++; if (degrees == 0f) straightBlocked = true; }
                        else if (reject == TravelStretchReject.Biome) biomeStretches++;
                        else if (reject == TravelStretchReject.Threat) threatStretches++;
                        else blocked++;
                        continue;
                    }
                    // The end point is sampled again for its ground height.
                    TravelProbeSample sample = probe.Sample(x, z);
                    segment = new TravelSegment(x, sample.GroundY, z, len, degrees, degrees == 0f && reachesGoal);
                    return true;
                }
            }
            // No sampled-walkable stretch at any heading: say why.
            if (biomeStretches > 0 && !straightBlocked) block = TravelBlock.BiomeUnready;
            else if (threatStretches > 0 && blocked == 0) block = TravelBlock.ThreatAhead;
            else if (straightBlocked || (stretches > 0 && blocked == 0 && unloadedAhead > 0))
                block = TravelBlock.Unloaded;
            else block = TravelBlock.NoSegment;
            // block takes the first reason that matched, in the order above. BiomeUnready applies
            // only when straight ahead is loaded.
            return false;
        }
    }

    /// <summary>What one walk decision says, for the companion to do with the body it owns.</summary>
    public readonly struct TravelStep
    {
        public TravelStatus Status { get; }
        public float TargetX { get; }
        public float TargetZ { get; }
        /// <summary>How near to the target the walk counts as arrived.</summary>
        public float StopDistance { get; }
        /// <summary>
        /// Hold position: arrived, paused, warming up on the target segment, or blocked.
        /// </summary>
        public bool Hold { get; }
        public TravelPause Pause { get; }
        public TravelBlock Block { get; }
        /// <summary>Index of the current stretch.</summary>
        public int SegmentIndex { get; }
        public float DistanceToGoal { get; }

        internal TravelStep(TravelStatus status, float x, float z, float stop, bool hold,
            TravelPause pause, TravelBlock block, int index, float distance)
        {
            Status = status;
            TargetX = x;
            TargetZ = z;
            StopDistance = stop;
            Hold = hold;
            Pause = pause;
            Block = block;
            SegmentIndex = index;
            DistanceToGoal = distance;
        }
    }
}
