namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where a building plan stands, from preview to a terminal Completed or Cancelled.</summary>
public enum BuildingStatus
{
    Preview,
    Previewed,
    Proposed,
    Planned,
    Active,
    Suspended,
    Blocked,
    Completed,
    Cancelled,
}
