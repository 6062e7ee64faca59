using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Creature, altar, location, biome and structure data.

    /// <summary>A creature the player may have to defeat.
    /// </summary>
    public sealed class CkCreature
    {
        public readonly string Id;
        public readonly string English;
        public readonly bool IsBoss;
        public readonly bool Passive;
        public readonly int Health;
        public readonly int MaxAttackDamage;
        public readonly int Level;
        public readonly IReadOnlyList<string> Biomes;
        public readonly string DefeatKey;
        public readonly string GateKey;

        /// <summary>
        /// Null strings become empty and biomes are copied. Level defaults to 1, and health and
        /// damage default to 0.
        /// </summary>
        public CkCreature(string id, string english = "", bool isBoss = false,
            bool passive = false, int health = 0, int maxAttackDamage = 0,
            int level = 1, IEnumerable<string> biomes = null,
            string defeatKey = "", string gateKey = "")
        {
            Id = id ?? ""; English = english ?? "";
            this.IsBoss = isBoss; this.Passive = passive; this.Health = health;
            this.MaxAttackDamage = maxAttackDamage;
            this.Level = level;
            this.Biomes = (biomes ?? new string[0]).ToArray();
            // Empty when no defeat or gate key is given.
            this.DefeatKey = defeatKey ?? "";
            this.GateKey = gateKey ?? "";
        }
    }

    /// <summary>A boss's altar, and what it needs.
    /// </summary>
    public sealed class CkAltar
    {
        public readonly string Boss;
        public readonly string OfferingItem;
        public readonly string Location;
        public readonly int OfferingAmount;
        /// <summary>
        /// StandCount 3 with OfferingAmount 1 gives TotalUnits 3 and MultiVisit. StandCount 0 with
        /// OfferingAmount 5 gives TotalUnits 5 as one stack.
        /// </summary>
        public readonly int StandCount;

        /// <summary>A negative standCount is read as no stands.</summary>
        public CkAltar(string boss, string offeringItem, int offeringAmount,
            string location, int standCount = 0) { Boss = boss ?? ""; OfferingItem = offeringItem ?? ""; OfferingAmount = offeringAmount; Location = location ?? ""; StandCount = standCount < 0 ? 0 : standCount; }

        /// <summary>The offering goes on stands rather than as a single stack.</summary>
        public bool OnStands { get { return StandCount > 0; } }

        /// <summary>The whole requirement, measured in items.</summary>
        public int TotalUnits { get { return OnStands ? StandCount : OfferingAmount; } }

        /// <summary>Whether one visit cannot hand over all of the offering.</summary>
        public bool MultiVisit { get { return OnStands && OfferingAmount < StandCount; } }
    }

    /// <summary>A destination the player (and the commander) can travel to.
    /// </summary>
    public sealed class CkLocation
    {
        public readonly string Id;
        public readonly string English;
        public readonly bool IsDungeon;
        public readonly IReadOnlyList<string> Biomes;
        /// <summary>
        /// Biomes are copied, and null gives an empty list.
        /// </summary>
        public CkLocation(string id, string english = "", bool isDungeon = false, IEnumerable<string> biomes = null) { Id = id ?? ""; English = english ?? ""; IsDungeon = isDungeon; Biomes = (biomes ?? new string[0]).ToArray(); }
    }

    /// <summary>
    /// A biome the player can stand in, and how hard it is.
    /// </summary>
    public sealed class CkBiome
    {
        public readonly string Id;
        public readonly string English;
        public readonly int Tier;
        /// <summary>
        /// Tier is stored as given, unchecked.
        /// </summary>
        public CkBiome(string id, string english, int tier) { Id = id ?? ""; English = english ?? ""; Tier = tier; }
    }

    /// <summary>
    /// A structure the player can build: station needed and resources.
    /// </summary>
    public sealed class CkStructure
    {
        public readonly string Id;
        public readonly string English;
        public readonly string Station;
        public readonly int StationLevel;
        public readonly IReadOnlyList<CkIngredient> Inputs;
        /// <summary>
        /// Inputs are copied, and null gives none. StationLevel is not checked.
        /// </summary>
        public CkStructure(string id, string english, string station,
                           int stationLevel, IEnumerable<CkIngredient> inputs) { Id = id ?? ""; English = english ?? ""; Station = station ?? ""; StationLevel = stationLevel; Inputs = (inputs ?? new CkIngredient[0]).ToArray(); }
    }
}
