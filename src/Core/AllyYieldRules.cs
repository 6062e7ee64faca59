using System;

namespace Altarex.Valheim.LivingCompanion.Core
{

    /// <summary>
    /// Pure yield rules: who yields, where the ally steps, and what to say.
    ///
    /// Geometry lives here so it is reviewable without engine state.
    /// </summary>
    public static class AllyYieldRules
    {
        // When an ally crowds the commander: inside TriggerDistance
        // with approach closing at MinClosingSpeed and arriving within
        // MaxTimeToContact, while no farther than InWayLateral off his line.
        public const float TriggerDistance = 3f;

        /// <summary>
        /// Time to contact is measured to this distance, not to zero. At 2.9 m closing at 1 m/s,
        /// (2.9 - 0.9) / 1 = 2 s, which is within MaxTimeToContact, so the ally yields.
        /// </summary>
        public const float ContactDistance = 0.9f;

        /// <summary>
        /// Evaluate tests this before its time-to-contact division, so that division never sees a
        /// zero or negative speed.
        /// </summary>
        public const float MinClosingSpeed = 0.5f;

        public const float MaxTimeToContact = 2f;

        public const float InWayLateral = 0.9f;

        // Fixed doorway: an ally standing in a doorway yields when the
        // commander is inside this distance or the companion is approaching.
        public const float DoorwayCommanderMeters = 6f;

        // Throttle & budget: a minimum interval between yields and at
        // most MaxPerWindow yields per window.
        public const float MinIntervalSeconds = 8f;

        /// <summary>
        /// AllyYieldSession.Begin and CountInWindow use the literals 8, 3 and 60 for the interval,
        /// the budget and the window, so a change here needs the matching change there.
        /// </summary>
        public const int MaxPerWindow = 3;

        public const float WindowSeconds = 60f;

        // Step: a safe spot within MaxStepMeters, with at least
        // MinClearance of room from the commander's line.
        public const float MaxStepMeters = 2f;

        public const float MinClearance = 1f;

        // Doorway steps qualify on lateral room from the line or on
        // room along the axis through the opening.
        public const float DoorwayAxisClear = 1.9f;

        public const float DoorwayLateralClear = 1.2f;

        // Phase watchdogs (seconds / meters) and the in-way end criteria.
        public const float StepSeconds = 2.2f;

        public const float HoldSeconds = 3f;

        public const float ReturnSeconds = 4f;

        public const float ClearDistance = 2.4f;

        public const float ArriveMeters = 0.4f;

        public const float NoProgressSeconds = 0.8f;

        public const float NoProgressMeters = 0.15f;

        // A candidate farther than this from home is rejected.
        public const float MaxDriftMeters = 3f;

        /// <summary>
        /// AllyYieldSession.IsStale flags a tick that comes more than this long after the previous
        /// one, or earlier than it.
        /// </summary>
        public const float StaleSeconds = 1f;

        // Failure penalties. No-room is local evidence only: the
        // immediate cooldown replaces the normal interval, but the
        // window budget is never charged.
        public const float BlockedCooldownSeconds = 15f;

        /// <summary>
        /// AllyYieldSession uses the literals 10, 15, 30 and 4 for these four values in NoteNoRoom
        /// and Finish.
        /// </summary>
        public const float NoRoomCooldownSeconds = 10f;

        /// <summary>
        /// Finish scales this by the lingering streak, giving 30, 60, 90, then 120 s from the
        /// fourth lingering in a row on.
        /// </summary>
        public const float LingerCooldownSeconds = 30f;

        public const int MaxLingerStreak = 4;

