namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One animal as read from the world, small enough to cross into the core
/// and decide on.
/// </summary>
public readonly struct AnimalReading
{
    public long Id { get; }
    public string Prefab { get; }
    public float X { get; }
    public float Z { get; }
    public bool Tamed { get; }
    public bool Hungry { get; }
    public bool Alerted { get; }
    public bool Dead { get; }

    /// <summary>For a wild animal: calming time left. For a tame one: food left before it grows hungry again.</summary>
    public float Remaining { get; }
    /// <summary>The duration of one calming meal or of one feeding.</summary>
    public float Full { get; }
    /// <summary>Animal clock of the last feeding.</summary>
    public long LastFeeding { get; }
    public int Level { get; }
    public bool Saddled { get; }
    public bool Ridden { get; }
    public bool Follows { get; }
    public bool Pregnant { get; }

    public AnimalReading(
        long id, string prefab, float x, float z, bool tamed, bool hungry,
        bool alerted = false, bool dead = false, float remaining = 1800f, float full = 1800f,
        long lastFeeding = 0, int level = 1, bool saddled = false, bool ridden = false, bool follows = false, bool pregnant = false)
    {
        // Prefab is cleaned on entry, so lookups by Prefab use the cleaned name.
        Id = id; Prefab = HusbandryCatalog.Clean(prefab); X = x; Z = z;
        Tamed = tamed; Hungry = hungry; Alerted = alerted; Dead = dead;
        Remaining = remaining; Full = full; LastFeeding = lastFeeding;
        Level = level; Saddled = saddled; Ridden = ridden; Follows = follows; Pregnant = pregnant;
    }

    /// <summary>
    /// False for a prefab the catalogue does not know.
    /// </summary>
    public bool Young => HusbandryCatalog.OfAnimal(Prefab, out bool y) is not null && y;
    /// <summary>
    /// Always false for a tame animal.
    /// </summary>
    public bool BeingTamed => !Tamed && HuntTaming.InProgress(Remaining, Full, LastFeeding);
}

/// <summary>Taming arithmetic: calming progress, feedings left, where to stand and whether an animal can be tamed.</summary>
public static class TamingRules
{
    /// <summary>Extra stand-off on top of the species' own reach, so one step back is enough.</summary>
    public const float StandOffMargin = 3f;
    public const float MaximumStandOff = 40f;
    /// <summary>How close a walker gets to his point and still counts as arrived.</summary>
    public const float ArriveTolerance = 1.2f;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Calming progress, 0..100, the way the status line shows it. Clamped both ways,
    /// an absent or nonsense reading reads as no progress instead of a lie.
    /// </summary>
    public static int Tameness(float remaining, float full)
    {
        if (!Finite(remaining) || !Finite(full) || full <= 0f) return 0;
        float left = remaining / full;
        if (left < 0f) left = 0f; else if (left > 1f) left = 1f;
        // Example: remaining 450 of full 1800 leaves 0.25, which reads as 75. Truncation means 100
        // only when nothing remains.
        return (int)((1f - left) * 100f);
    }

    public static TamingStatus Status(bool tamed, bool alerted, bool hungry)
    {
        // Fright wins over hunger, and hunger wins over tamed, so a hungry tame animal shows
        // Hungry.
        if (alerted) return TamingStatus.Frightened;
        if (hungry) return TamingStatus.Hungry;
        return tamed ? TamingStatus.Tamed : TamingStatus.Calm;
    }

    /// <summary>Seconds of calming left, counting the doubled meat bonus.</summary>
    public static float CalmSecondsLeft(float remaining, bool boost)
    {
        if (!Finite(remaining) || remaining <= 0f) return 0f;
        return boost ? remaining / 2f : remaining;
    }

