/*
 * Builds checked, immutable records of wood sources and their yields. ResourceWoodSourceFact
 * copies the adapter's native fact field by field. It also builds a read-only list of direct
 * drops, capped at 128, and sets Valid from bound checks on names, numbers, kind and drop table.
 * ResourceWoodDrop, ResourceWoodOutput and ResourceWoodRow can only be built inside the assembly,
 * and each copies its sequences into read-only arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>Native shape chosen by the Unity adapter; not a wood name table.</summary>
	public sealed class ResourceWoodSourceFact
	{
		/// <summary>
		/// Holds the copy made in the constructor; the pass-through properties read from it, not
		/// from the caller's object.
		/// </summary>
		internal NativeSourceFact Native { get; }

		public string Prefab => Native.Prefab;
		public NativeSourceKind Kind => Native.Kind;
		public int MinToolTier => Native.MinToolTier;
		public float Health => Native.Health;
		public NativeDamageMod Chop => Native.Chop;
		public NativeDamageMod Pickaxe => Native.Pickaxe;
		public string LogPrefab => Native.LogPrefab;
		public string SubLogPrefab => Native.SubLogPrefab;
		public string StubPrefab { get; }
		public float MinimumDamageThreshold { get; }
		public bool Valid { get; }

		public IReadOnlyList<ResourceWoodDrop> DirectDrops { get; }

		/// <summary>
		/// With no drop table, these four read as 0, 0, 0 and false.
		/// </summary>
		public int DropMin => Native.Drops?.DropMin ?? 0;
		public int DropMax => Native.Drops?.DropMax ?? 0;
		public float DropChance => Native.Drops?.DropChance ?? 0f;
		public bool OneOfEach => Native.Drops?.OneOfEach ?? false;

		public ResourceWoodSourceFact(
			NativeSourceFact source,
			string stubPrefab = "",
			float minimumDamageThreshold = 0f)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			StubPrefab = stubPrefab ?? "";
			MinimumDamageThreshold = minimumDamageThreshold;
			Native = new NativeSourceFact
			{
				Prefab = source.Prefab,
				Kind = source.Kind,
				MinToolTier = source.MinToolTier,
				Health = source.Health,
				Chop = source.Chop,
				Pickaxe = source.Pickaxe,
				DestructibleType = source.DestructibleType,
				LogPrefab = source.LogPrefab,
				SubLogPrefab = source.SubLogPrefab
			};

			bool valid = true;
			var directDrops = new List<ResourceWoodDrop>();
			// A missing drop table is allowed, but a table whose Entries is null makes the fact
			// invalid.
			if (source.Drops != null)
			{
				Native.Drops = new NativeDropTableFact
				{
					DropMin = source.Drops.DropMin,
					DropMax = source.Drops.DropMax,
					DropChance = source.Drops.DropChance,
					OneOfEach = source.Drops.OneOfEach
				};
				if (source.Drops.Entries == null)
				{
					valid = false;
				}
				else
				{
					// Taking 129 lets a 129th entry be seen and flagged without walking the rest.
					// A null entry also flags the fact and stops the copy.
					foreach (var drop in source.Drops.Entries.Take(129))
					{
						if (drop == null || directDrops.Count == 128)
						{
							valid = false;
							break;
						}

						directDrops.Add(new ResourceWoodDrop(
							drop.Item,
							drop.StackMin,
							drop.StackMax,
							drop.Weight,
							drop.DontScale));
						// Both lists are filled before the bound check, so an entry out of range
						// is still kept while Valid becomes false.
						Native.Drops.Entries.Add(new NativeDropFact
						{
							Item = drop.Item,
							StackMin = drop.StackMin,
							StackMax = drop.StackMax,
							Weight = drop.Weight,
							DontScale = drop.DontScale
						});
						// The item name must pass Name; weight must lie in 0 to 1e6; both stack
						// sizes must lie in 0 to 1,000,000.
						if (!ResourceWoodBounds.Name(drop.Item)
							|| !ResourceWoodBounds.Number(drop.Weight, 0f, 1000000f)
							|| drop.StackMin < 0 || drop.StackMax < 0
							|| drop.StackMin > 1000000
							|| drop.StackMax > 1000000)
						{
							valid = false;
						}
					}
				}

				// Table-level bounds: chance in 0 to 1, and drop counts in 0 to 1,000,000.
				if (!ResourceWoodBounds.Number(source.Drops.DropChance, 0f, 1f)
					|| source.Drops.DropMin < 0 || source.Drops.DropMax < 0
					|| source.Drops.DropMin > 1000000
					|| source.Drops.DropMax > 1000000)
				{
					valid = false;
				}
			}

			DirectDrops = Array.AsReadOnly(directDrops.ToArray());
			// Since && binds tighter than ||, the kind must be Tree, TreeLog, or a Destructible
			// whose type is "Tree". The tier must be 0 to 16, and both damage modifiers must be
			// defined enum values.
			Valid = ResourceWoodBounds.Name(Prefab)
				&& (Kind == NativeSourceKind.Tree || Kind == NativeSourceKind.TreeLog
					|| Kind == NativeSourceKind.Destructible && source.DestructibleType == "Tree")
				&& MinToolTier >= 0 && MinToolTier <= 16
				&& ResourceWoodBounds.Number(Health, 0f, 1e9f)
				&& ResourceWoodBounds.Number(minimumDamageThreshold, 0f, 1e9f)
				&& Enum.IsDefined(typeof(NativeDamageMod), Chop)
				&& Enum.IsDefined(typeof(NativeDamageMod), Pickaxe)
				&& ResourceWoodBounds.OptionalName(LogPrefab)
				&& ResourceWoodBounds.OptionalName(SubLogPrefab)
				&& ResourceWoodBounds.OptionalName(StubPrefab) && valid;
		}
	}

	public sealed class ResourceWoodDrop
	{
		public string Item { get; }
		public int Min { get; }
		public int Max { get; }
		public float Weight { get; }
		public bool DontScale { get; }

		internal ResourceWoodDrop(string item, int min, int max, float weight, bool dontScale)
		{
			Item = item;
			Min = min;
			Max = max;
			Weight = weight;
			DontScale = dontScale;
		}
	}

	public sealed class ResourceWoodOutput
	{
		public string Item { get; }
		public string Dropper { get; }
		public int RequiredTier { get; }
		public bool Executable { get; }
		public IReadOnlyList<string> Chain { get; }

		internal ResourceWoodOutput(
			string item,
			string dropper,
			int tier,
			bool executable,
			IEnumerable<string> chain)
		{
			Item = item; Dropper = dropper; RequiredTier = tier;
			Executable = executable; Chain = Array.AsReadOnly(chain.ToArray());
		}
	}

	public sealed class ResourceWoodRow
	{
		public ResourceWoodSourceFact Source { get; }
		public IReadOnlyList<ResourceWoodOutput> Outputs { get; }
		public IReadOnlyList<string> Biomes { get; }
		/// <summary>
		/// "unknown" when no biome is listed.
		/// </summary>
		public string BiomeProof => Biomes.Count == 0
			? "unknown" : "game-data hint; not a world position";

		internal ResourceWoodRow(
			ResourceWoodSourceFact source,
			IEnumerable<ResourceWoodOutput> outputs,
			IEnumerable<string> biomes)
		{
			Source = source;
			Outputs = Array.AsReadOnly(outputs.ToArray());
			// Sorting by ordinal order makes the list independent of input order.
			Biomes = Array.AsReadOnly(biomes.OrderBy(x => x, StringComparer.Ordinal).ToArray());
		}
	}
}