        /// <summary>A finite (non-NaN, non-Infinity) float.</summary>
        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Pure yield decision over one tick's facts. Order matters:
        /// invalid input, combat, work and busy block first, then the
        /// throttle and both triggers. A distant commander is TooFar,
        /// one not closing fast enough is NotApproaching.
        /// </summary>
        public static AllyYieldDecision Evaluate(AllyYieldFacts f)
        {
            // NaN fails every comparison. Without this gate a NaN SecondsSinceLastYield would pass
            // the Cooldown check, and a NaN distance could still reach a Doorway yield. A negative
            // ClosingSpeed (walking away) is valid input.
            if (!Finite(f.CommanderDistance) || !Finite(f.ClosingSpeed)
                || !Finite(f.CommanderSpeed) || !Finite(f.LateralOffset)
                || !Finite(f.SecondsSinceLastYield)
                || f.CommanderDistance < 0f || f.YieldsInWindow < 0)
            {
                return Blocked(YieldBlock.Invalid);
            }

            if (f.Combat || f.Threat)
            {
                return Blocked(YieldBlock.Combat);
            }

            if (f.WorkAtSource)
            {
                return Blocked(YieldBlock.Working);
            }

            if (f.ConversationOpen || f.Busy || !f.Idle)
            {
                return Blocked(YieldBlock.Busy);
            }

            // When this is fed from AllyYieldSession.SecondsSinceLast, which reports 0 during a
            // cycle or a penalty, both of those also end here as Cooldown.
            if (f.SecondsSinceLastYield < MinIntervalSeconds)
            {
                return Blocked(YieldBlock.Cooldown);
            }

            if (f.YieldsInWindow >= MaxPerWindow)
            {
                return Blocked(YieldBlock.Budget);
            }

            // This is computed before the approach test but used after it, so when both hold the
            // trigger is Approach.
            bool aDoorway = f.InDoorway
                && (f.CommanderDistance <= DoorwayCommanderMeters
                    || f.CompanionApproaching);
            // The && chain has already required ClosingSpeed >= 0.5 before the division runs.
            // Max(0, ...) makes time to contact 0 once the commander is inside ContactDistance.
            if (f.CommanderDistance <= TriggerDistance
                && f.ClosingSpeed >= MinClosingSpeed
                && f.LateralOffset <= InWayLateral
                && Math.Max(0f, f.CommanderDistance - ContactDistance)
                   / f.ClosingSpeed <= MaxTimeToContact)
            {
                return Yield(YieldTrigger.Approach);
            }

            if (aDoorway)
            {
                return Yield(YieldTrigger.Doorway);
            }

            // No yield: report the most telling reason. Distance beyond
            // the trigger range is TooFar, a commander closing slower than
            // MinClosingSpeed is NotApproaching, and lateral-only is a miss.
            if (f.CommanderDistance > TriggerDistance)
            {
                return Blocked(YieldBlock.TooFar);
            }

            if (f.ClosingSpeed < MinClosingSpeed)
            {
                return Blocked(YieldBlock.NotApproaching);
            }

            if (f.LateralOffset > InWayLateral)
            {
                return Blocked(YieldBlock.NotInWay);
            }

            // This is reached when distance, closing speed and lateral offset all qualify but
            // contact is too far off: at 3 m closing at 0.8 m/s, (3 - 0.9) / 0.8 = 2.6 s, which is
            // over 2 s.
            return Blocked(YieldBlock.NotApproaching);
        }

        private static AllyYieldDecision Blocked(YieldBlock b)
        {
            AllyYieldDecision d = new AllyYieldDecision();
            d.Yield = false;
            d.Trigger = YieldTrigger.None;
            d.Block = b;
            return d;
        }

        private static AllyYieldDecision Yield(YieldTrigger t)
        {
            AllyYieldDecision d = new AllyYieldDecision();
            d.Yield = true;
            d.Trigger = t;
            d.Block = YieldBlock.None;
            return d;
        }

        /// <summary>
        /// Candidate steps: a pair on both sides of the movement line per
        /// side-step distance, then two diagonal forward-side steps, then
        /// (in a doorway only) one ahead and one behind along the line.
        /// Returns the number of candidates written; none when the buffer
        /// is too small, an input is not finite or the direction is
        /// degenerate. Caller supplies the buffer (no allocation). Order is
        /// deterministic.
        /// </summary>
        public static int Candidates(
            float npcX,
            float npcZ,
            float dirX,
            float dirZ,
            bool doorway,
            YieldCandidate[] buffer)
        {
            // The buffer must hold MaxCandidates even outside a doorway, where only eight are
            // written.
            if (buffer == null || buffer.Length < MaxCandidates
                || !Finite(npcX) || !Finite(npcZ)
                || !Finite(dirX) || !Finite(dirZ))
            {
                return 0;
            }

            float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len < 1e-4f)
            {
                return 0;
            }

            // Normalizing keeps the step distances in meters whatever the length of the input
            // direction.
            dirX /= len;
            dirZ /= len;

            // Perpendicular to the movement direction.
            float px = dirZ;
            // (dirZ, -dirX) is the direction turned a quarter turn. Side +1 steps that way and -1
            // the opposite way.
            float pz = -dirX;
            int n = 0;

