/*
 * Drives a companion through hand-feeding a planned list of tamed animals, one animal at a time.
 * Start builds a job from a HandFeedPlan with a fixed deadline 600 after the start time. The
 * caller then calls Step with a fresh HandFeedView each tick, carries out the returned
 * HandFeedAction, and reports every Hand action through NoteHanded before the next Step. Step
 * picks a target through Select, makes sure suitable food is carried or asks for a fetch, walks to
 * the target's stand, faces it and hands over one unit. Targets that vanish, stall, lack food or
 * refuse twice are recorded in Skips, and the job ends with a HandFeedEnd in Result.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable instruction returned by Step; only the fields that matter for Kind are set: X/Z
    /// for Walk, Face and Hand, Stop for Walk, Food and Units for FetchFood and Hand, End for End.
    /// </summary>
    public readonly struct HandFeedAction
    {
        public HandFeedActionKind Kind { get; }
        public float X { get; }
        public float Z { get; }
        public float Stop { get; }
        public string Food { get; }
        public int Units { get; }
        public long Target { get; }
        public HandFeedEnd End { get; }

        public HandFeedAction(HandFeedActionKind kind, float x = 0f, float z = 0f, float stop = 0f,
            string food = "", int units = 0, long target = 0L, HandFeedEnd end = HandFeedEnd.None)
        {
            Kind = kind;
            X = x;
            Z = z;
            Stop = stop;
            // A null food is stored as an empty string, so readers can test Food.Length without a
            // null check.
            Food = food ?? "";
            Units = units;
            Target = target;
            End = end;
        }

        public override string ToString()
        {
            // Prints the kind alone, or the kind and end reason joined by a slash when End is set,
            // e.g. End/Fed.
            return Kind + (End == HandFeedEnd.None ? "" : "/" + End);
        }
    }

    /// <summary>
    /// Snapshot of the world that the caller fills before each Step or Select; the job reads it
    /// during the call and stores no reference to it.
    /// </summary>
    public sealed class HandFeedView
    {
        /// <summary>
        /// Current time; every job timer is a difference of this value, and NaN or infinity makes
        /// Step hold and Select return 0.
        /// </summary>
        public double Now;

        public float X;
        public float Z;

        /// <summary>
        /// Whether the companion already faces the target; in the Hand phase Step keeps sending
        /// Face until this is true or 3 has passed since entering the phase.
        /// </summary>
        public bool Facing;

        public IReadOnlyDictionary<string, int> Pack = new Dictionary<string, int>();
        /// <summary>
        /// Readings of animals by id; a target whose id is absent here is recorded as Unreachable.
        /// </summary>
        public IReadOnlyDictionary<long, AnimalReading> Animals = new Dictionary<long, AnimalReading>();
        /// <summary>
        /// Feeding stand per animal, keyed by the same id as Animals; a target with no entry makes
        /// Step hold.
        /// </summary>
        public IReadOnlyDictionary<long, FeedStand> Stands = new Dictionary<long, FeedStand>();

        /// <summary>
        /// True while a fetch requested through a FetchFood action is still running; Step waits on
        /// it for at most 300 after the request.
        /// </summary>
        public bool FetchRunning;
    }

    public sealed class HandFeedJob
    {
        /// <summary>
        /// One planned feeding: animal id, its species and the food the planner chose.
        /// </summary>
        private sealed class Entry
        {
            internal long Id;
            internal HusbandrySpecies Species;
            internal string Food = "";
        }

        /// <summary>
        /// Animals still to feed; entries leave when fed, skipped, or found dead, untamed or no
        /// longer hungry.
        /// </summary>
        private readonly List<Entry> queue = new List<Entry>();
        /// <summary>
        /// Private ordinal copy of the reserve amounts, so later changes to the caller's dictionary
        /// do not change which preferred foods may be used.
        /// </summary>
        private readonly Dictionary<string, int> reserve;
        private readonly List<(long, HandFeedSkip)> skips = new List<(long, HandFeedSkip)>();

        private Entry cur;
        /// <summary>
        /// Absolute end time; it is never extended.
        /// </summary>
        private double deadline;
        /// <summary>
        /// When the current phase began; the Hand phase uses it to cap facing at 3.
        /// </summary>
        private double phaseSince;
        /// <summary>
        /// Start of the approach, restarted after a fetch wait; more than 40 since then skips the
        /// target as Stalled.
        /// </summary>
        private double approachSince;
        /// <summary>
        /// Last time the distance to the stand improved; more than 12 without improvement skips the
        /// target as Stalled.
        /// </summary>
        private double progressAt;
        private double fetchSince;
        /// <summary>
        /// Time the companion reached the stand point, or -1 while it is not there.
        /// </summary>
        private double arrivedAt = -1;

        private float bestDistance;
        /// <summary>
        /// Failed hand-overs of the current target; the second failure skips it as Refused.
        /// </summary>
        private int attempts;
        /// <summary>
        /// Fetch requests over the whole job, never reset per target; once 3 have been made, a
        /// target without food is skipped as NoFood without asking again.
        /// </summary>
        private int fetches;
        /// <summary>
        /// Set when Step returns Hand and cleared by NoteHanded; if still set at the next Step,
        /// that hand-over counts as a failed attempt.
        /// </summary>
        private bool handPending;
        /// <summary>
        /// A fetch has been requested for the current target and its outcome is not yet known.
        /// </summary>
        private bool fetchAsked;

        public HandFeedPhase Phase { get; private set; }
        public HandFeedEnd Result { get; private set; }
        public int Done { get; private set; }
        public int Targets { get; private set; }

        /// <summary>
        /// Идентификатор кормимого сейчас. 0 до первого хода и после конца.
        /// </summary>
        public long Current => cur == null ? 0L : cur.Id;

        public bool Active => Phase != HandFeedPhase.Ended;
        public IReadOnlyList<(long, HandFeedSkip)> Skips => skips;
        public int Skipped => skips.Count;

        public string Food => cur == null ? "" : cur.Food;

        private HandFeedJob(IReadOnlyDictionary<string, int> reserve)
        {
            this.reserve = new Dictionary<string, int>(StringComparer.Ordinal);
            if (reserve != null)
            {
                foreach (var pair in reserve)
                {
                    this.reserve[pair.Key] = pair.Value;
                }
            }
        }

        public static HandFeedJob Start(HandFeedPlan plan, IReadOnlyDictionary<string, int> reserve, double now)
        {
            var job = new HandFeedJob(reserve) { deadline = now + 300d + 300d };
            if (plan != null)
            {
                foreach (var assignment in plan.Assignments)
                {
                    job.queue.Add(new Entry { Id = assignment.Animal, Food = assignment.Food, Species = assignment.Species });
                }
            }

            // Targets keeps the planned count; Done and Skipped grow against it while the queue
            // shrinks.
            job.Targets = job.queue.Count;
            return job;
        }

        /// <summary>
        /// Ends the job from any phase; later Steps keep returning End with Cancelled.
        /// </summary>
        public HandFeedAction Cancel()
        {
            Result = HandFeedEnd.Cancelled;
            Phase = HandFeedPhase.Ended;
            cur = null;
            return new HandFeedAction(HandFeedActionKind.End, end: Result);
        }

        private HandFeedAction EndNow(HandFeedEnd end)
        {
            Result = end;
            Phase = HandFeedPhase.Ended;
            cur = null;
            return new HandFeedAction(HandFeedActionKind.End, end: end);
        }

        private static HandFeedAction Hold()
        {
            return new HandFeedAction(HandFeedActionKind.Hold);
        }

        private static int Units(IReadOnlyDictionary<string, int> pack, string food)
        {
            // Returns the positive carried count, or 0 when the pack is null, the name is empty,
            // the food is absent or its count is zero or negative.
            return pack != null && food.Length > 0 && pack.TryGetValue(food, out var have) && have > 0 ? have : 0;
        }

        private bool Valid(long id, HandFeedView view)
        {
            // A target stays valid only while present in the view, alive, tamed and hungry.
            return view.Animals.TryGetValue(id, out var a) && !a.Dead && a.Tamed && a.Hungry;
        }

        /// <summary>
        /// Clears per-target state after a feed or skip and puts Phase back to Approach, so the
        /// next Select starts the next target fresh.
        /// </summary>
        private void ResetTarget()
        {
            cur = null;
            attempts = 0;
            handPending = false;
            fetchAsked = false;
            arrivedAt = -1;
            Phase = HandFeedPhase.Approach;
        }

        /// <summary>
        /// Returns the id to feed, or 0 when none is left or the view is unusable. It keeps a
        /// still-valid current target without touching its timers; otherwise it drops it, prunes
        /// the queue, and picks the nearest remaining animal.
        /// </summary>
        public long Select(HandFeedView view)
        {
            if (Phase == HandFeedPhase.Ended || view == null || double.IsNaN(view.Now) || double.IsInfinity(view.Now))
            {
                return 0;
            }

            // Кормлю того же, пока голоден.
            if (cur != null)
            {
                if (Valid(cur.Id, view))
                {
                    return cur.Id;
                }

                // Only a target that vanished from the view is recorded; one that died, went wild
                // or was sated is dropped silently.
                if (!view.Animals.ContainsKey(cur.Id))
                {
                    skips.Add((cur.Id, HandFeedSkip.Unreachable));
                }

                queue.Remove(cur);
                ResetTarget();
            }

            // Walks backwards so RemoveAt does not shift entries not yet checked.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (!view.Animals.TryGetValue(queue[i].Id, out var a))
                {
                    skips.Add((queue[i].Id, HandFeedSkip.Unreachable));
                    queue.RemoveAt(i);
                }
                else if (a.Dead || !a.Tamed || !a.Hungry)
                {
                    queue.RemoveAt(i);
                }
            }

            Entry near = null;
            float distance = float.MaxValue;
            foreach (var entry in queue)
            {
                // Indexing cannot fail here: the loop above removed every entry missing from
                // Animals.
                var a = view.Animals[entry.Id];
                var d = HandFeedRules.Distance(view.X, view.Z, a.X, a.Z);
                // Nearest by animal position; on an exact tie the lower id wins, so the choice
                // does not depend on queue order.
                if (near == null || d < distance || (d == distance && entry.Id < near.Id))
                {
                    near = entry;
                    distance = d;
                }
            }

            if (near == null)
            {
                return 0;
            }

            cur = near;
            Phase = HandFeedPhase.Approach;
            // All per-target timers restart here. approachSince is otherwise set only after a fetch
            // wait, so the 40 limit covers every re-approach of one target.
            phaseSince = approachSince = progressAt = view.Now;
            bestDistance = float.MaxValue;
            arrivedAt = -1;
            attempts = 0;
            handPending = false;
            return cur.Id;
        }

        private string FoodAtHand(HandFeedView view, Entry e)
        {
            // The planned food is used whenever any unit is carried, even if that eats into the
            // reserve.
            if (Units(view.Pack, e.Food) > 0)
            {
                return e.Food;
            }

            // Otherwise the first preferred food carried above its reserve: 3 carried with reserve
            // 2 qualifies, 2 with reserve 2 does not.
            foreach (var liked in e.Species.Preference)
            {
                if (Units(view.Pack, liked) > FeedReserve.Of(reserve, liked))
                {
                    return liked;
                }
            }

            return "";
        }

        /// <summary>
        /// Units to fetch are the queued entries planned with this food, the current target
        /// included, minus what is carried, never below 1: 5 queued with 2 carried asks for 3, with
        /// 7 carried it still asks for 1.
        /// </summary>
        private int FetchUnits(HandFeedView view, string food)
        {
            var need = 0;
            foreach (var e in queue)
            {
                if (e.Food == food)
                {
                    need++;
                }
            }

            return Math.Max(1, need - Units(view.Pack, food));
        }

        /// <summary>
        /// Records the reason for the current target, drops it, and returns Hold so the next Step
        /// selects another one.
        /// </summary>
        private HandFeedAction Skip(HandFeedSkip why)
        {
            if (cur != null)
            {
                skips.Add((cur.Id, why));
                queue.Remove(cur);
            }

            ResetTarget();
            return Hold();
        }

        /// <summary>
        /// Advances the job one tick and returns the next action. The order matters: end and
        /// deadline first, then the unreported hand-over, then target choice, food, reach and
        /// walking.
        /// </summary>
        public HandFeedAction Step(HandFeedView view)
        {
            if (Phase == HandFeedPhase.Ended)
            {
                return new HandFeedAction(HandFeedActionKind.End, end: Result);
            }

            if (view == null || double.IsNaN(view.Now) || double.IsInfinity(view.Now))
            {
                return Hold();
            }

            if (view.Now > deadline)
            {
                // Reaching the deadline counts as Fed if at least one animal was fed.
                return EndNow(Done > 0 ? HandFeedEnd.Fed : HandFeedEnd.Timeout);
            }

            if (handPending)
            {
                handPending = false;
                attempts++;
                if (attempts >= 2)
                {
                    return Skip(HandFeedSkip.Refused);
                }
            }

            var id = Select(view);
            if (id == 0 || cur == null)
            {
                if (Done > 0)
                {
                    return EndNow(HandFeedEnd.Fed);
                }

                // With nobody fed the result follows the skip reasons: only NoFood skips give
                // NoFood, any Unreachable or Stalled skip gives NothingReachable, and no skips or
                // only Refused ones give Fed.
                var noFood = false;
                var rest = false;
                foreach (var (_, reason) in skips)
                {
                    if (reason == HandFeedSkip.NoFood)
                    {
                        noFood = true;
                    }
                    else if (reason == HandFeedSkip.Unreachable || reason == HandFeedSkip.Stalled)
                    {
                        rest = true;
                    }
                }

                return EndNow(noFood && !rest ? HandFeedEnd.NoFood : rest ? HandFeedEnd.NothingReachable : HandFeedEnd.Fed);
            }

            var a = view.Animals[id];
            var food = FoodAtHand(view, cur);
            if (food.Length == 0)
            {
                // First time without food for this target: request a fetch of the planned food,
                // unless the job-wide limit of 3 is used up.
                if (!fetchAsked)
                {
                    if (fetches >= 3)
                    {
                        return Skip(HandFeedSkip.NoFood);
                    }

                    fetchAsked = true;
                    fetches++;
                    fetchSince = view.Now;
                    return new HandFeedAction(HandFeedActionKind.FetchFood, food: cur.Food, units: FetchUnits(view, cur.Food), target: id);
                }

                // A fetch that has finished or passed 300 without bringing usable food skips the
                // target as NoFood.
                if (view.FetchRunning && view.Now - fetchSince <= 300d)
                {
                    return Hold();
                }

                return Skip(HandFeedSkip.NoFood);
            }

            // Food came after a fetch: restart the approach and progress timers so the wait does
            // not count against the 40 and 12 limits.
            if (fetchAsked)
            {
                approachSince = progressAt = view.Now;
            }

            fetchAsked = false;
            // Without a stand reading the job holds, and only the deadline ends that wait.
            if (!view.Stands.TryGetValue(id, out var stand))
            {
                return Hold();
            }

            // Entering reach switches to Hand; leaving reach during Hand returns to Approach and
            // clears the arrival time.
            if (stand.InReach && Phase == HandFeedPhase.Approach)
            {
                Phase = HandFeedPhase.Hand;
                phaseSince = view.Now;
            }
            else if (!stand.InReach && Phase == HandFeedPhase.Hand)
            {
                Phase = HandFeedPhase.Approach;
                arrivedAt = -1;
            }

            if (Phase == HandFeedPhase.Hand)
            {
                // Face first, but for no more than 3 after entering Hand; after that it hands over
                // even when not facing.
                if (!view.Facing && view.Now - phaseSince < 3d)
                {
                    return new HandFeedAction(HandFeedActionKind.Face, a.X, a.Z, target: id);
                }

                handPending = true;
                return new HandFeedAction(HandFeedActionKind.Hand, a.X, a.Z, 0f, food, 1, id);
            }

            // An unknown stand position cannot be walked to, so the target is skipped as
            // Unreachable.
            if (!stand.Known)
            {
                return Skip(HandFeedSkip.Unreachable);
            }

            var distance = HandFeedRules.Distance(view.X, view.Z, stand.X, stand.Z);

            // At the stand point but still not in reach: face the animal and wait, and after more
            // than 2.5 there skip it as Unreachable.
            if (distance <= 0.6f)
            {
                if (arrivedAt < 0)
                {
                    arrivedAt = view.Now;
                }

                if (view.Now - arrivedAt > 2.5)
                {
                    return Skip(HandFeedSkip.Unreachable);
                }

                return new HandFeedAction(HandFeedActionKind.Face, a.X, a.Z, target: id);
            }

            arrivedAt = -1;
            if (view.Now - approachSince > 40d)
            {
                return Skip(HandFeedSkip.Stalled);
            }

            // Progress needs a gain of more than 0.5 on the best distance: from 10, 9.6 does not
            // count but 9.4 does. The first reading always counts because bestDistance starts at
            // MaxValue.
            if (distance < bestDistance - 0.5f)
            {
                bestDistance = distance;
                progressAt = view.Now;
            }
            else if (view.Now - progressAt > 12d)
            {
                return Skip(HandFeedSkip.Stalled);
            }

            return new HandFeedAction(HandFeedActionKind.Walk, stand.X, stand.Z, 0.5f, target: id);
        }

        /// <summary>
        /// Reports the result of the last Hand action. Success counts the animal as fed and moves
        /// on; failure adds an attempt, and the second failure skips the target as Refused. With no
        /// target it only clears the pending flag.
        /// </summary>
        public void NoteHanded(bool ok)
        {
            if (cur == null)
            {
                handPending = false;
                return;
            }

            handPending = false;
            if (ok)
            {
                Done++;
                queue.Remove(cur);
                ResetTarget();
                return;
            }

            attempts++;
            if (attempts >= 2)
            {
                Skip(HandFeedSkip.Refused);
            }
        }
    }
}
