/*
 * Turns an obstacle decision into the companion's actions: a jump or step-over, a drop, a native
 * harvest order that breaks the blocker, a spoken wait, question or refusal.
 * ExecuteObstacleDecision sets the obs* fields and the phase. After that, ObstacleStep runs each
 * tick and sends control to the step method for that phase until the phase returns to None. A
 * break hands the body to a harvest order in Forage mode; when it ends, ObstacleRestoreTick asks
 * for Follow again. All speech goes through ObstacleSay, which limits how often the same blocker
 * is announced.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI : BaseAI
{
    /// <summary>
    /// Finds out whether the pathfinder can route around the blocker without crossing it. On true,
    /// extra holds how much longer the route is than the flat straight line. On false, extra stays
    /// NaN.
    /// </summary>
    private bool ObstacleDetour(Vector3 pos, Vector3 goal, Collider blocker, out float extra) {
        extra = float.NaN;
        if (Pathfinding.instance == null) return false;
        if (blocker == null) return false; // an obstacle with no collider is not detected
        obsPath.Clear();
        if (!Pathfinding.instance.GetPath(pos, goal, obsPath, m_pathAgentType, true, true, false) || obsPath.Count < 2) return false;
        // Sums the path length over at most the first 39 segments, so longer paths are cut short.
        // Each segment is also tested against the blocker.
        float daughter = 0f;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        for (int i = 1; i < obsPath.Count && i < 40; i++) {
            daughter += Vector3.Distance(obsPath[i - 1], obsPath[i]);
            // Both ends are lifted half a metre so the line runs above the path points instead of
            // along the ground they sit on.
            var a = obsPath[i - 1] + Vector3.up * .5f;
            var b = obsPath[i] + Vector3.up * .5f;
            // If any segment's line hits the blocker itself, the route goes through the obstacle
            // and does not count as a detour.
            if (Physics.Linecast(a, b, out RaycastHit h, mask, QueryTriggerInteraction.Ignore)
                && h.collider == blocker) return false;
        }
        // The straight distance ignores height, but the summed path keeps its vertical parts.
        // Example: a path of 14 m against a flat 10 m gives extra 4. A path shorter than the
        // straight line gives 0.
        var straight = goal - pos; straight.y = 0f;
        extra = Mathf.Max(0f, daughter - straight.magnitude);
        return true;
    }
    private void ExecuteObstacleDecision(ObstacleDecision d, in ObstacleSituation s, in ObstacleProbeResult probe,
        Vector3 dir, float now) {
        var kind = s.Blocker.Kind;
        // Rungs with no case here, through default, do nothing at all.
        switch (d.Rung) {
            default:
                break;
            case ObstacleRung.StepOver:
            case ObstacleRung.Jump:
                // A jump starts only when the LANDING is sane - and NEVER onto fire, not even
                // the breath of a campfire or a torch.
                if (probe.LandingHazard || ObstacleIsFireSource(probe)) {
                    // A refused jump is still noted against the blocker in obsBook, the same as a
                    // jump that starts.
                    obsBook.NoteJump(s.Blocker.Id, now);
                    CompanionDiagnostics.Record(body, "obstacle-jump-refused",
                        "fire or lava " + (probe.LandingHazard ? "at the landing" : "in the blocker (" + s.Blocker.Prefab + ")")
                        + ": never stepped or jumped onto");
                    return;
                }
                // Sets up the run-up that ObstacleStep carries out. obsJumpCommand keeps the
                // current command so that a later change of command aborts the jump. For StepOver,
                // obsNoJump means the charge moves through the obstacle without firing a jump.
                obsPlan = s.Jump; obsDir = dir.normalized;
                obsStart = transform.position; obsPhase = ObsPhase.RunUp; obsPhaseStart = now;
                obsNoJump = d.Rung == ObstacleRung.StepOver;
                obsFired = false; obsPeakSpeed = 0f; obsJumpCommand = navigationCommand;
                obsBook.NoteJump(s.Blocker.Id, now);
                ObstacleSay((d.Rung == ObstacleRung.Jump ? ObsText("obstacle.status.jump", "Перепрыгиваю: {0}", "Jumping over: {0}") : ObsText("obstacle.status.step", "Перепрыгиваю: {0}", "Jumping over: {0}"))
                    .Replace("{0}", ObstacleClassifier.What(kind, ObsEnglish)), "jump", s.Blocker.Id, true);
                return;
            case ObstacleRung.Break:
                obsDir = dir.normalized;
                // Kinds that ObstacleRockRules treats as its own go to the rock break. All other
                // kinds start a native harvest break.
                if (ObstacleRockRules.OwnKind(kind)) { ObstacleBeginRockBreak(s, probe, now); return; } // its own kind: the pickaxe
                ObstacleBeginBreak(s, probe, now); return;
            case ObstacleRung.BuildWay:
                ObstacleBeginWay(s, probe, now); return;
            case ObstacleRung.ReshapeGround:
                ObstacleBeginFill(s, probe, now); return;
            case ObstacleRung.Descend:
                // Sets up the Drop phase that ObstacleDropStep walks. The depth measured here
                // later decides when the companion counts as down.
                obsDir = dir.normalized; obsStart = transform.position;
                obsPhase = ObsPhase.Drop; obsPhaseStart = now; obsJumpCommand = navigationCommand;
                obsDropDepth = s.DropMetres;
                obsBook.NoteJump(s.Blocker.Id, now);
                ObstacleSay((ObsEnglish ? "Stepping down: a drop of " : "Спускаюсь: обрыв ") + s.DropMetres.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + (ObsEnglish ? " m, no harm" : " м, не опасно"),
                    "jump", s.Blocker.Id, false);
                return;
            case ObstacleRung.Wait:
                // The dedup code includes the reason, so waits for different reasons go through
                // separate codes. They still share the per-blocker check in ObstacleSay.
                ObstacleSay(ObstacleWaitText(d, kind), "wait-" + d.Reason, s.Blocker.Id, false); return;
            case ObstacleRung.AskCommander:
                // The report and one question: a ditch with what the filling would contain,
                // a ledge or terrain with the planned steps and cost, else the tool needed.
                if (kind == ObstacleKind.Ditch)
                    ObstacleSay(ObstacleText.AskFillText(kind, ObsEnglish, ObstacleFillDetail(probe), ObsText), "ask", s.Blocker.Id, true);
                else if (kind == ObstacleKind.Ledge || kind == ObstacleKind.Terrain)
                    ObstacleSay(ObstacleText.AskWayText(kind, ObsEnglish, obsWayPlan != null && obsWayPlan.HasDesign
                        ? obsWayPlan.Steps + (ObsEnglish ? " steps, " : " ступ., ") + ObstacleCostText(obsWayPlan) : "?", ObsText), "ask", s.Blocker.Id, true);
                else
                    ObstacleSay(ObstacleText.AskText(kind, ObsEnglish, ObstacleToolWord(s.Blocker.ToolSkill), ObsText), "ask", s.Blocker.Id, true);
                // Logs the asked blocker and the companion's horizontal position in obsRoutes,
                // like the Blocked case below.
                obsRoutes.Note(s.Blocker, d, transform.position.x, transform.position.z, now);
                return;
            case ObstacleRung.Blocked:
                // A low tool tier puts the required tier number in the text; other reasons use the
                // tool's name. A break-unsupported reason adds obsBreakWhy when it is not empty.
                ObstacleSay(ObstacleText.BlockedText(kind, d, ObsEnglish, d.Reason == ObstacleReason.ToolTierLow
                    ? s.Blocker.MinToolTier.ToString() : ObstacleToolWord(s.Blocker.ToolSkill), ObsText)
                    + (d.Reason == ObstacleReason.BreakUnsupported && obsBreakWhy.Length > 0 ? " (" + obsBreakWhy + ")" : ""),
                    "blocked", s.Blocker.Id, true);
                // Only refusals and protected blockers are marked refused in obsBook. Other
                // blocked reasons are not.
                if (d.Reason == ObstacleReason.Refused || d.Protection != ObstacleProtection.None) obsBook.Refuse(s.Blocker.Id);
                obsRoutes.Note(s.Blocker, d, transform.position.x, transform.position.z, now);
                CompanionDiagnostics.Record(body, "obstacle-routes", obsRoutes.Report(now, ObsEnglish));
                return;
        }
    }
    // A fire source: a Fireplace (campfire, brazier, torch) or a fire EffectArea in the blocker.
    private static bool ObstacleIsFireSource(in ObstacleProbeResult probe) {
        // Searches inactive children too. A Fireplace anywhere under the root counts, and so does
        // an EffectArea whose type flags include Fire among other flags.
        var root = probe.Root; if (root == null) return false;
        if (root.GetComponentInChildren<Fireplace>(true) != null) return true; // campfire, brazier, torch
        foreach (var ea in root.GetComponentsInChildren<EffectArea>(true))
            if (ea != null && (ea.m_type & EffectArea.Type.Fire) != 0) return true;
        return false;
    }
    private string ObstacleToolWord(NativeToolSkill skill) => NativeToolGate.ToolName(skill, ObsEnglish);
    // The wait, by reason, not a bare "I'm waiting".
    private string ObstacleWaitText(ObstacleDecision d, ObstacleKind kind) {
        // The default branch covers every reason without its own case, not only combat.
        var what = ObstacleClassifier.What(kind, ObsEnglish);
        switch (d.Reason) {
            case ObstacleReason.FollowDelay: return ObsText("obstacle.wait.follow", "Жду твоего маршрута: путь перегораживает {0}", "Waiting for your route: {0} blocks the way").Replace("{0}", what);
            case ObstacleReason.JumpTired: return ObsText("obstacle.wait.tired", "Перевожу дух перед прыжком: {0}", "Catching my breath before the jump: {0}").Replace("{0}", what);
            case ObstacleReason.StaminaWork: return ObsText("obstacle.wait.stamina", "Жду, пока восстановятся силы для работы: {0}", "Waiting for my strength to recover for the work: {0}").Replace("{0}", what);
            case ObstacleReason.FallZone: return ObsText("obstacle.wait.fall", "Жду безопасного места: дерево может упасть на меня или на постройку ({0})", "Waiting for a safe spot: the tree could fall on me or on a building ({0})").Replace("{0}", what);
            default: return ObsText("obstacle.wait.combat", "Сейчас не до препятствий: рядом опасность ({0})", "No time for obstacles now: danger is near ({0})").Replace("{0}", what);
        }
    }
    // Obstacle speech of ONE companion: dedup by blocker, action codes always speak,
    // plus a verified memory event when asked.
    private void ObstacleSay(string text, string code, long id, bool memory) {
        if (string.IsNullOrEmpty(text)) return;
        float now = Time.time;
        // These action codes always speak. All other codes are dropped if obsBook says the same
        // blocker was announced too recently.
        bool act = code == "jump" || code == "break" || code == "done" || code == "break-refused" || code == "rock-failed";
        if (!act && !obsBook.MayAnnounce(id, now)) return; // same blocker too soon: quiet
        // The text becomes the visible status, a diagnostics entry and a NoPath activity hint.
        body.Status = text;
        CompanionDiagnostics.Record(body, "obstacle-" + code, text);
        CompanionStatusReporter.Note(this, ActivityHintKind.NoPath, text);
        // The memory key joins the current command and the blocker id, so each blocker under one
        // command makes its own event.
        if (memory && dialogue != null)
            dialogue.RecordVerifiedGameEvent("obstacle:" + navigationCommand + ":" + id, MemoryGameEvent.RouteBlocked, body.Commander, text);
    }
    // true = the obstacle takes control of this tick (the jump, the playbook, the drop);
    // false = normal control.
    private bool ObstacleStep(float dt) {
        // Runs before the phase check so a Follow restore keeps being retried after the break
        // phase has already ended.
        if (obsRestorePending) ObstacleRestoreTick(); // a pending Follow restore after a break
        if (obsPhase == ObsPhase.None) return false;
        try {
        float now = Time.time;
        // Break, way, rock, fill and drop phases return here. The threat and state checks below
        // therefore guard only the jump phases: RunUp, Charge and Flight.
        if (obsPhase == ObsPhase.BreakWait) return ObstacleBreakStep(now);
        if (obsPhase == ObsPhase.WayBuild) return ObstacleWayStep(dt, now);
        if (obsPhase == ObsPhase.RockBreak) return ObstacleRockStep(dt, now);
        if (obsPhase == ObsPhase.Fill) return ObstacleFillStep(now);
        if (obsPhase == ObsPhase.Drop) return ObstacleDropStep(now);
        // Any danger, death, swimming, attacking, obstacles being disabled, or a command different
        // from the one stored at the jump's start aborts the jump.
        if (body.IsDead() || observedEnemies > 0 || realThreats > 0 || needs.UnsafeEnvironment
            || body.InAttack() || body.IsSwimming() || !ObstacleSettings.Enabled
            || navigationCommand != obsJumpCommand) {
            ObstacleAbortJump("threat, new command or state change"); return false;
        }
        var pos = transform.position;
        // Signed distance past the probe's near point along the jump direction. It is negative
        // while the companion is still in front of the obstacle.
        float along = Vector3.Dot(pos - obsProbe.NearPoint, obsDir);
        float horizontalSpeed = physicalBody != null ? new Vector2(physicalBody.linearVelocity.x, physicalBody.linearVelocity.z).magnitude : 0f;
        obsPeakSpeed = Mathf.Max(obsPeakSpeed, horizontalSpeed);
        if (obsPhase == ObsPhase.RunUp || obsPhase == ObsPhase.Charge) MvJumpGait(); // a jump is running: not walking
        switch (obsPhase) {
            case ObsPhase.RunUp: {
                // running up: backing off from the wall; once far enough back
                // or the time runs out, he charges.
                float walked = Vector3.Dot(obsStart - pos, obsDir);
                // The run-up ends after backing 1.4 m, after 1.2 s, or at once when the probe
                // found no clear room behind.
                if (!obsProbe.RunUpClear || walked >= 1.4f || now - obsPhaseStart > 1.2f) {
                    obsPhase = ObsPhase.Charge; obsPhaseStart = now;
                } else {
                    body.Status = ObsText("obstacle.status.jump", "Перепрыгиваю: {0}", "Jumping over: {0}").Replace("{0}", ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish));
                    MoveTowards(-obsDir, false);
                    return true;
                }
                break;
            }
            case ObsPhase.Charge: {
                // Takeoff needs the companion within TakeoffDistance plus 0.1 m of the near point,
                // and then one of three things: speed at 60% of m_speed, 0.9 s of charging, or no
                // run-up room. Example: TakeoffDistance 1.0 and along -1.05 gives 1.05 ≤ 1.1, so
                // the distance part holds.
                bool atTakeoff = -along <= obsPlan.TakeoffDistance + 0.1f
                    && (horizontalSpeed >= body.m_speed * 0.6f || now - obsPhaseStart > 0.9f || !obsProbe.RunUpClear);
                if (atTakeoff || now - obsPhaseStart > 2f) {
                    // If 2 s of charging pass without reaching takeoff, the jump is aborted
                    // instead of jumping from the wrong spot.
                    if (!atTakeoff) { ObstacleAbortJump("no takeoff in time"); return false; }
                    // A step-over skips the paid jump and just keeps moving through the Flight
                    // phase.
                    if (!obsNoJump && !ObstacleFireJump()) { ObstacleAbortJump("jump refused"); return false; }
                    obsPhase = ObsPhase.Flight; obsPhaseStart = now;
                }
                MoveTowards(obsDir, false);
                return true;
            }
            case ObsPhase.Flight: {
                MoveTowards(obsDir, false);
                // Clearance is the obstacle's thickness plus 0.3 m, capped at 2.3 m. A thickness
                // of 0.5 gives 0.8. A thickness of 3 gives 2.3.
                float need = obsProbe.Facts.Thickness + 0.3f;
                // End: past the measured depth of the obstacle and back on the ground, or a timeout.
                bool passed = along >= Mathf.Min(need, 2.3f);
                // Landing counts only after 0.35 s of flight, so being on the ground at the moment
                // of takeoff does not end the flight at once.
                bool down = body.IsOnGround() && now - obsPhaseStart > 0.35f;
                // 1.8 s in flight ends the jump whether or not it passed. Only a pass that is also
                // down counts as success in JumpLinkFlightEnded.
                if ((passed && down) || now - obsPhaseStart > 1.8f) {
                    CompanionDiagnostics.Record(body, "obstacle-jump-end",
                        (passed ? "passed" : "not passed") + "; jumped=" + obsFired + "; along=" + along.ToString("0.00") + "; peakSpeed=" + obsPeakSpeed.ToString("0.0"));
                    obsPhase = ObsPhase.None; JumpLinkFlightEnded(passed && down, "along=" + along.ToString("0.00") + "; jumped=" + obsFired);
                    return false;
                }
                return true;
            }
        }
        } catch (Exception ex) {
            // one broken measurement or a native edge case DOES NOT take the AI update with it: the jump is over,
            // the companion follows again
            CompanionDiagnostics.Record(body, "obstacle-fault", "step: " + ex.GetType().Name + ": " + ex.Message);
            // Only the phase is reset here. JumpLinkFlightEnded is not called on this path.
            obsPhase = ObsPhase.None;
        }
        return false;
    }
    // Step down: walk forward over the measured drop, no jump impulse. Any change or a timeout
    // ends it, without punishment.
    private bool ObstacleDropStep(float now) {
        if (body.IsDead() || observedEnemies > 0 || realThreats > 0 || body.IsSwimming()
            || !ObstacleSettings.Enabled || navigationCommand != obsJumpCommand) {
            CompanionDiagnostics.Record(body, "obstacle-drop-abort", "threat, new command or state change");
            obsPhase = ObsPhase.None; return false;
        }
        float fell = obsStart.y - transform.position.y;
        // Down means falling at least 0.6 of the measured depth, and never less than 0.4 m, while
        // on the ground. A 2 m drop needs 1.2 m. A 0.5 m drop needs 0.4 m.
        bool down = fell >= Mathf.Max(0.4f, obsDropDepth * 0.6f) && body.IsOnGround();
        // After 4 s the drop ends even if the companion is not down.
        if (down || now - obsPhaseStart > 4f) {
            CompanionDiagnostics.Record(body, "obstacle-drop-end",
                (down ? "down" : "not down") + "; fell=" + fell.ToString("0.00") + "; measured=" + obsDropDepth.ToString("0.00"));
            obsPhase = ObsPhase.None; return false;
        }
        MoveTowards(obsDir, false);
        return true;
    }
    private void ObstacleAbortJump(string why) {
        CompanionDiagnostics.Record(body, "obstacle-jump-abort", why);
        obsPhase = ObsPhase.None;
        // Tells the jump link the flight failed, with the abort reason.
        JumpLinkFlightEnded(false, "abort: " + why);
    }
    private bool ObstacleFireJump() {
        var f = obsProbe.Facts;
        // Where the game's move stamina rate is zero or below, 1 is passed instead.
        float cost = ObstacleJumpRules.StaminaCost(body.m_jumpStaminaUsage, body.GetEquipmentMovementModifier(),
            body.GetEquipmentJumpStaminaModifier(), Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f);
        // Refuses a jump that would leave stamina below 40% of the maximum. Example: max 100,
        // stamina 60, cost 25 leaves 35 < 40, so no jump. A NaN cost, being encumbered or not
        // being on the ground also refuses.
        if (float.IsNaN(cost) || body.Stamina - cost < body.GetMaxStamina() * .4f || body.IsEncumbered() || !body.IsOnGround()) return false;
        var r = MvPaidJump();
        // Only the Jumped result counts. Any other MvPaidJump result is logged by name and the
        // jump is refused.
        if (r != MvJumpResult.Jumped) { CompanionDiagnostics.Record(body, "obstacle-jump-refused", r.ToString()); return false; }
        obsFired = true;
        CompanionDiagnostics.Record(body, "obstacle-jump", "h=" + f.Height.ToString("0.00") + "; t=" + f.Thickness.ToString("0.00")
            + "; speed=" + obsPeakSpeed.ToString("0.0") + "; stamina=" + body.Stamina.ToString("0"));
        return true;
    }
    // Breaking a blocker: a native harvest order for exactly that source, started only in Follow,
    // for the local commander, and only when the nearest harvestable source is the blocker itself.
    private void ObstacleBeginBreak(in ObstacleSituation s, in ObstacleProbeResult probe, float now) {
        var kind = s.Blocker.Kind;
        long id = s.Blocker.Id;
        string item = obsBreakItem;
        string why = "";
        var commander = Player.m_localPlayer;
        // While a campaign drives the body, the break is dropped quietly. It opens the come-close
        // window, says nothing and records no failure against the blocker.
        if (campaignWasDriving) {
            obsComeCloseUntil = now + 6f;
            CompanionDiagnostics.Record(body, "obstacle-break-skipped", "a campaign phase steers the body: no harvest break under it; " + kind);
            return;
        }
        // The checks run in order and the first failure sets why. Not Follow mode, or a missing
        // source, missing commander or other commander, gives the exhausted reason. Next comes
        // whether the source can yield the item. Last comes whether the nearest harvest target
        // within 12 m is this blocker.
        if (body.Mode != CompanionMode.Follow)
            why = ObstacleText.Raw("obstacle.why.exhausted", ObsEnglish);
        else if (probe.Source == null || commander == null || commander.GetPlayerID() != body.Commander)
            why = ObstacleText.Raw("obstacle.why.exhausted", ObsEnglish);
        else if (!NativeHarvestTargets.MayYield(probe.Source, item))
            why = ObstacleText.Raw("obstacle.why.notbreakable", ObsEnglish);
        else {
            NativeResourceLive.EnsureRegistered();
            if (!NativeHarvestTargets.Find(body, item, transform.position, 12f, out NativeHarvestTarget target, out string found)
                || target == null || !ObstacleSameSource(target.Source, probe.Root))
                why = ObsEnglish ? "the nearest source is not the one in the way (" + found + ")" : "ближайший источник не тот, что мешает (" + found + ")";
        }
        bool remote = false;
        // When local interaction is not possible, the companion may break remotely only with the
        // right and remote viewing. Otherwise it asks the commander to come within 3 m and returns
        // without counting a failure.
        if (why.Length == 0 && !body.CanInteractLocally()) {
            if (s.RightToBreak && body.CanViewRemotely()) remote = true;
            else {
                obsComeCloseUntil = now + 6f;
                ObstacleSay(ObstacleText.Format(ObsText("obstacle.status.comeclose", "Чтобы срубить {0} ({1}), подойди ко мне на 3 м, чтобы между нами ничего не было", "To cut {0} ({1}) I need you within 3 m of me with nothing between us"),
                    new[] { ObstacleClassifier.What(kind, ObsEnglish), ObstacleToolWord(s.Blocker.ToolSkill) }), "come-close", id, true);
                return;
            }
        }
        if (why.Length == 0) {
            DialogueExecutionResult result;
            if (remote) {
                // The commander is known to be non-null here, because an empty why means every
                // earlier check passed.
                CompanionDiagnostics.Record(body, "obstacle-remote-right", "the Autonomy right replaces the 3 m gate of the break order: "
                    + kind + " " + s.Blocker.Prefab + ", commander "
                    + Vector3.Distance(transform.position, commander.transform.position).ToString("0.0") + " m away");
                using (RemoteTalkScope.Enter(body)) {
                    // Asks for one item within 12 m. Inside the scope the order is treated as
                    // remote talk.
                    result = body.StartHarvest(commander, item, 1, 12f);
                }
            } else {
                result = body.StartHarvest(commander, item, 1, 12f);
            }
            if (result.Success) {
                // Saves the command id written by the harvest order. ObstacleBreakStep and the
                // Follow restore compare against it to tell whether the order is still this one.
                obsPrevMode = CompanionMode.Follow;
                obsBreakCommand = m_nview.GetZDO().GetLong("lc_last_command", 0L);
                obsPhase = ObsPhase.BreakWait;
                obsBreakDeadline = now + ObsBreakSeconds;
                obsBreakRoot = probe.Root;
                obsPhaseStart = now;
                obsBook.NoteBreakStarted(id, now);
                ObstacleSay(ObstacleText.Format(ObsText("obstacle.status.break", "Ломаю {0} ({1}): другого пути нет", "Breaking {0} ({1}): there is no other way"),
                    new[] { ObstacleClassifier.What(kind, ObsEnglish), ObstacleToolWord(s.Blocker.ToolSkill) }), "break", id, true);
                return;
            }
            // A failed harvest start uses its message as the reason for the blocked text below.
            why = result.Message;
        }
        // Any path that reaches here with a reason counts as a failed break for this blocker and
        // is spoken as blocked, with the reason in brackets.
        obsBook.NoteBreakFinished(id, false, now);
        var refused = new ObstacleDecision {
            Rung = ObstacleRung.Blocked, Reason = ObstacleReason.BreakFailedBefore,
            JumpWhy = ObstacleJumpRules.ReasonOf(s.Jump.Verdict)
        };
        ObstacleSay(ObstacleText.BlockedText(kind, refused, ObsEnglish, ObstacleToolWord(s.Blocker.ToolSkill), ObsText) + " (" + why + ")", "break-refused", id, true);
    }
    private static bool ObstacleSameSource(Component found, GameObject root) {
        if (found == null || root == null) return false;
        // Matches when the found component is on the blocker root or below it, or when the root
        // lies below the component.
        return found.gameObject == root || found.transform.IsChildOf(root.transform) || root.transform.IsChildOf(found.transform);
    }
    // Waiting on the native harvest: it drives the body, this only watches for the end.
    private bool ObstacleBreakStep(float now) {
        // A destroyed blocker reads as null through Unity's overloaded comparison, so gone is true
        // once it is removed.
        bool gone = obsBreakRoot == null;
        bool collected = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("lc_forage_collected", 0) >= 1;
        bool modeChanged = body.Mode != CompanionMode.Forage;
        // Another command has replaced the harvest order. The break ends without a result in
        // obsBook and without restoring Follow.
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("lc_last_command", 0L) != obsBreakCommand) {
            obsPhase = ObsPhase.None;
            obsBreakRoot = null;
            CompanionDiagnostics.Record(body, "obstacle-break-end", "a new command replaced the break; nothing restored");
            return false;
        }
        // Success means the blocker is gone or at least one item was collected. A mode change or
        // the deadline ends the break as not finished.
        if (gone || collected || modeChanged || now > obsBreakDeadline) {
            ObstacleFinishBreak(gone || collected, gone ? "blocker gone" : collected ? "order complete" : modeChanged ? "mode changed" : "deadline");
            return false;
        }
        return false;
    }
    private void ObstacleRememberFailedBreak(long id, float now) {
        // When the map reaches 16 entries it is emptied completely before the new entry is added,
        // which keeps it small.
        if (obsFailedBreaks.Count >= 16) obsFailedBreaks.Clear();
        obsFailedBreaks[id] = now + ObsFailedBreakMemorySeconds;
    }
    private bool ObstacleBreakFailedRecently(long id, float now) =>
        obsFailedBreaks.TryGetValue(id, out float until) && now < until;
    private void ObstacleBeginRestoreFollow(long harvestCommand) {
        obsRestorePending = true;
        obsRestoreCommand = harvestCommand;
        // A NextAt of zero lets the first attempt run at once, inside this call.
        obsRestoreNextAt = 0f;
        obsRestoreUntil = Time.time + 20f;
        ObstacleRestoreTick();
    }
    // Back to Follow after the break, retried once a second while the harvest order is still ours.
    private void ObstacleRestoreTick() {
        if (!obsRestorePending) return;
        float now = Time.time;
        // The restore continues only while the companion is alive, still in Forage mode and still
        // under the same harvest command. Anything else drops it silently.
        bool stillOurs = !body.IsDead() && body.Mode == CompanionMode.Forage && m_nview != null && m_nview.IsValid()
            && m_nview.GetZDO().GetLong("lc_last_command", 0L) == obsRestoreCommand;
        if (!stillOurs) { obsRestorePending = false; return; }
        if (now > obsRestoreUntil) {
            obsRestorePending = false;
            CompanionDiagnostics.Record(body, "obstacle-break-end", "Follow could not be restored within 20 s; the harvest order stays");
            return;
        }
        if (now < obsRestoreNextAt) return;
        obsRestoreNextAt = now + 1f;
        // Uses a local command when possible, otherwise a remote one. A failed command leaves the
        // restore pending for the next one-second try.
        if (!(body.CanInteractLocally() ? body.Command(CompanionMode.Follow) : body.CommandRemotely(CompanionMode.Follow))) return;
        obsRestorePending = false;
        CompanionDiagnostics.Record(body, "obstacle-break-end", "Follow restored after the break");
    }
    private void ObstacleFinishBreak(bool success, string why) {
        var was = obsPhase;
        // The phase is cleared before the check, so a second call, or a call from another phase,
        // only resets the phase and does nothing else.
        obsPhase = ObsPhase.None;
        if (was != ObsPhase.BreakWait) return;
        long id = obsId;
        obsBook.NoteBreakFinished(id, success, Time.time);
        if (!success) ObstacleRememberFailedBreak(id, Time.time);
        CompanionDiagnostics.Record(body, "obstacle-break-end", (success ? "ok" : "not finished") + "; " + why);
        // Follow is restored only when the break started from Follow and the companion is still
        // foraging.
        if (body.Mode == CompanionMode.Forage && obsPrevMode == CompanionMode.Follow) ObstacleBeginRestoreFollow(obsBreakCommand);
        if (success)
            ObstacleSay(ObstacleText.Format(ObsText("obstacle.done", "Путь свободен: {0} убран", "The way is clear: {0} is gone"),
                new[] { ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish) }), "done", id, false);
        // Cleared last, after the success line is spoken.
        obsBreakRoot = null;
    }
}
