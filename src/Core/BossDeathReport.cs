namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A boss death the world saw: which body, where and when it fell, and the global key it set.</summary>
    public struct BossDeathReport
    {
        public int Id;
        public string Prefab;
        public float X;
        public float Y;
        public float Z;
        public double At;
        public string DefeatKey;

        public CampaignPoint Point => new CampaignPoint(X, Y, Z);
    }
}
