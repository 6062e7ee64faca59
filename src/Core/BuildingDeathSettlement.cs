/*
 * At death, settles each build part left Prepared or Paid against the world. A part that was never
 * paid goes back to Planned. A part goes to Placed when exactly one marked piece is found and
 * verifies. Any other open part stays as it was. The row-level Settle classifies detached
 * PassiveBuildPart copies. The BuildingPlan and StationJournal overloads copy their parts into two
 * row lists, classify one list, apply the Unpaid and Placed results to the live parts with a
 * journal entry, and then call the save callback. If the save fails or throws, every part and the
 * journal are restored from the untouched copy and NotSaved is returned.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One row of the death settlement: its status, the step taken and the hashes that decide recovery.
    public sealed class PassiveBuildPart
    {
        /// <summary>
        /// Copied in from the live part, and rewritten to Planned or Placed only by the row-level
        /// Settle.
        /// </summary>
        public BuildingPartStatus Status;
        /// <summary>
        /// Output of the row-level Settle, which the overloads read to decide what to apply: None
        /// for closed rows, Kept, Unpaid or Placed for open ones.
        /// </summary>
        public PassiveBuildStep Step;
        /// <summary>
        /// Before and After are the inventory hashes handed to BuildingRecovery.Decide; null is
        /// passed on as an empty string.
        /// </summary>
        public string Before = "";
        public string After = "";
        /// <summary>
        /// Filled by Settle only when a single marked piece has been verified.
        /// </summary>
        public string ObjectId = "";
    }

    public static class BuildingDeathSettlement
    {
        /// <summary>
        /// Only these two statuses count as unresolved; every Settle leaves Planned, Placed and any
        /// other status alone.
        /// </summary>
        public static bool Open(BuildingPartStatus status)
        {
            return status == BuildingPartStatus.Prepared || status == BuildingPartStatus.Paid;
        }

        // Pure fail-closed classification.
        public static bool Settle(IList<PassiveBuildPart> parts, IPassiveBuildWorld world)
        {
            // Reports unsafe without touching any row.
            if (parts == null || world == null) return false;
            bool unsafeRow = false;
            // The inventory hash is fetched lazily, at the first observable open row, and shared
            // by all later rows, so a list with no open rows never asks the world for it.
            string inventory = null;
            for (int index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                // A null row makes the whole result false, but the loop goes on so later rows
                // still get their Step.
                if (part == null) { unsafeRow = true; continue; }
                // Reset first, so a closed row always ends with None and the overloads skip it.
                part.Step = PassiveBuildStep.None;
                if (!Open(part.Status)) continue;
                // Default for an open row; only the Unpaid and Placed branches below replace it,
                // and a row still Kept reaches the unsafe mark after the try.
                part.Step = PassiveBuildStep.Kept;
                string objectId = "";
                try
                {
                    // The world cannot see this row's site, so it stays Kept and the result
                    // becomes false.
                    if (!world.Observable(index)) { unsafeRow = true; continue; }
                    int markerCount = world.CountMarkedPieces(index, out objectId);
                    if (inventory == null) inventory = world.InventoryHash();
                    var decision = BuildingRecovery.Decide(
                        part.Status, part.Before ?? "", part.After ?? "", inventory ?? "", markerCount);
                    if (decision == BuildingRecoveryDecision.RetryUnpaid)
                    {
                        // Planned exactly as carrying/placing ends: unpaid and unmarked repeats.
                        part.Status = BuildingPartStatus.Planned;
                        part.Before = "";
                        part.After = "";
                        part.Step = PassiveBuildStep.Unpaid;
                        continue;
                    }
                    // Zero or two or more markers, an empty id, or a failed VerifyPiece all leave
                    // the row Kept and mark the result unsafe.
                    if (decision == BuildingRecoveryDecision.VerifyExisting && markerCount == 1 &&
                        !string.IsNullOrEmpty(objectId) && world.VerifyPiece(index, objectId))
                    {
                        part.Status = BuildingPartStatus.Placed;
                        part.ObjectId = objectId;
                        part.Step = PassiveBuildStep.Placed;
                        continue;
                    }
                }
                catch (Exception) { }
                // Reached by every open row that was neither reset as Unpaid nor confirmed as
                // Placed, including rows whose world calls threw.
                unsafeRow = true;
            }
            // True only when no row was null and every open row became Unpaid or Placed.
            return !unsafeRow;
        }

        /// <summary>
        /// Pre-sizes a row list to the number of parts.
        /// </summary>
        static List<PassiveBuildPart> Rows(int count) { return new List<PassiveBuildPart>(count); }

        public static PassiveBuildOutcome Settle(
            BuildingPlan plan, IPassiveBuildWorld world, Func<bool> save)
        {
            // Null inputs report Open without calling the world or the save callback.
            if (plan == null || world == null || save == null) return PassiveBuildOutcome.Open;
            // Nothing is open, so the world is not consulted and nothing is saved.
            if (!plan.Parts.Exists(PartOpen)) return PassiveBuildOutcome.Settled;
            // original is kept untouched for rollback, while step is the working copy that Settle
            // rewrites; both are built from the same values in plan.Parts order.
            var original = Rows(plan.Parts.Count);
            var step = Rows(plan.Parts.Count);
            var oldLog = new List<string>(plan.Journal);
            foreach (var part in plan.Parts)
            {
                original.Add(new PassiveBuildPart { Status = part.Status, Before = part.BeforeInventoryHash,
                    After = part.AfterInventoryHash, ObjectId = part.ObjectId });
                step.Add(new PassiveBuildPart { Status = part.Status, Before = part.BeforeInventoryHash,
                    After = part.AfterInventoryHash, ObjectId = part.ObjectId });
            }
            // The bool result is ignored; the final Open or Settled answer is recomputed from the
            // live parts at the end, so rows left Kept keep the plan Open.
            Settle(step, world);
            bool changed = false;
            // Example: parts Placed, Prepared (RetryUnpaid), Paid with two markers give steps
            // None, Unpaid, Kept. Only part 1 turns Planned, save runs, and the outcome is Open
            // because part 2 is still Paid.
            for (int index = 0; index < step.Count; index++)
            {
                var row = step[index];
                var part = plan.Parts[index];
                if (row.Step == PassiveBuildStep.Unpaid)
                {
                    part.Status = BuildingPartStatus.Planned;
                    part.BeforeInventoryHash = "";
                    part.AfterInventoryHash = "";
                    plan.Record("unpaid prepared intent settled at death " + plan.OperationId(index));
                    changed = true;
                }
                else if (row.Step == PassiveBuildStep.Placed)
                {
                    part.Status = BuildingPartStatus.Placed;
                    part.ObjectId = row.ObjectId;
                    plan.Record("existing paid part settled at death " + plan.OperationId(index));
                    changed = true;
                }
            }
            // A pass that resolved nothing never calls save.
            if (changed)
            {
                bool saved;
                // A throwing save counts the same as one that returned false.
                try { saved = save(); } catch (Exception) { saved = false; }
                if (!saved)
                {
                    // Rollback restores all four fields of every part, closed ones included, and
                    // the journal is then replaced by the copy taken before any Record call.
                    for (int index = 0; index < original.Count; index++)
                    {
                        var part = plan.Parts[index];
                        part.Status = original[index].Status;
                        part.BeforeInventoryHash = original[index].Before;
                        part.AfterInventoryHash = original[index].After;
                        part.ObjectId = original[index].ObjectId;
                    }
                    plan.Journal.Clear();
                    plan.Journal.AddRange(oldLog);
                    return PassiveBuildOutcome.NotSaved;
                }
            }
            // Open while any part is still Prepared or Paid.
            return plan.Parts.Exists(PartOpen) ? PassiveBuildOutcome.Open : PassiveBuildOutcome.Settled;
        }

        /// <summary>
        /// Same flow as the BuildingPlan overload, applied to a StationJournal's parts and its Log.
        /// </summary>
        public static PassiveBuildOutcome Settle(
            StationJournal journal, IPassiveBuildWorld world, Func<bool> save)
        {
            if (journal == null || world == null || save == null) return PassiveBuildOutcome.Open;
            if (!journal.Parts.Exists(StationPartOpen)) return PassiveBuildOutcome.Settled;
            var original = Rows(journal.Parts.Count);
            var step = Rows(journal.Parts.Count);
            var oldLog = new List<string>(journal.Log);
            foreach (var part in journal.Parts)
            {
                original.Add(new PassiveBuildPart { Status = part.Status, Before = part.BeforeInventoryHash,
                    After = part.AfterInventoryHash, ObjectId = part.ObjectId });
                step.Add(new PassiveBuildPart { Status = part.Status, Before = part.BeforeInventoryHash,
                    After = part.AfterInventoryHash, ObjectId = part.ObjectId });
            }
            // Result ignored here too; the return value is recomputed from journal.Parts below.
            Settle(step, world);
            bool changed = false;
            for (int index = 0; index < step.Count; index++)
            {
                var row = step[index];
                var part = journal.Parts[index];
                if (row.Step == PassiveBuildStep.Unpaid)
                {
                    part.Status = BuildingPartStatus.Planned;
                    part.BeforeInventoryHash = "";
                    part.AfterInventoryHash = "";
                    journal.Record("unpaid intent settled at death " + journal.OperationId(index));
                    changed = true;
                }
                else if (row.Step == PassiveBuildStep.Placed)
                {
                    part.Status = BuildingPartStatus.Placed;
                    part.ObjectId = row.ObjectId;
                    journal.Record("existing paid piece settled at death " + journal.OperationId(index));
                    changed = true;
                }
            }
            if (changed)
            {
                bool saved;
                try { saved = save(); } catch (Exception) { saved = false; }
                if (!saved)
                {
                    for (int index = 0; index < original.Count; index++)
                    {
                        var part = journal.Parts[index];
                        part.Status = original[index].Status;
                        part.BeforeInventoryHash = original[index].Before;
                        part.AfterInventoryHash = original[index].After;
                        part.ObjectId = original[index].ObjectId;
                    }
                    journal.Log.Clear();
                    journal.Log.AddRange(oldLog);
                    return PassiveBuildOutcome.NotSaved;
                }
            }
            return journal.Parts.Exists(StationPartOpen) ? PassiveBuildOutcome.Open : PassiveBuildOutcome.Settled;
        }

        /// <summary>
        /// Predicates for List.Exists, so both overloads use the same open test as the row-level
        /// Settle.
        /// </summary>
        static bool PartOpen(BuildingPart part) { return Open(part.Status); }
        static bool StationPartOpen(StationJournalPart part) { return Open(part.Status); }
    }
}
