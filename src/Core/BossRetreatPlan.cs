namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where a retreat from a boss goes: its kind, the point to reach and the unit direction
    /// towards it, whether the way had to be shortened, the summon that blocks the straight way
    /// (0 for none), and why the rules chose it.
    /// </summary>
    public struct BossRetreatPlan
    {
        public BossRetreatKind Kind;
        public CampaignPoint Target;
        public float DirX;
        public float DirZ;
        public bool Shortened;
        public int BlockerId;
        public string Why;
    }
}
