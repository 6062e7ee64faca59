using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Adjusts one tick's defensive choice by actual evidence. Memory only ever swaps Block and
    // Dodge, and only when both are acceptable to the formula and both records are trusted.
    // The hysteresis keeps near-ties from flickering the selection. Otherwise the formula's own
    // choice is kept, with the reason named.
    public readonly struct DefenseAdvice
    {
        public DefenseChoice Choice { get; }
        public bool Changed { get; }
        public string Reason { get; }
        public DefenseAdvice(DefenseChoice choice, bool changed, string reason)
        {
            Choice = choice;
            Changed = changed;
            Reason = reason;
        }
    }

    public static class CombatMemoryAdvisor
    {
        /// <summary>
        /// This is the margin in Cost units. Block 0.30 against dodge 0.45 picks Block, but against
        /// dodge 0.38 it keeps the formula's choice.
        /// </summary>
        public const float SwitchAdvantage = 0.10f;

        public static DefenseAdvice Advise(DefenseEvaluation eval, MemoryView block, bool haveBlock, MemoryView dodge, bool haveDodge, float maxStamina)
        {
            DefenseChoice chosen = eval.Choice;
            // Memory only arbitrates when both defenses are acceptable and the formula already
            // picked one of them.
            if (!eval.BlockSafe || !eval.DodgeUsable || (chosen != DefenseChoice.Block && chosen != DefenseChoice.Dodge))
            {
                return new DefenseAdvice(chosen, false, "no memory advice: formula has no pair of acceptable defenses");
            }
            if (!haveBlock || !haveDodge || !block.Trusted || !dodge.Trusted)
            {
                return new DefenseAdvice(chosen, false, "no memory advice: records not trusted yet");
            }
            float blockCost = block.Cost(maxStamina);
            float dodgeCost = dodge.Cost(maxStamina);
            // A NaN cost would make both comparisons below false, silently keeping the choice, so
            // it is reported as invalid instead.
            if (!CombatMath.Finite(blockCost) || !CombatMath.Finite(dodgeCost))
            {
                return new DefenseAdvice(chosen, false, "no memory advice: invalid record");
            }
            // Costs within SwitchAdvantage of each other keep the formula's choice, which stops
            // near-ties from flickering.
            DefenseChoice preferred = blockCost + SwitchAdvantage < dodgeCost ? DefenseChoice.Block
                : (dodgeCost + SwitchAdvantage < blockCost ? DefenseChoice.Dodge : chosen);
            return preferred == chosen
                ? new DefenseAdvice(chosen, false, "memory agrees with the formula (block cost " + blockCost.ToString("0.00", CultureInfo.InvariantCulture) + ", dodge cost " + dodgeCost.ToString("0.00", CultureInfo.InvariantCulture) + ")")
                : new DefenseAdvice(preferred, true, "memory prefers " + preferred + " (block cost " + blockCost.ToString("0.00", CultureInfo.InvariantCulture) + ", dodge cost " + dodgeCost.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }
    }
}
