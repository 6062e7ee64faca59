/*
 * Maps game interaction concepts to int enums: damage modifiers, danger, harvest modes, resource
 * routes, source kinds and tool skills. NativeSourceKind starts at 1, so a default value matches
 * none of its kinds.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum NativeDamageMod
    {
        Normal = 0,
        Resistant = 1,
        Weak = 2,
        Immune = 3,
        Ignore = 4,
        VeryResistant = 5,
        VeryWeak = 6,
        SlightlyResistant = 7,
        SlightlyWeak = 8,
    }

    public enum NativeDanger
    {
        None = 0,
        Aggravates = 1,
    }

    public enum NativeHarvestMode
    {
        None = 0,
        Pick = 1,
        ToolHit = 2,
        Fell = 3,
        // The legacy routes' names for the same modes.
        ChopWood = Fell,
        Mine = ToolHit,
        CollectPlant = Pick,
    }

    public enum NativeResourceRoute
    {
        None = 0,
        Gather = 1,
        Harvest = 2,
    }

    public enum NativeSourceKind
    {
        Pickable = 1,
        MineRock = 2,
        MineRock5 = 3,
        Tree = 4,
        TreeLog = 5,
        Destructible = 6,
        TreeStump = 7,
    }

    public enum NativeToolSkill
    {
        None = 0,
        Axes = 1,
        Pickaxes = 2,
    }
}
