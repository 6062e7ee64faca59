using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Everything needed to rank one candidate item. Pure data.
    /// </summary>
    public sealed class GearItem
    {
        public int Id;
        public string Name = "";
        public GearKind Kind;
        public bool Equipped;
        public float Damage;
        public float Reach = 2f;
        public float SkillFactor;
        public float AttackStamina;
        /// <summary>
        /// Defaults: no limit on uses and full durability.
        /// </summary>
        public float UsesLeft = float.PositiveInfinity;
        public float DurabilityFraction = 1f;
        public bool Broken;
        public float Armor;
        public float BlockPower;
        public float MovementModifier;
        public float EquipSeconds;
        /// <summary>Usable in the current stance.</summary>
        public bool Usable = true;
        /// <summary>Base damage per type; null when not known.</summary>
        public float[] DamageByType;
        public string AmmoType = "";
        public int Count = 1;
        /// <summary>A work tool rather than a weapon.</summary>
        public bool WorkTool;
        /// <summary>Per-type modifiers of the armour; null for anything but armour.</summary>
        public byte[] ArmorMods;
        /// <summary>Number of pieces of the item's set.</summary>
        public int SetSize;
        public GearSetFit SetFit;
        public string SetName = "";
    }

    /// <summary>The context a pick is made in.</summary>
    public sealed class GearContext
    {
        public GearSituation Situation;
        public float Now;
        public float Stamina;
        public float MaxStamina = 100f;
        public float ReserveFraction = 0.2f;
        public float CarryRatio;
        public bool Encumbered;
        /// <summary>The companion is inside an action pause.</summary>
        public bool Busy;
        /// <summary>An order from the player is in hand.</summary>
        public bool Ordered;
        public float HealthFraction = 1f;
        /// <summary>A threat is being tracked.</summary>
        public bool HasThreat;
        /// <summary>The tracked threat attacks from range.</summary>
        public bool ThreatRanged;
        /// <summary>Something is hunting this companion.</summary>
        public bool Hunting;
        /// <summary>Expected damage of the tracked threat's usual attack
        /// against this companion, 0 when unknown.</summary>
        public float ExpectedHit;
        public byte Stance;
        public int Opponents = 1;
        public float Distance = float.PositiveInfinity;
        public bool CanApproach = true;
        /// <summary>Scaling of the shield's block power.</summary>
        public float DefenseScale = 1f;
        /// <summary>Distance of the nearest hostile pressing the companion.</summary>
        public float PressedDistance = float.PositiveInfinity;
        /// <summary>Per-type resistance multipliers; used only when 8 long
        /// (<see cref="ResistActive"/>).</summary>
        public float[] ResistMultipliers;
        /// <summary>Per-type ammunition multipliers; used only when 8 long
        /// (<see cref="AmmoSmart"/>).</summary>
        public float[] AmmoMultipliers;
        /// <summary>Maximum health of the nearest hostile; 0 when unmeasured.</summary>
        public float EnemyMaxHealth;
        /// <summary>The nearest hostile is a boss.</summary>
        public bool EnemyBoss;
        /// <summary>The fight is allowed to keep its distance.</summary>
        public bool KeepRange;
        /// <summary>The order asks to stay in melee.</summary>
        public bool StayMelee;
        /// <summary>The order asks for melee weapons only.</summary>
        public bool MeleeOnly;
        /// <summary>The bow is vetoed by a blind zone.</summary>
        public bool BlindZoneBow;
        public bool BossAirLease;
        public float[] ArmorHazard;
        public bool FrostEnvironment;
        /// <summary>The companion is sneaking.</summary>
        public bool Sneaking;

        /// <summary>
        /// An array of any other length is treated as absent.
        /// </summary>
        public bool ResistActive => ResistMultipliers != null && ResistMultipliers.Length == 8;

        /// <summary>
        /// An array of any other length is treated as absent.
        /// </summary>
        public bool AmmoSmart => AmmoMultipliers != null && AmmoMultipliers.Length == 8;
    }

    /// <summary>A single belt change: which item, what kind, its group,
    /// the reason, the item's name (may be empty), whether the step was
    /// forced, and its equip delay.</summary>
    public readonly struct GearStep
    {
        public int ItemId { get; }
        public GearKind ItemKind { get; }
        public GearStepKind Kind { get; }
        public GearGroup Group { get; }
        public GearReason Reason { get; }
        public string Name { get; }
        public bool Forced { get; }
        public float EquipSeconds { get; }

        public GearStep(GearStepKind kind, GearItem item, GearGroup group,
            GearReason reason, bool forced)
        {
            Kind = kind;
            // item must not be null. Its values are copied, so later edits to the item do not
            // change the step.
            ItemId = item.Id;
            ItemKind = item.Kind;
            Group = group;
            Reason = reason;
            Name = item.Name ?? "";
            Forced = forced;
            EquipSeconds = item.EquipSeconds;
        }
    }

    /// <summary>The outcome of one review.</summary>
    public sealed class GearPlan
    {
        /// <summary>Belt changes of this review; a plan can be empty.</summary>
        public readonly System.Collections.Generic.List<GearStep> Steps = new System.Collections.Generic.List<GearStep>(4);
        public GearReason Hold = GearReason.Keep;
        public string Detail = "";
        public string ToolNote = "";
        public string ToolKey = "";

        /// <summary>True when the review only held (see <see cref="Hold"/>).</summary>
        public bool Empty => Steps.Count == 0;

        /// <summary>Longest equip delay of the hand equips inside the plan.</summary>
        public float HandsEquipSeconds
        {
            get
            {
                float max = 0f;
                for (int i = 0; i < Steps.Count; i++)
                {
                    // Only equips to the main or off hand count. The result is the longest delay,
                    // not the sum, and 0 when there are none.
                    if (Steps[i].Kind != GearStepKind.Equip)
                        continue;
                    if (Steps[i].Group != GearGroup.MainHand && Steps[i].Group != GearGroup.OffHand)
                        continue;
                    if (Steps[i].EquipSeconds > max)
                        max = Steps[i].EquipSeconds;
                }
                return max;
            }
        }
    }

    /// <summary>One recorded belt change with its reason.</summary>
    public readonly struct GearRecord
    {
        public float When { get; }
        public GearReason Reason { get; }
        public GearGroup Group { get; }
        public string Name { get; }
        public string Detail { get; }

        public GearRecord(float when, GearReason reason, GearGroup group, string name, string detail)
        {
            When = when;
            Reason = reason;
            Group = group;
            // A null name or detail becomes empty.
            Name = name ?? "";
            Detail = detail ?? "";
        }
    }

    /// <summary>
    /// The belt's short memory: the last changes with their reasons, and when
    /// each group changed last. Pure state.
    /// </summary>
    public sealed class GearMemory
    {
        public const int RecordCapacity = 8;

        private readonly GearRecord[] ring = new GearRecord[RecordCapacity];
        private int head;
        private int count;

        /// <summary>Changes applied.</summary>
        public int Changes { get; private set; }
        /// <summary>Changes the game refused.</summary>
        public int Refused { get; private set; }
        /// <summary>Records held, at most <see cref="RecordCapacity"/>.</summary>
        public int Count => count;

        /// <summary>
        /// Clear restores these same starting stamps.
        /// </summary>
        public float HandsChangedAt = -1000f;
        public float ArmorChangedAt = -1000f;
        public float AmmoChangedAt = -1000f;

        public void Clear()
        {
            head = count = 0;
            Changes = Refused = 0;
            HandsChangedAt = ArmorChangedAt = AmmoChangedAt = -1000f;
        }

        /// <summary>One change applied, with what the item was and the reason behind it.</summary>
        /// <param name="detail">Short context; empty when the reason is the whole story.</param>
        public void NoteApplied(in GearStep step, float now, string detail)
        {
            // Any group other than the two hands and ammo counts as armour.
            if (step.Group == GearGroup.MainHand || step.Group == GearGroup.OffHand)
                HandsChangedAt = now;
            else if (step.Group == GearGroup.Ammo)
                AmmoChangedAt = now;
            else
                ArmorChangedAt = now;
            Changes += 1;
            // head is the next slot to write; once the ring is full, each write replaces the
            // oldest record. Changes keeps counting past the eight held.
            ring[head] = new GearRecord(now, step.Reason, step.Group, step.Name, detail);
            head = (head + 1) % RecordCapacity;
            if (count < RecordCapacity)
                count += 1;
        }

        public void NoteRefused()
        {
            Refused += 1;
        }

        /// <summary>Record by reverse index (0 = last). False past the held history.</summary>
        public bool TryGet(int newestFirst, out GearRecord record)
        {
            if (newestFirst < 0 || newestFirst >= count)
            {
                record = default;
                return false;
            }
            // Adding twice the capacity keeps the dividend non-negative, since head - 1 - index is
            // never below -8. Example: head 2 and index 3 give 14 % 8 = 6, the slot written four
            // changes ago.
            record = ring[(head - 1 - newestFirst + RecordCapacity * 2) % RecordCapacity];
            return true;
        }

        /// <summary>Newest change for one group.</summary>
        public bool TryLast(GearGroup group, out GearRecord record)
        {
            // Only the eight held records are searched, newest first, so an older change to the
            // group is not found.
            for (int i = 0; i < count; i++)
            {
                if (TryGet(i, out record) && record.Group == group)
                    return true;
            }
            record = default;
            return false;
        }
    }

    /// <summary>
    /// Rules for choosing between a real weapon and a work tool.
    /// </summary>
    public static class WeaponToolRules
    {
        /// <summary>
        /// The real weapon is preferred when it offers at least this share of
        /// the tool's offense.
        /// </summary>
        public const float RealWeaponShare = 0.5f;

        /// <summary>
        /// The share that applies when the real weapon is already held.
        /// </summary>
        public const float HeldRealWeaponShare = 0.4f;

        public static bool PreferRealWeapon(float realOffense, float toolOffense, bool realHeld)
        {
            // A real weapon without finite positive offense never wins. Past that check, a tool
            // without one always loses.
            if (float.IsNaN(realOffense) || float.IsInfinity(realOffense) || realOffense <= 0f)
                return false;
            if (float.IsNaN(toolOffense) || float.IsInfinity(toolOffense) || toolOffense <= 0f)
                return true;
            // A held weapon faces a lower bar, so it is kept at 40% to 50% of the tool's offense.
            // Example: tool 10, weapon 4.5 is kept when held (at least 4) but not picked fresh
            // (below 5).
            return realOffense >= toolOffense * (realHeld ? HeldRealWeaponShare : RealWeaponShare);
        }
    }
}
