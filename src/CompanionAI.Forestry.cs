/*
 * Runs a replanting round after felled trees: the companion first picks up loose seed drops,
 * nearest first, then turns the seeds it carries into sapling slots per felled tree. For each slot
 * it chooses a ground spot around the stump, walks there and places the sapling through the farm
 * module. ForestryBegin resets the round's shared fields and starts the session. ForestryContinue
 * runs each tick and hands work to the seeds or the plant tick until the session reports an end,
 * and every ending path goes through ForestryFinish. TryBaseErrands is a separate chain that
 * drives fetch, logistics and stone-pile errands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI
{
    /// <summary>
    /// Runs once at the start of a round, before any ForestryContinue tick. plan only supplies the
    /// sapling total for the log and seeds is ready-made log text; ForestryBuildSlots builds the
    /// slots later from the seed counts at that moment, which can differ once loose seeds were
    /// picked up.
    /// </summary>
    private void ForestryBegin(double now, List<ForestryAllocation> plan, string seeds)
    {
        // Into a copy, not into the list itself: ForestryFinish removes the round's trees from
        // forestryTrees while it walks the round.
        forestryRound.Clear();
        forestryRound.AddRange(forestryTrees);
        // Every per-round collection and counter is reset here. ForestryFinish clears most of them
        // as well, but forestryReasons, forestryByKind and forestryReceipt are cleared only here.
        forestrySlots.Clear();
        forestrySpots.Clear();
        forestryRefused.Clear();
        forestryTaken.Clear();
        forestryByKind.Clear();
        forestryReasons.Clear();
        forestryReceipt.Clear();
        forestryTargetId = forestryCursor = forestryTried = forestryPlanted = forestryPicked = 0;
        forestryHaveSpot = false;
        // Zero means neither the post-planting pause nor a refusal wait is running; both are later
        // compared against now.
        forestryPlantPause = forestryBusySince = 0;
        forestryWalk.Reset();
        forestryStepStart = now;
        forestryLastTick = now;
        forestryMode = body.Mode;
        forestryStamp = navigationCommand;

        // With loose seed stacks waiting, the round opens in the seeds phase and builds its slots
        // only when it switches to planting; with none, it goes straight to planting and builds
        // them now.
        forestrySession.Begin(now, forestryDrops.Count > 0 ? ForestryPhase.Seeds : ForestryPhase.Plant);
        forestryState.NoteStarted();
        if (forestrySession.Phase == ForestryPhase.Plant) ForestryBuildSlots();

        CompanionDiagnostics.Record(body, "forestry",
            "round start: " + forestryRound.Count + " felled tree(s), up to " + ForestryRules.TotalSaplings(plan)
            + " sapling(s), " + forestryDrops.Count + " loose seed stack(s) to pick up first; " + seeds
            + "; reserve " + ForestrySettings.SeedReserve + ", " + ForestrySettings.SaplingsPerTree + " per tree"
            + ", radius " + ForestrySettings.PlantRadius.ToString("0", CultureInfo.InvariantCulture) + " m"
            + "; mode " + forestryMode);
    }

    /// <summary>
    /// Returns true while the round keeps control of the companion and false once it has ended, by
    /// which point ForestryFinish has already run. The session judges the progress snapshot first,
    /// so an end it reports wins over any walking or planting this tick.
    /// </summary>
    private bool ForestryContinue(float dt, Player commander, double now)
    {
        ForestryProgress progress = ForestryProgressNow(commander, now);
        ForestryEnd end = forestrySession.Step(progress);
        forestryLastTick = now;
        if (end != ForestryEnd.None)
        {
            ForestryFinish(now);
            return false;
        }

        // Set on every tick the round continues: paths use the no-swim humanoid agent and resting
        // is switched off.
        m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
        body.Survival.SetResting(false);
        return forestrySession.Phase == ForestryPhase.Plant ? ForestryPlantTick(dt, now) : ForestrySeedsTick(dt, now);
    }

    /// <summary>
    /// Resets the navigation failure and retry state after a target is dropped, so the next target
    /// starts its walk with no failures carried over.
    /// </summary>
    private void ForestryPathFailed()
    {
        pathFailures = 0;
        retryDelay = 0;
        moving = recoveryActive = navigationFailureReported = false;
        StopMoving();
    }

    // ---- 1. the loose seeds of the round, nearest first, picked up before planting ----------
    private bool ForestrySeedsTick(float dt, double now)
    {
        // Walked backwards so RemoveAt does not shift entries still to be visited; a destroyed
        // Unity object tests false and is removed.
        for (int i = forestryDrops.Count - 1; i >= 0; i--)
            if (!forestryDrops[i]) forestryDrops.RemoveAt(i);

        // Linear scan for the nearest drop by planar distance; best keeps that distance for the
        // reach and walk checks below.
        ItemDrop nearest = null;
        float best = float.MaxValue;
        foreach (ItemDrop drop in forestryDrops)
        {
            float d = IdlePlanar(transform.position, drop.transform.position);
            if (d < best)
            {
                nearest = drop;
                best = d;
            }
        }

        if (nearest == null) return ForestryToPlanting(dt, now); // nothing left to pick up: to planting

        body.Status = ForestryTexts.T("forestry.status.seeds", AutoText);
        // Switching to another drop restarts the 30 s timer and the approach tracker; staying on
        // the same drop keeps both running across ticks.
        int id = nearest.GetInstanceID();
        if (id != forestryTargetId)
        {
            forestryTargetId = id;
            forestryStepStart = now;
            forestryWalk.Reset();
        }

        // The timer counts from when this drop became the target, so a drop that keeps being
        // refused within reach is still given up after 30 s.
        if (now - forestryStepStart > 30d)
        {
            CompanionDiagnostics.Record(body, "forestry",
                "gave up on " + CollectWorld.NameOf(nearest) + " at " + F1(nearest.transform.position.x)
                + "," + F1(nearest.transform.position.z)
                + ": not reached in 30 s");
            forestryDrops.Remove(nearest);
            forestryTargetId = 0;
            ForestryPathFailed();
            return true;
        }

        // Pickup reach of 1.8 m is wider than the 0.9 m the walk stops at. Example: standing 1.5 m
        // from a stack picks it up without another step.
        if (best <= 1.8f)
        {
            StopMoving();
            moving = false;
            string dropped = CollectWorld.NameOf(nearest);
            int stack = nearest.m_itemData != null ? nearest.m_itemData.m_stack : 0;
            // A positive count removes the drop, a full pack clears the whole list, and anything
            // that is neither refused nor picked removes the drop. A refused drop stays in the
            // list and stays the target, so it is tried again next tick until the 30 s limit.
            int picked = ForestryWorld.PickUp(body, nearest, out bool noRoom, out bool refused);
            if (picked > 0)
            {
                forestryPicked += picked;
                forestryDrops.Remove(nearest);
                forestryTargetId = 0;
                CompanionDiagnostics.Record(body, "forestry",
                    "picked up " + dropped + " x" + picked + " (a stack of " + stack + ") at "
                    + F1(nearest.transform.position.x) + "," + F1(nearest.transform.position.z));
            }
            else if (noRoom)
            {
                // The pack takes no more: the remaining seeds are left where they lie.
                CompanionDiagnostics.Record(body, "forestry",
                    "the pack takes no more " + dropped + ": the remaining seeds stay where they lie");
                forestryDrops.Clear();
                forestryTargetId = 0;
            }
            else if (!refused)
            {
                forestryDrops.Remove(nearest);
                forestryTargetId = 0;
            }
            return true;
        }

        // The approach tracker judges the distance against the 0.9 m stop range over time; a
        // GiveUp verdict drops only this drop.
        if (forestryWalk.Update(best, 0.9f, now) == WorkApproachVerdict.GiveUp)
        {
            forestryDrops.Remove(nearest); // unreachable from this stretch: another seed may be nearer
            forestryTargetId = 0;
            return true;
        }

        // Walking goes on while Go returns true or pathFailures is still below 3; past that, the
        // failure state is reset and the drop removed.
        if (Go(dt, nearest.transform.position, 0.9f, true, null, false, GaitGoal.Task, false) || pathFailures < 3) return true;
        ForestryPathFailed();
        forestryDrops.Remove(nearest);
        forestryTargetId = 0;
        return true;
    }

    /// <summary>
    /// Runs once no seeds are left. It switches the session to planting, resets the target and
    /// timers, and builds the slots from the seeds now carried. The first plant tick then runs in
    /// this same tick.
    /// </summary>
    private bool ForestryToPlanting(float dt, double now)
    {
        forestrySession.SetPhase(ForestryPhase.Plant);
        forestryTargetId = 0;
        forestryWalk.Reset();
        forestryStepStart = now;
        ForestryBuildSlots();
        return ForestryPlantTick(dt, now);
    }

    // ---- 2. the slots: how many saplings, and which tree each one is for --------------------
    // The numbers are ForestryRules.Allocate's; the seeds on hand are counted by the farm module.
    private void ForestryBuildSlots()
    {
        // Without the farm module, every seed count reads as 0 in the allocation.
        CompanionFarm farm = GetComponent<CompanionFarm>();
        forestrySlots.Clear();
        forestryCursor = 0;
        forestryHaveSpot = false;

        List<ForestryAllocation> plan = ForestryRules.Allocate(
            forestryRound,
            seed => farm != null ? farm.CountSeed(seed) : 0,
            ForestrySettings.SeedReserve,
            ForestrySettings.SaplingsPerTree);
        // Each allocation becomes a.Count slots for the tree at index a.Tree in forestryRound, in
        // plan order. Example: 2 saplings of one species for tree 0 and 1 of another for tree 3
        // give three slots, the first two for tree 0.
        foreach (ForestryAllocation a in plan)
        {
            FarmSeedDef def = FarmCatalog.FindTree(a.Species.Sapling);
            // A species whose sapling is missing from FarmCatalog gets no slots, though its tree
            // stays in the round.
            if (def == null)
            {
                CompanionDiagnostics.Record(body, "forestry",
                    "no " + a.Species.Sapling + " in the live Cultivator table: " + a.Species.Kind
                    + " is not replanted");
                continue;
            }

            for (int i = 0; i < a.Count; i++)
                forestrySlots.Add(new ForestrySlot { Tree = forestryRound[a.Tree], Species = a.Species, Def = def });
        }

        CompanionDiagnostics.Record(body, "forestry",
            "plan: " + forestrySlots.Count + " sapling(s) for " + plan.Count + " tree(s), "
            + forestryPicked + " seed(s) picked up in this round");
    }

    /// <summary>
    /// One planting step per tick, in this order: a missing farm fails the round, a running pause
    /// only stands still, and a cursor past the last slot finishes as Done. Only after those checks
    /// is a spot chosen, walked to or planted.
    /// </summary>
    private bool ForestryPlantTick(float dt, double now)
    {
        CompanionFarm farm = GetComponent<CompanionFarm>();
        if (farm == null)
        {
            forestrySession.Finish(ForestryEnd.Failed);
            forestryLastEnd = "no garden module";
            ForestryFinish(now);
            return false;
        }

        // forestryPlantPause is set 0.9 s after each placement; until it passes, the companion
        // stands.
        if (now < forestryPlantPause)
        {
            StopMoving();
            moving = false;
            return true;
        }

        if (forestryCursor >= forestrySlots.Count) // every slot is through
        {
            forestrySession.Finish(ForestryEnd.Done);
            ForestryFinish(now);
            return false;
        }

        ForestrySlot slot = forestrySlots[forestryCursor];
        // The status counts slots from 1; Math.Min keeps the shown number at most the slot total.
        body.Status = ForestryTexts.Format("forestry.status.plant", AutoText, Math.Min(forestryCursor + 1, forestrySlots.Count), forestrySlots.Count);

        // A spot is chosen only when none is held; a held spot is kept across ticks until it is
        // placed or lost.
        if (!forestryHaveSpot)
        {
            ForestryChoice choice = ForestryChooseSpot(farm, slot, now);
            if (choice == ForestryChoice.Wait) // a spot may still come free, not one to give up on
            {
                StopMoving();
                moving = false;
                return true;
            }

            // Not one free spot left around this tree: this sapling is skipped, the next slot goes on.
            if (choice == ForestryChoice.None)
            {
                CompanionDiagnostics.Record(body, "forestry",
                    "no free spot left for a " + slot.Species.Kind + " sapling near "
                    + slot.Tree.Point + " (" + ForestryReasons() + ")");
                forestryCursor++;
                return true;
            }
        }

        Vector3 goal = forestrySpotWorld;
        float distance = IdlePlanar(transform.position, goal);
        // Placement starts from 2.2 m while the walk aims for 1.3 m. Example: at 2.0 m from the
        // spot it places without walking further.
        if (distance <= 2.2f) return ForestryPlaceNow(farm, slot, now);

        // forestryStepStart was set when the spot was chosen, so the 30 s limit covers the whole
        // walk to this spot.
        if (forestryWalk.Update(distance, 1.3f, now) == WorkApproachVerdict.GiveUp
            || now - forestryStepStart > 30d)
        {
            ForestrySpotLost(slot, "not reached");
            return true;
        }

        // Same failure rule as for seeds; a third failure loses the spot with the reason "no
        // route".
        if (Go(dt, goal, 1.3f, true, null, false, GaitGoal.Task, false) || pathFailures < 3) return true;
        ForestryPathFailed();
        ForestrySpotLost(slot, "no route");
        return true;
    }

    /// <summary>
    /// Marks the held spot index as refused for this tree, counts the reason and charges the slot
    /// an attempt. The cursor moves on only when ForestryRules.TooManyAttempts says so; otherwise
    /// the same slot chooses a new spot next tick, skipping every index refused so far.
    /// </summary>
    private void ForestrySpotLost(ForestrySlot slot, string why)
    {
        // The set exists whenever a spot is held, because ForestryChooseSpot creates it before it
        // can set forestryHaveSpot.
        if (forestryRefused.TryGetValue(slot.Tree, out HashSet<int> refused)) refused.Add(forestrySpotIndex);
        ForestryCount(why);

        slot.Attempts++;
        forestryHaveSpot = false;
        forestryWalk.Reset();
        if (ForestryRules.TooManyAttempts(slot.Attempts)) forestryCursor++;
    }

    /// <summary>
    /// Every call counts as a try, including the repeated calls while a refusal is waited out.
    /// ForestryFinish re-equips gear only when this count is above zero.
    /// </summary>
    private bool ForestryPlaceNow(CompanionFarm farm, ForestrySlot slot, double now)
    {
        StopMoving();
        moving = false;
        forestryTried++;
        FarmPlaceResult result = farm.PlaceFree(slot.Def, new FarmPoint(forestrySpotWorld.x, forestrySpotWorld.y, forestrySpotWorld.z));

        switch (result.State)
        {
            case FarmPlaceState.Placed:
                forestryBusySince = 0;
                slot.Tree.Planted++;
                forestryPlanted++;
                // forestryTaken is passed to ForestryRules.Choose for every later slot of the
                // round, those of other trees included.
                forestryTaken.Add(forestrySpotPoint);
                ForestryAddPlanted(slot.Species.Kind);
                // The receipt keeps stump and sapling coordinates per placement; ForestryFinish
                // groups them with ForestryRules.PerTree for the per-tree counts in its log line.
                forestryReceipt.Add(new ForestryPlacement(slot.Tree.X, slot.Tree.Z, forestrySpotPoint.X, forestrySpotPoint.Z));
                CompanionDiagnostics.Record(body, "forestry",
                    "planted " + slot.Species.Sapling + " (" + slot.Species.Seed + ") at " + forestrySpotPoint
                    + ", " + F1(forestrySpotPoint.Flat(slot.Tree.Point)) + " m from the stump of the " + slot.Tree.Prefab
                    + "; " + forestryPlanted + " of " + forestrySlots.Count);

                forestryCursor++;
                forestryHaveSpot = false;
                forestryPlantPause = now + 0.9;
                forestryWalk.Reset();
                return true;

            case FarmPlaceState.Fault:
                // The placement threw: the round ends and its trees are forgotten.
                forestryLastEnd = "the placement faulted: " + result.Reason;
                CompanionDiagnostics.Record(body, "forestry", "planting " + slot.Species.Sapling + " FAULTED (" + result.Reason + "): the round ends and its trees are forgotten (CompanionFarm.cs marks the garden record only for a fault of its own journal, never for a forestry receipt)");
                forestrySession.Finish(ForestryEnd.Failed);
                ForestryFinish(now);
                return false;

            default:
                FarmRefusal why = result.Reason == FarmRefusal.None ? FarmRefusal.PlaceRefused : result.Reason;
                // A missing reason becomes PlaceRefused so the wait and keep rules get a concrete
                // value. forestryBusySince of 0 means no wait is running. Example with a wait of
                // 3: a refusal at now 10 sets it to 10 and returns, and the next ticks repeat the
                // placement from the same spot. At 12 it still waits, and the first refusal at or
                // after 13 falls through.
                double holdFor = ForestryRules.RefusalWait(why);
                // A refusal that may clear by itself is waited out for RefusalWait before the spot is given up.
                if (holdFor > 0 && (forestryBusySince <= 0 || now - forestryBusySince < holdFor))
                {
                    if (forestryBusySince <= 0) forestryBusySince = now;
                    return true;
                }

                forestryBusySince = 0;
                CompanionDiagnostics.Record(body, "forestry",
                    "the stock rules refused " + slot.Species.Sapling + " at " + forestrySpotPoint + ": " + why);
                // Checked before FarmRules.EndsOrder; the round ends through ForestryAbort with
                // the Resource interrupt, which ForestryFinish reads as its reason.
                if (ForestryRules.KeepsTrees(why))
                {
                    // The remembered trees outlive the round (ForestryFinish)
                    forestryLastEnd = "refused: " + why;
                    ForestryAbort(ForestryInterrupt.Resource, now);
                    return false;
                }

                // The round finishes as Failed, and in ForestryFinish that removes all of the
                // round's trees from the remembered list.
                if (FarmRules.EndsOrder(why))
                {
                    forestryLastEnd = "refused: " + why;
                    forestrySession.Finish(ForestryEnd.Failed);
                    ForestryFinish(now);
                    return false;
                }

                // Any other refusal costs only this spot.
                ForestrySpotLost(slot, why.ToString());
                return true;
        }
    }

    /// <summary>
    /// TryGetValue leaves n at 0 for a new reason, so the first count stores 1.
    /// </summary>
    private void ForestryCount(string reason)
    {
        forestryReasons.TryGetValue(reason, out int n);
        forestryReasons[reason] = n + 1;
    }

    /// <summary>
    /// The list keeps kinds in the order they were first planted for ForestryTexts.Done; the pair
    /// is replaced because a KeyValuePair's Value cannot be set.
    /// </summary>
    private void ForestryAddPlanted(TreeKind kind)
    {
        for (int i = 0; i < forestryByKind.Count; i++)
        {
            if (forestryByKind[i].Key != kind) continue;
            forestryByKind[i] = new KeyValuePair<TreeKind, int>(kind, forestryByKind[i].Value + 1);
            return;
        }

        forestryByKind.Add(new KeyValuePair<TreeKind, int>(kind, 1));
    }

    /// <summary>
    /// The ordinal sort gives a fixed order with upper case first, so "NoGround x2" comes before
    /// "not reached x1".
    /// </summary>
    private string ForestryReasons()
    {
        if (forestryReasons.Count == 0) return "none refused";

        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, int> pair in forestryReasons) parts.Add(pair.Key + " x" + pair.Value);
        parts.Sort(StringComparer.Ordinal);
        return string.Join(", ", parts);
    }

    // ---- the spots, and the remembered refusals of each one ---------------------------------
    // ForestryChoice is the three ends the loop has: a spot, "wait for now" and "none left for
    // this tree".
    private enum ForestryChoice { Chosen, Wait, None }

    /// <summary>
    /// Spots are built once per tree per round and cached in forestrySpots, and refused indices
    /// persist in forestryRefused for the round. skip starts as a copy, so passing refusals are
    /// skipped for this call only.
    /// </summary>
    private ForestryChoice ForestryChooseSpot(CompanionFarm farm, ForestrySlot slot, double now)
    {
        if (!forestrySpots.TryGetValue(slot.Tree, out List<ForestryPoint> spots))
        {
            spots = ForestryBuildSpots(slot.Tree);
            forestrySpots[slot.Tree] = spots;
        }

        if (!forestryRefused.TryGetValue(slot.Tree, out HashSet<int> refused))
        {
            refused = new HashSet<int>();
            forestryRefused[slot.Tree] = refused;
        }

        int tried = 0;
        HashSet<int> skip = new HashSet<int>(refused);
        for (;;)
        {
            // Choose is asked before the try limit, so running out of choosable indices gives None
            // even after probes. At most six indices are probed per call; a seventh candidate
            // returns Wait. Example: eight candidates that all refuse with retry give six probes
            // and Wait; next tick skip is rebuilt from refused and all eight are open again.
            int index = ForestryRules.Choose(spots, forestryTaken, skip);
            if (index < 0) return ForestryChoice.None;
            if (tried >= 6) return ForestryChoice.Wait;
            tried++;

            ForestryPoint point = spots[index];
            // A candidate whose ground can no longer be read is refused for this tree for the rest
            // of the round.
            if (!ForestryWorld.Ground(point.X, point.Z, out float groundY))
            {
                refused.Add(index);
                skip.Add(index);
                ForestryCount("NoGround");
                continue;
            }

            // The probe uses the ground height just read. A clean probe stores the index, the ring
            // point and the world point, and restarts the walk timer for this spot.
            FarmRefusal reason = farm.ProbeFree(slot.Def, new FarmPoint(point.X, groundY, point.Z), out bool retry);
            if (reason == FarmRefusal.None)
            {
                forestrySpotIndex = index;
                forestrySpotPoint = point;
                forestrySpotWorld = new Vector3(point.X, groundY, point.Z);
                forestryHaveSpot = true;
                forestryWalk.Reset();
                forestryStepStart = now;
                return ForestryChoice.Chosen;
            }

            skip.Add(index);
            if (retry) continue; // a passing refusal, not one to remember

            refused.Add(index);
            ForestryCount(reason.ToString());
        }
    }

    // The ring around one tree, each candidate's ground read once, the decision ForestryRules.Judge's.
    // Read once per tree: the trees do not move within a round.
    private List<ForestryPoint> ForestryBuildSpots(ForestryTree tree)
    {
        // Trees within 9.5 m and buildings within 17.5 m of the stump are read into the shared
        // forestryTreePoints and forestryBuildingPoints fields for the nearest-distance facts
        // below.
        Vector3 stump = new Vector3(tree.X, tree.Y, tree.Z);
        ForestryWorld.ReadTrees(stump, 9.5f, forestryTreePoints);
        ForestryWorld.ReadBuildings(stump, 17.5f, forestryBuildingPoints);
        // Without a base, HomeDistance is set to NaN below.
        bool haveBase = GatherLimitRuntime.TryBase(body, out Vector3 home);
        CompanionFarm farm = GetComponent<CompanionFarm>();

        List<ForestryPoint> spots = new List<ForestryPoint>();
        Dictionary<ForestrySpot, int> judged = new Dictionary<ForestrySpot, int>(); // what the ring was read as
        List<ForestryPoint> candidates = ForestryRules.Candidates(tree.X, tree.Z);
        foreach (ForestryPoint point in candidates)
        {
            ForestrySpotFacts facts = new ForestrySpotFacts
            {
                Ground = ForestryWorld.Ground(point.X, point.Z, out float groundY),
                FromStump = point.Flat(tree.Point)
            };
            Vector3 world = new Vector3(point.X, groundY, point.Z);
            // Water, cultivated and garden facts are read only where ground was found; otherwise
            // they keep their defaults.
            if (facts.Ground)
            {
                facts.Water = ForestryWorld.Water(world);
                facts.Cultivated = ForestryWorld.Cultivated(world);
                facts.InGarden = farm != null && farm.NearGardenPlot(world, 1.5f);
            }

            facts.NearestTree = ForestryWorld.Nearest(forestryTreePoints, point);
            facts.NearestBuilding = ForestryWorld.Nearest(forestryBuildingPoints, point);
            facts.HomeDistance = haveBase ? IdlePlanar(world, home) : float.NaN;

            ForestrySpot verdict = ForestryRules.Judge(facts, ForestrySettings.PlantRadius);
            // Tallies every verdict, passing ones included, for the log line below.
            judged.TryGetValue(verdict, out int n);
            judged[verdict] = n + 1;
            if (verdict == ForestrySpot.Ok) spots.Add(point);
        }

        // Only the failing verdicts are listed, each with its count, in ordinal order.
        List<string> why = new List<string>();
        foreach (KeyValuePair<ForestrySpot, int> pair in judged)
            if (pair.Key != ForestrySpot.Ok) why.Add(pair.Key + " x" + pair.Value);
        why.Sort(StringComparer.Ordinal);
        CompanionDiagnostics.Record(body, "forestry",
            "spots round the stump of the " + tree.Prefab + " at " + tree.Point + ": " + spots.Count + " of "
            + candidates.Count + " pass (" + forestryTreePoints.Count + " trees, "
            + forestryBuildingPoints.Count + " buildings read" + (why.Count > 0 ? "; refused: " + string.Join(", ", why) : "") + ")");
        return spots;
    }
}
public sealed partial class CompanionAI
{
    // Ending the round. ForestryFinish is the one place: stop walking unless handed over, note the
    // end, forget the round's trees, log and answer once, and reset the round's lists.
    private void ForestryAbort(ForestryInterrupt why, double now)
    {
        // A second abort, or one after the round ended, does nothing, since the session is no
        // longer active.
        if (!forestrySession.Active) return;
        forestrySession.Abort(why);
        ForestryFinish(now);
    }

    private void ForestryFinish(double now)
    {
        // Read before anything is cleared; seconds is measured from the session's start.
        ForestryEnd end = forestrySession.End;
        ForestryInterrupt reason = forestrySession.Interrupt;
        double seconds = now - forestrySession.StartedAt;
        // These four interrupts hand the companion to another task, so its movement is left
        // running and it is not sent back to its stay post.
        bool handOver = reason == ForestryInterrupt.Order || reason == ForestryInterrupt.ChooserJob
                        || reason == ForestryInterrupt.RoleChanged || reason == ForestryInterrupt.Disabled;
        if (!handOver)
        {
            StopMoving();
            moving = false;
        }

        // Gear is re-equipped only when at least one placement was tried, and only for a live
        // companion under local control.
        if (forestryTried > 0 && !body.IsDead() && body.CanControlLocally()) body.EquipAvailable();

        forestryState.NoteEnded(end, reason, forestryPlanted, forestryPicked, now);
        // A round that was not interrupted forgets its trees; an interrupted one drops only what
        // ForestryRules.DropPlanted counts as planted.
        if (end != ForestryEnd.Interrupted) foreach (ForestryTree tree in forestryRound) forestryTrees.Remove(tree);
        else ForestryRules.DropPlanted(forestryTrees, ForestrySettings.SaplingsPerTree);

        // Interrupts for which DropsList holds also clear every remembered tree, those from
        // earlier rounds included; the count goes into the log line.
        int forgotten = ForestryRules.DropsList(reason) ? forestryTrees.Count : 0;
        if (forgotten > 0) forestryTrees.Clear();

        // Built once, written to the log and kept in forestryLastLine for ForestryReport.
        string line = "round end: " + end + (reason != ForestryInterrupt.None ? " (" + reason + ")" : "")
                      + (forestryLastEnd.Length > 0 ? " [" + forestryLastEnd + "]" : "")
                      + (forgotten > 0 ? " [the commander went off: " + forgotten + " remembered tree(s) dropped]" : "")
                      + " after " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s; planted " + forestryPlanted + " of "
                      + forestrySlots.Count + " (per felled tree " + (forestryReceipt.Count > 0 ? string.Join("/", ForestryRules.PerTree(forestryReceipt)) : "-")
                      + "), picked up " + forestryPicked + " seed(s), " + forestryTrees.Count + " tree(s) still waiting"
                      + "; refusals: " + ForestryReasons() + "; rounds " + forestryState.Started + " (done " + forestryState.Done + ", interrupted "
                      + forestryState.Interrupted + ", failed " + forestryState.Failed + ")";
        CompanionDiagnostics.Record(body, "forestry", line);
        forestryLastLine = line;

        // The commander is told only when at least one sapling was planted.
        if (forestryPlanted > 0) ForestrySay(ForestryTexts.Done(forestryPlanted, forestryByKind, AutoText),
            "planted " + forestryPlanted);

        // forestryTrees is not reset here; it holds the felled trees still waiting for a later
        // round.
        forestrySlots.Clear();
        forestrySpots.Clear();
        forestryRefused.Clear();
        forestryTaken.Clear();
        forestryRound.Clear();
        forestryDrops.Clear();
        forestryHaveSpot = false;
        forestryTargetId = 0;
        // forestryLastEnd is cleared only after it went into the log line, so the next round
        // starts without it.
        forestryLastEnd = "";

        // A Danger interrupt also skips the walk back.
        if (body.Mode == CompanionMode.Stay && !handOver && reason != ForestryInterrupt.Danger) WalkBackToStayPost();
    }

    // ---- the text out, to the commander and to the log ---------------------------------------
    // body.Status carries the same line.
    private void ForestrySay(string text, string note)
    {
        // Empty text returns before the status changes. An exception from TellCommander is
        // swallowed, so the log entry is still written.
        if (text.Length == 0) return;
        body.Status = text;
        try { body.TellCommander(text); } catch (System.Exception) { }
        CompanionDiagnostics.Record(body, "forestry", "said (" + note + "): " + text);
    }

    // ---- what a talk or a test reads --------------------------------------------------------
    private string ForestryReport()
    {
        // Reads the game clock itself, so it does not depend on a tick's now.
        double now = Time.timeAsDouble;
        string phase = forestrySession.Active
            ? forestrySession.Phase + ", " + (now - forestrySession.StartedAt).ToString("0", CultureInfo.InvariantCulture) + " s, planted "
              + forestryPlanted + " of " + forestrySlots.Count + ", picked up " + forestryPicked
            : "nothing in flight";
        return "forestry: " + (ForestrySettings.Replant ? "on" : "off ([Forestry] Replant = false)") + ", "
               + forestryTrees.Count + " felled tree(s) waiting, gate " + forestryLastBlock
               + ", " + phase + ", rounds " + forestryState.Started + " (done " + forestryState.Done
               + ", interrupted " + forestryState.Interrupted + ", failed " + forestryState.Failed
               + "), planted " + forestryState.Planted + ", picked up " + forestryState.PickedUp
               + ", seed reserve " + ForestrySettings.SeedReserve + ", " + ForestrySettings.SaplingsPerTree
               + " per tree, radius " + ForestrySettings.PlantRadius.ToString("0", CultureInfo.InvariantCulture) + " m"
               + (forestryLastLine.Length > 0 ? "; last: " + forestryLastLine : "");
    }
}
public sealed partial class CompanionAI
{
    // ============================================================================================
    // the base's own errands
    // ============================================================================================

    // BringMeRuntime first, then the logistics module when that found nothing, then the stone
    // piles. Returns false when there is no errand, so Update goes on to its normal duties.
    private bool TryBaseErrands(float dt, SurvivalNeeds needs)
    {
        // Each source that is asked writes all four outputs. The logistics module is asked only
        // when BringMeRuntime reported nothing, and StonePileRuntime only when both did.
        bool active = BringMeRuntime.Drive(body, dt, needs, out Vector3 goal, out float reach, out string status, out bool walk);
        CompanionLogistics logistics = GetComponent<CompanionLogistics>();
        if (!active && logistics != null) active = logistics.Drive(dt, needs, out goal, out reach, out status, out walk);
        else if (!active)
        {
            // With no logistics module the outputs get neutral values: the current position, 1.5
            // m, no status and no walk.
            goal = transform.position;
            reach = 1.5f;
            status = "";
            walk = false;
        }

        if (!active) active = StonePileRuntime.Drive(body, GetComponent<CompanionHarvesting>(), dt, needs, out goal, out reach, out status, out walk);
        if (!active)
        {
            // NaN in x marks that no errand goal is held, so the next errand always counts as new.
            baseErrandLast = new Vector3(float.NaN, 0, 0);
            return false;
        }

        // A new goal starts its walk with a clean failure count.
        if (float.IsNaN(baseErrandLast.x) || Vector3.Distance(baseErrandLast, goal) > 0.5f)
        {
            // Example: a goal that moves 0.3 m keeps the failure count; one that moves 0.6 m
            // resets it.
            pathFailures = 0;
            retryDelay = 0;
            moving = recoveryActive = navigationFailureReported = false;
            baseErrandLast = goal;
        }

        // An empty status leaves the previous one standing.
        if (status.Length > 0) body.Status = status;
        if (walk)
        {
            float advance = dt;
            Vector3 target = goal;
            float range = reach;
            bool loading = true;
            // Go's sixth argument is true only while the goal is more than 3 m away.
            bool hasCarry = Vector3.Distance(transform.position, goal) > 3f;
            Go(advance, target, range, loading, null, hasCarry, GaitGoal.Task, false);
        }
        else StopMoving();

        // An errand that does not walk holds still but still returns true, so Update skips its
        // normal duties.
        return true;
    }
}
