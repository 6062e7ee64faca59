namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a passenger that fell overboard reports while getting back. ToHull is the start of the
    /// swim back to the hull, so it shares Swim's value and Swim's line.
    /// </summary>
    public enum OverboardStatus : byte
    {
        Swim = 0,
        Climb,
        Shore,
        Recovered,
        Assist,
        ToHull = Swim
    }
}
