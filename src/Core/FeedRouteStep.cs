namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What was decided about the step the NPC is standing on.
/// </summary>
public enum FeedRouteStep : byte
{
    /// <summary>
    /// Walk is zero, so a default step walks rather than holds.
    /// </summary>
    Walk,
    Hold,
    WalkUnconfirmed,
}
