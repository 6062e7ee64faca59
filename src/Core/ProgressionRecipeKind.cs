namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How a progression recipe is made: at a crafting station or in a smelter.</summary>
    public enum ProgressionRecipeKind { Craft, Smelt }
}
