namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The commander as the companion sees him in a boss fight: whether he is there, where and how
    /// far, his health, and whether he is in danger or under attack. The default is absent.
    /// </summary>
    public struct BossCommander
    {
        public bool Present;
        public float X, Y, Z;
        public float Distance;
        public float HealthRatio;
        public bool InDanger;
        public bool Attacked;

        public CampaignPoint Point => Present ? new CampaignPoint(X, Y, Z) : CampaignPoint.Unknown;
    }
}
