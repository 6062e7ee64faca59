namespace Altarex.Valheim.LivingCompanion.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// One piece of local smelting work, already converted from physical pouches and
    /// trip state into numbers for one smelter observation. Every limit is an integer,
    /// but the time budget is carried as seconds. Neither this nor any policy knows pouch
    /// storage, persistence, or Unity objects.
    /// </summary>
    public sealed class SmeltLoadPlan
    {
        public SmeltReason Refusal;
        public int Ore;
        public int Fuel;
        public float Seconds;
        public bool FuelLimited;
        public bool CapacityLimited;
        public bool TimeLimited;
        public bool ProtectedLimited;

        public int Expected => Ore;

        public bool Ok => Refusal == SmeltReason.Ok && Ore > 0;
    }

    /// <summary>One machine the conveyor could feed: its distance and queue.</summary>
    public readonly struct SmeltCandidate
    {
        public float Distance { get; }
        public int Queued { get; }
        public int MaxOre { get; }
        public SmeltCandidate(float distance, int queued, int maxOre)
        { Distance = distance; Queued = queued; MaxOre = maxOre; }
        public bool Full => MaxOre > 0 && Queued >= MaxOre;
    }

    /// <summary>
    /// Pure arithmetic and safety predicates for physical smelter work. The functions are
    /// stateless; the permanent rules live in the durable code that calls them.
    /// </summary>
    public static class SmeltRules
    {
        public const float Epsilon = 0.0001f;
        public const string MetalFuel = "Coal";
        private static readonly float[] StandAngles =
            { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 150f, -150f, 180f };

        /// <summary>
        /// Counts the whole fuel units that fit under MaxFuel. Example: MaxFuel 20 holding 17.5
        /// gives 2, because a third unit would reach 20.5.
        /// </summary>
        public static int FuelSlots(SmelterSpec spec, float fuel)
        {
            if (!spec.UsesFuel || float.IsNaN(fuel) || float.IsInfinity(fuel)) return 0;
            int result = 0;
            for (float amount = System.Math.Max(0f, fuel);
                 result <= spec.MaxFuel && amount <= spec.MaxFuel - 1f; amount++, result++) { }
            return result;
        }

        public static int FuelNeeded(SmelterSpec spec, long products, float fuel)
        {
            if (!spec.UsesFuel || products <= 0) return 0;
            double needed = (double)products * spec.FuelPerProduct - System.Math.Max(0f, fuel);
            // Epsilon keeps float noise from adding a unit. Example: 5 products at 2 fuel each
            // with 3.5 present needs 6.5, so 7 units.
            int units = needed <= Epsilon ? 0 : (int)System.Math.Ceiling(needed - Epsilon);
            // ResumeRefusal treats a queue with no fuel as unable to process, so an empty machine
            // still gets one unit.
            if (spec.FuelPerProduct == 0 && fuel <= 0f && units == 0)
                units = 1;
            return units;
        }

        public static long Products(SmelterSpec spec, float fuelTotal)
        {
            // Without a fuel limit this returns 2^61-1, which is far enough below long.MaxValue
            // that adding a few such values cannot overflow.
            return spec.UsesFuel && spec.FuelPerProduct != 0
                ? (long)System.Math.Floor(System.Math.Max(0f, fuelTotal) / spec.FuelPerProduct + Epsilon)
                : (1L << 61) - 1;
        }

        public static float Seconds(SmelterSpec spec, long products)
        {
            return (float)((double)products * spec.SecPerProduct);
        }

        /// <summary>The pure load rule. First satisfies every named refusal predicate, then
        /// lets ore capacity, material protection, fuel capacity, and wall-clock budget
        /// reduce the requested amount before work is issued.</summary>
        public static SmeltLoadPlan PlanLoad(SmelterSpec spec, SmelterObservation obs,
            string ore, int wanted, int oreHeld, int oreProtected,
            int fuelHeld, int fuelProtected, int tripsLeft, float waitCapSeconds)
        {
            var plan = new SmeltLoadPlan();
            // Refusals are checked in a fixed order, so the reported reason is the first one that
            // applies.
            if (!spec.Supported || !obs.Valid) { plan.Refusal = SmeltReason.SmelterUnsupported; return plan; }
            if (wanted < 1) { plan.Refusal = SmeltReason.NothingRequested; return plan; }
            if (!spec.Converts(ore)) { plan.Refusal = SmeltReason.NotConvertible; return plan; }
            // Spare ore is whatever is held beyond the protected amount; negative protection
            // counts as none.
            int oreProtectedSpare = System.Math.Max(0, oreHeld - System.Math.Max(0, oreProtected));
            if (oreProtectedSpare == 0)
            {
                plan.Refusal = oreHeld > 0 ? SmeltReason.ProtectedOre : SmeltReason.NoOre;
                plan.ProtectedLimited = oreHeld > 0;
                return plan;
            }
            if (tripsLeft <= 0) { plan.Refusal = SmeltReason.TripBudget; return plan; }

            int capacity = spec.MaxOre - obs.Queued;
            if (capacity <= 0) { plan.Refusal = SmeltReason.SmelterFull; return plan; }
            // Queued items count against the wait cap. Example: 60 seconds at 5 seconds per
            // product allows 12, so a queue of 4 leaves 8.
            long timeProducts = (long)System.Math.Floor(waitCapSeconds / spec.SecPerProduct + Epsilon) - obs.Queued;
            if (timeProducts <= 0)
            {
                plan.Refusal = SmeltReason.WaitBudget;
                plan.TimeLimited = true;
                return plan;
            }

            int n = wanted;
            if (oreProtectedSpare < n) { n = oreProtectedSpare; plan.ProtectedLimited = oreHeld > oreProtectedSpare; }
            if (capacity < n) { n = capacity; plan.CapacityLimited = true; }
            if ((long)n > timeProducts) { n = (int)timeProducts; plan.TimeLimited = true; }

            int fuelAvailable = 0, fuelRoom = 0;
            if (spec.UsesFuel)
            {
                fuelAvailable = System.Math.Max(0, fuelHeld - System.Math.Max(0, fuelProtected));
                fuelRoom = FuelSlots(spec, obs.Fuel);
                int affordable = System.Math.Min(fuelAvailable, fuelRoom);
                int affordableOre = n;
                // Fuel is planned for the whole queue, not just the new ore. Ore is trimmed one
                // unit at a time until that fuel fits in both the pouch and the machine.
                while (affordableOre >= 1
                    && FuelNeeded(spec, (long)obs.Queued + affordableOre, obs.Fuel) > affordable)
                    affordableOre--;
                if (affordableOre < 1)
                {
                    // Protected fuel outranks a full machine, which outranks having no fuel at
                    // all.
                    plan.Refusal = fuelHeld > 0 && fuelAvailable == 0
                        ? SmeltReason.ProtectedFuel
                        : fuelRoom == 0 ? SmeltReason.FuelFull : SmeltReason.NoFuel;
                    plan.FuelLimited = true;
                    return plan;
                }
                if (affordableOre < n)
                {
                    plan.FuelLimited = true;
                    n = affordableOre;
                }
                plan.Fuel = FuelNeeded(spec, (long)obs.Queued + n, obs.Fuel);
            }
            plan.Ore = n;
            plan.Seconds = Seconds(spec, (long)obs.Queued + n);
            return plan;
        }

        /// <summary>Upper bound for an interrupted load after reload/death. After queued ore
        /// crosses to the smelter, it can only remain there or have completed product, so
        /// bound by the wall-clock work available plus the one in-flight item.</summary>
        public readonly struct LoadBound
        {
            public int OreMax { get; }
            public int FuelMax { get; }
            public int RefundOre { get; }
            public int RefundFuel { get; }
            public LoadBound(int oreMax, int fuelMax, int refundOre, int refundFuel)
            { OreMax = oreMax; FuelMax = fuelMax; RefundOre = refundOre; RefundFuel = refundFuel; }
        }


        public static LoadBound BoundInterruptedLoad(SmelterSpec spec,
            int plannedOre, int plannedFuel, int queuedBefore, float fuelBefore,
            SmelterObservation now, double elapsedSeconds)
        {
            // Elapsed time is capped at one day, and a negative or NaN value counts as zero.
            double elapsed = double.IsNaN(elapsedSeconds) || elapsedSeconds < 0
                ? 0 : System.Math.Min(elapsedSeconds, 86400);
            // One extra is allowed for the item in progress. Example: 12 seconds at 5 per product
            // gives ceil(2.4)+1 = 4, so a queue that grew by 2 caps ore at 6 or the plan.
            int maxPossible = (int)System.Math.Min(100000,
                System.Math.Ceiling(elapsed / spec.SecPerProduct) + 1);
            long delta = System.Math.Max(0L, (long)now.Queued - queuedBefore);
            long oreMax = System.Math.Min(plannedOre, delta + maxPossible);
            if (oreMax < 0) oreMax = 0;
            // Completed product minus fuel spent may be a small negative number until the
            // next item asks the furnace for fuel. Add that one in-flight item's fuel cost as
            // an upper proof, without letting a backdated save time guess more product.
            double consumed = spec.UsesFuel && spec.SecPerProduct > 0
                ? elapsed * spec.FuelPerProduct / spec.SecPerProduct + 1 : 0d;
            // Example: 12 seconds at 2 fuel per 5-second product allows 5.8 burned, so with 1.0
            // more fuel present the cap is floor(6.801) = 6 or the plan.
            long fuelMax = spec.UsesFuel
                ? System.Math.Min(plannedFuel, (long)System.Math.Floor(System.Math.Max(
                    0d, now.Fuel - fuelBefore) + consumed + 0.001))
                : 0;
            if (fuelMax < 0) fuelMax = 0;
            // Both bounds are at least zero, so neither refund ever exceeds its planned amount.
            long refundOre = plannedOre - oreMax, refundFuel = plannedFuel - fuelMax;
            return new LoadBound((int)oreMax, (int)fuelMax, (int)refundOre, (int)refundFuel);
        }

        /// <summary>
        /// A product stack may be moved only after it describes the current trip: positive,
        /// no more than the requested load, and spawned no earlier than two seconds before
        /// the first confirmed load.
        /// </summary>
        public static bool DropMatches(int units, int expected, double spawnSeconds, double firstLoadSeconds)
        {
            // With no load recorded, FirstLoadSeconds is 0, so any spawn time from -2 on passes.
            return units >= 1 && units <= expected && spawnSeconds + 0 >= firstLoadSeconds - 2;
        }

        /// <summary>
        /// Candidate standing points around the resource: first the raw "npc to item" bearing
        /// at the requested radius, then 35-degree steps to either side, ending opposite.
        /// The method allocates no target objects and always yields the same deterministic
        /// candidate order.
        /// </summary>
        public static int StandCandidates(float itemX, float itemZ, float npcX, float npcZ,
            float radius, float[] xs, float[] zs)
        {
            // Both buffers need room for all ten angles; otherwise nothing is written.
            if (xs == null || zs == null || xs.Length < 10 || zs.Length < 10) return 0;
            if (!FiniteNumber(itemX) || !FiniteNumber(itemZ) || !FiniteNumber(npcX)
                || !FiniteNumber(npcZ) || !FiniteNumber(radius) || radius <= 0.05f
                || radius > 5f)
                return 0;
            float dx = npcX - itemX;
            float dz = npcZ - itemZ;
            float d = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // With the NPC on the item there is no bearing, so +X is used instead of dividing by
            // nearly zero.
            if (d < 0.05f) { dx = 1f; dz = 0f; d = 1f; }
            dx /= d;
            dz /= d;
            int count = System.Math.Min(StandAngles.Length, 10);
            for (int i = 0; i < count; i++)
            {
                double radians = StandAngles[i] * System.Math.PI / 180.0;
                double cos = System.Math.Cos(radians), sin = System.Math.Sin(radians);
                float rx = (float)(dx * cos - dz * sin);
                float rz = (float)(dx * sin + dz * cos);
                xs[i] = itemX + rx * radius;
                zs[i] = itemZ + rz * radius;
            }
            return count;
        }

        private static bool FiniteNumber(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// A point on the line from the aim point toward the NPC, at most the given meters
        /// from the aim point. False when an input is not finite or the NPC stands on the
        /// aim point; the outputs then stay at the NPC's position.
        /// </summary>
        public static bool MachineProbe(float aimX, float aimZ, float npcX, float npcZ,
            float meters, out float x, out float z)
        {
            x = npcX;
            z = npcZ;
            if (!FiniteNumber(aimX) || !FiniteNumber(aimZ)
                || !FiniteNumber(npcX) || !FiniteNumber(npcZ) || !FiniteNumber(meters))
                return false;
            float dx = npcX - aimX, dz = npcZ - aimZ;
            float distance = (float)System.Math.Sqrt(dx * dx + dz * dz);
            if (distance < 0.1f) return false;
            // The probe is clamped to [0, distance], so it never passes the NPC.
            float probe = System.Math.Min(System.Math.Max(0f, meters), distance);
            x = aimX + dx / distance * probe;
            z = aimZ + dz / distance * probe;
            return true;
        }

        public static FeedRouteStep FeedRouteGate(
            bool routeReady, float waitedSeconds)
        {
            if (routeReady) return FeedRouteStep.Walk;
            // After 8 seconds without a confirmed route, the NPC walks anyway.
            return waitedSeconds < 8f
                ? FeedRouteStep.Hold : FeedRouteStep.WalkUnconfirmed;
        }

        /// <summary>
        /// Prefer a reachable machine with room; if every reachable machine is full, keep the
        /// nearest one so the named-load cap can explain why nothing was removed. Ties prefer
        /// the lower catalogue index, preserving the stable scan order the plugin supplies.
        /// </summary>
        public static int ChooseMachine(System.Collections.Generic.IReadOnlyList<SmeltCandidate> candidates)
        {
            int selected = -1;
            float selectedDistance = System.Single.MaxValue;
            bool selectedFull = true;
            for (int i = 0; i < candidates.Count; i++)
            {
                SmeltCandidate candidate = candidates[i];
                if (System.Single.IsNaN(candidate.Distance) || System.Single.IsInfinity(candidate.Distance)) continue;
                // Strict less-than keeps the lower index on ties. Non-finite distances are
                // skipped, and -1 means no candidate was usable.
                bool betterFullness = selected < 0
                    || (selectedFull && !candidate.Full)
                    || (selectedFull == candidate.Full && candidate.Distance < selectedDistance);
                if (!betterFullness) continue;
                selected = i;
                selectedDistance = candidate.Distance;
                selectedFull = candidate.Full;
            }
            return selected;
        }

        /// <summary>
        /// Decide whether a newly started conveyor must stop before walking. A fuelled machine
        /// that already holds ore but has no fuel cannot process its queue. Machines without
        /// fuel are never refused here.
        /// </summary>
        public static SmeltReason? ResumeRefusal(SmelterSpec spec, SmelterObservation obs)
        {
            return spec.UsesFuel && obs.Valid && obs.Queued > 0 && obs.Fuel <= 0f
                ? SmeltReason.NoFuel : (SmeltReason?)null;
        }

        /// <summary>
        /// The protocol uses -1 for "all spare ore". An unbounded request takes one finite
        /// load, capped at 40 and by every spare unit already owned. An explicit positive
        /// amount is kept as it is.
        /// </summary>
        public static int RequestFor(int amount, int oreHeld, int oreProtected)
        {
            // Example: 50 held with 15 protected gives 35, while 100 held gives 40.
            if (amount <= 0)
                return System.Math.Max(0, System.Math.Min(
                    oreHeld - System.Math.Max(0, oreProtected), 40));
            return amount;
        }

        /// <summary>Whether one validated machine can use the generic pouch route: it must be
        /// supported and burn the standard metal fuel.</summary>
        public static bool GenericOrderMachine(SmelterSpec? spec)
            => spec != null && spec.Supported && spec.UsesFuel && spec.FuelItem == MetalFuel;

        /// <summary>A non-null note suitable for speech, journal storage, and deed text.</summary>
        public static string Clip(string? text, int limit = 200)
        {
            if (string.IsNullOrEmpty(text)) return "";
            System.Text.StringBuilder clean = new System.Text.StringBuilder(System.Math.Min(text.Length, limit));
            foreach (char c in text)
            {
                if (clean.Length >= limit) break;
                // Control characters become spaces rather than being dropped, so positions up to
                // the limit are kept.
                clean.Append(System.Char.IsControl(c) ? ' ' : c);
            }
            return clean.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the digits the same in every locale.
        /// </summary>
        public static string Count(int value) =>
            value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Encoding of a pending smelt order amount; -1 stands for all spare ore.</summary>
    public static class SmeltOrderPending
    {
        public const int All = -1;

        public static int Encode(int amount)
        {
            if (amount <= 0) return All;
            return amount;
        }

        /// <summary>
        /// Any non-zero value, including All, means an order is waiting.
        /// </summary>
        public static bool Waiting(int pending) => pending != 0;

        /// <summary>
        /// All decodes to 0, which RequestFor treats as all spare ore.
        /// </summary>
        public static int Decode(int pending) => pending >= 0 ? pending : 0;
    }

    /// <summary>Whether a sweep over several smelters goes on after one finished job.</summary>
    public static class SmeltSweep
    {
        public const int MaximumJobs = 8;

        public static bool Continue(SmeltRecord finished, int jobsDone)
        {
            // Only a fully received, successful job continues the sweep, and never past eight
            // jobs.
            return finished != null && jobsDone >= 1 && jobsDone < MaximumJobs
                && finished.Phase == SmeltPhase.Done && finished.Received > 0 && finished.Expected == 0
                && (finished.Reason == SmeltReason.Finished || finished.Reason == SmeltReason.Partial);
        }
    }
}
