/*
 * Runs the companion's work advisor and its tree replanting. On each tick, AdvisorTick throttles
 * itself to a half-second cadence. When this client owns the companion and a scan is due, it
 * gathers autonomy, body and stuck-activity facts and lists the pieces within 40 m of the base or
 * the companion. Smelters and hearths are then read in small batches over later ticks, followed by
 * farm and husbandry counts, and the result goes to WorkAdvisorRules.Observe and the advisor. The
 * in-progress scan is shared through advScan and advPieces, which AdvisorScanDrop clears together.
 * Separately, the status line is recomposed once a second, and ForestryStep prunes, gates and
 * seed-counts the felled-tree list before starting or continuing a replant round.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI : BaseAI
{
    // -- the advisor -------------------------------------------------------------
    // Ticks at most every half second and refreshes the status line once a second. The piece
    // scan walks at most AdvisorPieceBudget pieces, AdvisorPiecesPerStep per tick.
    private void AdvisorTick(float dt)
    {
        // While a scan is in progress the throttle is bypassed, so every tick advances it; between
        // scans advNextTick limits the work to one pass per half second.
        var now = UnityEngine.Time.timeAsDouble;
        if (advScan == null && now < advNextTick)
        {
            return;
        }

        if (advScan == null)
        {
            // The cadence is only rearmed when no scan is running, so a long scan does not keep
            // pushing the next idle check back.
            advNextTick = now + 0.5;
        }
        if (!WorkAdvisorSettings.Enabled)
        {
            // Turning the toggle back on is one more scan away anyway: the line's cache must not
            // survive it, or a stale word would stay up until the next re-form happens to cross it.
            advLine = StatusLine.None;
            AdvisorScanDrop();
            return;
        }

        // The probe is closed in the finally block, so the stage is ended on the early returns and
        // on exceptions alike.
        var stage = PerfProbe.Begin(PerfCategory.Status);
        try
        {
            // Without a body or a valid network view, a half-done scan is dropped and the status
            // line is not refreshed either.
            if (body == null || m_nview == null || !m_nview.IsValid())
            {
                AdvisorScanDrop();
                return;
            }
            if (!m_nview.IsOwner())
            {
                // Only the owner scans; the line is refreshed either way.
                AdvisorScanDrop();
            }
            else if (advScan != null)
            {
                // advisor.Due is only consulted once no scan is running, so at most one scan
                // exists at a time.
                AdvisorScanStep(now);
            }
            else if (advisor.Due(now))
            {
                AdvisorScanBegin(now);
            }

            // The status line keeps its own one-second cadence and is refreshed for non-owners
            // too, even though they never scan.
            if (now >= advNextLine)
            {
                advNextLine = now + 1.0;
                AdvisorRefreshLine(now);
            }
        }
        catch (Exception ex)
        {
            AdvisorScanDrop();
            // Any fault drops the scan, so the next due scan starts over; the diagnostic is
            // throttled to one per 60 s.
            if (now - advFaultAt > 60d)
            {
                advFaultAt = now;
                CompanionDiagnostics.Record(body, "why-error", ex.GetType().Name);
            }
        }
        finally
        {
            PerfProbe.End(PerfCategory.Status, stage, 0);
        }
    }

    /// <summary>
    /// Returns the local player only when that player is this companion's commander; with no
    /// commander (0) or on another player's client the result is null.
    /// </summary>
    private Player AdvisorCommander()
    {
        var local = Player.m_localPlayer;
        return local != null && body.Commander != 0 && local.GetPlayerID() == body.Commander ? local : null;
    }

    // Holding is a role the companion chose by itself (the autonomous gate's token); standing
    // still on Stay/Guard is a role the commander chose for him.
    private bool AdvisorRoleIdle()
    {
        return body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard
           || (body.Mode == CompanionMode.Follow && holdingFollowPosition);
    }

    // The cheap facts are read live on every call. While the last full scan is younger than
    // AdvisorFullFactsFreshSeconds, its facts are returned with the live readings copied over.
    private AutoWorkFacts AdvisorAutoFacts(Player commander, double now, AutoWorkRights rights, out bool full)
    {
        var facts = AutoWorkCheapFacts(commander, now, AdvisorRoleIdle(), rights);
        // The idle time comes from autoIdleSeconds rather than the cheap reading, so both paths
        // below report the same idle figure.
        facts.IdleSeconds = autoIdleSeconds;
        // The comparison is inclusive: a full scan exactly AdvisorFullFactsFreshSeconds old still
        // counts as fresh, and full is reported through the out parameter.
        full = now - advFactsAt <= AdvisorFullFactsFreshSeconds;
        if (!full)
        {
            return facts;
        }

        // Only the live readings listed below are written over the scan's facts; any field not
        // assigned here keeps the value from the last full scan.
        var scan = advFacts;
        scan.Now = facts.Now;
        scan.Rights = facts.Rights;
        scan.Ready = facts.Ready;
        scan.RoleIdle = facts.RoleIdle;
        scan.OrderOpen = facts.OrderOpen;
        scan.Danger = facts.Danger;
        scan.Sleeping = facts.Sleeping;
        scan.Conversation = facts.Conversation;
        scan.InventoryLocked = facts.InventoryLocked;
        scan.SecondsSinceCommand = facts.SecondsSinceCommand;
        scan.IdleSeconds = facts.IdleSeconds;
        scan.RequiredIdleSeconds = facts.RequiredIdleSeconds;
        scan.DayFraction = facts.DayFraction;
        scan.TimeSkipping = facts.TimeSkipping;
        scan.HealthFraction = facts.HealthFraction;
        scan.StaminaFraction = facts.StaminaFraction;
        scan.Hungry = facts.Hungry;
        scan.HasFood = facts.HasFood;
        scan.HasHome = facts.HasHome;
        scan.DistanceToHome = facts.DistanceToHome;
        scan.CommanderDistanceToHome = facts.CommanderDistanceToHome;
        scan.MaxJobsPerDay = facts.MaxJobsPerDay;
        scan.JobsToday = facts.JobsToday;
        return scan;
    }

    private void AdvisorRefreshLine(double now)
    {
        // The line facts are built from scratch on each refresh; a null executor status becomes an
        // empty string.
        var line = new StatusLineFacts
        {
            Dead = body.IsDead(),
            Sleeping = AutoWorkSleeping(),
            Executor = body.Status ?? ""
        };
        var activity = StatusReporter;
        // A stale reporter entry counts as no activity, so Reason, Stuck and Activity keep their
        // defaults.
        var current = activity.Fresh ? activity.Current : null;
        if (current != null)
        {
            line.Reason = current.Effective;
            line.Stuck = current.Reason == ActivityReason.Stuck;
            line.Activity = CompanionStatusReporter.Brief(current);
        }
        line.RoleIdle = AdvisorRoleIdle();
        line.CommanderDistance = AdvisorCommanderDistance();
        line.AutoEnabled = AutoWorkSettings.Enabled;
        // Auto-work facts are only gathered while auto work is enabled; otherwise FactsKnown stays
        // false and the decision fields stay unset.
        if (line.AutoEnabled)
        {
            var commander = AdvisorCommander();
            var facts = AdvisorAutoFacts(commander, now, AutoWorkGranted(), out var full);
            line.Facts = facts;
            line.FactsKnown = true;
            line.FactsFull = full;
            line.IdleSeconds = autoIdleSeconds;
            line.SecondsSinceCommand = facts.SecondsSinceCommand;
            line.SessionActive = autoSession.Active;
            line.SessionKind = autoSession.Kind;
            line.SessionThen = autoSession.Then;
            // The cooldown shown belongs to the subject of the last decision, measured against the
            // same now as the rest of the line.
            if (autoHaveLast)
            {
                line.HaveDecision = true;
                line.DecisionKind = autoLast.Kind;
                line.DecisionReason = autoLast.Reason;
                line.CooldownLeft = (float)autoLedger.CooldownRemaining(autoLast.Subject, now);
            }
        }
        // The composed line replaces advLine whole, and advLineAt records when it was built.
        advLine = WorkStatusLine.Compose(line, CompanionLocalization.Text);
        advLineAt = now;
    }

    /// <summary>
    /// Returns the 3D distance to the commander, or NaN when there is no commander or the commander
    /// is not among the players returned by Player.GetAllPlayers.
    /// </summary>
    private float AdvisorCommanderDistance()
    {
        var target = body.Commander;
        if (target == 0)
        {
            return float.NaN;
        }
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (candidate != null && candidate.GetPlayerID() == target)
            {
                return UnityEngine.Vector3.Distance(transform.position, candidate.transform.position);
            }
        }
        return float.NaN;
    }

    // Requests a scan on the next tick; the status line keeps its own cadence.
    internal void AdvisorScanNow()
    {
        // Zeroing advNextTick lets the next AdvisorTick past the half-second throttle, since any
        // current time is at least 0.
        advisor.RequestScan();
        advNextTick = 0;
    }

    /// <summary>
    /// Clears the scan and the shared piece list together; every abort path uses this, so a later
    /// AdvisorScanBegin never sees leftover pieces.
    /// </summary>
    private void AdvisorScanDrop()
    {
        advScan = null;
        advPieces.Clear();
    }

    // Collects the pieces around the base (or the companion) once; at most AdvisorPieceBudget
    // of them are then read in steps.
    private void AdvisorScanBegin(double now)
    {
        // read collects a WorkSources flag for each group of facts actually gathered, and it is
        // handed to advisor.Update together with the observations.
        var facts = new WorkAdvisorFacts();
        var read = WorkSources.None;
        var settings = AutoWorkSettings.Enabled;
        facts.AutoEnabled = settings;
        if (settings)
        {
            var rights = AutoWorkGranted();
            facts.Rights = rights;
            facts.Auto = AdvisorAutoFacts(AdvisorCommander(), now, rights, out var full);
            read |= WorkSources.Autonomy;
            // Stock facts count as read only when the autonomy facts came from a fresh full scan.
            if (full)
            {
                read |= WorkSources.Stock;
                if (autoFoodShort.Length > 0)
                {
                    facts.FoodShortInput = CompanionCooking.ItemName(autoFoodShort);
                }
            }
            // A backoff entry is added only for kinds with at least one recorded failure, carrying
            // the cooldown still left at now.
            for (var i = 0; i < AdvisorKinds.Length; i++)
            {
                var kind = AdvisorKinds[i];
                var failures = autoLedger.Failures(kind);
                if (failures > 0)
                {
                    facts.Backoffs.Add(new WorkBackoff(kind, failures, autoLedger.CooldownRemaining(kind, now)));
                }
            }
        }
        else
        {
            // With auto work off, the advisor is told to forget the autonomy and stock sources.
            advisor.Forget(WorkSources.Autonomy | WorkSources.Stock);
        }
        // Body facts are read only once the body state is ready; otherwise the Body flag stays
        // unset.
        if (body.StateReady)
        {
            facts.Hungry = needs.ActiveFoods == 0;
            facts.CanEat = body.Survival.AutoEatWouldEat();
            facts.EdibleUnits = needs.EdibleUnits;
            var weight = body.MaxCarryWeight();
            // Pack fraction is total weight over carry capacity, for example 150 of 300 gives 0.5;
            // a capacity of 1 or less yields NaN instead of dividing.
            facts.PackFraction = weight > 1f ? body.GetInventory().GetTotalWeight() / weight : float.NaN;
            read |= WorkSources.Body;
        }
        var activity = StatusReporter;
        if (activity.Fresh && activity.Current != null)
        {
            read |= WorkSources.Activity;
            var current = activity.Current;
            if (current.Reason == ActivityReason.Stuck)
            {
                facts.Stuck = true;
                facts.StuckCode = ActivityStatusTexts.CodeOf(current.Underlying);
                facts.StuckReason = current.Underlying;
                facts.StuckCause = current.Cause;
                // Stuck time is Time.time minus the activity's Since, clamped to 0..86400 seconds;
                // for example Since 100 and a time of 130 gives 30.
                var since = UnityEngine.Time.time;
                facts.StuckSeconds = (int)Math.Max(0d, Math.Min(86400d, since - current.Since));
            }
        }
        // Pieces are collected around the saved base when there is one, otherwise around the
        // companion's current position.
        var center = GatherLimitRuntime.TryBase(body, out var piecesBase) ? piecesBase : transform.position;
        var scan = new AdvisorScanState
        {
            Facts = facts,
            Read = read,
            Center = center
        };
        advPieces.Clear();
        try
        {
            // Pieces within 40 m are listed once, and Count caps how many will be read at
            // AdvisorPieceBudget. If the listing throws, PiecesRead stays false, so the Smelters
            // and Fires sources are never claimed.
            Piece.GetAllPiecesInRadius(center, 40f, advPieces);
            scan.Count = Math.Min(advPieces.Count, AdvisorPieceBudget);
            scan.PiecesRead = true;
        }
        catch (Exception)
        {
            advPieces.Clear();
            scan.Count = 0;
            scan.PiecesRead = false;
        }
        // Storing the scan switches the following ticks from AdvisorScanBegin to AdvisorScanStep.
        advScan = scan;
    }

    private void AdvisorScanStep(double now)
    {
        var scan = advScan;
        // Each call reads one batch of at most AdvisorPiecesPerStep pieces. With a budget of 100
        // and a step of 20, for example, the pieces are read over five ticks and the scan finishes
        // on the sixth.
        if (scan.PiecesRead && scan.Index < scan.Count)
        {
            try
            {
                AdvisorReadPieces(scan, Math.Min(scan.Count, scan.Index + AdvisorPiecesPerStep));
            }
            catch (Exception)
            {
                // On a fault, the partly filled lists are emptied and PiecesRead is cleared, so
                // neither half-read source is reported.
                scan.Facts.Smelters.Clear();
                scan.Facts.Fires.Clear();
                scan.PiecesRead = false;
            }
            // Return and resume at scan.Index on the next tick.
            if (scan.PiecesRead && scan.Index < scan.Count)
            {
                return;
            }
        }
        // All pieces are read (or piece reading failed), so the scan finishes in this call with
        // the farm and animal readings added.
        var facts = scan.Facts;
        var read = scan.Read;
        if (scan.PiecesRead)
        {
            read |= WorkSources.Smelters | WorkSources.Fires;
        }
        read |= AdvisorReadFarm(facts);
        read |= AdvisorReadAnimals(facts, scan.Center);
        // The facts stay held in locals, so the scan can be dropped before observing; this puts
        // the next tick back under the throttle.
        AdvisorScanDrop();
        advObserved.Clear();
        // advObserved is cleared and refilled each time, so observations never carry over from the
        // previous scan.
        WorkAdvisorRules.Observe(facts, read, advObserved);
        advisor.Update(now, read, advObserved);
        // Every event the update produced is drained and logged as a decision line.
        foreach (var workEvent in advisor.Drain())
        {
            CompanionDiagnostics.RecordDecision(body, "why", WorkAdvisorView.LogLine(in workEvent));
        }
    }

    // The localized name of a token; the token itself when localization is unavailable.
    private static string AdvisorName(string token)
    {
        // A null or empty token yields an empty string without calling localization.
        if (string.IsNullOrEmpty(token))
        {
            return "";
        }
        try
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
        catch (Exception)
        {
            return token;
        }
    }

    /// <summary>
    /// Looks for the network view on the piece first, then on its parents; a missing or invalid
    /// view returns null, and callers skip that piece.
    /// </summary>
    private static ZNetView AdvisorView(Component piece)
    {
        var view = piece.GetComponent<ZNetView>();
        if (view == null)
        {
            view = piece.GetComponentInParent<ZNetView>();
        }
        return view != null && view.IsValid() ? view : null;
    }

    // Reads the pieces from scan.Index up to end: smelters anywhere in the list, hearths near the center.
    private void AdvisorReadPieces(AdvisorScanState scan, int end)
    {
        var facts = scan.Facts;
        var center = scan.Center;
        // The smelter check comes first, so a piece with a Smelter is never also read as a hearth.
        for (var i = scan.Index; i < end; i++)
        {
            var piece = advPieces[i];
            if (piece == null)
            {
                continue;
            }
            var smelter = piece.GetComponent<Smelter>();
            if (smelter != null)
            {
                var view = AdvisorView(smelter);
                if (view == null)
                {
                    continue;
                }
                // Queued count and fuel come from the piece's ZDO, defaulting to 0 when unset.
                var zdo = view.GetZDO();
                var fuel = smelter.m_fuelItem;
                facts.Smelters.Add(new WorkSmelterReading
                {
                    Prefab = Utils.GetPrefabName(smelter.gameObject),
                    Name = AdvisorName(piece.m_name),
                    FuelName = fuel != null && fuel.m_itemData != null && fuel.m_itemData.m_shared != null
                        ? AdvisorName(fuel.m_itemData.m_shared.m_name) : "",
                    UsesFuel = fuel != null && smelter.m_maxFuel > 0,
                    Queued = zdo.GetInt(ZDOVars.s_queued, 0),
                    Fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f)
                });
                continue;
            }
            var fireplace = piece.GetComponent<Fireplace>();
            if (fireplace == null)
            {
                continue;
            }
            var position = piece.transform.position;
            var dx = position.x - center.x;
            var dz = position.z - center.z;
            // Compares the squared horizontal distance with 25 squared and ignores height; for
            // example dx 20 and dz 16 give 400 + 256 = 656, so that hearth is skipped.
            if (dx * dx + dz * dz > 625) // only hearths within 25 m of the center
            {
                continue;
            }
            var hearthView = AdvisorView(fireplace);
            if (hearthView == null)
            {
                continue;
            }
            var hearthFuel = fireplace.m_fuelItem;
            // A hearth counts as refillable only if it has a fuel item, finite fuel, refilling
            // allowed and a positive fuel maximum.
            facts.Fires.Add(new WorkFireReading
            {
                Name = AdvisorName(piece.m_name),
                FuelName = hearthFuel != null && hearthFuel.m_itemData != null && hearthFuel.m_itemData.m_shared != null
                    ? AdvisorName(hearthFuel.m_itemData.m_shared.m_name) : "",
                Refillable = hearthFuel != null && !fireplace.m_infiniteFuel && fireplace.m_canRefill
                    && fireplace.m_maxFuel > 0f,
                Fuel = hearthView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)
            });
        }
        // Index moves to end even when pieces in the batch were skipped, so every piece is visited
        // once.
        scan.Index = end;
    }

    /// <summary>
    /// Counts all plants and the stalled ones, and picks the most frequent stall cause; any
    /// exception reports the farm source as unread.
    /// </summary>
    private WorkSources AdvisorReadFarm(WorkAdvisorFacts facts)
    {
        try
        {
            var farm = GetComponent<CompanionFarm>();
            if (farm == null)
            {
                return WorkSources.None;
            }
            var stalls = new Dictionary<FarmStall, int>();
            var plants = 0;
            var stalled = 0;
            foreach (var row in farm.PlantViews())
            {
                plants++;
                if (row.State != FarmPlantState.Stalled)
                {
                    continue;
                }
                stalled++;
                stalls.TryGetValue(row.Stall, out var count);
                stalls[row.Stall] = count + 1;
            }
            var main = FarmStall.Unknown;
            var mainCount = 0;
            // The comparison is strict, so on a tie the first cause met in the dictionary's
            // enumeration wins. For example, 3 of one cause and 2 of another picks the first; with
            // no stalls, the cause stays Unknown.
            foreach (var pair in stalls)
            {
                if (pair.Value > mainCount)
                {
                    mainCount = pair.Value;
                    main = pair.Key;
                }
            }
            facts.Farm = new WorkFarmReading { Known = true, Plants = plants, Stalled = stalled, MainStall = main };
            return WorkSources.Farm;
        }
        catch (Exception)
        {
            return WorkSources.None;
        }
    }

    /// <summary>
    /// Counts the tamed, living animals within 30 m of the scan center and how many of them are
    /// hungry; dead or untamed animals are ignored.
    /// </summary>
    private WorkSources AdvisorReadAnimals(WorkAdvisorFacts facts, UnityEngine.Vector3 center)
    {
        try
        {
            var tamed = 0;
            var hungry = 0;
            // Animals within 30 m; only the counts are kept.
            foreach (var animal in HusbandryWorld.Around(center, 30f, null))
            {
                if (!animal.Tamed || animal.Dead)
                {
                    continue;
                }
                tamed++;
                if (animal.Hungry)
                {
                    hungry++;
                }
            }
            facts.Husbandry = new WorkHusbandryReading { Known = true, Tamed = tamed, Hungry = hungry };
            return WorkSources.Husbandry;
        }
        catch (Exception)
        {
            return WorkSources.None;
        }
    }

    // The status window's reader.
    internal List<WorkProblemLine> AdvisorLines(double now)
    {
        // Builds the status window's rows from the advisor's current snapshot, localized through
        // CompanionLocalization.Text.
        return WorkAdvisorView.Build(advisor.Snapshot(), now, CompanionLocalization.Text, 8, 4);
    }

    // Notes a felled tree on the replant list when replanting is on and this is the owner.
    internal void ForestryNoteFelled(string prefab, UnityEngine.Vector3 at)
    {
        // Every exception is swallowed, so noting a felled tree can never disturb the caller.
        try
        {
            if (!ForestrySettings.Replant || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }
            // The base gates the tree by the plant radius.
            var hasHome = GatherLimitRuntime.TryBase(body, out var home);
            // ForestryRules.Record decides whether the tree joins forestryTrees; when it does not,
            // why explains the refusal for the log line.
            var remembered = ForestryRules.Record(forestryTrees, prefab, at.x, at.y, at.z,
                hasHome, home.x, home.z, ForestrySettings.PlantRadius, UnityEngine.Time.timeAsDouble,
                out var why);
            CompanionDiagnostics.Record(body, "forestry", (remembered
                ? "felled, on the replant list (" + forestryTrees.Count + " waiting): "
                : "felled, not replanted: ") + prefab
                + " at " + F1(at.x) + "," + F1(at.z)
                + (hasHome ? ", " + F1(IdlePlanar(at, home)) + " m from the home" : ", no saved home")
                + (remembered ? "" : " - " + why));
        }
        catch (Exception)
        {
        }
    }

    // Replanting. Returns true while an active round drives the companion.
    private bool ForestryStep(float dt, Player commander)
    {
        // Cheap early exit when nothing is listed and no round is running.
        if (forestryTrees.Count == 0 && !forestrySession.Active)
        {
            return false;
        }
        var now = UnityEngine.Time.timeAsDouble;
        // When replanting is off or this client is not the owner, an active round is aborted; the
        // list is cleared only when replanting is off, so a loss of ownership keeps it.
        if (!ForestrySettings.Replant || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            if (forestrySession.Active)
            {
                ForestryAbort(ForestryInterrupt.Disabled, now);
            }
            if (!ForestrySettings.Replant)
            {
                forestryTrees.Clear();
            }
            return false;
        }
        try
        {
            if (forestrySession.Active)
            {
                return ForestryContinue(dt, commander, now);
            }
            // With no round running, start attempts happen at most once a second.
            if (now < forestryNextCheck)
            {
                return false;
            }
            forestryNextCheck = now + 1.0;
            return ForestryTryStart(dt, commander, now);
        }
        catch (Exception ex)
        {
            // Record the fault, abort the round and back off; never rethrow.
            CompanionDiagnostics.Record(body, "forestry-error", ex.GetType().Name + ": " + ex.Message);
            try { ForestryAbort(ForestryInterrupt.Gap, now); } catch (Exception) { forestrySession.Clear(); }
            // After a fault, start attempts pause for 30 s.
            forestryNextCheck = now + 30d;
            return false;
        }
    }

    // Re-reads whether an order is open at most twice a second.
    private void ForestryRefreshOrder(double now)
    {
        // AutoWorkOrderOpen is re-read at most every half second; between reads the cached
        // forestryOrderOpen is used.
        if (now < forestryOrderCheckAt)
        {
            return;
        }
        forestryOrderCheckAt = now + 0.5;
        forestryOrderOpen = AutoWorkOrderOpen();
    }

    private ForestryFacts ForestryReadFacts(Player commander, double now)
    {
        var live = IdleCommanderOk(commander);
        var mode = body.Mode;
        ForestryRefreshOrder(now);
        var hasBase = GatherLimitRuntime.TryBase(body, out var home);
        var position = transform.position;
        // Ready needs a live commander, a ready and unlocked body, and ZNet reporting no peer
        // connections.
        return new ForestryFacts
        {
            Now = now,
            Enabled = ForestrySettings.Replant,
            Ready = live && body.StateReady && !body.PersistenceError && !body.Survival.Failed
                && !body.InventoryMutationLocked
                && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
            RoleAllowed = ForestryRules.RoleAllowed(mode == CompanionMode.Stay || mode == CompanionMode.Guard,
                mode == CompanionMode.Follow, holdingFollowPosition, AutoWorkOnShip(commander)),
            Danger = AutoWorkDanger(),
            Conversation = Plugin.IsConversationOpenFor(body),
            Held = IdleOtherHolds(IdleActivity.None),
            OrderOpen = forestryOrderOpen,
            ChooserJob = autoSession.Active,
            Night = EnvMan.IsNight(),
            TreesFelled = forestryTrees.Count,
            CommanderMeters = live ? UnityEngine.Vector3.Distance(transform.position, commander.transform.position) : float.NaN,
            NearSite = ForestryRules.NearSite(position.x, position.y, position.z,
                hasBase, home.x, home.y, home.z,
                forestryTrees, ForestrySettings.PlantRadius),
            Following = mode == CompanionMode.Follow,
            CommanderStillSeconds = forestryStill.Update(now, live && IdleActivityRules.CommanderStill(commander.GetVelocity().magnitude))
        };
    }

    private ForestryProgress ForestryProgressNow(Player commander, double now)
    {
        var live = IdleCommanderOk(commander);
        ForestryRefreshOrder(now);
        // Progress facts are re-read on each step of an active round. A new navigation command, a
        // mode change from forestryMode, a commander beyond 45 m or missing, or more than 1 s
        // since the last tick are all reported here.
        return new ForestryProgress
        {
            Now = now,
            Enabled = ForestrySettings.Replant,
            Danger = AutoWorkDanger(),
            Conversation = Plugin.IsConversationOpenFor(body),
            NewCommand = navigationCommand != forestryStamp,
            OrderOpen = forestryOrderOpen,
            ChooserJob = autoSession.Active,
            Held = IdleOtherHolds(IdleActivity.None),
            RoleChanged = body.Mode != forestryMode,
            Night = EnvMan.IsNight(),
            CommanderFar = !live || UnityEngine.Vector3.Distance(transform.position, commander.transform.position) > 45f,
            CommanderMoved = live
                && ForestryRules.FollowCommanderMoved(forestryMode == CompanionMode.Follow,
                    commander.GetVelocity().magnitude, IdlePlanar(commander.transform.position, forestryCommanderAt)),
            Gap = now - forestryLastTick > 1.0
        };
    }

    // The replant list is pruned and gated first; the pack and the seeds lying about are only
    // counted once a round could start.
    private bool ForestryTryStart(float dt, Player commander, double now)
    {
        // Expired entries are pruned before anything else, and an empty list ends the attempt.
        ForestryRules.Prune(forestryTrees, now);
        if (forestryTrees.Count == 0)
        {
            return false;
        }
        var facts = ForestryReadFacts(commander, now);
        // The block reason is kept in forestryLastBlock, so the latest gate outcome stays
        // available after the attempt.
        var block = ForestryRules.Gate(in facts, forestryState);
        forestryLastBlock = block;
        if (block != ForestryBlock.None)
        {
            return false;
        }
        var farm = GetComponent<CompanionFarm>();
        if (farm == null || FarmCatalog.Current() == null)
        {
            return false;
        }
        // Seeds lying near the stumps count alongside the ones in the pack.
        forestryDrops.Clear();
        ForestryWorld.FindSeedDrops(forestryTrees, forestryDrops);
        // Seeds on the ground are summed by item name, with each drop counting its stack but at
        // least 1; for example, drops with stacks 3 and 0 count as 4.
        var lying = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var drop in forestryDrops)
        {
            var seed = CollectWorld.NameOf(drop);
            lying.TryGetValue(seed, out var weight);
            lying[seed] = weight + Math.Max(1, drop.m_itemData.m_stack);
        }
        var reserve = ForestrySettings.SeedReserve;
        // Allocation counts each seed as pack plus ground, holding back the configured reserve,
        // with the configured saplings per tree.
        var useful = ForestryRules.Allocate(forestryTrees, seed =>
        {
            lying.TryGetValue(seed, out var onGround);
            return farm.CountSeed(seed) + onGround;
        }, reserve, ForestrySettings.SaplingsPerTree);
        var start = ForestryRules.Start(ForestryRules.TotalSaplings(useful), forestryDrops.Count);
        // With nothing to plant and nothing to pick up, the list is cleared, so the same trees are
        // not retried.
        if (start == ForestryStart.Nothing)
        {
            CompanionDiagnostics.Record(body, "forestry", "no round: " + forestryTrees.Count
                + " felled tree(s), but no seed above the reserve of " + reserve + " and none lying about ("
                + ForestrySeedLine(farm, lying) + ")");
            forestryTrees.Clear();
            forestryDrops.Clear();
            return false;
        }
        if (start == ForestryStart.Plant)
        {
            // Only the first useful tree's sapling is checked for readiness with the farm.
            var payload = FarmCatalog.FindTree(useful[0].Species.Sapling);
            var mayTry = payload == null ? FarmRefusal.UnknownSeed : farm.TreeReadiness(payload);
            if (mayTry == FarmRefusal.NotReady || mayTry == FarmRefusal.Faulted)
            {
                // Not ready yet or faulted: try again later; the trees stay listed.
                return false;
            }
            // Any other refusal is final for these trees. They are cleared, and the no-tool line
            // is said only once, guarded by forestryNoToolSaid.
            if (mayTry != FarmRefusal.None)
            {
                CompanionDiagnostics.Record(body, "forestry", "no round: " + useful.Count + " tree(s) could be replanted ("
                    + ForestrySeedLine(farm, lying) + ") but the sapling cannot be planted: " + mayTry
                    + (payload == null ? " (" + useful[0].Species.Sapling + " is not in the live Cultivator table)" : ""));
                if (mayTry == FarmRefusal.NoTool || mayTry == FarmRefusal.ToolWorn)
                {
                    if (!forestryNoToolSaid)
                    {
                        forestryNoToolSaid = true;
                        ForestrySay(ForestryTexts.T("forestry.said.notool", AutoText), "no tool");
                    }
                }
                forestryTrees.Clear();
                forestryDrops.Clear();
                return false;
            }
        }
        else
        {
            // This is the seeds-only case: no planting yet, but drops near the stumps are worth
            // collecting.
            CompanionDiagnostics.Record(body, "forestry", "nothing can be planted yet (no seed above the reserve of "
                + reserve + ") but " + forestryDrops.Count + " seed stack(s) lie within reach of the stumps: "
                + "a seeds-only round picks them up so the reserve builds (" + ForestrySeedLine(farm, lying) + ")");
        }
        // The commander's position is snapshotted here so that CommanderMoved can later measure
        // how far they have gone since the round began.
        forestryCommanderAt = commander != null ? commander.transform.position : transform.position;
        ForestryBegin(now, useful, ForestrySeedLine(farm, lying));
        return ForestryContinue(dt, commander, now);
    }

    /// <summary>
    /// Lists each distinct seed once, in the order of the felled trees, as its pack count plus the
    /// count lying about; kinds without a species are left out.
    /// </summary>
    private string ForestrySeedLine(CompanionFarm farm, Dictionary<string, int> lying)
    {
        var builder = new StringBuilder();
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tree in forestryTrees)
        {
            var species = ForestryRules.ForKind(tree.Kind);
            if (species != null && done.Add(species.Seed))
            {
                lying.TryGetValue(species.Seed, out var weight);
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(species.Seed).Append(' ').Append(farm.CountSeed(species.Seed)).Append(" in the pack + ")
                    .Append(weight).Append(" lying");
            }
        }
        return builder.ToString();
    }
}
