namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why an errand brings fewer units than were asked for.</summary>
public enum BringMeShort
{
    None,
    Stock,
    Capacity,
}