            float[] sides = SideSteps;
            // Pairs go out nearest first, +1 before -1, so indices 0..5 hold 1.3, 1.3, 1.7, 1.7, 2
            // and 2 m.
            for (int i = 0; i < sides.Length; i++)
            {
                float d = sides[i];
                Add(buffer, ref n, npcX + px * d, npcZ + pz * d, d, 1);
                Add(buffer, ref n, npcX - px * d, npcZ - pz * d, d, -1);
            }

            // 0.70710677 is 1/sqrt(2), so (side + forward) / sqrt(2) is a unit vector at 45
            // degrees between them. The step lands 1.8 m out, half sideways and half ahead.
            Add(
                buffer,
                ref n,
                npcX + (px + dirX) * 0.70710677f * 1.8f,
                npcZ + (pz + dirZ) * 0.70710677f * 1.8f,
                1.8f,
                1);

            Add(
                buffer,
                ref n,
                npcX + (-px + dirX) * 0.70710677f * 1.8f,
                npcZ + (-pz + dirZ) * 0.70710677f * 1.8f,
                1.8f,
                -1);

            // Along the line, ahead and behind, only in a doorway.
            if (doorway)
            {
                // Side 0 marks an along-line step. Both of these lie exactly at MaxStepMeters and
                // still pass the reach check.
                Add(
                    buffer,
                    ref n,
                    npcX + dirX * 2f,
                    npcZ + dirZ * 2f,
                    2f,
                    0);
                Add(
                    buffer,
                    ref n,
                    npcX - dirX * 2f,
                    npcZ - dirZ * 2f,
                    2f,
                    0);
            }

            return n;
        }

        private static void Add(
            YieldCandidate[] buffer,
            ref int n,
            float x,
            float z,
            float distance,
            int side)
        {
            // With the buffer length checked above, at most MaxCandidates are ever added, so this
            // never triggers for Candidates' own calls.
            if (n >= buffer.Length)
            {
                return;
            }

            YieldCandidate c = new YieldCandidate();
            c.X = x;
            c.Z = z;
            c.Distance = distance;
            c.Side = side;
            // Every candidate starts unsafe. The caller must set Safe (for footing) before Choose,
            // which skips any candidate left false.
            c.Safe = false;
            c.Clearance = 0f;

            buffer[n] = c;
            n++;
        }

        /// <summary>
        /// How much room a candidate has from the commander's line, in
        /// meters (0 for invalid input or a degenerate direction). In a
        /// doorway, lateral room or room along the axis both count.
        /// </summary>
        public static float Clearance(
            YieldTrigger trigger,
            float x,
            float z,
            float lineX,
            float lineZ,
            float dirX,
            float dirZ)
        {
            if (!Finite(x) || !Finite(z)
                || !Finite(lineX) || !Finite(lineZ)
                || !Finite(dirX) || !Finite(dirZ))
            {
                return 0f;
            }

            float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len < 1e-4f)
            {
                return 0f;
            }

            dirX /= len;
            dirZ /= len;
            float dx = x - lineX;
            float dz = z - lineZ;
            // Cross and dot products with the unit direction give the perpendicular distance from
            // the line and the distance along it. For direction (1, 0) and offset (0.5, 1.5),
            // lateral is 1.5 and along is 0.5.
            float lateral = Math.Abs(dx * dirZ - dz * dirX);
            float along = Math.Abs(dx * dirX + dz * dirZ);
            // In a doorway, lateral room between MinClearance and DoorwayLateralClear (1.0 to 1.2
            // m) does not count on its own. It falls through to the axis test and returns 0 unless
            // along reaches 1.9 m.
            if (trigger == YieldTrigger.Doorway)
            {
                // A step qualifies on either lateral room OR axis room.
                if (lateral >= DoorwayLateralClear)
                {
                    return lateral;
                }

                return along >= DoorwayAxisClear ? along : 0f;
            }

