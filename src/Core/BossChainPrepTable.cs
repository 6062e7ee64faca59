using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one prepared line is for in a boss fight.
    /// </summary>
    public enum BossPrepSlot
    {
        /// <summary>
        /// None marks a line with no slot. Goals in it are never runnable and never short-listed.
        /// </summary>
        None,
        Weapon,
        Ranged,
        Chest,
        Legs,
        Shoulders,
        Ammo,
        Food,
        Mead,
        ResistMead,
        Potion,
        Summon,
        Shout,
        CampKit
    }

    /// <summary>
    /// One line of the preparation a boss asks for: the slot, the item and its
    /// alternatives, how many units, the gate tier, how it is obtained, and the
    /// station it needs.
    /// </summary>
    public sealed class BossPrepLine
    {
        public BossPrepLine(BossPrepSlot slot, string item, int units, int gate, BossPrepVerb verb, bool required, string note, IReadOnlyList<string> better = null, string station = "", int stationLevel = 0)
        {
            Slot = slot;
            Item = item ?? "";
            // Units below 1 become 1.
            Units = Math.Max(1, units);
            // Gate and StationLevel are kept as given, without clamping.
            Gate = gate;
            Verb = verb;
            Mandatory = required;
            Why = note ?? "";
            Station = station ?? "";
            StationLevel = stationLevel;
            // Item goes first even when empty, so Alternatives is never empty.
            List<string> all = new List<string> { Item };
            if (better != null)
            {
                foreach (string alternative in better)
                {
                    // Duplicates are removed case-sensitively, so "A" and "a" both stay, while
                    // Accepts treats them as one.
                    if (!string.IsNullOrEmpty(alternative) && !all.Contains(alternative))
                    {
                        all.Add(alternative);
                    }
                }
            }

            Alternatives = all.AsReadOnly();
        }

        /// <summary>
        /// What the line is for, so the readiness judge can pick gear per slot.
        /// </summary>
        public BossPrepSlot Slot { get; }

        /// <summary>
        /// The line's main item; it is also the first of <see cref="Alternatives"/>.
        /// </summary>
        public string Item { get; }

        /// <summary>
        /// How many of the item; >= 1.
        /// </summary>
        public int Units { get; }

        /// <summary>
        /// The gate tier of the line.
        /// </summary>
        public int Gate { get; }

        /// <summary>
        /// How the line is obtained: crafted, cooked, brewed or gathered.
        /// </summary>
        public BossPrepVerb Verb { get; }

        /// <summary>
        /// True when a missing line blocks this boss, false for "useful" lines.
        /// </summary>
        public bool Mandatory { get; }

        public string Why { get; }

        /// <summary>
        /// The item followed by its distinct non-empty alternatives; never empty.
        /// </summary>
        public IReadOnlyList<string> Alternatives { get; }

        /// <summary>
        /// The crafting station the line needs, or "".
        /// </summary>
        public string Station { get; }

        /// <summary>
        /// Station level, 0 when none is given.
        /// </summary>
        public int StationLevel { get; }

        public bool Accepts(string item)
        {
            // A null or empty item is never accepted.
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }

            foreach (string alternative in Alternatives)
            {
                // This comparison ignores case, unlike the duplicate check in the constructor.
                if (string.Equals(alternative, item, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            return Slot + " " + Item + " x" + Units + " gate " + Gate + (Mandatory ? " (mandatory)" : " (useful)") + ": " + Why;
        }
    }

    /// <summary>
    /// One tiered gear recipe with its crafting station and level, its materials,
    /// its armor and its damage by type.
    /// </summary>
    public sealed class BossPrepPiece
    {
        private readonly float[] damage;

        public BossPrepPiece(string item, string kind, float armor, float[] damageByType, string station, int stationLevel, IReadOnlyList<string> materials)
        {
            Item = item;
            Kind = kind;
            Armor = armor;
            Station = station;
            StationLevel = stationLevel;
            Materials = BossChainData.Frozen(materials);
            // The array always has one slot per BossChainGear damage type. Extra given values are
            // dropped, and missing ones or a null array give 0.
            damage = new float[BossChainGear.DamageTypes.Length];
            for (int i = 0; i < damage.Length && damageByType != null && i < damageByType.Length; i++)
            {
                damage[i] = damageByType[i];
            }
        }

        public string Item { get; }

        /// <summary>
        /// The piece's item kind.
        /// </summary>
        public string Kind { get; }

        public float Armor { get; }

        /// <summary>
        /// The crafting station of the recipe.
        /// </summary>
        public string Station { get; }

        /// <summary>
        /// The station level of the recipe.
        /// </summary>
        public int StationLevel { get; }

        /// <summary>
        /// Ingredients one craft costs.
        /// </summary>
        public IReadOnlyList<string> Materials { get; }

        /// <summary>
        /// Damage of the given type, 0 for a type out of range.
        /// </summary>
        public float DamageOf(int type)
        {
            // Out-of-range types return 0 instead of throwing.
            if (type < 0 || type >= damage.Length)
            {
                return 0f;
            }

            return damage[type];
        }

        /// <summary>
        /// Prep gate of the recipe's station, level and materials.
        /// </summary>
        public int Gate => BossChainPrepTable.RecipeGate(Station, StationLevel, Materials);

        /// <summary>
        /// Damage weighted by the boss's multiplier for each damage type.
        /// </summary>
        public float ValueAgainst(BossChainStep boss)
        {
            // boss and boss.Prep must not be null. Example: damages 10 and 5 with multipliers 1.5
            // and 0 give 15.
            float value = 0f;
            for (int i = 0; i < damage.Length; i++)
            {
                value += damage[i] * boss.Prep.Multiplier(BossChainGear.DamageTypes[i]);
            }

            return value;
        }
    }

    /// <summary>
    /// The preparation shortlist of one chain boss: slot-tagged lines, the
    /// thresholds the readiness check compares with, and the gear tier the sets
    /// target.
    /// </summary>
    public sealed class BossPrepEntry
    {
        internal BossPrepEntry(BossChainStep boss, int gearTier, List<BossPrepLine> lines, float armorTarget, int foodGate, string weaponSkill, float weaponSkillLevel, float bowSkillLevel)
        {
            Boss = boss;
            GearTier = gearTier;
            // lines must not be null; the entry wraps the list without copying it.
            Lines = lines.AsReadOnly();
            ArmorTarget = armorTarget;
            FoodGate = foodGate;
            WeaponSkill = weaponSkill;
            WeaponSkillLevel = weaponSkillLevel;
            BowSkillLevel = bowSkillLevel;
        }

        public BossChainStep Boss { get; }

        /// <summary>
        /// The gear tier the sets target.
        /// </summary>
        public int GearTier { get; }

        public IReadOnlyList<BossPrepLine> Lines { get; }

        /// <summary>
        /// Chest-plus-legs armor a prepared set should reach.
        /// </summary>
        public float ArmorTarget { get; }

        /// <summary>
        /// The gate of the boss's food.
        /// </summary>
        public int FoodGate { get; }

        /// <summary>
        /// The boss's readiness-gate skill, or "" when it has none.
        /// </summary>
        public string WeaponSkill { get; }

        /// <summary>
        /// The gate level itself.
        /// </summary>
        public float WeaponSkillLevel { get; }

        /// <summary>
        /// Bows level wanted against a flying boss; 0 for a ground boss.
        /// </summary>
        public float BowSkillLevel { get; }

        /// <summary>
        /// The first line of the slot, or null when the boss needs none.
        /// </summary>
        public BossPrepLine First(BossPrepSlot slot)
        {
            // Lines are scanned in shortlist order, so a slot with several lines returns its
            // earliest one.
            foreach (BossPrepLine line in Lines)
            {
                if (line.Slot == slot)
                {
                    return line;
                }
            }

            return null;
        }

        /// <summary>
        /// Every line of the slot, in shortlist order.
        /// </summary>
        public List<BossPrepLine> Of(BossPrepSlot slot)
        {
            List<BossPrepLine> lines = new List<BossPrepLine>();
            foreach (BossPrepLine line in Lines)
            {
                if (line.Slot == slot)
                {
                    lines.Add(line);
                }
            }

            return lines;
        }

        /// <summary>
        /// The effects of the resist mead lines, in shortlist order without
        /// repeats; a mead without an effect adds none.
        /// </summary>
        public List<string> ResistEffects()
        {
            List<string> effects = new List<string>();
            foreach (BossPrepLine line in Lines)
            {
                if (line.Slot == BossPrepSlot.ResistMead)
                {
                    // A mead with no known effect gives "" and is skipped. Two meads with the same
                    // effect give one entry.
                    string effect = BossChainPrepTable.ResistEffectOf(line.Item);
                    if (effect.Length > 0 && !effects.Contains(effect))
                    {
                        effects.Add(effect);
                    }
                }
            }

            return effects;
        }
    }
}
