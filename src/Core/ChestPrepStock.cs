/*
 * Plans a restock from chests ahead of an activity. Plan turns a readiness profile, pack counts
 * and chest snapshots into ChestPrepWant rows: resist meads, health meads, up to FoodKinds foods,
 * and arrows for the bow's ammo type. For each row, AddWant adds LogisticsNeed entries sized from
 * the stock that can be taken. The needs, current pack and a widened policy then go to
 * BaseLogisticsRules.PlanRestock. Summarize, UnitsOf and Gained help report the planned moves and
 * what the pack actually gained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>Mutable chest-preparation defaults.</summary>
	public sealed class ChestPrepPolicy
	{
		/// <summary>
		/// Number of distinct food prefabs to stock. The portions per food are clamped between
		/// FoodPortionsMin and FoodPortionsMax.
		/// </summary>
		public int FoodKinds = 3;
		public int FoodPortionsMin = 2;
		public int FoodPortionsMax = 4;
		public int HealthMeads = 3;
		public int ResistMeads = 2;
		public int ArrowsCap = 60;
		/// <summary>
		/// Fraction of each prefab's takeable stock that one request may claim. It is clamped to
		/// 0..1 where it is used.
		/// </summary>
		public float MaxShare = 0.5f;
		/// <summary>
		/// Raised into the logistics policy by Widen, capped at MaximumNeeds.
		/// </summary>
		public int MaximumLegs = 10;
	}

	/// <summary>All expensive chest facts are gathered before planning; the pure planner itself is deterministic and side-effect free.</summary>
	public sealed class ChestPrepInput
	{
		public ReadinessProfile Profile;
		public IReadOnlyList<ReadinessItemInfo> Items = new ReadinessItemInfo[0];
		public IReadOnlyList<string> ResistMeads = new string[0];
		public Func<string, bool> IsHealthMead;
		public bool HasBow;
		public string BowAmmoType = "";
		/// <summary>
		/// Defaults to zero units for every id.
		/// </summary>
		public Func<string, int> PackUnits = delegate { return 0; };
		/// <summary>
		/// When null, or when it returns NaN or a negative value, a weight of 0.5 is used.
		/// </summary>
		public Func<string, float> UnitWeight;
		public float PackWeight;
		public float CarryLimit = 300f;
		/// <summary>
		/// Start position handed to PlanRestock. NaN by default.
		/// </summary>
		public float FromX = float.NaN;
		public float FromZ = float.NaN;
	}

	/// <summary>One requested target.</summary>
	public sealed class ChestPrepWant
	{
		public ChestPrepGroup Group;
		public string Label = "";
		public IReadOnlyList<string> Prefabs = new string[0];
		/// <summary>
		/// AddWant rewrites this to pack units plus the units actually requested, which can be
		/// lower than wanted.
		/// </summary>
		public int Target;
		public int PackHave;
		public int Takeable;
		public bool Unavailable;
	}

	public sealed class ChestPrepResult
	{
		public readonly List<ChestPrepWant> Wants = new List<ChestPrepWant>();
		/// <summary>
		/// A plan built from null inputs, so Any can be read before Plan runs or when Plan returns
		/// early.
		/// </summary>
		public LogisticsRestockPlan Restock = BaseLogisticsRules.PlanRestock(null, null, null, 0f, 0f, null, 0d, 0f, 0f);
		public bool Any { get { return Restock.Any; } }
		public IEnumerable<ChestPrepWant> Unavailable { get { return Wants.Where(delegate(ChestPrepWant w) { return w.Unavailable; }); } }
	}

	public static class ChestPrepStock
	{
		/// <summary>
		/// The need list is cut to this many entries, and the leg limit in Widen is also capped by
		/// it.
		/// </summary>
		public const int MaximumNeeds = 12;

		public static ChestPrepResult Plan(StorageBook book, double now, ChestPrepInput input,
			LogisticsPolicy basePolicy = null, ChestPrepPolicy prep = null)
		{
			ChestPrepResult result = new ChestPrepResult();
			// Null inputs, or a time that is not finite or is negative, return the empty default
			// result.
			if (book == null || input == null || !StorageBudget.Finite(now) || now < 0d) return result;
			prep = prep ?? new ChestPrepPolicy();
			List<LogisticsNeed> needs = new List<LogisticsNeed>();
			ReadinessProfile profile = input.Profile ?? ReadinessProfiles.For(ReadinessActivity.BossFight);
			Func<string, float> UnitWeight = delegate(string id)
			{
				float measured = input.UnitWeight != null ? input.UnitWeight(id) : 0.5f;
				return float.IsNaN(measured) || measured < 0f ? 0.5f : measured;
			};

			// Resist meads: ordinal stable order, distinct ids only, portions bounded.
			int resistOrder = 0;
			// Resist meads come first, in first-seen order, distinct by ordinal comparison. They
			// are essential, so a chest holding a single unit still gives it up.
			foreach (string resistMead in input.ResistMeads.Where(delegate(string s) { return !string.IsNullOrEmpty(s); }).Distinct(StringComparer.Ordinal))
			{
				AddWant(result, needs, book, now, input, prep, ChestPrepGroup.Food, "1" + (resistOrder++).ToString(CultureInfo.InvariantCulture) + ".resist:" + resistMead, new[] { resistMead },
					Math.Max(1, prep.ResistMeads), UnitWeight, essential: true);
			}
			// Valid health potions accepted by IsHealthMead, or every one when no filter is given.
			// Higher value comes first, ties by ordinal id.
			List<string> meads = input.Items.Where(delegate(ReadinessItemInfo i)
			{
				return i != null && i.Valid && i.Role == ReadinessItemRole.HealthPotion && (input.IsHealthMead == null || input.IsHealthMead(i.Id));
			}).OrderByDescending(delegate(ReadinessItemInfo i) { return i.Value; })
				.ThenBy(delegate(ReadinessItemInfo i) { return i.Id; }, StringComparer.Ordinal)
				.Select(delegate(ReadinessItemInfo i) { return i.Id; }).Distinct(StringComparer.Ordinal).ToList();
			if (meads.Count > 0)
			{
				// The larger of the profile minimum and the policy count. For example, profile 2
				// and policy 3 gives 3.
				int health = Math.Max(Math.Max(0, profile.MinHealthPotions), Math.Max(0, prep.HealthMeads));
				// Up to 8 meads already in the pack or takeable. If there are none, only the best
				// mead is used, which leaves the row marked unavailable.
				List<string> preferred = meads.Where(delegate(string id)
				{
					return input.PackUnits(id) > 0 || Takeable(book, now, id) > 0;
				}).Take(8).ToList();
				if (health > 0)
				{
					AddWant(result, needs, book, now, input, prep, ChestPrepGroup.Health, "2.health", preferred.Count > 0 ? preferred : meads.Take(1).ToList(), health, UnitWeight, essential: false);
				}
			}

			int foodKinds = Math.Max(1, prep.FoodKinds);
			int foodTotal = profile.MaxFoodUnits > 0 ? profile.MaxFoodUnits : profile.MinFoodUnits;
			// Portions are ceil(foodTotal / foodKinds), clamped to the policy range. A total of 10
			// over 3 kinds gives 4. A total of 3 gives 1, which is raised to 2.
			int portions = Math.Max(prep.FoodPortionsMin, Math.Min(prep.FoodPortionsMax, (foodTotal + foodKinds - 1) / foodKinds));
			// Only foods in the pack or takeable are considered, the best foodKinds of them.
			List<ReadinessItemInfo> food = input.Items.Where(delegate(ReadinessItemInfo i)
			{
				return i != null && i.Valid && i.Role == ReadinessItemRole.Food && (input.PackUnits(i.Id) > 0 || Takeable(book, now, i.Id) > 0);
			}).OrderByDescending(delegate(ReadinessItemInfo i) { return i.Value; })
				.ThenBy(delegate(ReadinessItemInfo i) { return i.Id; }, StringComparer.Ordinal)
				.Take(foodKinds).ToList();
			foreach (ReadinessItemInfo item in food)
			{
				AddWant(result, needs, book, now, input, prep, ChestPrepGroup.Food, "3." + item.Id, new[] { item.Id }, portions, UnitWeight, essential: false);
			}
			// Food exists among the items but none can be reached, so an unavailable placeholder
			// row is added without any need.
			if (food.Count == 0 && foodTotal > 0 && input.Items.Any(delegate(ReadinessItemInfo i) { return i != null && i.Role == ReadinessItemRole.Food; }))
			{
				result.Wants.Add(new ChestPrepWant { Group = ChestPrepGroup.Food, Label = "3.food", Target = portions * foodKinds, Unavailable = true });
			}

			if (input.HasBow && input.BowAmmoType.Length > 0)
			{
				// The profile's maximum is used, or its minimum when there is no maximum, capped
				// by ArrowsCap. If both profile values are zero, the result is 0 and the arrow row
				// is skipped.
				int arrows = Math.Min(Math.Max(1, prep.ArrowsCap), profile.MaxArrows > 0 ? profile.MaxArrows : profile.MinArrows);
				List<string> ammo = input.Items.Where(delegate(ReadinessItemInfo i)
				{
					return i != null && i.Valid && i.Role == ReadinessItemRole.Arrow && string.Equals(i.AmmoType, input.BowAmmoType, StringComparison.Ordinal);
				}).OrderByDescending(delegate(ReadinessItemInfo i) { return i.Value; })
					.ThenBy(delegate(ReadinessItemInfo i) { return i.Id; }, StringComparer.Ordinal).Select(delegate(ReadinessItemInfo i) { return i.Id; }).ToList();
				// Up to 6 matching arrow types in the pack or takeable, else the best single type.
				List<string> preferred = ammo.Where(delegate(string id) { return input.PackUnits(id) > 0 || Takeable(book, now, id) > 0; }).Take(6).ToList();
				if (arrows > 0 && ammo.Count > 0)
				{
					AddWant(result, needs, book, now, input, prep, ChestPrepGroup.Ammo, "4.arrows", preferred.Count > 0 ? preferred : ammo.Take(1).ToList(), arrows, UnitWeight, essential: false);
				}
			}

			LogisticsPolicy policy = Widen(basePolicy, prep.MaximumLegs);
			// Only the first MaximumNeeds needs are planned, in the order they were added above.
			result.Restock = BaseLogisticsRules.PlanRestock(book, needs.Take(MaximumNeeds).ToList(), PackAsItems(result, input),
				input.PackWeight, input.CarryLimit, policy, now, input.FromX, input.FromZ);
			return result;
		}

		private static void AddWant(ChestPrepResult result, List<LogisticsNeed> needs, StorageBook book, double now, ChestPrepInput input,
			ChestPrepPolicy prep, ChestPrepGroup group, string label, IReadOnlyList<string> prefabs, int wanted, Func<string, float> weight, bool essential)
		{
			// Pack units and takeable chest units are summed over every prefab of the row.
			int have = 0, takeable = 0;
			foreach (string prefab in prefabs)
			{
				have += Math.Max(0, input.PackUnits(prefab));
				takeable += Takeable(book, now, prefab);
			}
			ChestPrepWant want = new ChestPrepWant { Group = group, Label = label, Prefabs = prefabs, Target = wanted, PackHave = have, Takeable = takeable };
			result.Wants.Add(want);
			int missing = wanted - have;
			// Enough in the pack already: the row is recorded with no need and is not unavailable.
			if (missing <= 0) return;
			if (takeable < 1) { want.Unavailable = true; return; }
			int requested = 0;
			foreach (string prefab in prefabs)
			{
				if (missing < 1) break;
				int available = Takeable(book, now, prefab);
				// share = floor(available × MaxShare). With 7 available and 0.5, it is 3. A single
				// available unit gives 0, unless the row is essential.
				int share = (int)Math.Floor(available * Math.Max(0f, Math.Min(1f, prep.MaxShare)));
				if (available == 1 && essential) share = 1;
				int amount = Math.Min(missing, share);
				if (amount >= 1)
				{
					// The need carries the pack count plus the requested amount for this prefab,
					// and the unit weight.
					needs.Add(new LogisticsNeed(label + ":" + prefab, new[] { prefab }, Math.Max(0, input.PackUnits(prefab)) + amount, weight(prefab)));
					missing -= amount;
					requested += amount;
				}
			}
			want.Target = have + requested;
			// Stock existed but every share rounded to zero, so the row counts as unavailable.
			if (requested < 1) want.Unavailable = true;
		}

		private static int Takeable(StorageBook book, double now, string prefab)
		{
			// Summed as a long and capped at 1,000,000 before the cast back to int.
			long sum = 0;
			foreach (StorageSnapshot snapshot in book.Snapshots)
			{
				// Only fresh snapshots with take rights that allow this prefab count. The reserve
				// is subtracted per snapshot, never below zero.
				if (snapshot.Confidence(now) == StorageConfidence.Fresh && (snapshot.Grant.Rights & EconomyContainerRights.Take) != 0 && snapshot.Grant.AllowsTake(prefab))
					sum += Math.Max(0, snapshot.Count(prefab) - Math.Max(0, snapshot.Grant.Reserve));
			}
			return (int)Math.Min(1000000L, sum);
		}

		private static IReadOnlyList<LogisticsItem> PackAsItems(ChestPrepResult result, ChestPrepInput input)
		{
			List<LogisticsItem> items = new List<LogisticsItem>();
			// Describes the current pack for every prefab named by any row, each prefab once, as
			// category Other.
			foreach (string prefab in result.Wants.SelectMany(delegate(ChestPrepWant w) { return w.Prefabs; }).Distinct(StringComparer.Ordinal))
			{
				int units = input.PackUnits(prefab);
				if (units > 0) items.Add(new LogisticsItem(prefab, units, StorageCategory.Other));
			}
			return items;
		}

		private static LogisticsPolicy Widen(LogisticsPolicy source, int legs)
		{
			// Copies every field and changes only MaximumLegs to max(base, min(legs,
			// MaximumNeeds)). For example, a base of 4 with legs 10 gives 10.
			LogisticsPolicy p = source ?? new LogisticsPolicy();
			return new LogisticsPolicy
			{
				FoodReserve = p.FoodReserve, AmmoReserve = p.AmmoReserve, PotionReserve = p.PotionReserve, GearKeep = p.GearKeep,
				TripFraction = p.TripFraction, ResumeFraction = p.ResumeFraction, RestockFraction = p.RestockFraction,
				AllowMixedChests = p.AllowMixedChests, MaximumLegs = Math.Max(p.MaximumLegs, Math.Min(legs, MaximumNeeds))
			};
		}

		public static string Summarize(IEnumerable<KeyValuePair<string, int>> units, Func<string, string> name, int maximum = 5)
		{
			List<string> parts = new List<string>();
			int hidden = 0;
			// Only positive amounts are listed, in ordinal key order. Past the maximum (at least
			// 1), entries are counted as hidden and shown only as ", …".
			foreach (KeyValuePair<string, int> pair in units.Where(delegate(KeyValuePair<string, int> p) { return p.Value > 0; }).OrderBy(delegate(KeyValuePair<string, int> p) { return p.Key; }, StringComparer.Ordinal))
			{
				if (parts.Count >= Math.Max(1, maximum)) hidden++;
				else parts.Add(name(pair.Key) + " ×" + pair.Value.ToString(CultureInfo.InvariantCulture));
			}
			string text = string.Join(", ", parts);
			return hidden > 0 ? text + ", …" : text;
		}

		public static Dictionary<string, int> UnitsOf(LogisticsRestockPlan plan)
		{
			Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
			if (plan == null) return result;
			foreach (LogisticsMove move in plan.Moves)
			{
				// Units are summed per prefab across all moves, so repeated prefabs are merged.
				int old; result[move.Prefab] = (result.TryGetValue(move.Prefab, out old) ? old : 0) + move.Units;
			}
			return result;
		}

		public static Dictionary<string, int> Gained(IReadOnlyDictionary<string, int> before, Func<string, int> now, IEnumerable<string> planned)
		{
			Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (string id in planned.Distinct(StringComparer.Ordinal))
			{
				int old;
				// A missing entry in before counts as zero. Only positive gains are kept.
				int delta = now(id) - (before.TryGetValue(id, out old) ? old : 0);
				if (delta > 0) result[id] = delta;
			}
			return result;
		}
	}
}
