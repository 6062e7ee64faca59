namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the builder does about the line of sight to a part.</summary>
public enum BuildingSightVerdict
{
    Proceed,
    Walk,
    ChooseAnother,
    Refuse,
}
