namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The mead rules' answer: whether to drink, which kind, the strongest first or not, and why.</summary>
    public struct BossMeadDecision
    {
        public bool Drink;
        public BossMeadKind Kind;
        public bool StrongFirst;
        public string Why;

        public static BossMeadDecision No(string why) => new BossMeadDecision { Drink = false, Why = why };
    }
}
