namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Reasons attached to scouting decisions, from UnknownSource to Dangerous; UnknownSource has
    /// value zero and is therefore the default.
    /// </summary>
    public enum ScoutReason
    {
        UnknownSource,
        InvalidInput,
        HaveUsableSource,
        ReverifyStale,
        AttemptLimit,
        Cooldown,
        SourceTooFar,
        SourceBiomeNotSurveyable,
        NoUsableSource,
        NotInSurveyBiome,
        OwnerAway,
        AskedRecently,
        AllSectorsCovered,
        Dangerous
    }
}
