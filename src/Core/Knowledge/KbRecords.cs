using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    // ---- One record per game fact, split by purpose --------------------------------------

    /// <summary>A quantity within a recipe, a build cost or a drop: item and amount.</summary>
    public sealed class KbIngredient
    {
        public readonly string Item;
        public readonly int Amount;
        /// <summary>Extra amount per upgrade level (items that are built upgradeable).</summary>
        public readonly int AmountPerLevel;
        /// <summary>Extra amount applied only once.</summary>
        public readonly int ExtraAmountOnlyOne;

        /// <summary>
        /// A null item becomes "". The amounts are stored as given.
        /// </summary>
        public KbIngredient(string item, int amount, int amountPerLevel = 0, int extraAmountOnlyOne = 0)
        {
            Item = item ?? "";
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            ExtraAmountOnlyOne = extraAmountOnlyOne;
        }
    }

    /// <summary>One entry of a fixed drop list: of a creature, a pickable, a destruction.</summary>
    public sealed class KbDrop
    {
        public readonly string Item;
        public readonly int Min;
        public readonly int Max;
        /// <summary>Chance the drop happens at all, 0–1.</summary>
        public readonly float Chance;
        /// <summary>Scaled with the creature's level.</summary>
        public readonly bool LevelMultiplier;
        /// <summary>One roll per player instead of one.</summary>
        public readonly bool OnePerPlayer;

        /// <summary>
        /// The defaults describe one sure drop: a single item, chance 1, no level scaling, one roll
        /// in total.
        /// </summary>
        public KbDrop(string item, int min = 1, int max = 1, float chance = 1f, bool levelMultiplier = false, bool onePerPlayer = false)
        {
            Item = item ?? "";
            Min = min;
            Max = max;
            Chance = chance;
            LevelMultiplier = levelMultiplier;
            OnePerPlayer = onePerPlayer;
        }
    }

    /// <summary>One weighted entry of a random drop table, e.g. what a Fuling carries.</summary>
    public sealed class KbDropEntry
    {
        public readonly string Item;
        public readonly int Min;
        public readonly int Max;
        public readonly float Weight;
        /// <summary>Not scaled with level.</summary>
        public readonly bool DontScale;

        /// <summary>
        /// Weight defaults to 1, so entries left at their defaults are equally likely to be drawn.
        /// </summary>
        public KbDropEntry(string item, int min = 1, int max = 1, float weight = 1f, bool dontScale = false)
        {
            Item = item ?? "";
            Min = min;
            Max = max;
            Weight = weight;
            DontScale = dontScale;
        }
    }

    /// <summary>A weighted random drop table: between DropMin and DropMax rolls, each with a chance, each drawing an entry by weight.</summary>
    public sealed class KbDropTable
    {
        public readonly int DropMin;
        public readonly int DropMax;
        public readonly float DropChance;
        /// <summary>Every entry is rolled once, no weighting.</summary>
        public readonly bool OneOfEach;
        public readonly IReadOnlyList<KbDropEntry> Entries;

        /// <summary>
        /// Null entries become an empty list, so Entries is never null.
        /// </summary>
        public KbDropTable(int dropMin, int dropMax, float dropChance, bool oneOfEach, IEnumerable<KbDropEntry> entries)
        {
            DropMin = dropMin;
            DropMax = dropMax;
            DropChance = dropChance;
            OneOfEach = oneOfEach;
            Entries = Ro.List(entries);
        }

        /// <summary>True when the table carries nothing at all.</summary>
        public bool IsEmpty { get { return Entries.Count == 0; } }

        /// <summary>True when the table can produce the named item.</summary>
        public bool Contains(string item)
        {
            // An ordinal, case-sensitive match on the item id. Weight is ignored, so an entry with
            // weight 0 still counts. A null item never matches, because every entry's item is
            // non-null.
            foreach (KbDropEntry e in Entries)
            if (string.Equals(e.Item, item, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Shared by every record built without a table. Sharing works because every field is
        /// readonly and the list is read-only. Test for emptiness with IsEmpty rather than by
        /// reference, since a table built with no entries is empty too.
        /// </summary>
        public static readonly KbDropTable Empty = new KbDropTable(0, 0, 0f, false, null);
    }

    /// <summary>An item: identity, what it is, and what it is worth.</summary>
    public sealed class KbItem
    {
        public readonly string Id;
        /// <summary>Always a token, never English, whatever the game reported here.</summary>
        public readonly string Token;
        public readonly string English;
        /// <summary>DLC that adds it, empty for the base game.</summary>
        public readonly string Dlc;
        /// <summary>ItemType name, e.g. "Trophy", "Material", "Tool".</summary>
        public readonly string Type;
        /// <summary>The skill it scales with (swords, axes ...), empty when none.</summary>
        public readonly string Skill;
        public readonly string SetName;
        /// <summary>The build pieces the item offers, empty when none.</summary>
        public readonly string BuildPieces;
        public readonly int ToolTier;
        public readonly int SetSize;
        public readonly int MaxStack;
        public readonly float DamageChop;
        public readonly float DamagePickaxe;
        public readonly float Weight;
        public readonly bool Teleportable;

        /// <summary>
        /// Null strings become "", so callers can test Length without checking for null. By default
        /// the item stacks to 1 and is teleportable. buildPieces and dlc come last, so a positional
        /// call has to pass every earlier argument to reach them.
        /// </summary>
        public KbItem(string id, string token = "", string english = "", string type = "", string skill = "",
                      int toolTier = 0, float damageChop = 0f, float damagePickaxe = 0f,
                      string setName = "", int setSize = 0, int maxStack = 1, float weight = 0f, bool teleportable = true, string buildPieces = "", string dlc = "")
        {
            Id = id ?? "";
            Token = token ?? "";
            English = english ?? "";
            Dlc = dlc ?? "";
            Type = type ?? "";
            Skill = skill ?? "";
            ToolTier = toolTier;
            DamageChop = damageChop;
            DamagePickaxe = damagePickaxe;
            SetName = setName ?? "";
            SetSize = setSize;
            MaxStack = maxStack;
            Weight = weight;
            Teleportable = teleportable;
            BuildPieces = buildPieces ?? "";
        }

        /// <summary>
        /// An exact, case-sensitive comparison with the type name, so "trophy" does not count.
        /// </summary>
        public bool IsTrophy { get { return string.Equals(Type, "Trophy", StringComparison.Ordinal); } }
        /// <summary>
        /// Any one of the three is enough. An item with chop damage but a tool tier of 0 is still a
        /// tool.
        /// </summary>
        public bool IsTool { get { return ToolTier > 0 || DamageChop > 0f || DamagePickaxe > 0f; } }
    }

    /// <summary>A recipe as written in the game: what it costs, where, and how it scales.</summary>
    public sealed class KbRecipe
    {
        public readonly string Id;
        /// <summary>The item it produces.</summary>
        public readonly string Output;
        /// <summary>The station that crafts it, empty when craftable by hand.</summary>
        public readonly string Station;
        public readonly int Amount;
        public readonly int MinStationLevel;
        /// <summary>Choosing one ingredient rather than adding them all together.</summary>
        public readonly bool OnlyOneIngredient;
        /// <summary>Replaces an existing item rather than producing a fresh one.</summary>
        public readonly bool UpgradeOnly;
        public readonly IReadOnlyList<KbIngredient> Ingredients;

        /// <summary>
        /// By default the recipe yields 1, needs no station and needs station level 0. Null
        /// ingredients become an empty list.
        /// </summary>
        public KbRecipe(string id, string output, int amount = 1, string station = "", int minStationLevel = 0,
                        IEnumerable<KbIngredient> ingredients = null, bool onlyOneIngredient = false, bool upgradeOnly = false)
        {
            Id = id ?? "";
            Output = output ?? "";
            Amount = amount;
            Station = station ?? "";
            MinStationLevel = minStationLevel;
            Ingredients = Ro.List(ingredients);
            OnlyOneIngredient = onlyOneIngredient;
            UpgradeOnly = upgradeOnly;
        }
    }

    /// <summary>One placeable thing, with what it costs, where it may be built and which tables it appears in.</summary>
    public sealed class KbPiece
    {
        public readonly string Id;
        public readonly string Token;
        /// <summary>The piece's build category.</summary>
        public readonly string Category;
        /// <summary>The station it is built on: workbench, stonecutter ... empty when none.</summary>
        public readonly string Station;
        public readonly IReadOnlyList<string> Tables;
        public readonly IReadOnlyList<KbIngredient> Resources;

        // --- Where it sits: station extension and biome restrictions.

        /// <summary>The station this piece extends ("" for a piece that stands on its own).</summary>
        public readonly string ExtensionOf;
        /// <summary>How far from that station it may stand; 0 where not capped.</summary>
        public readonly float ExtensionMaxDistance;
        /// <summary>Several of the same extension may be stacked.</summary>
        public readonly bool ExtensionStack;
        /// <summary>Biomes the piece is restricted to, None when unrestricted.</summary>
        public readonly KbBiome OnlyInBiomes;
        /// <summary>False where the game refuses the piece in dungeons.</summary>
        public readonly bool AllowedInDungeons;

        // --- English label for the guide text; the raw token stays the primary identifier elsewhere

        public readonly string English;

        /// <summary>
        /// allowedInDungeons defaults to false, so a piece built without stating it reads as
        /// refused in dungeons. OnlyInBiomes defaults to None, which means unrestricted. Null
        /// tables and resources become empty lists.
        /// </summary>
        public KbPiece(string id, string token = "", string english = "", string category = "", string station = "",
                       IEnumerable<KbIngredient> resources = null, IEnumerable<string> tables = null,
                       string extensionOf = "", float extensionMaxDistance = 0f, bool extensionStack = false,
                       KbBiome onlyInBiomes = KbBiome.None, bool allowedInDungeons = false)
        {
            Id = id ?? "";
            Token = token ?? "";
            English = english ?? "";
            Category = category ?? "";
            Station = station ?? "";
            ExtensionOf = extensionOf ?? "";
            ExtensionMaxDistance = extensionMaxDistance;
            ExtensionStack = extensionStack;
            AllowedInDungeons = allowedInDungeons;
            OnlyInBiomes = onlyInBiomes;
            Tables = Ro.List(tables);
            Resources = Ro.List(resources);
        }
    }

    /// <summary>An extension piece of a station, with its reach and what it costs.</summary>
    public sealed class KbStationExtension
    {
        /// <summary>The extension piece.</summary>
        public readonly string Piece;
        /// <summary>English label for the guide text; the raw token stays the primary identifier.</summary>
        public readonly string English;
        /// <summary>Maximum distance from the station.</summary>
        public readonly float MaxDistance;
        /// <summary>Several of the same extension may be stacked.</summary>
        public readonly bool Stack;
        /// <summary>The station the extension itself is built at.</summary>
        public readonly string BuildStation;
        /// <summary>What the extension itself costs.</summary>
        public readonly IReadOnlyList<KbIngredient> Resources;

        /// <summary>
        /// MaxDistance defaults to 0, and a null resource list becomes empty.
        /// </summary>
        public KbStationExtension(string piece, string english = "", float maxDistance = 0f, bool stack = false, string buildStation = "", IEnumerable<KbIngredient> resources = null)
        {
            Piece = piece ?? "";
            English = english ?? "";
            MaxDistance = maxDistance;
            Stack = stack;
            BuildStation = buildStation ?? "";
            Resources = Ro.List(resources);
        }
    }

    /// <summary>A crafting station: its build cost, levels, range and extensions.</summary>
    public sealed class KbStation
    {
        public readonly string Id;
        public readonly string Token;
        public readonly string BuildStation;
        public readonly IReadOnlyList<KbIngredient> BuildResources;
        public readonly int MaxLevel;
        public readonly float BuildRange;
        public readonly bool RequireRoof;
        public readonly bool RequireFire;
        public readonly IReadOnlyList<KbStationExtension> Extensions;
        public readonly string English;

        /// <summary>
        /// maxLevel defaults to 1 and buildRange to 0. Null build resources and extensions become
        /// empty lists.
        /// </summary>
        public KbStation(string id, string token = "", string english = "", string buildStation = "",
                         IEnumerable<KbIngredient> buildResources = null, int maxLevel = 1,
                         float buildRange = 0f, bool requireRoof = false, bool requireFire = false, IEnumerable<KbStationExtension> extensions = null)
        {
            Id = id ?? "";
            Token = token ?? "";
            English = english ?? "";
            BuildStation = buildStation ?? "";
            BuildResources = Ro.List(buildResources);
            MaxLevel = maxLevel;
            BuildRange = buildRange;
            RequireRoof = requireRoof;
            RequireFire = requireFire;
            Extensions = Ro.List(extensions);
        }
    }

    /// <summary>A conversion: what a device turns into what, with what fuel, how fast.</summary>
    public sealed class KbConversion
    {
        public readonly string Id;
        /// <summary>The device piece that performs the conversion.</summary>
        public readonly string Device;
        /// <summary>The device's English name.</summary>
        public readonly string DeviceEnglish;
        /// <summary>The converter's type, e.g. Smelter.</summary>
        public readonly string Kind;
        public readonly string Input;
        public readonly string Output;
        public readonly string FuelItem;
        /// <summary>The skill the conversion relates to, empty when none.</summary>
        public readonly string Skill;
        public readonly int InputAmount;
        public readonly int ProducedAmount;
        public readonly int MaxInput;
        public readonly int MaxFuel;
        public readonly float FuelPerProduct;
        public readonly float SecondsPerProduct;
        public readonly bool RequiresRoof;
        public readonly bool RequiresFire;
        public readonly KbBiome Biomes;

        /// <summary>
        /// kind defaults to "Smelter", so a conversion built without a kind reads as a smelter.
        /// Input and produced amounts default to 1; maxInput and maxFuel default to 0.
        /// </summary>
        public KbConversion(string id, string device, string input = "", string output = "", string kind = "Smelter", string deviceEnglish = "", int inputAmount = 1, string fuelItem = "", float fuelPerProduct = 0f,
                            float secondsPerProduct = 0f, int producedAmount = 1, int maxInput = 0, int maxFuel = 0, bool requiresRoof = false, bool requiresFire = false, string skill = "", KbBiome biomes = KbBiome.None)
        {
            Id = id ?? "";
            Device = device ?? "";
            DeviceEnglish = deviceEnglish ?? "";
            Kind = kind ?? "";
            Input = input ?? "";
            Output = output ?? "";
            InputAmount = inputAmount;
            FuelItem = fuelItem ?? "";
            FuelPerProduct = fuelPerProduct;
            SecondsPerProduct = secondsPerProduct;
            ProducedAmount = producedAmount;
            MaxInput = maxInput;
            MaxFuel = maxFuel;
            RequiresRoof = requiresRoof;
            RequiresFire = requiresFire;
            Skill = skill ?? "";
            Biomes = biomes;
        }

        /// <summary>
        /// Both are needed. A fuel item with a FuelPerProduct of 0 counts as using no fuel, and so
        /// does a rate with no fuel item.
        /// </summary>
        public bool UsesFuel { get { return FuelItem.Length > 0 && FuelPerProduct > 0f; } }
        /// <summary>
        /// A conversion with an empty Output counts as producing nothing, whatever its input.
        /// </summary>
        public bool Produces { get { return Output.Length > 0; } }
    }

    /// <summary>A harvestable in the world: berries, mushrooms ...</summary>
    public sealed class KbPickable
    {
        public readonly string Id;
        /// <summary>Type name, e.g. Pickable.</summary>
        public readonly string Kind;
        /// <summary>Respawn time in minutes, 0 for non-respawning.</summary>
        public readonly float RespawnMinutes;
        /// <summary>The things one gathering of it yields.</summary>
        public readonly IReadOnlyList<KbDrop> Yields;

        /// <summary>
        /// kind defaults to "Pickable" and respawnMinutes to 0. Null yields become an empty list.
        /// </summary>
        public KbPickable(string id, string kind = "Pickable", float respawnMinutes = 0f, IEnumerable<KbDrop> yields = null)
        {
            Id = id ?? "";
            Kind = kind ?? "";
            RespawnMinutes = respawnMinutes;
            Yields = Ro.List(yields);
        }
    }

    /// <summary>A harvestable object: tree, mine rock, log ...</summary>
    public sealed class KbDestructible
    {
        public readonly string Id;
        /// <summary>
        /// Kinds is tested bit by bit, so one value can hold several kinds. IsTree is true for
        /// either tree bit, and IsRock for either rock bit.
        /// </summary>
        public readonly KbDestructibleKind Kinds;
        public readonly float Health;
        public readonly int MinToolTier;
        /// <summary>Required tools, empty when any will do.</summary>
        public readonly IReadOnlyList<string> Needs;
        public readonly KbDropTable Drops;
        /// <summary>Trees only: the log, stub and sub-log prefabs, empty for anything else.</summary>
        public readonly string LogPrefab;
        public readonly string StubPrefab;
        public readonly string SubLogPrefab;
        /// <summary>What the object becomes once felled (the stump), empty for a mine rock.</summary>
        public readonly string SpawnWhenDestroyed;

        /// <summary>
        /// Drops is never null: a missing table becomes the shared Empty. Null needs become an
        /// empty list, which the field's own comment reads as any tool.
        /// </summary>
        public KbDestructible(string id, KbDestructibleKind kinds = KbDestructibleKind.Destructible, float health = 0f,
                              int minToolTier = 0, IEnumerable<string> needs = null, KbDropTable drops = null,
                              string logPrefab = "", string stubPrefab = "", string subLogPrefab = "", string spawnWhenDestroyed = "")
        {
            Id = id ?? "";
            Kinds = kinds;
            Health = health;
            MinToolTier = minToolTier;
            Needs = Ro.List(needs);
            Drops = drops ?? KbDropTable.Empty;
            LogPrefab = logPrefab ?? "";
            StubPrefab = stubPrefab ?? "";
            SubLogPrefab = subLogPrefab ?? "";
            SpawnWhenDestroyed = spawnWhenDestroyed ?? "";
        }

        /// <summary>True when it is a tree of either kind.</summary>
        public bool IsTree { get { return (Kinds & (KbDestructibleKind.TreeBase | KbDestructibleKind.TreeLog)) != 0; } }
        /// <summary>True when it is a mine rock of either size.</summary>
        public bool IsRock { get { return (Kinds & (KbDestructibleKind.MineRock | KbDestructibleKind.MineRock5)) != 0; } }
    }

    /// <summary>A creature: who it is, what it drops and what faces it.</summary>
    public sealed class KbCreature
    {
        public readonly string Id;
        public readonly string Token;
        public readonly string English;
        public readonly string Faction;
        public readonly string Group;
        /// <summary>True for a boss.</summary>
        public readonly bool IsBoss;
        /// <summary>The boss's event, empty when none.</summary>
        public readonly string BossEvent;
        /// <summary>The global key defeating it sets, e.g. "defeated_gdking".</summary>
        public readonly string DefeatGlobalKey;
        public readonly float Health;
        public readonly bool Flying;
        public readonly bool CanSwim;
        public readonly bool Tameable;
        /// <summary>Only awake in the dark.</summary>
        public readonly bool NightOnly;
        /// <summary>Only awake in the daytime.</summary>
        public readonly bool DayOnly;
        /// <summary>Biggest single-hit damage.</summary>
        public readonly float MaxAttackDamage;
        /// <summary>Number of distinct attacks.</summary>
        public readonly int AttackCount;
        /// <summary>The trophy item dropped for killing it, empty when none.</summary>
        public readonly string Trophy;
        public readonly IReadOnlyList<KbDrop> Drops;

        /// <summary>
        /// dayOnly comes last, after drops, and is separate from nightOnly. A positional call
        /// reaches it only by passing every earlier argument. Null drops become an empty list.
        /// </summary>
        public KbCreature(string id, string token = "", string english = "", string faction = "", string group = "",
                          bool isBoss = false, string bossEvent = "", string defeatGlobalKey = "",
                          float health = 0f, bool flying = false, bool canSwim = false, bool tameable = false,
                          bool nightOnly = false, float maxAttackDamage = 0f, int attackCount = 0,
                          string trophy = "", IEnumerable<KbDrop> drops = null, bool dayOnly = false)
        {
            Id = id ?? "";
            Token = token ?? "";
            English = english ?? "";
            Faction = faction ?? "";
            Group = group ?? "";
            IsBoss = isBoss;
            BossEvent = bossEvent ?? "";
            DefeatGlobalKey = defeatGlobalKey ?? "";
            Health = health;
            Flying = flying;
            CanSwim = canSwim;
            Tameable = tameable;
            NightOnly = nightOnly;
            DayOnly = dayOnly;
            MaxAttackDamage = maxAttackDamage;
            AttackCount = attackCount;
            Trophy = trophy ?? "";
            Drops = Ro.List(drops);
        }
    }

    /// <summary>A creature spawn rule, recorded as the game declares it.</summary>
    public sealed class KbSpawn
    {
        public readonly string Id;
        public readonly string Creature;
        /// <summary>A global key that must be set before it spawns, empty when none.</summary>
        public readonly string RequiredGlobalKey;
        public readonly KbBiome Biomes;
        public readonly KbBiomeArea Areas;
        public readonly float AltitudeMin;
        public readonly float AltitudeMax;
        public readonly float DistanceMin;
        public readonly float DistanceMax;
        public readonly float Chance;
        /// <summary>Seconds between attempts.</summary>
        public readonly float Interval;
        public readonly int GroupMin;
        public readonly int GroupMax;
        public readonly int MaxSpawned;
        public readonly int MinLevel;
        public readonly int MaxLevel;
        /// <summary>
        /// When AtNight and AtDay are both false, Fires is false and the rule is treated as never
        /// spawning.
        /// </summary>
        public readonly bool AtNight;
        public readonly bool AtDay;
        public readonly bool InForest;
        public readonly bool OutsideForest;
        public readonly bool InLava;
        public readonly bool OutsideLava;
        /// <summary>Environments it spawns in, empty when any.</summary>
        public readonly IReadOnlyList<string> Environments;

        /// <summary>
        /// The defaults are altitude -1000 to 1000 and chance 100, while drop and location-part
        /// chances default to 1. The rule spawns at any time of day, in or outside forest, and
        /// outside lava only. Null environments become an empty list, meaning any.
        /// </summary>
        public KbSpawn(string id, string creature, KbBiome biomes = KbBiome.None, KbBiomeArea areas = KbBiomeArea.Everything,
                       float altitudeMin = -1000f, float altitudeMax = 1000f, float distanceMin = 0f,
                       float distanceMax = 0f, int groupMin = 1, int groupMax = 1, int maxSpawned = 1,
                       float chance = 100f, float interval = 0f, int minLevel = 1, int maxLevel = 1,
                       bool atNight = true, bool atDay = true, bool inForest = true, bool outsideForest = true,
                       bool inLava = false, bool outsideLava = true, string requiredGlobalKey = "", IEnumerable<string> environments = null)
        {
            Id = id ?? "";
            Creature = creature ?? "";
            Biomes = biomes;
            Areas = areas;
            AltitudeMin = altitudeMin;
            AltitudeMax = altitudeMax;
            DistanceMin = distanceMin;
            DistanceMax = distanceMax;
            GroupMin = groupMin;
            GroupMax = groupMax;
            MaxSpawned = maxSpawned;
            Chance = chance;
            Interval = interval;
            MinLevel = minLevel;
            MaxLevel = maxLevel;
            AtNight = atNight;
            AtDay = atDay;
            InForest = inForest;
            OutsideForest = outsideForest;
            InLava = inLava;
            OutsideLava = outsideLava;
            RequiredGlobalKey = requiredGlobalKey ?? "";
            Environments = Ro.List(environments);
        }

        /// <summary>True when it can spawn at some time of day.</summary>
        public bool Fires { get { return AtNight || AtDay; } }
    }

    /// <summary>A vegetation spawn rule, recorded as the game declares it.</summary>
    public sealed class KbVegetation
    {
        public readonly string Id;
        public readonly string Prefab;
        public readonly KbBiome Biomes;
        public readonly KbBiomeArea Areas;
        public readonly float PerZoneMin;
        public readonly float PerZoneMax;
        public readonly float AltitudeMin;
        public readonly float AltitudeMax;
        public readonly float DistanceMin;
        public readonly float DistanceMax;
        public readonly bool InForest;

        /// <summary>
        /// inForest defaults to false here, unlike KbSpawn where it defaults to true. PerZoneMin
        /// and PerZoneMax both default to 0.
        /// </summary>
        public KbVegetation(string id, string prefab, KbBiome biomes = KbBiome.None, KbBiomeArea areas = KbBiomeArea.Everything,
                            float perZoneMin = 0f, float perZoneMax = 0f,
                            float altitudeMin = -1000f, float altitudeMax = 1000f, float distanceMin = 0f,
                            float distanceMax = 0f, bool inForest = false)
        {
            Id = id ?? "";
            Prefab = prefab ?? "";
            Biomes = biomes;
            Areas = areas;
            PerZoneMin = perZoneMin;
            PerZoneMax = perZoneMax;
            AltitudeMin = altitudeMin;
            AltitudeMax = altitudeMax;
            DistanceMin = distanceMin;
            DistanceMax = distanceMax;
            InForest = inForest;
        }
    }

    /// <summary>A point marker on the map: a dungeon, cave, crypt ...</summary>
    public sealed class KbLocation
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string PrefabName;
        public readonly KbBiome Biomes;
        public readonly KbBiomeArea Areas;
        public readonly int Quantity;
        /// <summary>The level range of the enemies found there.</summary>
        public readonly int EnemyMinLevel;
        public readonly int EnemyMaxLevel;
        public readonly bool Unique;
        /// <summary>Location group; pieces sharing one are interchangeable, the game places one.</summary>
        public readonly string Group;
        public readonly float AltitudeMin;
        public readonly float AltitudeMax;
        public readonly float DistanceMin;
        public readonly float DistanceMax;
        /// <summary>True when the location is a walkable generated interior, i.e. a dungeon.</summary>
        public readonly bool IsDungeon;
        /// <summary>True when the location has an interior.</summary>
        public readonly bool HasInterior;
        /// <summary>The generator that builds the interior, e.g. for a dungeon.</summary>
        public readonly string DungeonAlgorithm;
        /// <summary>The environment inside its interior.</summary>
        public readonly string InteriorEnvironment;

        /// <summary>
        /// quantity and both enemy levels default to 0. Null strings become "".
        /// </summary>
        public KbLocation(string id, string name = "", string prefabName = "", KbBiome biomes = KbBiome.None,
                          KbBiomeArea areas = KbBiomeArea.Everything, int quantity = 0, bool unique = false,
                          string group = "", float altitudeMin = -1000f, float altitudeMax = 1000f,
                          float distanceMin = 0f, float distanceMax = 0f,
                          bool isDungeon = false, bool hasInterior = false,
                          string dungeonAlgorithm = "", string interiorEnvironment = "", int enemyMinLevel = 0, int enemyMaxLevel = 0)
        {
            Id = id ?? "";
            Name = name ?? "";
            PrefabName = prefabName ?? "";
            Biomes = biomes;
            Areas = areas;
            Quantity = quantity;
            Unique = unique;
            Group = group ?? "";
            AltitudeMin = altitudeMin;
            AltitudeMax = altitudeMax;
            DistanceMin = distanceMin;
            DistanceMax = distanceMax;
            IsDungeon = isDungeon;
            HasInterior = hasInterior;
            DungeonAlgorithm = dungeonAlgorithm ?? "";
            InteriorEnvironment = interiorEnvironment ?? "";
            EnemyMinLevel = enemyMinLevel;
            EnemyMaxLevel = enemyMaxLevel;
        }
    }

    /// <summary>Something placed within a location: loot, a creature spawner, a building ...
    /// </summary>
    public sealed class KbLocationPart
    {
        public readonly string Id;
        /// <summary>The location it belongs to.</summary>
        public readonly string Location;
        /// <summary>"location", or "room:" followed by a dungeon room's name.</summary>
        public readonly string Scope;
        public readonly string Ref;
        public readonly string Name;
        public readonly KbPartKind Kind;
        public readonly int Count;
        /// <summary>The amount range of the part's contents.</summary>
        public readonly int AmountMin;
        public readonly int AmountMax;
        /// <summary>The fixed options the part draws from.</summary>
        public readonly IReadOnlyList<string> Items;
        /// <summary>The part's loot table, empty when none.</summary>
        public readonly KbDropTable Loot;
        /// <summary>The global key set once looted or destroyed, empty when none.</summary>
        public readonly string GlobalKey;
        /// <summary>The key that removes or switches this off, empty when none.</summary>
        public readonly string BlockingKey;
        public readonly float Chance;
        public readonly int LevelMin;
        public readonly int LevelMax;
        public readonly float RespawnMinutes;

        /// <summary>
        /// By default scope is "location", count is 1 and chance is 1. Null items become an empty
        /// list, and a null loot table becomes the shared Empty.
        /// </summary>
        public KbLocationPart(string id, string location, KbPartKind kind, string scope = "location", string reference = "",
                              string name = "", int count = 1, int amountMin = 0, int amountMax = 0, float chance = 1f,
                              int levelMin = 0, int levelMax = 0, float respawnMinutes = 0f, string globalKey = "", string blockingKey = "", IEnumerable<string> items = null, KbDropTable loot = null)
        {
            Id = id ?? "";
            Location = location ?? "";
            Kind = kind;
            // Scope is stored as given, with null becoming "". Only an ordinal, case-sensitive
            // "room:" prefix makes InDungeonRoom true, so "" or "Room:x" is read as the location
            // itself.
            Scope = scope ?? "";
            Ref = reference ?? "";
            Name = name ?? "";
            Count = count;
            AmountMin = amountMin;
            AmountMax = amountMax;
            Chance = chance;
            LevelMin = levelMin;
            LevelMax = levelMax;
            RespawnMinutes = respawnMinutes;
            GlobalKey = globalKey ?? "";
            BlockingKey = blockingKey ?? "";
            Items = Ro.List(items);
            Loot = loot ?? KbDropTable.Empty;
        }

        /// <summary>True when the part sits inside a dungeon room rather than in the location itself.</summary>
        public bool InDungeonRoom { get { return Scope.StartsWith("room:", StringComparison.Ordinal); } }
    }
}
