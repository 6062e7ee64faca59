namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether a hanging sack is a node the companion may harvest.</summary>
public static class HangingSackRules
{
    /// <summary>
    /// Whether companions may open sacks at all. Off: sack nodes are kept out
    /// of companion swings.
    /// </summary>
    public static readonly bool CompanionOpensSacks = false;

    /// <summary>Whether a node's output is the sack's item.</summary>
    public static bool IsSackItem(string output)
        => string.Equals(output, "Guck", System.StringComparison.Ordinal);

    /// <summary>A sack output is admitted only while companions may open sacks.</summary>
    public static bool AdmitsOutput(string output)
        => CompanionOpensSacks && IsSackItem(output);

    /// <summary>The full gate: an admitted output, chop damage that hurts, and no mineral deposit.</summary>
    public static bool Admits(string output, NativeDamageMod chop, NativeDamageMod pickaxe,
        bool otherWeaponDamageHurts)
        => AdmitsOutput(output)
           && NativeToolGate.Hurts(chop)
           && !NativeDepositRules.IsMineralDeposit(pickaxe, chop, otherWeaponDamageHurts);
}
