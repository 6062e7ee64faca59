/*
 * Runs a companion's animal-husbandry work: collecting homestead produce, luring an animal into a
 * pen, hand-feeding, and a single feed, tame or butcher job. Each of these is a job object stepped
 * once per frame with a view rebuilt from the live world, so the animal and the pack decide
 * progress. Drive (or StepLure while luring) picks the running round, builds its view, takes one
 * action and either returns movement and facing outputs or performs the world write itself.
 * Starting a round records the ZDO command nonce, and a later change of that value cancels the
 * round on its next step. Finishing a round clears its state, raises the concluded flag for
 * ConsumeConcluded and may speak, with one pacer quieting repeated reports from the unprompted
 * standing feed check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Animal husbandry. The body approaches a pen and drops feed for an animal one unit at a
/// time. It also lures animals into pens, hand-feeds them, collects what the homestead
/// produces, and butchers tame animals with a knife. Progress is re-read from the world
/// every frame, so the animal and the pack are the source of truth.
/// </summary>
public sealed class CompanionHusbandry : MonoBehaviour
{
    /// <summary>
    /// The running collect round, or null when none is running; FinishCollect nulls it, and
    /// CollectActive also checks the job's own Active flag.
    /// </summary>
    private CollectRoundJob collect;
    /// <summary>
    /// The world scan the running round was planned from; BuildCollectView, DoExtract and
    /// FinishCollect look targets up in it by id.
    /// </summary>
    private CollectScan collectScan;
    private CollectPlan collectPlan;
    /// <summary>
    /// Time.timeAsDouble when the last round ended or was refused as not worth it; passed to
    /// HomeCollectRules.Due together with lastCollectEmpty.
    /// </summary>
    private double lastCollectEnd;
    private bool lastCollectEmpty;
    /// <summary>
    /// Set from the last pickup's full flag, so the view reports a full pack even when the weight
    /// check alone would not.
    /// </summary>
    private bool collectCarryFull;
    /// <summary>
    /// True only once a deposit was actually started this round; FinishCollect counts items as
    /// deposited only while it is set.
    /// </summary>
    private bool collectDepositStarted;
    /// <summary>
    /// Last known ground spot of the current target: pickups search around it, and when the target
    /// is gone the body walks back to it.
    /// </summary>
    private Vector3 collectLastSpot;
    /// <summary>
    /// PlanCollectRound's cached plan with the time it was made and the force flag it was made
    /// with; a cached plan is reused only for the same flag.
    /// </summary>
    private CollectPlan cachedPlan;
    private float cachedPlanAt;
    private bool cachedPlanForce;
    private const float PlanCacheSeconds = 5f;
    /// <summary>
    /// Units the last finished round got, shown by CollectUnits while no round runs.
    /// </summary>
    private int lastCollectUnits;
    /// <summary>
    /// ZDO key holding the owner's encoded husbandry settings; read by Settings and written by
    /// Save.
    /// </summary>
    internal const string StateKey = "lc_husbandry_v1";
    /// <summary>
    /// Seconds between unprompted standing feed checks; a failing streak can push the next check
    /// later through the pacer.
    /// </summary>
    internal const float StandingFeedIntervalSeconds = 120f;
    private CompanionHumanoid body;
    private ZNetView view;
    /// <summary>
    /// The feed, tame or butcher job; starting a collect, hand-feed or lure round sets it to null,
    /// so only one kind of round runs at a time.
    /// </summary>
    private HusbandryJob job;
    /// <summary>
    /// How many more animals to tame after the current one; Finish passes one less to the next tame
    /// when this one ends tamed.
    /// </summary>
    private int tameRemaining;
    /// <summary>
    /// True while a food fetch started by the job may still be running; BuildView clears it as soon
    /// as the body is no longer restocking.
    /// </summary>
    private bool fetchPending;
    /// <summary>
    /// Raised when any round ends or is cancelled; ConsumeConcluded reads and clears it.
    /// </summary>
    private bool concluded;
    /// <summary>
    /// Time.time before which StandingFeed returns at once.
    /// </summary>
    private float nextStandingCheck;
    /// <summary>
    /// True while the running hand-feed round was started by the standing check rather than on
    /// request; it decides whether the pacer judges the round.
    /// </summary>
    private bool handStanding;
    /// <summary>
    /// Same as handStanding, for a feed job started by the standing check.
    /// </summary>
    private bool feedStanding;
    /// <summary>
    /// Set by NoteFacing and cleared each time a job view is built, so a facing report counts for
    /// one frame only.
    /// </summary>
    private bool facing;
    /// <summary>
    /// Command nonce taken when the round started; a different value on the ZDO later cancels the
    /// round.
    /// </summary>
    private long runNonce;
    private PenLureJob lure;
    private Character lureAnimal;
    private Door lureDoor;
    /// <summary>
    /// Further animals to tame once the lured animal is penned; handed to StartTame.
    /// </summary>
    private int lureAlsoAfter;
    /// <summary>
    /// The lured animal's penned check runs at most once a second; lurePenClosed holds the last
    /// answer between checks.
    /// </summary>
    private float lurePenCheckAt;
    private bool lurePenClosed;
    /// <summary>
    /// Keeps the request to close the pen to a single message per lure.
    /// </summary>
    private bool lureAsked;
    private HandFeedJob hand;
    /// <summary>
    /// The plan of the running hand round, kept so skip reports can name each animal's species.
    /// </summary>
    private HandFeedPlan handPlan;
    /// <summary>
    /// True while a food fetch started by the hand round may still be running; BuildHandView clears
    /// it when restocking stops.
    /// </summary>
    private bool handFetchPending;

    /// <summary>
    /// Per item, how many units the pack held when the round started; gains are measured against
    /// it. Ordinal keys, so item names match exactly.
    /// </summary>
    private readonly Dictionary<string, int> collectBaseline = new(StringComparer.Ordinal);
    /// <summary>
    /// Per item, units this round picked up; at deposit time it is replaced by the pack's measured
    /// gain over the baseline.
    /// </summary>
    private readonly Dictionary<string, int> collectGot = new(StringComparer.Ordinal);
    /// <summary>Why a deposit was not started, so a round that gathered everything TO THE
    /// BODY but emptied nothing into a chest still says the truth when the pack then filled.</summary>
    private string collectDepositReason = "";

    /// <summary>
    /// Animal id to live character for the feed, tame, butcher or hand job; every Start method
    /// clears and refills it.
    /// </summary>
    private readonly Dictionary<long, Character> characters = new();
    /// <summary>
    /// Species prefab of the tame run, used to start the next animal of the same species.
    /// </summary>
    private string tameSpecies = "";
    /// <summary>
    /// The tame animal being struck by an ordered butcher strike; set only around the Damage call
    /// in Strike and reset even if that call throws.
    /// </summary>
    internal static Character Butchering;
    /// <summary>
    /// Shared by standing feed jobs and standing hand rounds: it counts failing rounds, decides
    /// whether a repeated reason is said again and sets the delay before the next check.
    /// </summary>
    private readonly StandingFeedPacer standingPacer = new();

    /// <summary>
    /// Food to tame with once the lured animal is penned; never null, an absent food is stored as
    /// an empty string.
    /// </summary>
    private string lureFood = "";

    /// <summary>
    /// Lease telling the companion how to treat the lured or tamed animal in combat; RenewHoldFire
    /// and the lure code grant and revoke it.
    /// </summary>
    internal readonly HoldFireLease HoldFire = new();
    /// <summary>
    /// Ids of the animals the hand plan assigned, in plan order; only these are read into the hand
    /// view.
    /// </summary>
    private readonly List<long> handIds = new();
    /// <summary>
    /// Per animal, the last computed feeding stand, reused briefly by StandOf.
    /// </summary>
    private readonly Dictionary<long, StandCache> handStands = new();

    /// <summary>
    /// True only while a collect round exists and its job still reports itself active.
    /// </summary>
    internal bool CollectActive => collect != null && collect.Active;

    /// <summary>
    /// Whether an unforced round would be allowed now by the timing rule; force is always false
    /// here.
    /// </summary>
    internal bool CollectDue => HomeCollectRules.Due(Time.timeAsDouble, lastCollectEnd, lastCollectEmpty, false);

    /// <summary>
    /// During a round, the units picked up so far (or the measured gain after a deposit began);
    /// otherwise the total of the last finished round.
    /// </summary>
    internal int CollectUnits => collect != null
        ? collectGot.Values.Sum()
        : lastCollectUnits;

    /// <summary>
    /// Localized list of the plan's expected units, such as "item 3, item 2", skipping zero
    /// entries.
    /// </summary>
    internal static string CollectSummary(CollectPlan plan)
    {
        return Summary(plan!.Expected, localized: true);
    }

    /// <summary>
    /// Reads the homestead and plans a round without starting it; the same plan is reused
    /// for a few seconds.
    /// </summary>
    internal CollectPlan PlanCollectRound(bool force = false)
    {
        // A dead or not yet ready body gets a fresh refusal that is not cached, so the next call
        // reads the world again.
        if (body == null || body.IsDead() || !body.StateReady)
        {
            return new CollectPlan { Refusal = CollectRefusal.NothingReady };
        }

        // Example: a plan made at Time.time 10 without force is returned again at 14, but at 15 (5
        // seconds later) or for a forced call the homestead is read again.
        if (cachedPlan != null && cachedPlanForce == force && Time.time - cachedPlanAt < PlanCacheSeconds)
        {
            return cachedPlan;
        }

        cachedPlan = HomeCollectRules.Plan(CollectWorld.Read(body, force).Facts);
        cachedPlanAt = Time.time;
        cachedPlanForce = force;
        return cachedPlan;
    }

    /// <summary>Starts a round without force and without announcing it.</summary>
    internal bool TryStartCollectRound(out string reason)
    {
        return TryStartCollectRound(false, false, out reason);
    }

    /// <summary>
    /// Starts a collect round when this instance owns the body, the body is idle and a round
    /// is due and worth it.
    /// </summary>
    internal bool TryStartCollectRound(bool force, bool announce, out string reason)
    {
        // Each refusal below leaves reason set and returns false without touching any round state;
        // only the first failing check is reported.
        reason = "";
        // Only the ZDO owner may start a round, because the round writes to the pack and the
        // world.
        if (body == null || view == null || !view.IsValid() || !view.IsOwner())
        {
            reason = "not the owner";
            return false;
        }

        if (body.IsDead() || !body.StateReady)
        {
            reason = "not ready";
            return false;
        }

        // Any running round of another kind (lure, hand, job) or a running collect round blocks a
        // new one.
        if (Active)
        {
            reason = "busy: " + Describe();
            return false;
        }

        if (body.InventoryMutationLocked)
        {
            reason = "inventory locked";
            return false;
        }

        // A base errand on the same body also blocks a round; a missing logistics component counts
        // as no errand.
        CompanionLogistics logistics = body.GetComponent<CompanionLogistics>();
        if (logistics != null && logistics.Active)
        {
            reason = "a base errand is running";
            return false;
        }

        // Only the default mode, staying put and standing guard let a round start on its
        // own; any other order waits unless the round is forced.
        CompanionMode mode = body.Mode;
        if (!force && mode != CompanionMode.Follow && mode != CompanionMode.Stay && mode != CompanionMode.Guard)
        {
            reason = "busy with an order (mode " + mode + ")";
            return false;
        }

        double now = Time.timeAsDouble;
        // With force the timing rule is still consulted, so any force handling lives in
        // HomeCollectRules.Due.
        if (!HomeCollectRules.Due(now, lastCollectEnd, lastCollectEmpty, force))
        {
            reason = "too soon after the last round";
            return false;
        }

        // The scan is read fresh here rather than taken from PlanCollectRound's cache, and kept as
        // collectScan for the whole round.
        CollectScan scan = CollectWorld.Read(body, force);
        CollectPlan plan = HomeCollectRules.Plan(scan.Facts);
        if (!plan.Worth)
        {
            lastCollectEnd = now;            // do not re-read soon while the pens are empty
            // A refused round is recorded as an empty one, so Due judges the next attempt as
            // coming after an empty round.
            lastCollectEmpty = true;
            // Refusal text: below threshold shows the unit count, no room names the pack, anything
            // else is "nothing ready".
            reason = plan.Refusal == CollectRefusal.BelowThreshold
                ? "not worth a round yet: " + plan.TotalUnits + " unit(s) ready"
                : plan.Refusal == CollectRefusal.NoRoom ? "no room in the pack" : "nothing ready";
            if (announce)
            {
                // Only when announcing does the commander hear the refusal; the "nothing ready"
                // line also carries the eggs-left note when the flock has eggs to spare.
                body.TellCommander(plan.Refusal == CollectRefusal.BelowThreshold
                    ? T("husb.collect.below", plan.TotalUnits)
                    : plan.Refusal == CollectRefusal.NoRoom ? T("husb.collect.noroom") : T("husb.collect.nothing") + EggsLeftNote(plan));
            }

            return false;
        }

        // Clears the feed/tame/butcher and hand state so the collect round is the only one
        // running.
        characters.Clear();
        job = null;
        hand = null;
        tameRemaining = 0;
        fetchPending = false;

        collectScan = scan;
        collectPlan = plan;
        collect = CollectRoundJob.Start(plan, now);
        collectBaseline.Clear();
        collectGot.Clear();
        // Deposit state from an earlier round must not leak into this one's report.
        collectCarryFull = collectDepositStarted = false;
        collectDepositReason = "";
        lastCollectUnits = 0;
        // Baseline per expected item: e.g. 4 units already carried means a pack count of 9 at the
        // end reads as a gain of 5.
        foreach (string item in plan.Expected.Keys)
        {
            collectBaseline[item] = EconomyInventory.Count(body.GetInventory(), item);
        }

        concluded = false;
        // Any new command issued after this point changes the ZDO nonce and cancels the round.
        runNonce = CommandNonce();
        // On success reason holds the plain, unlocalized summary of expected units for the caller.
        reason = Summary(plan.Expected);
        CompanionDiagnostics.Record(body, "husbandry",
            "collect round start; targets=" + plan.Targets.Count
            + "; expected=" + string.Join(",", plan.Expected.Select(p => p.Key + ":" + p.Value))
            + "; eggsLeft=" + plan.EggsLeft
            + "; flock=" + plan.Hens + "+" + plan.Chicks + "/" + plan.FlockCap
            + "; force=" + force
            + "; radius=" + scan.Facts.Radius.ToString("0", CultureInfo.InvariantCulture));
        if (announce)
        {
            body.TellCommander(T("husb.collect.start", Summary(plan.Expected, localized: true)));
        }

        return true;
    }

    /// <summary>
    /// Appended to collect messages only when the plan reports eggs left; it gives the flock size
    /// (hens plus chicks), its cap and the egg count.
    /// </summary>
    private static string EggsLeftNote(CollectPlan plan)
    {
        return plan.EggsLeft > 0
            ? T("husb.collect.eggsleft", plan.Hens + plan.Chicks, plan.FlockCap, plan.EggsLeft)
            : "";
    }

    /// <summary>
    /// Joins positive entries as "key count" separated by commas; with localized the key is turned
    /// into an item name. Example: {a:3, b:0} gives "a 3".
    /// </summary>
    private static string Summary(IEnumerable<KeyValuePair<string, int>> units, bool localized = false)
    {
        return string.Join(", ",
            units.Where(p => p.Value > 0).Select(p => (localized ? HusbandryDialogueAdapter.ItemName(p.Key) : p.Key) + " " + p.Value.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Progress counts skipped targets as handled: 2 done and 1 skipped of 5 targets shows 3 of 5.
    /// </summary>
    internal string DescribeCollect()
    {
        return collect != null
            ? T("husb.collect.job", collect.Done + collect.Skips.Count, collect.Targets)
            : "";
    }

    /// <summary>
    /// Only a running round is cancelled; otherwise an empty string tells the caller there was
    /// nothing to cancel.
    /// </summary>
    internal string CancelCollect()
    {
        if (collect == null || !collect.Active)
        {
            return "";
        }

        // Described before FinishCollect, which nulls the round the description reads from.
        string described = DescribeCollect();
        collect.Cancel();
        // The silent finish still records the diagnostics and sets the timing state, so Due treats
        // a cancel like any ended round.
        FinishCollect(CollectEnd.Cancelled, speak: false);
        return T("husb.end.cancelled", described);
    }

    // ---- collect driving ---------------------------------------------------

    private CollectView BuildCollectView()
    {
        // Builds the round's view for this frame: position and time always, target data only while
        // the round has a current target and a scan.
        CollectView view = new()
        {
            Now = Time.timeAsDouble,
            X = base.transform.position.x,
            Z = base.transform.position.z,
        };
        // Reports a running deposit only for a deposit this round started, so an unrelated store
        // trip is not taken as this round's.
        view.DepositRunning = collectDepositStarted && CollectWorld.Depositing(body);
        CollectTarget target = collect.Current;
        if (target == null || collectScan == null)
        {
            return view;
        }

        // In Settle and Gather the body works the output spot of a source rather than the source
        // itself.
        bool settling = collect.Phase == CollectPhase.Settle || collect.Phase == CollectPhase.Gather;
        // Targets that need extracting are sources from the scan; other targets are single dropped
        // items.
        if (target.NeedsExtract)
        {
            if (collectScan.Sources.TryGetValue(target.Id, out Component source)
                && source != null)
            {
                view.TargetPresent = true;
                view.Level = CollectWorld.LevelOf(source);
                // Away from settling the body walks to the source; while settling it watches the
                // spout where output lands.
                Vector3 where = settling ? CollectWorld.SpoutOf(source) : source.transform.position;
                view.SpotX = where.x;
                view.SpotZ = where.z;
                collectLastSpot = where;
                if (settling)
                {
                    // While settling, the nearest lying unit of this target's item takes over
                    // the spot.
                    LyingRead lying = CollectWorld.ReadLying(where, target.Item, base.transform.position,
                        out Vector3 lyingSpot);
                    view.Lying = lying.Units;
                    if (lying.Any)
                    {
                        view.SpotX = lyingSpot.x;
                        view.SpotZ = lyingSpot.z;
                        collectLastSpot = lyingSpot;
                    }
                }

                // Room in the pack for an extract is only checked before extracting, not while
                // collecting the output.
                if (!settling)
                {
                    view.RoomForExtract = CollectWorld.RoomFor(body, source, view.Level);
                }
            }
        }
        else if (collectScan.Drops.TryGetValue(target.Id, out ItemDrop drop) && drop != null)
        {
            Vector3 spot = drop.transform.position;
            view.TargetPresent = true;
            view.SpotX = spot.x;
            view.SpotZ = spot.z;
            collectLastSpot = spot;
            view.Lying = target.Kind == CollectKind.Eggs  // one drop may hold a whole stack
                ? Math.Max(1, drop.m_itemData?.m_stack ?? 1)
                : CollectWorld.Lying(spot, target.Item);
        }
        else
        {
            // Gone between the scan and this frame: walk to where it last lay.
            view.SpotX = collectLastSpot.x;
            // TargetPresent stays false, so the job can tell the target vanished while the body
            // still has a place to go.
            view.SpotZ = collectLastSpot.z;
        }

        Inventory inventory = body.GetInventory();
        // Full when the last pickup said so or weight is within 0.05 of the limit; e.g. a limit of
        // 300 and a weight of 299.96 counts as full.
        view.CarryFull = collectCarryFull
            || inventory.GetTotalWeight() >= body.MaxCarryWeight() - 0.05f;
        return view;
    }

    /// <summary>
    /// Maps one <see cref="CollectAction" /> onto the hold/method vocabulary the body's drive
    /// already uses for the other home-pen jobs, and executes the world writes the job cannot.
    /// </summary>
    private bool DriveCollect(bool threat, out bool move, out Vector3 destination,
        out float stopDistance, out bool face, out Vector3 look, out string status)
    {
        // Outputs default to standing still at the current position; a false return means this
        // round claims no movement this frame.
        move = false;
        destination = base.transform.position;
        stopDistance = 1f;
        face = false;
        look = base.transform.position;
        status = "";
        if (collect == null)
        {
            return false;
        }

        if (body.IsDead() || !body.StateReady)
        {
            return false;
        }

        // A new command since the round started cancels it silently on the next step.
        if (CommandNonce() != runNonce)
        {
            collect.Cancel();
            FinishCollect(CollectEnd.Cancelled, speak: false);
            return false;
        }

        status = DescribeCollect();
        // Status is filled before this early return, so a paused round still reports its progress.
        if (threat && collect.Phase != CollectPhase.Deposit)
        {
            // A threat pauses the round, except while depositing.
            return false;
        }

        CollectView view = BuildCollectView();
        CollectAction action = collect.Step(view);
        // Described again after Step, since stepping may have advanced or skipped a target.
        status = DescribeCollect();
        switch (action.Kind)
        {
            case CollectActionKind.Walk:
                move = true;
                destination = Ground(action.X, action.Z);
                // Stop distance never goes below 0.5 m, whatever the job asks.
                stopDistance = Mathf.Max(0.5f, action.Stop);
                return true;
            case CollectActionKind.Face:
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case CollectActionKind.Extract:
                // The extract happens in this frame while the body keeps facing the spot.
                DoExtract(action);
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case CollectActionKind.PickUp:
                DoPickUp(action);
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case CollectActionKind.Deposit:
                // The deposit is started and the round yields this frame; later steps hold until
                // the deposit finishes.
                BeginCollectDeposit();
                return false;
            case CollectActionKind.Hold:
                // Holding keeps the body in place, except during Deposit, where false leaves the
                // body free to carry out the deposit.
                return collect.Phase != CollectPhase.Deposit;
            case CollectActionKind.End:
                // The job's own result decides the end reason, and the report is spoken.
                FinishCollect(collect.Result, speak: true);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Any missing source is reported to the job as a failed extract with level 0, so the job can
    /// move on.
    /// </summary>
    private void DoExtract(CollectAction action)
    {
        double now = Time.timeAsDouble;
        if (collectScan == null || !collectScan.Sources.TryGetValue(action.Target, out Component source)
            || source == null)
        {
            collect.NoteExtracted(false, now, 0);
            return;
        }

        int level = CollectWorld.LevelOf(source);
        bool ok = CollectWorld.Extract(body, source, out string refusal);
        // The level is passed only when the extract succeeded; a refusal records the world's
        // reason in diagnostics.
        collect.NoteExtracted(ok, now, ok ? level : 0);
        CompanionDiagnostics.RecordDecision(body, "husbandry",
            "collect extract " + source.GetType().Name + " " + action.Item
            + " level=" + level + (ok ? " ok (stock Interact)" : " refused: " + refusal));
    }

    private void DoPickUp(CollectAction action)
    {
        // Picks up around the spot BuildCollectView set this same frame and adds the units to
        // collectGot.
        CollectTarget target = collect.Current;
        if (target == null || collectScan == null)
        {
            return;
        }

        Vector3 near = collectLastSpot;
        int units = CollectWorld.PickUp(body, near, target, out bool full);
        collectCarryFull = full;

        if (units > 0)
        {
            // A missing key reads as 0, so the first pickup of an item starts its sum.
            collectGot.TryGetValue(action.Item, out int sum);
            collectGot[action.Item] = sum + units;
        }

        // The job learns the units and whether the world still reports output on its way.
        collect.NotePicked(units, CollectWorld.LastPickWaiting);
        CompanionDiagnostics.RecordDecision(body, "husbandry",
            "collect pick up " + action.Item + " +" + units
            + (full ? " (pack full)" : "") + " [" + CollectWorld.LastPickNote + "]");
    }

    /// <summary>
    /// Starts depositing what the round added to the pack; the round then holds until
    /// <see cref="CollectWorld.Depositing" /> goes false.
    /// </summary>
    private void BeginCollectDeposit()
    {
        // Recomputes the gain per baseline item from the pack: baseline 2 and 7 now moves 5; fewer
        // than the baseline counts as 0 rather than negative.
        Inventory after = body.GetInventory();
        Dictionary<string, int> moved = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> at in collectBaseline)
        {
            int extra = Math.Max(0, EconomyInventory.Count(after, at.Key) - at.Value);
            if (extra > 0)
            {
                moved[at.Key] = extra;
            }
        }

        // collectGot becomes the measured gain, so later reports count what is really in the pack
        // rather than the pickup tally.
        collectGot.Clear();
        foreach (KeyValuePair<string, int> item in moved)
        {
            collectGot[item.Key] = item.Value;
        }

        collectDepositStarted = false;
        // Nothing gained means no deposit is started and no refusal reason is kept for the report.
        if (moved.Count == 0)
        {
            collectDepositReason = "";
            return;
        }

        // The refusal reason is kept for the end report, so it can explain why gathered units
        // stayed in the pack.
        collectDepositStarted = CollectWorld.BeginDeposit(body, moved, out collectDepositReason);
        CompanionDiagnostics.RecordDecision(body, "husbandry",
            "collect deposit " + string.Join(",", moved.Select(p => p.Key + ":" + p.Value))
            + (collectDepositStarted ? " started" : " refused: " + collectDepositReason));
    }

    /// <summary>Reports how a collect round ended and records it.</summary>
    private void FinishCollect(CollectEnd end, bool speak)
    {
        // Compares the pack with the baseline again to split the round's yield into got, kept in
        // the pack and deposited.
        CollectRoundJob ended = collect;
        Inventory after = body.GetInventory();
        Dictionary<string, int> got = new(StringComparer.Ordinal);
        Dictionary<string, int> deposited = new(StringComparer.Ordinal);
        Dictionary<string, int> kept = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> at in collectBaseline)
        {
            // The gain still in the pack; a deposit may have moved the rest away already.
            int now = Math.Max(0, EconomyInventory.Count(after, at.Key) - at.Value);
            int total = now;
            if (collectGot.TryGetValue(at.Key, out int carried))
            {
                // What was gathered may already be in a chest: the larger of the count
                // carried and the pack's gain.
                total = Math.Max(carried, now);
            }

            if (total > 0)
            {
                got[at.Key] = total;
            }

            if (now > 0)
            {
                kept[at.Key] = now;
            }

            if (collectDepositStarted && total - now > 0)
            {
                deposited[at.Key] = total - now;
            }
        }

        // Counts the skips that ended as stalled or refused; the report receives it with the rest.
        int budget = ended.Skips.Count(s =>
            s.Item2 == CollectSkip.Stalled || s.Item2 == CollectSkip.Refused);
        Dictionary<string, int> lying = new(StringComparer.Ordinal);
        // Output left lying in the world is reported only for items the round was collecting, and
        // only when the scan and plan still exist.
        if (collectScan != null && collectPlan != null)
        {
            try
            {
                foreach (KeyValuePair<string, int> at in CollectWorld.LeftLying(collectScan, collectPlan))
                {
                    if (at.Value > 0 && collectBaseline.ContainsKey(at.Key))
                    {
                        lying[at.Key] = at.Value;
                    }
                }
            }
            catch (Exception)
            {
                // A world error never breaks a report.
            }
        }

        // Only a spoken end composes a report; a cancel returns an empty report and says nothing.
        string report = speak
            ? CollectReport.Compose(end, got, deposited, kept, lying, budget, collectDepositReason,
                collectPlan != null ? EggsLeftNote(collectPlan) : "",
                (key, args) => T(key, args), found => Summary(found, true))
            : "";
        CompanionDiagnostics.RecordDecision(body, "husbandry",
            "collect round end " + end + "; done=" + ended.Done + "/" + ended.Targets
            + "; skipped=" + string.Join(",", ended.Skips.Select(s => s.Item2))
            + "; got=" + string.Join(",", got.Select(p => p.Key + ":" + p.Value))
            + "; deposited=" + string.Join(",", deposited.Select(p => p.Key + ":" + p.Value))
            + "; kept=" + string.Join(",", kept.Select(p => p.Key + ":" + p.Value))
            + "; lying=" + string.Join(",", lying.Select(p => p.Key + ":" + p.Value)));
        // Timing for Due: an end with no gain of any item marks the round as empty.
        lastCollectEnd = Time.timeAsDouble;
        lastCollectEmpty = got.Count == 0;
        lastCollectUnits = got.Values.Sum();
        // Clears the round, so CollectActive turns false and the next Drive falls through to the
        // other jobs.
        collect = null;
        collectScan = null;
        collectPlan = null;
        collectDepositStarted = false;
        concluded = true;
        if (report.Length > 0)
        {
            body.TellCommander(report.Trim());
        }
    }

    /// <summary>
    /// True while any of the four kinds of round is running.
    /// </summary>
    internal bool Active =>
        (job != null && job.Active) || Luring || HandActive || CollectActive;

    internal bool Luring => lure != null && lure.Active;

    /// <summary>The animal being lured, while that job stands.</summary>
    internal Character LureAnimal => Luring && lureAnimal != null ? lureAnimal : null;

    /// <summary>The pen's door, while the lure job stands.</summary>
    internal Door LureDoor => Luring && lureDoor != null ? lureDoor : null;

    internal Altarex.Valheim.LivingCompanion.Core.HusbandryJob Job => job;

    /// <summary>
    /// Reads its sibling components once; later code assumes body is present, checking only view
    /// for null.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        HusbandryConfig.EnsureInitialized();
        HusbandryConsole.EnsureRegistered();
    }

    /// <summary>
    /// The last command nonce stored on the ZDO, or 0 without a valid view; the Start methods save
    /// it and the drive methods compare against it.
    /// </summary>
    private long CommandNonce()
    {
        return view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
    }

    /// <summary>
    /// True only when the current language code is "en"; species names are chosen with it.
    /// </summary>
    private static bool English => CompanionLocalization.CurrentLanguage == "en";

    /// <summary>
    /// Looks the key up in the husbandry table, then the hand-feed table; an unknown key is
    /// returned as-is. Format is used only when arguments are given.
    /// </summary>
    internal static string T(string key, params object[] args)
    {
        return HusbandryTexts.TryGet(key, out HusbandryTexts.Entry entry)
            || HusbandryHandTexts.TryGet(key, out entry)
            ? args.Length > 0 ? CompanionLocalization.Format(key, entry.Ru, entry.En, args)
                : CompanionLocalization.Text(key, entry.Ru, entry.En)
            : key;
    }

    /// <summary>The owner's one-time decisions on this body (encoded on its ZDO).</summary>
    internal HusbandrySettings Settings
    {
        // Decoded anew on every read; a missing view or a decode failure yields default settings
        // instead of throwing.
        get
        {
            try
            {
                return view != null && view.IsValid()
                    ? HusbandrySettings.Decode(view.GetZDO().GetString(StateKey, ""))
                    : new HusbandrySettings();
            }
            catch (Exception)
            {
                return new HusbandrySettings();
            }
        }
    }

    /// <summary>
    /// Stores the decisions; false when this instance does not own the ZDO so the caller can
    /// answer instead of writing somewhere that has no effect.
    /// </summary>
    internal bool Save(HusbandrySettings settings)
    {
        // Non-owners get false and nothing is written.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }

        string value = settings.Encode();
        // An encoded value longer than 256 characters is refused rather than stored.
        if (value.Length > 256)
        {
            return false;
        }

        view.GetZDO().Set(StateKey, value);
        return true;
    }

    /// <summary>
    /// Sets up a tame job on one animal; a negative alsoAfter is clamped to 0.
    /// </summary>
    internal void StartTame(Character animal, AnimalReading reading, HusbandrySpecies species,
        string food, int feedings, int alsoAfter)
    {
        characters.Clear();
        characters[reading.Id] = animal;
        job = HusbandryJob.Tame(reading, species, food, feedings, Time.timeAsDouble);
        tameRemaining = Math.Max(0, alsoAfter);
        tameSpecies = species.Prefab;
        fetchPending = false;
        concluded = false;
        runNonce = CommandNonce();
    }

    /// <summary>
    /// Copies the caller's map, so later changes to it do not affect the job. The standing check
    /// sets feedStanding after this call.
    /// </summary>
    internal void StartFeed(FeedPlan plan, Dictionary<long, Character> map)
    {
        characters.Clear();
        foreach (KeyValuePair<long, Character> pair in map)
        {
            characters[pair.Key] = pair.Value;
        }

        job = HusbandryJob.Feed(plan, Time.timeAsDouble);
        tameRemaining = 0;
        fetchPending = false;
        concluded = false;
        runNonce = CommandNonce();
        feedStanding = false;
    }

    /// <summary>
    /// Same setup as a feed job, with the listed victims and species.
    /// </summary>
    internal void StartButcher(IReadOnlyList<long> victims, Dictionary<long, Character> map, HusbandrySpecies species)
    {
        characters.Clear();
        foreach (KeyValuePair<long, Character> pair in map)
        {
            characters[pair.Key] = pair.Value;
        }

        job = HusbandryJob.Butcher(victims, Time.timeAsDouble, species);
        tameRemaining = 0;
        fetchPending = false;
        concluded = false;
        runNonce = CommandNonce();
    }

    /// <summary>
    /// Clears the feed/tame job and starts the lure, recording whether the pen door is open at the
    /// start.
    /// </summary>
    internal void StartLure(Character animal, AnimalReading reading, HusbandrySpecies species,
        PenShape pen, Door door, string food, int alsoAfter)
    {
        characters.Clear();
        job = null;
        lureAnimal = animal;
        lureDoor = door;
        lureFood = food ?? "";
        lureAlsoAfter = Math.Max(0, alsoAfter);
        lure = PenLureJob.Start(reading.Id, species, pen, HusbandryWorld.DoorOpen(door), Time.timeAsDouble);
        lurePenClosed = false;
        lurePenCheckAt = 0f;
        lureAsked = false;
        // From the start the companion treats the lured animal as defend-only.
        HoldFire.Grant(reading.Id, HoldFireMode.DefendOnly, Time.timeAsDouble);
        tameRemaining = 0;
        tameSpecies = species.Prefab;
        fetchPending = false;
        concluded = false;
        runNonce = CommandNonce();
    }

    /// <summary>
    /// Keeps the lured animal defended only, the animal being tamed skipped, and clears the
    /// lease when neither job stands.
    /// </summary>
    internal void RenewHoldFire()
    {
        // The lure has priority: while it runs, the lured animal stays defend-only even if a tame
        // animal exists.
        double now = Time.timeAsDouble;
        if (Luring && lureAnimal != null)
        {
            HoldFire.Grant(lure.AnimalId, HoldFireMode.DefendOnly, now);
            return;
        }

        // Otherwise the animal under a running tame is skipped by the companion's combat.
        Character guarded = GuardedAnimal();
        if (guarded != null)
        {
            HoldFire.Grant(HusbandryWorld.Id(guarded), HoldFireMode.Skip, now);
            return;
        }

        // With neither job, a held lease is released; an empty lease is left alone.
        if (HoldFire.Target != 0L)
        {
            HoldFire.Revoke();
        }
    }

    /// <summary>
    /// Steps the lure job one frame with health and threat facts from the caller; with no lure
    /// running it returns an End action at once.
    /// </summary>
    internal LureAction StepLure(float healthFraction, int otherHostiles, bool unsafeNow, out string status)
    {
        status = "";
        if (!Luring)
        {
            return new LureAction(LureActionKind.End, LurePhase.Ended, 0f, 0f, 0f, false, LureEnd.Cancelled);
        }

        // A new command cancels the lure and, unlike the silent collect cancel, tells the
        // commander.
        if (CommandNonce() != runNonce)
        {
            string described = Describe();
            lure.Cancel();
            EndLure(LureEnd.Cancelled);
            body.TellCommander(T("husb.end.cancelled", described));
            return new LureAction(LureActionKind.End, LurePhase.Ended, 0f, 0f, 0f, false, LureEnd.Cancelled);
        }

        Character animal = lureAnimal;
        LureView lureView = new()
        {
            Now = Time.timeAsDouble,
            X = base.transform.position.x,
            Z = base.transform.position.z,
            HealthFraction = healthFraction,
            OtherHostiles = otherHostiles,
            Unsafe = unsafeNow,
        };
        if (animal != null)
        {
            Vector3 at = animal.transform.position;
            lureView.AnimalPresent = true;
            lureView.AnimalDead = animal.IsDead();
            lureView.AnimalTamed = animal.IsTamed();
            lureView.AnimalX = at.x;
            lureView.AnimalZ = at.z;
            // Compares the animal's AI target with the body to tell whether the animal has turned
            // on the companion.
            lureView.AnimalTargetsMe = animal.GetBaseAI()?.GetTargetCreature() == body;
            lureView.AnimalInAttack = animal.InAttack();
        }

        lureView.GateOpen = HusbandryWorld.DoorOpen(lureDoor);
        // The pen check is throttled to once a second and only runs while waiting for the player;
        // other phases reuse the last answer.
        if (lure.Phase == LurePhase.WaitPlayer && animal != null && Time.time >= lurePenCheckAt)
        {
            lurePenCheckAt = Time.time + 1f;
            lurePenClosed = HusbandryWorld.Penned(animal, out _);
        }

        lureView.PenClosed = lurePenClosed;
        LureAction action = lure.Step(lureView);
        // The close-the-pen request is sent once per lure, at the first step where the job asks
        // the player.
        if (lure.AskedPlayer && !lureAsked)
        {
            lureAsked = true;
            body.TellCommander(T("husb.lure.close", lure.Species.Name(English), Count(90)));
        }

        status = Describe();
        // An ending lure is wrapped up here; otherwise the hold-fire lease is renewed each frame.
        if (action.Kind == LureActionKind.End)
        {
            EndLure(action.End);
        }
        else
        {
            HoldFire.Grant(lure.AnimalId, HoldFireMode.DefendOnly, lureView.Now);
        }

        return action;
    }

    /// <summary>
    /// Clears the lure and its lease before reporting, so a tame started below runs on a clean
    /// state.
    /// </summary>
    private void EndLure(LureEnd end)
    {
        PenLureJob ended = lure;
        Character animal = lureAnimal;
        lure = null;
        lureAnimal = null;
        lureDoor = null;
        HoldFire.Revoke();
        concluded = true;
        bool english = English;
        HusbandrySpecies species = ended.Species;
        if (end == LureEnd.Penned && animal != null && !animal.IsDead())
        {
            // The pen is checked again at the end; a gap or an unreadable animal ends the run with
            // the gap count instead of starting a tame.
            if (!HusbandryWorld.Penned(animal, out int gaps)
                || !HusbandryWorld.TryRead(animal, out AnimalReading reading))
            {
                body.TellCommander(T("husb.lure.notpenned", species.NameOf(english), gaps));
                return;
            }

            // A penned animal goes straight on to taming.
            bool boosted = HusbandryWorld.BoostNear(animal.transform.position);
            // Feedings still needed come from the animal's remaining taming, the species' fed time
            // and whether a boost is near.
            int feedings = TamingRules.FeedingsLeft(reading.Remaining, species.FedSeconds, boosted);
            body.TellCommander(T("husb.lure.penned", species.Name(english)));
            // StartTame replaces the character map and job, passing the lure's food and follow-up
            // count.
            StartTame(animal, reading, species, lureFood, feedings, lureAlsoAfter);
            return;
        }

        string key = HusbandryTexts.LureEndKey(end, out bool byName);
        // A cancel says nothing here; StepLure and Cancel speak for it.
        if (end == LureEnd.Cancelled)
        {
            return;
        }

        body.TellCommander(T(key, byName ? species.NameOf(english) : species.Name(english)));
    }

    /// <summary>
    /// Cancels the first running round in this order: lure, hand, collect, then the
    /// feed/tame/butcher job.
    /// </summary>
    internal string Cancel()
    {
        if (Luring)
        {
            string lureDescribed = Describe();
            lure.Cancel();
            EndLure(LureEnd.Cancelled);
            return T("husb.end.cancelled", lureDescribed);
        }

        if (HandActive)
        {
            return CancelHand();
        }

        if (CollectActive)
        {
            return CancelCollect();
        }

        if (job == null || !job.Active)
        {
            return "";
        }

        string described = Describe();
        job.Cancel();
        job = null;
        tameRemaining = 0;
        // A crouch this component leased is released, so the body does not stay crouched.
        if (body.CrouchLeased)
        {
            body.SetCrouchFor(false);
        }

        concluded = true;
        return T("husb.end.cancelled", described);
    }

    internal string Describe()
    {
        bool english = English;
        if (Luring)
        {
            // The lure description shows cycles counted from 1.
            return T("husb.lure.job", lure.Species.NameOf(english), lure.Cycles + 1);
        }

        if (HandActive)
        {
            return DescribeHand();
        }

        if (CollectActive)
        {
            return DescribeCollect();
        }

        if (job == null)
        {
            return "";
        }

        switch (job.Kind)
        {
            case HusbandryJobKind.Tame:
            {
                int tameness = 0;
                if (characters.TryGetValue(job.Current, out Character animal) && animal != null
                    && HusbandryWorld.TryRead(animal, out AnimalReading reading))
                {
                    // Tameness is read live from the animal; an unknown or unreadable animal shows
                    // 0.
                    tameness = TamingRules.Tameness(reading.Remaining, reading.Full);
                }

                return T("husb.job.tame", job.Species?.NameOf(english) ?? "?", tameness, job.Drops, job.Eaten);
            }
            case HusbandryJobKind.Feed:
                return T("husb.job.feed", job.Done, job.Targets);
            default:
                return T("husb.job.butcher", job.Done, job.Targets);
        }
    }

    /// <summary>
    /// Read-and-clear: each end is reported to the first caller only.
    /// </summary>
    internal bool ConsumeConcluded()
    {
        bool value = concluded;
        concluded = false;
        return value;
    }

    /// <summary>The live animal the running tame job works on, or null.</summary>
    internal Character GuardedAnimal()
    {
        // Null unless a tame job is running on a live animal still in the map.
        if (job == null || !job.Active || job.Kind != HusbandryJobKind.Tame
            || !characters.TryGetValue(job.Current, out Character animal) || animal == null
            || animal.IsDead())
        {
            return null;
        }

        return animal;
    }

    internal bool Drive(float dt, bool threat, out bool move, out Vector3 destination,
        out float stopDistance, out bool face, out Vector3 look, out string status)
    {
        move = false;
        destination = base.transform.position;
        stopDistance = 1f;
        face = false;
        look = base.transform.position;
        status = "";
        // While luring, StepLure drives the body instead.
        if (Luring)
        {
            return false;
        }

        HusbandryConsole.EnsureRegistered();
        if (HandActive)
        {
            return DriveHand(threat, out move, out destination, out stopDistance, out face, out look, out status);
        }

        if (CollectActive)
        {
            return DriveCollect(threat, out move, out destination, out stopDistance, out face, out look, out status);
        }

        // When idle, the standing check may start a hand round or a feed job, so both are checked
        // again right after it.
        if (job == null || !job.Active)
        {
            StandingFeed();
            if (HandActive)
            {
                return DriveHand(threat, out move, out destination, out stopDistance, out face, out look, out status);
            }

            if (job == null || !job.Active)
            {
                return false;
            }
        }

        // The job's checks start here; a hand or collect round has already been dispatched above.
        if (body.IsDead() || !body.StateReady)
        {
            return false;
        }

        // A new command cancels the job and any queued tames.
        if (CommandNonce() != runNonce)
        {
            tameRemaining = 0;
            job.Cancel();
            Finish(HusbandryEnd.Cancelled);
            return false;
        }

        // A threat pauses the job but keeps its status for display.
        if (threat)
        {
            status = Describe();
            return false;
        }

        HusbandryView husbandryView = BuildView();
        HusbandryAction action = job.Step(husbandryView);
        status = Describe();
        switch (action.Kind)
        {
            case HusbandryActionKind.Walk:
                move = true;
                destination = Ground(action.X, action.Z);
                stopDistance = Mathf.Max(0.5f, action.Stop);
                // Crouch leases last one second and are renewed every frame the action asks for
                // one.
                if (action.Crouch)
                {
                    body.CrouchLeasedFor(1f);
                }

                return true;
            case HusbandryActionKind.Face:
                face = true;
                look = Ground(action.X, action.Z);
                if (job.Kind == HusbandryJobKind.Tame)
                {
                    body.CrouchLeasedFor(1f);
                }

                return true;
            case HusbandryActionKind.DropFood:
                DropOne(action.Food, Ground(action.X, action.Z));
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case HusbandryActionKind.FetchFood:
                // The fetch is started and the frame yields; fetchPending tracks it until
                // restocking stops. At least one unit is fetched.
                fetchPending = HusbandryWorld.BeginFoodTake(
                    body, FoodsFor(action.Food), Mathf.Max(1, action.Units), out _);
                return false;
            case HusbandryActionKind.Strike:
                Strike(action.Target);
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case HusbandryActionKind.Hold:
                // A Hold in the job's default phase claims no control.
                if (job.Phase == default)
                {
                    return false;
                }

                // During a tame hold the body keeps facing the animal and crouched.
                if (job.Kind == HusbandryJobKind.Tame
                    && characters.TryGetValue(job.Current, out Character animal) && animal != null)
                {
                    face = true;
                    look = animal.transform.position;
                    body.CrouchLeasedFor(1f);
                }

                return true;
            case HusbandryActionKind.End:
                Finish(action.End);
                return false;
            default:
                return false;
        }
    }

    internal void NoteFacing(bool value)
    {
        facing = value;
    }

    /// <summary>
    /// Builds the job view; only animals that can be read this frame are included.
    /// </summary>
    private HusbandryView BuildView()
    {
        HusbandryView husbandryView = new()
        {
            Now = Time.timeAsDouble,
            X = base.transform.position.x,
            Z = base.transform.position.z,
            Pack = HusbandryWorld.Pack(body),
            Facing = facing,
        };

        // A fetch that is no longer restocking is treated as finished.
        husbandryView.FetchRunning = fetchPending && HusbandryWorld.Restocking(body);
        if (fetchPending && !husbandryView.FetchRunning)
        {
            fetchPending = false;
        }

        husbandryView.HasKnife = HasKnife();
        Dictionary<long, AnimalReading> readings = new();
        // The first readable animal sets the consume search range the view reports.
        Character first = null;
        foreach (KeyValuePair<long, Character> pair in characters)
        {
            if (pair.Value != null && HusbandryWorld.TryRead(pair.Value, out AnimalReading reading))
            {
                readings[pair.Key] = reading;
                if (first == null)
                {
                    first = pair.Value;
                }
            }
        }

        husbandryView.Animals = readings;
        husbandryView.ConsumeSearchRange = HusbandryWorld.ConsumeSearchRange(first);
        facing = false;
        return husbandryView;
    }

    /// <summary>
    /// Puts the point on solid ground below the x, z spot; if there is no zone system or no hit,
    /// the body's own height is kept.
    /// </summary>
    private Vector3 Ground(float x, float z)
    {
        Vector3 point = new(x, base.transform.position.y, z);
        if (ZoneSystem.instance != null
            && ZoneSystem.instance.GetSolidHeight(point, out float height, 1000))
        {
            point.y = height;
        }

        return point;
    }

    /// <summary>
    /// The foods to fetch: the planned one first when the species eats it, then the
    /// species' preference order.
    /// </summary>
    private IReadOnlyList<string> FoodsFor(string planned)
    {
        // Without a job species, the first catalog species that eats the planned food is used.
        HusbandrySpecies species = job?.Species;
        if (species == null)
        {
            foreach (HusbandrySpecies candidate in HusbandryCatalog.All)
            {
                if (candidate.Eats(planned))
                {
                    species = candidate;
                    break;
                }
            }
        }

        if (species == null)
        {
            // With no species at all, only the planned food is fetched.
            return new[] { planned };
        }

        List<string> foods = new();
        // Example: planned b and preference [a, b, c] gives [b, a, c]; a food the species does not
        // eat is left out.
        if (planned.Length > 0 && species.Eats(planned))
        {
            foods.Add(planned);
        }

        foreach (string food in species.Preference)
        {
            if (!foods.Contains(food))
            {
                foods.Add(food);
            }
        }

        return foods;
    }

    /// <summary>
    /// Drops a single unit from the first eligible stack whose prefab matches; a locked inventory
    /// or empty food drops nothing.
    /// </summary>
    private void DropOne(string food, Vector3 toward)
    {
        if (body.InventoryMutationLocked || string.IsNullOrEmpty(food))
        {
            return;
        }

        // Turns only in the horizontal plane, and only when the spot is more than 0.1 m away.
        Vector3 place = toward - base.transform.position;
        place.y = 0f;
        if (place.sqrMagnitude > 0.01f)
        {
            // Face the target before dropping.
            base.transform.rotation = Quaternion.LookRotation(place.normalized);
        }

        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
        {
            if (item?.m_shared != null && EconomyInventory.Eligible(item)
                && EconomyInventory.Prefab(item) == food)
            {
                body.DropItem(body.GetInventory(), item, 1);
                return;
            }
        }
    }

    /// <summary>The butcher knife in the pack, or null.</summary>
    private ItemDrop.ItemData Knife()
    {
        // The first stack in the pack whose prefab is the butcher knife.
        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
        {
            if (item?.m_shared != null && EconomyInventory.Prefab(item) == "KnifeButcher")
            {
                return item;
            }
        }

        return null;
    }

    private bool HasKnife()
    {
        return Knife() != null;
    }

    private void Strike(long id)
    {
        // Only a live, tamed animal in the map can be struck, with a knife in the pack and within
        // 2.5 m.
        if (!characters.TryGetValue(id, out Character animal) || animal == null
            || animal.IsDead() || !animal.IsTamed())
        {
            return;
        }

        ItemDrop.ItemData knife = Knife();
        if (knife == null)
        {
            return;
        }

        if (Vector3.Distance(base.transform.position, animal.transform.position) > 2.5f)
        {
            return;
        }

        HitData hit = new();
        // The hit takes the knife's damage and the knives skill, comes from the body and points
        // from the body to the animal.
        hit.m_damage = knife.GetDamage();
        hit.m_point  = animal.GetCenterPoint();
        hit.m_dir    = (animal.transform.position - base.transform.position).normalized;
        hit.m_skill  = Skills.SkillType.Knives;
        hit.SetAttacker(body);
        // The ordered strike is let through the guard that keeps a companion off tame animals.
        Butchering = animal;
        // finally clears Butchering even if Damage throws, so no later hit is let through.
        try { animal.Damage(hit); } finally { Butchering = null; }
    }

    private void Finish(HusbandryEnd end)
    {
        // Builds the end text before clearing the job; unmatched ends use the text table's end key
        // with the species name.
        HusbandryJob ended = job;
        string species = ended.Species?.NameOf(English) ?? "";
        string text = end switch
        {
            HusbandryEnd.Fed        => T("husb.end.fed", ended.Done),
            HusbandryEnd.Butchered  => T("husb.end.butchered", ended.Done),
            HusbandryEnd.NoFood     => T("husb.end.nofood", species),
            HusbandryEnd.Timeout    => T("husb.end.timeout", species),
            HusbandryEnd.NoKnife    => T("husb.butcher.noknife"),
            _                       => T(HusbandryTexts.EndKey(end), species),
        };

        job = null;
        concluded = true;
        if (body.CrouchLeased)
        {
            body.SetCrouchFor(false);
        }

        // The standing check's own account of its round: a round that fed nothing and keeps
        // failing the same way is said once; the diagnostics record still takes every round.
        bool tell = true;
        // Only finished feed jobs touch the pacer; cancels and tame or butcher jobs leave it
        // alone.
        if (ended.Kind == HusbandryJobKind.Feed && end != HusbandryEnd.Cancelled)
        {
            if (feedStanding)
            {
                // A standing feed counts as failed only when it fed nothing and ended for one of
                // these reasons; the reason code is 100 plus the end value, and 0 means no
                // failure.
                bool failed = ended.Done == 0
                    && (end == HusbandryEnd.NoFood || end == HusbandryEnd.Timeout
                        || end == HusbandryEnd.NotEating || end == HusbandryEnd.LostTarget
                        || end == HusbandryEnd.TooFar);
                // The pacer decides whether this round is said, so a repeated failure is spoken
                // once.
                tell = standingPacer.NoteRound(ended.Done, failed ? 100 + (int)end : 0);
                if (standingPacer.Failures > 0)
                {
                    // A failing streak pushes the next standing check back by the pacer's delay.
                    nextStandingCheck = Time.time + (float)standingPacer.NextDelaySeconds;
                }
            }
            else if (ended.Done > 0)
            {
                // A requested round that fed something clears a failing streak.
                standingPacer.Reset();
            }
        }

        feedStanding = false;
        if (tell)
        {
            body.TellCommander(text);
        }
        else
        {
            CompanionDiagnostics.Record(body, "husbandry",
                "standing feed ended " + end + " with nothing fed; same reason as before, "
                + "not repeated; next check in "
                + standingPacer.NextDelaySeconds.ToString("0", CultureInfo.InvariantCulture) + " s");
        }

        // A tame with more animals queued goes on to the next one.
        if (end == HusbandryEnd.Tamed && tameRemaining > 0)
        {
            // Example: 2 queued gives the next tame 1 more; the field is cleared first so this
            // finish cannot chain twice.
            int rest = tameRemaining - 1;
            tameRemaining = 0;
            HusbandryDialogueAdapter.TryStartNextTame(body, this, tameSpecies, rest);
        }
    }

    private void StandingFeed()
    {
        if (Time.time < nextStandingCheck)
        {
            return;
        }

        // The next check is scheduled before the try, so a failing read still waits a full
        // interval.
        nextStandingCheck = Time.time + StandingFeedIntervalSeconds;
        try
        {
            if (!Settings.Feed || body.IsDead() || !body.StateReady
                || body.InventoryMutationLocked)
            {
                return;
            }

            // Only the default mode, staying and guarding let the check start a round.
            CompanionMode mode = body.Mode;
            if (mode != CompanionMode.Follow && mode != CompanionMode.Stay && mode != CompanionMode.Guard)
            {
                return;
            }

            Dictionary<long, Character> map = new();
            List<AnimalReading> animals = HusbandryWorld.Around(
                base.transform.position, 30f, map);
            HusbandrySettings settings = Settings;
            // Chest stock is read for every food of every catalog species.
            HashSet<string> foods = new(StringComparer.Ordinal);
            foreach (HusbandrySpecies species in HusbandryCatalog.All)
            {
                foreach (string food in species.Foods)
                {
                    foods.Add(food);
                }
            }

            // With direct feeding configured the check starts a hand round, and the seed reserve
            // is kept back from food; otherwise it starts a feed job.
            if (HusbandryConfig.DirectFeed)
            {
                HandFeedPlan direct = HandFeedPlanner.Plan(
                    animals, settings.Cap, HusbandryWorld.Pack(body),
                    HusbandryWorld.ChestStock(body, foods), SeedReserve());
                if (direct.Units == 0)
                {
                    return;
                }

                StartHandFeed(direct, map);
                handStanding = true;
                return;
            }

            FeedPlan plan = FeedPlanner.Plan(animals, settings.Cap,
                HusbandryWorld.Pack(body), HusbandryWorld.ChestStock(body, foods));
            if (plan.Units == 0)
            {
                return;
            }

            StartFeed(plan, map);
            feedStanding = true;
        }
        catch (Exception)
        {
            // An unreadable pen this round is tried next round, not a thrown exception.
        }
    }

    internal static string Count(int n)
    {
        return n.ToString(CultureInfo.InvariantCulture);
    }

    internal bool HandActive => hand != null && hand.Active;

    /// <summary>
    /// The seeds the farm catalog knows: what the reserve feature protects from being fed.
    /// Without a catalog only the operator's own list is reserved.
    /// </summary>
    internal static Dictionary<string, int> SeedReserve()
    {
        // Seeds of the valid catalog entries plus the configured reserve; a null seed list leaves
        // only the configured reserve.
        IEnumerable<string> seeds = null;
        try
        {
            FarmCatalog.Snapshot catalog = FarmCatalog.Current();
            if (catalog != null)
            {
                seeds = catalog.Defs.Where(d => d != null && d.Valid)
                    .Select(d => d.Seed).ToList();
            }
        }
        catch (Exception)
        {
            // A missing catalog does not break hand feeding: the rule then reserves only
            // what the operator puts into the seed reserve setting.
        }

        return FeedReserve.Build(seeds, HusbandryConfig.SeedReserve);
    }

    internal void StartHandFeed(HandFeedPlan plan, Dictionary<long, Character> map)
    {
        characters.Clear();
        foreach (KeyValuePair<long, Character> pair in map)
        {
            characters[pair.Key] = pair.Value;
        }

        // Reset here; the standing check sets it again right after this call.
        handStanding = false;
        handPlan = plan;
        handIds.Clear();
        handStands.Clear();
        foreach (HandFeedAssignment item in plan.Assignments)
        {
            handIds.Add(item.Animal);
        }

        // The job gets its own fresh seed reserve along with the plan.
        hand = HandFeedJob.Start(plan, SeedReserve(), Time.timeAsDouble);
        job = null;
        tameRemaining = 0;
        fetchPending = false;
        handFetchPending = false;
        concluded = false;
        runNonce = CommandNonce();
        CompanionDiagnostics.Record(body, "husbandry",
            "hand-feed round start; units=" + plan.Units
            + "; fromChest=" + plan.FromChest.Values.Sum()
            + "; held=" + plan.Held.Count + "; noFood=" + plan.NoFood.Count
            + "; reserve=" + HusbandryConfig.SeedReserve);
    }

    /// <summary>
    /// Starts a hand-feed round on request, planned the same way as the standing check's
    /// direct round.
    /// </summary>
    internal bool TryStartFeedRound(out string reason)
    {
        // Starts a hand round on request within 30 m, planned like the standing direct round but
        // without mode or timing checks.
        reason = "";
        if (Active)
        {
            reason = "busy: " + Describe();
            return false;
        }

        if (body.IsDead() || !body.StateReady || body.InventoryMutationLocked)
        {
            reason = "not ready";
            return false;
        }

        Dictionary<long, Character> map = new();
        List<AnimalReading> animals = HusbandryWorld.Around(
            base.transform.position, 30f, map);
        HashSet<string> foods = new(StringComparer.Ordinal);
        foreach (HusbandrySpecies species in HusbandryCatalog.All)
        {
            foreach (string food in species.Foods)
            {
                foods.Add(food);
            }
        }

        HandFeedPlan plan = HandFeedPlanner.Plan(animals, Settings.Cap,
            HusbandryWorld.Pack(body), HusbandryWorld.ChestStock(body, foods), SeedReserve());
        if (plan.Units == 0)
        {
            // The reason picks the first matching case: capped pens, then no food, then no hungry
            // tame animal in range.
            reason = plan.Held.Count > 0
                ? "every hungry pen is at its cap"
                : plan.NoFood.Count > 0
                    ? "no food to spend (the seed reserve is kept)"
                    : "no hungry tame animal within "
                        + 30f.ToString("0", CultureInfo.InvariantCulture) + " m";
            return false;
        }

        StartHandFeed(plan, map);
        return true;
    }

    internal string DescribeHand()
    {
        // Progress counts skipped animals as handled, like the collect description.
        return hand != null
            ? T("husb.hand.job", hand.Done + hand.Skipped, hand.Targets)
            : "";
    }

    internal string CancelHand()
    {
        if (hand == null || !hand.Active)
        {
            return "";
        }

        // Described before the round state is cleared.
        string described = DescribeHand();
        hand.Cancel();
        hand = null;
        handPlan = null;
        handIds.Clear();
        handStands.Clear();
        handFetchPending = false;
        handStanding = false;
        if (body.CrouchLeased)
        {
            body.SetCrouchFor(false);
        }

        concluded = true;
        CompanionDiagnostics.Record(body, "husbandry", "hand-feed round cancelled");
        return T("husb.end.cancelled", described);
    }

    private HandFeedView BuildHandView()
    {
        HandFeedView view = new()
        {
            Now = Time.timeAsDouble,
            X = base.transform.position.x,
            Z = base.transform.position.z,
            Facing = facing,
            Pack = HusbandryWorld.Pack(body),
        };

        view.FetchRunning = handFetchPending && HusbandryWorld.Restocking(body);
        if (handFetchPending && !view.FetchRunning)
        {
            handFetchPending = false;
        }

        Dictionary<long, AnimalReading> readings = new();
        // Only planned animals that can still be read reach the view; missing ones simply drop
        // out.
        foreach (long id in handIds)
        {
            if (characters.TryGetValue(id, out Character animal) && animal != null
                && HusbandryWorld.TryRead(animal, out AnimalReading reading))
            {
                readings[id] = reading;
            }
        }

        view.Animals = readings;
        facing = false;
        return view;
    }

    private FeedStand StandOf(long id, Character animal)
    {
        Vector3 here = base.transform.position;
        Vector3 there = animal.transform.position;
        // When the animal can be reached from here, the current spot is the stand.
        if (HandFeedWorld.ReachesFrom(body, animal))
        {
            return FeedStand.Here(here.x, here.z);
        }

        // A stand is reused for 3 seconds while the animal moved less than 1.2 m; e.g. 1.0 m after
        // 2 s reuses it, 1.5 m computes a new one.
        if (handStands.TryGetValue(id, out StandCache cached)
            && Time.time - cached.At < 3f
            && (cached.AnimalAt - there).sqrMagnitude < 1.2f * 1.2f)
        {
            return cached.Stand;
        }

        FeedStand stand = HandFeedWorld.StandFor(body, animal);
        handStands[id] = new StandCache { Stand = stand, At = Time.time, AnimalAt = there };
        // A stand with no known spot is still cached and returned; the diagnostics note it.
        if (!stand.Known)
        {
            CompanionDiagnostics.Record(body, "husbandry",
                "hand-feed: no spot within reach of "
                + Utils.GetPrefabName(animal.gameObject) + " that I can walk to");
        }

        return stand;
    }

    private bool DriveHand(
        bool threat,
        out bool move,
        out Vector3 destination,
        out float stopDistance,
        out bool face,
        out Vector3 look,
        out string status)
    {
        move = false;
        destination = base.transform.position;
        stopDistance = 1f;
        face = false;
        look = base.transform.position;
        status = "";
        if (hand == null)
        {
            return false;
        }

        if (body.IsDead() || !body.StateReady)
        {
            return false;
        }

        // A new command cancels the hand round through its normal finish.
        if (CommandNonce() != runNonce)
        {
            hand.Cancel();
            FinishHand(HandFeedEnd.Cancelled);
            return false;
        }

        status = DescribeHand();
        if (threat)
        {
            // A threat pauses the round.
            return false;
        }

        HandFeedView view = BuildHandView();
        // The job chooses its target first; only that target's stand is computed and handed back
        // for the step.
        long target = hand.Select(view);
        if (target != 0L && characters.TryGetValue(target, out Character animal) && animal != null)
        {
            view.Stands = new Dictionary<long, FeedStand> { [target] = StandOf(target, animal) };
        }

        HandFeedAction action = hand.Step(view);
        status = DescribeHand();
        switch (action.Kind)
        {
            case HandFeedActionKind.Walk:
                move = true;
                destination = Ground(action.X, action.Z);
                stopDistance = Mathf.Max(0.5f, action.Stop);
                return true;
            case HandFeedActionKind.Face:
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case HandFeedActionKind.Hand:
                // The job learns each handover's result at once.
                bool handed = HandOver(action);
                hand.NoteHanded(handed);
                face = true;
                look = Ground(action.X, action.Z);
                return true;
            case HandFeedActionKind.FetchFood:
                handFetchPending = HusbandryWorld.BeginFoodTake(
                    body, new[] { action.Food }, Mathf.Max(1, action.Units), out string note);
                CompanionDiagnostics.Record(body, "husbandry",
                    "hand-feed fetch " + action.Food + " x" + Mathf.Max(1, action.Units)
                    + (handFetchPending ? " started" : " refused: " + note));
                return false;
            case HandFeedActionKind.Hold:
                // Holds in place unless a fetch is running, in which case the body is left free
                // for it.
                return !handFetchPending;
            case HandFeedActionKind.End:
                FinishHand(action.End);
                return false;
            default:
                return false;
        }
    }

    /// <summary>Hands one unit of the action's food to its target animal and records the result.</summary>
    private bool HandOver(HandFeedAction action)
    {
        // An animal missing from the map counts as a failed handover.
        if (!characters.TryGetValue(action.Target, out Character animal) || animal == null)
        {
            return false;
        }

        string animalName = Utils.GetPrefabName(animal.gameObject);
        float distance = Vector3.Distance(base.transform.position, animal.transform.position);
        bool fed = HandFeedWorld.Hand(body, animal, action.Food, out string refusal);
        CompanionDiagnostics.Record(body, "husbandry",
            "hand-feed " + animalName + " <- " + action.Food
            + " from " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m: "
            + (fed
                ? "fed (own function: the unit left the pack, the stock consume tail ran)"
                : "refused: " + refusal));
        return fed;
    }

    /// <summary>
    /// The species of an assigned animal from the hand plan, or null when the plan or animal is
    /// unknown.
    /// </summary>
    private HusbandrySpecies SpeciesOf(long animal)
    {
        if (handPlan != null)
        {
            foreach (HandFeedAssignment item in handPlan.Assignments)
            {
                if (item.Animal == animal)
                {
                    return item.Species;
                }
            }
        }

        return null;
    }

    private string SkipNames(Func<HandFeedSkip, bool> pick)
    {
        // Counts matching skips per species name, sorted by name; e.g. two skipped of one species
        // and one of another gives "name 2, name 1". Unknown species show as "?".
        SortedDictionary<string, int> counts = new(StringComparer.Ordinal);
        if (hand != null)
        {
            foreach ((long animal, HandFeedSkip reason) in hand.Skips)
            {
                if (pick(reason))
                {
                    string name = SpeciesOf(animal)?.Many(English) ?? "?";
                    counts.TryGetValue(name, out int count);
                    counts[name] = count + 1;
                }
            }
        }

        return string.Join(", ",
            counts.Select(p => p.Key + " " + p.Value.ToString(CultureInfo.InvariantCulture)));
    }

    private void FinishHand(HandFeedEnd end)
    {
        HandFeedJob ended = hand;
        // Unreachable and stalled skips are reported together as unreached.
        string unreached = SkipNames(w =>
            w == HandFeedSkip.Unreachable || w == HandFeedSkip.Stalled);
        string refused = SkipNames(w => w == HandFeedSkip.Refused);
        string hungry = SkipNames(w => w == HandFeedSkip.NoFood);
        int done = ended.Done;
        string text = end switch
        {
            HandFeedEnd.NothingReachable => T("husb.hand.end.nothing"),
            HandFeedEnd.NoFood           => T("husb.hand.end.nofood", hungry),
            HandFeedEnd.Timeout          => T("husb.end.timeout", DescribeHand()),
            HandFeedEnd.Cancelled        => "",
            _                            => done > 0 ? T("husb.end.fed", done) : "",
        };
        // Only a fed or timed-out round adds the unreached, refused and no-food notes.
        if (end == HandFeedEnd.Fed || end == HandFeedEnd.Timeout)
        {
            if (unreached.Length > 0)
            {
                text += T("husb.hand.end.unreachable", unreached);
            }

            if (refused.Length > 0)
            {
                text += T("husb.hand.end.refused", refused);
            }

            if (hungry.Length > 0)
            {
                text += T("husb.hand.end.nofood", hungry);
            }
        }

        // The standing check's own account of a round that ended without feeding anything:
        // the reason, not the round name, decides whether to say it again, and the pacer
        // backs off behind it. A round that fed something resets the streak.
        bool tell = true;
        // As in Finish, only standing rounds judge with the pacer; a requested round that fed
        // something resets it.
        if (end != HandFeedEnd.Cancelled)
        {
            if (handStanding)
            {
                // The pacer's reason comes from the end, the count fed and the skip kinds, so the
                // same failure in a new round is not repeated.
                tell = standingPacer.NoteRound(done,
                    StandingFeedPacer.HandReason(end, done,
                        ended.Skips.Select(s => s.Item2)));
                if (standingPacer.Failures > 0)
                {
                    nextStandingCheck = Time.time + (float)standingPacer.NextDelaySeconds;
                }
            }
            else if (done > 0)
            {
                standingPacer.Reset();
            }
        }

        CompanionDiagnostics.Record(body, "husbandry",
            "hand-feed round end " + end + "; fed=" + done + "/" + ended.Targets
            + "; skipped=" + string.Join(",", ended.Skips.Select(s => s.Item2))
            + (handStanding
                ? "; standing: failures=" + standingPacer.Failures
                    + ", next check in "
                    + standingPacer.NextDelaySeconds.ToString("0", CultureInfo.InvariantCulture)
                    + " s" + (tell ? "" : ", same reason as before: not repeated")
                : ""));

        // Clears all hand state so HandActive turns false and the next Drive falls through.
        hand = null;
        handPlan = null;
        handIds.Clear();
        handStands.Clear();
        handFetchPending = false;
        concluded = true;
        handStanding = false;
        if (body.CrouchLeased)
        {
            body.SetCrouchFor(false);
        }

        // Speaks only when there is text and the pacer allows it.
        if (text.Length > 0 & tell)
        {
            body.TellCommander(text.Trim());
        }
    }

    /// <summary>
    /// A cached feeding stand with the time it was made and the animal's position then.
    /// </summary>
    private struct StandCache
    {
        internal FeedStand Stand;
        internal float At;
        internal Vector3 AnimalAt;
    }
}
