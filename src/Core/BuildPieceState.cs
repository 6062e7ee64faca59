namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where one piece of a build session stands.</summary>
public enum BuildPieceState
{
    Planned,
    Confirmed,
    Existing,
    Lost,
}
