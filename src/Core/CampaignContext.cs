/*
 * Holds a snapshot of plain values for one tick: time, weather, positions, vitals, gear, item
 * pools, rights, stations and known places. It also has counting helpers and a registry with one
 * executor per phase kind. The helpers add up the pools in layers. Count reads the inventory, and
 * Carried adds one when the item is equipped. CountAll adds what is in machines, and
 * CountPlannable adds chests. Each pool treats a missing id, an empty id or a count of zero or
 * less as zero.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The governor's whole world-model, frozen to plain values once a tick. Keeping
    /// this off the game types is what makes the decision layer testable without a game.
    /// </summary>
    public sealed class CampaignContext
    {
        // Snapshot schema/capability contract version.
        public int ContractVersion = 3;

        public double NowSeconds;

        public float DayFraction;
        public bool IsNight;
        public CampaignWeather Weather;
        public bool Wet;
        public bool Cold;
        public bool Freezing;

        public CampaignPoint Position;
        public CampaignPoint Base;
        public CampaignPoint CommanderPosition;
        public bool CommanderPresent;
        /// <summary>NaN when the commander has no known position.</summary>
        public float CommanderDistance = float.NaN;

        public float HealthRatio;
        public float StaminaRatio;
        public float MaxHealth;
        public bool Dead;

        public bool Fed;
        public int HealingFoodUnits;

        public float WeightRatio;
        public int FreeSlots;

        public float ArmorValue;
        public int ArmorPieces;
        public float WorstDurability = 1f;
        public int WeaponTier;
        public int BowTier;
        public int AmmoUnits;
        public bool HasShield;
        public string EquippedArmorSet = "";

        public Dictionary<string, int> Inventory = new Dictionary<string, int>(StringComparer.Ordinal);

        public bool ThreatNear;
        public bool Hazard;
        public bool InCombat;
        public bool ConversationOpen;
        public bool InDungeon;

        public bool ExecutorLeaseHeld = true;
        public long LeaseEpoch;
        public CampaignRights Rights;

        public CampaignBudgetView Budget = new CampaignBudgetView();
        public CampaignBlackboard Board = new CampaignBlackboard();

        public int DeathCount;
        public bool DeathRecoveryActive;

        public int SafetyLevel;

        public bool OtherExecutorBusy;

        public CampaignRisk PhaseRisk;
        public bool Bootstrap;

        public Dictionary<string, int> InMachines = new Dictionary<string, int>(StringComparer.Ordinal);

        // The pool of the player's catalogued containers.
        public Dictionary<string, int> InChests = new Dictionary<string, int>(StringComparer.Ordinal);

        public bool CommanderOutOfRange;

        // Local facts supplied by the game side; may be null, so never dereference blind.
        public object Knowledge;
        /// <summary>
        /// Gives null both when Knowledge is null and when it holds another type, so callers cannot
        /// tell these cases apart.
        /// </summary>
        public T KnowledgeAs<T>() where T : class => Knowledge as T;

        /// <summary>The biome the player is in.</summary>
        public string CurrentBiome = "";

        /// <summary>The biome the current phase targets.</summary>
        public string PhaseBiome = "";
        public HashSet<string> ExploredBiomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Station id to its level.</summary>
        public Dictionary<string, int> Stations = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Place ids known so far.</summary>
        public HashSet<string> KnownPlaces = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Known positions for place ids.</summary>
        public Dictionary<string, CampaignPoint> KnownPlacePoints = new Dictionary<string, CampaignPoint>(StringComparer.Ordinal);

        /// <summary>Worn or wielded gear.</summary>
        public HashSet<string> Equipped = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The world's global keys, defeat keys among them.</summary>
        public HashSet<string> GlobalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recomputed on every read from Position and Base.
        /// </summary>
        public float DistanceFromBase => Position.DistanceTo(Base);

        /// <summary>
        /// An item id that is null or empty gives 0. A zero or negative stored count also reads as
        /// 0 rather than going negative.
        /// </summary>
        public int Count(string item)
        {
            if (string.IsNullOrEmpty(item)) return 0;
            int units;
            return Inventory.TryGetValue(item, out units) && units > 0 ? units : 0;
        }

        /// <summary>
        /// True only when every bit of right is set in Rights. Passing a zero value always gives
        /// true, because (x &amp; 0) == 0.
        /// </summary>
        public bool Has(CampaignRights right) => (Rights & right) == right;

        /// <summary>Inventory count plus one when the item is equipped.</summary>
        public int Carried(string item)
        {
            // Equipping counts as exactly one unit. Two in inventory plus an equipped copy gives
            // 3.
            int equipped = !string.IsNullOrEmpty(item) && Equipped.Contains(item) ? 1 : 0;
            return Count(item) + equipped;
        }

        public int InMachine(string item)
        {
            int units;
            return !string.IsNullOrEmpty(item) && InMachines.TryGetValue(item, out units) && units > 0 ? units : 0;
        }

        public int CountAll(string item) => Carried(item) + InMachine(item);

        public int InChest(string item)
        {
            int units;
            return !string.IsNullOrEmpty(item) && InChests.TryGetValue(item, out units) && units > 0 ? units : 0;
        }

        /// <summary>
        /// Carried 3, 2 in a machine and 5 in chests gives 10.
        /// </summary>
        public int CountPlannable(string item) => CountAll(item) + InChest(item);

        public int StationLevel(string station)
        {
            int level;
            // A missing station or a level of zero or less reads as 0.
            return !string.IsNullOrEmpty(station) && Stations.TryGetValue(station, out level) && level > 0 ? level : 0;
        }

        /// <summary>
        /// Ids are matched by ordinal, case-sensitive comparison. "base" also counts as known when
        /// Base.Known is set, even if it is absent from KnownPlaces.
        /// </summary>
        public bool Knows(string place) =>
            !string.IsNullOrEmpty(place) && (KnownPlaces.Contains(place) || (place == "base" && Base.Known));
    }

    /// <summary>
    /// Phase kind to executor, one executor per kind.
    /// </summary>
    public sealed class CampaignExecutorRegistry
    {
        public int Count => map.Count;

        /// <summary>
        /// Throws for a null executor or one whose kind is None. Otherwise it replaces any executor
        /// for that kind and returns the one it replaced, or null.
        /// </summary>
        public ICampaignPhaseExecutor Register(ICampaignPhaseExecutor executor)
        {
            if (executor == null) throw new ArgumentNullException("executor");
            if (executor.Kind == CampaignPhaseKind.None)
                throw new ArgumentException("An executor must handle a phase kind.", "executor");
            ICampaignPhaseExecutor previous;
            map.TryGetValue(executor.Kind, out previous);
            map[executor.Kind] = executor;
            return previous;
        }

        public bool Unregister(CampaignPhaseKind kind) => map.Remove(kind);

        /// <summary>
        /// Returns null when no executor is registered for the kind. Use Has to test presence
        /// alone.
        /// </summary>
        public ICampaignPhaseExecutor For(CampaignPhaseKind kind)
        {
            ICampaignPhaseExecutor executor;
            return map.TryGetValue(kind, out executor) ? executor : null;
        }

        public bool Has(CampaignPhaseKind kind) => map.ContainsKey(kind);

        public IEnumerable<CampaignPhaseKind> Kinds => map.Keys;

        private readonly Dictionary<CampaignPhaseKind, ICampaignPhaseExecutor> map =
            new Dictionary<CampaignPhaseKind, ICampaignPhaseExecutor>();
    }
}
