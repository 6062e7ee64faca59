namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Which food goes to which animal, and where it comes from.</summary>
public sealed class HandFeedAssignment
{
    /// <summary>UID of the animal.</summary>
    public long Animal { get; }
    /// <summary>HusbandrySpecies.</summary>
    public HusbandrySpecies Species { get; }
    /// <summary>Food.</summary>
    public string Food { get; }
    /// <summary>The food is taken from a chest.</summary>
    public bool FromChest { get; }

    /// <summary>Begins an assignment.</summary>
    public HandFeedAssignment(long animal, HusbandrySpecies species, string food, bool fromChest)
        => (Animal, Species, Food, FromChest) = (animal, species, food, fromChest);
}
