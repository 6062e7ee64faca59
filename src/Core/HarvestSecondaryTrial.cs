/*
 * Declares the int-backed swing kind, swing reason and trial verdict for a secondary harvest
 * swing. Each has a zero member: Primary, Default and Allowed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HarvestSwingKind
    {
        Primary = 0,
        Secondary = 1,
    }

    public enum HarvestSwingWhy
    {
        Default = 0,
        PrimaryCannotReach = 1,
        PrimaryFutile = 2,
        Remembered = 3,
        SecondaryUnavailable = 4,
        PrimaryDeniedSecondaryClear = 5,
        TooTired = 6,
    }

    public enum HarvestTrialVerdict
    {
        Allowed = 0,
        NotDenied = 1,
        NotInReach = 2,
        BudgetSpent = 3,
        ProtectedObstacle = 4,
        NoResultYet = 5,
    }
}
