/*
 * Turns role and mission commands into a RoleRecord and decides, once a mission has an outcome,
 * whether the companion goes back to its remembered Follow, Stay or Guard role or falls back to
 * staying put with a reason. OnCommand is applied per accepted command and stamps the mission with
 * that command's nonce. Decide then checks facts against that record and returns a RoleDecision.
 * AfterReturn clears the mission when the decision is carried out. RoleMissionLedger keeps the
 * dwell timer, attempt count, returned token and a bounded stack of preempted missions.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core;

public struct RoleDecision
{
    public RoleAction Action; public RoleHold Hold; public RoleFallback Fallback;
    public int TargetMode; public bool UseAnchor; public float AnchorX, AnchorY, AnchorZ;
    public bool WalkToPost, KeepResume;
    public bool ReturnsToRole => Action == RoleAction.ReturnToRole;
    /// <summary>
    /// TargetMode -1 means no mode is to be entered. Wait keeps the mission and reports why. Drop
    /// releases it.
    /// </summary>
    internal static RoleDecision Wait(RoleHold why) => new RoleDecision { Action = RoleAction.Hold, Hold = why, TargetMode = -1 };
    internal static RoleDecision Drop(RoleHold why) => new RoleDecision { Action = RoleAction.Release, Hold = why, TargetMode = -1 };
}

/// <summary>Engine-free rules for roles, vehicle missions and death recovery.</summary>
public static class RoleMissionRules
{
    /// <summary>
    /// IsRoleMode and RoleOf cast modes 0 to 2 straight to RoleKind, so these numbers are also role
    /// values.
    /// </summary>
    public const int Follow = 0, Stay = 1, Guard = 2, Collect = 3, Equip = 4, Drop = 5;
    public const int Forage = 6, Economy = 7, Build = 8, Scout = 9, Retreat = 10;
    public const float SettleSeconds = 4f;
    public const int MaximumReturnAttempts = 2;

    public static bool IsRoleMode(int mode) => mode == Follow || mode == Stay || mode == Guard;

    public static bool IsMissionMode(int mode) => mode == Collect || mode == Forage || mode == Economy || mode == Build || mode == Scout;

    public static bool IsRole(RoleKind role) => role == RoleKind.Follow || role == RoleKind.Stay || role == RoleKind.Guard;

    public static RoleKind RoleOf(int mode) => IsRoleMode(mode) ? (RoleKind)mode : RoleKind.None;

    public static bool IsTerminal(MissionOutcome outcome) => outcome != MissionOutcome.Running;

    /// <summary>
    /// Strictly greater, so an equal priority never preempts.
    /// </summary>
    public static bool Preempts(RolePriority incoming, RolePriority current) => (int)incoming > (int)current;

    public static RolePriority Stronger(RolePriority a, RolePriority b) => a >= b ? a : b;

    public static MissionKind KindOfMode(int mode) => mode switch
    { Collect => MissionKind.Collect, Forage => MissionKind.Forage, Economy => MissionKind.Economy,
      Build => MissionKind.Build, Scout => MissionKind.Scout, _ => MissionKind.None };

    /// <summary>
    /// Several mission kinds share one mode, and DeathRecovery runs under Guard. Decide compares
    /// this mode with the current mode, so a changed mapping makes running missions count as
    /// superseded.
    /// </summary>
    public static int VehicleMode(MissionKind kind) => kind switch
    { MissionKind.Collect => Collect, MissionKind.Forage or MissionKind.Harvest => Forage,
      MissionKind.Economy or MissionKind.CraftChain => Economy, MissionKind.Build => Build,
      MissionKind.Survey or MissionKind.Scout => Scout,
      MissionKind.DeathRecovery => Guard, _ => -1 };

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public static bool FinitePoint(float x, float y, float z) => Finite(x) && Finite(y) && Finite(z);

    /// <summary>Every accepted command updates or clears durable state.</summary>
    public static RoleRecord OnCommand(RoleRecord previous, int previousMode, bool hadPreviousAnchor,
        float prevX, float prevY, float prevZ, int newMode, long nonce, long previousNonce,
        float anchorX, float anchorY, float anchorZ, MissionKind vehicle = MissionKind.None)
    {
        RoleRecord r = previous;
        // Equip and Drop leave role and mission alone. The token moves to the new nonce only when
        // the mission belonged to the previous command (token 41, previous 41, new 42 gives 42),
        // so Decide's supersede check keeps matching.
        if (newMode == Equip || newMode == Drop)
        {
            if (r.HasMission && r.MissionToken == previousNonce) r.MissionToken = nonce;
            return r;
        }
        // Retreat ends the mission but keeps the role and its anchor.
        if (newMode == Retreat) { r.Mission = MissionKind.None; r.MissionToken = 0; return r; }
        // A role mode that carries a vehicle, as DeathRecovery does with Guard, skips this branch
        // and becomes a mission.
        if (IsRoleMode(newMode) && vehicle == MissionKind.None)
        {
            r.Role = (RoleKind)newMode;
            // Follow never keeps an anchor. A non-finite anchor is stored as zeros with HasAnchor
            // false.
            r.HasAnchor = newMode != Follow && FinitePoint(anchorX, anchorY, anchorZ);
            r.AnchorX = r.HasAnchor ? anchorX : 0; r.AnchorY = r.HasAnchor ? anchorY : 0; r.AnchorZ = r.HasAnchor ? anchorZ : 0;
            r.Mission = MissionKind.None; r.MissionToken = 0;
            return r;
        }
        MissionKind vehicleKind = vehicle != MissionKind.None ? vehicle : KindOfMode(newMode);
        // A mode that maps to no mission leaves the record unchanged.
        if (vehicleKind == MissionKind.None) return r;
        // Only when no role is recorded, the previous role command is adopted with its own anchor,
        // so the mission has something to return to. An existing role always wins.
        if (!r.HasRole && IsRoleMode(previousMode))
        {
            r.Role = (RoleKind)previousMode;
            r.HasAnchor = previousMode != Follow && hadPreviousAnchor && FinitePoint(prevX, prevY, prevZ);
            r.AnchorX = r.HasAnchor ? prevX : 0; r.AnchorY = r.HasAnchor ? prevY : 0; r.AnchorZ = r.HasAnchor ? prevZ : 0;
        }
        r.Mission = vehicleKind; r.MissionToken = nonce;
        return r;
    }

    public static RoleDecision Decide(in RoleFacts f)
    {
        // Checks run in priority order: death and loss of executorship come before any mission
        // test, and supersession comes before outcome handling.
        if (!f.Alive || f.Outcome == MissionOutcome.Died) return RoleDecision.Wait(RoleHold.Dead);
        if (!f.Executor || f.Outcome == MissionOutcome.OwnerLost) return RoleDecision.Wait(RoleHold.NotExecutor);
        RoleRecord r = f.Record;
        if (!r.HasMission) return RoleDecision.Wait(RoleHold.NoMission);
        // The command must still be the one that started the mission, and the mode must be the
        // mission's vehicle mode. Otherwise the mission is released, not held.
        if (f.CurrentCommand != r.MissionToken || f.CurrentMode != VehicleMode(r.Mission))
            return RoleDecision.Drop(RoleHold.Superseded);
        if (f.Outcome == MissionOutcome.Running) return RoleDecision.Wait(RoleHold.MissionRunning);
        if (f.ReturnedForToken == r.MissionToken) return RoleDecision.Wait(RoleHold.AlreadyReturned);
        if (f.Danger) return RoleDecision.Wait(RoleHold.Danger);
        if (f.Recovery) return RoleDecision.Wait(RoleHold.Recovery);
        if (f.JournalPending) return RoleDecision.Wait(RoleHold.JournalPending);
        // Only a cancellation skips the four-second settle. Written as a negated comparison, a NaN
        // age also keeps waiting.
        if (f.Outcome != MissionOutcome.Cancelled && !(f.OutcomeAge >= SettleSeconds))
            return RoleDecision.Wait(RoleHold.Dwell);
        // Resume is kept only for failed-type outcomes. Completed, cancelled and death-recovery
        // missions drop it.
        bool keep = f.Outcome != MissionOutcome.Completed && f.Outcome != MissionOutcome.Cancelled
            && r.Mission != MissionKind.DeathRecovery;
        // After two unconfirmed returns the companion stops retrying and stays where it is.
        if (f.ReturnAttempts >= MaximumReturnAttempts) return Fallback(RoleFallback.ReturnNotConfirmed, keep);
        switch (r.Role)
        {
            case RoleKind.Follow:
                if (!f.CommanderAvailable) return Fallback(RoleFallback.CommanderUnavailable, keep);
                return new RoleDecision { Action = RoleAction.ReturnToRole, TargetMode = Follow, KeepResume = keep };
            case RoleKind.Stay:
            case RoleKind.Guard:
                bool anchored = r.HasAnchor && FinitePoint(r.AnchorX, r.AnchorY, r.AnchorZ);
                bool homed = r.Role == RoleKind.Guard && r.HasHome && FinitePoint(r.HomeX, r.HomeY, r.HomeZ);
                if (!anchored && !homed) return Fallback(RoleFallback.PostUnavailable, keep);
                // A finite anchor is preferred. Only Guard may fall back to its home point, and
                // only Stay walks to the post.
                return new RoleDecision
                {
                    Action = RoleAction.ReturnToRole, TargetMode = (int)r.Role, UseAnchor = true,
                    KeepResume = keep,
                    WalkToPost = r.Role == RoleKind.Stay,
                    AnchorX = anchored ? r.AnchorX : r.HomeX,
                    AnchorY = anchored ? r.AnchorY : r.HomeY,
                    AnchorZ = anchored ? r.AnchorZ : r.HomeZ
                };
            default:
                return Fallback(RoleFallback.NoRole, keep);
        }
    }

    /// <summary>
    /// Every fallback becomes Stay, with the reason and the keep flag carried along.
    /// </summary>
    static RoleDecision Fallback(RoleFallback why, bool keep) =>
        new RoleDecision { Action = RoleAction.StayWithReason, Fallback = why, TargetMode = Stay, KeepResume = keep };

    /// <summary>After StayWithReason the role and post both move to this body.</summary>
    public static RoleRecord AfterReturn(RoleRecord record, in RoleDecision decision, float hereX, float hereY, float hereZ)
    {
        // The mission is cleared for every action. Only StayWithReason re-anchors the companion at
        // the given position, with zeros when that position is not finite.
        RoleRecord r = record; r.Mission = MissionKind.None; r.MissionToken = 0;
        if (decision.Action == RoleAction.StayWithReason)
        {
            r.Role = RoleKind.Stay;
            r.HasAnchor = FinitePoint(hereX, hereY, hereZ);
            r.AnchorX = r.HasAnchor ? hereX : 0; r.AnchorY = r.HasAnchor ? hereY : 0; r.AnchorZ = r.HasAnchor ? hereZ : 0;
        }
        return r;
    }
}

public sealed class RoleMissionLedger
{
    public const int MaximumDepth = 4;
    /// <summary>
    /// suspended and causes are parallel lists: index i in one always pairs with index i in the
    /// other, so every add and remove touches both.
    /// </summary>
    readonly System.Collections.Generic.List<MissionProgress> suspended = new System.Collections.Generic.List<MissionProgress>(MaximumDepth);
    readonly System.Collections.Generic.List<RolePriority> causes = new System.Collections.Generic.List<RolePriority>(MaximumDepth);
    MissionOutcome watched = MissionOutcome.Running;
    long watchedToken;
    public float OutcomeAge { get; private set; }
    public int Attempts { get; private set; }
    public long ReturnedFor { get; private set; }
    public int ReturnCount { get; private set; }
    public int Depth => suspended.Count;

    /// <summary>The dwell restarts whenever the outcome or the mission token changes.</summary>
    public void Observe(MissionOutcome outcome, long missionToken, float dt)
    {
        // Any Running report, new token or changed outcome restarts the dwell at zero. The attempt
        // count resets only when the token changes.
        if (outcome == MissionOutcome.Running || missionToken != watchedToken || outcome != watched)
        {
            OutcomeAge = 0f;
            if (missionToken != watchedToken) Attempts = 0;
            watched = outcome; watchedToken = missionToken;
            return;
        }
        // Each call adds at most half a second, so a 2 s frame hitch adds 0.5, and the 4 s dwell
        // needs at least eight calls.
        if (!float.IsNaN(dt) && !float.IsInfinity(dt) && dt > 0f) OutcomeAge += System.Math.Min(dt, 0.5f);
    }

    /// <summary>
    /// Saturates rather than overflowing.
    /// </summary>
    public void NoteAttemptFailed() { if (Attempts < int.MaxValue) Attempts++; }

    /// <summary>
    /// Resets age and attempts so a later outcome starts a fresh dwell.
    /// </summary>
    public void MarkReturned(long missionToken)
    {
        ReturnedFor = missionToken; ReturnCount++; OutcomeAge = 0f; Attempts = 0;
    }

    /// <summary>
    /// ReturnedFor and ReturnCount survive a reset.
    /// </summary>
    public void Reset() { OutcomeAge = 0f; Attempts = 0; watched = MissionOutcome.Running; watchedToken = 0; suspended.Clear(); causes.Clear(); }

    /// <summary>Records a preempted mission, keeping the strongest cause per progress handle.</summary>
    public bool Suspend(MissionProgress progress, RolePriority cause)
    {
        // Only causes stronger than Mission can suspend one.
        if (!RoleMissionRules.Preempts(cause, RolePriority.Mission)) return false;
        // A mission already on the stack, matched by token and kind, keeps its slot and takes the
        // stronger cause.
        for (int i = 0; i < suspended.Count; i++)
            if (suspended[i].Token == progress.Token && suspended[i].Kind == progress.Kind)
            { causes[i] = RoleMissionRules.Stronger(causes[i], cause); return true; }
        // The stack is full at four, so the fifth distinct mission is refused.
        if (suspended.Count >= MaximumDepth) return false;
        suspended.Add(progress); causes.Add(cause);
        return true;
    }

    /// <summary>
    /// Searches newest first and matches by token alone, removing the newest entry with that token.
    /// </summary>
    public bool Resume(long token, out MissionProgress progress)
    {
        for (int i = suspended.Count - 1; i >= 0; i--)
            if (suspended[i].Token == token)
            { progress = suspended[i]; suspended.RemoveAt(i); causes.RemoveAt(i); return true; }
        progress = default; return false;
    }

    public bool Peek(out MissionProgress progress, out RolePriority cause)
    {
        // An empty stack reports Role as the cause along with false.
        if (suspended.Count == 0) { progress = default; cause = RolePriority.Role; return false; }
        progress = suspended[suspended.Count - 1]; cause = causes[causes.Count - 1];
        return true;
    }

    public void DropSuspended() { suspended.Clear(); causes.Clear(); }
}
