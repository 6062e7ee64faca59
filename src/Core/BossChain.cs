/*
 * Holds fixed tables for a seven-step boss chain and a gear list, plus helpers that plan against
 * them and a bag of observed world state. BossChainData.Steps is built once; while it is built,
 * each BossChainPrep parses its attack strings into BossChainAttack objects and drops any that
 * fail. BossChainGear.Best scores pieces through WeaponValue or ArmorScore, which read a boss's
 * per-type multipliers through BossChainPrep.Multiplier and the word table in
 * BossChainGear.Multiplier. BossChainCamp compares item gates with a boss's Order to decide what
 * can be built before that fight. The index order of BossChainGear.DamageTypes is shared by the
 * attacks, the pieces and the scoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Boss-chain campfires for worlds without a forge. The bills are fixed and small: the far
    /// boss needs his portal portable too, while nearer altars cost no more than the existing
    /// portable campfire plus ordinary ingredients the player will normally already have.
    /// </summary>
    public static class BossChainCamp
    {
        /// <summary>
        /// Far is true at or beyond this distance: 600 counts as far, 599.9 does not.
        /// </summary>
        public const float PortalFarMeters = 600f;
        public const string PortalPiece = "portal_wood";

        /// <summary>
        /// PortalGate passes each item of this bill through KitGate, so one item that MaterialGate
        /// does not know makes the portal unplannable for every boss.
        /// </summary>
        public static readonly KeyValuePair<string, int>[] PortalBill =
        {
            new KeyValuePair<string, int>("GreydwarfEye", 10),
            new KeyValuePair<string, int>("FineWood", 20),
            new KeyValuePair<string, int>("SurtlingCore", 2)
        };

        /// <summary>
        /// Tier at which an item of the kit becomes craftable. "Hammer" takes the stricter of wood
        /// and stone; all other items use their own material gate; unknown items become
        /// unplannable instead of silently succeeding.
        /// </summary>
        public static int KitGate(string item)
        {
            // int.MaxValue can never be below a boss Order, so any caller that tests "gate <
            // Order" treats a null or empty name as never craftable.
            if (string.IsNullOrEmpty(item)) return int.MaxValue;
            // The match is ordinal and case-sensitive, so "hammer" goes to MaterialGate like any
            // other item. If either Wood or Stone is unknown, Math.Max yields int.MaxValue for the
            // hammer too.
            if (string.Equals(item, "Hammer", StringComparison.Ordinal))
                return Math.Max(KitGate("Wood"), KitGate("Stone"));

            int gate = BossChainProgression.MaterialGate(item);
            // A negative gate from MaterialGate means unknown. It becomes int.MaxValue rather than
            // tier 0, so an unrecognised item never passes as available from the start.
            return gate >= 0 ? gate : int.MaxValue;
        }

        /// <summary>
        /// True only when every item of BossCampKit.Bill gates strictly below the boss's Order. A
        /// gate equal to the Order already fails. A null boss is never plannable, and an empty bill
        /// makes any non-null boss plannable.
        /// </summary>
        public static bool CampPlannable(BossChainStep boss)
        {
            if (boss == null) return false;
            foreach (var component in BossCampKit.Bill)
                if (KitGate(component.Key) >= boss.Order) return false;
            return true;
        }

        public static int PortalGate()
        {
            // Starting from the level-1 workbench gate keeps the result from ever falling below
            // it. Each bill item can then only raise it. For example, item gates 1, 2 and 3 give
            // 3, unless the workbench gate is higher.
            int gate = BossChainProgression.StationGate("piece_workbench", 1);
            foreach (var component in PortalBill)
                gate = Math.Max(gate, KitGate(component.Key));
            return gate;
        }

        public static bool PortalPlannable(BossChainStep boss)
        {
            // This uses the same strict comparison as CampPlannable: with a portal gate of 3, only
            // bosses of Order 4 and above qualify. PortalGate is recomputed on every call.
            return boss != null && PortalGate() < boss.Order;
        }

        /// <summary>
        /// NaN and both infinities count as not far. WorldFacts.AltarDistance returns NaN when no
        /// distance is known, so a missing measurement never calls for a portal.
        /// </summary>
        public static bool Far(float altarMeters)
        {
            return !float.IsNaN(altarMeters) &&
                   !float.IsInfinity(altarMeters) &&
                   altarMeters >= PortalFarMeters;
        }
    }
    /// <summary>An offering altar: where it is, what it is called, and how it eats.</summary>
    public sealed class BossChainAltar
    {
        /// <summary>
        /// Stores the values as given, with no checks. Units can be 0 when OnStands is true, as in
        /// the moder entry, whose altar takes stands only.
        /// </summary>
        public BossChainAltar(string location, string path, int units, bool onStands, string standPrefix, float spawnDelaySeconds)
        {
            Location = location; Path = path; Units = units;
            OnStands = onStands; StandPrefix = standPrefix; SpawnDelaySeconds = spawnDelaySeconds;
        }
        public string Location { get; }
        public string Path { get; }
        public int Units { get; }
        public bool OnStands { get; }
        public string StandPrefix { get; }
        public float SpawnDelaySeconds { get; }
    }

    /// <summary>What an altar consumes, and where it comes from.</summary>
    public sealed class BossChainSummon
    {
        /// <summary>
        /// sources must not be null, because Frozen enumerates it into its own array. Later changes
        /// to the caller's list therefore do not show in Sources.
        /// </summary>
        public BossChainSummon(string item, int units, int standCount, IReadOnlyList<string> sources, float unitWeight = 0f)
        {
            Item = item; Units = units; StandCount = standCount;
            Sources = BossChainData.Frozen(sources); UnitWeight = unitWeight;
        }
        public string Item { get; }
        /// <summary>Flat altars: how many tokens.</summary>
        public int Units { get; }
        /// <summary>Stand altars: how many stands of this exact piece. 0 means a flat altar.</summary>
        public int StandCount { get; }
        /// <summary>
        /// Stands take precedence over tokens. The yagluth entry has Units 3 and StandCount 5, so
        /// its Count is 5.
        /// </summary>
        public int Count => StandCount > 0 ? StandCount : Units;
        /// <summary>Weight of one token.</summary>
        public float UnitWeight { get; }
        /// <summary>How many this altar takes per visit.</summary>
        public int PerVisit => StandCount > 0 ? BossStands.UnitsPerVisit(UnitWeight, StandCount) : Count;
        /// <summary>How many visits the whole requirement takes.</summary>
        public int Trips
        {
            get
            {
                // A PerVisit of zero or below, such as a flat altar with Units 0, gives 0 trips
                // instead of dividing by zero.
                if (PerVisit <= 0) return 0;
                // This is ceiling division. Count 10 with PerVisit 4 gives (10 + 3) / 4 = 3 trips,
                // and Count 3 with PerVisit 3 gives 1.
                return (Count + PerVisit - 1) / PerVisit;
            }
        }
        public IReadOnlyList<string> Sources { get; }
    }

    public sealed class BossChainUnlock
    {
        public BossChainUnlock(string item, string army, string output)
        {
            Item = item; Army = army; Output = output;
        }
        public string Item { get; }
        public string Army { get; }
        public string Output { get; }
    }

    /// <summary>One named boss attack: its damage per type and its interval.</summary>
    public sealed class BossChainAttack
    {
        /// <summary>
        /// Indexed in the order of BossChainGear.DamageTypes, so index 0 is blunt and 6 is poison.
        /// Only Parse writes into it.
        /// </summary>
        readonly float[] damage = new float[BossChainGear.DamageTypes.Length];
        public string Name { get; private set; } = "";
        public float IntervalSeconds { get; private set; }
        /// <summary>
        /// An index outside DamageTypes reads as zero damage rather than throwing.
        /// </summary>
        public float DamageOf(int type) => type < 0 || type >= damage.Length ? 0f : damage[type];
        /// <summary>Sum over all types.</summary>
        public float Total
        {
            get
            {
                // For "bonemass_attack_punch=blunt:80,poison:50@7" this sums 80 blunt and 50
                // poison to 130.
                float sum = 0f;
                foreach (float value in damage) sum += value;
                return sum;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for any malformed entry, and a single bad damage part
        /// rejects the whole entry. "gd_king_stomp=blunt:60@5" gives the name gd_king_stomp, an
        /// interval of 5 and 60 blunt damage.
        /// </summary>
        public static BossChainAttack Parse(string entry)
        {
            string text = entry ?? "";
            int equals = text.IndexOf('=');
            int at = text.LastIndexOf('@');
            // The first '=' ends the name and the last '@' starts the interval. The name must be
            // non-empty and at least one character must lie between the two, so "=x@1" and "a=@1"
            // both fail.
            if (equals <= 0 || at <= equals + 1) return null;

            var attack = new BossChainAttack { Name = text.Substring(0, equals) };
            float interval;
            // Parsing with the invariant culture makes "7.5" read the same under every machine
            // locale. The test !(interval > 0) also rejects NaN, zero and negative values.
            if (!float.TryParse(text.Substring(at + 1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out interval) ||
                !(interval > 0f) ||
                float.IsInfinity(interval))
                return null;
            attack.IntervalSeconds = interval;

            // A '@' inside the name is harmless, because the interval starts at the last '@'. An
            // empty part, such as one left by a trailing comma, has no colon and rejects the
            // entry.
            string[] parts = text.Substring(equals + 1, at - equals - 1).Split(',');
            foreach (string part in parts)
            {
                int colon = part.IndexOf(':');
                if (colon <= 0) return null;
                // The type name must match a DamageTypes entry exactly and case-sensitively, so
                // "Blunt:10" makes the entry fail.
                int type = Array.IndexOf(BossChainGear.DamageTypes, part.Substring(0, colon));
                float each;
                if (type < 0 ||
                    !float.TryParse(part.Substring(colon + 1),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out each) ||
                    !(each > 0f) ||
                    float.IsInfinity(each))
                    return null;
                // A type repeated in one entry adds up: "blunt:10,blunt:5" gives 15 blunt.
                attack.damage[type] += each;
            }
            return attack;
        }
    }

    public sealed class BossChainPrep
    {
        /// <summary>
        /// All list parameters except modifiers and attacks must be non-null, because Frozen
        /// enumerates them. For MinGearTier, gearTier 3 with no floor gives 2, gearTier 1 with no
        /// floor gives 1, and gearTier 2 with a floor of 5 is capped to 2.
        /// </summary>
        public BossChainPrep(int gearTier, IReadOnlyList<string> foods,
            IReadOnlyList<string> meads, IReadOnlyList<string> resistMeads,
            IReadOnlyList<string> incomingDamage, IReadOnlyList<string> arenaHazards,
            int minGearTier = 0, IReadOnlyList<string> modifiers = null,
            IReadOnlyList<string> attacks = null)
        {
            GearTier = gearTier;
            Foods = BossChainData.Frozen(foods);
            Meads = BossChainData.Frozen(meads);
            ResistMeads = BossChainData.Frozen(resistMeads);
            IncomingDamage = BossChainData.Frozen(incomingDamage);
            ArenaHazards = BossChainData.Frozen(arenaHazards);
            // No floor given: one tier below the recommended one. A given floor never exceeds it.
            MinGearTier = minGearTier < 1
                ? Math.Max(1, gearTier - 1)
                : Math.Min(minGearTier, Math.Max(1, gearTier));
            // Per-type multipliers, written as "blunt=Weak". A missing entry is Normal.
            Modifiers = BossChainData.Frozen(modifiers ?? Array.Empty<string>());
            // Each entry is parsed once here. Entries that fail are dropped silently, so
            // AttackList can be shorter than Attacks and their indexes need not line up.
            Attacks = BossChainData.Frozen(attacks ?? Array.Empty<string>());
            var parsed = new List<BossChainAttack>();
            foreach (string entry in Attacks)
            {
                BossChainAttack attack = BossChainAttack.Parse(entry);
                if (attack != null) parsed.Add(attack);
            }
            AttackList = parsed.AsReadOnly();
        }

        /// <summary>Named attacks with per-type splits, in the format "Name=blunt:80,poison:50@7".</summary>
        public IReadOnlyList<string> Attacks { get; }
        /// <summary>The same attacks, parsed once. An entry that does not parse stays out of it.</summary>
        public IReadOnlyList<BossChainAttack> AttackList { get; }

        /// <summary>Lowest gear tier that recommends this boss. At least 1.</summary>
        public int MinGearTier { get; }
        /// <summary>"Type=Word" pairs for damage types that are not Normal against this boss.</summary>
        public IReadOnlyList<string> Modifiers { get; }
        /// <summary>This boss's multiplier for one DamageTypes entry. Unlisted: Normal.</summary>
        public float Multiplier(string damageType)
        {
            // Scans in list order, and the first matching entry wins if a type is listed twice.
            // Both the comparison and the word lookup are case-sensitive.
            foreach (string entry in Modifiers)
            {
                int equals = entry.IndexOf('=');
                // An entry with no '=', or one that begins with '=', is skipped rather than
                // rejected.
                if (equals <= 0) continue;
                if (!string.Equals(entry.Substring(0, equals), damageType, StringComparison.Ordinal)) continue;
                // For bonemass, "blunt" finds "blunt=Weak" and returns 1.5. A word the table does
                // not know returns 1.
                return BossChainGear.Multiplier(entry.Substring(equals + 1));
            }
            // A null damageType also ends here, because string.Equals with null is false.
            return 1f;
        }

        public int GearTier { get; }
        public IReadOnlyList<string> Foods { get; }
        public IReadOnlyList<string> Meads { get; }
        /// <summary>Empty when there is none.</summary>
        public IReadOnlyList<string> ResistMeads { get; }
        public IReadOnlyList<string> IncomingDamage { get; }
        public IReadOnlyList<string> ArenaHazards { get; }
    }

    /// <summary>
    /// WeaponValue scores the Weapon slot; ArmorScore scores Chest and Legs.
    /// </summary>
    public enum BossChainGearSlot { Weapon, Chest, Legs }

    /// <summary>
    /// One craftable piece: a weapon with damage per type, or armor with its value and resists.
    /// </summary>
    public sealed class BossChainGearPiece
    {
        readonly float[] damage;

        public BossChainGearPiece(string item, BossChainGearSlot slot, int tier, string family,
                          float armor, float[] damageByType, IReadOnlyList<string> resists,
                          string station, int stationLevel)
        {
            Item = item;
            Slot = slot;
            Tier = tier;
            Family = family;
            Armor = armor;
            // resists must not be null; Plate passes either the shared empty array or an explicit
            // list.
            Resists = BossChainData.Frozen(resists);
            Station = station;
            StationLevel = stationLevel;
            // This is a fresh array sized from DamageTypes, so later changes to the caller's
            // damageByType do not affect the piece.
            damage = new float[BossChainGear.DamageTypes.Length];
            // Values beyond DamageTypes.Length are ignored, a shorter array leaves the rest at
            // zero, and null, as Plate passes, gives a piece with no damage at all.
            if (damageByType != null)
                for (int index = 0; index < damage.Length && index < damageByType.Length; index++)
                    damage[index] = damageByType[index];
        }

        public string Item { get; }
        public BossChainGearSlot Slot { get; }
        public int Tier { get; }
        /// <summary>Weapon family: "sword" or "mace". Armor has none.</summary>
        public string Family { get; }
        /// <summary>Armor value; zero for weapons.</summary>
        public float Armor { get; }
        /// <summary>Damage types this piece resists.</summary>
        public IReadOnlyList<string> Resists { get; }
        public string Station { get; }
        public int StationLevel { get; }
        public bool IsWeapon => Slot == BossChainGearSlot.Weapon;
        /// <summary>
        /// Uses the same out-of-range rule as BossChainAttack.DamageOf: zero, not an exception.
        /// </summary>
        public float DamageOf(int type) => type < 0 || type >= damage.Length ? 0f : damage[type];
    }

    /// <summary>
    /// Craftable gear by tier: weapons and body armor only.
    /// </summary>
    public static class BossChainGear
    {
        /// <summary>
        /// The position of each name is the damage index used by BossChainAttack,
        /// BossChainGearPiece and the array literals in Sword and Mace. Reordering it shifts every
        /// stored damage value to another type.
        /// </summary>
        public static readonly string[] DamageTypes = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
        public const int MinimumTier = 1;
        public const int MaximumTier = 5;
        /// <summary>
        /// The shared empty resist list given to weapons and to most armor.
        /// </summary>
        static readonly string[] None = new string[0];
        public const float WeaponFitRatio = 0.67f;
        /// <summary>
/// Every craftable piece in tiers 1-5.
/// </summary>
public static IReadOnlyList<BossChainGearPiece> Pieces => Table;

        /// <summary>One piece by item name, or null. No tier rule: this is a fact lookup, not a recommendation.</summary>
        public static BossChainGearPiece Find(string item)
        {
            // Matching is case-insensitive, unlike the rest of the type. The first piece in table
            // order wins.
            if (string.IsNullOrEmpty(item)) return null;
            foreach (BossChainGearPiece gear in Table)
                if (string.Equals(gear.Item, item, StringComparison.OrdinalIgnoreCase)) return gear;
            return null;
        }
        public static IReadOnlyList<BossChainGearPiece> For(BossChainGearSlot slot, int tier)
        {
            // Builds a new list in table order on each call, and returns an empty list when no
            // piece has that slot and tier.
            var found = new List<BossChainGearPiece>();
            foreach (BossChainGearPiece gear in Table)
                if (gear.Slot == slot && gear.Tier == tier) found.Add(gear);
            return found.AsReadOnly();
        }

        /// <summary>
        /// Id of the boss that gates a gear tier. Unknown tier: empty.
        /// </summary>
        public static string GateOf(int tier)
        {
            // MinimumTier and MaximumTier are 1 and 5, so tiers 1 to 5 name the first five step
            // ids of BossChainData. Tier 0 or 6 gives an empty string.
            switch (tier)
            {
                case MinimumTier: return "eikthyr";
                case 2: return "elder";
                case 3: return "bonemass";
                case 4: return "moder";
                case MaximumTier: return "yagluth";
                default: return "";
            }
        }

        public const string ReachabilityMark = "?gear-sourced";

        /// <summary>
        /// Multiplier for a damage-modifier word. "Ignore" counts as Immune.
        /// </summary>
        public static float Multiplier(string word)
        {
            // The switch is ordinal and case-sensitive, so "weak" and null both fall to 1.
            switch (word)
            {
                case "VeryWeak":      return 2f;
                case "Weak":          return 1.5f;
                case "Resistant":     return 0.5f;
                case "VeryResistant": return 0.25f;
                case "Immune":        return 0f;
                case "Ignore":        return 0f;      // character mod_ignore = Immune
                default:              return 1f;      // Normal, or a word this table does not carry
            }
        }

        /// <summary>
        /// A piece's worth against one boss, in the units its own damage table is written in.
        /// Not a global score: the same weapon can be strong against one boss and weak against another.
        /// </summary>
        public static float WeaponValue(BossChainGearPiece weapon, BossChainStep boss)
        {
            // Each damage value is scaled by the boss's multiplier for its type. SwordSilver
            // against bonemass gives 75 slash × 0.5 plus 30 spirit × 1 = 67.5. The boss must be
            // non-null and have a Prep.
            float sum = 0f;
            for (int type = 0; type < DamageTypes.Length; type++)
                sum += weapon.DamageOf(type) * boss.Prep.Multiplier(DamageTypes[type]);
            return sum;
        }

        /// <summary>
        /// An armor piece's worth against one boss: its armor value, plus 10 for every resistance
        /// to a damage type the boss deals.
        /// </summary>
        public static float ArmorScore(BossChainGearPiece armor, BossChainStep boss)
        {
            // ArmorWolfChest against moder, who deals frost, pierce and slash, scores 20 + 10 =
            // 30. ArmorWolfLegs lists no resists and stays at 20. The match with IncomingDamage is
            // exact and case-sensitive.
            float score = armor.Armor;
            foreach (string word in armor.Resists)
                if (boss.Prep.IncomingDamage.Contains(word)) score += 10f;
            return score;
        }

        /// <summary>
        /// Highest-value piece of a slot and tier against one boss, filtered by an optional
        /// predicate, so this stays testable without an inventory.
        /// </summary>
        public static BossChainGearPiece Best(BossChainGearSlot slot, int tier, BossChainStep boss,
                                              Func<BossChainGearPiece, bool> allowed = null)
        {
            BossChainGearPiece best = null;
            // Starting at negative infinity means the first allowed piece is taken even when it
            // scores 0. Strict ">" keeps the earlier table entry on a tie. The result is null when
            // no piece of that slot and tier passes the filter. Weapons at tier 3 against bonemass
            // return MaceSilver: 35 blunt × 1.5 + 40 frost × 1.5 + 20 spirit = 132.5, which beats
            // SwordSilver's 67.5.
            float bestValue = float.NegativeInfinity;
            foreach (BossChainGearPiece gear in For(slot, tier))
            {
                if (allowed != null && !allowed(gear)) continue;
                float value = gear.IsWeapon ? WeaponValue(gear, boss) : ArmorScore(gear, boss);
                if (value > bestValue) { best = gear; bestValue = value; }
            }
            return best;
        }

        /// <summary>
        /// Sword takes its values as slash, spirit, frost, while Mace takes blunt, frost, spirit.
        /// Each helper places them at the DamageTypes positions in its array literal.
        /// </summary>
        static BossChainGearPiece Sword(string item, int tier, float slash, float spirit, float frost, string station, int levels)
            => new BossChainGearPiece(item, BossChainGearSlot.Weapon, tier, "sword", 0f,
                new[] { 0f, slash, 0f, 0f, frost, 0f, 0f, spirit }, None, station, levels);

        static BossChainGearPiece Mace(string item, int tier, float blunt, float frost, float spirit, string station, int levels)
            => new BossChainGearPiece(item, BossChainGearSlot.Weapon, tier, "mace", 0f,
                new[] { blunt, 0f, 0f, 0f, frost, 0f, 0f, spirit }, None, station, levels);

        /// <summary>
        /// Passes null damage, so armor deals nothing and only its Armor value and Resists matter.
        /// </summary>
        static BossChainGearPiece Plate(string item, BossChainGearSlot slot, int tier, float armor,
                                string[] resists, string station, int levels)
            => new BossChainGearPiece(item, slot, tier, "", armor, null, resists, station, levels);

        static IReadOnlyList<BossChainGearPiece> Build()
        {
            string[] frostResist = { "frost" };
            // The list order is the search order for Find and the tie order for Best. Each tier
            // has one chest and one legs piece, tiers 1 to 3 have a sword and a mace, and tiers 4
            // and 5 have a single sword each.
            return new List<BossChainGearPiece>
            {
                Sword("SwordBronze", 1, 35f, 0f, 0f, "forge", 1),
                Mace("MaceBronze", 1, 35f, 0f, 0f, "forge", 1),
                Sword("SwordIron", 2, 55f, 0f, 0f, "forge", 2),
                Mace("MaceIron", 2, 55f, 0f, 0f, "forge", 2),
                Sword("SwordSilver", 3, 75f, 30f, 0f, "forge", 3),
                Mace("MaceSilver", 3, 35f, 40f, 20f, "forge", 3),
                Sword("SwordBlackmetal", 4, 95f, 0f, 0f, "forge", 4),
                Sword("SwordMistwalker", 5, 75f, 0f, 40f, "blackforge", 1),
                Plate("ArmorBronzeChest", BossChainGearSlot.Chest, 1, 8f, None, "forge", 1),
                Plate("ArmorIronChest", BossChainGearSlot.Chest, 2, 14f, None, "forge", 2),
                Plate("ArmorWolfChest", BossChainGearSlot.Chest, 3, 20f, frostResist, "forge", 2),
                Plate("ArmorPaddedCuirass", BossChainGearSlot.Chest, 4, 26f, None, "forge", 2),
                Plate("ArmorCarapaceChest", BossChainGearSlot.Chest, 5, 32f, None, "blackforge", 1),
                Plate("ArmorBronzeLegs", BossChainGearSlot.Legs, 1, 8f, None, "forge", 1),
                Plate("ArmorIronLegs", BossChainGearSlot.Legs, 2, 14f, None, "forge", 2),
                Plate("ArmorWolfLegs", BossChainGearSlot.Legs, 3, 20f, None, "forge", 2),
                Plate("ArmorPaddedGreaves", BossChainGearSlot.Legs, 4, 26f, None, "forge", 2),
                Plate("ArmorCarapaceLegs", BossChainGearSlot.Legs, 5, 32f, None, "blackforge", 1)
            }.AsReadOnly();
        }

        /// <summary>
        /// Static field initializers run in textual order. Build reads None, and the piece
        /// constructor reads DamageTypes.Length, so Table must stay declared after both.
        /// </summary>
        static readonly IReadOnlyList<BossChainGearPiece> Table = Build();
    }

    public sealed class BossChainStep
    {
        public BossChainStep(int order, string id, string nameRu, IReadOnlyList<string> aliases,
                         string prefab, string defeatKey, string bossEvent,
                         string trophy, float health, bool flying, string previousId,
                         string biome, BossChainAltar altar, BossChainSummon summon, BossChainUnlock unlock,
                         BossChainPrep prep)
        {
            // Only the aliases are copied, and they must not be null. Every other reference,
            // including Altar and Prep, is stored as given.
            Order = order; Id = id; NameRu = nameRu; Aliases = BossChainData.Frozen(aliases);
            Prefab = prefab; DefeatKey = defeatKey; BossEvent = bossEvent; Trophy = trophy;
            Health = health; Flying = flying; PreviousId = previousId; Biome = biome;
            Altar = altar; Summon = summon; Unlock = unlock; Prep = prep;
        }

        /// <summary>
        /// Order is what BossChainCamp compares gates against. The built steps run from 1 to 7 in
        /// list order.
        /// </summary>
        public int Order { get; }
        public string Id { get; }
        public string NameRu { get; }
        /// <summary>Every recognised spelling. First alias is the canonical form shown back to the hand.</summary>
        public IReadOnlyList<string> Aliases { get; }
        public string Prefab { get; }
        public string DefeatKey { get; }
        public string BossEvent { get; }
        public string Trophy { get; }
        /// <summary>Base health.</summary>
        public float Health { get; }
        public bool Flying { get; }
        /// <summary>Empty only for the gate.</summary>
        public string PreviousId { get; }
        /// <summary>Where the altar is expected to be, for a world where it is not found.</summary>
        public string Biome { get; }
        public BossChainAltar Altar { get; }
        public BossChainSummon Summon { get; }
        public BossChainUnlock Unlock { get; }
        public BossChainPrep Prep { get; }
    }

    public static class BossChainData
    {
        public static BossChainStep Find(string name)
        {
            // Both sides are folded, so case, surrounding spaces and ё against е make no
            // difference; "  Олень " finds eikthyr. A null or whitespace-only name returns null
            // without scanning.
            string folded = Fold(name);
            if (folded.Length == 0) return null;
            // The first step with a matching alias wins, scanning steps in chain order.
            foreach (BossChainStep step in Steps)
                foreach (string alias in step.Aliases)
                    if (Fold(alias) == folded) return step;
            return null;
        }

        public static BossChainStep Next(string id)
        {
            IReadOnlyList<BossChainStep> steps = Steps;
            // The loop stops before the last step, so the last id or an unknown id returns null.
            // The Id comparison is ordinal and case-sensitive, unlike Find.
            for (int index = 0; index + 1 < steps.Count; index++)
                if (string.Equals(steps[index].Id, id, StringComparison.Ordinal))
                    return steps[index + 1];
            return null;
        }

        /// <summary>
        /// Trims, lowercases and folds ё to е.
        /// </summary>
        public static string Fold(string text)
        {
            return (text ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');
        }

        internal static IReadOnlyList<string> Frozen(IEnumerable<string> values)
        {
            // ToArray copies the values before wrapping them, so the result cannot be changed
            // through the caller's collection. Null input is not accepted.
            return Array.AsReadOnly(values.ToArray());
        }

        // Prep lists: empty, never null.

        static IReadOnlyList<string> Seq(params string[] values) => values;

        static IReadOnlyList<BossChainStep> Build()
        {
            // The order of the Add calls is the chain order that Next follows, and each step's
            // PreviousId names the step added just before it.
            var steps = new List<BossChainStep>();

            // The first step has an empty PreviousId. Its attacks parse with intervals of 5, 25
            // and 40 seconds.
            steps.Add(new BossChainStep(1, "eikthyr", "Эйктюр",
                Seq("Эйктюр", "Эйкцюр", "олень", "Eikthyr"), "Eikthyr", "defeated_eikthyr", "boss_eikthyr",
                "TrophyEikthyr", 500f, false, "", "Meadows",
                new BossChainAltar("Eikthyrnir", "offeraltar_deer", 2, false, "", 12f),
                new BossChainSummon("TrophyDeer", 2, 0, Seq("creature_drop:Deer"), 0f),
                new BossChainUnlock("HardAntler", "army_theelder", "PickaxeAntler"),
                new BossChainPrep(1, Seq("CookedDeerMeat", "NeckTailGrilled", "CookedMeat"),
                    Seq(), Seq(), Seq("pierce", "lightning"), Seq("Eikthyr_stomp", "Eikthyr_charge"),
                    minGearTier: 1, modifiers: Seq(),
                    attacks: Seq("Eikthyr_antler=pierce:20@5", "Eikthyr_charge=lightning:15@25", "Eikthyr_stomp=lightning:15@40"))));

            steps.Add(new BossChainStep(2, "elder", "Древний",
                Seq("Древний", "Старейшина", "Elder", "gd_king"), "gd_king", "defeated_gdking", "boss_gdking",
                "TrophyTheElder", 2500f, false, "eikthyr", "BlackForest",
                new BossChainAltar("GDKing", "offeraltar_gdking/fire_button", 3, false, "", 12f),
                new BossChainSummon("AncientSeed", 3, 0, Seq("destructible:EvilHeart_Forest", "creature_drop:Greydwarf_Elite"), 0f),
                new BossChainUnlock("CryptKey", "army_bonemass", ""),
                new BossChainPrep(2, Seq("DeerStew", "MinceMeatSauce", "BoarJerky", "CarrotSoup"),
                    Seq("MeadHealthMinor", "MeadStaminaMinor"), Seq(),
                    Seq("blunt", "pierce"), Seq("gd_king_rootspawn", "gd_king_stomp", "gd_king_shoot"),
                    minGearTier: 1,
                    modifiers: Seq("fire=VeryWeak", "poison=Immune", "spirit=Immune"),
                    attacks: Seq("gd_king_shoot=pierce:35@6", "gd_king_stomp=blunt:60@5"))));
            steps.Add(new BossChainStep(3, "bonemass", "Масса костей",
                Seq("Масса костей", "Масса", "Костемасса", "Bonemass"), "Bonemass", "defeated_bonemass", "boss_bonemass",
                "TrophyBonemass", 5000f, false, "elder", "Swamp",
                new BossChainAltar("Bonemass", "offeraltar_bonemass/offeraltar", 10, false, "", 12f),
                new BossChainSummon("WitheredBone", 10, 0, Seq("destructible:mudpile_old", "loot:container:TreasureChest_swamp",
                    "loot:container:TreasureChest_sunkencrypt", "pickable:Pickable_SunkenCryptRandom"), 0f),
                new BossChainUnlock("Wishbone", "army_moder", ""),
                new BossChainPrep(2, Seq("Sausages", "BlackSoup", "DeerStew"), Seq("MeadHealthMedium", "MeadStaminaMinor"),
                    Seq("MeadPoisonResist"), Seq("blunt", "poison"), Seq("bonemass_attack_aoe", "bonemass_attack_throw"),
                    minGearTier: 1,
                    modifiers: Seq("blunt=Weak", "slash=Resistant", "pierce=VeryResistant", "fire=VeryResistant",
                        "frost=Weak", "poison=Immune"),
                    attacks: Seq("bonemass_attack_aoe=poison:130@30", "bonemass_attack_punch=blunt:80,poison:50@7"))));

            // A stand altar with Units 0 and StandCount 3, so Count is 3. PerVisit comes from
            // BossStands using the unit weight of 200.
            steps.Add(new BossChainStep(4, "moder", "Матерь",
                Seq("Матерь", "Модер", "Мать", "дракон", "Moder", "Dragon"), "Dragon", "defeated_dragon", "boss_moder",
                "TrophyDragonQueen", 7500f, true, "bonemass", "Mountain",
                new BossChainAltar("Dragonqueen", "Altar/offeraltar_dragon", 0, true, "dragoneggcup", 12f),
                new BossChainSummon("DragonEgg", 0, 3, Seq("pickable:Pickable_DragonEgg"), 200f),
                new BossChainUnlock("DragonTear", "army_goblin", "piece_artisanstation"),
                new BossChainPrep(3, Seq("WolfMeatSkewer", "Sausages", "BlackSoup", "WolfJerky"),
                    Seq("MeadHealthMedium", "MeadStaminaMinor"), Seq("MeadFrostResist"), Seq("frost", "pierce", "slash"),
                    Seq("dragon_coldbreath", "dragon_spit_shotgun"),
                    minGearTier: 2,
                    modifiers: Seq("fire=Weak", "frost=Immune", "spirit=Immune"),
                    attacks: Seq("dragon_bite=pierce:120@30", "dragon_claw_left=slash:110@30",
                        "dragon_claw_right=slash:110@30", "dragon_spit_shotgun=pierce:30,frost:200@8",
                        "dragon_coldbreath=frost:200@8"))));

            // StandCount 5 takes precedence over Units 3, so Summon.Count is 5 and PerVisit is
            // worked out from stands.
            steps.Add(new BossChainStep(5, "yagluth", "Яглут",
                Seq("Яглут", "Yagluth", "GoblinKing"), "GoblinKing", "defeated_goblinking", "boss_goblinking",
                "TrophyGoblinKing", 10000f, false, "moder", "Plains",
                new BossChainAltar("GoblinKing", "offeraltar_goblinking", 3, true, "goblinking_totemholder", 12f),
                new BossChainSummon("GoblinTotem", 3, 5, Seq("pickable:goblin_totempole", "creature_drop:GoblinBrute"), 1f),
                new BossChainUnlock("YagluthDrop", "army_gjall", "piece_wisplure"),
                new BossChainPrep(3, Seq("WolfMeatSkewer", "Sausages", "BlackSoup", "BloodPudding"),
                    Seq("MeadHealthMedium", "MeadStaminaMedium"), Seq("BarleyWine"), Seq("fire", "lightning"),
                    Seq("GoblinKing_Nova", "GoblinKing_Meteors", "GoblinKing_Beam"),
                    minGearTier: 2,
                    modifiers: Seq("pierce=VeryResistant", "fire=Resistant", "poison=Immune"),
                    attacks: Seq("GoblinKing_Beam=fire:40,lightning:20@15", "GoblinKing_Nova=fire:65,lightning:65@20"))));

            steps.Add(new BossChainStep(6, "queen", "Королева",
                Seq("Королева", "Королева-матка", "Queen", "SeekerQueen"), "SeekerQueen", "defeated_queen", "boss_queen",
                "TrophySeekerQueen", 12500f, false, "yagluth", "Mistlands",
                new BossChainAltar("Mistlands_DvergrBossEntrance1", "room:dvergr_new_bossroom_ENTRANCE02/altar/offeraltar_queen", 3, false, "", 12f),
                new BossChainSummon("TrophySeekerBrute", 3, 0, Seq("creature_drop:SeekerBrute", "destructible:prop_itemstand_TrophySeekerBrute"), 0f),
                new BossChainUnlock("QueenDrop", "army_charred", "artisan_ext1"),
                new BossChainPrep(4, Seq("SeekerAspic", "Salad", "BloodPudding", "WolfMeatSkewer"),
                    Seq("MeadHealthMedium", "MeadStaminaMedium"), Seq("MeadPoisonResist"),
                    Seq("blunt", "slash", "pierce", "poison"),
                    Seq("SeekerQueen_PierceAOE", "SeekerQueen_Call", "SeekerQueen_Teleport", "SeekerQueen_Spit"),
                    minGearTier: 3,
                    modifiers: Seq("pierce=Resistant", "spirit=Immune"),
                    attacks: Seq("SeekerQueen_Teleport=slash:80@60", "SeekerQueen_Rush=slash:100@25",
                        "SeekerQueen_Bite=pierce:140,poison:100@10", "SeekerQueen_Call=slash:80@60",
                        "SeekerQueen_Spit=blunt:40,poison:40@20", "SeekerQueen_Slap=slash:130@4",
                        "SeekerQueen_PierceAOE=pierce:150@4"))));

            // The last step. Next("fader") returns null, and its Unlock has an empty Army.
            steps.Add(new BossChainStep(7, "fader", "Прародитель",
                Seq("Прародитель", "Фейдер", "Fader"), "Fader", "defeated_fader", "boss_fader",
                "TrophyFader", 25000f, false, "queen", "AshLands",
                new BossChainAltar("FaderLocation", "offeraltar_fader", 3, true, "fader_bellholder", 25.014f),
                new BossChainSummon("Bell", 3, 3, Seq("recipe:Recipe_Bell"), 0.5f),
                new BossChainUnlock("FaderDrop", "", "piece_EternalPyre"),
                new BossChainPrep(5, Seq("FierySvinstew", "ScorchingMedley", "SpicyMarmalade"),
                    Seq("MeadHealthMajor", "MeadStaminaLingering"), Seq("BarleyWine"), Seq("fire", "pierce", "spirit"),
                    Seq("Fader_WallOfFire", "Fader_Meteors", "Fader_Fissure", "Fader_Flamebreath"),
                    minGearTier: 4,
                    modifiers: Seq("pierce=Resistant", "fire=Immune", "spirit=Immune"),
                    attacks: Seq("Fader_Fissure=pierce:120@30", "Fader_Bite=pierce:210@3",
                        "Fader_Claw_Left=pierce:200@3", "Fader_Claw_Right=pierce:200@3",
                        "Fader_Spin=pierce:140@20", "Fader_Flamebreath=fire:60,spirit:60@25",
                        "Fader_WallOfFire=pierce:120@60", "Fader_Fissure_Intense=pierce:120@20"))));

            // The steps are exposed through a read-only wrapper.
            return steps.AsReadOnly();
        }

        /// <summary>
        /// Built once during type initialization; every read returns the same list.
        /// </summary>
        public static IReadOnlyList<BossChainStep> Steps { get; } = Build();
    }

    public sealed class WorldFacts
    {
        /// <summary>
        /// These are public, mutable fields and can be replaced or set to null. Every query method
        /// below checks its field for null first. All keys compare case-insensitively.
        /// </summary>
        public HashSet<string> DefeatedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Inventory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Worn or wielded items, tracked apart from Inventory.
        /// </summary>
        public HashSet<string> Equipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> KnownRecipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> KnownAltars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ExploredBiomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Stations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> AltarMeters = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public int StationLevel(string station)
        {
            int level;
            // A missing station, or a stored level of zero or below, reads as 0.
            return station != null && Stations != null && Stations.TryGetValue(station, out level) && level > 0 ? level : 0;
        }

        public int Have(string item)
        {
            int count;
            // Counts of zero or below read as 0, so a stale negative entry never counts as owned.
            return item != null && Inventory != null && Inventory.TryGetValue(item, out count) && count > 0 ? count : 0;
        }

        /// <summary>
        /// An item counts as held when it is in the inventory with a positive count, or when it is
        /// equipped.
        /// </summary>
        public bool Holds(string item) => Have(item) > 0 || (item != null && Equipped != null && Equipped.Contains(item));

        public bool Defeated(string key)
        {
            return key != null && DefeatedKeys != null && DefeatedKeys.Contains(key);
        }

        public bool Knows(string recipeItem)
        {
            return recipeItem != null && KnownRecipes != null && KnownRecipes.Contains(recipeItem);
        }

        /// <summary>True when the altar's location or the boss itself is known.</summary>
        public bool KnowsAltar(BossChainStep boss)
        {
            // Either the altar's Location or the boss Id marks the altar as known. The boss and
            // its Altar must be non-null.
            return KnownAltars != null && (KnownAltars.Contains(boss.Altar.Location) || KnownAltars.Contains(boss.Id));
        }

        public bool Explored(string biome)
        {
            return biome != null && ExploredBiomes != null && ExploredBiomes.Contains(biome);
        }

        /// <summary>NaN means no altar distance is known.</summary>
        public float AltarDistance(BossChainStep boss)
        {
            float distance;
            // Keyed by the boss Id, not by Altar.Location as KnowsAltar also allows. The NaN
            // result makes BossChainCamp.Far return false.
            return boss != null && AltarMeters != null && AltarMeters.TryGetValue(boss.Id, out distance)
                ? distance : float.NaN;
        }
    }
}
