/*
 * Runs the deliver phase of a campaign as a small state machine. Begin gathers the items to hand
 * over, then uses phase.Where to pick one of three paths: an approach to the commander, a chain of
 * chest trips run through the port, or finishing at once. Tick dispatches on the stored stage to
 * TickApproach or TickTrip, and each of these sets the stage back to Idle when it finishes or
 * fails. WantsWalk gives out the commander's position only while approaching, so the walking
 * driver moves the body. Cancel aborts any trip on the port and drops phase and context, so Begin
 * must run again before Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Interprets a hand-over: either walks next to the commander while holding the named items, or carries them into a chest one trip at a time.
	/// A chest that cannot take the items asks for help instead of falling back.
	/// </summary>
	public sealed class CampaignDeliverExecutor : ICampaignPhaseExecutor, ICampaignWalkingExecutor
	{
		/// <summary>
		/// The hand-over counts as reached within this distance, with clear sight. The walker is
		/// told to stop at ApproachStopMeters, which is a little closer, so the body ends inside
		/// hand-over range.
		/// </summary>
		public const float HandOverMeters = 3f;
		public const float ApproachStopMeters = 2.5f;

		/// <summary>More trips than any number the unit could have named means the chest is full in this body's eyes — help, not a loop.</summary>
		public const int MaximumTrips = 12;

		/// <summary>
		/// The port does the body's actual work: line of sight, telling the commander, chest stock,
		/// and starting, polling and aborting chest trips.
		/// </summary>
		private readonly ICampaignDeliverPort port;
		/// <summary>
		/// Optional text formatter passed to CampaignWorkText.Format for the spoken lines.
		/// </summary>
		private readonly Func<string, string> template;
		/// <summary>
		/// Optional id-to-display-name mapper, used only through Name.
		/// </summary>
		private readonly Func<string, string> name;
		private CampaignPhase phase;
		private CampaignContext ctx;
		private Stage stage;
		/// <summary>
		/// Counts finished chest trips. It goes up when a trip's result is taken, including partial
		/// or aborted trips.
		/// </summary>
		private int trips;
		/// <summary>
		/// True from a successful StartChestTrip until its result has been taken from the port.
		/// </summary>
		private bool tripStarted;
		/// <summary>
		/// Ordered list of item ids and required units. Ids are unique, and the first entry added
		/// wins when an id repeats.
		/// </summary>
		private readonly List<KeyValuePair<string, int>> targets = new List<KeyValuePair<string, int>>();
		/// <summary>
		/// Item of the current trip, used only in the running message.
		/// </summary>
		private string tripItem = "";

		public CampaignDeliverExecutor(ICampaignDeliverPort port, Func<string, string> template = null, Func<string, string> name = null)
		{
			this.port = port ?? throw new ArgumentNullException("port");
			this.template = template;
			this.name = name;
		}

		public CampaignPhaseKind Kind { get { return CampaignPhaseKind.Deliver; } }

		private string Name(string id)
		{
			// An empty id, or no mapper, returns the id unchanged.
			return name == null || id.Length <= 0 ? id : name(id);
		}

		public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
		{
			if (phase == null) throw new ArgumentNullException("phase");
			if (context == null) throw new ArgumentNullException("context");
			// Beginning again in mid-run goes through Cancel first, so a started trip is aborted
			// on the port before the fields are replaced.
			if (stage != Stage.Idle) Cancel("restart");
			this.phase = phase;
			this.ctx = context;
			trips = 0;
			tripStarted = false;
			targets.Clear();
			// Item takes precedence over Primary. The amount is at least 1, so Item "" with
			// Primary "Wood" and Amount 0 becomes ("Wood", 1).
			string primary = phase.Item.Length > 0 ? phase.Item : phase.Primary;
			if (primary.Length > 0) targets.Add(new KeyValuePair<string, int>(primary, Math.Max(1, phase.Amount)));
			foreach (CampaignNeed want in phase.Wants)
			{
				// Only item wants are added, and ids already listed keep their first amount.
				if (want.Kind == CampaignNeedKind.Item && want.Id.Length > 0 && targets.All(delegate(KeyValuePair<string, int> t) { return t.Key != want.Id; }))
					targets.Add(new KeyValuePair<string, int>(want.Id, Math.Max(1, want.Amount)));
			}
			// Subjects not yet listed count as one unit each.
			foreach (string subject in phase.Subjects)
			{
				if (subject.Length > 0 && targets.All(delegate(KeyValuePair<string, int> t) { return t.Key != subject; }))
					targets.Add(new KeyValuePair<string, int>(subject, 1));
			}
			if (targets.Count == 0) return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "the hand-over names no item");
			if (phase.Where == "commander") return BeginCommander();
			if (phase.Where == "chest") return BeginChest();
			// Any other Where value, including empty, completes at once with progress 1 and
			// nothing moved.
			return CampaignPhaseProgress.Done("the items stay with me", 1);
		}

		private CampaignPhaseProgress BeginCommander()
		{
			foreach (KeyValuePair<string, int> target in targets)
			{
				// The pack is checked before walking. The message reads like "Wood 2/5 is not in
				// my pack".
				if (ctx.Carried(target.Key) < target.Value)
					return CampaignPhaseProgress.Failed(CampaignBlock.MissingMaterial, CampaignWorkText.Clip(target.Key + " " + ctx.Carried(target.Key) + "/" + target.Value + " is not in my pack"));
			}
			if (!ctx.CommanderPresent) return CampaignPhaseProgress.Blocked(CampaignBlock.CommanderAway, "the commander is not here", retryable: true);
			stage = Stage.Approach;
			// The first approach tick runs right away, so a commander already in range completes
			// inside Begin.
			return TickApproach();
		}

		private CampaignPhaseProgress TickApproach()
		{
			CampaignContext context = ctx;
			// The pack is checked again every tick because items can leave it during the walk.
			foreach (KeyValuePair<string, int> target in targets)
			{
				if (context.Carried(target.Key) < target.Value)
				{
					stage = Stage.Idle;
					return CampaignPhaseProgress.Failed(CampaignBlock.MissingMaterial, CampaignWorkText.Clip(target.Key + " " + context.Carried(target.Key) + "/" + target.Value + " left my pack"));
				}
			}
			if (!context.CommanderPresent)
			{
				stage = Stage.Idle;
				return CampaignPhaseProgress.Blocked(CampaignBlock.CommanderAway, "the commander left", retryable: true);
			}
			float distance = context.CommanderDistance;
			// A NaN distance never counts as arrived. Being close enough is also not enough
			// without clear sight.
			if (!float.IsNaN(distance) && distance <= HandOverMeters && port.ClearSightToCommander())
			{
				// The spoken line names at most four items and adds " ×n" only to amounts above
				// one.
				port.Tell(CampaignWorkText.Clip(CampaignWorkText.Format(template, "campaign.work.deliver.ready",
					string.Join(", ", targets.Take(4).Select(delegate(KeyValuePair<string, int> t) { return Name(t.Key) + (t.Value > 1 ? " ×" + t.Value.ToString(CultureInfo.InvariantCulture) : ""); })))));
				stage = Stage.Idle;
				return CampaignPhaseProgress.Done("the items are with me beside the commander", 1);
			}
			// Progress grows as distance falls over 60 m and stays below 0.9 until done. At 30 m
			// it is 1 − 30/60 = 0.5; at 75 m it clamps to 0. An unknown distance reports 0.
			return CampaignPhaseProgress.Running(float.IsNaN(distance) ? "walking to the commander" : "walking to the commander (" + ((int)distance) + " m)",
				float.IsNaN(distance) ? 0f : Math.Max(0, Math.Min(0.9f, 1f - distance / 60f)));
		}

		private CampaignPhaseProgress BeginChest()
		{
			string busy;
			// The port reports why it is not ready in busy, and the block is retryable.
			if (!port.Ready(out busy)) return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, CampaignWorkText.Clip("the body cannot take a trip: " + busy), retryable: true);
			stage = Stage.Trip;
			return TickTrip();
		}

		private CampaignPhaseProgress TickTrip()
		{
			CampaignContext context = ctx;
			// While a trip is out, wait for port.TripRunning to end. When TryTakeTripResult has no
			// result yet, keep polling with "the trip is ending".
			if (tripStarted)
			{
				if (port.TripRunning) return CampaignPhaseProgress.Running(CampaignWorkText.Clip("carrying " + tripItem + " to the chest"), 0.5f);
				int moved;
				bool aborted;
				string aborter;
				if (!port.TryTakeTripResult(out moved, out aborted, out aborter)) return CampaignPhaseProgress.Running("the trip is ending", 0.5f);
				tripStarted = false;
				trips++;
				// A trip aborted after moving some units is not a failure. It falls through to the
				// recount of chest stock below.
				if (aborted && moved <= 0)
				{
					stage = Stage.Idle;
					return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused, CampaignWorkText.Clip("the trip to the chest was aborted: " + aborter), retryable: true);
				}
			}
			// Fails only once more than MaximumTrips trips have finished, because the check runs
			// before each new trip starts.
			if (trips > MaximumTrips)
			{
				stage = Stage.Idle;
				return CampaignPhaseProgress.Failed(CampaignBlock.NoSpace, MaximumTrips + " trips and the chest still lacks units", retryable: false);
			}
			// Counts targets already satisfied ahead of the first unmet one. It feeds the progress
			// fraction.
			int delivered = 0;
			foreach (KeyValuePair<string, int> target in targets)
			{
				// Chest stock is read fresh each tick, so earlier trips and outside changes are
				// both reflected.
				int have = port.ChestStock(target.Key);
				if (have >= target.Value) { delivered++; continue; }
				int carried = context.Count(target.Key);
				// The amount carried, capped by what the chest still lacks, with negative stock
				// treated as zero. For a target of 10, 4 in the chest and 3 carried: min(3, 10 −
				// 4) = 3.
				int portion = Math.Min(carried, target.Value - Math.Max(0, have));
				if (portion < 1)
				{
					stage = Stage.Idle;
					return CampaignPhaseProgress.Failed(CampaignBlock.MissingMaterial, CampaignWorkText.Clip(target.Key + ": the chest has " + Math.Max(0, have) + "/" + target.Value + " and I carry none"));
				}
				CampaignDeliverRefusal refusal;
				// Only one trip starts per tick, for the first unmet target. The method returns
				// right after starting it.
				if (!port.StartChestTrip(target.Key, portion, out refusal))
				{
					stage = Stage.Idle;
					// No chest or a full chest asks for help with a templated line. No cargo
					// fails. Any other refusal is a retryable block.
					switch (refusal)
					{
						case CampaignDeliverRefusal.NoChest:
						case CampaignDeliverRefusal.NoSpace:
							return CampaignPhaseProgress.NeedHelp(CampaignWorkText.Clip(CampaignWorkText.Format(template, refusal == CampaignDeliverRefusal.NoChest ? "campaign.work.nochest" : "campaign.work.chestfull", Name(target.Key))), "chest: " + refusal);
						case CampaignDeliverRefusal.NoCargo: return CampaignPhaseProgress.Failed(CampaignBlock.MissingMaterial, CampaignWorkText.Clip(target.Key + ": nothing to carry"));
						default: return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, CampaignWorkText.Clip("the haul cannot start: " + refusal), retryable: true);
					}
				}
				tripStarted = true;
				tripItem = target.Key;
				// Progress is satisfied targets over all targets. For example, 1 of 3 gives 0.33.
				return CampaignPhaseProgress.Running(CampaignWorkText.Clip("carrying " + target.Key + " x" + portion + " to the chest"), (float)delivered / targets.Count);
			}
			stage = Stage.Idle;
			return CampaignPhaseProgress.Done("the chest holds every wanted item", targets.Count);
		}

		public CampaignPhaseProgress Tick(float dt)
		{
			// Tick before Begin, after Cancel, or once the stage is back to Idle all fail as
			// Inconsistent.
			return phase == null || ctx == null ? CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "not begun") : stage == Stage.Approach ? TickApproach() : stage == Stage.Trip ? TickTrip() : CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "no hand-over under way");
		}

		public void Cancel(string reason)
		{
			// Exceptions from AbortTrip are swallowed so the state reset below still runs. Abort
			// is also sent when the stage is Trip but no trip was started.
			try { if (tripStarted || stage == Stage.Trip) port.AbortTrip(); } catch (Exception) { }
			stage = Stage.Idle;
			tripStarted = false;
			phase = null;
			ctx = null;
		}

		public bool IsSafeToLeave() { return true; }

		/// <summary>The approach to the commander is the only walking part of a hand-over.</summary>
		public bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run)
		{
			destination = default(CampaignPoint);
			stopDistance = 0f;
			run = false;
			// Walking is wanted only during the approach and only when the commander's position is
			// known.
			if (stage != Stage.Approach || ctx == null || !ctx.CommanderPosition.Known) return false;
			destination = ctx.CommanderPosition;
			stopDistance = ApproachStopMeters;
			// Runs beyond 12 m. With an unknown distance it walks.
			run = !float.IsNaN(ctx.CommanderDistance) && ctx.CommanderDistance > 12f;
			return true;
		}

		private enum Stage : byte { Idle, Approach, Trip }
	}
}
