/*
 * A single byte-backed outcome list. Ready is zero, so a defaulted outcome reads as Ready.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum WayOutcome : byte
    {
        Ready,
        NotNeeded,
        NeedRight,
        NeedHammer,
        NeedMaterials,
        NeedStation,
        NoPieces,
        TooTall,
        Wet,
        Blocked,
        NoStableDesign,
        SiteForbidden,
        Unsupported,
        TooSteepAside
    }
}
