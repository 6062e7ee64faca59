/*
 * Breaks a rock that blocks the path with a pickaxe-class tool. ObstacleRockAccepts checks the
 * mode, any running swing and a native harvest target, and caches that target in
 * obsPreparedTarget. ObstacleBeginRockBreak equips a tool, resets the rock* state and starts
 * rockSession in the RockBreak phase, or records a refusal. ObstacleRockStep runs each tick: it
 * builds a RockTick, lets rockSession choose a step, and waits, repositions, walks or swings.
 * ObstacleRockPartDone moves on to the next part of the same rock or finishes the break.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
  public sealed partial class CompanionAI : BaseAI {
    #region refusal

    /// <summary>The mode may travel, no other attack runs, the source still stands
    /// and names a target it can take apart.</summary>
    bool ObstacleRockAccepts(in ObstacleProbeResult probe) {
      // Clearing on entry means a refusal leaves no stale target for ObstacleBeginRockBreak.
      obsPreparedTarget = null;
      obsBreakWhy = "";
      if (!ObstacleRockRules.ModeMayBreak((int)body.Mode)) {
        obsBreakWhy = ObsEnglish ? "this mode does not travel" : "в этом режиме я не иду";
        return false;
      }
      if (body.HasHarvestAttack || body.InAttack()) {
        obsBreakWhy = ObsEnglish ? "a swing is running" : "идёт другой удар";
        return false;
      }
      if (probe.Source == null || probe.Collider == null) {
        obsBreakWhy = ObsEnglish ? "no native source" : "нет нативного источника";
        return false;
      }
      // The refusal reason from the target lookup becomes obsBreakWhy.
      if (!NativeHarvestTargets.TryForObstacle(body, probe.Source, probe.Collider,
          out NativeHarvestTarget target, out string why)) {
        obsBreakWhy = why;
        return false;
      }
      obsPreparedTarget = target;
      return true;
    }
    #endregion

    #region the break

    void ObstacleBeginRockBreak(in ObstacleSituation s, in ObstacleProbeResult probe, float now) {
      long id = s.Blocker.Id;
      ObstacleKind kind = s.Blocker.Kind;
      string why = "";
      NativeHarvestTarget target = obsPreparedTarget;
      // With no prepared target the lookup runs again. If it fails, why falls back to "no native
      // source" when empty and control goes to the refusal below. A failed tool equip also reaches
      // the refusal, carrying its own why.
      if (target == null && (probe.Source == null || probe.Collider == null
          || !NativeHarvestTargets.TryForObstacle(body, probe.Source, probe.Collider, out target, out why)))
        why = why.Length > 0 ? why : "no native source";
      else if (body.TryEquipHarvestTool(target, out ItemDrop.ItemData tool, out why)) {
        rockTarget = target;
        rockRoot = probe.Root;
        // Resets all per-break stand, swing and refusal state.
        rockStandKnown = rockDenied = rockCharacter = rockStamina = false;
        rockRefusedX.Clear();
        rockRefusedZ.Clear();
        rockFaceSince = -1f;
        rockRetryReady = false;
        // Remembers the last command stored on the ZDO. ObstacleRockStep ends the break when that
        // value changes.
        rockCommand = m_nview.GetZDO().GetLong("lc_last_command", 0L);
        rockWindowAt = now;
        rockWindowPos = transform.position;
        // rockMoved starts at 1 m until the first 0.5 s window in ObstacleRockStep measures real
        // movement.
        rockMoved = 1f;
        rockSession.Start(now, s.EstimatedSwings, body.HarvestTriggersAccepted);
        obsPhase = ObsPhase.RockBreak;
        obsPhaseStart = now;
        obsBook.NoteBreakStarted(id, now);
        ObstacleSay(ObstacleText.Format(
          ObsText("obstacle.status.break", "Ломаю {0} ({1}): другого пути нет", "Breaking {0} ({1}): there is no other way"),
          new string[] { ObstacleClassifier.What(kind, ObsEnglish),
            ObstacleToolWord(NativeToolSkill.Pickaxes) }), "break", id, true);
        return;
      }
      // The refusal path records a failed break in obsBook.
      obsBook.NoteBreakFinished(id, false, now);
      ObstacleDecision refused = new ObstacleDecision {
        Rung = ObstacleRung.Blocked, Reason = ObstacleReason.BreakFailedBefore,
        JumpWhy = ObstacleJumpRules.ReasonOf(s.Jump.Verdict) };
      ObstacleSay(ObstacleText.BlockedText(kind, refused, ObsEnglish,
        ObstacleToolWord(NativeToolSkill.Pickaxes), ObsText)
        + (why.Length > 0 ? " (" + why + ")" : ""), "break-refused", id, true);
    }

    /// <summary>One session step. Done credits the part (or finishes the rock);
    /// Fail ends the break.</summary>
    bool ObstacleRockStep(float dt, float now) {
      NativeHarvestTarget target = rockTarget;
      Vector3 pos = transform.position;
      // Movement is sampled over 0.5 s windows. For example, moving 0.2 m in one window sets
      // rockMoved to 0.2 until the next window.
      if (now - rockWindowAt >= 0.5f) {
        rockMoved = Vector3.Distance(pos, rockWindowPos);
        rockWindowPos = pos;
        rockWindowAt = now;
      }
      bool sourceGone = target == null || !NativeHarvestTargets.ObstacleStillValid(target);
      // An invalid network view also counts as a new order.
      bool newOrder = m_nview == null || !m_nview.IsValid()
        || m_nview.GetZDO().GetLong("lc_last_command", 0L) != rockCommand;
      // Maximum durability from the tool facts is replaced by the current durability of a live
      // pickaxe-skill weapon that uses durability.
      ObstacleToolFacts(NativeToolSkill.Pickaxes, out _, out float maxDurability, out _);
      ItemDrop.ItemData live = body.GetCurrentWeapon();
      if (live != null && live.m_shared.m_useDurability
          && live.m_shared.m_skillType == Skills.SkillType.Pickaxes)
        maxDurability = live.m_durability;
      ItemDrop.ItemData tool = live;
      // The tool is re-equipped only while the break is still viable. If that fails, the break
      // ends with a Tool failure.
      if (target != null && !sourceGone && !newOrder && !body.IsDead() && !body.InAttack()) {
        if (!body.TryEquipHarvestTool(target, out ItemDrop.ItemData held, out string refused)) {
          rockTarget = null;
          ObstacleFinishRock(false, RockFail.Tool, refused);
          return false;
        }
        tool = held;
      }
      // Threat bundles enemies, an unsafe environment, death and swimming into one flag.
      RockTick tick = new RockTick {
        Now = now, Dt = dt,
        Threat = observedEnemies > 0 || realThreats > 0 || needs.UnsafeEnvironment
          || body.IsDead() || body.IsSwimming(),
        NewOrder = newOrder, SourceGone = sourceGone, InAttack = body.InAttack(),
        StandKnown = rockStandKnown, DistanceToStand = rockStandKnown ? Vector3.Distance(pos, rockStand) : 0f,
        MovedMeters = rockMoved, SwingDenied = rockDenied, SwingBlockedByCharacter = rockCharacter,
        StaminaRest = rockStamina, TriggersAccepted = body.HarvestTriggersAccepted,
        ToolDurability = maxDurability
      };
      RockDecision d = rockSession.Tick(in tick);
      switch (d.Step) {
        case RockStep.Done: return ObstacleRockPartDone(now);
        case RockStep.Fail: ObstacleFinishRock(false, d.Fail, ""); return false;
        case RockStep.Wait:
          StopMoving();
          body.Status = ObsText("obstacle.status.break", "Ломаю {0} ({1}): другого пути нет", "Breaking {0} ({1}): there is no other way")
            .Replace("{0}", ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish))
            .Replace("{1}", ObstacleToolWord(NativeToolSkill.Pickaxes));
          return true;
        // A stand already in use is recorded as refused before a new one is picked. If no stand is
        // available, the break ends with Stands.
        case RockStep.Reposition:
          if (tool == null) { StopMoving(); return true; }
          if (rockStandKnown) {
            rockRefusedX.Add(rockStand.x);
            rockRefusedZ.Add(rockStand.z);
            rockSession.StandChanged();
          }
          rockCharacter = rockDenied = false;
          rockFaceSince = -1f;
          if (!ObstaclePickRockStand(target, tool, out rockStand)) {
            rockStandKnown = false;
            ObstacleFinishRock(false, RockFail.Stands, "");
            return false;
          }
          rockStandKnown = true;
          StopMoving();
          return true;
        case RockStep.Walk:
          // Walks to the stand, stopping within 0.55 m.
          Go(dt, rockStand, 0.55f, true, CompanionMode.Follow, false, GaitGoal.Task, false);
          return true;
        default:
          // The default step aims and swings.
          if (tool == null) { StopMoving(); return true; }
          // Aims at the collider point closest to attack height above the feet. A NaN result
          // counts as a geometry denial for the next tick.
          Vector3 aim = NativeHarvestAlternativeSources.ClosestPoint(target.HitCollider,
            pos + Vector3.up * tool.m_shared.m_attack.m_attackHeight);
          if (float.IsNaN(aim.x)) { rockDenied = true; return true; }
          target.HitPoint = aim;
          body.SetLookDir(aim - body.m_eye.position);
          Vector3 aimFlat = aim - pos;
          aimFlat.y = 0f;
          float aimError = body.SitFacingError(aimFlat);
          // Beyond 12° of facing error, the body turns in place for up to 3 s from the first
          // misaligned tick and then swings regardless. For example, misaligned at t=10, it turns
          // until t=13.
          if (!float.IsNaN(aimError) && aimError > 12f) {
            if (rockFaceSince < 0f) rockFaceSince = now;
            if (now - rockFaceSince < 3f) {
              body.SitLookToward(aimFlat);
              StopMoving();
              body.Status = ObsText("obstacle.status.break", "Ломаю {0} ({1}): другого пути нет", "Breaking {0} ({1}): there is no other way")
                .Replace("{0}", ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish))
                .Replace("{1}", ObstacleToolWord(NativeToolSkill.Pickaxes));
              return true;
            }
          }
          bool swung = body.TryObstacleBreakSwing(target, out string swingWhy);
          // These flags feed the next RockTick: a geometry denial not caused by a character, a
          // character in the way, and stamina holding the swing.
          rockDenied = !swung && body.HarvestSwingGeometryDenied
            && !body.HarvestSwingBlockedByCharacter;
          rockCharacter = !swung && body.HarvestSwingBlockedByCharacter;
          rockStamina = !swung && body.StaminaHeldTheSwing;
          if (swung) rockFaceSince = -1f;
          // The swing's reason is shown unless stamina held it.
          if (!swung && !rockStamina) body.Status = swingWhy;
          return true;
      }
    }

    /// <summary>Crediting the part switches to the next part of the rock in place,
    /// without a new order or a spoken line.</summary>
    bool ObstacleRockPartDone(float now) {
      body.ClearHarvestAttack();
      // Falls back to the body's facing when obsDir is near zero, that is when sqrMagnitude is
      // 0.01 or less.
      Vector3 dir = obsDir.sqrMagnitude > 0.01f ? obsDir : transform.forward;
      ObstacleProbeResult look = ObstacleProbe.Measure(body, dir, ObstacleSettings.ProtectRadius);
      // NextPart is called only after the kind and protection checks pass, and the new target must
      // still be found. Any failure falls through to finishing the rock as a success.
      if (look.Hit && look.Source != null && look.Collider != null
          && ObstacleRockRules.OwnKind(look.Facts.Kind)
          && ObstacleProtectionRules.Check(in look.Facts, ObstacleSettings.ProtectRadius)
            == ObstacleProtection.None
          && rockSession.NextPart()
          && NativeHarvestTargets.TryForObstacle(body, look.Source, look.Collider,
            out NativeHarvestTarget next, out _)) {
        rockTarget = next;
        rockRoot = look.Root;
        rockStandKnown = rockDenied = rockCharacter = rockStamina = false;
        rockRefusedX.Clear();
        rockRefusedZ.Clear();
        rockFaceSince = -1f;
        CompanionDiagnostics.Record(body, "obstacle-rock-part", "part " + rockSession.SubRound + " of the rock; swings so far " + rockSession.Landed);
        return true;
      }
      ObstacleFinishRock(true, RockFail.None, "");
      return false;
    }
    #endregion
  }
}
