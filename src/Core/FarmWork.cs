namespace Altarex.Valheim.LivingCompanion.Core;

public enum FarmMarkerKind : byte
{
    Corner,
    RowStart,
}

/// <summary>What state the farming tool is in.</summary>
public enum FarmToolState : byte
{
    /// <summary>
    /// Missing is zero, so an unset tool state reads as missing.
    /// </summary>
    Missing,
    Ready,
    Worn,
}
