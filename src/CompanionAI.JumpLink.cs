/*
 * Decides whether the companion should cross a blocking wall by jumping, then runs and settles
 * that crossing. JumpLinkCandidate grounds the takeoff, probes the wall, fills a JumpLinkInput and
 * asks ObstacleJumpLinkRules.Decide. When the target is unreachable it also weighs ways back from
 * the landing: a walking path, a remembered home, or a reverse jump found by JumpLinkWayBack. A
 * true result arms the jumpLink* fields. JumpLinkStart later re-measures the wall, waits while
 * tired or wet, and hands the flight to the general obs* phases with jumpLinkSession set.
 * JumpLinkFlightEnded then records a home or counts tries, and JumpLinkFail leaves a timed note
 * against the goal.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
  public sealed partial class CompanionAI : BaseAI {
    /// <summary>
    /// Measures the wall ahead of a takeoff and decides whether to link across it by jumping. Every
    /// exit sets d and facts. Only a true return arms the jumpLink* link state and clears the path
    /// failure counters.
    /// </summary>
    bool JumpLinkCandidate(Vector3 takeoff, Vector3 dir, Vector3 goal, JumpLinkInput i,
      float now, out JumpLinkDecision d, out string facts) {
      facts = "";
      Vector3 feet;
      float slope;
      // Without ground, Decide still runs on the input exactly as the caller passed it, since no
      // probe facts have been added yet.
      if (!JumpLinkGround(takeoff, out feet, out slope)) {
        d = ObstacleJumpLinkRules.Decide(in i);
        facts = "no ground under the takeoff " + JumpLinkPointText(takeoff);
        return false;
      }
      // The probe starts from the grounded feet rather than the raw takeoff, so heights are
      // measured from where the body will actually stand.
      ObstacleProbeResult landing = ObstacleProbe.MeasureFrom(body, feet, dir, ObstacleSettings.ProtectRadius, false);
      // A hit without a collider does not count as solid.
      i.BlockerSolid = landing.Hit && landing.Collider != null;
      if (!i.BlockerSolid) {
        d = ObstacleJumpLinkRules.Decide(in i);
        facts = "nothing solid ahead of " + JumpLinkPointText(feet);
        return false;
      }
      // The root object's instance id is preferred and Facts.Id is the fallback. This id keys the
      // linkBook try count and becomes jumpLinkId.
      long id = landing.Root != null ? landing.Root.GetInstanceID() : landing.Facts.Id;
      ObstacleFacts f = landing.Facts;
      i.Kind = f.Kind;
      i.Moving = f.Moving;
      i.FireOrHazard = landing.LandingHazard || ObstacleIsFireSource(in landing);
      i.JumpTries = linkBook.JumpTries(id);
      // The cap of two tries matches the literal 2 used in the JumpLinkStart diagnostics and in
      // JumpLinkFlightEnded.
      i.JumpTriesMax = 2;
      ObstacleJumpInput jumpIn = JumpLinkInputOf(in landing, slope);
      i.JumpIn = ObstacleJumpRules.Evaluate(in jumpIn);
      i.CarryWeight = body.GetInventory().GetTotalWeight();
      i.CarryLimit = body.MaxCarryWeight();
      // This first decision sees only the inbound jump, so the way-out fields still hold the
      // caller's values.
      d = ObstacleJumpLinkRules.Decide(in i);
      // back stays at the landing point unless JumpLinkWayBack runs and picks a wall.
      Vector3 back = landing.LandingPoint;
      // NaN marks that no way-out wall was measured, and facts then print "not measured".
      float jumpOutHeight = float.NaN;
      // Only an unreachable-target verdict pays for the extra path searches from the landing.
      // Every other verdict keeps the first decision.
      if (d.Verdict == JumpLinkVerdict.TargetUnreachable) {
        Vector3 land = landing.LandingPoint;
        i.TargetPathFromLanding = JumpLinkFullPath(land, goal);
        if (i.TargetPathFromLanding) {
          // The walking way back is checked only when the goal can be reached from the landing at
          // all.
          i.WayOutPathFull = JumpLinkFullPath(land, feet);
          // True only when there is no walking way back, a home is remembered and its window up to
          // jumpLinkHomeUntil has not passed.
          i.LandingReachesHome = !i.WayOutPathFull && jumpLinkHome && now <= jumpLinkHomeUntil
            && JumpLinkFullPath(land, jumpLinkHomeTakeoff);
          // A reverse jump is searched for only when neither a walking path nor the home offers a
          // way back.
          if (!i.WayOutPathFull && !i.LandingReachesHome)
            JumpLinkWayBack(land, dir, feet, ref i, out back, out jumpOutHeight);
        }
        // The decision is made again with the way-out facts filled in.
        d = ObstacleJumpLinkRules.Decide(in i);
      }
      // facts are built whether or not the link is taken, so a refusal still reports every
      // measurement.
      facts = "in=" + i.JumpIn.Verdict + " h=" + JumpLinkNumberText(f.Height) + " t=" + JumpLinkNumberText(f.Thickness)
        + " reach=" + JumpLinkNumberText(i.JumpIn.Reach) + "/" + JumpLinkNumberText(i.JumpIn.Needed)
        + " usable=" + JumpLinkNumberText(i.JumpIn.UsableHeight) + " apex=" + JumpLinkNumberText(i.JumpIn.Apex)
        + "; out: path=" + i.WayOutPathFull + " home=" + i.LandingReachesHome
        + " jump=" + (i.JumpOutLandsBack || !float.IsNaN(jumpOutHeight)
          ? i.JumpOut.Verdict + " h=" + JumpLinkNumberText(jumpOutHeight) + " usable=" + JumpLinkNumberText(i.JumpOut.UsableHeight)
            + " wet=" + jumpIn.Wet + " landsBack=" + i.JumpOutLandsBack
          : "not measured")
        + "; jumpForce=" + JumpLinkNumberText(jumpIn.JumpForce) + " g=" + JumpLinkNumberText(jumpIn.Gravity)
        + " skill=" + JumpLinkNumberText(jumpIn.JumpSkill01) + " fwd=" + JumpLinkNumberText(jumpIn.JumpForceForward)
        + " v=" + JumpLinkNumberText(jumpIn.HorizontalSpeed) + " cap=" + JumpLinkNumberText(1.3f)
        + "; targetFromLanding=" + i.TargetPathFromLanding + "; kind=" + f.Kind + "; prefab=" + f.Prefab
        + "; takeoff=" + JumpLinkPointText(feet)
        + "; landDy=" + JumpLinkNumberText(landing.LandingHeightDelta) + "; load=" + JumpLinkNumberText(i.CarryWeight) + "/"
        + JumpLinkNumberText(i.CarryLimit) + "; tries=" + i.JumpTries + "/" + i.JumpTriesMax;
      if (!d.Link) return false;
      // The link is armed but not yet crossing. JumpLinkStart sets jumpLinkSession once the run-up
      // begins.
      jumpLinkActive = true;
      jumpLinkSession = false;
      jumpLinkGoal = goal;
      jumpLinkTakeoff = feet;
      jumpLinkDir = dir;
      jumpLinkBack = back;
      jumpLinkId = id;
      // A rootless wall stores 0 here, and JumpLinkSameWall also uses 0 for a rootless live probe.
      jumpLinkRoot = landing.Root != null ? landing.Root.GetInstanceID() : 0;
      // The near and landing points are compared later within 1 m to recognise the same crossing.
      jumpLinkNear = landing.NearPoint;
      jumpLinkLanding = landing.LandingPoint;
      jumpLinkHeight = f.Height;
      jumpLinkPieceNote = "";
      jumpLinkByJump = d.WayOutByJump;
      jumpLinkByHome = d.WayOutByHome;
      // The link expires 25 s from now unless a tired or wet wait pushes jumpLinkUntil later.
      jumpLinkUntil = now + 25f;
      // A value of -1 means no tired or wet wait has started yet.
      jumpLinkTiredSince = -1f;
      jumpLinkWetSince = -1f;
      jumpLinkWhat = ObstacleClassifier.What(f.Kind, ObsEnglish);
      // Clearing the failure and retry state lets navigation toward the link start fresh.
      pathFailures = 0;
      retryDelay = 0f;
      moving = recoveryActive = navigationFailureReported = false;
      CompanionDiagnostics.Record(body, "jump-link", "LINK " + d + "; " + facts);
      return true;
    }

    /// <summary>
    /// Searches sideways along the landing side, in JumpLinkBackOffsets order, for a spot to jump back
    /// over the same wall. back and height keep the first wall assessed, and a later wall replaces
    /// them only when its plan is Ok. The search stops at the first Ok plan with no hazard and a
    /// walking path to the takeoff.
    /// </summary>
    void JumpLinkWayBack(Vector3 landing, Vector3 dir, Vector3 takeoffFeet, ref JumpLinkInput i,
      out Vector3 back, out float height) {
      back = landing;
      height = float.NaN;
      i.JumpOutLandsBack = false;
      bool assessed = false;
      // dir is turned 90° in the horizontal plane. For example, dir (0,0,1) gives (1,0,0).
      Vector3 toward = new Vector3(dir.z, 0f, -dir.x);
      foreach (float off in JumpLinkBackOffsets) {
        Vector3 feet;
        float slope;
        // Offsets over an unloaded zone, or with no ground within the ray, are skipped.
        if (!JumpLinkGround(landing + toward * off, out feet, out slope)) continue;
        // The probe looks back toward the takeoff side along -dir.
        ObstacleProbeResult wall = ObstacleProbe.MeasureFrom(body, feet, -dir, ObstacleSettings.ProtectRadius, false);
        if (!wall.Hit || wall.Collider == null) continue;
        ObstacleJumpInput ji = ObstacleJumpLinkRules.WayOutInput(JumpLinkInputOf(in wall, slope));
        ObstacleJumpPlan check = ObstacleJumpRules.Evaluate(in ji);
        // For example, if the first offset gives a plan that is not Ok and a later one gives an Ok
        // plan next to a hazard, back and height come from the later one. JumpOutLandsBack stays
        // false and the search goes on.
        if (!assessed || check.Ok) {
          assessed = true;
          i.JumpOut = check;
          back = feet;
          height = wall.Facts.Height;
        }
        // Success also needs a walking path from this wall's landing to the original takeoff feet.
        // Only then does JumpOutLandsBack become true and the search end.
        if (check.Ok && !wall.LandingHazard && !ObstacleIsFireSource(in wall)
            && JumpLinkFullPath(wall.LandingPoint, takeoffFeet)) { i.JumpOutLandsBack = true; return; }
      }
    }

    /// <summary>
    /// Combines the body's wet status effect with environment wetness. An exception from
    /// EnvMan.IsWet is swallowed and leaves rain false.
    /// </summary>
    bool JumpLinkWetNow() {
      bool re = CompanionWeather.Wet(body.GetSEMan() != null
        && body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
      bool rain = false;
      try { rain = EnvMan.instance != null && CompanionWeather.Wet(EnvMan.IsWet()); }
      catch (Exception) { }
      return ObstacleJumpLinkRules.WetNow(re, rain);
    }

    /// <summary>
    /// Builds a jump input from body stats and probe facts. The move stamina rate falls back to 1
    /// when it is not positive.
    /// </summary>
    ObstacleJumpInput JumpLinkInputOf(in ObstacleProbeResult probe, float slope) {
      float cost = ObstacleJumpRules.StaminaCost(body.m_jumpStaminaUsage,
        body.GetEquipmentMovementModifier(), body.GetEquipmentJumpStaminaModifier(),
        Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f);
      ObstacleFacts f = probe.Facts;
      // BodyRadius and LedgeCap are fixed constants, and the 1.3 cap is the same value that facts
      // print. Gravity is made positive with Abs.
      return new ObstacleJumpInput {
        ObstacleHeight = f.Height,
        Thickness = f.Thickness,
        JumpForce = body.m_jumpForce,
        JumpForceForward = body.m_jumpForceForward,
        Gravity = Mathf.Abs(Physics.gravity.y),
        JumpSkill01 = body.GetSkillFactor(Skills.SkillType.Jump),
        HorizontalSpeed = body.m_speed * (1f + body.GetEquipmentMovementModifier()),
        BodyRadius = 0.4f,
        Stamina = body.Stamina,
        MaxStamina = body.GetMaxStamina(),
        StaminaCost = cost,
        Encumbered = body.IsEncumbered(),
        InWater = body.IsSwimming() || body.InWater(),
        InCombat = observedEnemies > 0 || realThreats > 0,
        Wet = JumpLinkWetNow(),
        SlopeUnderFeetDegrees = slope,
        HeadroomClear = probe.HeadroomClear,
        RunUpClear = probe.RunUpClear,
        LandingKnown = probe.LandingKnown,
        LandingSupported = probe.LandingSupported,
        LandingHeightDelta = probe.LandingHeightDelta,
        LandingEdgeDrop = probe.LandingEdgeDrop,
        LandingLiquidDepth = probe.LandingLiquidDepth,
        LandingSlopeDegrees = probe.LandingSlopeDegrees,
        LandingHazard = probe.LandingHazard,
        LedgeCap = 1.3f,
        Link = true
      };
    }

    /// <summary>
    /// Casts from 0.6 m above the point down 2 m, so ground is found from 0.6 m above to 1.4 m
    /// below it. On failure, feet stay at the point and slope at 0.
    /// </summary>
    static bool JumpLinkGround(Vector3 point, out Vector3 feet, out float slope) {
      feet = point;
      slope = 0f;
      if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) return false;
      if (!Physics.Raycast(point + Vector3.up * 0.6f, Vector3.down,
          out RaycastHit hit, 2f,
          LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
          QueryTriggerInteraction.Ignore)) return false;
      feet = hit.point;
      // Slope is the angle between the ground normal and up, so flat ground gives 0°.
      slope = Vector3.Angle(hit.normal, Vector3.up);
      return true;
    }

    /// <summary>A full path from one place to another whose first point stands
    /// close to the place the walk begins.</summary>
    bool JumpLinkFullPath(Vector3 from, Vector3 to) {
      // jumpLinkPath is shared and overwritten by every call.
      jumpLinkPath.Clear();
      // A failed query or an empty path both count as no path.
      if (!Pathfinding.instance.GetPath(from, to, jumpLinkPath, m_pathAgentType, true, false, false)
          || jumpLinkPath.Count == 0) return false;
      Vector3 start = jumpLinkPath[0];
      // The path must start within 0.75 m horizontally and 1 m vertically of from. For example,
      // from at y=10 and a start at y=11.5 return false, so a path snapped to a distant navmesh
      // point does not count.
      return FlatLength(start - from) <= 0.75f
        && Mathf.Abs(start.y - from.y) <= 1f;
    }

    #region the crossing
    /// <summary>The takeoff stands and the wall is again the one that was measured.</summary>
    bool JumpLinkStart(float now) {
      // The probe is taken from the body's current position along the stored link direction.
      ObstacleProbeResult probe = ObstacleProbe.Measure(body, jumpLinkDir, ObstacleSettings.ProtectRadius);
      int root = probe.Root != null ? probe.Root.GetInstanceID() : 0;
      if (!JumpLinkSameWall(in probe, root)) {
        JumpLinkFail(ObsEnglish ? "the wall is not where I measured it" : "стена не там, где я её измерил", now);
        return false;
      }
      // Hazards are checked on the live probe, not on the measurement taken when the link was
      // armed.
      if (probe.LandingHazard || ObstacleIsFireSource(in probe)) {
        JumpLinkFail(ObsEnglish ? "fire or lava at the wall" : "у стены огонь или лава", now);
        return false;
      }
      // Slope here comes from ObstacleSlopeUnderFeet, not from the ground raycast.
      ObstacleJumpInput ji = JumpLinkInputOf(in probe, ObstacleSlopeUnderFeet());
      ObstacleJumpPlan plan = ObstacleJumpRules.Evaluate(in ji);
      if (!plan.Ok) {
        // A tired body waits instead of failing. Each tick pushes jumpLinkUntil at least 2 s ahead, and
        // the window counts from the first tired tick.
        if (plan.Verdict == ObstacleJumpVerdict.TooTired) {
          // For example, if the body is first tired at t=100, it waits while t<145. From t=145 on,
          // it falls through to the wet check and then to failure.
          if ((jumpLinkTiredSince < 0f || now - jumpLinkTiredSince < 45f)) {
            if (jumpLinkTiredSince < 0f) jumpLinkTiredSince = now;
            jumpLinkUntil = Mathf.Max(jumpLinkUntil, now + 2f);
            body.Status = ObsText("obstacle.wait.tired", "Перевожу дух перед прыжком: {0}", "Catching my breath before the jump: {0}")
              .Replace("{0}", jumpLinkWhat);
            return true;
          }
        }
        // The wet wait allows up to 30 s from the first wet tick, and only when wetness is the
        // sole blocker.
        if (ObstacleJumpLinkRules.WetBlocksOnly(in ji, in plan)
            && (jumpLinkWetSince < 0f || now - jumpLinkWetSince < 30f)) {
          if (jumpLinkWetSince < 0f) jumpLinkWetSince = now;
          jumpLinkUntil = Mathf.Max(jumpLinkUntil, now + 2f);
          body.Status = (ObsEnglish
            ? "Waiting for the wall to dry before the jump: "
            : "Жду, пока подсохнет, чтобы перепрыгнуть: ") + jumpLinkWhat;
          return true;
        }
        JumpLinkFail(ObstacleText.Raw(ObstacleText.WhyKey(ObstacleJumpRules.ReasonOf(plan.Verdict),
          ObstacleProtection.None), ObsEnglish) + " (h=" + JumpLinkNumberText(probe.Facts.Height)
          + (ji.Wet ? ", wet" : "") + ")", now);
        return false;
      }
      // Both wait clocks reset once a plan is Ok, so a later wait starts a new window.
      jumpLinkTiredSince = -1f;
      jumpLinkWetSince = -1f;
      obsProbe = probe;
      obsId = jumpLinkId;
      obsPlan = plan;
      obsDir = jumpLinkDir;
      obsStart = transform.position;
      obsPhase = ObsPhase.RunUp;
      obsPhaseStart = now;
      obsNoJump = false;
      obsFired = false;
      obsPeakSpeed = 0f;
      // From here the general obstacle phases run the flight. jumpLinkSession routes its end to
      // JumpLinkFlightEnded.
      obsJumpCommand = navigationCommand;
      jumpLinkSession = true;
      // Recording the jump here makes the try count in JumpLinkFlightEnded include it.
      linkBook.NoteJump(jumpLinkId, now);
      string say = ObsText("obstacle.status.jump", "Перепрыгиваю: {0}", "Jumping over: {0}").Replace("{0}", jumpLinkWhat);
      body.Status = say;
      CompanionStatusReporter.Note(this, ActivityHintKind.NoPath, say);
      CompanionDiagnostics.Record(body, "jump-link-start", "h=" + JumpLinkNumberText(probe.Facts.Height)
        + "; t=" + JumpLinkNumberText(probe.Facts.Thickness) + "; usable=" + JumpLinkNumberText(plan.UsableHeight)
        + "; takeoff=" + JumpLinkNumberText(plan.TakeoffDistance) + "; try " + linkBook.JumpTries(jumpLinkId) + "/"
        + 2 + jumpLinkPieceNote);
      return true;
    }

    /// <summary>
    /// Sets jumpLinkPieceNote as a side effect, which the JumpLinkStart diagnostics append.
    /// </summary>
    bool JumpLinkSameWall(in ObstacleProbeResult probe, int root) {
      jumpLinkPieceNote = "";
      bool hit = probe.Hit && probe.Collider != null;
      bool root0 = hit && root == jumpLinkRoot;
      // Distances and height are NaN when nothing solid was hit.
      float near = hit ? FlatLength(probe.NearPoint - jumpLinkNear) : float.NaN;
      float lad = hit ? FlatLength(probe.LandingPoint - jumpLinkLanding) : float.NaN;
      float h = hit ? probe.Facts.Height : float.NaN;
      // A different root is still accepted as the same wall only when both points lie within 1 m
      // and the live landing has a path to the goal.
      bool roofBack = hit && !root0 && near <= 1f && lad <= 1f
        && JumpLinkFullPath(probe.LandingPoint, jumpLinkGoal);
      if (!ObstacleJumpLinkRules.SameCrossing(hit, root0, near, lad, jumpLinkHeight, h, roofBack)) {
        CompanionDiagnostics.RecordPriority(body, "jump-link-mismatch",
          (hit ? (root0 ? "same root" : "other root") : "no solid hit") + "; body "
          + JumpLinkNumberText(FlatLength(transform.position - jumpLinkTakeoff)) + " m from the takeoff; near +" + JumpLinkNumberText(near)
          + " m, landing +" + JumpLinkNumberText(lad) + " m, h " + JumpLinkNumberText(h) + " vs " + JumpLinkNumberText(jumpLinkHeight)
          + "; path from the live landing " + roofBack);
        return false;
      }
      // A different root that passed is reported as another piece of the same wall.
      if (!root0) {
        jumpLinkPieceNote = "; other piece of the same wall (near +" + JumpLinkNumberText(near) + " m, landing +"
          + JumpLinkNumberText(lad) + " m, h " + JumpLinkNumberText(h) + " vs " + JumpLinkNumberText(jumpLinkHeight) + ")";
      }
      return true;
    }
    #endregion

    #region the session's end
    void JumpLinkFlightEnded(bool passed, string why) {
      // Without an active session this call does nothing, so repeated calls are harmless.
      if (!jumpLinkSession) return;
      jumpLinkSession = false;
      float now = Time.time;
      pathFailures = 0;
      retryDelay = 0f;
      moving = recoveryActive = navigationFailureReported = false;
      if (passed) {
        if (jumpLinkByJump) {
          // The way out was the activated jump, so the way back is the same
          // manoeuvre in reverse.
          jumpLinkHome = true;
          jumpLinkHomeTakeoff = jumpLinkTakeoff;
          jumpLinkHomeBack = jumpLinkBack;
          jumpLinkHomeDir = jumpLinkDir;
          // The home stays usable until JumpLinkHomeSeconds from now, which JumpLinkCandidate
          // checks against jumpLinkHomeUntil.
          jumpLinkHomeUntil = now + JumpLinkHomeSeconds;
        } else if (jumpLinkByHome) jumpLinkHome = false;
        // The link closes only on a pass. On a miss it stays active below.
        jumpLinkActive = false;
        CompanionDiagnostics.Record(body, "jump-link-end", "passed (" + why + "); way back "
          + (jumpLinkByJump ? "by the reverse jump " + JumpLinkPointText(jumpLinkBack) : jumpLinkByHome ? "home reached" : "by a path")
          + "; home=" + jumpLinkHome);
        return;
      }
      int tries = linkBook.JumpTries(jumpLinkId);
      CompanionDiagnostics.Record(body, "jump-link-end", "not passed (" + why + "); try " + tries
        + "/" + 2);
      // A second missed try fails the link.
      if (tries >= 2) {
        JumpLinkFail(ObsEnglish ? "my jumps did not carry me over" : "прыжки не перенесли меня через преграду", now);
        return;
      }
      // With tries left, the link stays active with a fresh 25 s window.
      jumpLinkUntil = now + 25f;
    }

    /// <summary>
    /// Leaves a note against the goal until now + JumpLinkFailedSeconds and closes both the link and the
    /// session.
    /// </summary>
    void JumpLinkFail(string why, float now) {
      string note = (ObsEnglish ? "Jumping over " : "Прыжок через ") + jumpLinkWhat
        + (ObsEnglish ? " failed: " : " не удался: ") + why;
      CompanionDiagnostics.Record(body, "jump-link-failed", why + "; goal " + JumpLinkPointText(jumpLinkGoal));
      // The note is kept against the goal until JumpLinkFailedSeconds from now.
      JumpLinkNote(jumpLinkGoal, note, now + JumpLinkFailedSeconds);
      body.Status = note;
      CompanionStatusReporter.Note(this, ActivityHintKind.NoPath, note);
      jumpLinkActive = false;
      jumpLinkSession = false;
    }

    /// <summary>
    /// Closes the link but leaves the session, counters and note untouched.
    /// </summary>
    void JumpLinkDrop(string why) {
      jumpLinkActive = false;
      CompanionDiagnostics.Record(body, "jump-link-drop", why);
    }

    /// <summary>
    /// Only one note is kept, and a later call overwrites it.
    /// </summary>
    void JumpLinkNote(Vector3 goal, string text, float until) {
      jumpLinkNoteGoal = goal;
      jumpLinkNote = text;
      jumpLinkNoteUntil = until;
    }
    #endregion
  }
}
