/*
 * Byte-sized result of resolving a campaign target: none, one, or ambiguous.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignResolveStatus : byte
    {
        None,
        Unique,
        Ambiguous
    }
}
