namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where the camp job before a boss stands.</summary>
public enum BossCampJobState
{
    Working,
    Done,
    Refused,
}
