/*
 * Drives a following companion across water: MvEarly decides each tick whether water or catch-up
 * logic moves the body, and MvWaterDrive checks ownership, ships, interiors, follow mode and
 * danger before handing off to a running jump, swimming, or a crossing plan. With no plan and the
 * commander at least 5 m away, it probes paths at most every 1.5 s, samples water depth along a
 * swim-capable route, compares it with any dry route, and asks MovementWaterRules whether stamina
 * allows the crossing. MvPlanTick then moves the plan through waiting on the bank, walking to the
 * entry, an optional stream or entry jump, and swimming to the exit. Flag fields hold the phase
 * between ticks; MvWaterReset and MvPlanEnd clear them and restore the no-swim agent type.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI
{
	/// <summary>
	/// Returns true when the companion should wait before a doorway at center. It counts mates
	/// within 1.4 m of the center, and mates within 4.5 m that are at least 0.5 m closer than this
	/// companion and have a lower mvRank. It also checks whether the local player, when it is the
	/// commander, stands in the doorway. mvQueueSince keeps the first blocked time across calls so
	/// SecondsHeld keeps growing, and DoorwayQueueRules.Decide makes the final call.
	/// </summary>
	private bool MvDoorwayHold(Vector3 center, Vector3 normal, float now)
	{
		MvCrowdScan(now);
		// When the crowd scan reports fewer than two companions and there is no local player,
		// there is no one to queue behind, so the hold timer is cleared.
		if (mvCompanions < 2 && Player.m_localPlayer == null)
		{
			mvQueueSince = -1f;
			return false;
		}
		Vector3 offset = Flat(base.transform.position - center);
		float myDistance = offset.magnitude;
		int lowerRankApproaching = 0;
		int othersInDoorway = 0;
		bool commanderInDoorway = false;
		if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander)
		{
			Vector3 position = Player.m_localPlayer.transform.position;
			offset = Flat(position - center);
			// The commander counts as in the doorway only within 1.4 m of the center and less than
			// 1.2 m off the door plane along the normal.
			commanderInDoorway = offset.magnitude < 1.4f && Mathf.Abs(Vector3.Dot(Flat(position - center), normal)) < 1.2f;
		}
		foreach (CompanionAI mvMate in mvMates)
		{
			if (!(mvMate == null))
			{
				offset = Flat(mvMate.transform.position - center);
				float mateDistance = offset.magnitude;
				if (mateDistance < 1.4f)
				{
					othersInDoorway++;
				}
				else if (mateDistance < myDistance - 0.5f && mvMate.mvRank < mvRank && mateDistance < 4.5f)
				{
					lowerRankApproaching++;
				}
			}
		}
		if (!commanderInDoorway && othersInDoorway == 0 && lowerRankApproaching == 0)
		{
			mvQueueSince = -1f;
			return false;
		}
		// The timer starts only on the first blocked call and is cleared as soon as nothing
		// blocks.
		if (mvQueueSince < 0f)
		{
			mvQueueSince = now;
		}
		Altarex.Valheim.LivingCompanion.Core.DoorwayFacts facts = default(Altarex.Valheim.LivingCompanion.Core.DoorwayFacts);
		facts.Rank = mvRank;
		facts.CommanderInDoorway = commanderInDoorway;
		facts.OthersInDoorway = othersInDoorway;
		facts.LowerRankApproaching = lowerRankApproaching;
		facts.DistanceToDoor = myDistance;
		facts.SecondsHeld = now - mvQueueSince;
		return DoorwayQueueRules.Decide(in facts) == DoorwayAction.Hold;
	}

	/// <summary>
	/// True while any enemy is observed, a current enemy or defense threat exists, or less than 6 s
	/// have passed since recentAttackTime.
	/// </summary>
	private bool MvDanger
	{
		get
		{
			if (observedEnemies <= 0 && enemy == null && defenseThreat == null)
			{
				return Time.time - recentAttackTime < 6f;
			}
			return true;
		}
	}

	/// <summary>
	/// Same test as MvDanger, but it counts realThreats instead of observedEnemies.
	/// </summary>
	private bool MvSwimDanger
	{
		get
		{
			if (realThreats <= 0 && enemy == null && defenseThreat == null)
			{
				return Time.time - recentAttackTime < 6f;
			}
			return true;
		}
	}

	/// <summary>
	/// Reports the fault to MovementSettings, records the exception type and message, then drops
	/// all water state so the next tick starts fresh.
	/// </summary>
	private void MvFault(string where, Exception ex)
	{
		MovementSettings.Fault();
		CompanionDiagnostics.Record(body, "movement-fault", where + ": " + ex.GetType().Name + ": " + ex.Message);
		MvWaterReset();
	}

	/// <summary>
	/// Clears plan, bank, jump and swim state. Setting the probe and bank stamps to -1000 lets the
	/// next path probe and bank choice run at once instead of waiting out their 1.5 s and 1 s gaps.
	/// HumanoidNoSwim makes ordinary pathing avoid water again.
	/// </summary>
	internal void MvWaterReset()
	{
		mvPlanActive = (mvWaiting = (mvAtEntry = (mvChoiceMade = (mvEnteredWater = (mvBankValid = (mvSaidSwim = false))))));
		mvProbeAt = (mvBankAt = -1000f);
		mvWaitSince = -1f;
		MvJumpAbort();
		MvSwimReset();
		m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
	}

	private static string MvText(string key, string ru, string en)
	{
		return MovementTranslationDefaults.Text(key, ru, en);
	}

	/// <summary>
	/// Runs ahead of normal movement; true means water or catch-up logic already moved the body
	/// this tick. A sneak is released under danger, and another phase owning the body takes
	/// precedence over both.
	/// </summary>
	private bool MvEarly(float dt, Player commander)
	{
		if (body == null)
		{
			return false;
		}
		if (mvSneakOwned && MvDanger)
		{
			MvSneakRelease();
		}
		if (MvPhaseOwnsBody())
		{
			// Water state is dropped when another phase takes the body, but an active ledge jump
			// is left to finish.
			if (mvPlanActive || swActive || swSwimSince >= 0f || (mvJumpActive && !mvJumpLedge))
			{
				MvWaterReset();
			}
			return false;
		}
		// The catch-up tracker is reset on water ticks so it does not build up while the companion
		// is swimming or crossing.
		if (MvWaterEarly(dt, commander))
		{
			mvCatchTracker.Reset();
			return true;
		}
		return MvCatchUpEarly(dt, commander);
	}

	/// <summary>
	/// With the water feature off, leftover water state is cleared, but an active ledge jump still
	/// runs. Exceptions from MvWaterDrive become a fault plus reset, and false lets normal movement
	/// continue.
	/// </summary>
	private bool MvWaterEarly(float dt, Player commander)
	{
		if (!MovementExtraSettings.Water)
		{
			if (mvPlanActive || swActive || taskSwimActive || swSwimSince >= 0f || (mvJumpActive && !mvJumpLedge))
			{
				MvWaterReset();
			}
			else if (mvJumpActive && mvJumpLedge)
			{
				return MvJumpTick(dt, Time.time);
			}
			return false;
		}
		try
		{
			return MvWaterDrive(dt, commander);
		}
		catch (Exception ex)
		{
			MvFault("water", ex);
			return false;
		}
	}

	private bool MvWaterDrive(float dt, Player commander)
	{
		if (!m_nview.IsValid() || !m_nview.IsOwner() || body.IsDead() || commander == null || commander.IsDead())
		{
			MvWaterReset();
			return false;
		}
		if (body.GetStandingOnShip() != null || commander.GetStandingOnShip() != null || commander.GetControlledShip() != null || PortalFollowRules.InInterior(base.transform.position.y))
		{
			MvWaterReset();
			return false;
		}
		if (body.Mode != CompanionMode.Follow)
		{
			MvWaterReset();
			return false;
		}
		// Under danger, a swimming companion heads for a bank through MvSwimDangerBank, and one on
		// land drops the water plan so other logic can act.
		if (MvSwimDanger)
		{
			if (body.IsSwimming())
			{
				return MvSwimDangerBank(dt, commander, Time.time);
			}
			MvWaterReset();
			return false;
		}
		float time = Time.time;
		Vector3 position = base.transform.position;
		// Priority order: an active jump, then swimming, then a running plan, and only then a new
		// probe.
		if (mvJumpActive)
		{
			return MvJumpTick(dt, time);
		}
		if (body.IsSwimming())
		{
			return MvSwimming(dt, commander, time);
		}
		MvSwimLanded(position, time);
		if (mvPlanActive)
		{
			return MvPlanTick(dt, commander, time);
		}
		// mvEnteredWater only matters to a running plan, so it is cleared once the companion is on
		// land with none.
		if (mvEnteredWater)
		{
			mvEnteredWater = false;
		}
		// A swimming commander may start swim-follow; once the commander leaves the water, an
		// active swim-follow is ended.
		if (commander.IsSwimming())
		{
			if (MvSwimFollowStart(dt, commander, time))
			{
				return true;
			}
		}
		else if (swActive)
		{
			MvSwimFollowEnd("the commander is out of the water");
		}
		if (MvSwimClimbOut(dt, commander, time))
		{
			return true;
		}
		Vector3 commanderPosition = commander.transform.position;
		Vector3 toCommander = Flat(commanderPosition - position);
		float commanderDistance = toCommander.magnitude;
		// Probes only when the commander is at least 5 m away and not swimming, the companion is
		// grounded, and 1.5 s have passed since mvProbeAt. Because mvProbeAt is later set into the
		// future, time + 1.5 makes a 3 s gap and time + 2.5 makes a 4 s gap.
		if (commanderDistance < 5f || commander.IsSwimming() || !body.IsOnGround() || time - mvProbeAt < 1.5f || Pathfinding.instance == null)
		{
			return false;
		}
		mvProbeAt = time;
		bool dryRoute = Pathfinding.instance.HavePath(position, commanderPosition, Pathfinding.AgentType.HumanoidNoSwim);
		if (dryRoute)
		{
			mvDryCorners.Clear();
			// The dry route is walked when the commander is under 15 m away, its corners can't be
			// fetched, or its length is at most 1.5 times the straight distance plus 15 m.
			// Example: commander 20 m away; a 44 m dry path is walked, but a 50 m one goes on to
			// the water check.
			if (commanderDistance < 15f || !Pathfinding.instance.GetPath(position, commanderPosition, mvDryCorners, Pathfinding.AgentType.HumanoidNoSwim, false, true, false) || MvLength(mvDryCorners) <= commanderDistance * 1.5f + 15f)
			{
				mvProbeAt = time + 1.5f;
				return false;
			}
		}
		if (!MvAnalyze(commanderPosition))
		{
			mvProbeAt = time + 2.5f;
			return false;
		}
		// A dry route still wins if it is no longer than twice the swim route plus 20 m. Example:
		// for a 30 m swim route, dry paths up to 80 m are walked.
		if (dryRoute && MvLength(mvDryCorners) <= MvLength(mvCorners) * 2f + 20f)
		{
			mvProbeAt = time + 2.5f;
			return false;
		}
		Altarex.Valheim.LivingCompanion.Core.WaterCrossInput input = new Altarex.Valheim.LivingCompanion.Core.WaterCrossInput
		{
			SwimMeters = mvRoute.SwimMeters,
			SwimSpeed = body.m_swimSpeed,
			Stamina = body.Stamina,
			MaxStamina = body.GetMaxStamina(),
			SwimDrainPerSecond = MvPlanDrain()
		};
		// The decision is kept in mvDecision because MvPlanTick's wait and the entry jump read it
		// later. The plan is refused when the verdict is TooFar or NotFinite, or when the analysis
		// reports that a water run ends the route.
		mvDecision = MovementWaterRules.Decide(in input);
		if (mvDecision.Verdict == WaterCrossVerdict.NotFinite || mvDecision.Verdict == WaterCrossVerdict.TooFar || mvRoute.RunEndsRoute)
		{
			mvProbeAt = time + 2.5f;
			return false;
		}
		if (MvSwimSerpentNear(position, commanderPosition))
		{
			mvProbeAt = time + 2.5f;
			CompanionDiagnostics.Record(body, "water-plan", "refused: a sea serpent within " + F1(70f) + " m");
			return false;
		}
		// The entry is the sample just before the first wet one, clamped to 0. The exit is the
		// first exit sample, clamped to the last sample taken. Both are ground points from
		// mvPoints.
		int entryIndex = Mathf.Max(0, mvRoute.FirstEntry - 1);
		int exitIndex = Mathf.Min(MvSampleCount - 1, mvRoute.FirstExit);
		mvEntry = mvPoints[entryIndex];
		mvExit = mvPoints[exitIndex];
		mvPlanActive = true;
		mvPlanAt = time;
		mvPlanGoal = commanderPosition;
		// A WaitForStamina verdict starts the plan in its waiting phase.
		mvWaiting = mvDecision.Verdict == WaterCrossVerdict.WaitForStamina;
		mvAtEntry = (mvChoiceMade = (mvSaidSwim = false));
		CompanionDiagnostics.Record(body, "water-plan", "swim=" + F1(mvRoute.SwimMeters) + " m; first run=" + F1(mvRoute.FirstRunMeters) + " m; verdict=" + mvDecision.Verdict.ToString() + "; need=" + F1(mvDecision.RequiredStamina) + "; stamina=" + F1(body.Stamina) + "; dryRoute=" + dryRoute);
		// The first plan tick runs right away, so the companion moves on the same tick the plan is
		// made.
		return MvPlanTick(dt, commander, time);
	}

	/// <summary>
	/// Sums the 3D lengths of the segments between corners; a list with zero or one corner gives 0.
	/// </summary>
	private static float MvLength(List<Vector3> corners)
	{
		float length = 0f;
		for (int i = 1; i < corners.Count; i++)
		{
			length += Vector3.Distance(corners[i - 1], corners[i]);
		}
		return length;
	}

	/// <summary>
	/// Falls back to 5 per second until the swim template is ready. After that it takes the larger
	/// of the untrained and trained drains, scaled by the game's move stamina rate, with a
	/// non-positive rate treated as 1.
	/// </summary>
	private float MvSwimDrain()
	{
		float staminaRate = ((Game.m_moveStaminaRate > 0f) ? Game.m_moveStaminaRate : 1f);
		if (!CompanionSwimPhysiology.TemplateReady)
		{
			return 5f;
		}
		return Mathf.Max(CompanionSwimPhysiology.NativeUntrainedDrain, CompanionSwimPhysiology.NativeTrainedDrain) * staminaRate;
	}

	/// <summary>
	/// The zone check uses the companion's current height at the given x and z. It returns false,
	/// with all outputs at zero, when the zone isn't loaded or the height lookup fails. Depth is
	/// the liquid level above ground, clamped at zero, so dry land gives 0.
	/// </summary>
	private bool MvDepthAt(float x, float z, out float ground, out float level, out float depth, bool solid = false)
	{
		ground = (level = (depth = 0f));
		ZoneSystem instance = ZoneSystem.instance;
		Vector3 point = new Vector3(x, base.transform.position.y, z);
		if (instance == null || !instance.IsZoneLoaded(point))
		{
			return false;
		}
		if (!((!solid) ? instance.GetGroundHeight(point, out ground) : instance.GetSolidHeight(point, out ground, 1000)))
		{
			return false;
		}
		level = Floating.GetLiquidLevel(new Vector3(x, ground, z), 0f, LiquidType.All);
		depth = Mathf.Max(0f, level - ground);
		return true;
	}

	/// <summary>
	/// Gets a path for the swim-capable Humanoid agent and places a depth sample every 0.75 m of
	/// flat distance along its corners. Leftover distance carries across corners so the spacing
	/// stays even. It stops at MvSamples or at the first sample that can't be taken, then analyzes
	/// what it has; at least two samples are needed.
	/// </summary>
	private bool MvAnalyze(Vector3 goal)
	{
		mvCorners.Clear();
		if (!Pathfinding.instance.GetPath(base.transform.position, goal, mvCorners, Pathfinding.AgentType.Humanoid, false, true, false) || mvCorners.Count < 2)
		{
			return false;
		}
		int n = 0;
		float sinceSample = 0f;
		Vector3 segmentStart = mvCorners[0];
		if (!MvSample(segmentStart, ref n))
		{
			return false;
		}
		for (int i = 1; i < mvCorners.Count && n < MvSamples; i++)
		{
			Vector3 corner = mvCorners[i];
			Vector3 segment = corner - segmentStart;
			segment.y = 0f;
			float segmentLength = segment.magnitude;
			// Segments with almost no flat length are skipped, which also avoids dividing by zero
			// below.
			if (segmentLength < 0.01f)
			{
				segmentStart = corner;
				continue;
			}
			float along;
			// Example: the first segment is 2.0 m long, so samples fall at 0.75 and 1.5. The loop
			// leaves with along at 2.25, and sinceSample becomes 2.0 - 1.5 = 0.5. The next
			// segment's first sample is then at 0.25, which is 0.75 m after the last one.
			for (along = 0.75f - sinceSample; along <= segmentLength && n < MvSamples; along += 0.75f)
			{
				Vector3 p = segmentStart + segment / segmentLength * along;
				// A failed sample ends the walk, but the route is still analyzed over the samples
				// taken so far.
				if (!MvSample(p, ref n))
				{
					MvSampleCount = n;
					mvRoute = RouteWaterRules.Analyze(mvDepths, n, 0.75f, body.m_swimDepth);
					return n > 1;
				}
			}
			sinceSample = segmentLength - (along - 0.75f);
			segmentStart = corner;
		}
		MvSampleCount = n;
		mvRoute = RouteWaterRules.Analyze(mvDepths, n, 0.75f, body.m_swimDepth);
		return n > 1;
	}

	/// <summary>
	/// Uses the solid height and stores the depth and a ground-level point at index n. n advances
	/// only on success, so the two arrays stay aligned.
	/// </summary>
	private bool MvSample(Vector3 p, ref int n)
	{
		if (!MvDepthAt(p.x, p.z, out var ground, out var _, out var depth, solid: true))
		{
			return false;
		}
		mvDepths[n] = depth;
		mvPoints[n] = new Vector3(p.x, ground, p.z);
		n++;
		return true;
	}

	private bool MvPlanTick(float dt, Player commander, float now)
	{
		Vector3 position = base.transform.position;
		Vector3 offset = Flat(commander.transform.position - position);
		float commanderDistance = offset.magnitude;
		// The plan ends after 60 s, when the commander is within 4 m, or when the companion has
		// been in the water and is no longer swimming, meaning it has landed.
		if (now - mvPlanAt > 60f || commanderDistance < 4f || (mvEnteredWater && !body.IsSwimming()))
		{
			MvPlanEnd("done");
			return false;
		}
		// A commander more than 12 m from the goal recorded when the plan started makes the plan
		// stale.
		offset = Flat(commander.transform.position - mvPlanGoal);
		if (offset.magnitude > 12f)
		{
			MvPlanEnd("the commander moved on");
			return false;
		}
		if (pathFailures >= 3)
		{
			MvPlanEnd("no path to the bank");
			return false;
		}
		// After committing at the entry but before swimming, being within 1.5 m of the exit means
		// the crossing finished without swimming.
		if (mvAtEntry && mvChoiceMade && !mvEnteredWater)
		{
			offset = Flat(mvExit - position);
			if (offset.magnitude < 1.5f)
			{
				MvPlanEnd("reached the far bank");
				return false;
			}
		}
		if (body.m_swimSpeed <= 0f || !body.m_canSwim)
		{
			MvPlanEnd("cannot swim");
			return false;
		}
		// The Humanoid agent lets the following Go calls path through water.
		m_pathAgentType = Pathfinding.AgentType.Humanoid;
		offset = Flat(mvEntry - position);
		float entryDistance = offset.magnitude;
		Altarex.Valheim.LivingCompanion.Core.WaterCrossInput input = new Altarex.Valheim.LivingCompanion.Core.WaterCrossInput
		{
			SwimMeters = mvRoute.SwimMeters,
			SwimSpeed = body.m_swimSpeed,
			Stamina = body.Stamina,
			MaxStamina = body.GetMaxStamina(),
			SwimDrainPerSecond = MvPlanDrain()
		};
		// The verdict is rechecked every tick with current stamina, so a TooFar result cancels the
		// plan even partway through the approach.
		Altarex.Valheim.LivingCompanion.Core.WaterCrossDecision decision = MovementWaterRules.Decide(in input);
		if (decision.Verdict == WaterCrossVerdict.TooFar || decision.Verdict == WaterCrossVerdict.NotFinite)
		{
			MvPlanEnd("too far");
			return false;
		}
		// Waiting can only begin before the choice at the entry. Once committed, a drop to
		// WaitForStamina does not stop the crossing. mvDecision is replaced so the release
		// threshold reflects current values.
		if (!mvWaiting && decision.Verdict == WaterCrossVerdict.WaitForStamina && !mvChoiceMade)
		{
			mvWaiting = true;
			mvDecision = decision;
		}
		if (mvWaiting)
		{
			// Waiting ends once stamina reaches the release threshold from the stored decision.
			if (MovementWaterRules.WaitComplete(body.Stamina, mvDecision.ReleaseStamina))
			{
				mvWaiting = false;
			}
			else
			{
				body.Status = MvText("move.water.wait", "Жду на берегу: чтобы переплыть, сейчас не хватает выносливости", "Waiting on the bank: not enough stamina to swim across yet") + " (" + F1(body.Stamina) + "/" + F1(mvDecision.ReleaseStamina) + ")";
				if (mvWaitSince < 0f)
				{
					mvWaitSince = now;
				}
				if (now - mvWaitSince > 120f)
				{
					MvPlanEnd("wait cap");
					return false;
				}
				// Refreshing the plan stamp while waiting keeps the wait from counting toward
				// the 60 s plan limit. The wait has its own cap above.
				mvPlanAt = now;
				// The companion walks to the entry only while farther than 2.5 m;
				// otherwise it stands and recovers.
				if (entryDistance > 2.5f)
				{
					Go(dt, mvEntry, 1.2f, false, null, false, GaitGoal.Follow, false);
				}
				else
				{
					StopMoving();
				}
				return true;
			}
		}
		// The companion walks to the entry until it is within 1 m; the swim status is already
		// shown on the way.
		if (!mvAtEntry && entryDistance > 1f)
		{
			body.Status = MvText("move.water.swim", "Переплываю к тебе: выносливости хватает", "Swimming across to you: the stamina is enough");
			Go(dt, mvEntry, 0.8f, false, null, false, GaitGoal.Follow, false);
			return true;
		}
		mvAtEntry = true;
		// The jump choice is made once per plan: a stream jump is tried before an entry jump, and
		// only with the Stream setting on. A started jump keeps running on later ticks through the
		// mvJumpActive branch in MvWaterDrive.
		if (!mvChoiceMade)
		{
			mvChoiceMade = true;
			if (MovementExtraSettings.Stream && (MvTryStartStreamJump() || MvTryStartEntryJump()))
			{
				return MvJumpTick(dt, now);
			}
		}
		m_pathAgentType = Pathfinding.AgentType.Humanoid;
		body.Status = MvText("move.water.swim", "Переплываю к тебе: выносливости хватает", "Swimming across to you: the stamina is enough");
		// The swim-start diagnostic is written once per plan.
		if (!mvSaidSwim)
		{
			mvSaidSwim = true;
			CompanionDiagnostics.Record(body, "water-swim", "start; swim=" + F1(mvRoute.SwimMeters) + " m; stamina=" + F1(body.Stamina));
		}
		Go(dt, mvExit, 1f, false, null, false, GaitGoal.Follow, false);
		return true;
	}

	/// <summary>
	/// Logs only when a plan was active, so calls from idle states write nothing. It clears plan
	/// and bank flags and the wait timer and restores the no-swim agent. Unlike MvWaterReset, it
	/// leaves jump and swim-follow state alone.
	/// </summary>
	private void MvPlanEnd(string why)
	{
		if (mvPlanActive)
		{
			CompanionDiagnostics.Record(body, "water-plan-end", why + "; stamina=" + F1(body.Stamina));
		}
		mvPlanActive = (mvWaiting = (mvAtEntry = (mvChoiceMade = (mvSaidSwim = false))));
		mvEnteredWater = false;
		mvBankValid = false;
		mvWaitSince = -1f;
		m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
	}

	private bool MvSwimming(float dt, Player commander, float now)
	{
		// Marks that the water was entered, so MvPlanTick can end the plan once the companion
		// lands.
		mvEnteredWater = true;
		if (commander.IsSwimming() || swTurnBack)
		{
			return MvSwimAfter(dt, commander, now);
		}
		if (mvPlanActive)
		{
			return MvSwimPlannedExit(dt, commander, now);
		}
		Vector3 position = base.transform.position;
		Vector3 goal = commander.transform.position;
		// Without a plan, the bank is rechosen at most once per second while swimming toward the
		// commander's side.
		if (!mvBankValid || now - mvBankAt >= 1f)
		{
			mvBankAt = now;
			MvChooseBank(position, goal);
		}
		if (!mvBankValid)
		{
			return false;
		}
		Vector3 toBank = Flat(mvBankPoint - position);
		// Within 0.2 m of the bank point (0.04 squared), steering stops and normal movement takes
		// over.
		if (toBank.sqrMagnitude < 0.04f)
		{
			return false;
		}
		m_pathAgentType = Pathfinding.AgentType.Humanoid;
		body.Status = MvText("move.water.bank", "Плыву к берегу, на который могу выбраться, ближе к тебе", "Swimming to a bank I can climb out of, toward you");
		LookTowards(toBank);
		MoveTowards(toBank.normalized, false);
		return true;
	}

	/// <summary>
	/// Casts 16 directions 22.5 degrees apart and steps 1 m at a time up to 30 m. Each direction
	/// yields at most one candidate, at its first point with depth up to 0.05 m, and stops early on
	/// ground that can't be sampled. It collects at most MvBankMax candidates.
	/// </summary>
	private void MvChooseBank(Vector3 pos, Vector3 goal)
	{
		mvBankValid = false;
		int n = 0;
		float liquidLevel = Floating.GetLiquidLevel(pos, 0f, LiquidType.All);
		int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
		for (int i = 0; i < 16; i++)
		{
			if (n >= MvBankMax)
			{
				break;
			}
			Vector3 direction = (Quaternion.Euler(0f, (float)i * 22.5f, 0f) * Vector3.forward).normalized;
			for (float distance = 1f; distance <= 30f; distance += 1f)
			{
				float x = pos.x + direction.x * distance;
				float z = pos.z + direction.z * distance;
				if (!MvDepthAt(x, z, out var ground, out var _, out var depth))
				{
					break;
				}
				if (depth > 0.05f)
				{
					continue;
				}
				int profileCount = 0;
				// Ground heights stepping back toward the swimmer 0.5 m at a time. The profile
				// stops at the first step closer than 0.25 m or one that can't be sampled, so profileCount
				// may be below mvProfile.Length.
				for (int j = 0; j < mvProfile.Length; j++)
				{
					// Example: a bank found at 3 m is profiled at 3.0, 2.5, 2.0, 1.5, 1.0 and 0.5
					// m, within mvProfile's length. The step at 0.0 is under 0.25 m, so the
					// profile stops there.
					float d = distance - (float)j * 0.5f;
					if (d >= 0.25f && MvDepthAt(pos.x + direction.x * d, pos.z + direction.z * d, out var stepGround, out var _, out var _))
					{
						mvProfile[profileCount++] = stepGround;
						continue;
					}
					break;
				}
				Vector3 bankPoint = new Vector3(x, ground, z);
				// A bank is reachable when a line from the body's center to 0.5 m above the bank
				// point hits nothing in the listed layers.
				mvBanks[n] = new Altarex.Valheim.LivingCompanion.Core.MovementWaterRules.BankCandidate
				{
					SwimDistance = distance,
					GoalDistance = Flat(bankPoint - goal).magnitude,
					Climbable = MovementWaterRules.BankClimbable(mvProfile, profileCount, liquidLevel),
					Reachable = !Physics.Linecast(body.GetCenterPoint(), bankPoint + Vector3.up * 0.5f, mask, QueryTriggerInteraction.Ignore)
				};
				mvBankPoints[n++] = bankPoint;
				break;
			}
		}
		mvBankCount = n;
		// The first choice weights distance to the goal. If that bank doesn't keep a stamina
		// reserve at the current drain, the choice is redone with zero goal weight. With no
		// candidate, mvBankValid stays false.
		int chosen = MovementWaterRules.ChooseBank(mvBanks, n, MovementWaterRules.GoalWeight);
		if (chosen >= 0 && !MovementWaterRules.BankKeepsReserve(mvBanks[chosen].SwimDistance, body.m_swimSpeed, body.Stamina, body.GetMaxStamina(), MvPlanDrain()))
		{
			int nearest = MovementWaterRules.ChooseBank(mvBanks, n, 0f);
			if (nearest >= 0)
			{
				chosen = nearest;
			}
		}
		if (chosen >= 0)
		{
			mvBankPoint = mvBankPoints[chosen];
			mvBankValid = true;
		}
	}

	/// <summary>
	/// Any state that blocks a jump returns NotOnGround, not only being airborne. Stamina must
	/// cover the cost plus 20% of max; for example, max 100 and cost 10 need 30. The cost, scaled
	/// by the move stamina rate, is quoted and spent before Jump runs, and any failure in that
	/// chain returns Refused without jumping.
	/// </summary>
	internal MvJumpResult MvPaidJump()
	{
		if (body == null || body.IsDead() || body.IsEncumbered() || body.InDodge() || body.IsKnockedBack() || body.IsStaggering() || body.InAttack() || body.IsSwimming() || !body.IsOnGround())
		{
			return MvJumpResult.NotOnGround;
		}
		float jumpCost = MvJumpCost();
		if (!MovementJumpRules.Finite(jumpCost) || body.Stamina < jumpCost + 0.2f * body.GetMaxStamina())
		{
			return MvJumpResult.Tired;
		}
		float staminaRate = ((Game.m_moveStaminaRate > 0f) ? Game.m_moveStaminaRate : 1f);
		if (!StaminaQuoteRules.TryRaw(jumpCost * staminaRate, out var cost) || !body.TryStaminaQuote(cost, out var quote) || !body.TrySpendStaminaQuote(quote))
		{
			return MvJumpResult.Refused;
		}
		body.Jump(false);
		return MvJumpResult.Jumped;
	}

	/// <summary>
	/// Example: base 10, movement modifier -0.1 and jump modifier 0.2 give 10 + 1 + 2 = 13, before
	/// status effects adjust it.
	/// </summary>
	private float MvJumpCost()
	{
		float baseUsage = body.m_jumpStaminaUsage;
		float cost = baseUsage - baseUsage * body.GetEquipmentMovementModifier() + baseUsage * body.GetEquipmentJumpStaminaModifier();
		body.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
		return cost;
	}

	/// <summary>
	/// Before a jump, it turns walking off, releases any sneak, and suspends crouching for 1.5 s.
	/// </summary>
	private void MvJumpGait()
	{
		if (body != null)
		{
			if (body.GetWalk())
			{
				body.SetWalk(false);
			}
			MvSneakRelease();
			body.SuspendCrouchLease(1.5f);
		}
	}

	/// <summary>
	/// Clears only the jump flags; takeoff, landing and direction keep their last values until the
	/// next jump sets them.
	/// </summary>
	private void MvJumpAbort()
	{
		mvJumpActive = (mvJumpJumped = (mvJumpStanding = (mvJumpLedge = (mvJumpRunning = (mvJumpEntry = false)))));
	}

	/// <summary>
	/// A successful stream jump completes the crossing, so it ends the water plan. Ledge and entry
	/// jumps leave the plan running.
	/// </summary>
	private void MvJumpEnd(bool success, string why)
	{
		CompanionDiagnostics.Record(body, "water-jump", (mvJumpLedge ? "ledge " : (mvJumpEntry ? "entry " : "stream ")) + (success ? "landed" : "ended") + "; " + why + "; swimming=" + body.IsSwimming() + "; stamina=" + F1(body.Stamina));
		if (success && !mvJumpLedge && !mvJumpEntry)
		{
			MvPlanEnd("jumped");
		}
		MvJumpAbort();
	}

	/// <summary>
	/// Horizontal speed of the physical body, or 0 when there is none.
	/// </summary>
	private float MvGroundSpeed()
	{
		if (!(physicalBody != null))
		{
			return 0f;
		}
		Vector3 linearVelocity = physicalBody.linearVelocity;
		return new Vector2(linearVelocity.x, linearVelocity.z).magnitude;
	}

	private float MvRunUp(Vector3 takeoff, Vector3 dir, float threshold)
	{
		float result = 0f;
		// Walks back from the takeoff in 0.5 m steps up to 4 m. It returns the last step that was
		// loaded, shallow enough and within 0.4 m of the takeoff height. If 0.5 and 1.0
		// pass and 1.5 is too deep, it returns 1.0. It returns 0 if the first step fails.
		for (float back = 0.5f; back <= 4f; back += 0.5f)
		{
			// dir points from the takeoff toward the water, so subtracting it moves each probe
			// back onto the bank.
			Vector3 probe = takeoff - dir * back;
			if (!MvDepthAt(probe.x, probe.z, out var ground, out var _, out var depth) || depth > threshold || Mathf.Abs(ground - takeoff.y) > 0.4f)
			{
				break;
			}
			result = back;
		}
		return result;
	}

	/// <summary>
	/// Considered only when the verdict is Swim and the route has a water entry, with entry and
	/// exit at least 1 m apart. It weighs the drop from the entry to the water surface and the
	/// depths three and five samples past the first wet sample (2.25 m and 3.75 m at 0.75 m
	/// spacing, clamped to the last sample).
	/// </summary>
	private bool MvTryStartEntryJump()
	{
		if (mvDecision.Verdict != WaterCrossVerdict.Swim || mvRoute.FirstEntry < 0)
		{
			return false;
		}
		Vector3 direction = Flat(mvExit - mvEntry);
		if (direction.sqrMagnitude < 1f)
		{
			return false;
		}
		direction.Normalize();
		float threshold = MovementWaterRules.SwimThreshold(body.m_swimDepth);
		int nearIndex = Mathf.Min(MvSampleCount - 1, mvRoute.FirstEntry + 3);
		int farIndex = Mathf.Min(MvSampleCount - 1, mvRoute.FirstEntry + 5);
		float liquidLevel = Floating.GetLiquidLevel(mvPoints[mvRoute.FirstEntry], 0f, LiquidType.All);
		bool allowed = MovementJumpRules.EntryJumpAllowed(swimApproved: true, mvEntry.y - liquidLevel, mvDepths[nearIndex], mvDepths[farIndex], threshold, MvRunUp(mvEntry, direction, threshold), body.Stamina, body.GetMaxStamina(), mvDecision.RequiredStamina, MvJumpCost(), body.IsEncumbered());
		CompanionDiagnostics.Record(body, "water-jump-plan", "entry jump allowed=" + allowed + "; drop=" + F1(mvEntry.y - liquidLevel) + "; depth2=" + F1(mvDepths[nearIndex]) + "; depth3.5=" + F1(mvDepths[farIndex]));
		if (!allowed)
		{
			return false;
		}
		// mvJumpEntry with zero gap marks a jump into the water that leaves the plan running, so
		// the swim continues after landing.
		mvJumpTakeoff = mvEntry;
		mvJumpDir = direction;
		mvJumpLanding = mvExit;
		mvJumpGap = 0f;
		mvJumpActive = true;
		mvJumpJumped = false;
		mvJumpStanding = false;
		mvJumpLedge = false;
		mvJumpRunning = false;
		mvJumpEntry = true;
		mvJumpStart = Time.time;
		body.Status = MvText("move.water.jump", "Перепрыгиваю ручей, чтобы остаться сухим", "Jumping the stream to stay dry");
		return true;
	}

	/// <summary>
	/// Only a route with a single water run of at most 5 m that doesn't end the route qualifies,
	/// with entry and exit at least 0.5 m apart. Takeoff and landing count as solid when a downward
	/// ray from 1.5 m above hits, within 3 m, a surface whose normal y is at least 0.75 (slopes up
	/// to about 41 degrees).
	/// </summary>
	private bool MvTryStartStreamJump()
	{
		if (mvRoute.Runs != 1 || mvRoute.RunEndsRoute || mvRoute.FirstRunMeters > 5f)
		{
			return false;
		}
		Vector3 direction = Flat(mvExit - mvEntry);
		if (direction.sqrMagnitude < 0.25f)
		{
			return false;
		}
		direction.Normalize();
		float threshold = MovementWaterRules.SwimThreshold(body.m_swimDepth);
		int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
		bool takeoffSolid = Physics.Raycast(mvEntry + Vector3.up * 1.5f, Vector3.down, out var takeoffHit, 3f, mask, QueryTriggerInteraction.Ignore) && takeoffHit.normal.y >= 0.75f;
		bool landingSolid = Physics.Raycast(mvExit + Vector3.up * 1.5f, Vector3.down, out var landingHit, 3f, mask, QueryTriggerInteraction.Ignore) && landingHit.normal.y >= 0.75f;
		// The return value is ignored; on a failed lookup, depth stays 0 and the landing is
		// treated as not deep.
		MvDepthAt(mvExit.x, mvExit.z, out var _, out var _, out var depth);
		float runUp = MvRunUp(mvEntry, direction, threshold);
		StreamFacts facts = new StreamFacts
		{
			GapMeters = mvRoute.FirstRunMeters,
			MaxDepth = mvRoute.MaxDepth,
			LandingDy = mvExit.y - mvEntry.y,
			TakeoffSolid = takeoffSolid,
			LandingSolid = landingSolid,
			LandingSwim = MovementWaterRules.Classify(depth, body.m_swimDepth) == WaterClass.Swim,
			JumpForce = body.m_jumpForce,
			JumpSkill01 = body.GetSkillFactor(Skills.SkillType.Jump),
			Gravity = Mathf.Abs(Physics.gravity.y),
			RunSpeed = OwnRunSpeed(),
			JumpForward = body.m_jumpForceForward,
			RunUpMeters = runUp,
			Stamina = body.Stamina,
			MaxStamina = body.GetMaxStamina(),
			JumpCost = MvJumpCost(),
			Encumbered = body.IsEncumbered()
		};
		StreamVerdict streamVerdict = MovementJumpRules.Plan(in facts);
		CompanionDiagnostics.Record(body, "water-jump-plan", "verdict=" + streamVerdict.ToString() + "; gap=" + F1(facts.GapMeters) + "; depth=" + F1(facts.MaxDepth) + "; runUp=" + F1(runUp) + "; dy=" + F1(facts.LandingDy));
		if (streamVerdict != StreamVerdict.Jump)
		{
			return false;
		}
		// The gap is stored, and mvJumpEntry stays false, which marks a stream jump whose success
		// ends the plan.
		mvJumpTakeoff = mvEntry;
		mvJumpDir = direction;
		mvJumpLanding = mvExit;
		mvJumpGap = facts.GapMeters;
		mvJumpActive = true;
		mvJumpJumped = false;
		mvJumpStanding = false;
		mvJumpLedge = false;
		mvJumpRunning = false;
		mvJumpEntry = false;
		mvJumpStart = Time.time;
		body.Status = MvText("move.water.jump", "Перепрыгиваю ручей, чтобы остаться сухим", "Jumping the stream to stay dry");
		return true;
	}
}
