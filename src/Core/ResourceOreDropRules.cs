/*
 * Pure checks over ore drop tables and damage modifiers. They cover a one-entry table with zero
 * weight, an opt-in stone pickaxe, and resources that only a pickaxe can hurt.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Ore drop-row rules. The additional stone pickaxe only counts when
	/// explicitly enabled.
	/// </summary>
	public static class ResourceOreDropRules
	{
		public const int MaximumEntries = 128;
		public const string StonePickaxe = "PickaxeStone";

		/// <summary>
		/// True only for a single zero-weight entry that still drops: positive stack size, dropMax
		/// at least 1 and not below dropMin, and a chance in (0, 1].
		/// </summary>
		public static bool AllowsSingletonZero(
			int entryCount,
			float weight,
			int stackMin,
			int stackMax,
			int dropMin,
			int dropMax,
			float dropChance)
		{
			return entryCount == 1
				&& weight == 0f
				&& stackMin > 0
				&& stackMax >= stackMin
				&& dropMin >= 0
				&& dropMax >= Math.Max(1, dropMin)
				&& !float.IsNaN(dropChance)
				&& !float.IsInfinity(dropChance)
				&& dropChance > 0f
				&& dropChance <= 1f;
		}

		/// <summary>
		/// The match is ordinal and case-sensitive, and the result is always false when disabled.
		/// </summary>
		public static bool AdditionalPickaxe(string prefab, bool enabled)
		{
			return enabled
				&& string.Equals(prefab, StonePickaxe, StringComparison.Ordinal);
		}

		public static bool MineralDamage(
			string pickaxe,
			string chop,
			string blunt,
			string slash,
			string pierce)
		{
			// Any modifier string not listed in the two helpers makes this false.
			return KnownHurting(pickaxe) && Immune(chop) && Immune(blunt)
				&& Immune(slash) && Immune(pierce);
		}

		private static bool Immune(string modifier)
		{
			return modifier == "Immune" || modifier == "Ignore";
		}

		private static bool KnownHurting(string modifier)
		{
			return modifier == "Normal" || modifier == "Resistant" || modifier == "Weak"
				|| modifier == "VeryResistant" || modifier == "VeryWeak"
				|| modifier == "SlightlyResistant" || modifier == "SlightlyWeak";
		}
	}
}
