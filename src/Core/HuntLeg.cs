namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The leg that drives the hunter's next move.
    /// </summary>
    public struct HuntLeg
    {
        /// <summary>
        /// A default leg is invalid. A leg needs both a kind and a known target.
        /// </summary>
        public bool Valid => Kind != HuntLegKind.None && Target.Known;
        public HuntLegKind Kind;
        public CampaignPoint Target;
        public long Cell;
        public float Distance;
        /// <summary>The leg's last metres.</summary>
        public bool Final;
    }
}
