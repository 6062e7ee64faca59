/*
 * Carries the outcome of planning one fetch: a refusal reason, or the ordered legs with the item,
 * wanted, planned and stocked counts and a shortage value. Every field is set once through the
 * internal constructor and is read-only afterwards.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;

/// <summary>
/// Result of planning a fetch: the legs to walk, or why nothing was planned.
/// </summary>
public sealed class BringMePlan
{
    internal BringMePlan(
        BringMeRefusal refusal,
        IReadOnlyList<BringMeLeg> legs,
        string prefab,
        string name,
        int wanted,
        int planned,
        int inStock,
        BringMeShort shortage)
    {
        Refusal = refusal;
        Legs = legs;
        Prefab = prefab;
        Name = name;
        Wanted = wanted;
        Planned = planned;
        InStock = inStock;
        Short = shortage;
    }

    // ---- Properties --------------------------------------------------------
    public BringMeRefusal Refusal { get; }
    public IReadOnlyList<BringMeLeg> Legs { get; }
    public string Prefab { get; }
    public string Name { get; }
    public int Wanted { get; }
    public int Planned { get; }
    public int InStock { get; }
    public BringMeShort Short { get; }
    /// <summary>
    /// Ok needs both no refusal and at least one planned unit, so a plan with no refusal and
    /// nothing planned is not Ok.
    /// </summary>
    public bool Ok =>
        Refusal == BringMeRefusal.None
        && Planned > 0;
}
