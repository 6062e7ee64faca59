/*
 * Immutable result records for a cooking and brewing homestead plan. A result holds work items,
 * station assessments and per-prefab allocations, plus a next step and an optional fuel plan. Each
 * work item derives its shortfalls from target and input counts, clamped at zero. Every collection
 * passed in is copied into a read-only array, so later edits to the caller's list never reach
 * these objects.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class CookingHomesteadWork
{
	public CookingHomesteadGoal Goal { get; }
	public CookingHomesteadNeed Need { get; }
	public CookingReason CookingReason { get; }
	public BrewingReason BrewingReason { get; }
	public string StationKey { get; }
	public string StationPrefab { get; }
	public int MeasuredOutput { get; }
	public int MissingOutput { get; }
	public string Input { get; }
	public int MeasuredHeldInput { get; }
	public int PlannedAvailableInput { get; }
	public int RequiredInputForOrder { get; }
	public int MissingInputForOrder { get; }
	public int RequiredInputForTarget { get; }
	public int MissingInputForTarget { get; }
	public int ExpectedNativeOutput { get; }
	public CookingHomesteadPlan Admission { get; }
	/// <summary>
	/// Work can start only when its need is the enum's default (zero) value and the admission plan
	/// also allows beginning.
	/// </summary>
	public bool CanBeginNow => Need == default(CookingHomesteadNeed) && Admission.CanBegin;
	public IReadOnlyList<CookingHomesteadStep> Steps { get; }

	internal CookingHomesteadWork(
		CookingHomesteadGoal goal, int measuredOutput, CookingHomesteadNeed need,
		string station = "", string prefab = "", string input = "",
		int available = 0, int orderInput = 0, int targetInput = 0,
		int expectedOutput = 0, CookingHomesteadPlan admission = default,
		CookingReason cookingReason = CookingReason.None,
		BrewingReason brewingReason = BrewingReason.None,
		IList<CookingHomesteadStep>? steps = null,
		int measuredInput = 0)
	{
		Goal = goal;
		MeasuredOutput = measuredOutput;
		// A shortfall is never negative: a target of 10 with 4 measured gives 6, and 12 measured
		// gives 0.
		MissingOutput = Math.Max(0, goal.Target - measuredOutput);
		Need = need;
		StationKey = station;
		StationPrefab = prefab;
		Input = input;
		MeasuredHeldInput = measuredInput;
		PlannedAvailableInput = available;
		RequiredInputForOrder = orderInput;
		// Order and target shortfalls are both measured against the same planned available input.
		// With 5 available, an order needing 3 is missing 0 and a target needing 8 is missing 3.
		MissingInputForOrder = Math.Max(0, orderInput - available);
		RequiredInputForTarget = targetInput;
		MissingInputForTarget = Math.Max(0, targetInput - available);
		ExpectedNativeOutput = expectedOutput;
		Admission = admission;
		CookingReason = cookingReason;
		BrewingReason = brewingReason;
		// A null step list becomes empty. ToArray takes a snapshot of the steps.
		Steps = Array.AsReadOnly((steps ?? Array.Empty<CookingHomesteadStep>()).ToArray());
	}
}

public readonly struct CookingHomesteadStationAssessment
{
	public string Key { get; }
	public string Prefab { get; }
	public CookingHomesteadKind Kind { get; }
	public CookingHomesteadNeed Need { get; }
	public float DistanceFromHome { get; }
	/// <summary>
	/// Only the OutsideHome and Observation needs put a station out of base scope. Any other need,
	/// including ones added to the enum later, counts as in scope.
	/// </summary>
	public bool InBaseScope =>
		Need != CookingHomesteadNeed.OutsideHome &&
		Need != CookingHomesteadNeed.Observation;

	internal CookingHomesteadStationAssessment(
		CookingHomesteadStation station, CookingHomesteadNeed need, float distance)
	{
		Key = station.Key;
		Prefab = station.Prefab;
		Kind = station.Kind;
		Need = need;
		DistanceFromHome = distance;
	}
}

/// <summary>
/// Pairs a prefab with the number of units planned for it. The constructor does no range check on
/// the units.
/// </summary>
public readonly struct CookingHomesteadAllocation
{
	public string Prefab { get; }
	public int PlannedUnits { get; }

	internal CookingHomesteadAllocation(string prefab, int units)
	{
		Prefab = prefab;
		PlannedUnits = units;
	}
}

public sealed class CookingHomesteadResult
{
	/// <summary>
	/// These three values are fixed, whatever status or work the result carries.
	/// </summary>
	public bool AdviceOnly => true;
	public bool GrantsRights => false;
	public int NativeCompletions => 0;
	public CookingHomesteadStatus Status { get; }
	public CookingHomesteadNeed Need { get; }
	public IReadOnlyList<CookingHomesteadWork> Work { get; }
	public IReadOnlyList<CookingHomesteadStationAssessment> Stations { get; }
	public IReadOnlyList<CookingHomesteadAllocation> Allocations { get; }
	public CookingHomesteadStep Next { get; }
	public Altarex.Valheim.LivingCompanion.Core.Homestead.HomesteadFuelPlan? Fuel { get; }

	internal CookingHomesteadResult(
		CookingHomesteadStatus status,
		CookingHomesteadNeed need = CookingHomesteadNeed.None,
		IList<CookingHomesteadWork>? work = null,
		IList<CookingHomesteadStationAssessment>? stations = null,
		IList<CookingHomesteadAllocation>? allocations = null,
		CookingHomesteadStep next = default,
		Altarex.Valheim.LivingCompanion.Core.Homestead.HomesteadFuelPlan? fuel = null)
	{
		Status = status;
		Need = need;
		Next = next;
		Fuel = fuel;
		// Null collections become empty read-only arrays. The copy keeps the result independent of
		// the lists it was built from.
		Work = Array.AsReadOnly((work ?? Array.Empty<CookingHomesteadWork>()).ToList().ToArray());
		Stations = Array.AsReadOnly((stations ?? Array.Empty<CookingHomesteadStationAssessment>()).ToList().ToArray());
		Allocations = Array.AsReadOnly((allocations ?? Array.Empty<CookingHomesteadAllocation>()).ToList().ToArray());
	}
}