            return lateral;
        }

        /// <summary>
        /// Fills in Clearance per candidate and returns the index of the
        /// nearest safe one within step reach, with enough clearance and,
        /// when a home is given, within drift reach of it; -1 when none
        /// qualifies.
        /// </summary>
        public static int Choose(
            YieldCandidate[] candidates,
            int count,
            YieldTrigger trigger,
            float lineX,
            float lineZ,
            float dirX,
            float dirZ,
            bool hasHome,
            float homeX,
            float homeZ)
        {
            // A count larger than the array is refused rather than clamped.
            if (candidates == null || count <= 0 || count > candidates.Length)
            {
                return -1;
            }

            int best = -1;
            for (int i = 0; i < count; i++)
            {
                YieldCandidate c = candidates[i];
                // The clearance is written back before any filtering, so every candidate up to
                // count carries its clearance afterwards, rejected ones included.
                c.Clearance = Clearance(
                    trigger, c.X, c.Z, lineX, lineZ, dirX, dirZ);
                candidates[i] = c;
                // Distance is the nominal step length set by Candidates, not a measured one. Every
                // generated step is at most 2 m, so rejections come from Safe, clearance and
                // drift.
                if (!c.Safe || c.Distance > MaxStepMeters
                    || c.Clearance < MinClearance)
                {
                    continue;
                }

                // Drift is measured from home, not from the ally, so a chosen spot always stays
                // within 3 m of home however many yields come in a row.
                if (hasHome)
                {
                    float dx = c.X - homeX;
                    float dz = c.Z - homeZ;
                    if ((float)Math.Sqrt(dx * dx + dz * dz)
                        > MaxDriftMeters)
                    {
                        continue;
                    }
                }

                // Because Better is strict, the first of two fully tied candidates is kept, for
                // example the ahead step over the behind step in a doorway.
                if (best < 0
                    || Better(c, candidates[best]))
                {
                    best = i;
                }
            }

            return best;
        }

        private static bool Better(
            YieldCandidate a,
            YieldCandidate b)
        {
            // Distances within 1e-4 count as equal, so the +1 and -1 steps at 1.3 m tie and go to
            // the side rule. The 1.8 m diagonals beat the 2 m steps, and side 0 also beats -1.
            if (Math.Abs(a.Distance - b.Distance) > 1e-4f)
            {
                return a.Distance < b.Distance;
            }

            // Exact ties prefer side +1.
            return a.Side != b.Side && a.Side > b.Side;
        }

        /// <summary>I18n key for a yield notice.</summary>
        public static string StatusKey(YieldBlock block)
        {
            // Every block other than NoRoom maps to the step notice.
            return block == YieldBlock.NoRoom
                ? "yield.noroom"
                : "yield.step";
        }

        // Step/no-room notices.
        public static string StatusRu(YieldBlock block)
        {
            return block == YieldBlock.NoRoom
                ? "уступить некуда: рядом нет безопасной опоры"
                : "Уступаю дорогу: короткий шаг в сторону";
        }

        public static string StatusEn(YieldBlock block)
        {
            return block == YieldBlock.NoRoom
                ? "no room to step aside: no safe footing nearby"
                : "Stepping aside to let you pass";
        }

        /// <summary>"Waiting for you to pass." (EN).</summary>
        public static string HoldEn
        {
            get
            {
                return "Waiting for you to pass";
            }
        }

        /// <summary>"Жду, пока ты пройдёшь." (RU).</summary>
        public static string HoldRu
        {
            get
            {
                return "Жду, пока ты пройдёшь";
            }
        }

        // Lateral step distances, nearest first.
        private static readonly float[] SideSteps = new float[] { 1.3f, 1.7f, 2f };

        /// <summary>
        /// 3 side distances times 2 sides, plus 2 diagonals, plus 2 doorway steps.
        /// </summary>
        public const int MaxCandidates = 10;
    }

    /// <summary>
    /// Tracks the commander's velocity from his positions. Smoothed so
    /// single-frame jitter does not flip "walking at" on and off. A stale
    /// tick (no position for half a second) or a jump (> 3 m in one tick)
    /// restarts from zero rather than extrapolating.
    ///
    /// Determinism: pure function of its Observe sequence and a
    /// caller-supplied now.
    /// </summary>

    public sealed class CommanderMotionTracker
    {
        /// <summary>
        /// A gap wider than this, or a clock that stood still or went back, restarts tracking at
        /// zero velocity.
        /// </summary>
        public const float MaxGapSeconds = 0.5f;

        public const float JumpMeters = 3f;

        /// <summary>
        /// Raw velocity is scaled down to this magnitude with its direction kept, so 20 m/s raw
        /// becomes 12 m/s (scale 0.6).
        /// </summary>
        public const float MaxSpeed = 12f;

        public const float SmoothingSeconds = 0.25f;

        /// <summary>
        /// Below this the commander counts as standing, with no walking line and zero closing
        /// speed.
        /// </summary>
        public const float MinSpeed = 0.3f;

        private bool valid;
        private float lastX;
        private float lastZ;
        private float lastT;
        private float vx;
        private float vz;

        /// <summary>Filtered velocity, meters per second.</summary>
        public float VelocityX
        {
            get
            {
                return vx;
            }
        }

        /// <summary>Filtered velocity, meters per second.</summary>
        public float VelocityZ
        {
            get
            {
                return vz;
            }
        }

        /// <summary>Magnitude of the filtered velocity.</summary>
        public float Speed
        {
            get
            {
                return (float)Math.Sqrt(vx * vx + vz * vz);
            }
        }

        /// <summary>True when Speed is meaningful movement.</summary>
        public bool Moving
        {
            get
            {
                return valid && Speed >= MinSpeed;
            }
        }

        /// <summary>
        /// Forgets motion history. The next Observe starts velocity at zero.
        /// </summary>

        public void Reset()
        {
            valid = false;
            vx = 0f;
            vz = 0f;
        }

        public void Observe(float now, float x, float z)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)
                || float.IsNaN(x) || float.IsInfinity(x)
                || float.IsNaN(z) || float.IsInfinity(z))
            {
                // Reset leaves lastT as it is. valid = false alone forces the next good sample
                // through Begin.
                Reset();
                return;
            }

            float dt = now - lastT;
            // After Begin the velocity is zero and rises only through smoothing, so Moving needs a
            // few ticks of steady walking.
            if (!valid || dt <= 0f || dt > MaxGapSeconds)
            {
                Begin(now, x, z);
                return;
            }

            float dx = x - lastX;
            float dz = z - lastZ;
            if ((float)Math.Sqrt(dx * dx + dz * dz) > JumpMeters)
            {
                Begin(now, x, z);
                return;
            }

            float vxRaw = dx / dt;
            float vzRaw = dz / dt;
            float speed = (float)Math.Sqrt(vxRaw * vxRaw + vzRaw * vzRaw);
            if (speed > MaxSpeed)
            {
                float scale = MaxSpeed / speed;
                vxRaw *= scale;
                vzRaw *= scale;
            }

            // Smoothing weighted by elapsed time: dt = 0.25 s gives alpha = 1 - e^-1 ≈ 0.63, and
            // dt = 0.02 s gives about 0.077. The filter's pull per second therefore does not
            // depend on the tick rate.
            float alpha = 1f - (float)Math.Exp(
                -dt / SmoothingSeconds);
            vx += (vxRaw - vx) * alpha;
            vz += (vzRaw - vz) * alpha;
            lastX = x;
            lastZ = z;
            lastT = now;
        }

        private void Begin(float now, float x, float z)
        {
            // The first sample has nothing to difference against, so it only anchors the position.
            valid = true;
            lastX = x;
            lastZ = z;
            lastT = now;
            vx = 0f;
            vz = 0f;
        }

        /// <summary>
        /// Closing speed from the commander's position toward a point:
        /// velocity dotted with the unit vector to the target.
        /// Positive means walking at it.
        /// </summary>
        public float ClosingSpeed(float cmdX, float cmdZ, float pointX, float pointZ)
        {
            // A commander who is not Moving never closes, so Evaluate's MinClosingSpeed test fails
            // for him.
            if (!Moving)
            {
                return 0f;
            }

            float tx = pointX - cmdX;
            float tz = pointZ - cmdZ;
            float dist = (float)Math.Sqrt(tx * tx + tz * tz);
            // With the target on the commander's own spot there is no direction to project onto,
            // so all of his speed counts as closing.
            if (dist < 1e-4f)
            {
                return Speed;
            }

            return (vx * tx + vz * tz) / dist;
        }

        /// <summary>
        /// Unsigned lateral offset of a point from the commander's walking
        /// line. With no reliable motion there is no line, so the absolute
        /// distance to the position is returned.
        /// </summary>
        public float Lateral(float cmdX, float cmdZ, float pointX, float pointZ)
        {
            float tx = pointX - cmdX;
            float tz = pointZ - cmdZ;
            if (!Moving)
            {
                return (float)Math.Sqrt(tx * tx + tz * tz);
            }

            float speed = Speed;
            // Moving guarantees Speed >= MinSpeed, so the divisor is never zero.
            float ux = vx / speed;
            float uz = vz / speed;
            // This is the perpendicular distance from the line through the commander along his
            // velocity.
            return Math.Abs(tx * uz - tz * ux);
        }

    }

    /// <summary>
    /// One ally's yield cycle: trigger -> step -> hold -> resume.
    /// Pure -- no engine, no Unity. Every tick is one Step call with the
    /// caller's own monotonic clock (seconds), so the whole machine is
    /// deterministic given the same (Now, facts) sequence.
    ///
    /// The hold breaks when the commander has passed (at least
    /// ClearDistance away and not closing) or once HoldSeconds elapse.
    /// </summary>

    public sealed class AllyYieldSession
    {
        /// <summary>
        /// This counts the filled entries at the front of begins, at most 3.
        /// </summary>
        private int beginCount;
        private float lastTick;
        private float phaseStart;
        private float holdStart;
        private float checkAt;
        private float checkX;
        private float checkZ;
        private float targetX;
        private float targetZ;
        private float homeX;
        private float homeZ;
        private bool returnHome;
        private bool notPassing;
        private int lingerStreak;

        public YieldPhase Phase
        {
            get;
            private set;
        }

        public YieldEnd LastEnd
        {
            get;
            private set;
        }

        public YieldTrigger Trigger
        {
            get;
            private set;
        }

        public int Completed
        {
            get;
            private set;
        }

        public bool Active
        {
            get
            {
                return Phase != YieldPhase.Idle;
            }
        }

        /// <summary>
        /// Abandons any cycle and returns to Idle, clearing the throttle,
        /// the window budget and the lingering streak.
        /// </summary>

        public void Reset()
        {
            Phase = YieldPhase.Idle;
            LastEnd = YieldEnd.None;
            Trigger = YieldTrigger.None;
            beginCount = 0;
            Completed = 0;
            // Far-past sentinels make the first SecondsSinceLast clamp to 1e6 s, so nothing
            // throttles the first cycle.
            lastEnd = -1000000f;
            penaltyUntil = -1000000f;
            returnHome = false;
            notPassing = false;
            lingerStreak = 0;
        }

        /// <summary>
        /// Applies the separate no-room cooldown without consuming the
        /// window budget.
        /// </summary>

        public void NoteNoRoom(float now)
        {
            // This is ignored during a cycle. Max keeps a longer penalty that is already running,
            // such as a 120 s linger one, and begins is not touched, so the window budget is not
            // charged.
            if (Active || !AllyFinite(now))
            {
                return;
            }

            penaltyUntil = Math.Max(penaltyUntil, now + 10f);
        }

        /// <summary>Current repeated-lingering penalty count.</summary>
        public int LingerStreak
        {
            get
            {
                return lingerStreak;
            }
        }

        /// <summary>
        /// Seconds since the last cycle ended. 0 while a cycle is active,
        /// while a penalty runs, or for a non-finite Now.
        /// </summary>

        public float SecondsSinceLast(float now)
        {
            if (!AllyFinite(now))
            {
                return 0f;
            }

            if (Active)
            {
                return 0f;
            }

            // A running penalty reads as 0 seconds, below the 8 s interval, so Begin and Evaluate
            // both refuse until it expires.
            if (now < penaltyUntil)
            {
                return 0f;
            }

            // The result is clamped to 0..1e6, so a clock earlier than lastEnd never yields a
            // negative gap.
            return Math.Min(1000000f, Math.Max(0f, now - lastEnd));
        }

        /// <summary>Yields begun within the last budget window.</summary>
        public int CountInWindow(float now)
        {
            if (!AllyFinite(now))
            {
                // A non-finite clock reads as a full budget (3), so Begin refuses.
                return 3;
            }

            int count = 0;
            for (int i = 0; i < beginCount; i++)
            {
                // Entries after now, left by a clock that went back, are not counted. The 60 s
                // edge is inclusive.
                if (now >= begins[i]
                    && now - begins[i] <= 60f)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// True when an active cycle's Now jumped back or forward past the
        /// staleness window relative to the last observed tick.
        /// </summary>

        public bool IsStale(float now)
        {
            // Step itself never consults this. Callers that want a stale cycle ended must call it
            // and then Abort.
            return Active && AllyFinite(now)
                && (now - lastTick > AllyYieldRules.StaleSeconds
                    || now < lastTick);
        }

        /// <summary>
        /// Starts a yield cycle into Stepping. Returns true when the cycle
        /// was accepted (cooldown, window cap, non-finite inputs, or an
        /// already-active cycle all refuse).
        /// </summary>

        public bool Begin(
            float now,
            YieldTrigger trigger,
            float targetX,
            float targetZ,
            bool returnToHome,
            float homeX,
            float homeZ,
            float npcX,
            float npcZ)
        {
            if (Active || trigger == YieldTrigger.None
                || !AllyFinite(now)
                || !AllyFinite(targetX) || !AllyFinite(targetZ)
                || !AllyFinite(npcX) || !AllyFinite(npcZ))
            {
                return false;
            }

            // The home position is stored unchecked when returnToHome is false. It is read only
            // while returnHome is set.
            if (returnToHome
                && (!AllyFinite(homeX) || !AllyFinite(homeZ)))
            {
                return false;
            }

            // This re-checks the interval (8 s) and the budget (3) even if the caller skipped
            // Evaluate.
            if (SecondsSinceLast(now) < 8f
                || CountInWindow(now) >= 3)
            {
                return false;
            }

            Trigger = trigger;
            this.targetX = targetX;
            this.targetZ = targetZ;
            this.returnHome = returnToHome;
            this.homeX = homeX;
            this.homeZ = homeZ;
            Phase = YieldPhase.Stepping;
            LastEnd = YieldEnd.None;
            notPassing = false;
            phaseStart = now;
            lastTick = now;
            // The first no-progress check comes NoProgressSeconds after the start.
            checkAt = now;
            checkX = npcX;
            checkZ = npcZ;
            // Charge the rolling window budget at cycle start, not at finish.
            if (beginCount == begins.Length)
            {
                for (int i = 1; i < beginCount; i++)
                {
                    begins[i - 1] = begins[i];
                }

                beginCount--;
            }

            begins[beginCount] = now;
            beginCount++;
            return true;
        }

        /// <summary>
        /// Cancels an active cycle with Aborted (no penalty).
        /// </summary>

        public void Abort(float now)
        {
            if (Active)
            {
                Finish(now, YieldEnd.Aborted, false);
            }
        }

        /// <summary>
        /// Advances the cycle one tick. Boundaries are deterministic:
        /// a watchdog elapses after its configured time, the hold
        /// floor must elapse before the hold can break, and distance
        /// checks use <= / >= so "exactly at the bound" stays inside.
        /// The caller applies the action it requests (MoveToTarget /
        /// MoveHome / Hold) itself.
        /// </summary>

        public YieldStep Step(YieldFrame f)
        {
            if (!Active)
            {
                return Make(YieldAction.None, YieldEnd.None);
            }

            if (!AllyFinite(f.Now) || !AllyFinite(f.NpcX)
                || !AllyFinite(f.NpcZ))
            {
                // A bad tick cannot serve as the end time, so the last good tick does.
                return Finish(lastTick, YieldEnd.Aborted, false);
            }

            // This is recorded before the abort check so that IsStale sees this tick.
            lastTick = f.Now;

            if (f.Abort)
            {
                return Finish(f.Now, YieldEnd.Aborted, false);
            }

            switch (Phase)
            {
                case YieldPhase.Stepping:
                {
                    // Arrival is checked before the watchdog, so reaching the spot on the tick the
                    // time runs out still counts. Timeout uses >, so exactly 2.2 s is still
                    // stepping.
                    if (Distance(f.NpcX, f.NpcZ, targetX, targetZ) <= AllyYieldRules.ArriveMeters)
                    {
                        Phase = YieldPhase.Holding;
                        holdStart = f.Now;
                        return Make(YieldAction.Hold, YieldEnd.None);
                    }

                    if (f.Now - phaseStart > AllyYieldRules.StepSeconds)
                    {
                        return Finish(f.Now, YieldEnd.Timeout, true);
                    }

                    if (NoProgress(f))
                    {
                        return Finish(f.Now, YieldEnd.NoProgress, true);
                    }

                    return Make(YieldAction.MoveToTarget, YieldEnd.None);
                }

                case YieldPhase.Holding:
                {
                    // Passed means at least 2.4 m away and closing at no more than 0.1 m/s, so a
                    // commander backing away also counts.
                    bool passedPersonalSpace =
                        f.CommanderDistance >= AllyYieldRules.ClearDistance
                        && f.ClosingSpeed <= 0.1f;
                    // The hold ends as soon as he has passed, or otherwise after HoldSeconds.
                    if (!passedPersonalSpace
                        && f.Now - holdStart < AllyYieldRules.HoldSeconds)
                    {
                        return Make(YieldAction.Hold, YieldEnd.None);
                    }

                    // This flag carries into Returning, so a return after a timed-out hold still
                    // counts as lingering in Finish.
                    notPassing = !passedPersonalSpace;

                    // If the ally is already within ArriveMeters of home there is no return walk,
                    // and the cycle ends here.
                    if (returnHome
                        && Distance(f.NpcX, f.NpcZ, homeX, homeZ) > AllyYieldRules.ArriveMeters)
                    {
                        Phase = YieldPhase.Returning;
                        phaseStart = f.Now;
                        checkAt = f.Now;
                        checkX = f.NpcX;
                        checkZ = f.NpcZ;
                        return Make(YieldAction.MoveHome, YieldEnd.None);
                    }

                    return Finish(
                        f.Now,
                        notPassing ? YieldEnd.Lingered : YieldEnd.Passed,
                        false);
                }

                case YieldPhase.Returning:
                {
                    // A commander closing on the ally again interrupts
                    // the return walk.
                    if (f.CommanderDistance <= AllyYieldRules.TriggerDistance
                        && f.ClosingSpeed >= AllyYieldRules.MinClosingSpeed)
                    {
                        // Interrupted carries no penalty and leaves both the lingering streak and
                        // Completed unchanged.
                        return Finish(
                            f.Now,
                            YieldEnd.Interrupted,
                            false);
                    }

                    // Already back at the captured spot: the return
                    // walk is done.
                    if (Distance(f.NpcX, f.NpcZ, homeX, homeZ) <= AllyYieldRules.ArriveMeters)
                    {
                        return Finish(f.Now, YieldEnd.Returned, false);
                    }

                    if (f.Now - phaseStart > AllyYieldRules.ReturnSeconds)
                    {
                        return Finish(f.Now, YieldEnd.Timeout, true);
                    }

                    if (NoProgress(f))
                    {
                        return Finish(f.Now, YieldEnd.NoProgress, true);
                    }

                    return Make(YieldAction.MoveHome, YieldEnd.None);
                }
            }

            return Make(YieldAction.None, YieldEnd.None);
        }

        /// <summary>
        /// This compares the position with a checkpoint every 0.8 s, and moving less than 0.15 m
        /// since the last checkpoint ends the phase. The checkpoint moves on every check, so
        /// progress is judged per 0.8 s slice, not cumulatively.
        /// </summary>
        private bool NoProgress(YieldFrame f)
        {
            if (f.Now - checkAt < AllyYieldRules.NoProgressSeconds)
            {
                return false;
            }

            bool none = Distance(f.NpcX, f.NpcZ, checkX, checkZ)
                < AllyYieldRules.NoProgressMeters;
            checkAt = f.Now;
            checkX = f.NpcX;
            checkZ = f.NpcZ;
            return none;
        }

        private YieldStep Finish(
            float now,
            YieldEnd end,
            bool penalty)
        {
            LastEnd = end;
            Phase = YieldPhase.Idle;
            // Every ending sets lastEnd, so every ending starts the 8 s interval.
            lastEnd = now;
            if (end == YieldEnd.Passed || end == YieldEnd.Returned)
            {
                Completed++;
            }

            if (penalty)
            {
                // Timeout and NoProgress get 15 s, the BlockedCooldownSeconds value.
                penaltyUntil = now + 15f;
            }

            // A Returned after a timed-out hold counts both in Completed and as lingering. A
            // streak of 1 to 4 gives 30, 60, 90 or 120 s, and Max keeps any longer penalty already
            // set.
            if (end == YieldEnd.Lingered
                || (notPassing && end == YieldEnd.Returned))
            {
                lingerStreak = Math.Min(lingerStreak + 1, 4);
                penaltyUntil = Math.Max(
                    penaltyUntil,
                    now + AllyYieldRules.LingerCooldownSeconds * lingerStreak);
            }
            else if (end == YieldEnd.Passed
                || end == YieldEnd.Returned)
            {
                // Only a clean pass or return resets the streak. Aborted, Timeout, NoProgress and
                // Interrupted leave it as it is.
                lingerStreak = 0;
            }

            notPassing = false;
            return Make(YieldAction.None, end);
        }

        private YieldStep Make(YieldAction action, YieldEnd end)
        {
            YieldStep s = new YieldStep();
            s.Action = action;
            // This is the phase after any transition this tick, so a Finish reports Idle.
            s.Phase = Phase;
            s.End = end;
            return s;
        }

        private static float Distance(
            float ax,
            float az,
            float bx,
            float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static bool AllyFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private readonly float[] begins = new float[3];
        private float lastEnd = -1000000f;
        private float penaltyUntil = -1000000f;
    }
}
