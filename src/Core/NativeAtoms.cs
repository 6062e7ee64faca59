#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One native drop entry, decoupled from the Unity serialization record:
    /// a named item with a weight and a stack range.
    /// </summary>
    public sealed class NativeDropFact
    {
        /// <summary>
        /// Strings default to "", so an unset field is empty rather than null.
        /// </summary>
        public string Item = "";
        public int StackMin;
        public int StackMax;
        public float Weight;
        public bool DontScale;
    }

    /// <summary>
    /// One native drop table, decoupled from the Unity serialization record.
    /// </summary>
    public sealed class NativeDropTableFact
    {
        public int DropMin;
        public int DropMax;
        public float DropChance;
        public bool OneOfEach;
        /// <summary>
        /// Explicit (0,0,0,false) default on a populated table with no entries:
        /// set only by a positively confirmed serialized singleton, never assumed.
        /// </summary>
        public bool ConfirmedSingletonZero;
        /// <summary>
        /// Starts as an empty list, so a table with no entries holds an empty list, not null.
        /// </summary>
        public List<NativeDropFact> Entries = new List<NativeDropFact>();
    }

    /// <summary>
    /// A source's decoupled native facts: tool tier, damage modifiers, drop
    /// table, amounts and related prefabs, independent of the serialized record.
    /// </summary>
    public sealed class NativeSourceFact
    {
        public string Prefab = "";
        public NativeSourceKind Kind;
        public int MinToolTier;
        public NativeDamageMod Chop;
        public NativeDamageMod Pickaxe;
        // Whether the source takes damage from something OTHER than the two
        // matching weapon kinds.
        public bool WeaponDamageHurts;
        // A populated table with no entries is a confirmed singleton only when
        // ConfirmedSingletonZero is set.
        public NativeDropTableFact? Drops;
        public int Amount;
        public int MinAmountScaled;
        public bool DontScale;
        public bool HasExtraDrops;
        public float AggravateRange;
        public float Health;
        public bool NeverPlaced;
        public bool ShellGated;
        public string DestructibleType = "";
        public string LogPrefab = "";
        public string SubLogPrefab = "";
        public string PickItem = "";
    }

    /// <summary>
    /// The item's decoupled native quest flag.
    /// </summary>
    public sealed class NativeItemFact
    {
        public string Prefab = "";
        public bool Quest;
    }

    /// <summary>
    /// One catalog source for a resource item: how it is harvested, with which
    /// tool skill and tier, its expected yield and danger.
    /// </summary>
    public sealed class NativeResourceSource
    {
        public string Item = "";
        public NativeSourceKind Kind;
        public NativeHarvestMode Mode;
        public NativeToolSkill Skill;
        public int MinTier;
        public int YieldMin;
        public int YieldMax;
        public float ExpectedYield;
        public NativeDanger Danger;
        public string Source = "";
        public string Chain = "";
        /// <summary>
        /// Only ToolHit and Fell need a tool; every other mode reports no tool.
        /// </summary>
        public bool NeedsTool => Mode == NativeHarvestMode.ToolHit || Mode == NativeHarvestMode.Fell;
        /// <summary>
        /// Defaults to an empty array, so an unset Biomes is empty rather than null.
        /// </summary>
        public string[] Biomes = Array.Empty<string>();
        public string Why = "";
        /// <summary>
        /// False = not a generic executable candidate.
        /// </summary>
        public bool Executable;
        /// <summary>
        /// Whether the source is backed by live native data; defaults to true.
        /// </summary>
        public bool LiveBacked = true;
    }

    /// <summary>
    /// Resource resolver result (known vs unknown route, harvest or not).
    /// </summary>
    public readonly struct NativeResourcePlan
    {
        public readonly string Item;
        public readonly NativeResourceRoute Route;
        public readonly NativeHarvestMode Mode;
        public readonly NativeToolSkill Skill;
        public readonly int MinTier;
        public readonly int ExecutableSources;
        public readonly string Reason;

        public NativeResourcePlan(
            string item,
            NativeResourceRoute route,
            NativeHarvestMode mode,
            NativeToolSkill skill,
            int minTier,
            int executableSources,
            string reason)
        {
            // Null strings become "". A default(NativeResourcePlan) skips this constructor and
            // leaves Item and Reason null.
            Item = item ?? "";
            Route = route;
            Mode = mode;
            Skill = skill;
            MinTier = minTier;
            ExecutableSources = executableSources;
            Reason = reason ?? "";
        }

        /// <summary>
        /// Known covers every route except None, so a known plan need not be a harvest.
        /// </summary>
        public bool Known => Route != NativeResourceRoute.None;

        public bool IsHarvest => Route == NativeResourceRoute.Harvest;
    }

    /// <summary>
    /// One tool skill + tier-floor requirement.
    /// </summary>
    public readonly struct NativeToolRequirement : IEquatable<NativeToolRequirement>
    {
        public readonly NativeToolSkill Skill;
        /// <summary>
        /// The tier the companion must hold in Skill.
        /// </summary>
        public readonly int MinTier;

        public NativeToolRequirement(NativeToolSkill skill, int minTier)
        {
            Skill = skill;
            MinTier = minTier;
        }

        /// <summary>
        /// Equal only when both skill and tier match; the same skill at a higher tier is a
        /// different requirement.
        /// </summary>
        public bool Equals(NativeToolRequirement other) => Skill == other.Skill && MinTier == other.MinTier;

        public override bool Equals(object? obj)
            => obj is NativeToolRequirement other && Equals(other);

        /// <summary>
        /// Multiplication binds before XOR. Example: a skill of value 2 with tier 3 hashes to 794 ^
        /// 3 = 793.
        /// </summary>
        public override int GetHashCode() => (int)Skill * 397 ^ MinTier;
    }
}
