namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where a building plan stands, from preview to a terminal Completed or Cancelled.</summary>
public enum BuildingStatus
{
    Preview,
    Previewed = Preview,
    Proposed = Preview,
    Planned = Preview,
    Active,
    Suspended,
    Blocked,
    Completed,
    Cancelled,
}