    /// <summary>
    /// Feedings still needed to finish calming, between 1 and 50 while calming lasts.
    /// Zero once it is calm.
    /// </summary>
    public static int FeedingsLeft(float remaining, float fedSeconds, bool boost)
    {
        float left = CalmSecondsLeft(remaining, boost);
        if (left <= 0f) return 0;
        // An unknown meal duration still asks for one feeding while calming lasts.
        if (!Finite(fedSeconds) || fedSeconds <= 0f) return 1;
        // The 1e-6 keeps float error from adding a feeding: 3600/1800 read as 2.0000001 would
        // otherwise ceil to 3. Example: remaining 1800 with boost leaves 900, and with 300 s per
        // meal that is 3 feedings.
        double whole = Math.Ceiling(left / fedSeconds - 1e-6);
        return (int)Math.Max(1, Math.Min(50, whole));
    }

    /// <summary>
    /// Where the dish is dropped and the walker stops: the larger of the species'
    /// view and alert range plus a margin, kept between 8 and 40 metres.
    /// </summary>
    public static float StandOff(HusbandrySpecies? species)
    {
        if (species is null) return 20f;
        // Defaults are 20 for view and 6 for alert when a reading is not finite. Example: view 30
        // and alert 10 give 33. View 50 is capped at 40, and view 2 with alert 1 rises to 8.
        float reach = Math.Max(Finite(species.ViewRange) ? species.ViewRange : 20f,
                               Finite(species.AlertRange) ? species.AlertRange : 6f) + StandOffMargin;
        return Math.Max(8f, Math.Min(MaximumStandOff, reach));
    }

    /// <summary>
    /// Stand distance for a drop: the consume search range, at most 20 metres, plus
    /// the margin less one metre, and never under 1.5 metres.
    /// </summary>
    public static float DropStand(float consumeSearchRange)
    {
        // Example: range 3 gives 5, range 50 is capped to 20 and gives 22, and an unusable range
        // falls back to 5 and gives 7.
        float pack = Finite(consumeSearchRange) && consumeSearchRange > 0.5f ? Math.Min(consumeSearchRange, 20f) : 5f;
        return Math.Max(1.5f, pack + StandOffMargin - 1f);
    }

    /// <summary>True when the dish would materialise within the pack's own reach of whoever is carrying it.</summary>
    public static bool DropLandsInReach(float standDistance, float consumeSearchRange)
    {
        if (!Finite(standDistance) || standDistance < 0f) return false;
        float pack = Finite(consumeSearchRange) && consumeSearchRange > 0.5f ? consumeSearchRange : 5f;
        // Unlike DropStand, the range is not capped at 20 here. Example: range 3 gives stand 5,
        // and |5 - 3| = 2 <= 2.5, so it is in reach.
        return Math.Abs(standDistance - StandOffMargin) <= pack - 0.5f;
    }

    /// <summary>The spot stand-off metres from the animal on the line the walker approaches from.</summary>
    public static void PointFrom(float animalX, float animalZ, float fromX, float fromZ, float distance,
        out float x, out float z)
    {
        float dx = fromX - animalX;
        float dz = fromZ - animalZ;
        float len = (float)Math.Sqrt(dx * dx + dz * dz);
        // The direction is undefined when the walker stands on the animal, so +X is used.
        if (!Finite(len) || len < 0.01f)
        {
            dx = 1f; dz = 0f; len = 1f; // the walker is on top of it already
        }

        x = animalX + dx / len * distance;
        z = animalZ + dz / len * distance;
    }

    public static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx;
        float dz = az - bz;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // A non-finite distance reads as farthest, so range checks treat it as out of reach.
        return Finite(d) ? d : float.MaxValue;
    }

    public enum TameVerdict : byte { Ok, NotTameable, AlreadyTamed, Young, Dead, NeedsPen, NoFood }

    public static TameVerdict CanTame(HusbandrySpecies? species, in AnimalReading animal, bool penned, bool foodAvailable)
    {
        // The order of checks picks the reported reason: dead before young before already tamed,
        // and pen before food.
        if (species is null) return TameVerdict.NotTameable;
        if (animal.Dead) return TameVerdict.Dead;
        if (animal.Young) return TameVerdict.Young;
        if (animal.Tamed) return TameVerdict.AlreadyTamed;
        if (species.NeedsPen && !penned) return TameVerdict.NeedsPen;
        if (!foodAvailable) return TameVerdict.NoFood;
        return TameVerdict.Ok;
    }
}

