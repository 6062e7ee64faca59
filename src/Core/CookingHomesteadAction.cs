namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The next thing the homestead cooking and brewing work asks the body to do; None when nothing.</summary>
    public enum CookingHomesteadAction
    {
        None,
        ObserveStation,
        RecheckStation,
        ApproachStation,
        ApproachFire,
        WaitForFire,
        WaitForRoof,
        FetchFuel,
        RefuelNow,
        MeasureInput,
        BeginCook,
        BeginBrew,
        ServiceCookingExecutor,
        ServiceBrewingExecutor,
        Publish,
        ReturnHome,
    }
}
