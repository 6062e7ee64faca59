namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The single, reason-coded gate for "may the companion be asked to work far away right now".
/// It computes the verdict, and the machine consults it before every far
/// enqueue, turn or re-admission. Admission is decoupled from keep-loaded so one gate governs
/// expedition, return and the far-work goal loop alike (and the machine keeps the commander's choice
/// around even when the task is temporarily not allowed). The gate never mutates anything; it
/// returns a reason, and every non-admitted verdict is one of the machine's Release reasons, so a
/// release and an admission are the same yes/no/reason family.
/// </summary>
public static class ActiveWorldAdmission
{
    /// <summary>
    /// DebugWalk counts only when settings exist and allow debug trips. With null settings the
    /// other three kinds stay eligible.
    /// </summary>
    public static bool EligibleKind(ActiveWorldTaskKind kind, ActiveWorldSettings settings)
    {
        return kind == ActiveWorldTaskKind.Expedition
            || kind == ActiveWorldTaskKind.GoalLoop
            || kind == ActiveWorldTaskKind.SourceScout
            || (kind == ActiveWorldTaskKind.DebugWalk && settings is { AllowDebugTrips: true });
    }

    /// <summary>
    /// Hard prerequisites first, then soft pressure. The order of the hard section is fixed,
    /// because the operator-visible reason is part of the contract.
    /// </summary>
    public static ActiveWorldReason Check(in ActiveWorldFacts f, ActiveWorldSettings settings)
    {
        // --- hard ---
        if (settings is null) return ActiveWorldReason.ConfigDisabled;
        // A fault outranks the kill switch and config, so a faulted run always reports Faulted,
        // whatever the operator settings are.
        if (f.Faulted) return ActiveWorldReason.Faulted;
        if (f.KillSwitchOff) return ActiveWorldReason.KillSwitch;
        if (!settings.Enabled) return ActiveWorldReason.ConfigDisabled;
        if (!f.GameSupported) return ActiveWorldReason.Unsupported;
        if (!f.IsServer) return ActiveWorldReason.NotHost;
        // Even one peer connection denies. Only a host with zero peers can be admitted.
        if (f.PeerConnections != 0) return ActiveWorldReason.NetworkGame;

        // Player state is checked before the NPC and the grant, so a dead player reports
        // PlayerDead, not NpcDead or NoPermission.
        if (!f.PlayerPresent) return ActiveWorldReason.PlayerAbsent;
        if (!f.PlayerAlive) return ActiveWorldReason.PlayerDead;
        if (f.PlayerTeleporting) return ActiveWorldReason.PlayerTeleported;
        if (!f.PlayerIsCommander) return ActiveWorldReason.NotCommander;

        if (!f.NpcAlive) return ActiveWorldReason.NpcDead;

        if (!f.GrantStored) return ActiveWorldReason.NoPermission;

        // --- task / soft ---
        if (f.Task == ActiveWorldTaskKind.None) return ActiveWorldReason.NoTask;
        // This runs before EligibleKind so that a disabled debug trip reports its own reason
        // rather than TaskNotAllowed.
        if (f.Task == ActiveWorldTaskKind.DebugWalk && !settings.AllowDebugTrips) return ActiveWorldReason.DebugTripsDisabled;
        if (!EligibleKind(f.Task, settings)) return ActiveWorldReason.TaskNotAllowed;
        if (!f.TaskOwnedByCommander) return ActiveWorldReason.TaskNotOwned;
        if (!f.TaskRunning) return ActiveWorldReason.TaskEnded;

        // Frame time and perf pressure are not part of admission. The machine applies them on
        // entry and while running.
        return ActiveWorldReason.None;
    }

    /// <summary>A hard gate: the operation must stop at the next safe point and say so once.</summary>
    public static bool IsHard(ActiveWorldReason reason) => reason switch
    {
        ActiveWorldReason.ConfigDisabled or ActiveWorldReason.KillSwitch or ActiveWorldReason.Faulted or
        ActiveWorldReason.Unsupported or ActiveWorldReason.NotHost or ActiveWorldReason.NetworkGame or
        ActiveWorldReason.PlayerAbsent or ActiveWorldReason.PlayerDead or ActiveWorldReason.PlayerTeleported or
        ActiveWorldReason.NotCommander or ActiveWorldReason.NpcDead => true,
        _ => false,
    };

    /// <summary>Soft gates: degrade/return and cool down, then may be tried again later.</summary>
    public static bool IsTransient(ActiveWorldReason reason) => reason == ActiveWorldReason.LowFps
        || reason == ActiveWorldReason.CriticalFps || reason == ActiveWorldReason.PerfLevel
        || reason == ActiveWorldReason.PatchTooSlow || reason == ActiveWorldReason.Cooldown;

    /// <summary>
    /// Operator-changing reasons: the machine goes Off and must be re-enabled by a player action
    /// (config/kill switch/fault), instead of silently retrying on the next scan.
    /// </summary>
    public static bool IsFeatureLevel(ActiveWorldReason reason) => reason == ActiveWorldReason.Faulted
        || reason == ActiveWorldReason.KillSwitch || reason == ActiveWorldReason.ConfigDisabled
        || reason == ActiveWorldReason.Unsupported || reason == ActiveWorldReason.NotHost
        || reason == ActiveWorldReason.NetworkGame;

    /// <summary>
    /// Expected endings (ok, task end, arrival, time limit, recall) return false. Every other
    /// reason returns true and feeds the release-loop backoff ring.
    /// </summary>
    public static bool IsAbnormalRelease(ActiveWorldReason reason) => reason switch
    {
        ActiveWorldReason.None or ActiveWorldReason.Ok or ActiveWorldReason.TaskEnded or ActiveWorldReason.ReturnArrived or
        ActiveWorldReason.TaskTimeLimit or ActiveWorldReason.Recalled => false,
        _ => true,
    };
}
