/*
 * Decides whether a companion may begin a homestead cooking or brewing job, and holds the
 * snapshots of stations, stock, goals and steps that planning uses. Admission runs ordered gates:
 * request, verified facts, no existing executor custody, kind, permission, readiness, safety,
 * inventory and stock figures. It then resolves the conversion from the cooking or brewing spec,
 * checks machine, world, npc and input identity and free input, and returns a plan whose CanBegin
 * rechecks the identity fields. A station builds its own fact, recipe and capacity objects from
 * constructor arguments and hands out fresh copies. Recipe and capacity lookups treat duplicate
 * matches as not found.
 */
using System;
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Units is a count of outputs: 1 to 64 for cooking and 1 to 1000 for brewing, per Plan.
    /// </summary>
    public sealed class CookingHomesteadRequest
    {
        public bool Enabled;
        public CookingHomesteadKind Kind;
        public string Output = "";
        public int Units;
    }

    /// <summary>
    /// Plan requires SnapshotVerified, all six active or receipt-held flags clear, and 0 &lt;=
    /// ReservedInput &lt;= HeldInput.
    /// </summary>
    public sealed class CookingHomesteadFacts
    {
        public bool SnapshotVerified;
        public bool CommanderPresent;
        public bool BodyReady;
        public bool Safe;
        public bool CanMutate;
        public bool CookingEnabled;
        public bool BrewingEnabled;
        public bool CookingActive;
        public bool BrewingActive;
        public bool CookingReceiptHeld;
        public bool BrewingReceiptHeld;
        public bool RefuelActive;
        public bool RefuelReceiptHeld;
        public CampaignRights Rights;
        public long World;
        public string NpcId = "";
        public string MachineKey = "";
        public string InputPrefab = "";
        public int HeldInput;
        public int ReservedInput;
        public CookingSpec Cooking;
        public BrewingSpec Brewing;
    }

    /// <summary>
    /// Rejection plans carry only a Reason, and every other field keeps its default.
    /// </summary>
    public readonly struct CookingHomesteadPlan
    {
        internal CookingHomesteadPlan(
            CookingHomesteadReason reason,
            CookingHomesteadKind kind = CookingHomesteadKind.None,
            string input = "",
            string output = "",
            int units = 0,
            int inputUnits = 0,
            int @yield = 0,
            double seconds = 0,
            string machineKey = "",
            long world = 0,
            string npcId = "")
        {
            Reason = reason;
            Kind = kind;
            Input = input;
            Output = output;
            Units = units;
            InputUnits = inputUnits;
            NativeYield = @yield;
            NativeSeconds = seconds;
            MachineKey = machineKey;
            World = world;
            NpcId = npcId;
        }

        public CookingHomesteadReason Reason { get; }
        public CookingHomesteadKind Kind { get; }
        public string Input { get; }
        public string Output { get; }
        public string MachineKey { get; }
        public long World { get; }
        public string NpcId { get; }
        public int Units { get; }
        public int InputUnits { get; }
        public int NativeYield { get; }
        public double NativeSeconds { get; }
        public bool CanBegin {
            get {
                // Only a Ready plan with a real kind, valid ids, a non-zero world, a valid machine
                // key and a positive input count can begin.
                return Reason == CookingHomesteadReason.Ready && Kind != CookingHomesteadKind.None &&
                    CookingRules.Id(Input) && CookingRules.Id(Output) &&
                    World != 0 && CookingRules.Id(NpcId) &&
                    StorageBudget.Key(MachineKey) && InputUnits > 0;
            }
        }
    }

    public static class CookingHomesteadAdmission
    {
        public static CookingHomesteadPlan Plan(CookingHomesteadRequest request, CookingHomesteadFacts facts)
        {
            CookingHomesteadPlan Stop(CookingHomesteadReason reason) { return new CookingHomesteadPlan(reason); }
            if (request == null) return Stop(CookingHomesteadReason.InvalidRequest);
            if (!request.Enabled) return Stop(CookingHomesteadReason.Disabled);
            if (facts == null || !facts.SnapshotVerified) return Stop(CookingHomesteadReason.UnknownFacts);
            // Any running cook, brew or refuel, or an unreleased receipt from one, blocks a new
            // plan.
            if (facts.CookingActive || facts.BrewingActive || facts.CookingReceiptHeld ||
                facts.BrewingReceiptHeld || facts.RefuelActive || facts.RefuelReceiptHeld)
                return Stop(CookingHomesteadReason.ExistingExecutorCustody);
            if (request.Kind != CookingHomesteadKind.Cook && request.Kind != CookingHomesteadKind.Brew)
                return Stop(CookingHomesteadReason.InvalidRequest);
            // The permission check uses the family flag matching the requested kind.
            bool familyAllowed = request.Kind == CookingHomesteadKind.Cook ?
                facts.CookingEnabled : facts.BrewingEnabled;
            if (!CookingRules.Permitted(facts.Rights, familyAllowed))
                return Stop(CookingHomesteadReason.PermissionOff);
            if (!facts.CommanderPresent || !facts.BodyReady)
                return Stop(CookingHomesteadReason.NotReady);
            if (!facts.Safe) return Stop(CookingHomesteadReason.Unsafe);
            if (!facts.CanMutate) return Stop(CookingHomesteadReason.InventoryHeld);
            // Negative counts, or a reserve above held stock, mean the snapshot cannot be used.
            if (facts.HeldInput < 0 || facts.ReservedInput < 0 || facts.ReservedInput > facts.HeldInput)
                return Stop(CookingHomesteadReason.UnknownFacts);

            string input;
            int native;
            int @yield;
            double seconds;
            // Cooking uses only fuel-less stations with one of the two named prefabs. Each output
            // takes one input unit, so native input equals Units and yield is 1.
            if (request.Kind == CookingHomesteadKind.Cook) {
                if (!CookingRules.Id(request.Output) || request.Units < 1 || request.Units > 64)
                    return Stop(CookingHomesteadReason.InvalidRequest);
                CookingSpec spec = facts.Cooking;
                CookingConversion conversion;
                if (spec == null || spec.UsesFuel ||
                    (spec.Prefab != "piece_cookingstation" && spec.Prefab != "piece_cookingstation_iron") ||
                    !spec.TryOutput(request.Output, out conversion))
                    return Stop(CookingHomesteadReason.Unsupported);
                input = conversion.Input;
                native = request.Units;
                @yield = 1;
                seconds = conversion.Seconds;
            } else {
                // Brewing needs a valid spec for the same output. Input units are the batch count
                // BrewingRules.Batches gives for Units and the spec's Yield.
                if (!BrewingRules.Id(request.Output) || request.Units < 1 || request.Units > 1000)
                    return Stop(CookingHomesteadReason.InvalidRequest);
                BrewingSpec spec = facts.Brewing;
                if (spec == null || !spec.Valid || spec.Output != request.Output)
                    return Stop(CookingHomesteadReason.Unsupported);
                input = spec.Input;
                native = BrewingRules.Batches(request.Units, spec.Yield);
                @yield = spec.Yield;
                seconds = spec.Seconds;
            }
            // The observed input prefab must equal the resolved conversion input.
            if (!StorageBudget.Key(facts.MachineKey) || facts.InputPrefab != input ||
                facts.World == 0 || !CookingRules.Id(facts.NpcId))
                return Stop(CookingHomesteadReason.UnknownFacts);
            // Computed in long. For example, held 10, reserved 4 and a need of 7 leave 6 free,
            // which gives MissingInput.
            if ((long)facts.HeldInput - facts.ReservedInput < native)
                return Stop(CookingHomesteadReason.MissingInput);
            return new CookingHomesteadPlan(CookingHomesteadReason.Ready, request.Kind, input, request.Output,
                request.Units, native, @yield, seconds, facts.MachineKey, facts.World, facts.NpcId);
        }
    }

    public readonly struct CookingHomesteadStock
    {
        public CookingHomesteadStock(string prefab, int held, int reserved = 0)
        {
            Prefab = prefab ?? "";
            Held = held;
            Reserved = reserved;
        }
        public string Prefab { get; }
        public int Held { get; }
        public int Reserved { get; }
        /// <summary>
        /// Clamped at 0, so held 3 with reserved 5 gives 0.
        /// </summary>
        public int Available { get { return Math.Max(0, Held - Reserved); } }
    }

    public readonly struct CookingHomesteadGoal
    {
        public CookingHomesteadGoal(string id, CookingHomesteadKind kind, string output, int target,
            int priority = 0)
        {
            // Null strings become empty.
            Id = id ?? ""; Kind = kind; Output = output ?? ""; Target = target; Priority = priority;
        }
        public string Id { get; }
        public CookingHomesteadKind Kind { get; }
        public string Output { get; }
        public int Target { get; }
        public int Priority { get; }
    }

    /// <summary>
    /// One row claims whether Units of Output fit. TryCapacity uses only verified rows.
    /// </summary>
    public readonly struct CookingHomesteadCapacity
    {
        public CookingHomesteadCapacity(string output, int units, bool verified = false, bool fits = false)
        {
            Output = output ?? ""; Units = units; Verified = verified; Fits = fits;
        }
        public string Output { get; }
        public int Units { get; }
        public bool Verified { get; }
        public bool Fits { get; }
    }

    public sealed class CookingHomesteadPlanningRequest
    {
        public bool Enabled;
        public bool InventoryComplete;
        public bool StationScanComplete;
        public long World;
        public string NpcId = "";
        public double Now;
        public CampaignPoint Home;
        public CampaignPoint ActorPosition;
        public float HomeRadius = 32f;
        public int CookUnitsPerOrder = 1;
        public int BrewBatchesPerOrder = 1;
        /// <summary>
        /// Defaults to an empty facts object rather than null.
        /// </summary>
        public CookingHomesteadFacts Actor = new CookingHomesteadFacts();
    }

    /// <summary>
    /// A station is either a cook station, which carries CookingFacts, or a brew station, which
    /// carries an observation and recipes. Kind records which constructor built it.
    /// </summary>
    public sealed class CookingHomesteadStation
    {
        readonly CookingFacts cooking;
        readonly BrewingObservation brewing;
        readonly BrewingSpec[] recipes;
        readonly CookingHomesteadCapacity[] capacities;

        /// <summary>
        /// Prefab comes from the copied spec. There are no brewing recipes, and CatalogComplete
        /// holds only when a spec survived the copy.
        /// </summary>
        public CookingHomesteadStation(string key, CampaignPoint position, double observedAt, bool loaded,
            bool routeReady, CookingFacts facts, bool catalogComplete = false, long world = 0, string npcId = "",
            string fireplaceKey = "", IReadOnlyList<CookingHomesteadCapacity> capacity = null)
        {
            Key = key ?? ""; Kind = CookingHomesteadKind.Cook; Position = position;
            ObservedAt = observedAt; Loaded = loaded; RouteReady = routeReady; cooking = Copy(facts);
            Prefab = cooking?.Spec?.Prefab ?? "";
            recipes = Array.Empty<BrewingSpec>();
            CatalogComplete = catalogComplete && cooking?.Spec != null;
            World = world; NpcId = npcId ?? ""; FireplaceKey = fireplaceKey ?? "";
            capacities = CopyCapacity(capacity);
        }

        /// <summary>
        /// A null list or more than 128 conversions leaves no recipes and CatalogComplete false.
        /// Null entries are stored as empty BrewingSpec objects.
        /// </summary>
        public CookingHomesteadStation(string key, string prefab, CampaignPoint position, double observedAt,
            bool loaded, bool routeReady, BrewingObservation facts, IReadOnlyList<BrewingSpec> conversions,
            bool catalogComplete = false, long world = 0, string npcId = "",
            IReadOnlyList<CookingHomesteadCapacity> capacity = null)
        {
            Key = key ?? ""; Prefab = prefab ?? ""; Kind = CookingHomesteadKind.Brew;
            Position = position; ObservedAt = observedAt; Loaded = loaded; RouteReady = routeReady;
            brewing = Copy(facts); World = world; NpcId = npcId ?? ""; FireplaceKey = "";
            capacities = CopyCapacity(capacity);
            if (conversions == null || conversions.Count > 128) { recipes = Array.Empty<BrewingSpec>(); CatalogComplete = false; return; }
            recipes = new BrewingSpec[conversions.Count];
            for (int i = 0; i < recipes.Length; i++) recipes[i] = Copy(conversions[i]);
            CatalogComplete = catalogComplete;
        }
        public string Key { get; }
        public string Prefab { get; }
        public CookingHomesteadKind Kind { get; }
        public CampaignPoint Position { get; }
        public double ObservedAt { get; }
        public bool Loaded { get; }
        public bool RouteReady { get; }
        public bool CatalogComplete { get; }
        public long World { get; }
        public string NpcId { get; }
        public string FireplaceKey { get; }
        public int RecipeCount {
            // Cook stations count their spec's conversions, or 0 without a spec. Brew stations
            // count stored recipes.
            get { return Kind == CookingHomesteadKind.Cook ? cooking?.Spec?.Conversions.Count ?? 0 : recipes.Length; }
        }
        /// <summary>
        /// Each call returns a new copy, or null if no observation of that kind was stored.
        /// </summary>
        public CookingFacts CookingObservation() { return cooking == null ? null : Copy(cooking); }
        public BrewingObservation BrewingObservation() { return brewing == null ? null : Copy(brewing); }
        /// <summary>
        /// True only when exactly one row matches both output and units and that row is verified,
        /// and fits then reports that row. Two matching rows give false, and an unverified match
        /// returns false at once.
        /// </summary>
        public bool TryCapacity(string output, int units, out bool fits)
        {
            fits = false; int matches = 0;
            // Duplicate rows are ambiguous. An unproved read cannot prove the batch fits.
            foreach (CookingHomesteadCapacity row in capacities) if (row.Output == output && row.Units == units) {
                ++matches;
                fits = row.Verified && row.Fits;
                if (!row.Verified) return false;
            }
            return matches == 1;
        }
        static CookingHomesteadCapacity[] CopyCapacity(IReadOnlyList<CookingHomesteadCapacity> facts)
        {
            // Null or more than 128 rows yields no rows.
            if (facts == null || facts.Count > 128)
                return Array.Empty<CookingHomesteadCapacity>();
            CookingHomesteadCapacity[] result = new CookingHomesteadCapacity[facts.Count];
            for (int i = 0; i < result.Length; ++i) result[i] = facts[i];
            return result;
        }
        public bool TryBrewing(string output, out BrewingSpec spec)
        {
            spec = null; int matches = 0;
            // A recipe must match exactly once and be valid. The returned spec is a fresh copy.
            foreach (BrewingSpec recipe in recipes) if (recipe != null && recipe.Output == output) { spec = Copy(recipe); ++matches; }
            if (matches != 1 || spec == null || !spec.Valid) { spec = null; return false; }
            return true;
        }
        static BrewingSpec Copy(BrewingSpec value)
        {
            // A null input becomes an empty spec.
            return value == null ? new BrewingSpec() : new BrewingSpec {
                Input = value.Input, Output = value.Output, InputHash = value.InputHash,
                Yield = value.Yield, Seconds = value.Seconds };
        }
        static BrewingObservation Copy(BrewingObservation value)
        {
            return value == null ? new BrewingObservation() : new BrewingObservation {
                Valid = value.Valid, Owner = value.Owner, Permission = value.Permission,
                CanMutate = value.CanMutate, Safe = value.Safe, Roof = value.Roof, RouteReady = value.RouteReady,
                Capacity = value.Capacity, Cover = value.Cover, Distance = value.Distance,
                Content = value.Content, Bases = value.Bases, WitnessUnits = value.WitnessUnits,
                StartTicks = value.StartTicks, NowTicks = value.NowTicks };
        }
        static CookingFacts Copy(CookingFacts value)
        {
            if (value == null) return new CookingFacts();
            CookingSpec spec = null;
            // The spec is kept only when its conversion list exists and has at most 128 entries,
            // otherwise Spec is null.
            if (value.Spec != null && value.Spec.Conversions != null &&
                value.Spec.Conversions.Count <= 128) spec = new CookingSpec {
                Prefab = value.Spec.Prefab, BurntItem = value.Spec.BurntItem,
                Slots = value.Spec.Slots, RequiresFire = value.Spec.RequiresFire,
                RequiresRoof = value.Spec.RequiresRoof, UsesFuel = value.Spec.UsesFuel,
                FuelItem = value.Spec.FuelItem, MaxFuel = value.Spec.MaxFuel,
                SecondsPerFuel = value.Spec.SecondsPerFuel, CanOvercook = value.Spec.CanOvercook,
                Conversions = new List<CookingConversion>(value.Spec.Conversions) };
            CookingFacts copy = new CookingFacts {
                Spec = spec, Authorized = value.Authorized, BodyReady = value.BodyReady,
                Found = value.Found, Owned = value.Owned, Allowed = value.Allowed,
                Visible = value.Visible, FireLit = value.FireLit, RoofOk = value.RoofOk,
                SafeWood = value.SafeWood, Combat = value.Combat, InventoryBusy = value.InventoryBusy,
                OutputFits = value.OutputFits, DropPresent = value.DropPresent,
                DropPickable = value.DropPickable, DropFits = value.DropFits,
                Distance = value.Distance, DropDistance = value.DropDistance,
                HeldInput = value.HeldInput, ReservedInput = value.ReservedInput,
                HeldFuel = value.HeldFuel, ReservedFuel = value.ReservedFuel,
                Fuel = value.Fuel, Now = value.Now };
            // More than 16 slots, or any slot with a null Item, leaves the copy with no slots.
            if (value.Slots == null || value.Slots.Count > 16) {
                copy.Slots = new List<CookingSlot>();
            } else {
                copy.Slots = new List<CookingSlot>();
                foreach (CookingSlot slot in value.Slots) {
                    if (slot.Item == null) { copy.Slots.Clear(); break; }
                    copy.Slots.Add(slot);
                }
            }
            return copy;
        }
    }

    public readonly struct CookingHomesteadStep
    {
        internal CookingHomesteadStep(CookingHomesteadAction action, string goal = "", string machine = "",
            string item = "", int units = 0, CampaignPoint position = default)
        {
            Action = action; goalId = goal; machineKey = machine;
            this.item = item; Units = units; Position = position;
        }
        public CookingHomesteadAction Action { get; }
        readonly string goalId;
        /// <summary>
        /// A default struct leaves these fields null, so the getters return an empty string.
        /// </summary>
        public string GoalId { get { return goalId ?? ""; } }
        readonly string machineKey;
        public string MachineKey { get { return machineKey ?? ""; } }
        readonly string item;
        public string Item { get { return item ?? ""; } }
        public int Units { get; }
        public CampaignPoint Position { get; }
        /// <summary>
        /// Every action other than None asks for fresh validation.
        /// </summary>
        public bool RequiresFreshNativeValidation { get { return Action != CookingHomesteadAction.None; } }
    }
}
