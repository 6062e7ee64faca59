namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where one part of a building plan stands: planned, prepared (inventory hashed), paid, placed, confirmed; Existing was there before; Lost vanished.</summary>
public enum BuildingPartStatus
{
    Planned,
    Prepared,
    Paid,
    Placed,
    Confirmed,
    Existing,
    Lost,
    Preview = Planned,
}
