/*
 * A time-limited state machine that runs one lure for one animal. The caller makes it with Start,
 * then calls Step with a fresh LureView each tick and carries out the LureAction it returns;
 * Cancel ends it at any time. Step first checks the reasons that end the job in any phase, then
 * branches on Phase. A phase change calls Enter and then Step again on the same view, so the reply
 * is already the new phase's first action. Retries limits re-provokes, Cycles limits fresh lead
 * attempts, and GateUses limits gate presses.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The corral lure: open the gate, provoke the animal, lead it into the
    /// pen, get out past it, close behind it, and if there is no door, wait
    /// outside for the player to close the pen (WaitPlayer).
    ///
    /// One instance per commanded animal. The caller feeds periodic views and
    /// obeys the action; the instance tells why it ended.
    /// </summary>
    public sealed class PenLureJob
    {
        public long AnimalId { get; }
        public HusbandrySpecies Species { get; }
        public PenShape Pen { get; }
        public LurePhase Phase { get; private set; }
        public LureEnd Result { get; private set; }
        public int Retries { get; private set; }
        public int Cycles { get; private set; }
        public int GateUses { get; private set; }
        public double StartedAt { get; }
        public bool Active { get { return Phase != LurePhase.Ended; } }
        /// <summary>
        /// The job asks to hold fire for as long as it is running.
        /// </summary>
        public bool HoldsFire { get { return Active; } }
        /// <summary>
        /// Set once WaitPlayer reaches its walking and facing part, and never cleared.
        /// </summary>
        public bool AskedPlayer { get; private set; }

        /// <summary>
        /// StartedAt plus 240 seconds; any view later than this ends the job with Timeout.
        /// </summary>
        private readonly double deadline;
        private double phaseSince;
        /// <summary>
        /// Starts at negative infinity, so Math.Max(lastAggro, phaseSince) measures from the start
        /// of Lead until the animal first targets the avatar.
        /// </summary>
        private double lastAggro = double.NegativeInfinity;
        /// <summary>
        /// Negative infinity lets the first gate press go through without the 2.5 second wait.
        /// </summary>
        private double lastGateUse = double.NegativeInfinity;
        /// <summary>
        /// The phase that follows a successful OpenGate. Recycle sets it to Lead, and it goes back
        /// to Provoke as soon as it has been used.
        /// </summary>
        private LurePhase afterGate = LurePhase.Provoke;
        // Exit is three legs: wait deep inside (0), sidestep toward the other
        // wall (1), then out to the gate stand (2).
        private int exitStep;
        /// <summary>
        /// When the current exit leg began; only the sidestep leg reads it.
        /// </summary>
        private double stepSince;
        /// <summary>
        /// Fixed when the sidestep begins, so the target does not move while the animal does.
        /// </summary>
        private float sideX, sideZ;

        private PenLureJob(long animalId, HusbandrySpecies species, PenShape pen, double now)
        {
            AnimalId = animalId; Species = species; Pen = pen; StartedAt = now;
            deadline = now + PenLureRules.TotalSeconds;
        }

        public static PenLureJob Start(long animalId, HusbandrySpecies species,
            PenShape pen, bool gateOpen, double now)
        {
            PenLureJob job = new PenLureJob(animalId, species, pen, now);
            // A closed door must be opened first. A doorless pen or an already open gate goes
            // straight to Provoke.
            job.Enter(pen.HasDoor && !gateOpen ? LurePhase.OpenGate : LurePhase.Provoke, now);
            return job;
        }

        public LureAction Cancel()
        {
            return End(LureEnd.Cancelled);
        }

        /// <summary>
        /// Restarts the phase clock. Gate counters are reset only on Create or Close, so Close gets
        /// its own two presses, while repeated OpenGate phases share one count.
        /// </summary>
        private void Enter(LurePhase phase, double now)
        {
            Phase = phase; phaseSince = now;
            if (phase == LurePhase.Create || phase == LurePhase.Close)
            {
                GateUses = 0;
                lastGateUse = double.NegativeInfinity;
            }
        }

        private LureAction End(LureEnd end)
        {
            // Later Step calls return this same End again, without doing any more work.
            Result = end; Phase = LurePhase.Ended;
            return new LureAction(LureActionKind.End, Phase, end: end);
        }

        private LureAction Hold()
        {
            return new LureAction(LureActionKind.Hold, Phase);
        }
        private LureAction Face(float x, float z)
        {
            return new LureAction(LureActionKind.Face, Phase, x, z);
        }
        private LureAction Walk(float x, float z, float stop, bool run)
        {
            return new LureAction(LureActionKind.Walk, Phase, x, z, stop, run);
        }

        /// <summary>One cycle used up; after `MaximumCycles` the animal has
        /// escaped. Otherwise lead again, opening the gate first if needed.</summary>
        private LureAction Recycle(LureView v)
        {
            // Counted before the test, so the first recycle leads again with Cycles at 1, and the
            // third reaches 3 and ends with Escaped.
            Cycles++;
            if (Cycles >= PenLureRules.MaximumCycles) { return End(LureEnd.Escaped); }

            if (Pen.HasDoor && !v.GateOpen)
            {
                afterGate = LurePhase.Lead;
                Enter(LurePhase.OpenGate, v.Now);
            }
            else
            {
                Enter(LurePhase.Lead, v.Now);
            }
            // Recursion on the same view; each new phase takes the first action of its own branch.
            return Step(v);             // first walk of the new phase
        }

        public LureAction Step(LureView v)
        {
            // A finished job keeps repeating its stored result.
            if (Phase == LurePhase.Ended) { return new LureAction(LureActionKind.End, Phase, end: Result); }
            // A missing view or a non-finite clock holds without changing any state.
            if (v == null || double.IsNaN(v.Now) || double.IsInfinity(v.Now)) { return Hold(); }
            // Conditions that always end the job, whatever the phase
            if (!v.AnimalPresent || v.AnimalDead || v.AnimalTamed) { return End(LureEnd.LostAnimal); }
            if (v.Unsafe) { return End(LureEnd.Unsafe); }
            if (HoldFireLease.InDanger(v.HealthFraction)) { return End(LureEnd.LowHealth); }
            if (v.OtherHostiles > 0) { return End(LureEnd.OtherHostile); }
            if (v.Now > deadline) { return End(LureEnd.Timeout); }
            // The limit is measured from the avatar to the gate and is fixed at 80 units.
            if (Core.TamingRules.Distance(v.X, v.Z, Pen.GateX, Pen.GateZ) > 80f)
            {
                return End(LureEnd.TooFar);
            }
            // Recorded before the phase switch, so Lead's lost-lock test already sees this view.
            if (v.AnimalTargetsMe) { lastAggro = v.Now; }
            float dist = Core.TamingRules.Distance(v.X, v.Z, v.AnimalX, v.AnimalZ);

            switch (Phase)
            {
                case LurePhase.OpenGate:
                {
                    // No door, or a gate that is already open: continue to afterGate, then set it
                    // back to Provoke for later use.
                    if (!Pen.HasDoor || v.GateOpen)
                    {
                        Enter(afterGate, v.Now); afterGate = LurePhase.Provoke;
                        return Step(v);
                    }
                    if (Core.TamingRules.Distance(v.X, v.Z, Pen.GateX, Pen.GateZ) > PenLureRules.GateReach)
                    {
                        PenLureRules.GateStand(Pen, out float gx, out float gz);
                        // Out of reach: walk to the gate stand, running if the animal is within
                        // 3.5.
                        return Walk(gx, gz, 0.5f, dist < 3.5f);
                    }
                    // At most one press every 2.5 seconds; between presses the avatar faces the
                    // gate.
                    if (v.Now - lastGateUse < PenLureRules.GateWaitSeconds)
                    {
                        return Face(Pen.GateX, Pen.GateZ);
                    }
                    // Two presses are allowed; a third attempt ends the job with GateFailed.
                    if (GateUses >= PenLureRules.MaximumGateUses)
                    {
                        return End(LureEnd.GateFailed);
                    }
                    GateUses++; lastGateUse = v.Now;
                    return new LureAction(LureActionKind.UseGate, Phase, Pen.GateX, Pen.GateZ);
                }

                case LurePhase.Provoke:
                {
                    // As soon as the animal locks on, the lead starts in this same step.
                    if (v.AnimalTargetsMe) { Enter(LurePhase.Lead, v.Now); return Step(v); }
                    if (v.Now - phaseSince > PenLureRules.ProvokeSeconds)
                    {
                        return End(LureEnd.NoAggro);
                    }
                    // For the first 7.5 seconds the avatar stands at ProvokeStand, then it closes
                    // in to 3. AlertRange 8 gives 6.5 and then 3.
                    float stand = v.Now - phaseSince > PenLureRules.ProvokeSeconds / 2
                        ? PenLureRules.CloseProvoke
                        : PenLureRules.ProvokeStand(Species);
                    // Within 0.3 of the chosen distance, the avatar stops and faces the animal.
                    if (dist <= stand + 0.3f) { return Face(v.AnimalX, v.AnimalZ); }
                    TamingRules.PointFrom(v.AnimalX, v.AnimalZ, v.X, v.Z, stand,
                        out float px, out float pz);
                    return Walk(px, pz, 0.5f, false);
                }

                case LurePhase.Lead:
                {
                    // Once the animal is at least 1.5 inside, the avatar starts Exit at leg 0.
                    if (Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, PenLureRules.EnterMargin))
                    {
                        // It went through: get out behind it.
                        exitStep = 0; stepSince = v.Now;
                        Enter(LurePhase.Exit, v.Now);
                        return Step(v);
                    }
                    // The lock has been gone more than 4 seconds, counted from the later of the
                    // last lock and the start of Lead. With lastAggro 100, phaseSince 95 and now
                    // 104.5 the gap is 4.5, so the first time this re-provokes and the second time
                    // it ends with NoAggro.
                    if (!v.AnimalTargetsMe && v.Now - Math.Max(lastAggro, phaseSince) > PenLureRules.AggroLostSeconds)
                    {
                        if (Retries >= PenLureRules.MaximumRetries) { return End(LureEnd.NoAggro); }
                        Retries++; Enter(LurePhase.Provoke, v.Now);
                        return Step(v);
                    }
                    PenLureRules.LeadTarget(Pen, v.X, v.Z, out float tx, out float tz);
                    bool arrived = Core.TamingRules.Distance(v.X, v.Z, tx, tz) <= PenLureRules.ArriveTolerance;
                    PenLureRules.Pace pace = PenLureRules.LeadPace(dist, PenLureRules.KeepMax(Species));
                    // Already at the target, or the animal has fallen too far behind: turn to face
                    // it instead of moving.
                    if (arrived || pace == PenLureRules.Pace.Wait) { return Face(v.AnimalX, v.AnimalZ); }
                    return Walk(tx, tz, 0.5f, pace == PenLureRules.Pace.Run);
                }

                case LurePhase.Exit:
                {
                    // Checked before anything else in Exit: a door leads to Close, and no door
                    // leads to WaitPlayer.
                    if (Core.PenLureRules.MayClose(Pen, v.X, v.Z, v.AnimalX, v.AnimalZ))
                    {
                        Enter(Pen.HasDoor ? LurePhase.Close : LurePhase.WaitPlayer, v.Now);
                        return Step(v);
                    }
                    // A cycle ends when the avatar is on the outside face and
                    // the animal is no longer inside, or when the exit clock
                    // runs out.
                    bool onFace = Core.PenLureRules.Outside(Pen, v.X, v.Z, PenLureRules.OutMargin);
                    // An inside margin of 0 means the animal is on the plane or outside it.
                    if (onFace && !Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 0f))
                    {
                        return Recycle(v);
                    }
                    // phaseSince was reset when Exit began, so the avatar has 20 seconds to get
                    // out.
                    if (v.Now - phaseSince > PenLureRules.ExitSeconds)
                    {
                        return Recycle(v);
                    }
                    // Wait deep inside until the avatar may dash for the gate
                    // or the animal is attacking close by.
                    if (exitStep == 0)
                    {
                        // Already on the outside face: skip waiting and fall through the legs.
                        // Otherwise stay deep unless a dash is possible or the animal is attacking
                        // at least 2 inside.
                        if (!onFace)
                        {
                            bool dashing = Core.PenLureRules.MayDash(Pen, v.X, v.Z, v.AnimalX, v.AnimalZ);
                            if (!dashing && !(v.AnimalInAttack && Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 2f)))
                            {
                                Core.PenLureRules.Deep(Pen, out float dx, out float dz);
                                // The avatar moves to the deep point only when it is more than 1
                                // away from it and more than 3.5 from the animal; otherwise it
                                // holds and faces the animal.
                                if (Core.TamingRules.Distance(v.X, v.Z, dx, dz) > 1f
                                    && Core.TamingRules.Distance(v.X, v.Z, v.AnimalX, v.AnimalZ) > 3.5f)
                                {
                                    return Walk(dx, dz, 0.5f, false);
                                }
                                return Face(v.AnimalX, v.AnimalZ);
                            }
                        }
                        // First sidestep toward the wall on the far side of
                        // the animal.
                        Core.PenLureRules.SidePoint(Pen, v.X, v.Z, v.AnimalX, v.AnimalZ,
                            out sideX, out sideZ);
                        exitStep = 1; stepSince = v.Now;
                    }
                    if (exitStep == 1)
                    {
                        bool across = !onFace;
                        // The sidestep continues while the avatar is inside, more than 1 from the
                        // side point, deeper than it, and within 4 seconds of starting. Otherwise
                        // the legs advance in this same call.
                        if (across && Core.TamingRules.Distance(v.X, v.Z, sideX, sideZ) > 1f
                            && Pen.Plane(v.X, v.Z) < Pen.Plane(sideX, sideZ)
                            && v.Now - stepSince <= PenLureRules.SideStepSeconds)
                        {
                            return Walk(sideX, sideZ, 0.3f, true);
                        }
                        exitStep = 2;
                    }

                    // Out to the gate stand and face the gate.
                    Core.PenLureRules.GateStand(Pen, out float sx, out float sz);
                    if (Core.TamingRules.Distance(v.X, v.Z, sx, sz) <= PenLureRules.ArriveTolerance)
                    { return Face(Pen.GateX, Pen.GateZ); }
                    return Walk(sx, sz, 0.4f, true);
                    }

                case LurePhase.Close:
                {
                    // Shut gate: the job ends Penned if the animal is inside, and a gate shut on
                    // an animal outside counts as a failed cycle.
                    if (!v.GateOpen)
                    {
                        // The gate is shut: penned if the animal is inside,
                        // otherwise one more cycle.
                        if (Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 0f)) { return End(LureEnd.Penned); }
                        return Recycle(v);
                    }
                    // The animal is less than 0.75 inside, so it is turning back. Go back to Exit
                    // at leg 2, skipping the wait and the sidestep.
                    if (!Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 0.75f))
                    {
                        // It turned back; Exit again from the gate stand.
                        exitStep = 2; stepSince = v.Now;
                        Enter(LurePhase.Exit, v.Now);
                        return Step(v);
                    }
                    bool gateMissed = Core.TamingRules.Distance(v.X, v.Z, Pen.GateX, Pen.GateZ) > PenLureRules.GateReach;
                    if (gateMissed)
                    {
                        PenLureRules.GateStand(Pen, out float cx, out float cz);
                        return Walk(cx, cz, 0.4f, true);
                    }
                    // Same press limits as OpenGate, but GateUses was reset when Close began.
                    if (v.Now - lastGateUse < PenLureRules.GateWaitSeconds) { return Face(Pen.GateX, Pen.GateZ); }
                    if (GateUses >= PenLureRules.MaximumGateUses) { return End(LureEnd.GateFailed); }
                    GateUses++; lastGateUse = v.Now;
                    return new LureAction(LureActionKind.UseGate, Phase, Pen.GateX, Pen.GateZ);
                }

                case LurePhase.WaitPlayer:
                {
                    if (v.PenClosed && v.AnimalPresent && !v.AnimalDead
                        && Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 0f))
                    {
                        return End(LureEnd.Penned);
                    }
                    // The animal has come back out, so the pen can no longer be closed on it; lead
                    // it in again.
                    if (!Core.PenLureRules.Inside(Pen, v.AnimalX, v.AnimalZ, 0f)) { return Recycle(v); }
                    if (v.Now - phaseSince > PenLureRules.PlayerCloseSeconds)
                    {
                        return End(LureEnd.NotClosed);
                    }
                    AskedPlayer = true;
                    // The avatar waits 4 units out on the gate axis and faces the animal.
                    PenLureRules.WaitPoint(Pen, out float wx, out float wz);
                    if (Core.TamingRules.Distance(v.X, v.Z, wx, wz) > PenLureRules.ArriveTolerance)
                    {
                        return Walk(wx, wz, 0.5f, false);
                    }
                    return Face(v.AnimalX, v.AnimalZ);
                }

                // Create, and any phase with no branch above, holds.
                default: return Hold();
            }
        }
    }
}
