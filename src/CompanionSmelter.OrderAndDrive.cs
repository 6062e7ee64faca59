/*
 * Turns a smelting order into a saved job record and then drives that job one tick at a time.
 * Order checks authority, loaded state, open or pending work, ore and its protected amount, the
 * chosen machine and a load plan. Begin then saves a new record and creates the SmeltJob. Each
 * tick Drive maps the job's step onto movement, a load, an empty, a pickup or a status line.
 * Conclude saves, summarises and reports a finished job once. Update runs only while this client
 * owns the companion's view: it retries pending journal recovery, continues held-ore sweeps and
 * delivers completion memories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
{
	/// <summary>
	/// Count of completion memories still waiting for the dialogue component to accept them;
	/// DeliverMemory removes them from the front.
	/// </summary>
	public int PendingMemoryEvents => memory.Count;

	/// <summary>
	/// Builds the planner's snapshot of one smelter: queue, fuel and spawn counts from its ZDO,
	/// distance to its aim point, roof and smoke state, sight checks and reachability. A missing or
	/// invalid view gives default(SmelterFacts), whose found flag is false.
	/// </summary>
	private SmelterFacts FactsOf(Smelter smelter)
	{
		ZNetView smelterView = ViewOf(smelter);
		if (smelterView == null || !smelterView.IsValid())
		{
			return default(SmelterFacts);
		}
		SmelterSpec spec = SpecOf(smelter);
		ZDO zdo = smelterView.GetZDO();
		SmelterObservation obs = new SmelterObservation(zdo.GetInt(ZDOVars.s_queued), zdo.GetFloat(ZDOVars.s_fuel), zdo.GetInt(ZDOVars.s_spawnAmount));
		float distance;
		Vector3 aimPoint = AimPoint(smelter, body.transform.position, out distance);
		// A machine that needs no roof counts as roofed; one that needs a roof must also have a
		// roof check point that is under cover.
		bool roofed = !smelter.m_requiresRoof || (smelter.m_roofCheckPoint != null && global::Cover.IsUnderRoof(smelter.m_roofCheckPoint.position));
		bool blocked = smelter.m_smokeSpawner != null && smelter.m_smokeSpawner.IsBlocked();
		(bool occluded, bool edge) = Senses(smelter, aimPoint);
		// Within 2.5 units the machine counts as reachable without a route check.
		bool reachable = distance <= 2.5f || MachineRouteReady(smelter, aimPoint);
		return new SmelterFacts(found: true, spec, obs, distance, occluded, smelterView.IsOwner(), edge, roofed, blocked, reachable);
	}

	/// <summary>
	/// Picks a smelter within 40 units that converts the ore, limited to one prefab unless prefab
	/// is empty. Refusal is set only when matching machines exist but every one sits in a private
	/// area the companion may not use; otherwise it stays empty and the caller words the failure.
	/// </summary>
	private Smelter FindFor(string ore, string prefab, out string refusal)
	{
		refusal = "";
		List<Smelter> machines = new List<Smelter>();
		List<SmeltCandidate> candidates = new List<SmeltCandidate>();
		bool anyFits = false;
		bool anyAccessible = false;
		foreach (Smelter item in NearbySmelters(40f))
		{
			SmelterSpec spec = SpecOf(item);
			if (prefab.Length > 0 && spec.Prefab != prefab)
			{
				continue;
			}
			if (!spec.Supported || !spec.Converts(ore))
			{
				continue;
			}
			anyFits = true;
			// A machine that fits but is not accessible still sets anyFits, which is what
			// separates the forbidden refusal from plain absence.
			if (!PrivateArea.CheckAccess(item.transform.position, 0f, false, false))
			{
				continue;
			}
			anyAccessible = true;
			float distance;
			AimPoint(item, body.transform.position, out distance);
			machines.Add(item);
			// machines and candidates grow in lockstep, so the index returned by ChooseMachine
			// maps back to the same Smelter.
			candidates.Add(new SmeltCandidate(distance, ObserveOnly(item).Queued, spec.MaxOre));
		}
		int chosen = SmeltRules.ChooseMachine(candidates);
		if (chosen < 0)
		{
			refusal = (anyFits && !anyAccessible) ? ReasonText(SmeltReason.SmelterForbidden) : "";
			return null;
		}
		return machines[chosen];
	}

	/// <summary>
	/// Per-tick driver; true means this component controls the companion this tick, with a
	/// navigation target and a status text. Precedence: station processing unless a campaign owns
	/// it, then an unfinished fuel feed, then the smelt job. The job branch needs an owned, valid
	/// view and loaded state; otherwise it returns false while standing at the companion's own
	/// position.
	/// </summary>
	internal bool Drive(float dt, bool threat, out bool move, out Vector3 destination, out float stopDistance, out string text)
	{
		if (!StationProcessingCampaignOwned && DriveProcessing(dt, threat, out move, out destination, out stopDistance, out text))
		{
			return true;
		}
		// These defaults make every out value defined on the early false returns below.
		move = false;
		destination = transform.position;
		stopDistance = 1.5f;
		text = status;
		if (feed != null && !feed.Done)
		{
			return DriveFuelFeed(dt, threat, out move, out destination, out stopDistance, out text);
		}
		if (view == null || !view.IsValid() || !view.IsOwner())
		{
			return false;
		}
		if (!EnsureLoaded() || job == null || !job.Running)
		{
			return false;
		}
		combat = threat;
		SmeltStep smeltStep = job.Step(world, dt);
		switch (smeltStep.Kind)
		{
		case SmeltStepKind.Move:
		{
			// A smelter that no longer resolves interrupts the job as lost and concludes it at
			// once.
			Smelter smelter = ResolveSmelter(job.Record.SmelterKey);
			if (smelter == null)
			{
				job.Interrupt(SmeltReason.SmelterLost);
				return Conclude(out text);
			}
			// Walking to a product drop uses the drop's stand point and a tight 0.45 stop; a bad
			// or destroyed drop index falls back to walking to the machine.
			if (smeltStep.Target == SmeltTarget.Drop && smeltStep.DropIndex >= 0 && smeltStep.DropIndex < drops.Count && drops[smeltStep.DropIndex] != null)
			{
				var machineRoute = ProductRoute(drops[smeltStep.DropIndex]);
				destination = machineRoute.Stand;
				stopDistance = 0.45f;
			}
			else
			{
				// MachineGoal can give up, which marks the job Unreachable and concludes it, or
				// return a status line that replaces the generic going text while still moving.
				if (MachineGoal(smelter, enforce: true, out destination, out stopDistance, out var status) == WorkApproachVerdict.GiveUp)
				{
					job.Interrupt(SmeltReason.Unreachable);
					return Conclude(out text);
				}
				if (status.Length > 0)
				{
					move = true;
					this.status = (text = status);
					return true;
				}
			}
			move = true;
			this.status = F("smelt.go", MachineName(smelter), T(SmeltTexts.PhaseKey(job.Record.Phase)));
			text = this.status;
			return true;
		}
		case SmeltStepKind.Wait:
			// A combat-priority wait hands control back to the caller.
			if (smeltStep.Reason == SmeltReason.CombatPriority)
			{
				return false;
			}
			// Waiting on smelter ownership tries to claim it now, so a later step can act; the
			// wait line is still shown.
			if (smeltStep.Reason == SmeltReason.SmelterNotOwned)
			{
				ClaimOwnership();
			}
			status = WaitLine(smeltStep.Reason);
			text = status;
			return true;
		case SmeltStepKind.Load:
			ExecuteLoad(in smeltStep);
			text = status;
			return true;
		// The empty RPC is sent only when the machine resolves, but the job is told it was emptied
		// either way.
		case SmeltStepKind.Empty:
		{
			Smelter machine = ResolveSmelter(job.Record.SmelterKey);
			if (machine != null)
			{
				SendEmptyTo(machine);
			}
			job.Emptied();
			text = status;
			return true;
		}
		case SmeltStepKind.Collect:
			ExecuteCollect(in smeltStep);
			text = status;
			return true;
		case SmeltStepKind.Finished:
		case SmeltStepKind.Refused:
			return Conclude(out text);
		default:
			return false;
		}
	}

	/// <summary>
	/// Chooses the status line for a wait. For Ok and CombatPriority it goes by phase. Waiting
	/// shows queue, estimated seconds and fuel: Queued 5 at SecPerProduct 30 gives CeilToInt(150) =
	/// 150. Collecting shows received against Loaded minus Lost. Any other reason shows its own
	/// reason text.
	/// </summary>
	private string WaitLine(SmeltReason reason)
	{
		SmeltRecord record = job.Record;
		switch (reason)
		{
		case SmeltReason.Ok:
		case SmeltReason.CombatPriority:
		{
			Smelter smelter = ResolveSmelter(record.SmelterKey);
			string machineName = MachineName(smelter);
			if (record.Phase == SmeltPhase.Waiting && smelter != null)
			{
				SmelterObservation smelterObservation = ObserveOnly(smelter);
				float secPerProduct = SpecOf(smelter).SecPerProduct;
				return F("smelt.wait.line", machineName, smelterObservation.Queued, Mathf.CeilToInt((float)smelterObservation.Queued * secPerProduct), smelterObservation.Fuel.ToString("0.0", CultureInfo.InvariantCulture));
			}
			if (record.Phase == SmeltPhase.Collecting)
			{
				return F("smelt.collect.line", machineName, record.Received, record.Loaded - record.Lost);
			}
			return F("smelt.go", machineName, T(SmeltTexts.PhaseKey(record.Phase)));
		}
		default:
			return ReasonText(reason);
		}
	}

	/// <summary>
	/// One-shot read: reports whether a job concluded since the last call and clears the flag, so
	/// each conclusion is consumed once.
	/// </summary>
	internal bool ConsumeConcluded()
	{
		bool result = concludedPending;
		concludedPending = false;
		return result;
	}

	/// <summary>
	/// One-shot read of the navigation reset request set by Conclude, Begin and a committed load.
	/// </summary>
	internal bool TakeNavigationReset()
	{
		bool result = navigationReset;
		navigationReset = false;
		return result;
	}

	/// <summary>
	/// Runs when the commander gives a different command: clears the sweep, ends fuel feeding and
	/// processing, and interrupts a running job with the Command reason, saving its note before
	/// concluding. Because of that reason, Conclude does not speak the result.
	/// </summary>
	internal void ResetExecution()
	{
		sweepJobs = 0;
		sweepNext = false;
		EndFuelFeed("a new command");
		InterruptProcessing("Command changed");
		if (job != null && job.Running && record != null)
		{
			job.Interrupt(SmeltReason.Command);
			record.Note = ReasonText(SmeltReason.Command);
			SaveRecord(record);
			Conclude(out var _);
		}
		status = "";
	}

	/// <summary>
	/// Finishes the current job: sets both one-shot flags, saves a dirty record, makes the summary
	/// the status and logs counts to diagnostics. It returns false only when there is no job
	/// record. Everything under concludedReported runs once per job, because Begin is the one that
	/// clears that flag.
	/// </summary>
	private bool Conclude(out string text)
	{
		concludedPending = true;
		navigationReset = true;
		SmeltRecord concluded = job?.Record;
		if (concluded == null)
		{
			text = status;
			return false;
		}
		if (job.Dirty)
		{
			SaveRecord(concluded);
		}
		lastResult = SmeltTexts.Summary(concluded, T, Name);
		status = lastResult;
		text = lastResult;
		CompanionDiagnostics.Record(body, "smelt-" + concluded.Phase, "reason=" + concluded.Reason + "; requested=" + concluded.Requested + "; loaded=" + concluded.Loaded + "; received=" + concluded.Received + "; lost=" + concluded.Lost + "; expected=" + concluded.Expected + "; trips=" + concluded.Trips);
		// During a sweep SmeltSweep.Continue decides whether Update should start another order;
		// when it says no, the sweep count is cleared.
		if (sweepJobs > 0 && !concludedReported)
		{
			sweepNext = SmeltSweep.Continue(concluded, sweepJobs);
			if (!sweepNext)
			{
				sweepJobs = 0;
			}
		}
		if (!concludedReported)
		{
			concludedReported = true;
			// A memory is queued only when output was received; its id joins the record id with
			// the received count, and its text is cut to 180 characters.
			if (concluded.Received > 0)
			{
				string memoryText = F("smelt.memory", MachineName(ResolveSmelter(concluded.SmelterKey)), concluded.Received, Name(concluded.Output));
				memory.Add(new MemoryItem
				{
					Id = "smelt:" + concluded.Id + ":" + concluded.Received,
					Text = ((memoryText.Length <= 180) ? memoryText : memoryText.Substring(0, 180))
				});
				DeliverMemory(now: true);
			}
			// Only the Done phase reports Finished; every other ending phase is reported as
			// CapacityRefused.
			CompanionStatusReporter.Note(this, (concluded.Phase == SmeltPhase.Done) ? ActivityHintKind.Finished : ActivityHintKind.CapacityRefused, lastResult);
			// Endings caused by a new command, a cancel, a reload or an absent commander are not
			// spoken; a throwing TellCommander is ignored so conclusion still completes.
			if (concluded.Reason != SmeltReason.Command && concluded.Reason != SmeltReason.Cancelled && concluded.Reason != SmeltReason.Reloaded && concluded.Reason != SmeltReason.CommanderAway)
			{
				try
				{
					body.TellCommander(lastResult);
				}
				catch (Exception)
				{
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Claims the job's smelter view when it is valid and owned elsewhere; any exception is
	/// swallowed.
	/// </summary>
	private void ClaimOwnership()
	{
		try
		{
			Smelter smelter = ((job == null) ? null : ResolveSmelter(job.Record.SmelterKey));
			ZNetView smelterView = ((smelter != null) ? ViewOf(smelter) : null);
			if (smelterView != null && smelterView.IsValid() && !smelterView.IsOwner())
			{
				smelterView.ClaimOwnership();
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Runs a Load step through SmeltLoader.Load. A missing plan or smelter refuses the load as
	/// SmelterLost. A loaded outcome commits, detaches, logs counts and names the fuel only if the
	/// machine uses fuel and some went in. A Held outcome is passed to the job as JournalHeld, but
	/// the status shows the outcome's own reason. Afterwards a dirty record is saved and a stopped
	/// job is concluded.
	/// </summary>
	private void ExecuteLoad(in SmeltStep step)
	{
		SmeltJob smeltJob = job;
		SmeltRecord record = smeltJob.Record;
		SmeltLoadPlan plan = step.Plan;
		Smelter smelter = ResolveSmelter(record.SmelterKey);
		if (plan == null || smelter == null)
		{
			smeltJob.LoadRefused(SmeltReason.SmelterLost);
			return;
		}
		SmeltLoadOutcome smeltLoadOutcome = SmeltLoader.Load(this, record, plan, SpecOf(smelter));
		if (smeltLoadOutcome.Status == SmeltLoadStatus.Loaded)
		{
			smeltJob.LoadCommitted();
			DetachAfterCommit(smeltJob, record);
			CompanionDiagnostics.Record(body, "smelt-loaded", "ore=" + smeltLoadOutcome.Ore + "; fuel=" + smeltLoadOutcome.Fuel + "; refundedOre=" + smeltLoadOutcome.RefundedOre + "; refundedFuel=" + smeltLoadOutcome.RefundedFuel);
			status = ((SpecOf(smelter).UsesFuel && smeltLoadOutcome.Fuel > 0) ? F("smelt.loaded", MachineName(smelter), smeltLoadOutcome.Ore, Name(record.Ore), smeltLoadOutcome.Fuel, Name(SpecOf(smelter).FuelItem)) : F("smelt.loaded.nofuel", MachineName(smelter), smeltLoadOutcome.Ore, Name(record.Ore)));
			navigationReset = true;
		}
		else
		{
			smeltJob.LoadRefused((smeltLoadOutcome.Status == SmeltLoadStatus.Held) ? SmeltReason.JournalHeld : smeltLoadOutcome.Reason);
			status = ReasonText(smeltLoadOutcome.Reason);
		}
		if (smeltJob.Dirty)
		{
			SaveRecord(record);
		}
		if (!smeltJob.Running)
		{
			Conclude(out var _);
		}
	}

	/// <summary>
	/// Runs a Collect step. A bad or destroyed drop index reports nothing collected and returns
	/// without saving or a status change. Otherwise the drop's stack is offered to
	/// SmeltLoader.Pickup, and a pickup that counted but failed to save interrupts the job as
	/// NotSaved.
	/// </summary>
	private void ExecuteCollect(in SmeltStep step)
	{
		SmeltJob smeltJob = job;
		SmeltRecord record = smeltJob.Record;
		if (step.DropIndex < 0 || step.DropIndex >= drops.Count || drops[step.DropIndex] == null)
		{
			smeltJob.Collected(ok: false, 0);
			return;
		}
		ItemDrop.ItemData itemData = drops[step.DropIndex].m_itemData;
		SmeltDropFact drop = new SmeltDropFact(step.DropIndex, itemData.m_stack, 0f, 0.0, true, true, true);
		SmeltLoader.PickupOutcome pickupOutcome = SmeltLoader.Pickup(this, record, drop);
		smeltJob.Collected(pickupOutcome.Counted, pickupOutcome.Units);
		if (pickupOutcome.Counted && !pickupOutcome.Saved)
		{
			smeltJob.Interrupt(SmeltReason.NotSaved);
			record.Note = ReasonText(SmeltReason.NotSaved);
		}
		if (smeltJob.Dirty)
		{
			SaveRecord(record);
		}
		status = F("smelt.collect.line", MachineName(ResolveSmelter(record.SmelterKey)), record.Received, record.Loaded - record.Lost);
		if (!smeltJob.Running)
		{
			Conclude(out var _);
		}
	}

	/// <summary>
	/// Only the owning client invokes RPC_EmptyProcessed; otherwise nothing is sent.
	/// </summary>
	private void SendEmptyTo(Smelter smelter)
	{
		ZNetView smelterView = ViewOf(smelter);
		if (!(smelterView == null) && smelterView.IsValid() && smelterView.IsOwner())
		{
			smelterView.InvokeRPC("RPC_EmptyProcessed", Array.Empty<object>());
		}
	}

	/// <summary>
	/// While the view is valid but not owned, any job and record are dropped and state is marked
	/// unloaded, so EnsureLoaded reloads after ownership returns. The owner path runs only when
	/// loaded and the body is alive.
	/// </summary>
	private void Update()
	{
		if (view == null || !view.IsValid() || !view.IsOwner())
		{
			if (job != null && view != null && view.IsValid())
			{
				job = null;
				record = null;
				stateLoaded = false;
				wasOwner = false;
			}
		}
		else if (EnsureLoaded() && !body.IsDead())
		{
			RecoverProcessing();
			DrainProcessingWitness();
			KeepProcessingWitness();
			if (record != null && record.Pending != null && Time.time >= nextRecover)
			{
				// Pending journal recovery is retried at most every 2 seconds.
				nextRecover = Time.time + 2f;
				TryRecover();
			}
			// sweepNext is cleared before ContinueSweep runs, and the next order starts only once
			// no job is open.
			if (sweepNext && (job == null || !job.Record.Open))
			{
				sweepNext = false;
				ContinueSweep();
			}
			DeliverMemory(now: false);
		}
	}

	/// <summary>
	/// Continues a held-ore sweep. It stops with no sweep count or a closed commander gate, and
	/// reports done with the count when no held ore suits nearby smelters. Otherwise it places
	/// another order with amount 0 and no spoken ore, which Order counts as one more sweep job.
	/// </summary>
	private void ContinueSweep()
	{
		int jobsRun = sweepJobs;
		if (jobsRun <= 0 || !CommanderGate())
		{
			sweepJobs = 0;
			return;
		}
		if (HeldOre(NearbySmelters(40f)).Length == 0)
		{
			sweepJobs = 0;
			Tell(F("smelt.sweep.done", jobsRun));
			return;
		}
		DialogueExecutionResult dialogueExecutionResult = ContinueOrder(0, "");
		if (!dialogueExecutionResult.Success)
		{
			sweepJobs = 0;
			Tell(F("smelt.sweep.stopped", jobsRun, dialogueExecutionResult.Message));
		}
		else
		{
			Tell(dialogueExecutionResult.Message);
		}
	}

	/// <summary>
	/// Sets the status and speaks it; null or empty text is ignored and exceptions from speaking
	/// are swallowed.
	/// </summary>
	private void Tell(string text)
	{
		if (!string.IsNullOrEmpty(text))
		{
			status = text;
			try
			{
				body.TellCommander(text);
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Re-enters Order as the local player with continuation set, so Order keeps the sweep
	/// counters; the finally block clears it even if Order throws.
	/// </summary>
	internal DialogueExecutionResult ContinueOrder(int amount, string spoken)
	{
		if (!CommanderGate() || Player.m_localPlayer == null)
		{
			return DialogueExecutionResult.Rejected(T("smelt.not_ready"));
		}
		continuation = true;
		try
		{
			return Order(Player.m_localPlayer, amount, spoken);
		}
		finally
		{
			continuation = false;
		}
	}

	/// <summary>
	/// Offers the head of the memory queue to the dialogue at most once a second unless now is
	/// true. Accepted items are removed; for others the Attempts check decides whether to drop
	/// them.
	/// </summary>
	private void DeliverMemory(bool now)
	{
		if (memory.Count != 0 && (now || !(Time.time < memoryRetry)))
		{
			memoryRetry = Time.time + 1f;
			CompanionDialogue dialogue = GetComponent<CompanionDialogue>();
			MemoryItem memoryItem = memory[0];
			if (dialogue != null && dialogue.EnsureVerifiedGameEvent(memoryItem.Id, MemoryGameEvent.WorkCompleted, body.Commander, memoryItem.Text))
			{
				memory.RemoveAt(0);
			}
			else if (++memoryItem.Attempts > 30)
			{
				memory.RemoveAt(0);
			}
		}
	}

	/// <summary>
	/// Resolves a pending journal entry on the record. It skips when the commander gate is closed
	/// or the body reports a persistence error. After a resolved recovery a suspended job is marked
	/// dirty, and a record still running interrupts the job with Command and is saved.
	/// </summary>
	private void TryRecover()
	{
		SmeltRecord r = record;
		if (r == null || r.Pending == null || !CommanderGate() || body.PersistenceError)
		{
			return;
		}
		Smelter smelter = ResolveSmelter(r.SmelterKey);
		if (smelter == null)
		{
			status = ReasonText(SmeltReason.SmelterLost);
		}
		else
		{
			SmeltLoader.RecoverOutcome recoverOutcome = SmeltLoader.Recover(this, r, SpecOf(smelter));
			if (!recoverOutcome.Resolved)
			{
				status = ReasonText(recoverOutcome.Reason);
				return;
			}
			status = F("smelt.resumed", r.Loaded, r.Received);
			if (job != null && job.Record.Phase == SmeltPhase.Suspended)
			{
				job.Dirty = true;
			}
			if (r.Running)
			{
				job?.Interrupt(SmeltReason.Command);
				SaveRecord(r);
			}
		}
	}

	/// <summary>
	/// Creates a Going record tied to world, companion id, commander, last command stamp and a
	/// fresh GUID. The smelter's ZDO id is ZDOID.None when its view is invalid, and fuel is kept
	/// only for fuel-using machines. Requested is clamped to 1..40: 0 becomes 1 and 55 becomes 40.
	/// </summary>
	private SmeltRecord NewRecord(Smelter smelter, string ore, string output, int requested)
	{
		SmelterSpec smelterSpec = SpecOf(smelter);
		ZNetView smelterView = ViewOf(smelter);
		ZDOID uid = ((smelterView != null && smelterView.IsValid()) ? smelterView.GetZDO().m_uid : ZDOID.None);
		Vector3 position = smelter.transform.position;
		return new SmeltRecord
		{
			World = ZNet.instance.GetWorldUID(),
			Npc = view.GetZDO().GetString("lc_id", ""),
			Author = body.Commander,
			Command = view.GetZDO().GetLong("lc_last_command", 0L),
			Id = Guid.NewGuid().ToString("N"),
			Phase = SmeltPhase.Going,
			Reason = SmeltReason.Ok,
			SmelterUser = uid.UserID,
			SmelterId = uid.ID,
			SmelterPrefab = smelterSpec.Prefab,
			X = position.x,
			Y = position.y,
			Z = position.z,
			Ore = ore,
			Output = output,
			Fuel = (smelterSpec.UsesFuel ? smelterSpec.FuelItem : ""),
			Requested = Math.Max(1, Math.Min(requested, 40))
		};
	}

	/// <summary>
	/// Returns how much of an item must be kept back: if any eligible stack of it is a consumable
	/// with food or stamina value, the whole count is protected, otherwise 0.
	/// </summary>
	private int Protect(string item)
	{
		foreach (ItemDrop.ItemData stack in body.GetInventory().GetAllItems())
		{
			if (EconomyInventory.Eligible(stack) && !(EconomyInventory.Prefab(stack) != item))
			{
				ItemDrop.ItemData.ItemType type = stack.m_shared.m_itemType;
				if (type == ItemDrop.ItemData.ItemType.Consumable && (stack.m_shared.m_food > 0f || stack.m_shared.m_foodStamina > 0f))
				{
					return EconomyInventory.Count(body.GetInventory(), item);
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Reports whether an open job blocks a new order and builds the reason from its phase and
	/// counts; running jobs use the busy line.
	/// </summary>
	private bool OpenJobBlocks(out string reason)
	{
		reason = "";
		if (job == null || !job.Record.Open)
		{
			return false;
		}
		reason = F(job.Record.Running ? "smelt.busy" : "smelt.status.line", T(SmeltTexts.PhaseKey(job.Record.Phase)), job.Record.Loaded, job.Record.Requested, job.Record.Received, job.Record.Expected, job.Record.Trips, 4);
		return true;
	}

	/// <summary>
	/// The record must save before it is adopted; on failure no state changes and the NotSaved text
	/// is returned.
	/// </summary>
	private bool Begin(Smelter smelter, string ore, string output, int requested, out string failure)
	{
		failure = "";
		SmeltRecord smeltRecord = NewRecord(smelter, ore, output, requested);
		if (!SaveRecord(smeltRecord))
		{
			failure = ReasonText(SmeltReason.NotSaved);
			return false;
		}
		record = smeltRecord;
		job = new SmeltJob(smeltRecord);
		concludedReported = false;
		navigationReset = true;
		status = "";
		return true;
	}

	internal DialogueExecutionResult Order(Player player, int amount, string spoken)
	{
		// A fresh order cancels any sweep; only ContinueSweep keeps it.
		if (!continuation)
		{
			sweepJobs = 0;
			sweepNext = false;
		}
		EndFuelFeed("a smelting order replaced it");
		// With station processing enabled, the whole order goes down the processing path.
		if (StationProcessingSettings.Enabled)
		{
			return OrderProcessingSpoken(player, amount, spoken);
		}
		if (LoadProcessing() && StationProcessingRules.Blocks(processing?.Record))
		{
			return DialogueExecutionResult.Rejected(ProcessingBlockedText());
		}
		if (!Authorized(player) || !EnsureLoaded())
		{
			return DialogueExecutionResult.Rejected(stateFailed ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError) : T("smelt.not_ready"));
		}
		// A pending journal entry blocks new orders until TryRecover resolves it.
		if (record != null && record.Pending != null)
		{
			return DialogueExecutionResult.Rejected(ReasonText(SmeltReason.JournalHeld));
		}
		if (job != null && job.Record.Open)
		{
			// A suspended job still expecting output must be finished first.
			if (job.Record.Phase == SmeltPhase.Suspended && job.Record.Expected > 0)
			{
				return DialogueExecutionResult.Rejected(F("smelt.pending_first", job.Record.Expected, Name(job.Record.Output)));
			}
			if (OpenJobBlocks(out var reason))
			{
				return DialogueExecutionResult.Rejected(reason);
			}
		}
		List<Smelter> smelters = NearbySmelters(40f);
		string refusal = "";
		// Without spoken words the ore comes from inventory; only ResolveOre sets a refusal.
		string ore = ((spoken.Length > 0) ? ResolveOre(spoken, smelters, out refusal) : HeldOre(smelters));
		if (spoken.Length > 0 && ore.Length == 0)
		{
			return DialogueExecutionResult.Rejected(refusal);
		}
		if (ore.Length == 0)
		{
			return DialogueExecutionResult.Rejected((smelters.Count == 0) ? F("smelt.no_smelter", 40.ToString("0", CultureInfo.InvariantCulture)) : T("smelt.no_ore.any"));
		}
		string smelterRefusal;
		Smelter smelter = FindFor(ore, "", out smelterRefusal);
		if (smelter == null)
		{
			return DialogueExecutionResult.Rejected((smelterRefusal.Length > 0) ? smelterRefusal : F("smelt.no_smelter", 40.ToString("0", CultureInfo.InvariantCulture)));
		}
		SmelterSpec spec = SpecOf(smelter);
		int held = EconomyInventory.Count(body.GetInventory(), ore);
		int protectedCount = Protect(ore);
		if (held - protectedCount <= 0)
		{
			return DialogueExecutionResult.Rejected(F("smelt.no_ore", Name(ore)));
		}
		int request = SmeltRules.RequestFor(amount, held, protectedCount);
		if (request < 1 || request > 40)
		{
			return DialogueExecutionResult.Rejected(F("smelt.amount", 40));
		}
		SmelterFacts facts = FactsOf(smelter);
		string fuel = (spec.UsesFuel ? spec.FuelItem : "");
		SmeltLoadPlan smeltLoadPlan = SmeltRules.PlanLoad(spec, facts.Obs, ore, request, held, protectedCount, (fuel.Length > 0) ? EconomyInventory.Count(body.GetInventory(), fuel) : 0, (fuel.Length > 0) ? Protect(fuel) : 0, 4, 420f);
		// When the plan fails only for missing or protected fuel, CompanionCharcoal is asked to
		// make fuel and then smelt. The amount is fuel needed for the queue plus this load, capped
		// at MaxOre, minus unprotected fuel held, clamped to 1..max(1, MaxFuel). Need 10, hold 3,
		// MaxFuel 20 gives 7.
		if (!smeltLoadPlan.Ok && (smeltLoadPlan.Refusal == SmeltReason.NoFuel || smeltLoadPlan.Refusal == SmeltReason.ProtectedFuel) && fuel.Length > 0)
		{
			CompanionCharcoal charcoal = GetComponent<CompanionCharcoal>();
			if ((object)charcoal != null && charcoal.TryFuelThenSmelt(fuel, Math.Max(1, Math.Min(SmeltRules.FuelNeeded(spec, (long)facts.Obs.Queued + (long)Math.Min(request, spec.MaxOre), facts.Obs.Fuel) - Math.Max(0, EconomyInventory.Count(body.GetInventory(), fuel) - Protect(fuel)), Math.Max(1, spec.MaxFuel))), amount, spoken, out var telling))
			{
				return DialogueExecutionResult.Accepted(telling);
			}
		}
		if (!smeltLoadPlan.Ok)
		{
			string refusalText = ReasonText(smeltLoadPlan.Refusal);
			// Capitalises the reason and adds a full stop. ReasonText must return a non-empty
			// string here, or refusalText[0] throws.
			return DialogueExecutionResult.Rejected(char.ToUpperInvariant(refusalText[0]) + refusalText.Substring(1) + ".");
		}
		if (!Begin(smelter, ore, spec.OutputOf(ore), request, out var failure))
		{
			return DialogueExecutionResult.Rejected(failure);
		}
		// Only orders with no amount and no spoken ore count toward the sweep that ContinueSweep
		// carries on.
		if (amount == 0 && spoken.Length == 0)
		{
			sweepJobs++;
		}
		AimPoint(smelter, body.transform.position, out var distance);
		return DialogueExecutionResult.Accepted(F("smelt.order.accepted", request, Name(ore), MachineName(smelter), distance.ToString("0", CultureInfo.InvariantCulture)));
	}
}
