/*
 * Byte-sized outcome of a camp attempt, from refusals through readiness to Built; zero is
 * Unsupported, so that is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampOutcome : byte
    {
        Unsupported,
        NoPieces,
        Reuse,
        Dangerous,
        NoSite,
        NoStableDesign,
        Complete,
        NeedRight,
        NeedHammer,
        Ready,
        NeedMaterials,
        Built
    }
}
