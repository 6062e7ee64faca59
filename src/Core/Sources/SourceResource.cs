namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What a remembered source yields. Stored as a byte; None is no resource and the ten after it are the valid ones (ResourceSourceRules.ValidResource).</summary>
    public enum SourceResource : byte
    {
        None = 0,
        Wood,
        Stone,
        Flint,
        CopperOre,
        TinOre,
        IronScrap,
        SilverOre,
        Obsidian,
        Coal,
        OtherOre
    }
}
