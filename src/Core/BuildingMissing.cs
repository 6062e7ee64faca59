using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a building plan still lacks; members combine.</summary>
[Flags]
public enum BuildingMissing
{
    None = 0,
    Tool = 1,
    Station = 2,
    Material = 4,
    Cheated = 8,
}
