namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How one building material carries load: the support a grounded piece holds, the least
    /// support it needs to stand, and the share lost per step sideways and upwards.
    /// </summary>
    public struct StructureMaterialProperties
    {
        public float MaxSupport;
        public float MinSupport;
        public float HorizontalLoss;
        public float VerticalLoss;

        public StructureMaterialProperties(float maxSupport, float minSupport, float horizontalLoss, float verticalLoss)
        {
            MaxSupport = maxSupport;
            MinSupport = minSupport;
            HorizontalLoss = horizontalLoss;
            VerticalLoss = verticalLoss;
        }
    }
}
