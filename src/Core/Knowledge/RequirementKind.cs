namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum RequirementKind
    {
        None,
        DoorKey,
        Tool,
        BuildTool,
        Item,
        Fuel,
        Offering,
        StationExtension,
        Station,
        Build,
        GlobalKey,
        Location,
        Currency,
        Ingredient
    }
}
