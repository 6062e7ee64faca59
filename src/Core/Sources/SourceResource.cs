namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Resource a source yields; None is zero, and OtherOre is the last member.
    /// </summary>
    public enum SourceResource
    {
        None,
        Wood,
        Stone,
        Flint,
        CopperOre,
        TinOre,
        IronScrap,
        SilverOre,
        Coal,
        Obsidian,
        OtherOre
    }
}
