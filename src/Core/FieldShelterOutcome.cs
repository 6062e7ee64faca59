namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether a field shelter can be put up, or what is missing for it.</summary>
public enum FieldShelterOutcome : byte
{
    /// <summary>
    /// Ready is zero, so a default outcome reads as Ready.
    /// </summary>
    Ready,
    NotNeeded,
    NeedRight,
    NeedHammer,
    NeedMaterials,
    NeedStation,
    NoPieces,
    TerrainTooSteep,
    NoSite,
    NoStableDesign,
    AccessBlocked,
    Unsupported,
}
