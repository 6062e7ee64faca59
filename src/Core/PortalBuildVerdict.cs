namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalBuildVerdict
    {
        /// <summary>Refused for the decision's Refusal; a zeroed decision refuses.</summary>
        Refuse,
        Decline,
        Gather,
        Build
    }
}
