/*
 * Pure yes/no gates for combat reactions: each method combines caller-supplied flags and
 * measurements into one decision with no shared state. Methods that take a time or distance answer
 * false for non-finite or negative values.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CombatReactionRules
    {
        public const int CloseColliderLimit = 48;
        public const int CloseCandidateLimit = 6;
        public const int CloseSightLimit = 4;
        public const float CloseRadius = 5f;
        public const float MaximumBlockSeconds = 1.25f;

        public static bool PreserveNativeAttackDuringWindup(bool closeObservedWindup, bool ownNativeInAttack, bool actualRetreatRequired)
        {
            return closeObservedWindup && ownNativeInAttack && !actualRetreatRequired;
        }

        public static bool NativeDodgeActorEligible(bool inAttack, bool busy, bool grounded, bool swimming, bool encumbered,
            bool staggering, bool knockedBack, bool minorAction, bool canMove)
        {
            return !inAttack && !busy && grounded && !swimming && !encumbered && !staggering && !knockedBack &&
                !minorAction && canMove;
        }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// A chain follows on only while the attack runs or within 0.2 s of it: 0.15 s passes,
        /// while 0.25 s passes only when inAttack is true.
        /// </summary>
        public static bool CanContinueNativeChain(bool primaryMelee, bool sameWeapon, bool actualNativeWindow,
            bool inAttack, float timeSinceAttack)
        {
            return primaryMelee && sameWeapon && actualNativeWindow && Finite(timeSinceAttack) && timeSinceAttack >= 0f &&
                (inAttack || timeSinceAttack <= 0.2f);
        }
        /// <summary>
        /// Elapsed time must be below 1.25 s: 1.2 passes, 1.25 does not.
        /// </summary>
        public static bool CanHoldObservedBlock(bool visibleActiveAttack, float elapsed)
        {
            return visibleActiveAttack && Finite(elapsed) && elapsed >= 0f && elapsed < MaximumBlockSeconds;
        }
        /// <summary>
        /// The distance bound is inclusive, so exactly 5 passes.
        /// </summary>
        public static bool CanInspectCloseAttack(bool activeAttack, bool confirmedThreat, float distance)
        {
            return activeAttack && confirmedThreat && Finite(distance) && distance >= 0f && distance <= CloseRadius;
        }
    }
}
