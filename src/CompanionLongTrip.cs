/*
 * Runs a companion's long-range wood order from the process that owns the NPC. An order, either a
 * far site or a home haul, passes a set of gates and a site search, and is then bound to a
 * LongTripRecord. The record ties the goal's id and generation to a base point and a site, and is
 * stored in the NPC's ZDO under "lc_trip_v1". Update runs Tick every half second, and only while
 * this process owns the NPC and has no peer connections; Tick reloads the record, checks the
 * goal's identity, counts cycles, sets the leg and holds, handles blocked and paused goals, takes
 * the lease and tries the recall before Finish saves. The goal loop calls back through Shape,
 * MayArm, MayStartTrip, Drive, DriveErrand and StatusSuffix, which lets the record steer movement
 * and delivery. Home hauls add parts, site moves, axe repair errands and by-product chest trips on
 * top of the same record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The second turn of the loop: the NPC fells trees at a place
    // far enough away that the horizon rule forbids its simulation, and keeps
    // bringing wood home.  This part is the wiring: the record, the site
    // search, the lease each move takes out, the commander's messages and the
    // diagnostics.
    // The record lives at the base point and is therefore local.
    // Unknown, corrupt and newer-schema records fail without deleting them.
    public sealed class CompanionLongTrip : MonoBehaviour
    {
        /// <summary>
        /// Also the amount by which HomeRepair pushes the axe walk's start forward on each held
        /// tick, which freezes the walk clock.
        /// </summary>
        private const float TickSeconds = 0.5f;                // tick interval
        /// <summary>
        /// Save skips rewriting a record that matches savedCopy until this many seconds have passed
        /// since the last write; a changed record is written on the next Finish.
        /// </summary>
        private const float SaveSeconds = 30f;                 // unchanged-record save guard
        /// <summary>
        /// HandlePaused ends a hold only after the stop has stayed clear for this many seconds in a
        /// row.
        /// </summary>
        private const double HoldClearSeconds = 5d;

        /// <summary>
        /// Sibling components fetched once in Awake; most methods use body and view without a null
        /// check, and Update and EnsureLoaded return early while either is missing.
        /// </summary>
        private CompanionHumanoid body;
        private ZNetView view;
        private CompanionEconomy economy;
        /// <summary>
        /// The goal loop, set by Order, OrderHome or the first Tick; Drive and the portal leg reset
        /// its navigation.
        /// </summary>
        private CompanionGoalLoop loop;
        /// <summary>
        /// The live record for the bound goal, or null when no trip is bound. Tick's local rec is
        /// this same object, so edits through rec change the record.
        /// </summary>
        private LongTripRecord record;
        /// <summary>
        /// A copy of the record as it was last written; Save compares against it and skips a write
        /// when nothing changed within SaveSeconds.
        /// </summary>
        private LongTripRecord savedCopy;
        /// <summary>
        /// Set once EnsureLoaded has decoded the ZDO under the current ownership; it is cleared by
        /// Unload.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// A permanent failure: a newer-schema record or a failed save. It blocks every Save and
        /// makes Tick go only to HandleFailure until Unload.
        /// </summary>
        private bool failed;
        /// <summary>
        /// False until this process first sees itself as owner; the first owned call to
        /// EnsureLoaded unloads everything so that nothing held in memory from before is reused.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// True after Gate.Begin answered allowed and said that keep-alive is needed; EndLease
        /// calls Gate.End only while it is set.
        /// </summary>
        private bool leaseOpen;
        /// <summary>
        /// Keeps the "waiting for resume" message after a reload to one message until a resume
        /// succeeds.
        /// </summary>
        private bool resumeTold;
        /// <summary>
        /// The night flag returned by LongTripRules.Stop on the last tick, fed back in as WasNight
        /// on the next one.
        /// </summary>
        private bool wasNight;
        /// <summary>
        /// A countdown in game seconds decremented by Update; Tick runs when it reaches zero, and
        /// the countdown is then refilled with TickSeconds.
        /// </summary>
        private float tickAt;
        private float lastSave;
        /// <summary>
        /// Unscaled time before which another tick exception is not logged, so a repeating fault
        /// leaves at most one line per 30 seconds.
        /// </summary>
        private float nextFaultLog;
        private bool leaseAllowed;
        /// <summary>
        /// The hold chosen by EvaluateStop on every tick and held only in memory; rec.Stop is the
        /// persisted hold, which PauseFor, HandleBlocked and HandlePaused set or clear.
        /// </summary>
        private FarStop stop;
        /// <summary>
        /// The current leg from LongTripRules.LegOf, copied into rec.Leg by Finish and used for the
        /// lease destination and the status texts.
        /// </summary>
        private FarLeg leg;
        private int homeRepairTries;
        /// <summary>
        /// Game time before which no new site search starts after a blocked goal: 30 seconds for
        /// far trips and 10 seconds for home hauls.
        /// </summary>
        private float relocateRetryAt;
        /// <summary>
        /// Starts far in the past so that the first AskLease is not held back by the one-second
        /// throttle.
        /// </summary>
        private double leaseAskAt = -1000;
        /// <summary>
        /// Real time at which WaitForArea began holding the NPC for the lease, or -1 when it is not
        /// waiting; Tick pauses the goal once this passes 180 seconds.
        /// </summary>
        private double waitSince = -1;
        /// <summary>
        /// Real time since which no portal danger was seen, or -1 while danger is present;
        /// HandlePaused passes the calm duration to CanAutoResume.
        /// </summary>
        private double calmSince = -1;
        /// <summary>
        /// Real time since which a paused hold has had no stop, or -1; it is used for the
        /// HoldClearSeconds hysteresis.
        /// </summary>
        private double holdClearSince = -1;
        private string leaseReason = "";
        /// <summary>
        /// The goal's Delivered count at the last tick; -1 means unset, and Tick then takes the
        /// current value without counting a cycle.
        /// </summary>
        private int lastDelivered = -1;
        private string statusLine = "";
        /// <summary>
        /// Sites already refused, as (x, z) points passed to the site searches as exclusions; Bind
        /// and OrderHome clear the list, and MoveHomeSite keeps it at 64 entries.
        /// </summary>
        private readonly List<SitePoint> failedSites = new List<SitePoint>();

        // Axe handling: repair attempts, at most two walks to a workbench, a
        // walk budget from the distance, and the time since no usable axe was
        // seen.
        private bool axeWalking;
        /// <summary>
        /// The point the axe walk heads for: the nearest suitable repair station, or the base when
        /// RepairTarget finds none.
        /// </summary>
        private UnityEngine.Vector3 axeTarget;
        /// <summary>
        /// Walks taken for the current axe loss; TryAxeWalk refuses a third one.
        /// </summary>
        private int axeWalks;
        private int axeRepairs;                                // how often the axe came back whole
        private double axeWalkSince = -1;                      // when the current walk started
        /// <summary>
        /// Seconds the current walk may take, from HaulHomeAxe.WalkBudgetSeconds for the distance
        /// measured when the walk began.
        /// </summary>
        private double axeWalkBudget;
        private double axeBrokenSince = -1;                    // when no usable axe was seen
        // By-product trip budget.  The baseline counts every
        // non-resource item by prefab before the first unit is hauled, so what
        // was in the pack beforehand is never carried to the chest.  One trip
        // after each confirmed full cycle while the NPC stays home.
        private Dictionary<string, int> byProductBaseline;
        /// <summary>
        /// Set after a delivered cycle or a finished home goal; a by-product trip is then due until
        /// one starts, is refused, or 30 seconds pass.
        /// </summary>
        private bool byProductDue;
        /// <summary>
        /// Id of the goal whose completion has already queued its trip, so a Done goal queues it
        /// once rather than on every tick.
        /// </summary>
        private string byProductDoneGoal = "";
        /// <summary>
        /// TellKept speaks at most once until ResetByProducts clears this.
        /// </summary>
        private bool byProductKeepTold;
        /// <summary>
        /// Real time the running by-product trip started, or -1; ByProducts aborts a trip older
        /// than 60 seconds.
        /// </summary>
        private double byProductStartedAt = -1;
        /// <summary>
        /// Real time the pending trip became due; after 30 seconds at or away from the base it is
        /// dropped.
        /// </summary>
        private double byProductDueSince = -1;

        /// <summary>
        /// Clears all axe-errand state for a new part or a new order; ResetHome calls it, and
        /// HomeNextPart resets only the counters.
        /// </summary>
        private void ResetAxe()
        {
            axeWalking = false;
            axeWalks = 0;
            axeRepairs = 0;
            axeWalkSince = -1;
            axeWalkBudget = 0;
            axeBrokenSince = -1;
        }

        // The tier of a usable axe carried now, -1 without one.
        private int UsableAxeTier()
        {
            // Starts at -1 and keeps the highest tier among usable axe tools; for usable axes of
            // tier 1 and tier 2 the result is 2, and broken axes never count.
            int tier = -1;
            foreach (NativeToolFact fact in NativeResourceLive.HeldTools(body.GetInventory()))
            {
                if (fact.Skill == NativeToolSkill.Axes && fact.Usable
                    && fact.Tier > tier)
                {
                    tier = fact.Tier;
                }
            }
            return tier;
        }

        // The best axe whose durability is used up: the one the repair errand
        // has to restore.
        private ItemDrop.ItemData SpentAxe()
        {
            // Only axes that use durability and have none left qualify; among several, the higher
            // tool tier wins, and the result is null when every axe still has durability or none
            // is carried.
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData held in body.GetInventory().GetAllItems())
            {
                if (held?.m_shared == null || held.m_shared.m_skillType != Skills.SkillType.Axes
                    || !held.m_shared.m_useDurability
                    || held.m_durability > 0f)
                {
                    continue;
                }
                if (best == null || held.m_shared.m_toolTier > best.m_shared.m_toolTier)
                {
                    best = held;
                }
            }
            return best;
        }

        // The watchdog for the loss during a felling: a running
        // portion without a usable axe is closed once the rules say so, and the
        // errand decides what happens next.
        private void WatchAxe(CompanionGoalLoop goalLoop, GoalLoopGoal g)
        {
            // Real time is used so the grace period runs on while the game time scale changes.
            double now = Time.realtimeSinceStartupAsDouble;
            // A usable axe, or no running portion (token 0), means nothing is being lost, so the
            // timer since the loss is cleared.
            if (UsableAxeTier() >= 0 || g.PortionToken == 0)
            {
                axeBrokenSince = -1;
                return;
            }

            // The timer starts on the first tick that finds no usable axe during a portion and
            // keeps that start while the loss lasts.
            if (axeBrokenSince < 0)
            {
                axeBrokenSince = now;
            }

            CompanionRepair native = GetComponent<CompanionRepair>();
            // HaulHomeAxe.CutBrokenPortion weighs whether a native repair is active and how long
            // the axe has been missing; the portion stays open while it says false.
            bool everythingFinished = HaulHomeAxe.CutBrokenPortion(true, false,
                native != null && native.Active,
                now - axeBrokenSince);
            if (!everythingFinished)
            {
                return;
            }

            // The timer is cleared before the cut so that the next loss measures its own time.
            axeBrokenSince = -1;
            Diag("the axe broke in the middle of a portion and no repair is under way: the portion is closed, the axe leg follows; " + GoalLoopRules.Describe(g));
            CutPortion(goalLoop, g);
        }

        private static bool StationReady(CraftingStation station)
        {
            // A station that needs a roof is ready only if its roof check point exists and the
            // cover there is personal with at least 0.7 coverage; 0.69 fails.
            if (CompanionStationRules.RoofRequired(station.m_craftRequireRoof))
            {
                if (!station.m_roofCheckPoint)
                {
                    return false;
                }
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float coverage, out bool personal);
                if (!personal || coverage < 0.7f)
                {
                    return false;
                }
            }
            // A station that needs fire is ready only when its position lies inside a burning
            // area; stations without either requirement are always ready.
            return !station.m_craftRequireFire || EffectArea.IsPointPlus025InsideBurningArea(station.transform.position);
        }

        // Where the repair of the axe belongs: the nearest station that may
        // restore its exact item, else the base itself.
        private static readonly List<CraftingStation> axeStations = new List<CraftingStation>();

        /// <summary>
        /// Starts from the base point with station false and replaces it only with a station that
        /// passes RepairRules. The static axeStations list is reused for every search and cleared
        /// in finally, so no stale entries remain between calls.
        /// </summary>
        private UnityEngine.Vector3 RepairTarget(out bool station)
        {
            station = false;
            UnityEngine.Vector3 fallback = BasePoint();
            ItemDrop.ItemData spent = SpentAxe();
            ObjectDB objectDb = ObjectDB.instance;
            if (spent == null || objectDb == null)
            {
                return fallback;
            }
            try
            {
                // The repair facts come from the spent axe's recipe; with no spent axe or no
                // ObjectDB the base is returned at once.
                RepairItemFacts repair = RepairItemOps.Describe(spent, objectDb.GetRecipe, Game.m_worldLevel, false);
                // At most two station names: the repair station first, then the crafting station
                // only when it is set and differs from the repair station.
                List<string> stations = new List<string>(2);
                if (repair.RepairStation.Length > 0)
                {
                    stations.Add(repair.RepairStation);
                }
                if (repair.CraftStation.Length > 0 && repair.CraftStation != repair.RepairStation)
                {
                    stations.Add(repair.CraftStation);
                }
                Vector3 origin = transform.position;
                // The search radius is the home reach plus PortalRetrySeconds, with a floor of
                // 100.
                float searchReach = System.Math.Max(100f,
                    HomeReach() + PortalRetrySeconds);
                float nearest = float.MaxValue;
                foreach (string name in stations)
                {
                    axeStations.Clear();
                    CraftingStation.FindStationsInRange(name, origin, searchReach, axeStations);
                    foreach (CraftingStation found in axeStations)
                    {
                        if (!found)
                        {
                            continue;
                        }
                        UnityEngine.Vector3 place = found.transform.position;
                        float metres = Flat(origin, place);
                        // Each found station is described by its level, its distance, its use
                        // distance, whether it can repair, StationReady and private-area access,
                        // so that RepairRules can give its verdict.
                        RepairStationFacts fact = new RepairStationFacts(
                            found.GetInstanceID(), found.m_name, found.GetLevel(),
                            metres, found.m_useDistance, found.m_canRepair,
                            StationReady(found), PrivateArea.CheckAccess(place, 0f, false, false));
                        // Only stations with an Ok verdict that are strictly nearer than the best
                        // so far are taken; of two at equal distance the first one found stays.
                        if (RepairRules.StationVerdict(in repair, in fact) != RepairReason.Ok
                            || metres >= nearest)
                        {
                            continue;
                        }
                        nearest = metres;
                        fallback = place;
                        station = true;
                    }
                }
            }
            catch (Exception error)
            {
                Diag("repair target search failed: " + error.GetType().Name + ": " + error.Message);
            }
            finally
            {
                axeStations.Clear();
            }
            return fallback;
        }

        // One errand attempt.  Returns true when a repair started; the wood leg
        // decides afterwards whether it is worth walking.
        private bool AskRepair(CompanionRepair repair, GoalLoopGoal g, double now)
        {
            // The try is counted and timed whether or not the repair starts; HomeRepair uses both
            // for its three-try limit and for SecondsSinceTry.
            homeRepairTries++;
            homeRepairAt = now;
            string answer = "";
            // A goal with no creation time passes 1, because the repair call receives a positive
            // creation tick either way.
            long createdTicks = g.CreatedTicks > 0 ? g.CreatedTicks : 1;
            // A repair counts as started only when TryBeginForHarvest succeeds and the component
            // also reports itself active; homeRepairing then makes HomeRepair wait for the errand
            // to end.
            if (repair != null && repair.TryBeginForHarvest(Skills.SkillType.Axes, 0, createdTicks, ref answer) && repair.Active)
            {
                homeRepairing = true;
                if (answer.Length > 0)
                {
                    body.TellCommander(Cap(answer));
                }
                Diag("repair errand started for the axe (try " + homeRepairTries + "): " + answer);
                return true;
            }
            Diag("repair not started (try " + homeRepairTries + "): " + (answer.Length > 0 ? answer : "no station / nothing to repair"));
            return false;
        }

        private bool TryAxeWalk(CompanionRepair repair, double now)
        {
            // A walk is refused without a repair component, when repair is forbidden outright, or
            // after two walks for this loss.
            if (repair == null || repair.StandingPermission == RepairPermission.Forbidden
                || axeWalks >= 2)
            {
                return false;
            }
            UnityEngine.Vector3 target = RepairTarget(out bool station);
            float metres = Flat(transform.position, target);
            // HaulHomeAxe.WorthWalking judges the distance against the walks already taken; a
            // refused walk leaves all walk state untouched.
            if (!HaulHomeAxe.WorthWalking(metres, axeWalks))
            {
                return false;
            }
            axeTarget = target;
            axeWalking = true;
            axeWalks++;
            axeWalkSince = now;
            // The budget is fixed when the walk starts; HomeRepair compares the elapsed walk time
            // with it, and a hold pushes the start forward.
            axeWalkBudget = HaulHomeAxe.WalkBudgetSeconds(metres);
            body.TellCommander(Cap(HomeHaulFormat(station ? "haulhome.axe.walk.station" : "haulhome.axe.walk.home", Meters(metres))));
            Diag("axe leg: walking to " + (station ? "the nearest workbench" : "the home base")
                + ", " + Meters(metres) + " m, budget " + Meters(axeWalkBudget) + " s (walk " + axeWalks + " of " + 2 + ")");
            return true;
        }

        // The model's errand steering while the axe walk runs; false hands the
        // usual away-driving to the caller.
        internal bool DriveErrand(GoalLoopGoal g, out UnityEngine.Vector3 destination,
            out float stopDistance, out string status, out bool moves)
        {
            // The out values default to standing still at the NPC's position, so every false
            // return leaves the caller's own driving in charge.
            destination = transform.position;
            stopDistance = 3f;
            status = "";
            moves = false;
            // The errand steers only a bound home goal that is blocked for lack of a tool while a
            // walk is under way.
            if (!axeWalking || !IsFar(g) || record == null || !record.IsHome
                || g.Phase != GoalPhase.Blocked || g.Block != GoalBlock.NoTool)
            {
                return false;
            }
            float metres = Flat(transform.position, axeTarget);
            // At the target, steering goes back to the caller; HomeRepair passes the remaining
            // distance to HaulHomeAxe.Decide, which then asks for the repair there.
            if (HaulHomeAxe.Arrived(metres))
            {
                return false;
            }
            // A hold keeps him standing with a held status, and moves stays false, while the walk
            // clock is frozen in HomeRepair.
            if (stop != FarStop.None)
            {
                status = F("trip.status.held", T(LongTripTexts.StopKey(stop)));
                return true;
            }
            // A target out of reach of the commander waits for the keep-alive lease before he
            // walks.
            if (WaitForArea(axeTarget, out status))
            {
                return true;
            }
            destination = axeTarget;
            stopDistance = 3f;
            moves = true;
            status = HomeHaulFormat("haulhome.axe.status", Meters(metres));
            return true;
        }

        // ----- By-product budget -------------------------------------------

        private void ResetByProducts()
        {
            // Dropping the baseline to null makes the next due trip read a fresh baseline from the
            // pack rather than moving items.
            byProductBaseline = null;
            byProductDue = false;
            byProductDoneGoal = "";
            byProductKeepTold = false;
            byProductStartedAt = -1;
            byProductDueSince = -1;
        }

        private void CaptureByProductBaseline(string resource)
        {
            // Without a haul component the baseline stays null, and the next due trip captures one
            // instead of starting.
            CompanionHaul haul = GetComponent<CompanionHaul>();
            byProductBaseline = haul == null
                ? null
                : HaulByProducts.Baseline(haul.HeldItems(), resource);
        }

        // True while a by-product trip owns the loop: the order stays parked
        // until the trip report arrives, and a stall cuts it.
        private bool ByProducts(GoalLoopGoal g, LongTripRecord rec, bool done)
        {
            // Only home hauls run by-product trips; for other records the order is never parked
            // here.
            CompanionHaul haul = GetComponent<CompanionHaul>();
            if (haul == null || !rec.IsHome)
            {
                return false;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // A finished trip's result is taken once and reported, and the start time is cleared
            // so that no stale timeout applies.
            if (haul.TryTakeByProductResult(out CompanionHaul.ByProductResult result)
                && result != null)
            {
                SayByProducts(result);
                byProductStartedAt = -1;
            }
            // While a trip runs, the order stays parked regardless of the done flag.
            if (haul.ByProductTripRunning)
            {
                if (byProductStartedAt < 0)
                {
                    byProductStartedAt = now;
                }
                if (now - byProductStartedAt > 60)
                {
                    haul.AbortByProductTrip();
                    Diag("the by-product trip took longer than " + Meters(60) + " s and is cut; what was moved stays moved");
                    // A trip that has no result yet is cut, not retried, else a
                    // failure would end in a tight loop of timed-out trips.
                    byProductStartedAt = now + 3600;
                }
                // With the start pushed an hour ahead, now minus start stays negative, so
                // AbortByProductTrip is not called again on every tick while the cut trip winds
                // down.
                return true;
            }
            // No trip is running from here on, so the start time is reset.
            byProductStartedAt = -1;
            // A done call queues exactly one trip per goal id; later ticks on the same Done goal
            // find the id already recorded.
            if (done && byProductDoneGoal != g.Id)
            {
                byProductDoneGoal = g.Id;
                byProductDue = true;
                byProductDueSince = now;
            }
            if (!byProductDue)
            {
                return false;
            }
            // Away from the base means more than 45 m horizontally from the base point.
            if (!AtBase() || now - byProductDueSince > 30)
            {
                // A due trip that never got a quiet base in 30 seconds is
                // dropped quietly; the next completed cycle asks again.
                byProductDue = false;
                return false;
            }
            if (byProductBaseline == null)
            {
                // The order started before this NPC had a baseline to keep (a
                // reload, an order adopted mid-cycle), so the baseline is
                // read from the pack now.
                CaptureByProductBaseline(g.Resource);
                byProductDue = false;
                Diag("by-product baseline read from the pack (the order's own was lost with the reload)");
                return false;
            }
            // The cargo is what the pack holds beyond the baseline, excluding the order's own
            // resource; the goal's resource is passed so that it is left out.
            List<HaulCargo> cargo = HaulByProducts.Cargo(haul.HeldItems(), byProductBaseline, g.Resource);
            // Nothing new in the pack means no trip is needed, and the due flag is dropped.
            if (cargo.Count == 0)
            {
                byProductDue = false;
                return false;
            }
            // A started trip parks the order until its result arrives; kept lists items that no
            // chest accepts, and these are only logged here.
            if (haul.TryStartByProductTrip(cargo, out HaulRefusal refusal, out List<string> kept))
            {
                byProductDue = false;
                byProductStartedAt = now;
                Diag("by-product trip started: " + Describe(cargo) + (kept.Count > 0 ? "; no chest takes " + string.Join(", ", kept) : ""));
                return true;
            }
            // No cargo, no place or no body: nothing wants the order parked and
            // nothing will become able to start without it.
            if (refusal == HaulRefusal.NoCargo || refusal == HaulRefusal.NoChest
                || refusal == HaulRefusal.TooFar || refusal == HaulRefusal.Faulted)
            {
                byProductDue = false;
                Diag("by-products stay aboard (" + refusal + "): " + Describe(cargo));
                // An empty cargo is not told; for the other final refusals the commander hears
                // once what stays aboard.
                if (refusal != HaulRefusal.NoCargo)
                {
                    TellKept(kept.Count > 0 ? kept : PrefabsOf(cargo));
                }
                return false;
            }
            // A busy refusal waits for the chest again; a closed order is not
            // waited for.
            if (!done)
            {
                byProductDue = false;
            }
            // For a busy refusal on a Done goal, true keeps Tick from opening the next part and
            // the due flag stays set, so the start is retried every tick until the 30-second limit
            // drops it.
            return done;
        }

        private void SayByProducts(CompanionHaul.ByProductResult result)
        {
            // HaulByProducts.Line renders the moved items with localized names; an empty line
            // means nothing moved and nothing is said.
            string moved = HaulByProducts.Line(result.Moved, Name);
            if (moved.Length > 0)
            {
                body.TellCommander(Cap(HomeHaulFormat("haulhome.byproduct.done", moved)));
            }
            Diag("by-product trip over: " + result.Outcome + "; moved " + (moved.Length > 0 ? moved : "nothing")
                + (result.Left.Count > 0 ? "; left " + string.Join(", ", result.Left) : "")
                + (result.Inconsistent ? " (inconsistent)" : ""));
            if (result.Left.Count > 0)
            {
                TellKept(result.Left);
            }
        }

        // One attempt to say what goes back with the NPC: without the chest
        // everything does, otherwise only what no chest takes.
        private void TellKept(IReadOnlyList<string> prefabs)
        {
            // One message per order: ResetByProducts clears the flag, and an empty list neither
            // speaks nor uses up the one message.
            if (byProductKeepTold || prefabs.Count == 0)
            {
                return;
            }
            byProductKeepTold = true;
            StringBuilder list = new StringBuilder();
            // Joins localized names with ", ", for example "Resin, Feathers", falling back to the
            // prefab name when no item is found.
            for (int i = 0; i < prefabs.Count; i++)
            {
                if (i > 0)
                {
                    list.Append(", ");
                }
                list.Append(Name(prefabs[i]));
            }
            body.TellCommander(Cap(HomeHaulFormat("haulhome.byproduct.keep", list.ToString())));
        }

        /// <summary>
        /// The prefab names of the cargo, used for the kept message when the refusal lists no items
        /// of its own.
        /// </summary>
        private static List<string> PrefabsOf(IReadOnlyList<HaulCargo> cargo)
        {
            List<string> result = new List<string>(cargo.Count);
            foreach (HaulCargo item in cargo)
            {
                result.Add(item.Prefab);
            }
            return result;
        }

        /// <summary>
        /// A log text such as "Resin x3, Feathers x2": the prefab, then " x", then the units,
        /// separated by commas.
        /// </summary>
        private static string Describe(IReadOnlyList<HaulCargo> cargo)
        {
            StringBuilder result = new StringBuilder();
            foreach (HaulCargo item in cargo)
            {
                if (result.Length > 0)
                {
                    result.Append(", ");
                }
                result.Append(item.Prefab).Append(" x").Append(item.Units);
            }
            return result.ToString();
        }

        /// <summary>
        /// The components are looked up once; they are expected on the same GameObject and may be
        /// null if missing.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            economy = GetComponent<CompanionEconomy>();
        }

        // ----- Reading -------------------------------------------------------

        // The locale text of a far-loop key; the key itself stays when a row
        // is missing, never an empty message.
        private static string T(string key)
        {
            // CompanionLocalization chooses the Russian or English text of the entry; a key
            // without an entry is returned unchanged, so the message is never blank.
            return LongTripTexts.TryGet(key, out LongTripTexts.Entry entry)
                ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;
        }

        private static string F(string key, params object[] args)
        {
            // The pattern is formatted with the invariant culture; a malformed pattern or too few
            // arguments returns the unformatted pattern instead of throwing.
            string pattern = T(key);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, pattern, args);
            }
            catch (FormatException) { return pattern; }
        }

        private static string Cap(string text)
        {
            // Texts longer than 480 characters are cut to 479 characters plus an ellipsis, which
            // is 480 in all; shorter texts pass unchanged.
            return text.Length > 480 ? text.Substring(0, 479) + "…" : text;
        }

        private static string Name(string prefab)
        {
            try
            {
                // The item is looked up through ObjectDB's Unity truth check; any lookup or
                // localization exception falls back to the raw prefab name.
                ItemDrop item = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (item != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception) { }
            return prefab;
        }

        private static string Meters(double value)
        {
            // Rounds to a whole number with the default midpoint-to-even rule, so 12.5 shows as
            // "12" and 13.5 as "14"; it is also used for seconds and kilograms.
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }

        // 2D distance — the mover walks flat ground and never trusts its height.
        private static float Flat(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            // Only x and z enter the distance, so a base 10 m up a slope directly above the NPC
            // counts as 0 m away.
            return LongTripRules.HorizontalDistance(a.x, a.z, b.x, b.z);
        }

        private void Diag(string text)
        {
            // All decisions are recorded under the "longtrip" channel of the companion's
            // diagnostics.
            CompanionDiagnostics.RecordDecision(body, "longtrip", text);
        }

        internal bool IsFar(GoalLoopGoal g)
        {
            // A goal is far only when a live, unfailed, unended record names both its id and its
            // generation; a goal re-created under the same id with a new generation does not
            // match.
            return loaded && !failed && record != null && !record.Ended
                && g.Id == record.GoalId && g.Generation == record.GoalGeneration;
        }

        internal UnityEngine.Vector3 BasePoint()
        {
            // Without a record the NPC's own position stands in, so distance checks against the
            // base read 0.
            return record != null ? new UnityEngine.Vector3(record.BaseX, record.BaseY, record.BaseZ) : transform.position;
        }

        private UnityEngine.Vector3 SitePoint3()
        {
            // Falls back to the current position exactly as BasePoint does.
            return record != null ? new UnityEngine.Vector3(record.SiteX, record.SiteY, record.SiteZ) : transform.position;
        }

        // Where the model measures its leash from: during an away trip the cap
        // is the base, never the tree the NPC is felling right now.
        internal bool TryBasePoint(GoalLoopGoal g, out UnityEngine.Vector3 point)
        {
            // The point is always filled in; the return value tells the caller whether to use it
            // as the leash centre.
            point = BasePoint();
            return IsFar(g);
        }

        private bool AtBase()
        {
            // Being within 45 m horizontally counts as being at the base; MayStartTrip, ByProducts
            // and the delivery shaping use this radius.
            return Flat(transform.position, BasePoint()) <= 45f;
        }

        private int HeldUnits(GoalLoopGoal g)
        {
            // Without an economy component nothing counts as held, so the carried load reads zero.
            return economy == null ? 0 : economy.HaulNpcUnits(g.Resource);
        }

        // ----- The save and its edges ---------------------------------------

        private void Unload()
        {
            // Every flag and per-trip value goes back to its unloaded default, so the next
            // EnsureLoaded reads the ZDO again. ClearRecall cancels a charging recall, and
            // ResetHome clears the axe and by-product state.
            loaded = false;
            failed = false;
            failure = "";
            record = null;
            savedCopy = null;
            wasOwner = false;
            failureTold = false;
            resumeTold = false;
            leaseOpen = false;
            leaseAllowed = false;
            waitSince = -1;
            calmSince = -1;
            holdClearSince = -1;
            stop = FarStop.None;
            leg = FarLeg.None;
            lastDelivered = -1;
            statusLine = "";
            wasNight = false;
            ClearRecall();
            ResetHome();
        }

        // One read of the record; false while the body, the view or the record
        // is not there yet, true when the failure is permanent and must be shown.
        private bool EnsureLoaded()
        {
            // Any missing piece returns false without setting loaded, so the read is retried on
            // the next tick.
            if (view == null || body == null || !view.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            // A far loop belongs to the owner only: a client standing near the
            // NPC must never advance the model, run the lease or send the
            // commander's line.
            if (!view.IsOwner())
            {
                // A process that does not own the NPC keeps nothing loaded.
                Unload();
                return false;
            }
            if (!wasOwner)
            {
                // First time this process owns it: reload, ownership back, a
                // world it has never seen.  Nothing from memory is trusted.
                Unload();
                wasOwner = true;
            }
            // Once loaded under this ownership, the ZDO is not read again; only the failure state
            // decides the answer.
            if (loaded)
            {
                return !failed;
            }
            // The body's own state must be ready first, since the commander id read below comes
            // from it.
            if (!body.StateReady)
            {
                return false;
            }
            ZDO id = view.GetZDO();
            long world = ZNet.instance.GetWorldUID();
            string npc = id.GetString("lc_id", "");
            long owner = body.Commander;
            // A world id of 0, an empty NPC id or no commander leaves the record unread until all
            // three exist.
            if (world == 0 || npc.Length == 0 || owner == 0)
            {
                return false;
            }
            // Loaded is set before decoding, so a bad record is decoded only once per ownership
            // rather than on every tick.
            loaded = true;
            // The codec checks the bytes against this world, this NPC and this commander; a record
            // written for another identity does not load as Ok.
            LongTripLoad load = LongTripCodec.Decode(id.GetByteArray("lc_trip_v1"), world, npc, owner);
            switch (load.Status)
            {
                case FarLoadStatus.Ok:
                    this.record = load.Record;
                    // The copy lets Save tell an unchanged record from an edited one.
                    savedCopy = this.record.Copy();
                    break;
                // No stored bytes means no bound trip; true is still returned because nothing
                // failed.
                case FarLoadStatus.Missing:
                    this.record = null;
                    break;
                // A newer schema marks a permanent failure; false is returned, but Tick checks
                // failed first and so reaches HandleFailure.
                case FarLoadStatus.Unsupported:
                    failed = true;
                    failure = "newer schema";
                    Diag("far-record: " + load.Status + ": " + load.Reason);
                    return false;
                // Other statuses drop the record and keep the reason in failure without setting
                // failed; the stored bytes are not touched, because Save writes only once a new
                // record is bound.
                default:
                    this.record = null;
                    failure = load.Reason;
                    Diag("far-record: " + load.Status + ": " + load.Reason);
                    break;
            }
            return true;
        }

        // One write, a read-back, accepted only when the bytes match.  An
        // unchanged record is not rewritten more often than every 30 seconds.
        private bool Save(bool force = false)
        {
            // No write happens without a record, without ownership or after a failure; the false
            // result tells Bind to abandon the order.
            if (record == null || view == null || !view.IsValid() || !view.IsOwner() || failed)
            {
                return false;
            }
            // The 30-second guard applies only to unchanged records; a forced save or any edit
            // writes immediately.
            if (!force && savedCopy != null && record.SameAs(savedCopy) && Time.time - lastSave < SaveSeconds)
            {
                return true;
            }
            try
            {
                // The save time is stamped before encoding, so it is part of the bytes and of
                // savedCopy alike.
                record.SavedTicks = DateTime.UtcNow.Ticks;
                byte[] bytes = LongTripCodec.Encode(record);
                ZDO id = view.GetZDO();
                // The bytes are read back from the ZDO and compared; a mismatch is thrown so that
                // it reaches the same failure path as any other write error.
                id.Set("lc_trip_v1", bytes);
                if (!LongTripCodec.Same(bytes, id.GetByteArray("lc_trip_v1")))
                {
                    throw new InvalidOperationException("far record readback failed");
                }
                // The copy and the time are updated only after the read-back matched.
                savedCopy = record.Copy();
                lastSave = Time.time;
                return true;
            }
            catch (Exception error)
            {
                // Any write failure is permanent until Unload: no later Save runs, and Tick goes
                // to HandleFailure.
                failed = true;
                failure = error.Message;
                Diag("far-save-failed: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        // ----- The order, first leg: a new site ------------------------------

        internal DialogueExecutionResult Order(Player player, CompanionGoalLoop goalLoop, GoalLoopRequest request, float meters)
        {
            try
            {
                // The loop is remembered so that Tick, the portal leg and the recall can reach it
                // later without looking it up again.
                loop = goalLoop;
                // Only the local player who is this NPC's commander, and only while the body
                // accepts local interaction, may order a trip.
                if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != body.Commander
                    || !body.CanInteractLocally())
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                if (!EnsureLoaded())
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                // Only one goal at a time: an open goal refuses a new order instead of replacing
                // it.
                if (goalLoop.Open)
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.busy")));
                }
                // The far loop accepts wood only; any other resource is refused with the
                // unknown-resource text.
                if (request.Resource != "Wood")
                {
                    return DialogueExecutionResult.Rejected(Cap(T(LongTripTexts.RefuseKey(FarRefusal.NotKnownResource))));
                }
                LongTripSettings settings = LongTripConfig.Settings;
                ActiveWorldSettings world = ActiveWorldConfig.Settings;
                CompanionHaul haul = GetComponent<CompanionHaul>();
                // The haul component and the economy must both be present and ready to haul before
                // any plan is made.
                if (haul == null || economy == null || !economy.HaulReady(out _))
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                HaulRefusal transport;
                // A chest for up to 1000 units is probed around the NPC's current position, which
                // Bind then makes the base; its key goes into the record.
                bool baseChest = haul.ProbeGoalContainer(request.Resource, 1000, "", transform.position,
                    out transport, out string baseChestKey) == GoalContainerState.Available;
                // Without an environment manager the day fraction is NaN and is passed as such to
                // the night rule.
                float nowDay = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : float.NaN;
                LongTripOrderFacts facts = new LongTripOrderFacts
                {
                    FarLoopOn = settings.FarLoop,
                    TripsOn = TripsOn(),
                    HostSingle = HostSingle(),
                    RightGranted = ActiveWorldRights.Granted(body),
                    BaseChestKnown = baseChest,
                    NightNow = LongTripRules.NightNow(nowDay, false, settings.NightStop),
                    LowFps = SlowGame(),
                    RequestedMeters = meters,
                    MaxDistance = world.MaxDistanceMeters,
                    TripSeconds = world.MaxContinuousSeconds
                };
                // LongTripRules.PlanOrder turns the gates and the requested distance into a target
                // distance and a maximum site distance, or a refusal.
                LongTripPlan plan = LongTripRules.PlanOrder(in facts);
                if (!plan.Allowed)
                {
                    Diag("order refused: " + plan.Refusal + "; asked " + Meters(meters) + " m; limit " + Meters(plan.MaxSiteMeters) + " m");
                    return DialogueExecutionResult.Rejected(Cap(LongTripTexts.Refusal(in plan, world.DistanceCeiling, T)));
                }
                // The tool gate: an order the held tools cannot work is
                // refused before the goal starts.
                if (NativeResourceLive.TryGet(out NativeResourceIndex gateIndex))
                {
                    NativeToolGateResult gate = gateIndex.Gate(request.Resource,
                        NativeResourceLive.HeldTools(body.GetInventory()));
                    if (!gate.Allowed)
                    {
                        return DialogueExecutionResult.Rejected(Cap(gate.Message));
                    }
                }
                // The site search runs from the NPC's position between the planned target and
                // maximum distance and skips the points in failedSites as the list stands.
                if (!LongTripSiteSearch.Find(body, transform.position, plan.TargetMeters, plan.MaxSiteMeters,
                    failedSites, out FarSite site, out SiteFailure failure, out string report))
                {
                    Diag("site search found nothing: " + failure + "; " + report);
                    return DialogueExecutionResult.Rejected(Cap(T(LongTripTexts.RefuseKey(FarRefusal.NoSite))));
                }
                Diag("site found: " + Meters(site.Distance) + " m, " + site.Trees + " trees; " + report);
                // The goal is created with the found site and no base point; Accept may still
                // refuse, and its result is then returned unchanged.
                DialogueExecutionResult goal = goalLoop.Accept(player, request, site.Point, null);
                if (!goal.Success)
                {
                    return goal;
                }
                GoalLoopGoal accepted = goalLoop.Current;
                // If the record cannot be bound and saved, the new goal is cancelled so that no
                // goal runs without its record.
                if (accepted == null || !Bind(accepted, site, baseChestKey))
                {
                    goalLoop.Cancel(player);
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                // The reply joins the accepted text with the site text; both carry the rounded
                // distance, for example "340" metres.
                return DialogueExecutionResult.Accepted(Cap(F("trip.accepted", Name(request.Resource), request.Quantity, Meters(site.Distance))
                    + " " + F("trip.site.found", site.Trees, Meters(site.Distance))));
            }
            catch (Exception error)
            {
                // Any exception during an order is logged and answered with the not-ready refusal,
                // so no partial order stays bound.
                Diag("order failed: " + error.GetType().Name + ": " + error.Message);
                return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
            }
        }

        private bool Bind(GoalLoopGoal goal, FarSite site, string chestKey)
        {
            // The base is wherever the NPC stands when the order is accepted.
            UnityEngine.Vector3 at = transform.position;
            record = new LongTripRecord
            {
                GoalId = goal.Id,
                GoalGeneration = goal.Generation,
                World = goal.World,
                Owner = goal.Owner,
                Npc = goal.Npc,
                BaseX = at.x, BaseY = at.y, BaseZ = at.z,
                SiteX = site.Point.x, SiteY = site.Point.y, SiteZ = site.Point.z,
                ChestKey = chestKey,
                MaxDistance = ActiveWorldConfig.Settings.MaxDistanceMeters,
                Leg = FarLeg.Out,
                Delivery = FarDelivery.WalkToBase,
                Stop = FarStop.None
            };
            // Failed sites and the per-trip state from an earlier order are cleared so that they
            // do not carry into the new record.
            failedSites.Clear();
            stop = FarStop.None;
            leg = FarLeg.Out;
            lastDelivered = goal.Delivered;
            waitSince = -1;
            calmSince = -1;
            resumeTold = false;
            wasNight = false;
            ClearRecall();
            // A forced save confirms the new record by read-back; if it fails, the record is
            // dropped and Order cancels the goal.
            if (!Save(true))
            {
                record = null;
                return false;
            }
            Diag("far loop bound: " + LongTripRecord.Describe(record) + "; site " + Meters(site.Distance) + " m");
            return true;
        }

        // ----- The gates ------------------------------------------------------

        private static bool TripsOn()
        {
            // Trips need the active-world setting enabled and a keep-alive that is supported, not
            // faulted and not killed.
            return ActiveWorldConfig.Settings.Enabled && ActiveWorldKeepAlive.Supported
                && !ActiveWorldKeepAlive.Faulted && !ActiveWorldKeepAlive.Killed;
        }

        private static bool HostSingle()
        {
            // True only on a server with zero peer connections.
            return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
        }

        private static bool SlowGame()
        {
            // FrameTimeSmoother.IsSlow judges the smoothed frame time against the configured
            // limit, taking the age of the reading into account.
            return FrameTimeSmoother.IsSlow(ActiveWorldKeepAlive.SmoothedFrameMs,
                ActiveWorldKeepAlive.FrameReadingAgeSeconds, ActiveWorldConfig.Settings.LowFrameMs);
        }

        // Seconds of keep-alive left already granted (NaN when no lease is seen).
        private double LeaseSecondsLeft()
        {
            // Only an Active or Degraded lease counts; any other phase, or no lease at all, gives
            // NaN, which DeferDelivery receives as it is.
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            if (lease == null || (lease.Decision.Phase != ActiveWorldPhase.Active && lease.Decision.Phase != ActiveWorldPhase.Degraded))
            {
                return double.NaN;
            }
            return lease.Decision.HoldSeconds;
        }

        private bool AreaAlive()
        {
            // The commander himself is an anchor, and near him loading is
            // generous anyway: the loop may only wait when nobody can see.
            Player player = Player.m_localPlayer;
            // Within 55 m of the local player the area counts as alive without a lease.
            if (player != null && UnityEngine.Vector3.Distance(transform.position, player.transform.position) <= 55f)
            {
                return true;
            }
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            // Otherwise a lease must exist, must keep the area loaded and must not be returning.
            return lease != null && lease.KeepLoaded && lease.Decision.Phase != ActiveWorldPhase.Returning;
        }

        // ----- The model seams ------------------------------------------------

        internal void Shape(GoalLoopGoal g, ref GoalObservation o)
        {
            // Only a bound far goal is reshaped; other goals keep the observation they came with.
            if (!IsFar(g) || record == null)
            {
                return;
            }
            // The allowance for the return is derived from the horizontal distance between the
            // base and the site.
            o.ReturnAllowance = LongTripRules.Allowance(Flat(BasePoint(), SitePoint3()));
            // Away from the base a delivery outside a trip counts the base
            // chest as available: the load is carried home.
            if (g.Phase == GoalPhase.Deliver && !g.TripActive && !AtBase())
            {
                o.Container = GoalContainerState.Available;
            }
            // Delivery can be deferred only outside a trip, and the hold and the lease time left
            // decide it.
            o.DeferDelivery = !g.TripActive && LongTripRules.DeferDelivery(stop, LeaseSecondsLeft());
            // A portion that confirms no pickup for 300 seconds counts as stalled, the same figure
            // StopStalledWorker reports.
            o.PortionStallSeconds = 300;
            // Home hauls use the configured trip load, clamped to at least 0; far trips pass 0.
            o.TripLoad = IsFar(g) && record.IsHome
                ? Math.Max(0, LongTripConfig.HomeTripLoadOverride) : 0;
        }

        // Goals stop arming while a reason not to travel exists at all.  A
        // portion already running finishes first.
        internal bool MayArm(GoalLoopGoal g)
        {
            // A far goal arms only with no hold and with its area kept alive; other goals are
            // never held back here.
            return !IsFar(g) || (stop == FarStop.None && AreaAlive());
        }

        // A new portion never starts away from the base: the next deposit
        // decides what comes home, which is what keeps inventory convergent.
        internal bool MayStartTrip(GoalLoopGoal g)
        {
            // A new far portion starts only within 45 m of the base.
            return !IsFar(g) || AtBase();
        }

        /// <summary>
        /// Seconds between portal replans while the load is carried home.
        /// </summary>
        private const float PortalPlanSeconds = 5f;
        /// <summary>
        /// Seconds the NPC may take to reach a chosen portal entry before the plan is dropped and
        /// the way home is walked.
        /// </summary>
        private const float PortalWalkSeconds = 180f;
        /// <summary>
        /// Seconds the portal plan waits after a refused crossing or a timed-out walk; RepairTarget
        /// also adds it to its search radius.
        /// </summary>
        private const float PortalRetrySeconds = 60f;

        /// <summary>
        /// Tag of the portal pair the current leg goes through.
        /// </summary>
        private string portalTag = "";
        /// <summary>
        /// True while a planned portal leg is being walked.
        /// </summary>
        private bool portalLeg;
        private UnityEngine.Vector3 portalEntry;
        /// <summary>
        /// Game time the current portal leg was chosen; a replan that picks the same tag keeps it.
        /// </summary>
        private float portalLegSince;
        private float portalPlanAt = -100f;
        /// <summary>
        /// Keeps the cargo message for the portal to one; it resets after a drive gap of
        /// PortalRetrySeconds or more.
        /// </summary>
        private bool portalCargoTold;
        /// <summary>
        /// Game time of the last PortalBack call, used to detect a gap in driving.
        /// </summary>
        private float portalDriveAt = -100f;

        // Returns true when the far loop steers him this tick.
        internal bool Drive(float dt, GoalLoopGoal g, bool returning, UnityEngine.Vector3 returnPoint,
            out UnityEngine.Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            // Defaults mean "stand here"; false leaves the goal loop's own driving in place.
            destination = transform.position;
            stopDistance = 3f;
            status = "";
            moves = false;
            if (!IsFar(g) || record == null || !g.Active)
            {
                return false;
            }
            // While the recall charges, the NPC stands still and shows the charge status.
            if (recallActive)
            {
                status = statusLine.Length > 0 ? statusLine : T("trip.leg.recall");
                return true;
            }
            UnityEngine.Vector3 baseP = BasePoint();
            // The load is the goal's count of carried units given the NPC's held units for the
            // resource.
            int load = GoalLoopRules.Carried(g, HeldUnits(g));
            // A load to deliver away from the base is carried back to it,
            // through a portal where one is on the way.
            if (g.Phase == GoalPhase.Deliver && !g.TripActive && load > 0 && Flat(transform.position, baseP) > 45f)
            {
                // The lease comes first, then a portal, then a walk straight to the base.
                if (WaitForArea(baseP, out status))
                {
                    return true;
                }
                if (PortalBack(baseP, out destination, out stopDistance, out status, out moves))
                {
                    return true;
                }
                destination = baseP;
                stopDistance = 3f;
                moves = true;
                status = T(LongTripTexts.LegKey(FarLeg.Back));
                return true;
            }
            // A returning goal is also held until the lease for its return point is in place.
            if (returning && g.Phase == GoalPhase.Return
                && WaitForArea(returnPoint, out status))
            {
                return true;
            }
            return false;
        }

        // The keep-alive seam: a destination away from the commander waits
        // for the keep-alive lease first.
        private bool WaitForArea(UnityEngine.Vector3 destination, out string status)
        {
            status = "";
            Player player = Player.m_localPlayer;
            // When the NPC and the destination are both within 55 m of the player, no lease is
            // needed and any wait is cleared.
            if (player != null
                && UnityEngine.Vector3.Distance(transform.position, player.transform.position) <= 55f
                && UnityEngine.Vector3.Distance(destination, player.transform.position) <= 55f)
            {
                waitSince = -1;
                return false;
            }
            // The lease is asked for at most once a second; the gate then decides whether he may
            // leave.
            AskLease(destination);
            if (Gate.ReadyToLeave())
            {
                waitSince = -1;
                return false;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // The wait time is set on the first held call only; Tick pauses the goal after 180
            // seconds of waiting.
            if (waitSince < 0)
            {
                waitSince = now;
            }
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            // In cooldown the remaining seconds are rounded up, so 12.2 shows as "13"; otherwise a
            // general area-wait text is shown.
            status = lease != null && lease.Decision.Phase == ActiveWorldPhase.Cooldown
                ? F("trip.wait.cooldown", Meters(Math.Ceiling(lease.Decision.HoldSeconds)))
                : T("trip.wait.area");
            return true;
        }

        internal string StatusSuffix(GoalLoopGoal g)
        {
            if (!IsFar(g) || record == null)
            {
                return "";
            }
            // Distances to the site and to the base are horizontal, matching every other distance
            // check here.
            UnityEngine.Vector3 at = transform.position;
            double toSite = Flat(at, SitePoint3());
            double toBase = Flat(at, BasePoint());
            string text = LongTripTexts.Status(leg, record.Cycles, toSite, toBase, T);
            // Home hauls put their delivered and part count in front of the leg text.
            if (record.IsHome)
            {
                text = HomeStatus(g) + " " + text;
            }
            // Any hold is added at the end, so a held NPC shows both its leg and the reason it
            // stands.
            return stop == FarStop.None ? text : text + " " + F("trip.status.held", T(LongTripTexts.StopKey(stop)));
        }

        // ----- The order, second leg: a home base -----------------------------

        // The home-haul seams.
        private static string HomeHaulText(string key)
        {
            // The same lookup as T, but over the home-haul text table; a missing key shows as
            // itself.
            return HaulHomeTexts.TryGet(key, out HaulHomeTexts.Entry entry)
                ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;
        }

        private static string HomeHaulFormat(string key, params object[] args)
        {
            // Formatting faults fall back to the raw pattern, exactly as in F.
            string pattern = HomeHaulText(key);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, pattern, args);
            }
            catch (FormatException) { return pattern; }
        }

        // The size of one part of a home haul.
        internal static int HomeSegmentCap =>
            HaulHomeRules.SegmentCap(LongTripConfig.HomeSegmentOverride);

        // How far from his own base an at-home site may be.
        private float HomeReach()
        {
            // HaulHomeRules.Reach depends on whether trips are on and the right is granted, capped
            // by the configured maximum distance.
            return HaulHomeRules.Reach(TripsOn(), ActiveWorldRights.Granted(body),
                ActiveWorldConfig.Settings.MaxDistanceMeters);
        }

        // A home trip whose site lies within the local reach of the base.
        private bool HomeLocal(LongTripRecord rec)
        {
            // A home site within the local reach of the base lets EvaluateStop and
            // ResumeAfterReload treat trips and rights as granted and ignore a slow game.
            return rec.IsHome && HaulHomeRules.WithinLocalReach(Flat(BasePoint(), SitePoint3()));
        }

        // Both ends stand next to the commander, so no lease is taken for the
        // part.
        private bool LocalToPlayer(UnityEngine.Vector3 destination)
        {
            // Both the NPC and the destination must be within 55 m of the local player; OrderHome
            // and Tick then skip the lease.
            Player player = Player.m_localPlayer;
            return player != null
                && UnityEngine.Vector3.Distance(transform.position, player.transform.position) <= 55f
                && UnityEngine.Vector3.Distance(destination, player.transform.position) <= 55f;
        }

        // The read-only preview: may this base produce a site, and how far
        // from the base is it.
        internal bool ForecastHomeSite(UnityEngine.Vector3 home, out UnityEngine.Vector3 site, out float metresFromHome, out int sources, out string note)
        {
            // A preview that changes nothing: it searches with a fresh, empty exclusion list and
            // does not touch the record or failedSites.
            site = UnityEngine.Vector3.zero;
            metresFromHome = float.NaN;
            sources = 0;
            if (!LongTripSiteSearch.FindHome(body, home, HomeReach(), new List<SitePoint>(),
                out FarSite found, out SiteFailure failure, out note))
            {
                // On failure the note starts with the failure kind, followed by the search report.
                note = failure + "; " + note;
                return false;
            }
            site = found.Point;
            metresFromHome = found.Distance;
            sources = found.Trees;
            return true;
        }

        private void ResetHome()
        {
            // homeRepairAt starts far in the past, so that time since the last try is never small
            // before any try is made.
            homeRepairTries = 0;
            homeRepairAt = -1000;
            homeRepairing = false;
            homeRepairTold = false;
            homeDeliveryStuckTold = false;
            partWaitSince = -1;
            ResetAxe();
            ResetByProducts();
        }

        internal DialogueExecutionResult OrderHome(Player player, CompanionGoalLoop goalLoop,
            GoalLoopRequest request, int total)
        {
            try
            {
                // The same entry checks as Order, without the wood-only rule; the resource is left
                // to HaulHomeRules.PlanOrder.
                loop = goalLoop;
                if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != body.Commander
                    || !body.CanInteractLocally())
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                if (!EnsureLoaded())
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                if (goalLoop.Open)
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.busy")));
                }
                CompanionHaul haul = GetComponent<CompanionHaul>();
                if (haul == null || economy == null || !economy.HaulReady(out _))
                {
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                // One reach value serves the saved-home distance check, the site search and the
                // texts.
                float reach = HomeReach();
                UnityEngine.Vector3 here = transform.position;
                // Which base opens the order: the saved one when this NPC has
                // rooted at his chest, his place otherwise.  Which is
                // actually walked is decided a few lines below.
                bool rooted = CampaignBaseAccess.TryGet(view.GetZDO(), out UnityEngine.Vector3 saved, out _)
                    && GoalLoopRules.FinitePoint(saved.x, saved.y, saved.z);
                // NaN when no usable saved home exists, so no distance comparison can pass.
                float savedDistance = rooted ? Flat(here, saved) : float.NaN;
                string savedChestKey = "";
                // The saved home's chest is probed only when the saved home lies within reach of
                // the NPC.
                bool savedChest = rooted && savedDistance <= reach
                    && haul.ProbeGoalContainer(request.Resource, 1000, "", saved,
                        out HaulRefusal savedRefusal, out savedChestKey) == GoalContainerState.Available;
                // The chest at the NPC's current position is probed either way, so the planner can
                // pick this place instead.
                bool hereChest = haul.ProbeGoalContainer(request.Resource, 1000, "", here,
                    out HaulRefusal hereRefusal, out string hereChestKey) == GoalContainerState.Available;
                HomeOrderFacts facts = new HomeOrderFacts
                {
                    HostSingle = HostSingle(),
                    Resource = request.Resource,
                    Quantity = total,
                    HomeKnown = rooted,
                    HomeChest = savedChest,
                    HomeDistance = savedDistance,
                    Reach = reach,
                    HereChest = hereChest
                };
                // HaulHomeRules.PlanOrder returns a refusal or picks the saved home or the current
                // place as the base.
                HomeRefusal verdict = HaulHomeRules.PlanOrder(in facts, out HomeBase basePlace);
                if (verdict != HomeRefusal.None)
                {
                    Diag("home order refused: " + verdict + "; total " + total + "; home known " + rooted
                        + " chest " + savedChest + " (" + Meters(savedDistance) + " m); here chest " + hereChest);
                    // A quantity refusal formats its text with the limit of 1000; other refusals
                    // use their plain text.
                    return DialogueExecutionResult.Rejected(Cap(verdict == HomeRefusal.Quantity
                        ? HomeHaulFormat(HaulHomeTexts.RefuseKey(verdict), 1000)
                        : HomeHaulText(HaulHomeTexts.RefuseKey(verdict))));
                }
                UnityEngine.Vector3 placePoint = basePlace == HomeBase.SavedHome ? saved : here;
                string placeChestKey = basePlace == HomeBase.SavedHome ? savedChestKey : hereChestKey;
                if (NativeResourceLive.TryGet(out NativeResourceIndex gateIndex))
                {
                    NativeToolGateResult gate = gateIndex.Gate(request.Resource,
                        NativeResourceLive.HeldTools(body.GetInventory()));
                    if (!gate.Allowed)
                    {
                        return DialogueExecutionResult.Rejected(Cap(gate.Message));
                    }
                }
                // A new home order starts with no refused sites.
                failedSites.Clear();
                if (!LongTripSiteSearch.FindHome(body, placePoint, reach, failedSites,
                    out FarSite site, out SiteFailure failure, out string report))
                {
                    Diag("home site search found nothing within " + Meters(reach) + " m: " + failure + "; " + report);
                    return DialogueExecutionResult.Rejected(Cap(HomeHaulFormat("haulhome.refuse.nosite", Meters(reach))));
                }
                Diag("home site found: " + Meters(site.Distance) + " m from home, " + site.Trees + " sources; base " + basePlace + "; " + report);
                // Unlike Order, the goal is created with the chosen base point as well as the
                // site.
                DialogueExecutionResult goal = goalLoop.Accept(player, request, site.Point, placePoint);
                if (!goal.Success)
                {
                    return goal;
                }
                GoalLoopGoal accepted = goalLoop.Current;
                // A failed bind cancels the new goal, as in Order.
                if (accepted == null || !BindHome(accepted, site, placePoint, placeChestKey, total))
                {
                    goalLoop.Cancel(player);
                    return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
                }
                string placeText = HomeHaulText(basePlace == HomeBase.SavedHome ? "haulhome.base.saved" : "haulhome.base.here");
                return DialogueExecutionResult.Accepted(Cap(HomeHaulFormat("haulhome.accepted",
                    Name(request.Resource), total, placeText, Meters(reach), HomeSegmentCap)
                    + " " + HomeHaulFormat("haulhome.site.first", site.Trees, Meters(site.Distance))));
            }
            catch (Exception error)
            {
                Diag("home order failed: " + error.GetType().Name + ": " + error.Message);
                return DialogueExecutionResult.Rejected(Cap(T("trip.refuse.notready")));
            }
        }

        // A part's first site stays in the first base, however long the parts
        // of one request go on.
        private bool BindHome(GoalLoopGoal goal, FarSite site, UnityEngine.Vector3 basePoint, string chestKey, int total)
        {
            // Part 1 starts with nothing delivered before it; HomeTotal holds the whole request
            // across parts.
            record = new LongTripRecord
            {
                GoalId = goal.Id,
                GoalGeneration = goal.Generation,
                World = goal.World,
                Owner = goal.Owner,
                Npc = goal.Npc,
                BaseX = basePoint.x, BaseY = basePoint.y, BaseZ = basePoint.z,
                SiteX = site.Point.x, SiteY = site.Point.y, SiteZ = site.Point.z,
                ChestKey = chestKey,
                MaxDistance = ActiveWorldConfig.Settings.MaxDistanceMeters,
                Leg = FarLeg.Out,
                Delivery = FarDelivery.WalkToBase,
                Stop = FarStop.None,
                HomeTotal = total,
                HomeBefore = 0,
                HomeParts = 1
            };
            stop = FarStop.None;
            leg = FarLeg.Out;
            lastDelivered = goal.Delivered;
            waitSince = -1;
            calmSince = -1;
            resumeTold = false;
            wasNight = false;
            ClearRecall();
            // ResetHome clears the by-product baseline, so the baseline is captured only after it,
            // from the pack as it is when the order starts.
            ResetHome();
            CaptureByProductBaseline(goal.Resource);
            // A failed forced save drops the record, and OrderHome cancels the goal.
            if (!Save(true))
            {
                record = null;
                return false;
            }
            Diag("home haul bound: " + LongTripRecord.Describe(record) + "; site " + Meters(site.Distance) + " m from home");
            return true;
        }

        // The unloaded-state reporter's classification: an absent
        // target and a target the goal no longer validates are not one state.
        internal HomeOrderState HomeOrder(GoalLoopGoal g)
        {
            // A failed or unloaded state reads as no record, so the classification is NotHome.
            LongTripRecord rec = loaded && !failed ? record : null;
            if (rec == null || g == null)
            {
                return HomeOrderState.NotHome;
            }
            bool sameIdentity = g.Id == rec.GoalId && g.Generation == rec.GoalGeneration;
            // Classify takes the home flag, whether the ids match, the ended flag, whether the
            // goal is done and how many units remain.
            return HaulHomeOrderRules.Classify(rec.IsHome, sameIdentity, rec.Ended,
                g.Phase == GoalPhase.Done,
                HaulHomeRules.Remaining(rec.HomeTotal, rec.HomeBefore, g.Delivered));
        }

        // A portion that confirmed no pickup for a while: the NPC goes back to
        // following and the navigation is reset; the order stays open.
        internal void StopStalledWorker(CompanionGoalLoop goalLoop, GoalLoopGoal g)
        {
            // Only a bound far goal is handled; other goals keep their own stall handling.
            if (!IsFar(g))
            {
                return;
            }
            // A refused follow command is only logged; the navigation is reset either way.
            if (body.Command(CompanionMode.Follow))
            {
                goalLoop.FarAdoptCommand();
            }
            else
            {
                Diag("the follow command after a stalled portion was refused");
            }
            goalLoop.FarNavigationReset();
            Diag("a live portion confirmed no pickup for " + Meters(300)
                + " s and was closed; " + GoalLoopRules.Describe(g));
        }

        // The finishing line of a home haul: the parts behind this goal are
        // counted from the position it started at, so several requests never
        // add into each other.
        internal bool HomeFinishText(GoalLoopGoal g, out string text, out bool more)
        {
            // False for anything but a bound home haul, and the caller then uses its own text.
            text = "";
            more = false;
            if (!IsFar(g) || record == null || !record.IsHome)
            {
                return false;
            }
            int total = HaulHomeRules.TotalDelivered(record.HomeBefore, g.Delivered);
            // NextSegment says whether the request still needs a part and how large the next one
            // is; the text then announces either the next part or completion.
            more = HaulHomeRules.NextSegment(record.HomeTotal, total, HomeSegmentCap, out int next);
            text = more
                ? HomeHaulFormat("haulhome.part.next", total, record.HomeTotal, next)
                : HomeHaulFormat("haulhome.done", Name(g.Resource), record.HomeTotal, total);
            return true;
        }

        // The status line of a home haul, shown in the unloaded state too.
        private string HomeStatus(GoalLoopGoal g)
        {
            // Empty unless the record is a home haul; it shows the delivered total against the
            // request total and the part count.
            return record != null && record.IsHome
                ? HomeHaulFormat("haulhome.status", HaulHomeRules.TotalDelivered(record.HomeBefore, g.Delivered), record.HomeTotal, record.HomeParts)
                : "";
        }

        // Open the next part of the same request at the next site.  Everything
        // per-part is reset; the request's totals and the base stay.
        private bool HomeNextPart(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            // When no part remains, false lets Tick close the record.
            int total = HaulHomeRules.TotalDelivered(rec.HomeBefore, g.Delivered);
            if (!HaulHomeRules.NextSegment(rec.HomeTotal, total, HomeSegmentCap, out int chunk))
            {
                Diag("home haul complete: " + total + " of " + rec.HomeTotal);
                return false;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // The wait for the next part starts on its first attempt and is cleared once a part
            // starts or the wait runs out.
            if (partWaitSince < 0)
            {
                partWaitSince = now;
            }
            GoalLoopRequest request;
            try
            {
                // The next part asks for the chunk as new units in the same radius; a chunk the
                // request type rejects ends the haul.
                request = new GoalLoopRequest(g.Resource, chunk, GoalQuantityMode.NewUnits, g.Radius, false);
            }
            catch (ArgumentException)
            {
                // A part that cannot be built ends the haul here.
                Diag("the next part could not be built: " + chunk);
                return false;
            }
            // The part reuses the record's current site and base.
            if (!goalLoop.TryAcceptPart(request, SitePoint3(), BasePoint(), out GoalLoopGoal started, out string refusal)
                || started == null)
            {
                // A refused part is retried on every tick for up to 120 seconds; true keeps Tick
                // from closing the record meanwhile.
                if (now - partWaitSince < 120)
                {
                    return true;
                }
                partWaitSince = -1;
                body.TellCommander(Cap(HomeHaulFormat("haulhome.part.fail", refusal, total, rec.HomeTotal)));
                Diag("the next part did not start in " + Meters(120) + " s: " + refusal);
                return false;
            }
            partWaitSince = -1;
            // The lease is ended before GoalId changes, because LeaseTask names the task after the
            // current goal id, and a later end would miss the old lease.
            EndLease();
            // The record now names the new goal's id and generation, so IsFar and Tick's identity
            // check match it.
            rec.GoalId = started.Id;
            rec.GoalGeneration = started.Generation;
            rec.HomeBefore = total;
            // Counters are capped at 1,000,000 to keep the int within range.
            rec.HomeParts = (int)Math.Min(1000000L, rec.HomeParts + 1);
            rec.AutoResumes = 0;
            rec.ResumeAttempts = 0;
            rec.Stop = FarStop.None;
            rec.Leg = FarLeg.Out;
            // Counting starts from the new goal's own Delivered value, so its first tick does not
            // count a false cycle.
            lastDelivered = started.Delivered;
            // A new part gets fresh repair tries and walks; the axe timer and by-product state are
            // kept.
            homeRepairTries = 0;
            homeRepairTold = false;
            axeWalks = 0;
            axeRepairs = 0;
            axeWalking = false;
            Save(true);
            Diag("home part " + rec.HomeParts + " started: " + chunk + " units; " + LongTripRecord.Describe(rec));
            return true;
        }

        // The robustness of a home haul: a load that cannot be
        // carried home is only logged, a site problem moves the site within
        // reach, and a missing axe goes to the repair errand.
        private bool HandleHomeBlocked(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            // total is the request-wide delivered count used in the messages; carried is the load
            // currently held.
            int total = HaulHomeRules.TotalDelivered(rec.HomeBefore, g.Delivered);
            int carried = GoalLoopRules.Carried(g, HeldUnits(g));
            // A load that cannot be carried home is logged once; false lets Tick end the lease and
            // the recall.
            if (HaulHomeRules.DeliveryStuck(g.Block, carried))
            {
                // The load cannot be carried home: the work site is not moved.
                if (!homeDeliveryStuckTold)
                {
                    homeDeliveryStuckTold = true;
                    Diag("home haul: the load (" + carried + ") could not be carried home (" + g.Block
                        + "); the work site is not moved");
                }
                return false;
            }
            if (HaulHomeRules.SiteProblem(g.Block))
            {
                // A site move needs no hold, permission from MayMoveSite for this block and this
                // attempt count, and 10 seconds since the last try.
                if (rec.Stop == FarStop.None
                    && HaulHomeRules.MayMoveSite(g.Block, rec.SiteAttempts) && Time.time >= relocateRetryAt)
                {
                    relocateRetryAt = Time.time + 10f;
                    if (MoveHomeSite(goalLoop, g, rec))
                    {
                        return true;
                    }
                }
                // When no move is possible, the hold is set, saved and told once; later ticks find
                // rec.Stop already set and say nothing.
                if (rec.Stop == FarStop.None)
                {
                    rec.Stop = g.Block == GoalBlock.NoPath ? FarStop.PathBlocked : FarStop.NoSite;
                    Save(true);
                    body.TellCommander(Cap(HomeHaulFormat("haulhome.site.none", Meters(HomeReach()), total, rec.HomeTotal)));
                    Diag("home haul: nothing more within reach after " + rec.SiteAttempts + " moves (" + g.Block + ")");
                }
                return false;
            }
            // Only a missing tool goes to the repair errand; any other block is left to the goal
            // loop.
            return g.Block == GoalBlock.NoTool && HomeRepair(goalLoop, g, rec, total);
        }

        // The next site of a home part: away from the failed ones and within
        // reach of his own base.
        private bool MoveHomeSite(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            // The current site joins the exclusions; past 64 entries the oldest one is dropped.
            failedSites.Add(new SitePoint(rec.SiteX, rec.SiteZ));
            if (failedSites.Count > 64)
            {
                failedSites.RemoveAt(0);
            }
            // The search runs from the base, not from the NPC, so the new site stays within reach
            // of home.
            if (!LongTripSiteSearch.FindHome(body, BasePoint(), HomeReach(), failedSites,
                out FarSite found, out SiteFailure failure, out string report))
            {
                Diag("no other home site: " + failure + "; " + report);
                return false;
            }
            rec.SiteAttempts = (int)Math.Min(1000000L, rec.SiteAttempts + 1);
            rec.SiteX = found.Point.x;
            rec.SiteY = found.Point.y;
            rec.SiteZ = found.Point.z;
            rec.Stop = FarStop.None;
            // The record is saved before the goal moves, so the stored site and the goal's site
            // agree; a failed save or relocation returns false.
            if (!Save(true) || !goalLoop.FarRelocate(found.Point))
            {
                return false;
            }
            body.TellCommander(Cap(HomeHaulFormat("haulhome.site.moved", found.Trees, Meters(found.Distance), rec.SiteAttempts, 12)));
            Diag("home site moved (" + rec.SiteAttempts + "): " + Meters(found.Distance) + " m from home, " + found.Trees + " sources; " + report);
            return true;
        }

        /// <summary>
        /// Real time of the last repair ask or resume, from which HomeRepair measures
        /// SecondsSinceTry.
        /// </summary>
        private double homeRepairAt = -1000;
        /// <summary>
        /// Real time at which waiting for the next home part began, or -1.
        /// </summary>
        private double partWaitSince = -1;

        // Axe loss in the home errand: ask for a repair here, then walk to a
        // station that restores the exact item or to the base.  False hands
        // the order over to the fallback; true keeps waiting.
        private bool HomeRepair(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec, int delivered)
        {
            // The repair component may be missing; running then reads false, and AskRepair
            // refuses.
            CompanionRepair repair = GetComponent<CompanionRepair>();
            double now = Time.realtimeSinceStartupAsDouble;
            bool running = repair != null && repair.Active;
            // The errand ended after starting: the part resumes whether or not the axe came back,
            // and a still broken axe blocks the goal again.
            if (homeRepairing && !running)
            {
                homeRepairing = false;
                Diag("the repair errand is over: the part goes on (a still broken axe blocks again)");
                return ResumeAfterAxe(goalLoop, rec, delivered);
            }
            AxeFacts facts = new AxeFacts
            {
                UsableAxe = UsableAxeTier() >= 0,
                ErrandRunning = running || homeRepairing,
                Tries = homeRepairTries,
                SecondsSinceTry = homeRepairTries == 0 ? double.NaN : now - homeRepairAt,
                Walking = axeWalking,
                DistanceToTarget = axeWalking ? Flat(transform.position, axeTarget) : float.NaN,
                WalkSeconds = axeWalking && axeWalkSince >= 0 ? now - axeWalkSince : 0,
                WalkBudgetSeconds = axeWalkBudget
            };
            // HaulHomeAxe.Decide chooses the step from these facts; this method only carries out
            // the step.
            switch (HaulHomeAxe.Decide(in facts))
            {
                case AxeStep.Wait:
                    return true;
                case AxeStep.Resume:
                    homeRepairTries++;
                    homeRepairAt = now;
                    Diag("a usable axe is in the pack again: the part goes on (try " + homeRepairTries + ")");
                    return ResumeAfterAxe(goalLoop, rec, delivered);
                case AxeStep.Walk:
                    // A hold freezes the walk clock.
                    if (stop != FarStop.None && axeWalkSince >= 0)
                    {
                        // Each held tick moves the start forward by one tick interval, so elapsed
                        // time stays the same; this relies on one call per half-second tick.
                        axeWalkSince += TickSeconds;
                    }
                    return true;
                case AxeStep.AskAtTarget:
                    axeWalking = false;
                    Diag("axe leg: arrived at the repair point (" + Meters(Flat(transform.position, axeTarget)) + " m from it)");
                    // At the target the repair is asked for; while fewer than three tries have
                    // been made the order keeps waiting even if the ask failed.
                    return AskRepair(repair, g, now) || homeRepairTries < 3;
                case AxeStep.AskHere:
                    if (AskRepair(repair, g, now))
                    {
                        return true;
                    }
                    // Failing a repair here, a walk is tried; the order otherwise keeps waiting
                    // below three tries.
                    return TryAxeWalk(repair, now) || homeRepairTries < 3;
                default:
                    if (!homeRepairTold)
                    {
                        homeRepairTold = true;
                        // A walk killed by its time budget gives the same
                        // verdict as one without any place to take the axe.
                        bool late = axeWalking;
                        if (late)
                        {
                            // A late walk sets the tries to the limit, so the decision does not
                            // restart the errand.
                            homeRepairTries = 3;
                        }
                        axeWalking = false;
                        body.TellCommander(Cap(late
                            ? HomeHaulFormat("haulhome.axe.late", delivered, rec.HomeTotal)
                            : HomeHaulFormat("haulhome.repair.none", delivered, rec.HomeTotal)));
                        Diag("home haul: the axe is broken and could not be repaired (" + homeRepairTries + " asks, " + axeWalks + " walks"
                            + (late ? ", the walk ran out of time" : "") + ")");
                    }
                    // False ends the errand's hold on the order; Tick then ends the lease and the
                    // recall.
                    return false;
            }
        }

        // Resume after the axe question; with a usable axe again the repair
        // attempts and walks are renewed, up to five repairs.
        private bool ResumeAfterAxe(CompanionGoalLoop goalLoop, LongTripRecord rec, int delivered)
        {
            axeWalking = false;
            // Without a successful resume nothing changes, and the caller gets false.
            if (!goalLoop.FarResume())
            {
                return false;
            }
            if (UsableAxeTier() >= 0)
            {
                // The first five recoveries renew the tries and the walks; after five, the
                // counters keep their values.
                if (++axeRepairs <= 5)
                {
                    homeRepairTries = 0;
                    axeWalks = 0;
                }
                body.TellCommander(Cap(HomeHaulFormat("haulhome.axe.back", delivered, rec.HomeTotal)));
            }
            return true;
        }

        // ----- The portal leg: home through a ready pair ----------

        private static PortalPoint PortalPt(UnityEngine.Vector3 v)
        {
            // Copies the three coordinates into the planner's own point type.
            return new PortalPoint(v.x, v.y, v.z);
        }

        // The way home while the load is aboard: walk to a known pair's entry
        // when the planner picks it; the crossing goes through the native
        // traveller with the load.  False when no portal is used — the caller
        // walks home as before.
        private bool PortalBack(UnityEngine.Vector3 baseP, out UnityEngine.Vector3 destination,
            out float stopDistance, out string status, out bool moves)
        {
            destination = baseP;
            stopDistance = 3f;
            status = "";
            moves = false;
            // Both portal components are needed; without either, the way home is walked.
            CompanionPortalFollow follow = GetComponent<CompanionPortalFollow>();
            CompanionPortalBuilder builder = GetComponent<CompanionPortalBuilder>();
            if (follow == null || builder == null)
            {
                return false;
            }
            if (Time.time - portalDriveAt > 2f)
            {
                // A gap between drives: a stale plan must not send the NPC
                // into a portal.
                portalLeg = false;
                // The cargo message may be told again after a gap of PortalRetrySeconds or more.
                portalCargoTold = portalCargoTold && Time.time - portalDriveAt < PortalRetrySeconds;
            }
            portalDriveAt = Time.time;
            // The plan is refreshed at most every five seconds while driving continues.
            if (Time.time >= portalPlanAt)
            {
                portalPlanAt = Time.time + PortalPlanSeconds;
                PlanPortalBack(follow, builder, baseP);
            }
            if (!portalLeg)
            {
                return false;
            }
            // A walk to the entry longer than 180 seconds is dropped, and no plan is made for the
            // next 60 seconds.
            if (Time.time - portalLegSince > PortalWalkSeconds)
            {
                portalLeg = false;
                portalPlanAt = Time.time + PortalRetrySeconds;
                Diag("portal leg: the entry of '" + portalTag + "' was not reached in "
                    + PortalWalkSeconds.ToString("0") + " s; the way home is walked");
                return false;
            }
            // Beyond 1.6 m from the entry he walks to it and stops within 1 m.
            if (Flat(transform.position, portalEntry) > 1.6f)
            {
                destination = portalEntry;
                stopDistance = 1f;
                moves = true;
                status = CompanionPortalBuilder.Say("portal.build.trip.go", portalTag);
                return true;
            }
            // At the entry the crossing is attempted once; the leg flag is cleared whatever the
            // outcome, so a next crossing needs a new plan.
            PortalTravelReason cross =
                follow.TripCross(PortalPt(portalEntry), out string crossDetails);
            portalLeg = false;
            if (cross == PortalTravelReason.Ready)
            {
                // After a crossing the navigation is reset, because the old path came from the
                // other side of the portal.
                loop?.FarNavigationReset();
                status = CompanionPortalBuilder.Say("portal.build.trip.crossed", portalTag);
                body.TellCommander(status);
                Diag("portal leg: crossed '" + portalTag + "' with the load; "
                    + Meters(Flat(transform.position, baseP)) + " m to the base");
                return true;
            }
            // The crossing was refused: the way home is walked and the plan
            // waits before the next try.
            portalPlanAt = Time.time + PortalRetrySeconds;
            Diag("portal leg refused at the entry of '" + portalTag + "': " + cross
                + (crossDetails.Length > 0 ? " (" + crossDetails + ")" : "")
                + "; the way home is walked");
            if (cross == PortalTravelReason.Cargo)
            {
                TellCargo(crossDetails);
            }
            return false;
        }

        private void PlanPortalBack(CompanionPortalFollow follow, CompanionPortalBuilder builder, UnityEngine.Vector3 baseP)
        {
            // Only confirmed pairs in the builder's registry are candidates; none means walking.
            List<PortalTripPair> legs = PortalTripPlanner.HomeLegs(builder.Registry,
                CompanionPortalFollow.PairConfirmed, null);
            if (legs.Count == 0)
            {
                // No confirmed pair: the way home is walked.
                portalLeg = false;
                return;
            }
            // The world, boss, cargo and transit-timing gates are read once at the NPC's position.
            follow.TripGates(PortalPt(transform.position), out bool worldInt, out bool bossBlocks,
                out bool cargoTeleportable, out string blockingItems, out float nextSeconds,
                out bool _);
            for (int i = 0; i < legs.Count; i++)
            {
                PortalTripPair leg = legs[i];
                // Each entry is probed for whether its portal lets every item through, and the
                // result is stored back into the list.
                follow.TripGates(leg.Entry, out bool _, out bool _,
                    out bool _, out string _, out float _, out bool allowsAllItems);
                leg.AllowsAllItems = allowsAllItems;
                legs[i] = leg;
            }
            PortalTripFacts facts = new PortalTripFacts
            {
                Npc = PortalPt(transform.position),
                Base = PortalPt(baseP),
                CargoTeleportable = cargoTeleportable,
                BlockingItems = blockingItems,
                WorldBlocks = worldInt,
                BossBlocks = bossBlocks,
                SecondsSinceLastTransit = nextSeconds
            };
            // PortalTripPlanner.BackLeg picks a pair or gives a reason to walk.
            PortalTripChoice choice = PortalTripPlanner.BackLeg(legs, in facts);
            if (choice.ViaPortal)
            {
                PortalTripPair leg = legs[choice.Pair];
                // A new leg, or a different tag, restarts the 180-second walk clock; replanning
                // the same tag keeps the original start.
                if (!portalLeg || leg.Tag != portalTag)
                {
                    portalLegSince = Time.time;
                    Diag("portal leg: home through '" + leg.Tag + "' (" + choice + ")");
                }
                portalLeg = true;
                portalTag = leg.Tag;
                portalEntry = new UnityEngine.Vector3(leg.Entry.X, leg.Entry.Y, leg.Entry.Z);
                return;
            }
            portalLeg = false;
            // When the cargo is the reason to walk, the commander is told the blocking item once.
            if (choice.Reason == PortalTripReason.Cargo)
            {
                TellCargo(choice.Item);
            }
        }

        private void TellCargo(string names)
        {
            // One message until PortalBack clears the flag after a long drive gap.
            if (portalCargoTold)
            {
                return;
            }
            portalCargoTold = true;
            body.TellCommander(CompanionPortalBuilder.Say("portal.build.trip.cargo", names));
        }

        // ----- The recall teleport ----------------------

        private readonly RecallSession recall = new RecallSession();
        /// <summary>
        /// True while a recall charge is running.
        /// </summary>
        private bool recallActive;
        private UnityEngine.Vector3 recallLanding;
        private UnityEngine.Quaternion recallRotation = UnityEngine.Quaternion.identity;
        private float recallRetryAt;
        private RecallRefusal recallLastRefusal;

        /// <summary>
        /// An active recall session is cancelled before the flag and the status line clear.
        /// </summary>
        private void ClearRecall()
        {
            if (recallActive)
            {
                recall.Cancel();
            }
            recallActive = false;
            statusLine = "";
        }

        private void TryRecall(LongTripRecord rec, float toBase, bool goingHome)
        {
            // Nothing happens unless recall teleports are enabled.
            LongTripSettings settings = LongTripConfig.Settings;
            if (!settings.RecallTeleport)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // A charging recall is stepped on every call, whatever its other conditions.
            if (recallActive)
            {
                StepRecall(rec, toBase, settings, now);
                return;
            }
            // A new charge needs the NPC to be heading home, the 20-second retry delay to be over
            // and at least the minimum distance from the base.
            if (!goingHome || Time.time < recallRetryAt || toBase < settings.RecallMinDistance)
            {
                return;
            }
            if (!ActiveWorldRights.Granted(body))
            {
                // The unchanged default: walking, never a teleport.
                return;
            }
            RecallFacts facts = RecallFactsNow(rec, toBase);
            // FindLanding checks that the zone is loaded for each spot it accepts, so a found
            // landing also counts as loaded.
            facts.LandingFound = FindLanding(BasePoint(), out UnityEngine.Vector3 landing);
            facts.LandingLoaded = facts.LandingFound;
            RecallRefusal refusal = LongTripRules.Recall(in facts, settings);
            if (refusal != RecallRefusal.None)
            {
                // A refusal waits 20 seconds before the next check and is logged only when it
                // differs from the last one.
                recallRetryAt = Time.time + 20f;
                if (refusal != recallLastRefusal)
                {
                    recallLastRefusal = refusal;
                    Diag("recall refused: " + refusal + "; the way home is walked");
                }
                return;
            }
            recallLastRefusal = RecallRefusal.None;
            // The landing faces the base on the flat; when the base is within 0.1 m of the
            // landing, the current rotation is kept.
            UnityEngine.Vector3 towardBase = BasePoint() - landing;
            towardBase.y = 0;
            recallLanding = landing;
            recallRotation = towardBase.sqrMagnitude > 0.01f
                ? UnityEngine.Quaternion.LookRotation(towardBase.normalized) : transform.rotation;
            // The session may decline to start; nothing else is set in that case.
            recall.Begin(now, settings.RecallChargeSeconds);
            recallActive = recall.Active;
            if (!recallActive)
            {
                return;
            }
            statusLine = F("trip.recall.charge", T("trip.recall.to.base"), Meters(settings.RecallChargeSeconds));
            body.Status = statusLine;
            Diag("recall charging: " + Meters(toBase) + " m from the base, load " + Meters(facts.Load)
                + " kg, charge " + Meters(settings.RecallChargeSeconds) + " s");
        }

        private void StepRecall(LongTripRecord rec, float toBase, LongTripSettings settings, double now)
        {
            // The same conditions are re-checked on each step; a lost right aborts the charge with
            // Off.
            RecallFacts facts = RecallFactsNow(rec, toBase);
            facts.LandingFound = true;
            facts.LandingLoaded = true;
            RecallRefusal hold = ActiveWorldRights.Granted(body) ? LongTripRules.Recall(in facts, settings) : RecallRefusal.Off;
            // The landing's zone must still be loaded when the charge completes.
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(recallLanding);
            // Waiting shows the seconds left, Go moves him, and any other step aborts with a
            // 20-second retry and a message.
            switch (recall.Step(now, hold, loaded))
            {
                case RecallStep.Waiting:
                    statusLine = F("trip.recall.charge", T("trip.recall.to.base"),
                        Meters(Math.Max(0, settings.RecallChargeSeconds - recall.Elapsed(now))));
                    body.Status = statusLine;
                    break;
                case RecallStep.Go:
                    recallActive = false;
                    statusLine = "";
                    Recalled(rec, toBase, facts.Load);
                    break;
                default:
                    recallActive = false;
                    statusLine = "";
                    recallRetryAt = Time.time + 20f;
                    Diag("recall aborted: " + recall.AbortReason + "; the way home is walked");
                    body.TellCommander(Cap(T(LongTripTexts.RecallKey(recall.AbortReason))));
                    break;
            }
        }

        private void Recalled(LongTripRecord rec, float toBase, float load)
        {
            // Without the portal-follow component no move is possible, and the recall waits 60
            // seconds.
            CompanionPortalFollow follow = GetComponent<CompanionPortalFollow>();
            if (follow == null)
            {
                Diag("recall impossible: no portal-follow component");
                recallRetryAt = Time.time + PortalRetrySeconds;
                return;
            }
            // Combat and the AI are stopped, then the catch-up mover places
            // him at the landing.
            body.StopCombat();
            GetComponent<CompanionAI>()?.PortalHold();
            // The catch-up mover places him at the stored landing and rotation; the navigation is
            // then reset.
            follow.MvCatchUpMove(recallLanding, recallRotation);
            loop?.FarNavigationReset();
            rec.Recalls = (int)Math.Min(1000000L, rec.Recalls + 1);
            // The time of the recall is stored so that RecallFactsNow can give the seconds since
            // the last one.
            rec.LastRecallTicks = DateTime.UtcNow.Ticks;
            Save(true);
            body.TellCommander(Cap(F("trip.recall.go", T("trip.recall.to.base"), Meters(toBase), Meters(load))));
            Diag("recalled to the base: was " + Meters(toBase) + " m away, load " + Meters(load) + " kg, recall "
                + rec.Recalls + "; " + LongTripRecord.Describe(rec));
        }

        private RecallFacts RecallFactsNow(LongTripRecord rec, float toBase)
        {
            CompanionAI ai = GetComponent<CompanionAI>();
            Player player = Player.m_localPlayer;
            // Combat, danger, water, ship, interior, death, the commander's state, weight,
            // distance and the time since the last recall are gathered for the recall rules.
            return new RecallFacts
            {
                Combat = body.InAttack(),
                Danger = ai != null && ai.PortalDangerNow,
                Swimming = body.IsSwimming() || body.InWater(),
                OnShip = body.GetStandingOnShip() != null,
                Interior = Character.InInterior(transform.position),
                Dead = body.IsDead(),
                CommanderOk = player != null && player.GetPlayerID() == body.Commander && !player.IsDead() && !player.IsTeleporting(),
                Load = body.GetInventory().GetTotalWeight(),
                LegMeters = toBase,
                SecondsSinceLast = rec.LastRecallTicks <= 0
                    ? 1e9 : Math.Max(0d, (DateTime.UtcNow.Ticks - rec.LastRecallTicks) / 1e7d)
            };
        }

        // A ring of landing points around the base: ground, edges, water,
        // lava and fire, room for the body and a path to the base are checked.
        private bool FindLanding(UnityEngine.Vector3 centre, out UnityEngine.Vector3 landing)
        {
            landing = default;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            // No zone system or pathfinding means no landing.
            if (zoneSystem == null || Pathfinding.instance == null)
            {
                return false;
            }
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // Sixteen candidate offsets come from CatchUpRules.LandingOffset, and the first spot
            // that passes every check wins.
            for (int point = 0; point < 16; point++)
            {
                CatchUpRules.LandingOffset(point, 0f, 1f,
                    out float dx, out float dz);
                UnityEngine.Vector3 spot = new UnityEngine.Vector3(centre.x + dx, centre.y, centre.z + dz);
                // A ray from 2.5 m above the spot goes down 6 m; an unloaded zone or no hit skips
                // the spot.
                if (!zoneSystem.IsZoneLoaded(spot)
                    || !UnityEngine.Physics.Raycast(spot + UnityEngine.Vector3.up * 2.5f,
                        UnityEngine.Vector3.down, out UnityEngine.RaycastHit probe,
                        6f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                UnityEngine.Vector3 ground = probe.point;
                float cliff = 0f;
                // Four probes 1.2 m out at 90-degree steps measure the drop; ground at 10 with a
                // probe hit at 7 gives a 3 m cliff, and a miss counts as 99.
                for (int i = 0; i < 4; i++)
                {
                    float lowest = UnityEngine.Physics.Raycast(
                        ground + UnityEngine.Quaternion.Euler(0f, i * 90f, 0f) * UnityEngine.Vector3.forward * 1.2f
                            + UnityEngine.Vector3.up * 2f,
                        UnityEngine.Vector3.down, out UnityEngine.RaycastHit edge,
                        6f, mask, UnityEngine.QueryTriggerInteraction.Ignore)
                        ? edge.point.y : float.NegativeInfinity;
                    cliff = UnityEngine.Mathf.Max(cliff, float.IsNegativeInfinity(lowest)
                        ? 99f : ground.y - lowest);
                }
                // The water depth at the ground, plus 0.05, is 0 when dry.
                float wade = UnityEngine.Mathf.Max(0f,
                    Floating.GetLiquidLevel(ground, 0f, LiquidType.All) - ground.y + 0.05f);
                bool lethal = zoneSystem.IsLava(ground, false) || EffectArea.IsPointInsideArea(ground, EffectArea.Type.Fire, 0f) != null;
                // A capsule from 0.55 m to 1.45 m high with radius 0.4 must be clear of solid
                // geometry other than terrain.
                bool free = !UnityEngine.Physics.CheckCapsule(ground + UnityEngine.Vector3.up * 0.55f,
                    ground + UnityEngine.Vector3.up * 1.45f, 0.4f,
                    mask & ~UnityEngine.LayerMask.GetMask("terrain"), UnityEngine.QueryTriggerInteraction.Ignore);
                if (free)
                {
                    // A living character within 1 m horizontally makes the spot occupied.
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        // A character mid-unload is a destroyed reference, so
                        // null is checked first.
                        if (other == null || other == body || other.IsDead())
                        {
                            continue;
                        }
                        UnityEngine.Vector3 away = other.transform.position - ground;
                        away.y = 0;
                        if (away.magnitude < 1f)
                        {
                            free = false;
                            break;
                        }
                    }
                }
                // The spot needs CatchUpRules.LandingOk and a non-swimming humanoid path to the
                // base.
                if (CatchUpRules.LandingOk(true,
                    ground.y - centre.y, cliff, wade,
                    UnityEngine.Vector3.Angle(probe.normal, UnityEngine.Vector3.up), lethal, free)
                    && Pathfinding.instance.HavePath(ground, centre, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    // He is set 0.15 m above the hit point.
                    landing = ground + UnityEngine.Vector3.up * 0.15f;
                    return true;
                }
            }
            return false;
        }

        // ----- The campaign seams --------------------------------

        private CampaignTripGate gate;

        /// <summary>
        /// Created on first use and kept for the component's life.
        /// </summary>
        private CampaignTripGate Gate => gate ?? (gate = new CampaignTripGate(body));

        private string LeaseTask()
        {
            // The lease task is named after the goal id, so EndLease must run before GoalId
            // changes.
            return record != null ? "far:" + record.GoalId : "";
        }

        private void AskLease(UnityEngine.Vector3 destination)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // At most one ask per second; without a record nothing is asked.
            if (now - leaseAskAt < 1.0 || record == null)
            {
                return;
            }
            leaseAskAt = now;
            CampaignTripAnswer answer = Gate.Begin(LeaseTask(),
                new CampaignPoint(destination.x, destination.y, destination.z));
            // Only a granted lease that needs keep-alive is marked open for EndLease.
            if (answer.Allowed && answer.NeedsKeepAlive)
            {
                leaseOpen = true;
            }
            string reason = answer.Allowed ? "ok" : answer.Reason;
            // Only a change in the answer is logged.
            if (answer.Allowed != leaseAllowed || reason != leaseReason)
            {
                leaseAllowed = answer.Allowed;
                leaseReason = reason;
                Diag("keep-alive " + (answer.Allowed ? "granted" : "refused") + ": " + reason);
            }
        }

        private void EndLease()
        {
            // Nothing to end without an open lease or a record.
            if (!leaseOpen || record == null)
            {
                return;
            }
            leaseOpen = false;
            Gate.End(LeaseTask());
        }

        // ----- Stop observation, errand, tick --------------------------------

        private void Update()
        {
            if (view == null || body == null || !view.IsValid())
            {
                return;
            }
            // A process that loses ownership unloads and does nothing more.
            if (!view.IsOwner())
            {
                if (loaded)
                {
                    Unload();
                }
                return;
            }
            // The far loop runs only with zero peer connections.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                return;
            }
            // Counts down in game time; Tick runs when the countdown reaches zero.
            tickAt -= Time.deltaTime;
            if (tickAt > 0f)
            {
                return;
            }
            tickAt = TickSeconds;
            try
            {
                Tick();
            }
            catch (Exception error)
            {
                if (Time.unscaledTime >= nextFaultLog)
                {
                    nextFaultLog = Time.unscaledTime + 30f;
                    Diag("tick failed: " + error.GetType().Name + ": " + error.Message);
                }
            }
        }

        // One step of the far loop: the goal's identity, the delivered
        // cycles, the leg, the holds, the lease, the axe and the recall.
        private void Tick()
        {
            // The object cast checks whether any loop was ever stored; the next check uses Unity's
            // null, so a destroyed loop stops the tick.
            if ((object)loop == null)
            {
                loop = GetComponent<CompanionGoalLoop>();
            }
            CompanionGoalLoop goalLoop = loop;
            if (goalLoop == null)
            {
                return;
            }
            bool ready = EnsureLoaded();
            // Failed is checked before ready, because a newer-schema record leaves ready false
            // with failed set.
            if (failed)
            {
                HandleFailure(goalLoop);
                return;
            }
            if (!ready)
            {
                return;
            }
            LongTripRecord rec = record;
            if (rec == null || rec.Ended || !goalLoop.FarLoaded)
            {
                return;
            }
            GoalLoopGoal g = goalLoop.Current;
            // A goal whose id or generation no longer matches closes the record.
            if (g == null || g.Id != rec.GoalId || g.Generation != rec.GoalGeneration)
            {
                Close(rec, "the goal behind it is gone or was replaced");
                return;
            }
            // A done home goal first runs its by-product trip, then the next part, and only then
            // closes.
            if (g.Phase == GoalPhase.Done && rec.IsHome && ByProducts(g, rec, true))
            {
                return;
            }
            if (g.Phase == GoalPhase.Done && rec.IsHome && HomeNextPart(goalLoop, g, rec))
            {
                return;
            }
            if (g.Phase == GoalPhase.Done || g.Phase == GoalPhase.Cancelled)
            {
                Close(rec, "the goal ended: " + g.Phase);
                return;
            }
            UnityEngine.Vector3 at = transform.position;
            float toSite = Flat(at, SitePoint3());
            float toBase = Flat(at, BasePoint());
            int carried = GoalLoopRules.Carried(g, HeldUnits(g));
            // The first tick after a reload takes the current count instead of counting a cycle.
            if (lastDelivered < 0)
            {
                lastDelivered = g.Delivered;
            }
            // Each tick on which Delivered rises counts one cycle, however many units arrived.
            if (g.Delivered > lastDelivered)
            {
                rec.Cycles = (int)Math.Min(1000000L, rec.Cycles + 1);
                rec.ResumeAttempts = 0;
                lastDelivered = g.Delivered;
                Diag("cycle delivered: " + LongTripRecord.Describe(rec));
                if (rec.IsHome)
                {
                    byProductDue = true;
                    byProductDueSince = Time.realtimeSinceStartupAsDouble;
                }
            }
            if (rec.IsHome)
            {
                // A home haul checks every tick for a due by-product trip or a result to report.
                ByProducts(g, rec, false);
            }
            LongTripLegFacts legFacts = new LongTripLegFacts
            {
                Phase = g.Phase,
                PortionArmed = g.PortionToken != 0,
                Recalling = recallActive,
                Carried = carried,
                ToSite = toSite,
                ToBase = toBase
            };
            // The leg comes from the phase, the portion, the recall, the load and the two
            // distances.
            leg = LongTripRules.LegOf(in legFacts);
            EvaluateStop(rec);
            if (g.Phase == GoalPhase.Blocked)
            {
                // A blocked goal that is not being handled ends the lease and the recall.
                if (!HandleBlocked(goalLoop, g, rec))
                {
                    EndLease();
                    ClearRecall();
                }
                Finish(rec, g);
                return;
            }
            // A paused goal is handled separately, and the active checks below are skipped.
            if (g.Paused)
            {
                HandlePaused(goalLoop, g, rec, toBase);
                Finish(rec, g);
                return;
            }
            if (stop != FarStop.None)
            {
                // A running portion may finish under a hold that only stops
                // new work; everything else pauses now.
                bool finishPortion = LongTripRules.HoldsNewWork(stop) && g.PortionToken != 0
                    && LongTripRules.HoldAction(stop, in legFacts) == FarHold.None;
                // A running portion may finish only when the hold stops new work alone and calls
                // for no action on this leg.
                if (!finishPortion)
                {
                    PauseFor(goalLoop, g, rec, stop);
                    Finish(rec, g);
                    return;
                }
            }
            else
            {
                // No hold clears the saved hold too.
                rec.Stop = FarStop.None;
            }
            // Waiting for the keep-alive longer than 180 seconds pauses the goal with the
            // trip-budget hold.
            if (waitSince >= 0 && Time.realtimeSinceStartupAsDouble - waitSince > 180)
            {
                waitSince = -1;
                Diag("the keep-alive did not come in " + Meters(180) + " s: " + leaseReason);
                PauseFor(goalLoop, g, rec, FarStop.TripBudget);
                Finish(rec, g);
                return;
            }
            // A portion more than 40 m beyond the goal radius from the site is closed.
            if (g.PortionToken != 0 && toSite > g.Radius + 40f)
            {
                Diag("stale portion closed: " + Meters(toSite) + " m from the site");
                CutPortion(goalLoop, g);
            }
            if (LongTripRules.NeedsLease(leg))
            {
                UnityEngine.Vector3 destination = LongTripRules.DestinationIsBase(leg) ? BasePoint() : SitePoint3();
                // Home hauls skip the lease when the NPC and the destination are both near the
                // commander.
                if (!rec.IsHome || !LocalToPlayer(destination))
                {
                    AskLease(destination);
                }
            }
            if (rec.IsHome && g.Active)
            {
                // An active goal means the axe question is over; the flags clear and the watchdog
                // takes over.
                homeRepairTold = false;
                homeRepairing = false;
                axeWalking = false;
                WatchAxe(goalLoop, g);
            }
            // A recall is considered while a load is carried home outside a trip, or while the
            // keep-alive is returning.
            TryRecall(rec, toBase, (g.Phase == GoalPhase.Deliver && !g.TripActive && carried > 0) || AwReturning());
            Finish(rec, g);
        }

        private void Finish(LongTripRecord rec, GoalLoopGoal g)
        {
            // The leg and the delivery mode are written on every tick, and Save skips the write
            // when nothing changed.
            rec.Leg = leg;
            rec.Delivery = LongTripConfig.Settings.RecallTeleport ? FarDelivery.RecallToBase : FarDelivery.WalkToBase;
            Save(false);
        }

        private bool AwReturning()
        {
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            // True only while the keep-alive lease is in its Returning phase.
            return lease != null && lease.Decision.Phase == ActiveWorldPhase.Returning;
        }

        private void EvaluateStop(LongTripRecord rec)
        {
            Player player = Player.m_localPlayer;
            ActiveWorldSettings world = ActiveWorldConfig.Settings;
            // Work close to home or next to the commander needs no trip
            // rights and is not held by a slow game.
            bool homeLocal = HomeLocal(rec);
            // Local work is a home site within local reach, or a home haul whose site lies near
            // the commander.
            bool local = homeLocal || (rec.IsHome && LocalToPlayer(SitePoint3()));
            LongTripStopFacts facts = new LongTripStopFacts
            {
                TripsOn = TripsOn() || homeLocal,
                RightGranted = ActiveWorldRights.Granted(body) || homeLocal,
                NightStop = LongTripConfig.Settings.NightStop,
                CommanderPresent = player != null && player.GetPlayerID() == body.Commander,
                CommanderAlive = player != null && !player.IsDead(),
                LowFps = SlowGame() && !local,
                WasNight = wasNight,
                DayFraction = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : float.NaN,
                PlayerToSite = player != null ? Flat(player.transform.position, SitePoint3()) : float.NaN,
                MaxDistance = world.MaxDistanceMeters
            };
            // LongTripRules.Stop picks the hold and reports night, which feeds the next tick.
            FarStop chosen = LongTripRules.Stop(in facts, out bool night);
            wasNight = night;
            // Only a change of hold is logged, with the frame data and gates that led to it.
            if (chosen != stop)
            {
                Diag("stop " + stop + " -> " + chosen + "; frame " + Meters(ActiveWorldKeepAlive.SmoothedFrameMs)
                    + " ms (limit " + Meters(world.LowFrameMs) + ", read "
                    + Meters(Math.Min(ActiveWorldKeepAlive.FrameReadingAgeSeconds, 99999d))
                    + " s ago); local work " + local + "; trips " + facts.TripsOn + "; right " + facts.RightGranted + "; night " + night + "; player to site "
                    + Meters(facts.PlayerToSite));
            }
            stop = chosen;
        }

        private void PauseFor(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec, FarStop why)
        {
            // The pause uses the CommanderAway reason, so HandlePaused never auto-resumes it and
            // waits for the hold to clear.
            goalLoop.FarPause(GoalInterrupt.CommanderAway);
            CutPortion(goalLoop, g);
            EndLease();
            ClearRecall();
            rec.Stop = why;
            Save(true);
            string reason = T(LongTripTexts.StopKey(why));
            // A hold that clears by itself tells him to walk home; any other hold is told as a
            // refusal.
            body.TellCommander(Cap(LongTripRules.ClearsByItself(why)
                ? F("trip.status.walkhome", reason) : F("trip.refused", reason)));
            Diag("paused: " + why + "; " + GoalLoopRules.Describe(g));
        }

        // A running portion is dropped and the loop goes back to the follow
        // command; the next portion decides when there is room again.
        private void CutPortion(CompanionGoalLoop goalLoop, GoalLoopGoal g)
        {
            // With no running portion there is nothing to drop.
            if (g.PortionToken == 0)
            {
                return;
            }
            goalLoop.FarDropPortion();
            if (body.Command(CompanionMode.Follow))
            {
                goalLoop.FarAdoptCommand();
            }
            else
            {
                Diag("the follow command after closing a portion was refused");
            }
            goalLoop.FarNavigationReset();
        }

        /// <summary>
        /// True after AskRepair started a repair errand, until HomeRepair sees it end.
        /// </summary>
        private bool homeRepairing;
        /// <summary>
        /// Keeps the final repair message to one per loss; Tick clears it while the goal is active.
        /// </summary>
        private bool homeRepairTold;
        /// <summary>
        /// Keeps the stuck-delivery log to one message; ResetHome clears it.
        /// </summary>
        private bool homeDeliveryStuckTold;

        /// <summary>
        /// The reason behind the last failure, shown by HandleFailure.
        /// </summary>
        private string failure = "";

        /// <summary>
        /// Tracks the calm time, then handles the pause by its reason; a pause that survives may
        /// still recall.
        /// </summary>
        private void HandlePaused(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec, float toBase)
        {
            CompanionAI ai = GetComponent<CompanionAI>();
            double now = Time.realtimeSinceStartupAsDouble;
            bool danger = ai != null && ai.PortalDangerNow;
            // Any danger restarts the calm time.
            if (danger)
            {
                calmSince = -1;
            }
            else if (calmSince < 0)
            {
                calmSince = now;
            }
            switch (g.PauseReason)
            {
                case GoalInterrupt.Reload:
                    ResumeAfterReload(goalLoop, g, rec);
                    break;
                case GoalInterrupt.Combat:
                case GoalInterrupt.Danger:
                case GoalInterrupt.CommanderAway:
                    if (stop != FarStop.None)
                    {
                        holdClearSince = -1;
                        // A new hold is saved, told and ends the lease once; the same hold on
                        // later ticks does nothing.
                        if (rec.Stop != stop)
                        {
                            rec.Stop = stop;
                            EndLease();
                            Save(true);
                            body.TellCommander(Cap(LongTripRules.ClearsByItself(stop)
                                ? F("trip.status.walkhome", T(LongTripTexts.StopKey(stop)))
                                : F("trip.refused", T(LongTripTexts.StopKey(stop)))));
                            Diag("pause kept for " + stop);
                        }
                    }
                    else if (rec.Stop != FarStop.None)
                    {
                        // Hysteresis: a hold is only left
                        // after five seconds without it — one fps tick or one
                        // short enemy contact does not start a walk home.
                        if (holdClearSince < 0)
                        {
                            // The clear time starts on the first tick without a hold.
                            holdClearSince = now;
                        }
                        // With a clear at t=100 the resume comes on the first tick at or after
                        // t=105, and only when the hold clears by itself and no danger is present.
                        if (now - holdClearSince >= HoldClearSeconds && LongTripRules.ClearsByItself(rec.Stop) && !danger)
                        {
                            if (goalLoop.FarResume())
                            {
                                Diag("hold " + rec.Stop + " is over: the far loop goes on");
                                holdClearSince = -1;
                                rec.Stop = FarStop.None;
                                Save(true);
                                body.TellCommander(Cap(F("trip.status.line", T(LongTripTexts.LegKey(leg)),
                                    rec.Cycles, Meters(Flat(transform.position, SitePoint3())), Meters(toBase))));
                            }
                        }
                    }
                    else if (g.PauseReason != GoalInterrupt.CommanderAway
                        && LongTripRules.CanAutoResume(calmSince < 0 ? 0 : now - calmSince,
                            danger ? 1 : 0, body.GetHealthPercentage(),
                            rec.AutoResumes, stop == FarStop.Night)
                        && goalLoop.FarResume())
                    {
                        // Each automatic resume is counted in the record, so the limit survives a
                        // reload.
                        rec.AutoResumes = (int)Math.Min(1000000L, rec.AutoResumes + 1);
                        Save(true);
                        body.TellCommander(Cap(F("trip.autoresume", rec.AutoResumes, 3)));
                        Diag("automatic continue " + rec.AutoResumes + " of " + 3 + " after danger");
                    }
                    break;
            }
            if (g.Paused)
            {
                // A still paused goal walks home under a saved hold or a returning lease, and may
                // recall.
                bool walkingHome = rec.Stop != FarStop.None || AwReturning();
                TryRecall(rec, toBase, walkingHome);
            }
        }

        private void ResumeAfterReload(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            Player player = Player.m_localPlayer;
            // The identity is already known to match here, so IdentityOk is true; local home work
            // counts as having trips and rights.
            FarResumeFacts facts = new FarResumeFacts
            {
                IdentityOk = true,
                TripsOn = TripsOn() || HomeLocal(rec),
                RightGranted = ActiveWorldRights.Granted(body) || HomeLocal(rec),
                HostSingle = HostSingle(),
                PlayerPresent = player != null,
                PlayerAlive = player != null && !player.IsDead(),
                NpcToPlayer = player != null
                    ? UnityEngine.Vector3.Distance(transform.position, player.transform.position) : float.NaN,
                MaxDistance = ActiveWorldConfig.Settings.MaxDistanceMeters,
                NowTicks = DateTime.UtcNow.Ticks
            };
            FarResumeVerdict verdict = LongTripRules.Resume(rec, in facts, out FarResumeReason reason);
            // A resume needs the rules' verdict and the ResumeAfterReload setting.
            if (verdict == FarResumeVerdict.Resume && LongTripConfig.Settings.ResumeAfterReload)
            {
                if (!goalLoop.FarResume())
                {
                    return;
                }
                // The attempt count is saved; Tick resets it on each delivered cycle.
                rec.ResumeAttempts = (int)Math.Min(1000000L, rec.ResumeAttempts + 1);
                rec.Stop = FarStop.None;
                resumeTold = false;
                Save(true);
                body.TellCommander(Cap(F("trip.resume.auto", g.Delivered, g.Target)));
                Diag("resumed after the reload (attempt " + rec.ResumeAttempts + ")");
                return;
            }
            // The wait message is said once until a resume succeeds.
            if (resumeTold)
            {
                return;
            }
            resumeTold = true;
            body.TellCommander(Cap(T("trip.resume.wait")));
            Diag("not resumed after the reload: " + verdict + "/" + reason
                + (LongTripConfig.Settings.ResumeAfterReload ? "" : " ([Trips] ResumeAfterReload is off)"));
        }

        private bool HandleBlocked(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            if (rec.IsHome)
            {
                return HandleHomeBlocked(goalLoop, g, rec);
            }
            // Only nothing found and no path count as site problems for far trips.
            bool siteProblem = g.Block == GoalBlock.NothingFound || g.Block == GoalBlock.NoPath;
            // A far trip may move its site up to three times, with 30 seconds between tries.
            if (siteProblem && rec.SiteAttempts < 3 && Time.time >= relocateRetryAt)
            {
                relocateRetryAt = Time.time + 30f;
                if (TryRelocate(goalLoop, g, rec))
                {
                    return true;
                }
            }
            // Without a move, the hold is set and told once.
            if (siteProblem && rec.Stop == FarStop.None)
            {
                rec.Stop = g.Block == GoalBlock.NoPath ? FarStop.PathBlocked : FarStop.NoSite;
                Save(true);
                body.TellCommander(Cap(F("trip.refused", T(LongTripTexts.StopKey(rec.Stop)))));
                Diag("site problem, no other site: " + g.Block);
            }
            return false;
        }

        // A site whose portion can no longer be started: a second
        // search honouring every site refused so far.  The new site belongs
        // into the record before the goal moves there, so an absorb sees a
        // consistent pair.
        private bool TryRelocate(CompanionGoalLoop goalLoop, GoalLoopGoal g, LongTripRecord rec)
        {
            // The current site joins the exclusions before the search.
            failedSites.Add(new SitePoint(rec.SiteX, rec.SiteZ));
            ActiveWorldSettings world = ActiveWorldConfig.Settings;
            // The new site is searched from the base at the same distance as the old one, up to
            // the maximum.
            float fromBase = Flat(BasePoint(), SitePoint3());
            if (!LongTripSiteSearch.Find(body, BasePoint(), fromBase,
                LongTripRules.MaxSiteMeters(world.MaxDistanceMeters), failedSites,
                out FarSite found, out SiteFailure failure, out string report))
            {
                Diag("no other site: " + failure + "; " + report);
                return false;
            }
            rec.SiteAttempts = (int)Math.Min(1000000L, rec.SiteAttempts + 1);
            rec.SiteX = found.Point.x;
            rec.SiteY = found.Point.y;
            rec.SiteZ = found.Point.z;
            rec.Stop = FarStop.None;
            // The record is saved before the goal moves, so both agree on the site.
            if (!Save(true) || !goalLoop.FarRelocate(found.Point))
            {
                return false;
            }
            body.TellCommander(Cap(F("trip.site.lost", rec.SiteAttempts, 3)
                + " " + F("trip.site.found", found.Trees, Meters(found.Distance))));
            Diag("site replaced (attempt " + rec.SiteAttempts + "): " + Meters(found.Distance) + " m, " + found.Trees + " trees; " + report);
            return true;
        }

        /// <summary>
        /// Keeps the failure handling to one run until Unload.
        /// </summary>
        private bool failureTold;

        private void HandleFailure(CompanionGoalLoop goalLoop)
        {
            // Runs once per failure; later ticks return at once.
            if (failureTold)
            {
                return;
            }
            failureTold = true;
            Diag("far loop stopped: " + failure);
            // A running goal behind a failed record is paused, its portion
            // dropped and its lease ended.
            if (record == null || record.Ended || !goalLoop.FarLoaded)
            {
                return;
            }
            GoalLoopGoal g = goalLoop.Current;
            // Only a live goal that the record names by id is paused.
            if (g == null || g.Id != record.GoalId || !g.Active)
            {
                return;
            }
            goalLoop.FarPause(GoalInterrupt.CommanderAway);
            CutPortion(goalLoop, g);
            EndLease();
            body.TellCommander(Cap(T("trip.refuse.notready")));
        }

        private void Close(LongTripRecord rec, string why)
        {
            // An ended record stays stored, so a reload does not resume it; the lease and the
            // recall end with it.
            rec.Ended = true;
            rec.Leg = FarLeg.None;
            rec.Stop = FarStop.None;
            Save(true);
            EndLease();
            ClearRecall();
            Diag("far loop closed: " + why + "; " + LongTripRecord.Describe(rec));
        }
    }
}