/// <summary>Pen shape read from the world: how many of a fixed fan of rays hit something within human reach.</summary>
public static class PenRules
{
    public const int RayCount = 12;
    /// <summary>The farthest hit that still counts as a wall.</summary>
    public const float MaximumRadius = 14f;
    /// <summary>A rayhit this close is the rim's own body or feet, not a fence.</summary>
    public const float MinimumRadius = 0.6f;

    /// <summary>
    /// The rim casts <see cref="RayCount"/> even-angle rays up to <see cref="MaximumRadius"/>
    /// and hands over the hit distances, 0 for open ground. Enclosed means every ray
    /// stopped at a wall. A list of the wrong length counts as all gaps.
    /// </summary>
    public static bool Enclosed(IReadOnlyList<float>? hits, out int gaps)
    {
        // Set before the length check so a rejected list reports every ray as a gap.
        gaps = RayCount;
        if (hits is null || hits.Count != RayCount) return false;
        gaps = 0;
        for (int i = 0; i < hits.Count; i++)
        {
            float r = hits[i];
            // Open ground is reported as 0, which is under MinimumRadius, so it counts as a gap.
            if (float.IsNaN(r) || float.IsInfinity(r) || r < MinimumRadius || r > MaximumRadius) gaps++;
        }

        return gaps == 0;
    }
}

/// <summary>Preference order of food for one kind, filled in from what is actually on the player.</summary>
public readonly struct FoodPick
{
    public string Prefab { get; }
    public bool InPack { get; }
    public bool InChest { get; }

    public FoodPick(string prefab, bool inPack, bool inChest)
    {
        Prefab = prefab ?? ""; InPack = inPack; InChest = inChest;
    }

    public bool Found => !string.IsNullOrEmpty(Prefab);
}

public static class FoodRules
{
    private static int Units(IReadOnlyDictionary<string, int>? stock, string prefab)
        => stock is not null && stock.TryGetValue(prefab, out int n) && n > 0 ? n : 0;

    /// <summary>
    /// Best food the kind will eat: first anything carried, then anything in a chest
    /// that may be opened. Matching is exact on the prefab name.
    /// </summary>
    public static FoodPick Choose(HusbandrySpecies? species, IReadOnlyDictionary<string, int>? pack, IReadOnlyDictionary<string, int>? chests)
    {
        if (species is null) return default;
        foreach (string prefab in species.Preference)
            if (Units(pack, prefab) > 0) return new FoodPick(prefab, true, Units(chests, prefab) > 0);
        foreach (string prefab in species.Preference)
            if (Units(chests, prefab) > 0) return new FoodPick(prefab, false, true);
        return default;
    }

    /// <summary>Total food units for a kind, whatever it is made of.</summary>
    public static int UnitsFor(HusbandrySpecies? species, IReadOnlyDictionary<string, int>? stock)
    {
        if (species is null) return 0;
        long total = 0;
        // Sums over Foods, not Preference. The long total cannot overflow and is capped at
        // int.MaxValue.
        foreach (string prefab in species.Foods) total += Units(stock, prefab);
        return (int)Math.Min(int.MaxValue, total);
    }
}

/// <summary>
/// Breeding discipline: each kind is kept under a per pen cap set by the owner,
/// and under the stock maximum where one is given.
/// </summary>
public static class BreedingRules
{
    public const int DefaultCap = 6;
    public const int MinimumCap = 1;
    public const int MaximumCap = 30;

    /// <summary>
    /// Example: 0 becomes 1 and 50 becomes 30.
    /// </summary>
    public static int ClampCap(int cap) => cap < MinimumCap ? MinimumCap : cap > MaximumCap ? MaximumCap : cap;

