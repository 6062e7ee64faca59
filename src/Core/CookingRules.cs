/*
 * Defines the data a campfire-style cooking station is described and observed with, and the pure
 * checks that decide whether cooking may proceed. CookingSpec, CookingConversion and CookingSlot
 * each carry a Valid property that bounds ids, counts and times; CookingFacts is a snapshot of one
 * observation. CookingRules.Gate walks the facts in a fixed order and returns the first blocking
 * reason, while Classify and SecondsUntilBurn map elapsed time on a slot to raw, done or burnt.
 * FinishedUnit, RescueAllowed and TakeOffInDanger decide when a finished unit may still be removed
 * despite a blocking gate.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Fire-source conversion. Seconds are for one item and finite positive
    /// only; output may not equal input.</summary>
    public readonly struct CookingConversion
    {
        public string Input { get; }
        public string Output { get; }
        public double Seconds { get; }

        public CookingConversion(string input, string output, double seconds)
        {
            // Null ids become empty strings, which Id rejects, so a conversion built from nulls is
            // never Valid.
            Input = input ?? ""; Output = output ?? ""; Seconds = seconds;
        }

        /// <summary>
        /// Requires two distinct well-formed ids and a time greater than zero and at most 3600
        /// seconds.
        /// </summary>
        public bool Valid => CookingRules.Id(Input) && CookingRules.Id(Output) && Input != Output
            && CookingRules.Finite(Seconds) && Seconds > 0d && Seconds <= 3600d;
    }

    public sealed class CookingSpec
    {
        public string Prefab = "";
        public int Slots;
        public List<CookingConversion> Conversions = new List<CookingConversion>();
        public string BurntItem = "";
        public string FuelItem = "";
        public int MaxFuel;
        public double SecondsPerFuel;
        public bool RequiresFire, RequiresRoof, UsesFuel, CanOvercook;

        /// <summary>
        /// A station needs 1 to 16 slots and 1 to 128 conversions; a burnt item id is required only
        /// when CanOvercook is set, and fuel id, 1 to 1000 fuel and a positive per-fuel time of at
        /// most 21600 seconds only when UsesFuel is set; every conversion must also be Valid.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (!CookingRules.Id(Prefab) || Slots < 1 || Slots > 16
                    || Conversions == null || Conversions.Count < 1 || Conversions.Count > 128
                    || CanOvercook && !CookingRules.Id(BurntItem)
                    || UsesFuel && (!CookingRules.Id(FuelItem) || MaxFuel < 1 || MaxFuel > 1000
                        || !CookingRules.Finite(SecondsPerFuel) || SecondsPerFuel <= 0d
                        || SecondsPerFuel > 21600d))
                {
                    return false;
                }
                foreach (CookingConversion conversion in Conversions)
                {
                    if (!conversion.Valid)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the first conversion whose output matches ordinally, and false for any invalid
        /// spec even if a conversion would match.
        /// </summary>
        public bool TryOutput(string output, out CookingConversion conversion)
        {
            conversion = default(CookingConversion);
            if (!Valid)
            {
                return false;
            }
            foreach (CookingConversion candidate in Conversions)
            {
                if (string.Equals(candidate.Output, output, StringComparison.Ordinal))
                {
                    conversion = candidate;
                    return true;
                }
            }
            return false;
        }
    }

    public readonly struct CookingSlot
    {
        public int Index { get; }
        public string Item { get; }
        public double Seconds { get; }
        public CookingSlotStatus Status { get; }

        public CookingSlot(int index, string item, double seconds, CookingSlotStatus status)
        {
            Index = index; Item = item ?? ""; Seconds = seconds; Status = status;
        }
        /// <summary>
        /// Index must be 0 to 15 and status one of the first three enum values; an empty slot is
        /// only valid with zero seconds and Raw status.
        /// </summary>
        public bool Valid => Index >= 0 && Index < 16 && (Item.Length == 0 || CookingRules.Id(Item))
            && CookingRules.Finite(Seconds) && Seconds >= 0d && (int)Status >= 0 && (int)Status <= 2
            && (Item.Length != 0 || Seconds == 0d && Status == CookingSlotStatus.Raw);
        public bool Empty => Item.Length == 0;
    }

    public readonly struct CookingStep
    {
        public CookingStepKind Kind { get; }
        public CookingReason Reason { get; }
        public int Slot { get; }
        /// <summary>
        /// Slot defaults to -1 for steps that target no slot.
        /// </summary>
        public CookingStep(CookingStepKind kind, CookingReason reason = CookingReason.None, int slot = -1)
        {
            Kind = kind; Reason = reason; Slot = slot;
        }
    }

    public sealed class CookingFacts
    {
        public bool Authorized, BodyReady, Found, Owned, Allowed, Visible, FireLit, RoofOk, SafeWood, Combat;
        public bool InventoryBusy, OutputFits;
        public bool DropPresent, DropPickable, DropFits, CombatTakeOff;
        public bool DropGone, MachineGone;
        public int HeldInput, ReservedInput, HeldFuel, ReservedFuel;
        /// <summary>
        /// Infinite distance and NaN fuel are the unobserved defaults; Gate rejects an infinite
        /// distance, and NaN fuel when the station uses fuel, as InvalidObservation.
        /// </summary>
        public float Distance = float.PositiveInfinity;
        public float DropDistance = float.PositiveInfinity;
        public double Now;
        public double Fuel = double.NaN;
        public List<CookingSlot> Slots = new List<CookingSlot>();
        public CookingSpec Spec;
    }

    public static class CookingRules
    {
        /// <summary>
        /// Both the enabled flag, false by default, and the Autonomy right must be present.
        /// </summary>
        public static bool Permitted(CampaignRights rights, bool enabled = false)
        {
            return enabled && (rights & CampaignRights.Autonomy) != 0;
        }
        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Accepts 1 to 128 characters of letters, digits, underscore, hyphen, colon or hash.
        /// </summary>
        public static bool Id(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 128) return false;
            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != ':' && c != '#') return false;
            }
            return true;
        }
        /// <summary>
        /// Returns -1 for any request outside 1 to 64 or any received count outside 0 to requested;
        /// for example 5 requested and 2 received gives 3.
        /// </summary>
        public static int Remaining(int requested, int received)
        {
            if (requested < 1 || requested > 64 || received < 0 || received > requested) return -1;
            return requested - received;
        }
        /// <summary>One-output drop proof: an exact decrease of one. Untagged stacks can
        /// grow with fragmentation, so zero/increase is not ownable.</summary>
        public static bool ExactDebit(int before, int after)
        {
            return before > 0 && after >= 0 && (long)before - after == 1L;
        }
        /// <summary>Exact pickup proof: the count must grow by exactly the one expected
        /// unit.</summary>
        public static bool ExactPickup(int before, int after, int expected = 1)
        {
            return before >= 0 && after >= 0 && expected == 1 && (long)after - before == expected;
        }
        /// <summary>
        /// Throws for an invalid conversion or a negative or non-finite time; with a 30-second
        /// conversion, 30 is Raw, 31 or 60 is Done, and with overcook 61 is Burnt.
        /// </summary>
        public static CookingSlotStatus Classify(double elapsed, CookingConversion conversion, bool overcook)
        {
            if (!conversion.Valid || !Finite(elapsed) || elapsed < 0d) throw new ArgumentOutOfRangeException("elapsed");
            if (overcook && elapsed > conversion.Seconds * 2d) return CookingSlotStatus.Burnt;
            return elapsed <= conversion.Seconds ? CookingSlotStatus.Raw : CookingSlotStatus.Done;
        }
        /// <summary>
        /// With a 30-second conversion and overcook, 45 seconds elapsed leaves 15; without overcook
        /// food never burns, and invalid input gives 0.
        /// </summary>
        public static double SecondsUntilBurn(double elapsed, CookingConversion conversion, bool overcook)
        {
            if (!conversion.Valid || !Finite(elapsed) || elapsed < 0d) return 0d;
            return overcook ? Math.Max(0d, conversion.Seconds * 2d - elapsed) : double.PositiveInfinity;
        }
        /// <summary>
        /// The slot count must equal the spec's slot count and each slot's Index must equal its
        /// position.
        /// </summary>
        public static bool ValidSlots(CookingFacts facts)
        {
            if (facts.Spec == null || !facts.Spec.Valid || facts.Slots == null
                || facts.Slots.Count != facts.Spec.Slots) return false;
            for (int i = 0; i < facts.Slots.Count; i++)
            {
                if (!facts.Slots[i].Valid || facts.Slots[i].Index != i) return false;
            }
            return true;
        }

        /// <summary>In the two safety gates, while the record already owns a claimed UNIT
        /// of done food, the corrective move is to TAKE IT OFF, not to sit still burning
        /// through the gate.</summary>
        public static bool RescueAllowed(CookingReason gate, bool loading,
            CookingRecord record, CookingFacts facts)
        {
            return (gate == CookingReason.UnsafeWood || gate == CookingReason.MissingRoof)
                && FinishedUnit(loading, record, facts);
        }

        /// <summary>The one "there is exactly one finished unit of my food to take off"
        /// predicate shared by both safety-gate rescues (shelter and combat).</summary>
        public static bool FinishedUnit(bool loading, CookingRecord record, CookingFacts facts)
        {
            // Only applies outside loading and when exactly one unit is outstanding; a recorded
            // drop counts without reading the slots, otherwise the recorded slot must hold the
            // record's output in Done status.
            if (loading || record == null || facts == null || record.Outstanding != 1) return false;
            if (record.Drop.Length > 0) return true;
            if (record.Slot < 0 || facts.Slots == null || record.Slot >= facts.Slots.Count) return false;
            CookingSlot slot = facts.Slots[record.Slot];
            return slot.Item == record.Output && slot.Status == CookingSlotStatus.Done;
        }
        /// <summary>
        /// Applies only to the combat gate and only when the facts allow taking food off during
        /// combat.
        /// </summary>
        public static bool TakeOffInDanger(CookingReason gate, bool loading,
            CookingRecord record, CookingFacts facts)
        {
            return gate == CookingReason.Combat && facts != null && facts.CombatTakeOff
                && FinishedUnit(loading, record, facts);
        }

        /// <summary>Loading is stricter than autonomous remembering/collection/drop.</summary>
        public static CookingReason Gate(CookingFacts facts, bool loading)
        {
            return Gate(facts, loading, false);
        }

        /// <summary>
        /// Checks run in order and the first failure wins, so permission, readiness, combat,
        /// inventory, station, ownership and rules are reported before malformed observations;
        /// ignoreCombat skips only the combat check.
        /// </summary>
        public static CookingReason Gate(CookingFacts facts, bool loading, bool ignoreCombat)
        {
            if (facts == null) return CookingReason.InvalidObservation;
            if (!facts.Authorized) return CookingReason.PermissionOff;
            if (!facts.BodyReady) return CookingReason.NotReady;
            if (facts.Combat && !ignoreCombat) return CookingReason.Combat;
            if (facts.InventoryBusy) return CookingReason.InventoryBusy;
            if (!facts.Found) return CookingReason.MissingStation;
            if (!facts.Owned) return CookingReason.Ownership;
            if (!facts.Allowed) return CookingReason.Forbidden;
            if (!ValidSlots(facts) || !Finite(facts.Now) || facts.Now < 0d
                || !Finite(facts.Distance) || facts.Distance < 0f) return CookingReason.InvalidObservation;
            if (!facts.SafeWood) return CookingReason.UnsafeWood;
            // RoofOk is demanded whenever the spec requires either a roof or fire.
            if ((facts.Spec.RequiresRoof || facts.Spec.RequiresFire) && !facts.RoofOk) return CookingReason.MissingRoof;
            if (facts.Spec.UsesFuel && (!Finite(facts.Fuel) || facts.Fuel < 0d || facts.Fuel > facts.Spec.MaxFuel
                || facts.HeldFuel < 0 || facts.ReservedFuel < 0)) return CookingReason.InvalidObservation;
            // A lit fire and room for the output are checked only while loading, which is what
            // makes loading stricter than the other uses.
            if (loading && facts.Spec.RequiresFire && !facts.FireLit) return CookingReason.MissingFire;
            if (loading && !facts.OutputFits) return CookingReason.NoCapacity;
            return CookingReason.None;
        }
    }
}
