namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Stateless: the result depends only on the two flags passed in, so repeated calls agree.
    /// </summary>
    public static class AutoWorkConfigMigration
    {
        // Applies only while neither the marker nor the work chooser is set.
        public static bool Decide(bool markerApplied, bool workChooser) => !markerApplied && !workChooser;
    }
}
