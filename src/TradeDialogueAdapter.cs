using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Thin chat entry: recognized trade wording goes to the companion's trade component.
    internal static class TradeDialogueAdapter
    {
        internal static bool TryHandle(string text, CompanionHumanoid body, out string answer)
        {
            answer = "";
            TradeCommand trade;
            // Tried in order: direct command, then shopping plan, then trade-like wording that
            // only earns the invalid reply.
            if (!TradeCommandParser.TryParse(text, out trade))
            {
                // Not a direct trade command: a shopping plan may still be answered by the planner.
                if (TradePlanDialogue.TryAnswer(text, body, out answer))
                {
                    return true;
                }
                if (!TradeCommandParser.LooksLikeTrade(text))
                {
                    // Returning false leaves the text to other chat handlers.
                    return false;
                }
                answer = CompanionTrade.Text("trade.invalid");
                return true;
            }
            CompanionTrade service = body.GetComponent<CompanionTrade>();
            // A missing trade component, or a null reply from Handle, gives the disabled line.
            answer = service?.Handle(Player.m_localPlayer, trade) ?? CompanionTrade.Text("trade.disabled");
            return true;
        }
    }
}
