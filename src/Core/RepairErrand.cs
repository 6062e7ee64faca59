/*
 * Runs one repair trip as a state machine that the caller drives frame by frame. Begin checks
 * state, permission and radius, and reserves a ledger slot unless the permission is Order. Each
 * Step call then picks a worn item and a station, and returns Move until the station reports
 * InUse. It then returns Wait until the hold time is met, and then Apply. The caller does the
 * repair and reports back through Applied, which records it and returns the trip to Going. Every
 * ending goes through Stop, which releases the ledger slot. RepairText turns reasons into keys and
 * sentences.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// One bounded trip for the actually equipped equipment.
	/// </summary>
	public sealed class RepairErrand
	{
		/// <summary>
		/// Shared cooldown and budget store: TryBeginErrand and EndErrand bracket non-Order trips,
		/// and RecordRepair marks each confirmed item.
		/// </summary>
		private readonly RepairLedger ledger;

		/// <summary>
		/// Sum of dt over steps that were not skipped for bad dt or combat; going past 120 s ends
		/// the trip with TimeBudget.
		/// </summary>
		private float active;
		/// <summary>
		/// Seconds spent working since the last Apply; moving resets it.
		/// </summary>
		private float hold;
		/// <summary>
		/// Seconds without making at least 0.4 units of progress toward the station; reaching 8
		/// fails the trip with ApproachStalled.
		/// </summary>
		private float stall;

		/// <summary>Grant observed when the command arrived.</summary>
		public RepairPermission Permission { get; private set; }

		/// <summary>Scope fixed at command time.</summary>
		public RepairScope Scope { get; private set; }

		/// <summary>Search radius fixed at command time.</summary>
		public float SearchRadius { get; private set; }

		/// <summary>Task that owns this errand.</summary>
		public long Task { get; private set; }

		/// <summary>Current safety-state phase.</summary>
		public RepairPhase Phase { get; private set; }

		/// <summary>Stable active or terminal reason.</summary>
		public RepairReason Reason { get; private set; }

		/// <summary>Confirmed repairs.</summary>
		public int Repaired { get; private set; }

		/// <summary>Apply steps issued during this trip.</summary>
		public int Applies { get; private set; }

		/// <summary>Active clock for budget/eligibility tests.</summary>
		public float ActiveSeconds => active;

		/// <summary>True for going and working only.</summary>
		public bool Running => Phase == RepairPhase.Going || Phase == RepairPhase.Working;

		/// <summary>
		/// Closest distance seen in the current approach segment; infinity makes the first reading
		/// count as progress.
		/// </summary>
		private float bestDistance = float.PositiveInfinity;
		/// <summary>
		/// Sentinel that forces a tracking reset the first time any station is found.
		/// </summary>
		private int lastStationId = int.MinValue;

		public RepairErrand(RepairLedger ledger)
		{
			this.ledger = ledger;
		}

		// The hold granularity is configuration. Default 1 s.
		public float HoldSeconds { get; set; } = 1f;

		/// <summary>
		/// Start the trip. The cooldown guards run before any approach.
		/// </summary>
		public bool Begin(
			RepairPermission permission, RepairScope scope, float searchRadius,
			long task, float now, out RepairReason reason)
		{
			// The checks run in order (running, permission, radius, ledger), and the first failure
			// sets the reason.
			reason = RepairReason.Ok;

			// A trip already in progress is not replaced; the caller must Cancel it first.
			if (Running)
			{
				reason = RepairReason.Cancelled;
				return false;
			}

			if (permission == RepairPermission.None)
			{
				reason = RepairReason.NoPermission;
				return false;
			}

			if (permission == RepairPermission.Forbidden)
			{
				reason = RepairReason.Forbidden;
				return false;
			}

			// The radius must be finite and in (0, 100]; NaN, zero, negative or larger values all
			// report StationTooFar.
			if (!RepairRules.Finite(searchRadius) || searchRadius <= 0f || searchRadius > 100f)
			{
				reason = RepairReason.StationTooFar;
				return false;
			}

			// Order trips skip the ledger's budget and cooldown checks, and only non-Order trips
			// are paired with EndErrand in Stop. On refusal the ledger's own reason is passed out.
			if (permission != RepairPermission.Order
				&& !ledger.TryBeginErrand(task, now, out reason))
			{
				return false;
			}

			Permission = permission;
			Scope = scope;
			SearchRadius = searchRadius;
			Task = task;
			Phase = RepairPhase.Going;
			Reason = RepairReason.Ok;
			// Every counter and tracker is reset so that a reused instance starts a fresh trip.
			Repaired = Applies = 0;
			active = hold = stall = 0f;

			bestDistance = float.PositiveInfinity;
			lastStationId = int.MinValue;
			return true;
		}

		/// <summary>
		/// Does nothing when the trip is not running. Because each Stop call leaves the phase at
		/// Done or Failed, EndErrand runs at most once per begun trip.
		/// </summary>
		public void Cancel(RepairReason reason, float now)
		{
			if (Running)
			{
				Stop(RepairPhase.Failed, reason, now);
			}
		}

		/// <summary>
		/// A new bounded move segment starts from the present position. Stuck
		/// evidence must come from that segment only.
		/// </summary>
		public void RestartApproach()
		{
			// Only the Going phase is reset; lastStationId is kept, so the same station does not
			// cause a second reset.
			if (Phase == RepairPhase.Going)
			{
				stall = 0f;
				bestDistance = float.PositiveInfinity;
			}
		}

		/// <summary>
		/// Single exit for every trip: the reply is Finished for Done and Refused otherwise, with
		/// item -1 and empty station facts.
		/// </summary>
		private RepairStep Stop(RepairPhase aPhase, RepairReason aReason, float now)
		{
			Phase = aPhase;
			Reason = aReason;
			if (Permission != RepairPermission.Order)
			{
				ledger.EndErrand(Task, now);
			}

			return new RepairStep(
				aPhase == RepairPhase.Done ? RepairStepKind.Finished : RepairStepKind.Refused,
				aReason,
				-1,
				new RepairStationFacts());
		}

		/// <summary>
		/// One decision. `dt` is the caller's frame time (clean seconds >= 0);
		/// world members return facts and reasons only.
		/// </summary>
		public RepairStep Step(float now, float dt, IRepairWorld world)
		{
			// After the trip ends, each further Step repeats the terminal outcome and reason;
			// other non-running phases give Idle.
			if (!Running)
			{
				return new RepairStep(
					Phase == RepairPhase.Done ? RepairStepKind.Finished : Phase == RepairPhase.Failed ? RepairStepKind.Refused : RepairStepKind.Idle,
					Reason,
					-1,
					new RepairStationFacts());
			}

			// A non-finite, negative or over-one-second dt gives Wait without advancing any clock.
			if (!RepairRules.Finite(dt) || dt < 0f || dt > 1f)
			{
					return new RepairStep(RepairStepKind.Wait, RepairReason.Ok, -1, new RepairStationFacts());
			}

			// Combat waits before the clock is charged, so time spent in combat does not count
			// against the 120 s budget.
			if (world.CombatActive)
			{
				return new RepairStep(RepairStepKind.Wait, RepairReason.CombatPriority, -1, new RepairStationFacts());
			}

			active += dt;
			if (active > 120f)
			{
				return Stop(RepairPhase.Failed, RepairReason.TimeBudget, now);
			}

			if (!world.CommanderAvailable)
			{
				return Stop(RepairPhase.Failed, RepairReason.CommanderAway, now);
			}

			// Unlike combat, this wait comes after active has grown, so a busy inventory still
			// uses up the time budget.
			if (world.InventoryBusy)
			{
				return new RepairStep(RepairStepKind.Wait, RepairReason.InventoryBusy, -1, new RepairStationFacts());
			}

			// At most 8 Apply steps per trip. Once the cap is reached the trip ends as Done even
			// if worn items remain.
			if (Applies >= 8)
			{
				return Stop(RepairPhase.Done, RepairReason.Finished, now);
			}

			RepairReason selectReason;
			// A negative index means no item is eligible under the permission, scope and ledger
			// cooldowns; selectReason explains why.
			int item = RepairRules.SelectItem(world, Permission, Scope, ledger, now, out selectReason);
			if (item < 0)
			{
				// Running out of items is a failure only if nothing was repaired yet; otherwise
				// the trip finishes normally.
				if (Repaired <= 0)
				{
					return Stop(RepairPhase.Failed, selectReason, now);
				}

				return Stop(RepairPhase.Done, RepairReason.Finished, now);
			}

			RepairItemFacts fact = world.GetItem(item);
			RepairStationFacts station;
			RepairReason findReason;

			if (!world.TryFindStation(fact, SearchRadius, out station, out findReason))
			{
				// The world may return false with an Ok reason, which is reported as
				// NoStationFound.
				return Stop(
					RepairPhase.Failed,
					findReason == RepairReason.Ok ? RepairReason.NoStationFound : findReason,
					now);
			}

			RepairReason compatibility = RepairRules.StationVerdict(fact, station);
			if (compatibility != RepairReason.Ok)
			{
				return Stop(RepairPhase.Failed, compatibility, now);
			}

			// The comparison is negated so that a NaN distance also fails. Example: radius 10 and
			// use distance 2 accept 12 but refuse 12.1.
			if (!(station.Distance <= SearchRadius + station.UseDistance))
			{
				return Stop(RepairPhase.Failed, RepairReason.StationTooFar, now);
			}

			if (!station.InUse)
			{
				Phase = RepairPhase.Going;
				// Leaving the InUse state drops any partial hold, so the next work period must run
				// the full HoldSeconds again.
				hold = 0f;
				if (station.Id != lastStationId)
				{
					lastStationId = station.Id;
					bestDistance = float.PositiveInfinity;
					stall = 0f;
				}

				// Progress must be at least 0.4 units. With best 10, a reading of 9.7 only adds dt
				// to stall, while 9.6 becomes the new best and clears stall.
				if (station.Distance <= bestDistance - 0.4f)
				{
					bestDistance = station.Distance;
					stall = 0f;
				}
				else if ((stall += dt) >= 8f)
				{
					return Stop(RepairPhase.Failed, RepairReason.ApproachStalled, now);
				}

				return new RepairStep(RepairStepKind.Move, RepairReason.Ok, item, station);
			}

			// Being at the station is not an approach, so stall is cleared here.
			Phase = RepairPhase.Working;
			stall = 0f;
			hold += dt;
			// Example with HoldSeconds 1 and dt 0.3: Wait at 0.3, 0.6 and 0.9, then Apply at 1.2.
			// The 0.2 overshoot is dropped when hold resets.
			if (hold < HoldSeconds)
			{
				return new RepairStep(RepairStepKind.Wait, RepairReason.Ok, item, station);
			}

			hold = 0f;
			// Counts Apply steps issued, not confirmed ones; Repaired counts confirmations.
			Applies++;
			return new RepairStep(RepairStepKind.Apply, RepairReason.Ok, item, station);
		}

		/// <summary>
		/// The caller reports the result of an Apply. itemKey is what the ledger uses later for the
		/// item cooldown.
		/// </summary>
		public RepairStep Applied(string itemKey, bool success, float now)
		{
			if (!Running)
			{
				return new RepairStep(RepairStepKind.Idle, Reason, -1, new RepairStationFacts());
			}

			if (!success)
			{
				return Stop(RepairPhase.Failed, RepairReason.ApplyFailed, now);
			}

			Repaired++;
			ledger.RecordRepair(itemKey, now);
			// Back to Going with fresh progress tracking, so the next Step selects an item again
			// and may start a new approach. lastStationId is kept.
			Phase = RepairPhase.Going;
			bestDistance = float.PositiveInfinity;
			stall = 0f;
				return new RepairStep(RepairStepKind.Wait, RepairReason.Ok, -1, new RepairStationFacts());
		}
	}

	/// <summary>Stable repair tokens rendered by the plugin; never parsed as authority.</summary>
	public static class RepairText
	{
		/// <summary>
		/// For example, StationTooFar becomes "repair.reason.stationtoofar".
		/// </summary>
		public static string Key(RepairReason reason)
		{
			return "repair.reason." + reason.ToString().ToLowerInvariant();
		}

		/// <summary>
		/// Russian sentence for each reason; unlisted values fall back to a generic stopped
		/// message.
		/// </summary>
		public static string Russian(RepairReason reason)
		{
			switch (reason)
			{
				case RepairReason.Ok: return "Ремонт возможен.";
				case RepairReason.NothingToRepair: return "Чинить нечего: у моих вещей с износом прочность полная.";
				case RepairReason.NotRepairable: return "Эту вещь штатно починить нельзя.";
				case RepairReason.NoPermission: return "Ремонт мне не разрешён в этом поручении: скажи «почини инструменты» или «разрешаю чинить снаряжение».";
				case RepairReason.Forbidden: return "Ты запретил мне чинить снаряжение. Скажи «почини инструменты», если хочешь разовый ремонт.";
				case RepairReason.NotWornEnough: return "Прочность ещё достаточная: чиню только когда остаётся 20% или меньше.";
				case RepairReason.CombatPriority: return "Сначала бой: ремонт подождёт.";
				case RepairReason.InventoryBusy: return "Рюкзак занят незавершённой операцией: ремонт подождёт.";
				case RepairReason.NoRecipe: return "Для этой вещи в игре нет рецепта, значит и штатной станции ремонта нет.";
				case RepairReason.NoStationFound: return "Нужен верстак или другая станция ремонта в загруженной зоне рядом: поблизости не вижу подходящей.";
				case RepairReason.StationTooFar: return "Подходящая станция слишком далеко для ремонта в рамках этого поручения.";
				case RepairReason.StationWrongKind: return "Эта станция не чинит такую вещь: нужна станция из её рецепта.";
				case RepairReason.StationLevelTooLow: return "Уровень станции ниже требуемого для ремонта этой вещи: нужны улучшения станции.";
				case RepairReason.StationCannotRepair: return "На этой станции ремонт не предусмотрен.";
				case RepairReason.StationUnusable: return "Станцией сейчас нельзя пользоваться: ей нужна крыша, укрытие или огонь.";
				case RepairReason.StationForbidden: return "Станция в чужой защищённой зоне: пользоваться ей мне нельзя.";
				case RepairReason.ApproachStalled: return "Не удалось подойти к станции: путь не продвигается.";
				case RepairReason.TimeBudget: return "Ремонт занимает слишком много времени: останавливаюсь и возвращаюсь к поручению.";
				case RepairReason.ErrandBudget: return "Для этого поручения я уже ходил к станции столько раз, сколько разрешено: больше не пойду без новой команды.";
				case RepairReason.ErrandCooldown: return "Только что ходил к станции: подожду, прежде чем идти снова.";
				case RepairReason.ItemCooldown: return "Эту вещь я уже недавно чинил: повторный ремонт сразу не имеет смысла.";
				case RepairReason.ApplyFailed: return "Ремонт не удалось подтвердить сохранением: вещь оставлена как была.";
				case RepairReason.Cancelled: return "Ремонт отменён: пришла другая команда.";
				case RepairReason.CommanderAway: return "Командир далеко или недоступен: ремонт остановлен.";
				case RepairReason.Finished: return "Ремонт завершён.";
				default: return "Ремонт остановлен.";
			}
		}

		/// <summary>
		/// Has the same case set as Russian, so a new reason needs an entry in both.
		/// </summary>
		public static string English(RepairReason reason)
		{
			switch (reason)
			{
				case RepairReason.Ok: return "Repair is possible.";
				case RepairReason.NothingToRepair: return "Nothing to repair: my worn items are at full durability.";
				case RepairReason.NotRepairable: return "The game does not allow repairing this item.";
				case RepairReason.NoPermission: return "I am not allowed to repair in this task: say \"repair your tools\" or \"allow repairs\".";
				case RepairReason.Forbidden: return "You forbade me to repair gear. Say \"repair your tools\" for a one-off repair.";
				case RepairReason.NotWornEnough: return "Durability is still fine: I repair only at 20% or less.";
				case RepairReason.CombatPriority: return "Combat comes first: the repair waits.";
				case RepairReason.InventoryBusy: return "My pack is busy with an unfinished operation: the repair waits.";
				case RepairReason.NoRecipe: return "The game has no recipe for this item, so it has no stock repair station.";
				case RepairReason.NoStationFound: return "I need a workbench or another repair station in the loaded area nearby: I see no suitable one.";
				case RepairReason.StationTooFar: return "The suitable station is too far for a repair within this task.";
				case RepairReason.StationWrongKind: return "This station does not repair that item: it needs the station from its recipe.";
				case RepairReason.StationLevelTooLow: return "The station level is lower than this item needs for repair: the station needs upgrades.";
				case RepairReason.StationCannotRepair: return "Repair is not offered at this station.";
				case RepairReason.StationUnusable: return "The station cannot be used right now: it needs a roof, cover or a fire.";
				case RepairReason.StationForbidden: return "The station is inside someone else's protected area: I may not use it.";
				case RepairReason.ApproachStalled: return "I could not reach the station: the path is not progressing.";
				case RepairReason.TimeBudget: return "The repair takes too long: I stop and go back to the task.";
				case RepairReason.ErrandBudget: return "I have already gone to a station as often as this task allows: no more trips without a new command.";
				case RepairReason.ErrandCooldown: return "I just went to a station: I wait before going again.";
				case RepairReason.ItemCooldown: return "I repaired this item recently: repairing it again right away makes no sense.";
				case RepairReason.ApplyFailed: return "I could not confirm the repair by saving: the item is left as it was.";
				case RepairReason.Cancelled: return "Repair cancelled: another command arrived.";
				case RepairReason.CommanderAway: return "The commander is away or unavailable: the repair is stopped.";
				case RepairReason.Finished: return "Repair finished.";
				default: return "Repair stopped.";
			}
		}

		public static string Describe(string name, float durability, float maxDurability)
		{
			// Negative durability is clamped to 0, but the maximum is not. Invariant "0.#"
			// formatting turns ("Axe", -3, 50) into "Axe 0/50" and 12.34 into "12.3".
			return name + " " + System.Math.Max(0f, durability).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
				+ "/" + maxDurability.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
