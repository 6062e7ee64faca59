namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A portal order, already parsed: build one here, build the way home, answer the
    /// question about the twin at the base, or take one down.</summary>
    public enum PortalBuildMode
    {
        None,
        BuildHere,
        BuildHome,
        HomeYes,
        HomeNo,
        Dismantle
    }
}
