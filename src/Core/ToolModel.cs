/*
 * Declares tool kinds and the verdicts for fetching or replacing a tool, each as a byte enum.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ToolFetchVerdict : byte
    {
        HaveTool,
        Fetch,
        FarFromHome,
        NoBase,
        NoToolInChests,
    }

    public enum ToolKind : byte
    {
        None,
        Axe,
        Pickaxe,
    }

    public enum ToolReplacementState : byte
    {
        Ready,
        OtherTool,
        NoRecipe,
        StationNotReady,
        MissingMaterials,
        NeedsFetch,
    }

    /// <summary>
    /// FirstCraft aliases Craft at 0, so both names are the default verdict.
    /// </summary>
    public enum ToolReplacementVerdict : byte
    {
        Craft,
        FirstCraft = Craft,
        Blocked,
        NoBasicTool,
        Fetch,
    }
}