    /// <summary>Whether a counted pen has room for one more animal of its kind.</summary>
    public static BreedVerdict Verdict(int adults, int young, int ownerCap, int stockMax)
    {
        // Negative counts read as 0, and the long sum cannot overflow.
        long total = (long)Math.Max(0, adults) + Math.Max(0, young);
        // The cap counts young animals too.
        if (total >= ClampCap(ownerCap)) return BreedVerdict.OwnerCap;
        // A stockMax of zero or less means no stock maximum.
        if (stockMax > 0 && total >= stockMax) return BreedVerdict.StockCap;
        return BreedVerdict.Open;
    }

    /// <summary>
    /// StockCap still allows feeding, and only the owner's cap stops it.
    /// </summary>
    public static bool FeedAllowed(BreedVerdict verdict) => verdict != BreedVerdict.OwnerCap;

    /// <summary>How many animals over the cap a counted pen holds; 0 when it has room.</summary>
    public static int Surplus(int adults, int young, int ownerCap)
    {
        // Example: 5 adults and 3 young with cap 6 give 2. A cap of 0 is clamped to 1 first.
        long over = (long)Math.Max(0, adults) + Math.Max(0, young) - ClampCap(ownerCap);
        return over > 0L ? (int)Math.Min(int.MaxValue, over) : 0;
    }
}

/// <summary>What one supervision pass decided about one herd, for the rim to act and the status screen to show.</summary>
public sealed class SpeciesCount
{
    public int Adults, Young, Hungry, Pregnant, Taming, Wild, BestTameness;
    public HusbandrySpecies Species { get; }
    public SpeciesCount(HusbandrySpecies species) => Species = species;
    /// <summary>
    /// Animals being tamed and wild ones are not in the total.
    /// </summary>
    public int Total => Adults + Young;
}

/// <summary>
/// Counts the readings into one line per kind: tame adults and young, hungry and
/// pregnant adults, animals being tamed with the best progress, and wild ones.
/// </summary>
public static class HusbandryCensus
{
    public static List<SpeciesCount> Count(IReadOnlyList<AnimalReading>? animals, string speciesFilter = "*")
    {
        // Indexed by catalogue position, so lines come out in catalogue order and kinds with no
        // readings are left out.
        SpeciesCount?[] totals = new SpeciesCount?[HusbandryCatalog.All.Count];
        if (animals is not null)
            foreach (AnimalReading animal in animals)
            {
                if (animal.Dead) continue;
                HusbandrySpecies? kind = HusbandryCatalog.OfAnimal(animal.Prefab, out bool young);
                if (kind is null) continue;
                if (speciesFilter != "*"
                    && !string.Equals(kind.Prefab, speciesFilter, StringComparison.Ordinal)) continue;
                SpeciesCount total = totals[HusbandryCatalog.IndexOf(kind.Prefab)] ??= new SpeciesCount(kind);
                if (animal.Tamed)
                {
                    // Tame young are not counted as hungry or pregnant.
                    if (young) total.Young++;
                    else
                    {
                        total.Adults++;
                        if (animal.Hungry) total.Hungry++;
                        if (animal.Pregnant) total.Pregnant++;
                    }
                }
                else if (!young && animal.BeingTamed)
                {
                    total.Taming++;
                    total.BestTameness = Math.Max(total.BestTameness, TamingRules.Tameness(animal.Remaining, animal.Full));
                }
                else total.Wild++;
            }

        List<SpeciesCount> result = new List<SpeciesCount>();
        foreach (SpeciesCount? line in totals)
            if (line is not null) result.Add(line);
        return result;
    }
}

/// <summary>
/// One decision of the supervision pass: which animals of a kind get fed, and with what.
/// </summary>
public sealed class FeedLine
{
    public HusbandrySpecies Species { get; }
    public string Food { get; }
    public List<long> Animals { get; } = new List<long>();
    public FeedLine(HusbandrySpecies species, string food) { Species = species; Food = food ?? ""; }
}
