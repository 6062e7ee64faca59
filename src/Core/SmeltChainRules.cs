/*
 * Maps each smelt reason a job or poll reports to a verdict for the run: replan from a fresh scan,
 * restart on a later turn, or block with a reason class and a text key. Classify is a single
 * switch that keeps no state, so the same reason always gets the same verdict. The text keys it
 * returns are entries of the smeltchain text catalog.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What a smelt reason means for the run: replan, restart or block, and the
    // operator line for a block.
    public readonly struct SmeltChainVerdict
    {
        public SmeltChainAction Action { get; }
        public CampaignBlock Block { get; }
        /// <summary>
        /// True when the block may clear without the operator changing anything. Missing or lost
        /// stations, an absent commander and an interrupting command are retryable. Unsupported
        /// machines, ward, roof, smoke, room and unverified results are not.
        /// </summary>
        public bool Retryable { get; }
        /// <summary>
        /// True only for the NeedHelp blocks (ward, roof, smoke, no room, overweight), where the
        /// operator has to act on the world before the run can continue.
        /// </summary>
        public bool Question { get; }
        /// <summary>
        /// Empty for Replan and Restart verdicts, since those show no block line; the constructor
        /// turns a null key into an empty string.
        /// </summary>
        public string TextKey { get; }

        public SmeltChainVerdict(SmeltChainAction action, CampaignBlock block,
            bool retryable, bool question, string textKey)
        {
            Action = action;
            Block = block;
            Retryable = retryable;
            Question = question;
            TextKey = textKey ?? "";
        }
    }

    public static class SmeltChainRules
    {
        /// <summary>
        /// Every reason listed in the switch has an explicit verdict. Only Replan and Restart
        /// verdicts carry CampaignBlock.None and no text.
        /// </summary>
        public static SmeltChainVerdict Classify(SmeltReason reason)
        {
            switch (reason)
            {
                // Another scan, another plan.
                case SmeltReason.Ok:
                case SmeltReason.NothingRequested:
                case SmeltReason.NoOre:
                case SmeltReason.ProtectedOre:
                case SmeltReason.NoFuel:
                case SmeltReason.ProtectedFuel:
                case SmeltReason.SmelterFull:
                case SmeltReason.FuelFull:
                case SmeltReason.Finished:
                case SmeltReason.Partial:
                case SmeltReason.NoJob:
                    // These reasons describe the current chests, machine or job rather than a
                    // fault, so a new scan and plan decide what happens next.
                    return new SmeltChainVerdict(SmeltChainAction.Replan, CampaignBlock.None, true, false, "");
                // Another turn is the retry, not a hard stop.
                case SmeltReason.SmelterNotOwned:
                case SmeltReason.TripBudget:
                case SmeltReason.TimeBudget:
                case SmeltReason.WaitBudget:
                case SmeltReason.ApproachStalled:
                case SmeltReason.CombatPriority:
                case SmeltReason.InventoryBusy:
                case SmeltReason.NotSaved:
                case SmeltReason.JournalHeld:
                case SmeltReason.Unreachable:
                case SmeltReason.Reloaded:
                    return new SmeltChainVerdict(SmeltChainAction.Restart, CampaignBlock.None, true, false, "");
                // The pair or the recipe says no, permanently for this kind.
                case SmeltReason.NotConvertible:
                case SmeltReason.SmelterUnsupported:
                    // Neither retryable nor a question: a conversion or machine kind that is not
                    // served stays refused, whatever the operator does nearby.
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.Unsupported, false, false, "smeltchain.block.unsupported");
                case SmeltReason.NoSmelter:
                case SmeltReason.SmelterLost:
                    // Retryable because the same machine may load or come back into reach; the
                    // text asks the commander to go to it.
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.MissingStation, true, false, "smeltchain.block.lost");
                case SmeltReason.SmelterForbidden:
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.NeedHelp, false, true, "smeltchain.block.ward");
                case SmeltReason.SmelterRoof:
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.NeedHelp, false, true, "smeltchain.block.roof");
                case SmeltReason.SmelterBlocked:
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.NeedHelp, false, true, "smeltchain.block.smoke");
                case SmeltReason.NoRoom:
                case SmeltReason.Overweight:
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.NeedHelp, false, true, "smeltchain.block.noroom");
                case SmeltReason.CommanderAway:
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.CommanderAway, true, false, "smeltchain.block.away");
                // Another command arrived, or the commander canceled.
                case SmeltReason.Command:
                case SmeltReason.Cancelled:
                    // A new command and a cancel share one verdict. Both report ExecutorBusy with
                    // the text that says finished products are kept.
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.ExecutorBusy, true, false, "smeltchain.block.command");
                case SmeltReason.LoadFailed:
                case SmeltReason.PickupFailed:
                case SmeltReason.OutputMissing:
                    // Load, pickup and missing-output failures mean the pack never confirmed the
                    // result, so nothing is credited and no retry is offered.
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.Unverified, false, false, "smeltchain.block.unverified");
                default:
                    // Any reason not listed above, including enum values added later, ends as a
                    // non-retryable Other block. It reuses the unverified text, so the operator
                    // sees the same line as at 409.
                    return new SmeltChainVerdict(SmeltChainAction.Block, CampaignBlock.Other, false, false, "smeltchain.block.unverified");
            }
        }
    }
}
