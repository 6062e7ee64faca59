namespace Altarex.Valheim.LivingCompanion.Core;

// The names work orders used before the source knowledge base (v0.3.4/0.3.5),
// topsoil say included. Kept only to read old orders; every new
// goal names a source.
public static class NativeLegacyRoutes
{
    /// <summary>
    /// Unknown names return false with both outputs left at None. The Gather names also return true
    /// with the skill at None, because gathering needs no tool.
    /// </summary>
    public static bool TryRoute(string name, out NativeResourceRoute route,
        out NativeToolSkill skill)
    {
        route = NativeResourceRoute.None;
        skill = NativeToolSkill.None;
        switch (name)
        {
            case "Wood":
                route = NativeResourceRoute.Harvest;
                skill = NativeToolSkill.Axes;
                return true;
            case "CopperOre":
            case "IronScrap":
                route = NativeResourceRoute.Harvest;
                skill = NativeToolSkill.Pickaxes;
                return true;
            case "Ooze":
            case "Raspberry":
            case "Dandelion":
            case "Stone":
            case "Flint":
                // Gathered items take no tool, so the skill stays None for this whole group.
                route = NativeResourceRoute.Gather;
                return true;
            default:
                return false;
        }
    }
}
