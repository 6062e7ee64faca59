namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where one step of a boss stage stands.</summary>
public enum BossStepState
{
    Running,
    Acting,
    Done,
    Failed,
}
