using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Decides, from where the traveller actually is, whether to keep walking,
    // step sideways once, or give the approach up. Progress keeps an approach
    // alive however far it runs, which a plain age limit would cut short.
    public sealed class WorkApproachProgress
    {
        private readonly double stallSeconds;
        private double since, sidestepUntil;
        private bool sidestepped;
        private double lastAt = double.NegativeInfinity;
        private double arrivedSince = double.NaN;
        private float best = float.PositiveInfinity;

        // `stallSeconds` is how long without a new best before a detour is worth
        // trying.
        public WorkApproachProgress(double stallSeconds = WorkApproachBudget.DefaultStallSeconds)
        {
            this.stallSeconds = WorkApproachBudget.ClampStall(stallSeconds);
        }

        public bool Sidestepped => sidestepped;
        public bool Sidestepping { get; private set; }

        // Call whenever the subject changes or an approach ends.
        public void Reset()
        {
            lastAt = double.NegativeInfinity;
            since = sidestepUntil = 0.0;
            arrivedSince = double.NaN;
            best = float.PositiveInfinity;
            sidestepped = false;
            Sidestepping = false;
        }

        // `distance` is measured from where the traveller stands to the target;
        // `stopDistance` is how close counts as arrived.
        public WorkApproachVerdict Update(float distance, float stopDistance, double now)
        {
            // A distance that cannot be measured ends the approach instead of walking on it.
            if (float.IsNaN(distance) || float.IsInfinity(distance)
                || float.IsNaN(stopDistance) || !WorkApproachBudget.Finite(now)) return WorkApproachVerdict.GiveUp;
            // The first call after construction also lands here, because lastAt starts at negative
            // infinity. A pause over 30 s, or time going backwards, starts a fresh approach and
            // clears the spent sidestep.
            if (now - lastAt > WorkApproachBudget.SessionExpirySeconds || now < lastAt) Reset();
            // Time lost in a pause over 2 s must not count as stalling, so the baseline is taken
            // again further down.
            bool gap = now - lastAt > WorkApproachBudget.MaximumGapSeconds;
            lastAt = now;

            // Slack widens arrival, so with a stop distance of 1.5 m anything within 1.85 m
            // counts.
            if (distance <= stopDistance + WorkApproachBudget.ArrivedSlackMeters)
            {
                best = distance;
                since = now;
                sidestepped = false;
                Sidestepping = false;
                sidestepUntil = 0.0;
                // If the traveller stays inside the zone for 4 s without the approach ending, the
                // result becomes GiveUp. A pause restarts that grace.
                if (gap || double.IsNaN(arrivedSince)) arrivedSince = now;
                return now - arrivedSince >= WorkApproachBudget.ArrivedGraceSeconds
                    ? WorkApproachVerdict.GiveUp : WorkApproachVerdict.Arrived;
            }
            // Leaving the zone restarts the arrival grace on the next entry.
            arrivedSince = double.NaN;

            if (gap || float.IsPositiveInfinity(best))
            {
                best = distance;
                since = now;
                // A sidestep leg that ran out during the pause ends here instead of producing one
                // stale Sidestep.
                if (Sidestepping && now >= sidestepUntil) Sidestepping = false;
            }
            if (Sidestepping)
            {
                if (now < sidestepUntil) return WorkApproachVerdict.Sidestep;
                Sidestepping = false;
                // After the detour, the stall timer restarts from the new position rather than the
                // old best.
                best = distance;
                since = now;
                return WorkApproachVerdict.Walk;
            }
            // Progress must beat the best distance by more than 0.5 m. From a best of 10 m, 9.6 m
            // does not count but 9.4 m does.
            if (distance < best - WorkApproachBudget.ProgressMeters)
            {
                best = distance;
                since = now;
                return WorkApproachVerdict.Walk;
            }
            if (now - since < stallSeconds) return WorkApproachVerdict.Walk;
            // Only one detour per approach is allowed. Only arrival or Reset clears it, so the
            // second stall gives up.
            if (sidestepped) return WorkApproachVerdict.GiveUp;
            sidestepped = true;
            Sidestepping = true;
            sidestepUntil = now + WorkApproachBudget.SidestepSeconds;
            return WorkApproachVerdict.Sidestep;
        }

        // A point `meters` to the right or left of the traveller, across the
        // bearing from the traveller to the goal.
        public static void SidestepPoint(float npcX, float npcZ, float goalX, float goalZ,
                                         bool right, float meters, out float x, out float z)
        {
            float dx = goalX - npcX;
            float dz = goalZ - npcZ;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            // The negated test also catches a NaN length.
            if (!(length > 0.001f)) { dx = 1f; dz = 0f; length = 1f; }    // directly overlapping: any bearing will do
            dx /= length;
            dz /= length;
            // As an example, a traveller at (0,0) facing a goal at (0,5) with right set and 1.6 m
            // ends up at (1.6, 0).
            float sideX = dz, sideZ = -dx;                                // perpendicular to the bearing at the goal
            if (!right) { sideX = -sideX; sideZ = -sideZ; }
            x = npcX + sideX * meters;
            z = npcZ + sideZ * meters;
        }
    }

    // One spot around a target and what it settled on: where to put the traveller,
    // how close counts as arrived there, and how many options were looked at.
    public readonly struct WorkStandPick
    {
        public bool Found { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Radius { get; }
        public float Stop { get; }           // arrived within this of the target
        public int Candidates { get; }       // spots considered
        public int Standable { get; }        // of those, how many were standable
        public int PathQueries { get; }

        public WorkStandPick(bool found, float x, float y, float z, float radius, float stop,
                             int candidates, int standable, int pathQueries)
        {
            Found = found;
            X = x;
            Y = y;
            Z = z;
            Radius = radius;
            Stop = stop;
            Candidates = candidates;
            Standable = standable;
            PathQueries = pathQueries;
        }
    }

    // Finds where to stand to use something: the nearest spot around it the traveller
    // can walk to, or not-found when there is none.
    public static class WorkStandChooser
    {
        // `standable(x, z, out y)` reads ground height; `path(x, y, z)` asks whether a
        // route reaches a prepared destination.
        public static WorkStandPick Choose(float targetX, float targetZ, float innerRadius, float reach,
                                           float npcX, float npcZ,
                                           WorkStandProbe standable, WorkPathProbe path,
                                           System.Collections.Generic.IReadOnlyList<ApproachSpot>? tried = null,
                                           int pathBudget = WorkApproachBudget.PathBudget)
        {
            var spots = RepairApproachRules.StandSpots(targetX, targetZ, innerRadius, reach);
            // Candidates still reports the spot count when nothing can be probed.
            if (spots.Count == 0 || standable == null || path == null)
                return new WorkStandPick(false, 0f, 0f, 0f, 0f, 0f, spots.Count, 0, 0);

            // Heights are indexed like spots and filled only for spots the probe accepted. Only
            // those spots are read back below.
            var heights = new float[spots.Count];
            var ranked = RepairApproachRules.Rank(spots,
                i => !RepairApproachRules.NearTried(spots[i], tried) && standable(spots[i].X, spots[i].Z, out heights[i]),
                npcX, npcZ);
            int queries = 0;
            foreach (int i in ranked)
            {
                // At most pathBudget (6 by default) routes are asked for. Ranked spots beyond that
                // are left untried, and PathQueries counts the query before its answer.
                if (queries >= pathBudget) break;
                queries++;
                var spot = spots[i];
                if (path(spot.X, heights[i], spot.Z))
                    return new WorkStandPick(true, spot.X, heights[i], spot.Z, spot.Radius,
                        RepairApproachRules.StopDistance(reach, spot.Radius), spots.Count, ranked.Count, queries);
            }
            return new WorkStandPick(false, 0f, 0f, 0f, 0f, 0f, spots.Count, ranked.Count, queries);
        }
    }

    public static class WorkApproachTexts
    {
        public static System.Collections.Generic.IEnumerable<(string Key, string Ru, string En)> Entries() => Table;

        public static string KeyOf(string stage, WorkTargetKind kind)
        {
            // Every kind other than Fire and Chest maps to "machine", so for example ("giveup",
            // Chest) gives "workapproach.giveup.chest".
            string subject = kind == WorkTargetKind.Fire ? "fire"
                : kind == WorkTargetKind.Chest ? "chest" : "machine";
            return "workapproach." + stage + "." + subject;
        }

        public static string Template(string key, bool english)
        {
            foreach (var (k, ru, en) in Table)
                if (k == key) return english ? en : ru;
            // An unknown key comes back as itself, so a missing text shows its key rather than
            // nothing.
            return key;
        }

        // `{0}` takes the remaining seconds, rounded.
        public static string Format(string template, double seconds)
            => (template ?? string.Empty).Replace("{0}", Math.Round(seconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture));

        private static readonly (string Key, string Ru, string En)[] Table = {
            ("workapproach.sidestep.chest", "Не могу подойти к сундуку, отхожу в сторону.", "I cannot get to the chest, so I am stepping aside."),
            ("workapproach.sidestep.fire",  "Не могу подойти к костру, отхожу в сторону.",  "I cannot get to the fire, so I am stepping aside."),
            ("workapproach.sidestep.machine","Не могу подойти к станции, отхожу в сторону.","I cannot get to the station, so I am stepping aside."),
            ("workapproach.giveup.chest", "Не могу подойти к сундуку. Пропущу его на {0} с и вернусь позже.", "I cannot get to the chest. I will skip it for {0} s and come back later."),
            ("workapproach.giveup.fire",  "Не могу подойти к костру. Пропущу его на {0} с и вернусь позже.",  "I cannot get to the fire. I will skip it for {0} s and come back later."),
            ("workapproach.giveup.machine","Не могу подойти к станции. Пропущу её на {0} с и вернусь позже.","I cannot get to the station. I will skip it for {0} s and come back later."),
        };
    }
}
