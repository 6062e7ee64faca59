using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Rolls a stream of MovementSample into one MovementReport. Pure C#; the sampler in the plugin
    // only decides what to record and when, so every threshold here is testable from a literal
    // list of samples.
    public sealed class MovementMetrics
    {
        public const float FarDistance = 8.5f;
        public const float NearDistance = 4.5f;
        public const float StillCommanderSpeed = 0.3f;
        public const float SettledSpeed = 0.8f;
        public const float StuckSpeed = 0.15f;
        public const float StuckMinDistance = 4.6f;
        public const float TeleportSpeed = 16f;
        public const float MinHeadingStep = 0.05f;
        public const float FlipDegrees = 40f;
        public const float ReversalDegrees = 150f;
        public const float ReversalWindow = 0.8f;

        // The stored samples are bounded so a long test cannot grow without limit; the tail end
        // (where stopping behaviour lives) is always kept.
        private readonly List<MovementSample> samples = new List<MovementSample>(256);
        private bool wasRunning;
        private bool wasMovingFast;
        /// <summary>
        /// Sentinel far in the past. Reversals also need lastMovingHeading to be set, so the first
        /// moving heading after Reset never counts as one.
        /// </summary>
        private float lastHeadingAt = -1000f;
        private float lastMovingHeading = float.NaN;
        private bool haveFirst;
        private MovementSample first;
        private MovementSample last;
        /// <summary>
        /// Negative means no settled in-band sample has been seen since Reset.
        /// </summary>
        private float bandStart = -1f;
        private float stuckRun;

        public MovementReport Report;

        public void Reset()
        {
            samples.Clear();
            Report = default(MovementReport);
            lastHeadingAt = -1000f;
            lastMovingHeading = float.NaN;
            wasRunning = wasMovingFast = haveFirst = false;
            stuckRun = 0f;
            bandStart = -1f;
        }

        public int Count { get { return samples.Count; } }

        // Two consecutive samples of the same moment are ignored rather than dividing by zero; the
        // probe's sampler timer runs at a fixed period but a test feeding synthetic samples may not.
        public void Add(in MovementSample s)
        {
            // A sample with any NaN coordinate or time is dropped whole: Report, last and the list
            // stay untouched, so the next good sample's dt spans the gap.
            if (float.IsNaN(s.Now) || float.IsNaN(s.NpcX) || float.IsNaN(s.NpcZ)
                || float.IsNaN(s.CommanderX) || float.IsNaN(s.CommanderZ))
            {
                return;
            }

            MovementReport r = Report;
            if (!haveFirst)
            {
                haveFirst = true;
                first = s;
                last = s;
                r.Samples = 1;
                r.MinStamina = s.Stamina;
                r.MaxStaminaSeen = s.Stamina;
                r.StartStamina = s.Stamina;
                r.MinCommanderDistance = MovementPathRules.Distance2(s.NpcX, s.NpcZ, s.CommanderX, s.CommanderZ);
                r.FinalCommanderDistance = r.MinCommanderDistance;
                // -1 marks "hold band never reached". Judge reads any negative value as a failed
                // catch-up.
                r.FirstHoldSeconds = -1f;
                // Starts at MaxValue so the first settled sample sets it. Finish turns an
                // untouched MaxValue into 0.
                r.HoldBandMin = float.MaxValue;
                r.HoldBandMax = 0f;
                if (s.Running) { r.RunStarts = 1; }
                wasRunning = s.Running;
                Report = r;
                samples.Add(s);
                return;
            }

            float dt = s.Now - last.Now;
            // Also covers time going backwards. The sample is discarded: last is not advanced and
            // nothing is stored.
            if (dt <= 0.0001f) { Report = r; return; }

            float step = MovementPathRules.Distance2(last.NpcX, last.NpcZ, s.NpcX, s.NpcZ);
            float speed = step / dt;
            float commanderDistance = MovementPathRules.Distance2(s.NpcX, s.NpcZ, s.CommanderX, s.CommanderZ);
            float commanderSpeed = MovementPathRules.Distance2(last.CommanderX, last.CommanderZ, s.CommanderX, s.CommanderZ) / dt;

            r.Samples++;
            r.Seconds += dt;

            // For example, a 2 m step in 0.1 s is 20 m/s and flags a teleport. The step still
            // counts toward Travelled and MaxStep.
            if (speed > TeleportSpeed) { r.Teleported = true; }

            r.Travelled += step;
            // The dt of the largest step is kept alongside it, so the report can tell a long frame
            // from a jump.
            if (step > r.MaxStep) { r.MaxStep = step; r.MaxStepSeconds = dt; }
            if (speed > r.MaxSpeed) { r.MaxSpeed = speed; }
            r.MinStamina = Math.Min(r.MinStamina, s.Stamina);
            r.MaxStaminaSeen = Math.Max(r.MaxStaminaSeen, s.Stamina);
            if (commanderDistance < r.MinCommanderDistance) { r.MinCommanderDistance = commanderDistance; }
            r.FinalCommanderDistance = commanderDistance;

            if (s.Swimming) { r.SwimSeconds += dt; }

            if (s.Running)
            {
                r.RunSeconds += dt;
                if (!wasRunning) { r.RunStarts++; }
            }
            // A run "segment" is a maximal stretch of running; counted on its falling edge.
            if (s.Running != wasRunning && !s.Running) { r.RunSegments++; }
            wasRunning = s.Running;

            if (commanderDistance >= FarDistance)
            {
                r.FarSeconds += dt;
                if (s.Running) { r.FarRunSeconds += dt; }
            }
            // Near-still time needs the commander to be near and also nearly stationary (under 0.3
            // m/s over this interval).
            if (commanderDistance <= NearDistance && commanderSpeed < StillCommanderSpeed)
            {
                r.NearStillSeconds += dt;
                if (s.Running) { r.NearStillRunSeconds += dt; }
            }

            // The band is 2.2 to 4.8 m from a commander moving under 0.3 m/s.
            bool inBand = commanderDistance >= 2.2f && commanderDistance <= 4.8f && commanderSpeed < StillCommanderSpeed;

            // "Stuck" means far from the commander and not getting closer. Inside the keep-away
            // band it is the intended plateau, and water counts as excluded because wading through
            // it is legitimately slow.
            if (commanderDistance > StuckMinDistance && speed < StuckSpeed && !s.Swimming
                && !inBand)
            {
                stuckRun += dt;
                r.StuckSeconds += dt;
                if (stuckRun > r.LongestStuck) { r.LongestStuck = stuckRun; }
            }
            else { stuckRun = 0f; }

            // Hysteresis: wasMovingFast is set above 1.5 m/s and cleared only below 0.3 m/s.
            // Speeds in between leave it unchanged.
            bool fastNow = speed > 1.5f;
            // A stop-start cycle is a fall away from moving toward walking speed while far from the
            // commander, repeated. Counting every movement/idle transition would also count the
            // companion settling into the hold band, which is correct behaviour, not flapping.
            if (wasMovingFast && speed < StillCommanderSpeed && commanderDistance > NearDistance) { r.StopStarts++; }
            if (fastNow) { wasMovingFast = true; }
            else if (speed < StillCommanderSpeed) { wasMovingFast = false; }

            // FirstHoldSeconds is set only by the first sample in the band.
            if (inBand && r.FirstHoldSeconds < 0f)
            {
                r.FirstHoldSeconds = s.Now - first.Now;
            }
            bool settled = inBand && speed < SettledSpeed;
            if (settled)
            {
                if (bandStart < 0f) { bandStart = s.Now; }
                r.HoldBandSeconds += dt;
                r.HoldBandMin = Math.Min(r.HoldBandMin, commanderDistance);
                r.HoldBandMax = Math.Max(r.HoldBandMax, commanderDistance);
                r.HoldBandPath += step;
            }

            // Heading flips are counted against the committed walk direction, not the forward
            // vector, so a smooth turn does not register.
            if (step >= MinHeadingStep)
            {
                float now = MovementHeadingRules.Angle(s.NpcX - last.NpcX, s.NpcZ - last.NpcZ);
                if (!float.IsNaN(lastMovingHeading))
                {
                    float change = Math.Abs(MovementHeadingRules.Delta(lastMovingHeading, now));
                    if (settled && change >= FlipDegrees) { r.HeadingFlips++; }
                    // A reversal needs a turn of 150 degrees or more within 0.8 s of the previous
                    // moving heading. After a longer pause, the same turn does not count.
                    if (change >= ReversalDegrees && s.Now - lastHeadingAt <= ReversalWindow) { r.Reversals++; }
                }
                lastMovingHeading = now;
                lastHeadingAt = s.Now;
            }

            Report = r;
            last = s;
            samples.Add(s);
            // Keeps only the latest 20000 samples. The running totals in Report are unaffected by
            // the trimming.
            if (samples.Count > 20000) { samples.RemoveAt(0); }
        }

        public MovementReport Finish()
        {
            MovementReport r = Report;
            if (haveFirst)
            {
                // Straight is the distance between the first and last accepted samples, not
                // between any trimmed ones.
                r.Straight = MovementPathRules.Distance2(first.NpcX, first.NpcZ, last.NpcX, last.NpcZ);
                if (r.HoldBandMin == float.MaxValue) { r.HoldBandMin = 0f; }
            }
            Report = r;
            return r;
        }
    }
}
