/*
 * Holds the per-activity thresholds and severities that readiness checks read, one
 * ReadinessProfile per kind of work. ReadinessProfiles.For builds a new profile on each call from
 * a switch over the activity. Any field a branch does not set keeps the class initializer, or the
 * type's default value where there is no initializer. Shown callers use these numbers directly:
 * ReadinessRangedFire.ArrowsNeeded clamps arrow counts with MinArrows and MaxArrows, and
 * ReadinessRestFloor.ForBoss scales the BossFight health and stamina floors.
 */
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The numbers a kind of work expects, going in.</summary>
    public sealed class ReadinessProfile
    {
        /// <summary>
        /// The default branch of For stores LocalWork here even when the argument was some other
        /// activity.
        /// </summary>
        public ReadinessActivity Activity;

        // Endurance: the kind of outing and how space is used over it.
        public float PlannedSeconds;
        /// <summary>
        /// No branch of For sets this, so every profile it builds keeps Mandatory.
        /// </summary>
        public ReadinessSeverity VitalsSeverity = ReadinessSeverity.Mandatory;
        /// <summary>
        /// Written as a fraction in every profile, from 0.35 for local work to 0.95 for a boss
        /// fight; ForBoss multiplies it by a strictness factor and caps the result at 1.
        /// </summary>
        public float MinHealth;
        public float MinStamina;
        /// <summary>
        /// Hunt, MiningTrip and LongTravel set Useful explicitly, while BossFight and Dungeon raise
        /// it to Mandatory.
        /// </summary>
        public ReadinessSeverity ActiveFoodsSeverity = ReadinessSeverity.Useful;
        public int MinActiveFoods;
        /// <summary>
        /// BossFight and Dungeon set this explicitly to the same Useful value as the initializer.
        /// </summary>
        public ReadinessSeverity MaxStatSeverity = ReadinessSeverity.Useful;
        public float MinMaxHealth;
        public float MinMaxStamina;

        // Food, computed from the plan rather than a constant.
        public float FoodCoverage = 1.0f;
        /// <summary>
        /// Mandatory in BossFight, Dungeon and LongTravel, and Comfort for local work.
        /// </summary>
        public ReadinessSeverity FoodStockSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// Ranges from 0 for local work to 4 for BossFight, Dungeon and LongTravel.
        /// </summary>
        public int MinFoodUnits;
        /// <summary>
        /// The carrying ceiling per profile, from 2 for local work to 10 for Dungeon and
        /// LongTravel.
        /// </summary>
        public int MaxFoodUnits;
        /// <summary>
        /// Only BossFight and Dungeon ask for a potion; every other profile keeps 0.
        /// </summary>
        public int MinHealthPotions;
        /// <summary>
        /// No initializer, so profiles other than BossFight and Dungeon leave this at the enum's
        /// default value.
        /// </summary>
        public ReadinessSeverity PotionSeverity;

        // Survival against damage.
        public ReadinessSeverity ArmorSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// Only BossFight and Dungeon set it to Mandatory.
        /// </summary>
        public ReadinessSeverity WeaponSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// LocalWork leaves this and MaxKillHits at 0; the others use 2.5 to 3.
        /// </summary>
        public float MinHitsToDie;
        /// <summary>
        /// Varies widely between profiles: 14 for Hunt and 60 for BossFight.
        /// </summary>
        public float MaxKillHits;
        public int MinArmorPieces;
        /// <summary>
        /// Only BossFight and Dungeon raise this to Mandatory, both with two pieces.
        /// </summary>
        public ReadinessSeverity ArmorPiecesSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// Dungeon uses 3, MiningTrip and LongTravel use 2, and the rest keep 1.
        /// </summary>
        public int GroupSize = 1;

        // Weapon fit, so equipping enough to proceed does not also take the best.
        public float DefaultHit;
        /// <summary>
        /// Paired with DefaultHit per profile; BossFight uses 60 and 1000.
        /// </summary>
        public float DefaultHealth;
        /// <summary>
        /// A fraction: 0.25 for Hunt, 0.50 for BossFight and Dungeon, and 0 for local work.
        /// </summary>
        public float MinDurability;
        public ReadinessSeverity DurabilitySeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// Only the Hunt profile sets this to true.
        /// </summary>
        public bool WantsBowAgainstPassive;
        /// <summary>
        /// ArrowsNeeded uses the larger of this and the request's minimum as its floor.
        /// </summary>
        public int MinArrows;
        /// <summary>
        /// ArrowsNeeded caps at this, raised to the floor when the floor is higher. For Hunt, an
        /// 8-arrow threat total gives ceil(8 × 1.4) = 12 inside 10..40; a total of 40 gives 56,
        /// capped at 40. When this and the requested minimum are both 0, as in MiningTrip and local
        /// work, the result is 0.
        /// </summary>
        public int MaxArrows;
        public ReadinessSeverity AmmoSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// Only MiningTrip sets this and MinToolUses, to 0.40 and 40.
        /// </summary>
        public float MinToolFraction;
        public float MinToolUses;
        /// <summary>
        /// Hunt, BossFight, Dungeon and LongTravel keep this Mandatory default; LocalWork lowers it
        /// to Useful.
        /// </summary>
        public ReadinessSeverity ToolSeverity = ReadinessSeverity.Mandatory;
        /// <summary>
        /// Eight slots for Dungeon and MiningTrip, down to two for local work.
        /// </summary>
        public int MinFreeSlots;
        /// <summary>
        /// A fraction, from 0.55 for MiningTrip to 0.90 for local work.
        /// </summary>
        public float MaxWeight;
        public ReadinessSeverity CapacitySeverity = ReadinessSeverity.Useful;

        /// <summary>
        /// No initializer; LocalWork leaves this and the two fields after it at the enum's default
        /// value.
        /// </summary>
        public ReadinessSeverity HomeSeverity;
        public ReadinessSeverity HomeChestSeverity;
        public ReadinessSeverity NightSeverity;
        /// <summary>
        /// Ranges from 180 for Hunt to 420 for LongTravel; local work leaves it 0.
        /// </summary>
        public float MinDaylightSeconds;
        public ReadinessSeverity StormSeverity = ReadinessSeverity.Useful;
        /// <summary>
        /// No initializer, so LocalWork leaves it at the enum's default value.
        /// </summary>
        public ReadinessSeverity RainSeverity;
        public ReadinessSeverity ColdSeverity = ReadinessSeverity.Useful;

        /// <summary>
        /// MemberwiseClone gives a shallow copy; For already builds a new instance on every call.
        /// </summary>
        public ReadinessProfile Clone() => (ReadinessProfile)MemberwiseClone();
    }

    /// <summary>
    /// Profiles per class of work, from the section, not shared defaults.
    ///
    /// Floors no lower than defaults would read as endorsing bad departures.
    /// The machine may stop earlier when retreat is likely, never later.
    /// </summary>
    public static class ReadinessProfiles
    {
        public static ReadinessProfile For(ReadinessActivity activity)
        {
            switch (activity)
            {
                // Hunt is the only profile that wants a bow against passive creatures.
                case ReadinessActivity.Hunt:
                    return new ReadinessProfile
                    {
                        Activity = activity,
                        PlannedSeconds = 600f, // reaching prey or a camp, getting back
                        // A stagger from one grazing deer is not a reason to stop.
                        MinHealth = 0.70f, MinStamina = 0.60f,
                        MinActiveFoods = 1, ActiveFoodsSeverity = ReadinessSeverity.Useful,
                        // Food renews during a day; a higher ceiling does not work for its living.
                        MinMaxHealth = 80f, MinMaxStamina = 0f,
                        MinFoodUnits = 2, MaxFoodUnits = 6,
                        FoodCoverage = 0.8f, FoodStockSeverity = ReadinessSeverity.Useful,
                        MinHitsToDie = 3f, MaxKillHits = 14f,
                        ArmorSeverity = ReadinessSeverity.Useful,
                        WeaponSeverity = ReadinessSeverity.Mandatory,
                        MinArmorPieces = 0, GroupSize = 1,
                        DefaultHit = 15f, DefaultHealth = 80f,
                        // Wear stops nobody first; its bad day is worn out at the strike.
                        MinDurability = 0.25f,
                        DurabilitySeverity = ReadinessSeverity.Useful,
                        WantsBowAgainstPassive = true,
                        MinArrows = 10, MaxArrows = 40,
                        AmmoSeverity = ReadinessSeverity.Useful,
                        MinFreeSlots = 5, MaxWeight = 0.75f,
                        CapacitySeverity = ReadinessSeverity.Useful,
                        HomeSeverity = ReadinessSeverity.Useful,
                        HomeChestSeverity = ReadinessSeverity.Comfort,
                        NightSeverity = ReadinessSeverity.Useful, MinDaylightSeconds = 180f,
                        StormSeverity = ReadinessSeverity.Useful,
                        RainSeverity = ReadinessSeverity.Comfort,
                        ColdSeverity = ReadinessSeverity.Useful
                    };

                // The highest health and stamina floors of any profile. ForBoss scales them: a
                // strictness of 1.05 gives 0.9975 health and 0.945 stamina, and anything above
                // about 1.053 caps health at 1.
                case ReadinessActivity.BossFight:
                    return new ReadinessProfile
                    {
                        Activity = activity,
                        PlannedSeconds = 900f, // the fight, the walk back, the body if it happens
                        MinHealth = 0.95f, MinStamina = 0.90f,
                        MinActiveFoods = 2, ActiveFoodsSeverity = ReadinessSeverity.Mandatory,
                        MinMaxHealth = 110f, MinMaxStamina = 110f,
                        MaxStatSeverity = ReadinessSeverity.Useful,
                        MinFoodUnits = 4, MaxFoodUnits = 8,
                        FoodCoverage = 1.0f, FoodStockSeverity = ReadinessSeverity.Mandatory,
                        MinHealthPotions = 1, PotionSeverity = ReadinessSeverity.Useful,
                        MinHitsToDie = 2.5f, MaxKillHits = 60f,
                        ArmorSeverity = ReadinessSeverity.Mandatory,
                        WeaponSeverity = ReadinessSeverity.Mandatory,
                        MinArmorPieces = 2, ArmorPiecesSeverity = ReadinessSeverity.Mandatory,
                        GroupSize = 1, DefaultHit = 60f, DefaultHealth = 1000f,
                        MinDurability = 0.50f,
                        DurabilitySeverity = ReadinessSeverity.Mandatory,
                        WantsBowAgainstPassive = false,
                        MinArrows = 20, MaxArrows = 60,
                        AmmoSeverity = ReadinessSeverity.Useful,
                        MinFreeSlots = 4, MaxWeight = 0.70f,
                        CapacitySeverity = ReadinessSeverity.Useful,
                        HomeSeverity = ReadinessSeverity.Mandatory,
                        HomeChestSeverity = ReadinessSeverity.Useful,
                        NightSeverity = ReadinessSeverity.Mandatory, MinDaylightSeconds = 300f,
                        StormSeverity = ReadinessSeverity.Mandatory,
                        RainSeverity = ReadinessSeverity.Useful,
                        ColdSeverity = ReadinessSeverity.Mandatory
                    };

                // Dungeon is the only profile with a group of three, and it makes capacity
                // Mandatory together with MiningTrip.
                case ReadinessActivity.Dungeon:
                    return new ReadinessProfile
                    {
                        Activity = activity,
                        PlannedSeconds = 1200f, // a run with looting, no clock to beat
                        MinHealth = 0.90f, MinStamina = 0.80f,
                        MinActiveFoods = 2, ActiveFoodsSeverity = ReadinessSeverity.Mandatory,
                        MinMaxHealth = 100f, MinMaxStamina = 110f,
                        MaxStatSeverity = ReadinessSeverity.Useful,
                        MinFoodUnits = 4, MaxFoodUnits = 10,
                        FoodCoverage = 1.0f, FoodStockSeverity = ReadinessSeverity.Mandatory,
                        MinHealthPotions = 1, PotionSeverity = ReadinessSeverity.Useful,
                        MinHitsToDie = 3f, MaxKillHits = 20f,
                        ArmorSeverity = ReadinessSeverity.Mandatory,
                        WeaponSeverity = ReadinessSeverity.Mandatory,
                        MinArmorPieces = 2, ArmorPiecesSeverity = ReadinessSeverity.Mandatory,
                        GroupSize = 3, DefaultHit = 25f, DefaultHealth = 90f,
                        MinDurability = 0.50f,
                        DurabilitySeverity = ReadinessSeverity.Mandatory,
                        WantsBowAgainstPassive = false,
                        MinArrows = 15, MaxArrows = 50,
                        AmmoSeverity = ReadinessSeverity.Useful,
                        MinFreeSlots = 8, MaxWeight = 0.60f,
                        CapacitySeverity = ReadinessSeverity.Mandatory,
                        HomeSeverity = ReadinessSeverity.Mandatory,
                        HomeChestSeverity = ReadinessSeverity.Useful,
                        NightSeverity = ReadinessSeverity.Mandatory, MinDaylightSeconds = 240f,
                        StormSeverity = ReadinessSeverity.Mandatory,
                        RainSeverity = ReadinessSeverity.Comfort,
                        ColdSeverity = ReadinessSeverity.Mandatory
                    };

                // Arrows are set to 0 and 0, so ArrowsNeeded stocks none unless the request asks
                // for some; tool wear thresholds appear only here.
                case ReadinessActivity.MiningTrip:
                    return new ReadinessProfile
                    {
                        Activity = activity,
                        PlannedSeconds = 900f,
                        MinHealth = 0.80f, MinStamina = 0.70f,
                        ActiveFoodsSeverity = ReadinessSeverity.Useful, MinActiveFoods = 1,
                        MinMaxHealth = 85f, MinMaxStamina = 105f,
                        MinFoodUnits = 3, MaxFoodUnits = 8,
                        FoodCoverage = 0.9f, FoodStockSeverity = ReadinessSeverity.Useful,
                        MinHitsToDie = 3f, MaxKillHits = 15f,
                        ArmorSeverity = ReadinessSeverity.Useful,
                        WeaponSeverity = ReadinessSeverity.Useful,
                        MinArmorPieces = 1, GroupSize = 2,
                        DefaultHit = 20f, DefaultHealth = 80f,
                        MinDurability = 0.30f,
                        DurabilitySeverity = ReadinessSeverity.Useful,
                        MinArrows = 0, MaxArrows = 0,
                        MinToolFraction = 0.40f, MinToolUses = 40f,
                        ToolSeverity = ReadinessSeverity.Mandatory,
                        MinFreeSlots = 8, MaxWeight = 0.55f,
                        CapacitySeverity = ReadinessSeverity.Mandatory,
                        HomeSeverity = ReadinessSeverity.Mandatory,
                        HomeChestSeverity = ReadinessSeverity.Useful,
                        NightSeverity = ReadinessSeverity.Useful, MinDaylightSeconds = 300f,
                        StormSeverity = ReadinessSeverity.Useful,
                        RainSeverity = ReadinessSeverity.Comfort,
                        ColdSeverity = ReadinessSeverity.Useful
                    };

                // The longest planned outing (1500) and the longest daylight floor (420) of all
                // profiles.
                case ReadinessActivity.LongTravel:
                    return new ReadinessProfile
                    {
                        Activity = activity,
                        PlannedSeconds = 1500f,
                        MinHealth = 0.85f, MinStamina = 0.80f,
                        ActiveFoodsSeverity = ReadinessSeverity.Useful, MinActiveFoods = 1,
                        MinMaxHealth = 90f, MinMaxStamina = 110f,
                        MinFoodUnits = 4, MaxFoodUnits = 10,
                        FoodCoverage = 1.0f, FoodStockSeverity = ReadinessSeverity.Mandatory,
                        MinHitsToDie = 3f, MaxKillHits = 15f,
                        ArmorSeverity = ReadinessSeverity.Useful,
                        WeaponSeverity = ReadinessSeverity.Useful,
                        MinArmorPieces = 1, GroupSize = 2,
                        DefaultHit = 25f, DefaultHealth = 90f,
                        MinDurability = 0.30f,
                        DurabilitySeverity = ReadinessSeverity.Useful,
                        MinArrows = 10, MaxArrows = 40,
                        MinFreeSlots = 5, MaxWeight = 0.70f,
                        CapacitySeverity = ReadinessSeverity.Useful,
                        HomeSeverity = ReadinessSeverity.Mandatory,
                        HomeChestSeverity = ReadinessSeverity.Comfort,
                        NightSeverity = ReadinessSeverity.Useful, MinDaylightSeconds = 420f,
                        StormSeverity = ReadinessSeverity.Mandatory,
                        RainSeverity = ReadinessSeverity.Comfort,
                        ColdSeverity = ReadinessSeverity.Mandatory
                    };

                // Sets the fewest fields, so tool severity drops to Useful while vitals stay at
                // the Mandatory initializer.
                default: // LocalWork and anything unknown
                    return new ReadinessProfile
                    {
                        Activity = ReadinessActivity.LocalWork,
                        PlannedSeconds = 300f,
                        MinHealth = 0.35f, MinStamina = 0.25f,
                        MinActiveFoods = 0,
                        MinFoodUnits = 0, MaxFoodUnits = 2,
                        FoodCoverage = 0f, FoodStockSeverity = ReadinessSeverity.Comfort,
                        ArmorSeverity = ReadinessSeverity.Comfort,
                        WeaponSeverity = ReadinessSeverity.Comfort,
                        MinDurability = 0f, DurabilitySeverity = ReadinessSeverity.Comfort,
                        MinFreeSlots = 2, MaxWeight = 0.90f,
                        CapacitySeverity = ReadinessSeverity.Useful,
                        ToolSeverity = ReadinessSeverity.Useful,
                        StormSeverity = ReadinessSeverity.Comfort,
                        ColdSeverity = ReadinessSeverity.Comfort
                    };
            }
        }
    }
}
