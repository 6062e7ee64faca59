namespace Altarex.Valheim.LivingCompanion.Core
{
    // The defence choice with the stated reason and whether the fight keeps the distance.
    public readonly struct TacticsDefense
    {
        public DefenseChoice Choice { get; }
        public bool KeepDistance { get; }
        public string Reason { get; }

        public TacticsDefense(DefenseChoice choice, bool keepDistance, string reason)
        {
            Choice = choice;
            KeepDistance = keepDistance;
            // A null reason is stored as empty, so callers may test Length without a null check.
            Reason = reason ?? "";
        }
    }

    // Creature tactics advice applied to the defence: with complete data and both block and dodge safe,
    // an area or projectile attack turns a block into a dodge, and a physical single-target attack the
    // shield stops turns a dodge into a block. A ranged weapon in hand against an opponent that calls for
    // a ranged or distance approach keeps the distance.
    public static class CreatureTacticsDefenseAdvisor
    {
        // The defence order itself; only a block or dodge choice with block safe and dodge usable is
        // changed. The stated reason is empty when the order stays.
        public static DefenseChoice Advise(DefenseEvaluation eval, CreatureTacticsAdvice advice, out string reason)
        {
            reason = "";
            DefenseChoice choice = eval.Choice;
            if (advice == null || !advice.DataComplete) return choice;
            // Other choices, and any case where block is unsafe or dodge unusable, pass through
            // unchanged.
            if (!eval.BlockSafe || !eval.DodgeUsable || (choice != DefenseChoice.Block && choice != DefenseChoice.Dodge)) return choice;
            // Only a block is turned here. A dodge choice still goes on to the block check below.
            if (advice.HasAreaAttack || advice.HasProjectile)
            {
                if (choice == DefenseChoice.Block)
                {
                    reason = "tactics: area/projectile attack, dodge instead of block";
                    return DefenseChoice.Dodge;
                }
            }
            // The choice != Block test keeps the reason empty when the block already stands.
            if (advice.BlockCandidate && !advice.DodgeSuggested && choice != DefenseChoice.Block)
            {
                reason = "tactics: a physical single-target attack the shield stops, block instead of dodge";
                return DefenseChoice.Block;
            }
            return choice;
        }

        public static bool PreferDistance(CreatureTacticsAdvice advice, bool hasRangedWeapon)
        {
            return advice != null && advice.DataComplete && hasRangedWeapon
                   && (advice.Approach == CreatureTacticsApproach.Ranged
                       || advice.Approach == CreatureTacticsApproach.Distance);
        }

        // The full tactics influence on the defence with the stated reason: the defence order plus
        // the keep-distance call.
        public static TacticsDefense AdviseDefense(DefenseEvaluation eval, CreatureTacticsAdvice advice, bool hasRangedWeapon, bool allowReorder = true)
        {
            string reason = "";
            // allowReorder==false keeps the defence order of the evaluation.
            DefenseChoice choice = allowReorder ? Advise(eval, advice, out reason) : eval.Choice;
            bool keepDistance = PreferDistance(advice, hasRangedWeapon);
            // The keep-distance reason is appended after any reorder reason, joined by "; ".
            if (keepDistance)
                reason = (reason.Length == 0 ? "" : reason + "; ")
                         + "tactics: the opponent's reach exceeds the melee band and a ranged weapon is in hand, keep the distance";
            return new TacticsDefense(choice, keepDistance, reason);
        }
    }
}
