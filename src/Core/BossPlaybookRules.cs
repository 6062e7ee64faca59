using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One boss attack as the advice sees it.
    /// </summary>
    public sealed class BossPlaybookAttack
    {
        public float Range;
        public float AiRange;
        public float MinimumRange;
        public float AiInterval;
        public float ProjectileVelocity;
        public float PhysicalDamage;
        public float ElementalDamage;
        public float TerrainDamage;
        /// <summary>
        /// AnimationSeconds is always null.
        /// </summary>
        public float? AnimationSeconds => null;
        /// <summary>
        /// Strings start empty, not null.
        /// </summary>
        public string Item = "";
        public string Slot = "";
        public string Animation = "";
        public string Kind = "";
        public string Projectile = "";
        public string Source = "";

        /// <summary>
        /// Keys are compared ordinally, so case matters.
        /// </summary>
        public IReadOnlyDictionary<string, float> DamageComponents =
            new Dictionary<string, float>(StringComparer.Ordinal);
    }

    /// <summary>
    /// An altar: what to offer, and where.
    /// </summary>
    public sealed class BossPlaybookAltar
    {
        public string Id = "";
        public string Source = "";
        public string Location = "";
        public string Offering = "";

        /// <summary>
        /// How many of the item make one offering.
        /// </summary>
        public int OfferingUnits;

        /// <summary>
        /// Whether the offering is placed on item stands.
        /// </summary>
        public bool UseItemStands;

        /// <summary>
        /// Collections start empty, not null.
        /// </summary>
        public IReadOnlyList<string> Biomes = Array.Empty<string>();
        public string StandPrefix = "";
        public float Delay;
        public float MinimumDistance;
        public float MaximumDistance;

        /// <summary>
        /// Where the location settings came from, separate from
        /// <see cref="Source"/>.
        /// </summary>
        public string LocationSource = "";
    }

    /// <summary>
    /// One victory reward.
    /// </summary>
    public sealed class BossPlaybookReward
    {
        public string Item = "";
        public int Minimum;
        public int Maximum;
        public float Chance;
        public bool LevelMultiplier;
        public bool OnePerPlayer;
        public bool DontScale;
        public string Source = "";
    }

    /// <summary>
    /// A boss's fight as its card states it.
    /// </summary>
    public sealed class BossPlaybookProfile
    {
        public string Id = "";

        /// <summary>The display name.</summary>
        public string Name = "";
        public string Source = "";
        public float Health;
        public float WalkSpeed;
        public float RunSpeed;
        public bool Flying;
        public bool Boss;

        /// <summary>
        /// The moveset, in the card's order.
        /// </summary>
        public IReadOnlyList<BossPlaybookAttack> Attacks =
            Array.Empty<BossPlaybookAttack>();

        /// <summary>
        /// PhasesKnown is always false.
        /// </summary>
        public bool PhasesKnown => false;

        /// <summary>
        /// Resistance keys are ordinal and case-sensitive.
        /// </summary>
        public IReadOnlyDictionary<string, string> Resistance =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public IReadOnlyList<BossPlaybookAltar> Altars =
            Array.Empty<BossPlaybookAltar>();

        public IReadOnlyList<BossPlaybookReward> Rewards =
            Array.Empty<BossPlaybookReward>();

        public string DefeatKey = "";
        public string Trophy = "";

        /// <summary>
        /// Where the boss's spawn comes from, for the summary text.
        /// </summary>
        public IReadOnlyList<string> SpawnSources =
            Array.Empty<string>();
    }

    /// <summary>
    /// A food as the card gives it.
    /// </summary>
    public sealed class BossPlaybookFood
    {
        public string Item = "";
        public float Health;
        public float Stamina;
        public float Eitr;
        public float Duration;
        public string Source = "";
    }

    /// <summary>
    /// What the preparation advice is computed against: the body's armor and
    /// block power, what is on hand, the foods and the weapons.
    /// </summary>
    public sealed class BossPlaybookContext
    {
        public bool Enabled;

        /// <summary>Body armor.</summary>
        public float Armor;

        /// <summary>Shield block power.</summary>
        public float BlockPower;

        /// <summary>
        /// Extra distance applied to the declared range.
        /// </summary>
        public float DistanceMargin = 2f;

        /// <summary>
        /// Item names are matched ordinally and are case-sensitive.
        /// </summary>
        public IReadOnlyDictionary<string, int> Inventory =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Foods and weapons start empty, not null.
        /// </summary>
        public IReadOnlyList<BossPlaybookFood> Foods = Array.Empty<BossPlaybookFood>();

        public IReadOnlyList<BossPlaybookWeapon> Weapons =
            Array.Empty<BossPlaybookWeapon>();
    }

    /// <summary>
    /// A weapon as the card gives it: whether it is ranged and its damage
    /// types.
    /// </summary>
    public sealed class BossPlaybookWeapon
    {
        public string Item = "";

        public bool Ranged;

        public IReadOnlyList<string> DamageTypes = Array.Empty<string>();
        public string Source = "";
    }

    /// <summary>
    /// The advice for one boss. Its strings and lists start empty, not null.
    /// </summary>
    public sealed class BossPlaybookAdvice
    {
        public BossPlaybookStatus Status;
        public int ExportedAttackRows;
        public int AnimationConfiguredRows;
        public bool PhasesKnown;

        public string Boss = "";

        /// <summary>The weapon the answers below were computed for.</summary>
        public string Weapon = "";
        public string WeaponSource = "";

        /// <summary>
        /// Tactics starts as a fresh instance, never null.
        /// </summary>
        public CreatureTacticsAdvice Tactics = new CreatureTacticsAdvice();
        public bool VictoryProven;
        public bool ArenaProven;

        public bool RequiredGearKnown;
        /// <summary>
        /// Every list starts empty, not null.
        /// </summary>
        public IReadOnlyList<string> FoodItems = Array.Empty<string>();
        public IReadOnlyList<string> FoodSources = Array.Empty<string>();
        public IReadOnlyList<BossSummonStatus> Summons =
            Array.Empty<BossSummonStatus>();
        public IReadOnlyList<string> Recommendations = Array.Empty<string>();
        public IReadOnlyList<string> IncomingElements =
            Array.Empty<string>();

        public IReadOnlyList<string> Unknowns = Array.Empty<string>();
    }
}
