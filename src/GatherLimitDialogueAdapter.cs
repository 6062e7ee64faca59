/*
 * Connects dialogue intents to gather limits. NoteOrder passes a handler's result through
 * unchanged, recording whether an accepted order named an amount. Set stores or lifts a limit, and
 * Answer reports counted stock against it.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Gather limits by voice: "no more than 200 wood" sets a limit (0 lifts it), "how much wood do
    /// we have" answers with the counted stock and the limit, and an accepted gathering order is
    /// noted so one that names its amount gathers past the limit.
    /// </summary>
    internal static class GatherLimitDialogueAdapter
    {
        internal static DialogueExecutionResult NoteOrder(CompanionHumanoid body, DialogueIntent intent, DialogueExecutionResult result)
        {
            // Only a successful order is noted, so a rejected order never changes the
            // explicit-amount state.
            if (result.Success && body != null) GatherLimitRuntime.NoteOrder(body, intent.ExplicitAmount);
            return result;
        }

        internal static DialogueExecutionResult Set(CompanionHumanoid body, DialogueIntent intent)
        {
            // A keep-stock phrase packed into Resource goes to its own adapter before any limit
            // parsing.
            if (KeepStockPhraseParser.TryUnpack(intent.Resource, out string action, out string phrase))
                return KeepStockAdapter.Order(body, intent, action, phrase);
            string key = GatherLimitTable.Canonical(intent.Resource ?? "");
            int limit = intent.Amount;
            // The range is 0 to MaximumLimit. TrySetLimit also fails when the table would not
            // change, such as for an invalid key or a full table.
            if (!GatherLimitItems.ValidKey(key) || limit < 0 || limit > GatherLimitTable.MaximumLimit
                || !GatherLimitSettings.TrySetLimit(key, limit))
                return DialogueExecutionResult.Rejected(GatherLimitRuntime.T("gather.limit.badvalue", GatherLimitTable.MaximumLimit));
            string name = GatherLimitRuntime.Name(key);
            // A limit of 0 lifts the limit, so "no more than 0 wood" answers with the cleared
            // text.
            return DialogueExecutionResult.Accepted(limit == 0
                ? GatherLimitRuntime.T("gather.limit.cleared", name)
                : GatherLimitRuntime.T("gather.limit.set", name, limit));
        }

        internal static string Answer(CompanionHumanoid body, DialogueIntent intent)
        {
            string key = GatherLimitTable.Canonical(intent.Resource ?? "");
            GatherStock stock = GatherLimitRuntime.ReadStock(body, GatherLimitItems.PrefabsOf(key), out bool ok);
            int limit = GatherLimitSettings.Table.LimitOf(key);
            string limitLine = limit > 0
                ? GatherLimitRuntime.T("gather.limit.ask.limit", limit)
                : GatherLimitRuntime.T("gather.limit.ask.nolimit");
            // Without a base only the pack was counted, so the no-base note replaces the
            // unknown-chests note. That note carries its own leading space.
            string tail = !ok ? GatherLimitRuntime.T("gather.limit.ask.nobase")
                : stock.HasUnknown ? " " + GatherLimitRuntime.T("gather.limit.ask.unknown", stock.ChestsUnknown) : "";
            return GatherLimitRuntime.T("gather.limit.ask", GatherLimitRuntime.Name(key), stock.Carry, stock.InChests, stock.Total, limitLine, tail);
        }
    }
}
