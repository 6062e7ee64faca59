/*
 * Drives the companion's movement in water, over rough terrain and in a group of followers.
 * Swim-reach judgements come from resampling a pathfinding route every 0.75 m for water depth. The
 * result goes to SwimReachRules, and each judgement is kept in an eight-slot ring cache. Terrain
 * facts come from raycasts ahead along the heading and are cached for 0.25 s. They feed the gait
 * rules, the commander-matching cap, sneaking and narrow-path steering. Loop supervisors can force
 * stuck-ladder rungs or task stalls. A crowd scan, refreshed once per second, ranks fellow
 * followers by ZDO ids so each one computes the same formation slot.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
  public sealed partial class CompanionAI : BaseAI {
    /// <summary>
    /// The turn-back reason is fixed to Danger here. While swTurnBack stays set, later calls skip
    /// the status and diagnostic and only continue through MvSwimAfter.
    /// </summary>
    bool MvSwimDangerBank(float dt, Player commander, float now) {
      if (!swTurnBack) {
        // first frame: choose once, report once - the mode itself flickers on geometry noise
        swTurnBack = true;
        swBackReason = SwimRules.TurnBackReason.Danger;
        swBackStatus = MvSwimText("move.swim.back", "Поворачиваю к ближайшему берегу, на который могу выбраться", "Turning to the nearest bank I can climb out on") + ": " + MvSwimText("move.swim.back." + ((int)swBackReason), SwimTexts.BackReasonRu(swBackReason), SwimTexts.BackReasonEn(swBackReason));
        CompanionDiagnostics.Record(body, "swim-back", "reason=Danger; stamina=" + F1(body.Stamina));
      }
      return MvSwimAfter(dt, commander, now);
    }
    /// <summary>
    /// Returns false whenever the companion is not actually afloat, so callers fall through to
    /// normal movement. Otherwise it steers toward a chosen bank, or toward the last dry point if
    /// no bank is valid.
    /// </summary>
    internal bool MvSwimThreatBank(float dt, Character threat) {
      // no escape condition may wait behind follow distance
      if (body == null || threat == null || !MovementExtraSettings.Water || !body.IsSwimming() || body.IsOnGround()) { return false; }
      try {
        float now = Time.time; Vector3 me = transform.position;
        // The bank is re-chosen at most once per second, aiming 20 m directly away from the
        // threat. For example, a threat 3 m east gives a probe point 20 m west.
        if (!mvBankValid || now - mvBankAt >= 1f) {
          Vector3 away = Flat(me - threat.transform.position);
          // A threat almost exactly above or below (under 0.1 m horizontally) gives no usable
          // direction, so the companion backs away from its facing.
          if (away.sqrMagnitude < 0.01f) { away = -transform.forward; }
          mvBankAt = now;
          MvChooseBank(me, me + (away.normalized * 20f));
        }
        Vector3 to = mvBankValid ? mvBankPoint : swLastDry;
        if (!mvBankValid && !swLastDryValid) { return false; }
        // The Humanoid agent can path through water, unlike the HumanoidNoSwim agent used for
        // dry-route checks.
        m_pathAgentType = Pathfinding.AgentType.Humanoid;
        body.Status = MvSwimText("move.swim.back", "Поворачиваю к ближайшему берегу, на который могу выбраться", "Turning to the nearest bank I can climb out on") + ": " + MvSwimText("move.swim.back." + ((int)SwimRules.TurnBackReason.Danger), SwimTexts.BackReasonRu(SwimRules.TurnBackReason.Danger), SwimTexts.BackReasonEn(SwimRules.TurnBackReason.Danger));
        return MvSwimSteer(dt, to, 0.5f, now);
      } catch (Exception e) { MvFault("swim-threat", e); return false; }
    }
    /// <summary>
    /// A fresh value on every read; a NaN cost marks the judgement as unknown.
    /// </summary>
    static SwimReach UnknownSwimReach {
      get { return new SwimReach { Kind = SwimReachKind.Unknown, Cost = float.NaN }; }
    }
    /// <summary>
    /// Judges whether a target can be reached by swimming. It returns Unknown when the feature is
    /// off, the companion is following, either point is non-finite, or an error occurs.
    /// </summary>
    internal SwimReach SwimReachTo(Vector3 target, Vector3 site, float unitWeight, int remainingUnits) {
      if (body == null || Pathfinding.instance == null || !MovementExtraSettings.Water || body.Mode == CompanionMode.Follow
          || !MovementTargetFinite(target) || !MovementTargetFinite(site)) { return UnknownSwimReach; }
      try {
        float now = Time.time;
        bool swimming = body.IsSwimming() && !body.IsOnGround();
        for (int i = 0; i < 8; i++) {
          SwimReachEntry cached = swimReachCache[i];
          // A slot counts only if it was written (At > 0) and its target lies within 1.5 m
          // horizontally. On land an entry expires after 4 s; while swimming any age is accepted,
          // so a verdict made on the bank holds throughout the swim.
          if (cached.At > 0f && Flat(cached.Target - target).magnitude <= 1.5f && (swimming || now - cached.At <= 4f)) { return cached.Reach; }
        }
        // No fresh analysis is run mid-swim or during a phase that forbids swimming; an uncached
        // target stays Unknown.
        if (swimming || MvPhaseForbidsSwim()) { return UnknownSwimReach; }
        Vector3 me = transform.position;
        SwimReachFacts facts = new SwimReachFacts { DryPath = Pathfinding.instance.HavePath(me, target, Pathfinding.AgentType.HumanoidNoSwim), RouteMeters = float.NaN };
        // Route analysis only runs when there is no dry HumanoidNoSwim path, so a dry route never
        // pays for depth sampling.
        if (!facts.DryPath && SwimReachAnalyze(me, target, out RouteWater route, out int count, out float meters)) {
          int exit = route.FirstExit < 0 ? count - 1 : route.FirstExit;
          // The sample between the first water entry and the first exit decides the ocean-biome
          // check. For example, entry 4 and exit 10 give sample 7. With no exit in 20 samples the
          // exit becomes 19, giving (4+19)/2 = 11. With no entry it is count/2.
          int middle = route.FirstEntry < 0 ? count / 2 : (route.FirstEntry + Mathf.Min(count - 1, exit)) / 2;
          Vector3 mid = swimReachPoints[Mathf.Clamp(middle, 0, count - 1)];
          Inventory inventory = body.GetInventory();
          facts.SwimPath = true;
          facts.SiteInWater = InSwimDepth(site, false);
          facts.RouteMeters = meters;
          facts.There = new SwimFacts { SwimMeters = route.SwimMeters, SwimSpeed = body.m_swimSpeed, Stamina = body.Stamina, MaxStamina = body.GetMaxStamina(),
            SwimDrainPerSecond = MvSwimDrain(), Encumbered = body.IsEncumbered(), EncumberedDrainPerSecond = MvEncumberedDrain(), CanSwim = body.m_canSwim,
            Danger = MvSwimDanger, SerpentNear = MvSwimSerpentNear(me, target), OceanBiome = MvSwimOcean(mid), FloorDepth = route.MaxDepth, ShoreMeters = route.FirstRunMeters * 0.5f };
          // A missing inventory passes NaN as the carried weight.
          facts.ReturnEncumbered = SwimReachRules.ReturnEncumbered(inventory != null ? inventory.GetTotalWeight() : float.NaN, body.MaxCarryWeight(), unitWeight, remainingUnits);
        }
        SwimReach reach = SwimReachRules.Judge(facts);
        // The ring overwrites the oldest slot, so at most eight recent targets are remembered.
        swimReachCache[swimReachCacheNext] = new SwimReachEntry { Target = target, At = now, Reach = reach };
        swimReachCacheNext = (swimReachCacheNext + 1) % 8;
        // Only Swim and Refused outcomes are logged, which keeps routine dry or unknown results
        // out of the diagnostics.
        if (reach.Kind == SwimReachKind.Swim || reach.Kind == SwimReachKind.Refused) {
          CompanionDiagnostics.Record(body, "swim-reach", reach.Kind + " " + reach.Refusal + "; there=" + reach.There + "; back=" + reach.Back +
            "; swim=" + F1(reach.SwimMeters) + " m; cost=" + F1(reach.Cost) + "; stamina=" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) +
            "; returnLoaded=" + facts.ReturnEncumbered + "; mode=" + body.Mode);
        }
        return reach;
      } catch (Exception e) {
        MovementSettings.Fault();
        CompanionDiagnostics.Record(body, "movement-fault", "swim-reach: " + e.GetType().Name + ": " + e.Message);
        return UnknownSwimReach;
      }
    }
    /// <summary>
    /// A point counts as standable only if its depth can be sampled and it is not swim-deep for
    /// this body. A Humanoid path must also exist from the current position.
    /// </summary>
    internal bool SwimStandOk(Vector3 point) {
      if (Pathfinding.instance == null || !MovementTargetFinite(point)) { return false; }
      if (!MvDepthAt(point.x, point.z, out _, out _, out float depth, true) || MovementWaterRules.Classify(depth, body.m_swimDepth) == WaterClass.Swim) { return false; }
      return Pathfinding.instance.HavePath(transform.position, point, Pathfinding.AgentType.Humanoid);
    }
    /// <summary>
    /// SwimReachTo calls this with solid false for the work site; everywhere else the default true
    /// applies.
    /// </summary>
    internal bool InSwimDepth(Vector3 point, bool solid = true) {
      return body != null && MovementTargetFinite(point) && MvDepthAt(point.x, point.z, out _, out _, out float depth, solid)
        && MovementWaterRules.Classify(depth, body.m_swimDepth) == WaterClass.Swim;
    }
    /// <summary>
    /// Holds the task swim while waiting on the bank, or while the body is still swimming or in
    /// water.
    /// </summary>
    internal bool TaskSwimHolds {
      get { return taskSwimActive && (taskSwimVerdict == SwimVerdict.WaitOnBank || (body != null && (body.IsSwimming() || body.InWater()))); }
    }
    /// <summary>
    /// Resamples the Humanoid path every 0.75 m of horizontal distance and fills swimReachDepths
    /// and swimReachPoints. It fails if there is no path, fewer than two corners, a failed depth
    /// sample, or more than MvSamples samples.
    /// </summary>
    bool SwimReachAnalyze(Vector3 from, Vector3 goal, out RouteWater route, out int count, out float meters) {
      route = default(RouteWater); count = 0; meters = 0f;
      swimReachCorners.Clear();
      if (!Pathfinding.instance.GetPath(from, goal, swimReachCorners, Pathfinding.AgentType.Humanoid, false, true, false) || swimReachCorners.Count < 2) { return false; }
      float carry = 0f;
      Vector3 last = swimReachCorners[0];
      if (!SwimReachSample(last, ref count)) { return false; }
      for (int i = 1; i < swimReachCorners.Count; i++) {
        Vector3 next = swimReachCorners[i];
        Vector3 leg = next - last; leg.y = 0f;
        float length = leg.magnitude;
        // meters sums horizontal leg lengths, including legs too short to sample.
        meters += length;
        // Near-zero legs leave carry untouched, so spacing stays continuous across them.
        if (length < 0.01f) { last = next; continue; }
        // carry is the distance walked since the last sample. For example, a 2 m leg samples at
        // 0.75 and 1.5, ending with carry 0.5, so the next leg's first sample lands at 0.25.
        float at = 0.75f - carry;
        for (; at <= length; at += 0.75f) {
          // The count check comes before the write, which caps the sample arrays at MvSamples.
          if (count >= MvSamples || !SwimReachSample(last + leg / length * at, ref count)) { return false; }
        }
        // If a leg is shorter than the remaining gap, at - 0.75 is -carry, so the carry grows to
        // length + carry.
        carry = length - (at - 0.75f);
        last = next;
      }
      if (count < 2) { return false; }
      // The 0.75 spacing passed here must match the step used above.
      route = RouteWaterRules.Analyze(swimReachDepths, count, 0.75f, body.m_swimDepth);
      return true;
    }
    /// <summary>
    /// Stores the depth and a point lowered to the floor height. n advances only after both writes
    /// succeed.
    /// </summary>
    bool SwimReachSample(Vector3 p, ref int n) {
      if (!MvDepthAt(p.x, p.z, out float floor, out _, out float depth, true)) { return false; }
      swimReachDepths[n] = depth;
      swimReachPoints[n] = new Vector3(p.x, floor, p.z);
      n++;
      return true;
    }
    internal SurfaceKind MovementSurface { get { return mvSurface; } }
    internal bool SneakTold { get { return mvSneakTold; } set { mvSneakTold = value; } }
    /// <summary>
    /// Puts the terrain state back to defaults. The -1000 timestamps force the terrain facts and
    /// crowd scan to recompute on their next call. It also drops any crouch this code started and
    /// starts the companion alone at rank 0.
    /// </summary>
    void MvTerrainReset() {
      mvSupervisor.Reset();
      mvTaskSupervisor.Reset();
      mvTerrainAt = -1000f;
      mvTerrain = default(TerrainFacts);
      mvSurface = SurfaceKind.Flat;
      MvSneakRelease();
      mvSneakTold = SneakOrderRules.Told(sneakOrder);
      mvCrowdAt = -1000f;
      mvRank = 0;
      mvCompanions = 1;
      mvQueueSince = mvDoorWaitSince = -1f;
    }
    /// <summary>
    /// Only stands up a crouch this code began. The flag is cleared before trying, so a throwing
    /// SetCrouchFor is not retried.
    /// </summary>
    void MvSneakRelease() {
      if (!mvSneakOwned) { return; }
      mvSneakOwned = false;
      try { if (body != null && body.IsCrouching()) { body.SetCrouchFor(false); } } catch { }
    }
    /// <summary>
    /// Caps the requested gait by terrain and, when following without urgency, by the commander's
    /// observed gait. When the terrain gate is off or on any error, the input decision comes back
    /// unchanged.
    /// </summary>
    GaitDecision MvTerrainCap(GaitDecision decision, bool urgent, Player followCommander) {
      if (!MovementExtraSettings.Terrain) {
        // gate turned off mid-run: a sneak WE started must not outlive the gate
        if (mvSneakOwned) { MvSneakRelease(); }
        return decision;
      }
      try {
        TerrainFacts facts = MvTerrainFacts(Time.time);
        GaitDecision done = TerrainGaitRules.Apply(decision, facts, urgent);
        if (followCommander != null && !urgent) {
          // The commander's top speed after equipment. For example, m_speed 4 with a -0.1 modifier
          // gives 3.6.
          float cap = followCommander.m_speed * (1f + followCommander.GetEquipmentMovementModifier());
          MovementGait observed = GaitMatchRules.CommanderGait(followMotion.Speed, followCommander.IsCrouching(), cap);
          float own = Mathf.Min(body.m_walkSpeed, OwnJogSpeed());
          MovementGait shaped = GaitMatchRules.FollowCap(done.Gait, observed, followMotion.Speed, own,
            followMotion.Moving, Flat(followCommander.transform.position - transform.position).magnitude, ref mvWalkCapped);
          if (shaped != done.Gait) {
            // A shaped walk is reported as InsufficientStamina; any other change is reported as
            // Urgent.
            done = new GaitDecision(shaped, shaped == MovementGait.Walk ? GaitReason.InsufficientStamina : GaitReason.Urgent);
          }
        }
        if (MovementExtraSettings.Sneak) { MvApplySneak(done.Sneak); }
        return done;
      } catch (Exception e) { MovementSettings.Fault(); CompanionDiagnostics.Record(body, "movement-fault", "terrain-gait: " + e.GetType().Name + ": " + e.Message); MvSneakRelease(); return decision; }
    }
    void MvApplySneak(bool sneak) {
      // Never crouches while in danger. mvSneakOwned marks the crouch as ours so the release path
      // won't stand up a crouch the companion got elsewhere.
      if (sneak && !body.IsCrouching() && !MvDanger) { body.SetCrouchFor(true); mvSneakOwned = true; }
      else if (!sneak && mvSneakOwned) { MvSneakRelease(); }
    }
    /// <summary>
    /// Cached for 0.25 s. The heading comes from horizontal rigidbody velocity when it is at least
    /// 0.5 m/s (sqrMagnitude 0.25); otherwise the facing is used.
    /// </summary>
    TerrainFacts MvTerrainFacts(float now) {
      if (now - mvTerrainAt < 0.25f) { return mvTerrain; }
      mvTerrainAt = now;
      Vector3 pos = transform.position;
      Vector3 heading = physicalBody != null ? new Vector3(physicalBody.linearVelocity.x, 0f, physicalBody.linearVelocity.z) : Vector3.zero;
      if (heading.sqrMagnitude < 0.25f) { heading = transform.forward; }
      heading.y = 0f; heading.Normalize();
      int mask = TerrainGaitMask;
      bool slippery = false;
      for (int i = 0; i < mvStairHeights.Length; i++) {
        // Samples are spaced 0.3 m apart along the heading. Each casts down from 1 m above,
        // reaching 2.5 m below the feet. Heights are relative to the feet, and a miss gives NaN.
        bool hit = Physics.Raycast(pos + heading * (i * 0.3f) + Vector3.up, Vector3.down,
          out var ray, 3.5f, mask, QueryTriggerInteraction.Ignore);
        mvStairHeights[i] = hit ? ray.point.y - pos.y : float.NaN;
        // Only the samples at the feet and 0.3 m ahead can mark the surface slippery, and only on
        // a zero-friction material.
        if (hit && i <= 1 && ray.collider != null && ray.collider.sharedMaterial != null && ray.collider.sharedMaterial.dynamicFriction <= 0f) { slippery = true; }
      }
      SurfaceKind surface = StairRules.Classify(mvStairHeights, mvStairHeights.Length, 0.3f, out float slope, out bool descending);
      float width = float.PositiveInfinity;
      // Width is measured only on flat or ramp surfaces; stairs and others count as unbounded.
      if (surface == SurfaceKind.Flat || surface == SurfaceKind.Ramp) { width = MvPathWidth(pos, heading, mask); }
      float wade = 0f;
      if (!body.IsSwimming()) {
        wade = Mathf.Max(0f, Floating.GetLiquidLevel(pos, 0f, LiquidType.All) - pos.y);
      }
      float sleeper = MvSleeperDistance(now);
      float platformDistance = float.PositiveInfinity; float platformSpeed = 0f;
      // Ship facts apply only when the local player is this companion's commander, is standing on
      // a ship, and the companion itself is not aboard.
      Ship ship = Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander ? Player.m_localPlayer.GetStandingOnShip() : null;
      if (ship != null && ship.m_floatCollider != null && body.GetStandingOnShip() == null) {
        Rigidbody hull = ship.GetComponent<Rigidbody>();
        platformSpeed = hull != null ? new Vector2(hull.linearVelocity.x, hull.linearVelocity.z).magnitude : 0f;
        platformDistance = Vector3.Distance(ship.m_floatCollider.ClosestPoint(pos), pos);
      }
      bool commanderSneaking = Player.m_localPlayer != null && Player.m_localPlayer.IsCrouching() && Player.m_localPlayer.GetPlayerID() == body.Commander;
      mvSurface = surface; mvSurfaceDescending = descending;
      mvTerrain = new TerrainFacts { Surface = surface, Descending = descending, SlopeDegrees = slope, WadeDepth = wade, PathWidth = width, Slippery = slippery,
        Stamina = body.Stamina, MaxStamina = body.GetMaxStamina(),
        SneakWanted = (SneakRules.ShouldSneak(mvSneakTold, commanderSneaking, sleeper) || SneakOrderRules.Always(sneakOrder)) && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander,
        PlatformDistance = platformDistance, PlatformSpeed = platformSpeed };
      return mvTerrain;
    }
    /// <summary>
    /// Probes sideways from a point 0.6 m ahead, in steps of 0.45, 0.9 and 1.35 m, and stops at the
    /// first step without ground. If both sides reach 1.35 m the path counts as unbounded. Each
    /// side gets half a step (0.225) added, so left 0.9 and right 0.45 give Width(1.125, 0.675).
    /// </summary>
    float MvPathWidth(Vector3 pos, Vector3 heading, int mask) {
      Vector3 side = new Vector3(heading.z, 0f, -heading.x);
      Vector3 aim = pos + heading * 0.6f;
      float left = 0f, right = 0f;
      // The bound of 1.36 lets the third step pass despite float accumulation.
      for (float o = 0.45f; o <= 1.36f; o += 0.45f) { if (!MvGroundAt(aim - side * o, pos.y, mask)) { break; } left = o; }
      for (float o = 0.45f; o <= 1.36f; o += 0.45f) { if (!MvGroundAt(aim + side * o, pos.y, mask)) { break; } right = o; }
      if (left >= 1.35f && right >= 1.35f) { return float.PositiveInfinity; }
      // Edges are stored only for finite widths; MvBridgeSteer reuses them.
      mvLeftEdge = left; mvRightEdge = right;
      return PathWidthRules.Width(left + 0.225f, right + 0.225f);
    }
    static bool MvGroundAt(Vector3 p, float feetY, int mask) {
      // Ground must lie within 0.5 m of foot height, so a drop or a wall counts as an edge.
      return Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore)
        && Mathf.Abs(hit.point.y - feetY) < 0.5f;
    }
    /// <summary>
    /// Distance to the nearest sleeping enemy within 22 m, refreshed once per second; infinity when
    /// there is none.
    /// </summary>
    float MvSleeperDistance(float now) {
      if (now - mvSleeperAt < 1f) { return mvSleeperDistance; }
      mvSleeperAt = now;
      mvSleeperDistance = float.PositiveInfinity;
      foreach (Character c in Character.GetAllCharacters()) {
        if (c == null || c == body || c.IsDead() || !this.IsEnemy(c)) { continue; }
        float d = Vector3.Distance(c.transform.position, transform.position);
        if (d > 22f || d >= mvSleeperDistance) { continue; }
        BaseAI ai = c.GetComponent<BaseAI>();
        if (ai != null && ai.IsSleeping()) { mvSleeperDistance = d; }
      }
      return mvSleeperDistance;
    }
    bool MvSingleFile() {
      // Facts older than 1.5 s are ignored, so a stale narrow reading cannot hold single-file
      // forever.
      return MovementExtraSettings.Terrain && !float.IsInfinity(mvTerrain.PathWidth) && PathWidthRules.IsNarrow(mvTerrain.PathWidth) && Time.time - mvTerrainAt < 1.5f;
    }
    Vector3 MvBridgeSteer(Vector3 dir) {
      if (!MovementExtraSettings.Terrain || float.IsInfinity(mvTerrain.PathWidth) || !PathWidthRules.IsNarrow(mvTerrain.PathWidth)) { return dir; }
      float center = PathWidthRules.CenterOffset(mvLeftEdge + 0.225f, mvRightEdge + 0.225f);
      // Offsets under 0.05 m leave the direction untouched; a steered result always has zero y.
      if (Mathf.Abs(center) < 0.05f) { return dir; }
      PathWidthRules.Steer(dir.x, dir.z, center, out float x, out float z);
      return new Vector3(x, 0f, z);
    }
    StuckStep MvSupervise(StuckStep level, float now, Vector3 pos, Vector3 goal, SteerResult steer) {
      if (!MovementExtraSettings.Supervisor) { return level; }
      try {
        // MvGoalAway dereferences the local player, hence the null check here.
        float away = followMotion.Moving && Player.m_localPlayer != null
          ? Mathf.Max(0f, MvGoalAway(pos)) : 0f;
        LoopVerdict verdict = mvSupervisor.Observe(now, pos.x, pos.z, Flat(goal - pos).magnitude,
          steer.Done ? float.NaN : steer.Remaining, away, !steer.Done,
          followMotion.Moving ? followMotion.Speed : 0f);
        if (!verdict.Loop) { return level; }
        CompanionDiagnostics.Record(body, "movement-loop", "level=" + verdict.Level + "; kind=" +
          verdict.Kind + "; travel=" + F1(verdict.Travel) + "; net=" + F1(verdict.Net) +
          "; gain=" + F1(verdict.Gain) + "; route=" + F1(float.IsNaN(verdict.RouteGain) ? 0f : verdict.RouteGain));
        if (verdict.ProbeDoors) {
          mvDoorSweepPending = true;
          // Resetting polishReplanAt also forces an immediate replan alongside the door sweep.
          mvDoorProbeAt = -1000f; // the sweep must run this very tick
          polishReplanAt = -1000f;
        }
        if (verdict.Rung != StuckStep.None) {
          // The supervisor can escalate the stuck ladder directly; the ladder's new level replaces
          // the caller's.
          stuckLadder.ForceRung(verdict.Rung, now, pos.x, pos.z);
          return stuckLadder.Level;
        }
        return level;
      } catch (Exception e) {
        MovementSettings.Fault();
        CompanionDiagnostics.Record(body, "movement-fault", "supervisor: " + e.GetType().Name + ": " + e.Message);
        return level;
      }
    }
    bool MvTaskLoop(float dt, Vector3 target) {
      if (!MovementExtraSettings.Supervisor) { return false; }
      try {
        float now = Time.time; Vector3 pos = transform.position;
        // Retarget runs on every call with the current target and mode.
        mvTaskSupervisor.Retarget(now, target.x, target.z, (int)body.Mode);
        LoopVerdict verdict = mvTaskSupervisor.Observe(now, pos.x, pos.z, Flat(target - pos).magnitude,
          float.NaN, 0f, true);
        if (!MovementSupervisor.IsTaskStall(verdict)) { return false; }
        // The supervisor is reset so one stall is reported once.
        mvTaskSupervisor.Reset();
        CompanionDiagnostics.Record(body, "movement-loop", "task walk " + verdict.Kind + "; travel=" +
          F1(verdict.Travel) + "; net=" + F1(verdict.Net) + "; treated as a stall");
        moving = false; pathFailures++; StopMoving();
        // The first two stalls try recovery for 3 s; from the third on the companion waits 2 s
        // before retrying.
        if (pathFailures < 3 && TryRecovery(target)) { recoveryActive = true; recoveryTime = 3f; }
        else { retryDelay = 2f; }
        body.Status = PluginText.F("misc.pacing_back_and_forth_without_getting_closer_to", pathFailures);
        return true;
      } catch (Exception e) {
        MovementSettings.Fault();
        CompanionDiagnostics.Record(body, "movement-fault", "task-loop: " + e.GetType().Name + ": " + e.Message);
        return false;
      }
    }
    /// <summary>
    /// Projects followMotion's velocity onto the unit direction from the companion to the local
    /// player; positive means that motion carries away from the companion. For example, velocity
    /// (3,0) with the player due east gives 3.
    /// </summary>
    float MvGoalAway(Vector3 pos) {
      Vector3 cmd = Player.m_localPlayer.transform.position;
      float gap = Flat(cmd - pos).magnitude;
      if (gap < 0.01f) { return 0f; }
      return (followMotion.VelocityX * (cmd.x - pos.x) + followMotion.VelocityZ * (cmd.z - pos.z)) / gap;
    }
    void MvTrailRecord() {
      if (!MovementExtraSettings.Terrain) { return; }
      // Only grounded, non-swimming positions are recorded, so the trail holds walkable points.
      if (body.IsOnGround() && !body.IsSwimming()) { mvTrail.Add(transform.position.x, transform.position.z); }
    }
    /// <summary>
    /// Gives a trail waypoint only when there is no direct path home; its height is the companion's
    /// current height.
    /// </summary>
    bool MvReturnWaypoint(Vector3 home, out Vector3 waypoint) {
      waypoint = home;
      if (!MovementExtraSettings.Terrain || mvTrail.Count < 2 || Pathfinding.instance == null) { return false; }
      if (Pathfinding.instance.HavePath(transform.position, home, m_pathAgentType)) { return false; }
      if (!mvTrail.NextBack(transform.position.x, transform.position.z, out float x, out float z)) { return false; }
      waypoint = new Vector3(x, transform.position.y, z);
      return true;
    }
    void MvCrowdScan(float now) {
      if (now - mvCrowdAt < 1f) { return; }
      mvCrowdAt = now;
      mvMates.Clear();
      // This companion's id goes first, so it is always ranked.
      int n = 0; long me = MvIdOf(body); mvIds[n++] = me;
      foreach (Character c in Character.GetAllCharacters()) {
        // Once the id buffer is full, further mates are skipped.
        if (n >= mvIds.Length) { break; }
        if (c == null || c == body || c.IsDead()) { continue; }
        if (!(c is CompanionHumanoid mate) || mate.Mode != CompanionMode.Follow || mate.Commander != body.Commander) { continue; }
        // Mates beyond 40 m are left out of the formation.
        if (Flat(c.transform.position - transform.position).magnitude > 40f) { continue; }
        CompanionAI ai = c.GetComponent<CompanionAI>();
        if (ai != null) { mvMates.Add(ai); }
        mvIds[n++] = MvIdOf(c);
      }
      mvCompanions = n;
      // A negative rank is clamped to 0.
      mvRank = Mathf.Max(0, CompanionFormationRules.Rank(me, mvIds, n));
    }
    /// <summary>
    /// Folds the ZDO user id and object id into one long, so every companion derives the same
    /// order.
    /// </summary>
    static long MvIdOf(Character c) { ZDOID z = c.GetZDOID(); return (z.UserID << 20) ^ z.ID; }
    bool MvFormationSlot(Vector3 cmd, float headingX, float headingZ, float speed, out float x, out float z) {
      x = z = 0f;
      if (!MovementExtraSettings.Terrain) { return false; }
      try {
        float now = Time.time;
        // everyone the leader measures agrees on WHO is behind and WHERE - from ZDO ids, not identity
        MvCrowdScan(now);
        // A count below 2 means the companion is alone, so no formation slot applies.
        if (mvCompanions < 2) { return false; }
        CompanionFormationRules.Slot(mvRank, mvCompanions, cmd.x, cmd.z, headingX, headingZ, speed, out x, out z);
        return true;
      } catch (Exception e) { MovementSettings.Fault(); CompanionDiagnostics.Record(body, "movement-fault", "formation: " + e.GetType().Name + ": " + e.Message); return false; }
    }
    bool MvCompanionApproaching(Vector3 me) {
      if (!MovementExtraSettings.Terrain) { return false; }
      MvCrowdScan(Time.time);
      foreach (CompanionAI ai in mvMates) {
        if (ai == null || ai.physicalBody == null) { continue; }
        Vector3 away = Flat(me - ai.transform.position); Vector3 vel = Flat(ai.physicalBody.linearVelocity);
        float gap = away.magnitude, speed = vel.magnitude;
        // Flags a mate within 5 m moving at 0.5 m/s or more, heading within 60° (dot 0.5) toward
        // this companion.
        if (gap < 5f && speed >= 0.5f && gap > 0.05f && Vector3.Dot(away / gap, vel / speed) >= 0.5f) { return true; }
      }
      return false;
    }
  }
}
