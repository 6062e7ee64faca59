/*
 * Read-only snapshot of weight, health loss, stamina cost and a trust flag. Cost weighs health
 * loss three times: a loss of 2 plus 30 of 100 stamina gives 6.3.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct MemoryView
{
    public MemoryView(float weight, float hpLoss, float spCost, bool trusted)
    {
        Weight = weight;
        HpLoss = hpLoss;
        SpCost = spCost;
        Trusted = trusted;
    }

    public float Weight { get; }
    public float HpLoss { get; }
    public float SpCost { get; }
    public bool Trusted { get; }

    public float Cost(float maxStamina) =>
        HpLoss * 3f + (maxStamina > 0f ? SpCost / maxStamina : 0f);
}
