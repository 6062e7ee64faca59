namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure shapes and invariants for native-deposit work: the catalog's output
    /// admission, the mineral-deposit requirement check, and the chain's
    /// maximum-tier rule. Unity-independent for headless verification.
    /// </summary>
    public static class NativeDepositRules
    {
        /// <summary>
        /// Admission to the container catalog: a deposit with a non-empty output
        /// that is not "Wood".
        /// </summary>
        public static bool AdmitsOutput(string output)
        {
            // An ordinal, case-sensitive match, so only exactly "Wood" is refused. Null and "" are
            // refused too.
            return !string.IsNullOrEmpty(output) && output != "Wood";
        }

        /// <summary>
        /// A mineral deposit by requirement shape alone: the pickaxe damages it,
        /// the chop does not, and no other weapon type damages it.
        /// </summary>
        public static bool IsMineralDeposit(
            NativeDamageMod pickaxe,
            NativeDamageMod chop,
            bool otherWeaponDamageHurts)
        {
            // All three must hold, so a source that both chop and pickaxe damage is not a mineral
            // deposit.
            return NativeToolGate.Hurts(pickaxe) && !NativeToolGate.Hurts(chop) && !otherWeaponDamageHurts;
        }

        /// <summary>
        /// A shell that spawns another container carries the MAXIMUM tier of its
        /// own requirement and the spawned container's.
        /// </summary>
        public static int ChainTier(int shellTier, int spawnedTier)
        {
            // Example: shell 2 and spawned 3 give 3. Check each side with ValidTier first, because
            // a large rejected value would win the maximum.
            return shellTier > spawnedTier ? shellTier : spawnedTier;
        }

        /// <summary>
        /// A real tool tier lies within 0..16; anything else is a rejected parse
        /// and must never poison the shell maximum.
        /// </summary>
        public static bool ValidTier(int tier)
        {
            // Both ends are inclusive: 0 and 16 pass, while -1 and 17 fail.
            return tier >= 0 && tier <= 16;
        }
    }
}
