using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Work the companion does with its own hands, slowly and on purpose: getting within reach of an animal,
    /// dropping one piece of food in front of it, walking away and watching. It is driven one step at a time by
    /// <see cref="Step" />, and the kind of work is given by <see cref="HusbandryJobKind" />.
    /// </summary>
    public sealed class HusbandryJob
    {
        public const double TameExtraSeconds = 900;
        public const double FeedSeconds = 300;
        public const double ButcherSeconds = 240;
        public const double FetchSeconds = 300;
        public const double EatWaitSeconds = 45;
        public const double FaceSeconds = 3;
        public const double StrikeWaitSeconds = 4;
        public const int MaximumMisses = 3;
        public const int MaximumStrikes = 3;
        public const float StrikeReach = 2;
        public const float LeashMeters = 60;

        /// <summary>The species being tamed or butchered. <c>null</c> for the mixed jobs.</summary>
        public HusbandrySpecies Species { get; private set; }

        /// <summary>The food item to drop, for a job that has one.</summary>
        public string Food { get; private set; } = "";

        private readonly List<(long Id, string Food)> targets = new List<(long Id, string Food)>();
        private int index;
        private int strikes;
        private int maxDrops;
        private int fetchUnits;
        private double deadline;
        private double phaseSince;
        /// <summary>
        /// Negative infinity lets Math.Max at 428 fall back to dropAt until the animal has been
        /// seen turning hungry.
        /// </summary>
        private double startedIdle = double.NegativeInfinity;
        private double dropAt;
        private long watchedFeeding;
        private bool fetchAsked;
        private bool wasHungry;
        private float startX;
        private float startZ;

        /// <summary>
        /// Jobs come only from Tame, Feed and Butcher, which set the deadline and the first phase.
        /// </summary>
        private HusbandryJob()
        {
        }

        /// <summary>
        /// Bring, feed and keep watching one animal until it is reported tamed.
        /// </summary>
        public static HusbandryJob Tame(in AnimalReading animal, HusbandrySpecies species, string food, int feedings,
            double now)
        {
            var job = new HusbandryJob
            {
                Kind = HusbandryJobKind.Tame,
                Species = species,
                Food = food ?? "",
                StartedAt = now,
                startX = animal.X,
                startZ = animal.Z,
            };

            job.targets.Add((animal.Id, job.Food));

            // Feedings are clamped to 1..50, so 0 gives one unit and 4 drops, and 80 gives 50
            // units and 53 drops.
            var units = Math.Max(1, Math.Min(50, feedings));
            job.maxDrops = units + 3; // an animal may refuse once or twice before it accepts.
            job.fetchUnits = units;
            // Taming time is floored at 60 s before the extra 900 s. A species needing 1800 s gets
            // 2700 s; one needing 0 gets 960 s.
            job.deadline = now + Math.Max(60, species.TamingSeconds) + TameExtraSeconds;
            // The baseline is the feeding seen at creation, so a meal before the job is never
            // counted as eaten.
            job.watchedFeeding = animal.LastFeeding;
            job.Enter(HusbandryPhase.Fetch, now);
            return job;
        }

        /// <summary>Carry a food to every hungry animal in the plan, one drop at a time.</summary>
        public static HusbandryJob Feed(FeedPlan plan, double now)
        {
            var job = new HusbandryJob { Kind = HusbandryJobKind.Feed, StartedAt = now };
            // A null plan gives an empty target list.
            if (plan != null)
            {
                foreach (var line in plan.Lines)
                {
                    foreach (var id in line.Animals)
                    {
                        job.targets.Add((id, line.Food));
                    }
                }
            }

            job.maxDrops = job.targets.Count; // one drop per animal, unlike taming.
            job.fetchUnits = job.targets.Count;
            // Feed jobs get 300 s to fetch plus 300 s to feed, 600 s in all from the start.
            job.deadline = now + FetchSeconds + FeedSeconds;
            job.Enter(HusbandryPhase.Fetch, now);
            return job;
        }

        /// <summary>Strike each of the named animals until it dies, a few swings at most.</summary>
        public static HusbandryJob Butcher(IReadOnlyList<long> victims, double now, HusbandrySpecies species = null)
        {
            var job = new HusbandryJob { Kind = HusbandryJobKind.Butcher, StartedAt = now, Species = species };
            if (victims != null)
            {
                foreach (var id in victims)
                {
                    job.targets.Add((id, ""));
                }
            }

            job.deadline = now + ButcherSeconds;
            // Butchering needs no food, so it starts at Approach.
            job.Enter(HusbandryPhase.Approach, now);
            return job;
        }

        public HusbandryJobKind Kind { get; private set; }
        public HusbandryPhase Phase { get; private set; }
        public HusbandryEnd Result { get; private set; }
        public double StartedAt { get; private set; }

        /// <summary>Food the companion has dropped so far, one per command.</summary>
        public int Drops { get; private set; }

        /// <summary>Drops the animal actually ate, measured by changes in its last feeding.</summary>
        public int Eaten { get; private set; }

        /// <summary>Animals that are done with, whether fed or butchered.</summary>
        public int Done { get; private set; }

        /// <summary>Drops in a row the animal left uneaten.</summary>
        public int Misses { get; private set; }

        /// <summary>The animal being dealt with right now, for the machine's pursuit; 0 between them.</summary>
        public long Current => index < targets.Count ? targets[index].Id : 0L;

        public int Targets => targets.Count;

        /// <summary>False once the job has ended. The controller keeps reading the result after that.</summary>
        public bool Active => Phase != HusbandryPhase.Ended;

        /// <summary>Stops the job at once.</summary>
        public HusbandryAction Cancel()
        {
            // This overwrites any earlier result with Cancelled.
            Result = HusbandryEnd.Cancelled;
            Phase = HusbandryPhase.Ended;
            return new HusbandryAction(HusbandryActionKind.End, Phase, 0, 0, 0, false, "", 0, 0, Result);
        }

        private void Enter(HusbandryPhase phase, double now)
        {
            Phase = phase;
            phaseSince = now;
        }

        private HusbandryAction End(HusbandryEnd end)
        {
            Result = end;
            Phase = HusbandryPhase.Ended;
            return new HusbandryAction(HusbandryActionKind.End, Phase, 0, 0, 0, false, "", 0, 0, end);
        }

        private HusbandryAction Hold()
        {
            return new HusbandryAction(HusbandryActionKind.Hold, Phase, 0, 0, 0, false, "", 0, 0, HusbandryEnd.None);
        }

        private static int Units(IReadOnlyDictionary<string, int> pack, string food)
        {
            // Zero for a null pack, an empty food name, an unknown item or a non-positive count.
            return pack != null && food.Length > 0 && pack.TryGetValue(food, out var n) && n > 0 ? n : 0;
        }

        /// <summary>The food the job means to give, and anything its animal will accept if that is empty.</summary>
        private string FoodAtHand(HusbandryView view)
        {
            // Past the last target, the job-wide Food is used. A tame job's only target carries
            // the same food.
            var food = index < targets.Count ? targets[index].Food : Food;
            if (Units(view.Pack, food) > 0)
            {
                return food;
            }

            // Otherwise anything the species is known to accept.
            var species = Species;
            // Feed and butcher jobs have no species, so it is looked up from the animal's prefab.
            if (species == null && index < targets.Count && view.Animals.TryGetValue(targets[index].Id, out var a))
            {
                species = HusbandryCatalog.ByPrefab(a.Prefab);
            }

            if (species != null)
            {
                foreach (var candidate in species.Preference)
                {
                    if (Units(view.Pack, candidate) > 0)
                    {
                        return candidate;
                    }
                }
            }

            return "";
        }

        private int FoodUnitsNeeded(HusbandryView view)
        {
            var feedings = 0;
            for (var i = index; i < targets.Count; i++)
            {
                feedings++;
            }

            // Taming wants more than one feeding, and the companion must never be the reason it was left short.
            if (Kind == HusbandryJobKind.Tame)
            {
                // Taming fetches enough for the drops still allowed, at least one. With feedings
                // 5, maxDrops is 8; after 6 drops this asks for min(5, 2) = 2, and after 8 it
                // still asks for 1.
                return Math.Max(1, Math.Min(fetchUnits, maxDrops - Drops));
            }

            return feedings;
        }

        public HusbandryAction Step(HusbandryView view)
        {
            if (Phase == HusbandryPhase.Ended)
            {
                // An ended job keeps returning its stored result.
                return new HusbandryAction(HusbandryActionKind.End, Phase, 0, 0, 0, false, "", 0, 0, Result);
            }

            if (view == null)
            {
                return Hold();
            }

            // A bad clock reading must not end a job (or wedge it) - say nothing and finish on the next good frame.
            if (double.IsNaN(view.Now) || double.IsInfinity(view.Now))
            {
                return Hold();
            }

            if (view.Now > deadline)
            {
                return End(Kind == HusbandryJobKind.Feed && Done > 0
                    ? HusbandryEnd.Fed
                    : Kind == HusbandryJobKind.Butcher && Done > 0
                        ? HusbandryEnd.Butchered
                        : HusbandryEnd.Timeout);
            }

            switch (Kind)
            {
                case HusbandryJobKind.Tame:
                    return StepTame(view);
                case HusbandryJobKind.Feed:
                    return StepFeed(view);
                case HusbandryJobKind.Butcher:
                    return StepButcher(view);
                default:
                    return End(HusbandryEnd.Cancelled);
            }
        }

        /// <summary>
        /// Fetching, for jobs that consume food. Once the pack holds something the animal will take, the job moves on;
        /// otherwise it asks the controller once for food and holds while that is running.
        /// </summary>
        private HusbandryAction StepFetch(HusbandryView view, HusbandryPhase next, string food)
        {
            if (FoodAtHand(view).Length > 0)
            {
                Enter(next, view.Now);
                // Re-entering Step lets the next phase act on this same frame, after the null,
                // clock and deadline checks again. This terminates because this branch is taken
                // only when food is at hand.
                return Step(view);
            }

            if (!fetchAsked)
            {
                fetchAsked = true;
                // The fetch timer restarts at the request, so FetchSeconds counts from asking, not
                // from entering Fetch.
                phaseSince = view.Now;
                return new HusbandryAction(HusbandryActionKind.FetchFood, Phase, 0, 0, 0, false, food,
                    FoodUnitsNeeded(view), 0, HusbandryEnd.None);
            }

            // Getting the food is the controller's to do, not the job's: it gets a limited time from the request.
            if (view.FetchRunning && (view.Now - phaseSince) <= FetchSeconds)
            {
                return Hold();
            }

            return End(HusbandryEnd.NoFood);
        }

        private HusbandryAction StepTame(HusbandryView view)
        {
            var species = Species;
            // A tame job always has exactly one target, added at creation.
            if (!view.Animals.TryGetValue(targets[0].Id, out var animal) || animal.Dead)
            {
                return End(HusbandryEnd.LostTarget);
            }

            if (animal.Tamed)
            {
                return End(HusbandryEnd.Tamed);
            }

            // The leash measures how far the animal has moved from where it stood at job start,
            // not where the companion is.
            if (TamingRules.Distance(animal.X, animal.Z, startX, startZ) > LeashMeters)
            {
                return End(HusbandryEnd.TooFar);
            }

            // A new last feeding means the animal ate.
            if (animal.LastFeeding != watchedFeeding)
            {
                watchedFeeding = animal.LastFeeding;
                if (Drops > 0)
                {
                    Eaten++;
                }

                Misses = 0;
            }

            if (animal.Hungry && !wasHungry)
            {
                startedIdle = view.Now;
            }

            wasHungry = animal.Hungry;

            var standOff = TamingRules.StandOff(species);

            switch (Phase)
            {
                case HusbandryPhase.Fetch:
                    // A hungry animal, or one never fed, still gets food; only a sated animal fed
                    // by others skips straight to Retreat.
                    if (!animal.Hungry && Drops == 0 && animal.LastFeeding != 0)
                    {
                        // Not hungry and already fed by someone else - nothing to give now.
                        Enter(HusbandryPhase.Retreat, view.Now);
                        return StepTame(view);
                    }

                    return StepFetch(view, HusbandryPhase.Approach, Food);

                case HusbandryPhase.Approach:
                    if (!animal.Hungry)
                    {
                        // It is no longer asking. Stop pestering it.
                        Enter(HusbandryPhase.Retreat, view.Now);
                        return StepTame(view);
                    }

                    if (Drops >= maxDrops)
                    {
                        return End(HusbandryEnd.NotEating);
                    }

                    if (FoodAtHand(view).Length == 0)
                    {
                        // Emptied mid-job - go and get more rather than drop at an empty space.
                        fetchAsked = false;
                        Enter(HusbandryPhase.Fetch, view.Now);
                        return StepTame(view);
                    }

                    var stand = TamingRules.DropStand(view.ConsumeSearchRange);
                    TamingRules.PointFrom(animal.X, animal.Z, view.X, view.Z, stand, out var goalX, out var goalZ);
                    if (TamingRules.Distance(view.X, view.Z, goalX, goalZ) <= 1.2f)
                    {
                        Enter(HusbandryPhase.Drop, view.Now);
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    return new HusbandryAction(HusbandryActionKind.Walk, Phase, goalX, goalZ,
                        0.6f, true, "", 0, animal.Id, HusbandryEnd.None);

                case HusbandryPhase.Drop:
                    var food = FoodAtHand(view);
                    if (food.Length == 0)
                    {
                        fetchAsked = false;
                        Enter(HusbandryPhase.Fetch, view.Now);
                        return StepTame(view);
                    }

                    // Facing is waited for at most FaceSeconds; after that the drop happens
                    // anyway, so a failed turn cannot stall the job.
                    if (!view.Facing && (view.Now - phaseSince) < FaceSeconds)
                    {
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    Drops++;
                    dropAt = view.Now;
                    Enter(HusbandryPhase.Retreat, view.Now);
                    // The action carries the Drop phase although the job has already entered
                    // Retreat, so the controller sees which phase produced the drop.
                    return new HusbandryAction(HusbandryActionKind.DropFood, HusbandryPhase.Drop, animal.X, animal.Z,
                        0, false, food, 1, animal.Id, HusbandryEnd.None);

                case HusbandryPhase.Retreat:
                    TamingRules.PointFrom(animal.X, animal.Z, view.X, view.Z, standOff, out goalX, out goalZ);
                    if (TamingRules.Distance(view.X, view.Z, animal.X, animal.Z) >= standOff - 1.2f)
                    {
                        Enter(HusbandryPhase.Watch, view.Now);
                        return StepTame(view);
                    }

                    return new HusbandryAction(HusbandryActionKind.Walk, Phase, goalX, goalZ,
                        1f, true, "", 0, animal.Id, HusbandryEnd.None);

                case HusbandryPhase.Watch:
                    var distance = TamingRules.Distance(view.X, view.Z, animal.X, animal.Z);
                    // Re-retreat only inside standOff - 2.4, while Retreat ends at standOff - 1.2.
                    // The 1.2 m band keeps the job from flipping between Retreat and Watch. With
                    // standOff 10, Retreat ends at 8.8 m and the animal must come closer than 7.6
                    // m to trigger it again.
                    if (distance < standOff - 2.4f)
                    {
                        // The animal came too close. Back off and start again.
                        Enter(HusbandryPhase.Retreat, view.Now);
                        return StepTame(view);
                    }

                    // A sated animal only holds. The deadline, a kill, the leash or taming ends
                    // the job from here.
                    if (!animal.Hungry)
                    {
                        // Not hungry right now: nothing to do but wait.
                        return Hold();
                    }

                    // Every drop so far has been eaten (or none was made yet).
                    var eaten = Drops == 0 || Eaten >= Drops;
                    if (!eaten)
                    {
                        // Give the animal time to find the drop, longer when it is alerted.
                        var since = Math.Max(dropAt, startedIdle);
                        // An alerted animal gets twice the wait, 90 s instead of 45 s.
                        if ((view.Now - since) < EatWaitSeconds * (animal.Alerted ? 2 : 1))
                        {
                            return Hold();
                        }
                    }

                    if (!eaten)
                    {
                        Misses++;
                        if (Misses >= MaximumMisses)
                        {
                            return End(HusbandryEnd.NotEating);
                        }
                    }

                    Enter(HusbandryPhase.Approach, view.Now);
                    return StepTame(view);

                default:
                    return Hold();
            }
        }

        // Every animal a feed job names: walk into range, let go of one food and move on.
        private HusbandryAction StepFeed(HusbandryView view)
        {
            // Each skipped animal moves the job back to Approach, unless it is still fetching, so the
            // next one starts with a fresh walk.
            while (index < targets.Count
                   && (!view.Animals.TryGetValue(targets[index].Id, out var current) || current.Dead || !current.Hungry))
            {
                // Animals that are gone, dead or no longer hungry are skipped.
                index++;
                if (Phase != HusbandryPhase.Approach && Phase != HusbandryPhase.Fetch)
                {
                    Enter(HusbandryPhase.Approach, view.Now);
                }
            }

            if (index >= targets.Count)
            {
                // An empty plan ends as LostTarget; otherwise the result is Fed, even when every
                // animal was skipped.
                return End(Done > 0
                    ? HusbandryEnd.Fed
                    : targets.Count == 0 ? HusbandryEnd.LostTarget : HusbandryEnd.Fed);
            }

            // The loop above guarantees this key is present.
            var animal = view.Animals[targets[index].Id];
            switch (Phase)
            {
                case HusbandryPhase.Fetch:
                    return StepFetch(view, HusbandryPhase.Approach, targets[index].Food);

                case HusbandryPhase.Approach:
                    var food = FoodAtHand(view);
                    if (food.Length == 0)
                    {
                        // What can be fed has been. "No food" is only the answer when nothing at all was given.
                        return Done > 0 ? End(HusbandryEnd.Fed) : End(HusbandryEnd.NoFood);
                    }

                    // Walk to the edge of the animal's search range and drop the food there.
                    var stand = TamingRules.DropStand(view.ConsumeSearchRange);
                    TamingRules.PointFrom(animal.X, animal.Z, view.X, view.Z, stand, out var goalX, out var goalZ);
                    // Feeding accepts any spot within stand + 1.2 m of the animal itself. Taming
                    // at 366 must reach within 1.2 m of the computed stand point.
                    if (TamingRules.Distance(view.X, view.Z, animal.X, animal.Z) <= stand + 1.2f)
                    {
                        Enter(HusbandryPhase.Drop, view.Now);
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    return new HusbandryAction(HusbandryActionKind.Walk, Phase, goalX, goalZ,
                        0.8f, false, "", 0, animal.Id, HusbandryEnd.None);

                case HusbandryPhase.Drop:
                    food = FoodAtHand(view);
                    if (food.Length == 0)
                    {
                        return Done > 0 ? End(HusbandryEnd.Fed) : End(HusbandryEnd.NoFood);
                    }

                    // Keep this sequence phased: face, one drop, then approach the next.
                    if (!view.Facing && (view.Now - phaseSince) < FaceSeconds)
                    {
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    Drops++;
                    Done++;
                    // The id is taken before the index moves on, so the drop names the animal just
                    // fed.
                    var fedId = targets[index].Id;
                    index++;
                    Enter(HusbandryPhase.Approach, view.Now);
                    return new HusbandryAction(HusbandryActionKind.DropFood, HusbandryPhase.Drop, animal.X, animal.Z,
                        0, false, food, 1, fedId, HusbandryEnd.None);

                default:
                    Enter(HusbandryPhase.Approach, view.Now);
                    return Hold();
            }
        }

        // Every animal is walked up to and struck, with a pause between swings and at most a few swings each.
        private HusbandryAction StepButcher(HusbandryView view)
        {
            // Without a knife the job ends at once, keeping a partial success if any animal was
            // already done.
            if (!view.HasKnife)
            {
                return Done > 0 ? End(HusbandryEnd.Butchered) : End(HusbandryEnd.NoKnife);
            }

            while (index < targets.Count
                   && (!view.Animals.TryGetValue(targets[index].Id, out var current) || current.Dead || !current.Tamed))
            {
                // Only tamed animals are butchered; one that is gone after being struck counts as done.
                if (Phase == HusbandryPhase.Strike && strikes > 0
                    && (!view.Animals.TryGetValue(targets[index].Id, out var done) || done.Dead))
                {
                    Done++;
                }

                index++;
                strikes = 0;
                Enter(HusbandryPhase.Approach, view.Now);
            }

            if (index >= targets.Count)
            {
                return End(Done > 0 ? HusbandryEnd.Butchered : HusbandryEnd.LostTarget);
            }

            var animal = view.Animals[targets[index].Id];
            var distance = TamingRules.Distance(view.X, view.Z, animal.X, animal.Z);

            switch (Phase)
            {
                case HusbandryPhase.Approach:
                    if (distance <= StrikeReach)
                    {
                        // Backdating the phase start by StrikeWaitSeconds means the first swing
                        // skips the pause and waits only for facing, up to FaceSeconds. Later
                        // swings reset phaseSince at 602, so each waits 4 s and then up to 3 s
                        // more for facing.
                        Enter(HusbandryPhase.Strike, view.Now - StrikeWaitSeconds);
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    return new HusbandryAction(HusbandryActionKind.Walk, Phase, animal.X, animal.Z,
                        1.4f, false, "", 0, animal.Id, HusbandryEnd.None);

                case HusbandryPhase.Strike:
                    // The 0.5 m margin past StrikeReach keeps the companion from switching back to
                    // Approach at the edge of reach.
                    if (distance > StrikeReach + 0.5f)
                    {
                        Enter(HusbandryPhase.Approach, view.Now);
                        return StepButcher(view);
                    }

                    // Pause between swings, facing the animal.
                    if ((view.Now - phaseSince) < StrikeWaitSeconds)
                    {
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    // Give up on this animal after the maximum number of swings.
                    if (strikes >= MaximumStrikes)
                    {
                        index++;
                        strikes = 0;
                        Enter(HusbandryPhase.Approach, view.Now);
                        return StepButcher(view);
                    }

                    if (!view.Facing && (view.Now - phaseSince) < StrikeWaitSeconds + FaceSeconds)
                    {
                        return new HusbandryAction(HusbandryActionKind.Face, Phase, animal.X, animal.Z, 0, false,
                            "", 0, animal.Id, HusbandryEnd.None);
                    }

                    strikes++;
                    phaseSince = view.Now;
                    return new HusbandryAction(HusbandryActionKind.Strike, Phase, animal.X, animal.Z, 0, false,
                        "", 0, animal.Id, HusbandryEnd.None);

                default:
                    Enter(HusbandryPhase.Approach, view.Now);
                    return Hold();
            }
        }
    }
}
