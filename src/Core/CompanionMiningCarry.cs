using System;
using System.Collections.Generic;
using System.Globalization;
namespace Altarex.Valheim.LivingCompanion.Core;
public static class MiningPickaxeLadder
{
    public readonly struct Rung
    {
        public readonly string Prefab, Token, Ru, En;
        public readonly int Tier;
        public Rung(string prefab, int tier, string token, string ru, string en)
        {
            Prefab = prefab;
            Tier = tier;
            Token = token;
            Ru = ru;
            En = en;
        }
    }

    // Ascending by tier.
    public static readonly Rung[] Rungs =
    {
        new("PickaxeAntler",
            0, "$item_pickaxe_antler", "Кирка из оленьего рога", "Antler pickaxe"),
        new("PickaxeBronze",
            1, "$item_pickaxe_bronze", "Бронзовая кирка", "Bronze pickaxe"),
        new("PickaxeIron",
            2, "$item_pickaxe_iron", "Железная кирка", "Iron pickaxe"),
        new("PickaxeBlackMetal",
            3, "$item_pickaxe_blackmetal", "Кирка из черного металла", "Black metal pickaxe"),
    };

    // Lowest rung whose tier can break the target.
    public static bool TryLowest(int tier, out Rung rung)
    {
        // Relies on Rungs being ascending. Example: tier 2 gives the iron pickaxe. A negative
        // tier, or a tier above 3, gives false.
        rung = default;
        if (tier < 0) return false;
        foreach (var r in Rungs)
            if (r.Tier >= tier) { rung = r; return true; }
        return false;
    }

    /// <summary>
    /// -1 for a prefab not on the ladder. The match is ordinal and case-sensitive.
    /// </summary>
    public static int TierOf(string prefab)
    {
        foreach (var r in Rungs)
            if (string.Equals(r.Prefab, prefab, StringComparison.Ordinal)) return r.Tier;
        return -1;
    }

    // ` подойдёт «{0}» или лучше` — localize gives the game name; the English
    // name is the fallback when it has none.
    public static bool TrySuggestion(int tier, Func<Rung, string?> localize, out MiningLine line)
    {
        line = default;
        if (localize is null || !TryLowest(tier, out var rung)) return false;
        // A null from localize falls back to the English name.
        line = new("mining.pickaxe.suggest", localize(rung) ?? rung.En);
        return true;
    }

    // Same wording from the built-in name tables.
    public static string Suggestion(int tier, bool english)
        => TrySuggestion(tier, r => english ? r.En : r.Ru, out var line) ? MiningTexts.Render(in line, english) : "";
}
public readonly struct MiningLine
{
    public readonly string Key;
    public readonly object[] Args;
    public MiningLine(string key, params object[] args)
    {
        // A null key becomes "" so IsEmpty holds, and null args become an empty array.
        Key = key ?? "";
        Args = args ?? Array.Empty<object>();
    }
    public bool IsEmpty => Key.Length == 0;
}
public static class MiningYieldRules
{
    // Expected units one blow of `stone` yields: one-of-each tables give one
    // stack per entry, weighted tables give the entry's share of the drops.
    // `firstEntry` answers when no entry has weight. NaN on an invalid
    // description, so it downgrades to "no estimate".
    public static double ExpectedUnits(int dropMin, int dropMax, double chance,
        bool oneOfEach, int entryCount, double itemWeight, double totalWeight,
        bool firstEntry, int stackMin, int stackMax)
    {
        // Any invalid input returns NaN, never an exception.
        if (dropMin < 0 || dropMax < dropMin || stackMin < 0 || stackMax < stackMin ||
            entryCount < 1 || double.IsNaN(chance) || double.IsInfinity(chance) ||
            double.IsNaN(itemWeight) || double.IsInfinity(itemWeight) ||
            double.IsNaN(totalWeight) || double.IsInfinity(totalWeight)) return double.NaN;
        // An out-of-range chance is clamped to 0..1, not rejected.
        double c = Math.Max(0.0, Math.Min(1.0, chance));
        // The expected stack is the midpoint, never below 1.
        double drop = Math.Max(1, (stackMin + stackMax) / 2.0);
        // Each entry needs at least one drop, so a table with fewer drops than entries has no
        // estimate. Example: chance 0.5 with stacks 2..4 gives 0.5 * 3 = 1.5.
        if (oneOfEach) return dropMin < entryCount ? double.NaN : c * drop;
        // With no total weight, only the first entry gets the drops. Example: drops 1..3, weight 2
        // of 4, stacks 1..2, chance 1 gives 1 * 2 * 0.5 * 1.5 = 1.5.
        double share = totalWeight <= 0.0
            ? (firstEntry ? 1.0 : 0.0)
            : (itemWeight <= 0.0 ? 0.0 : Math.Min(1.0, itemWeight / totalWeight));
        return c * (dropMin + dropMax) / 2.0 * share * drop;
    }

    // Source count to state for `units`; -1 when the per-source yield is
    // unknown, so there is no honest source count to give.
    public static int SourcesFor(int units, double perSource)
    {
        if (units <= 0) return 0;
        if (double.IsNaN(perSource) || double.IsInfinity(perSource) || perSource <= 0.0) return -1;
        // The epsilon stops float noise from adding a whole source. Example: 10 units at 3 per
        // source gives 4. The result is capped at 100000.
        double n = Math.Ceiling(units / perSource - 1e-9);
        return n > 100000 ? 100000 : (int)n;
    }

    // Hits needed to break one `stone`.
    public static int StrikesPerStone(float stoneHealth, float strikeDamage)
    {
        // Zero means there is nothing to break. -1 means the strike does no damage, so the stone
        // never breaks.
        if (float.IsNaN(stoneHealth) || float.IsInfinity(stoneHealth) || stoneHealth <= 0f) return 0;
        if (float.IsNaN(strikeDamage) || float.IsInfinity(strikeDamage) || strikeDamage <= 0f) return -1;
        // Example: health 100 at 30 damage gives 4 strikes. Max(1) keeps a tiny health at one
        // strike.
        double n = Math.Ceiling(stoneHealth / (double)strikeDamage - 1e-6);
        return n > 100000 ? 100000 : Math.Max(1, (int)n);
    }
}
/// <summary>
/// Ring buffer of the last 8 mined spots. A ninth note overwrites the oldest.
/// </summary>
public sealed class MinedSpotBook
{
    public const int Capacity = 8;
    public const float KeepSeconds = 180f;
    public const float ReachMetres = 14f;
    public const float UphillToleranceMetres = 1f;
    public const float DownhillMaximumMetres = 20f;
    private readonly float[] x = new float[Capacity], y = new float[Capacity], z = new float[Capacity], at = new float[Capacity];
    private int count, next;
    private long task;
    public int Count => count;
    /// <summary>
    /// A different task id wipes the book, so spots never carry over between tasks.
    /// </summary>
    public void Bind(long currentTask) { if (currentTask != task) { task = currentTask; Clear(); } }
    public void Clear() { count = 0; next = 0; }
    public bool Note(float px, float py, float pz, float now)
    {
        if (!Finite(px) || !Finite(py) || !Finite(pz) || !Finite(now)) return false;
        x[next] = px; y[next] = py; z[next] = pz; at[next] = now; next = (next + 1) % Capacity;
        if (count < Capacity) count++;
        return true;
    }
    public bool Allows(float dx, float dy, float dz, float now)
    {
        if (!Finite(dx) || !Finite(dy) || !Finite(dz) || !Finite(now)) return false;
        for (int i = 0; i < count; i++)
        {
            // A time earlier than the note (a clock reset) or older than 180 s is ignored.
            float age = now - at[i]; if (age < 0f || age > KeepSeconds) continue;
            // The target may sit at most 1 m above a spot and at most 20 m below it.
            if (dy > y[i] + UphillToleranceMetres || dy < y[i] - DownhillMaximumMetres) continue;
            float rx = dx - x[i], rz = dz - z[i]; if (rx * rx + rz * rz <= ReachMetres * ReachMetres) return true;
        }
        return false;
    }
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}
public static class DepositResumeRules
{
    // How much nearer a started shard is ranked.
    public const float StartedNearer = 0.3f;
    // Score boost keeping a started shard ahead of an equally wealthy fresh one.
    public const float StartedScoreGain = 0.5f;

    // Fraction of valid fractions at or below zero.
    public static float GoneFraction(IReadOnlyList<float> fractions)
    {
        // NaN entries count toward the total but never as gone. Example: [0, 0.5, NaN, -1] gives
        // 2/4 = 0.5.
        if (fractions is null || fractions.Count == 0) return 0f;
        int gone = 0;
        for (int i = 0; i < fractions.Count; i++)
            if (!float.IsNaN(fractions[i]) && fractions[i] <= 0f) gone++;
        return (float)gone / fractions.Count;
    }

    public static bool Started(float goneFraction)
        => !float.IsNaN(goneFraction) && goneFraction > 0f && goneFraction < 1f;

    // Ranking key for a landblock sampled `key` metres away: a started,
    // not-yet-mined-out shard is scaled twice by (1 - StartedNearer).
    // Untouched or spent (gone >= 1) shards sort exactly as before.
    public static float Rank(float key, float goneFraction)
    {
        if (float.IsNaN(key) || float.IsInfinity(key) || !Started(goneFraction)) return key;
        // Scaling a negative key up moves it lower, the same way shrinking a positive key does.
        if (key < 0f) return key * 1.5f;
        float multiplier = 1f - StartedNearer;
        // Example: key 10 with gone 0.5 gives 10 * 0.7 * 0.7 = 4.9.
        return key * multiplier * multiplier;
    }
}
// Decides how much ore the carrier can take right now and what to say about it.
public static class OreCarryRules
{
    public const int MaximumUnits = 100000;

    // Whole units that fit under the limit right now. A zero-weight item reads
    // as the safety cap; an invalid load or a non-positive limit yields 0.
    public static int UnitsThatFit(float weightNow, float weightLimit, float unitWeight)
    {
        if (float.IsNaN(weightNow) || float.IsInfinity(weightNow) || weightNow < 0f ||
            float.IsNaN(weightLimit) || float.IsInfinity(weightLimit) || weightLimit <= 0f ||
            float.IsNaN(unitWeight) || float.IsInfinity(unitWeight) || unitWeight < 0f) return 0;
        if (unitWeight == 0f) return MaximumUnits;
        double room = weightLimit - weightNow;
        if (room <= 0d) return 0;
        // Example: limit 300, load 250, 3 kg each gives floor(16.67) = 16. The epsilon keeps an
        // exact fit from losing a unit. The result is capped at MaximumUnits.
        double n = Math.Floor(room / unitWeight + 1e-9);
        return n > MaximumUnits ? MaximumUnits : (int)n;
    }

    public static OreCarryFit Fit(int ordered, int fits, bool known)
    {
        if (!known || ordered <= 0) return OreCarryFit.Unknown;
        // Nothing only when at least one unit was ordered and none fits.
        if (fits < ordered) return fits <= 0 ? OreCarryFit.Nothing : OreCarryFit.Partial;
        return OreCarryFit.Whole;
    }

    // Round trips to mine and store `remaining` at `perTrip` a trip; -1 when a
    // trip carries nothing, so a hopeless target never divides by zero.
    public static int Trips(int remaining, int perTrip)
    {
        if (remaining <= 0) return 0;
        if (perTrip <= 0) return -1;
        // Ceiling division done in long, so remaining + perTrip - 1 can't overflow. Example: 25 at
        // 10 per trip gives 3.
        return (int)Math.Min((long)MaximumUnits, ((long)remaining + perTrip - 1) / perTrip);
    }

    // The accept-time weight note as a renderable script; empty when there is
    // nothing honest to say (whole batch fits, or the load is unknown), so the
    // caller can test for the empty state before rendering.
    public static System.Collections.Generic.List<MiningLine> AcceptLines(
        int ordered, float weightNow, float weightLimit, float unitWeight, string itemName, string goalPhrase)
    {
        // Stricter than UnitsThatFit: a zero-weight item counts as unknown here, so it gets no
        // note.
        bool known = !float.IsNaN(weightNow) && !float.IsInfinity(weightNow) && weightNow >= 0f &&
            !float.IsNaN(weightLimit) && !float.IsInfinity(weightLimit) && weightLimit > 0f &&
            !float.IsNaN(unitWeight) && !float.IsInfinity(unitWeight) && unitWeight > 0f;
        var fit = known ? UnitsThatFit(weightNow, weightLimit, unitWeight) : 0;
        var outcome = Fit(ordered, fit, known);
        var script = new System.Collections.Generic.List<MiningLine>(2);
        if (outcome == OreCarryFit.Whole || outcome == OreCarryFit.Unknown) return script;
        // Unit weight is shown with one optional decimal (2.5). Free weight is rounded to whole
        // kilograms and never shown negative.
        string unit = unitWeight.ToString("0.#", CultureInfo.InvariantCulture);
        string free = Math.Max(0f, weightLimit - weightNow).ToString("0", CultureInfo.InvariantCulture);
        if (outcome == OreCarryFit.Partial)
            script.Add(new("mining.carry.partial", fit, ordered, itemName ?? "", unit, free));
        else
            script.Add(new("mining.carry.nothing", itemName ?? "", unit, free));
        if (!string.IsNullOrEmpty(goalPhrase)) script.Add(new("mining.carry.goal", goalPhrase));
        return script;
    }

    // The accept note rendered in one language; empty when there is nothing
    // honest to say, so the caller can gate on it.
    public static string AcceptNote(int ordered, float weightNow, float weightLimit, float unitWeight,
        string itemName, string item, bool english)
    {
        var phrase = GoalPhraseKey(item);
        // The goal hint exists only for copper and scrap iron, and only for a positive order.
        string goal = phrase.Length > 0 && ordered > 0 ? MiningTexts.Render(new(phrase, ordered), english) : "";
        var script = AcceptLines(ordered, weightNow, weightLimit, unitWeight, itemName, goal);
        var sb = new System.Text.StringBuilder();
        foreach (var line in script) sb.Append(MiningTexts.Render(in line, english));
        return sb.ToString();
    }

    public static string GoalPhraseKey(string item)
        => item == "CopperOre" ? "mining.goal.copper" : item == "IronScrap" ? "mining.goal.iron" : "";

    // The goal told as a whole phrase ("mine 8 copper and deliver it to the
    // chest") in both languages.
    public static bool GoalPhrases(string item, int amount, out string ru, out string en)
    {
        var key = GoalPhraseKey(item);
        if (key.Length == 0 || amount <= 0) { ru = ""; en = ""; return false; }
        ru = MiningTexts.Render(new(key, amount), false);
        en = MiningTexts.Render(new(key, amount), true);
        return true;
    }
}
// Where a requested ore is placed, for the refusal's search hint.
public static class MiningPlacement
{
    public readonly struct Row
    {
        public readonly string Item, Source, TextKey;
        public readonly float AltitudeMin, AltitudeMax;
        public Row(string item, string source, float altitudeMin, float altitudeMax, string textKey)
        {
            Item = item;
            Source = source;
            AltitudeMin = altitudeMin;
            AltitudeMax = altitudeMax;
            TextKey = textKey;
        }
    }
    // Surtling cores have no altitude range.
    public static readonly Row[] Rows =
    {
        new("TinOre", "MineRock_Tin", -0.6f, 1.5f, "mining.hint.tin"),
        new("CopperOre", "rock4_copper", 4f, 1000f, "mining.hint.copper"),
        new("SurtlingCore", "Pickable_SurtlingCoreStand", float.NaN, float.NaN, "mining.hint.surtling"),
    };
    /// <summary>
    /// First row with an ordinal match on the item name. Unknown items give false.
    /// </summary>
    public static bool TryGet(string item, out Row row)
    {
        foreach (var r in Rows)
            if (string.Equals(r.Item, item, StringComparison.Ordinal)) { row = r; return true; }
        row = default;
        return false;
    }
    // `; <hint>` in the chosen language, empty for every other item.
    public static string SearchHint(string item, bool english)
        => TryGet(item, out var row) ? "; " + MiningTexts.Pick(row.TextKey, english) : "";

    // A row lies at the water line when its range brackets zero and tops out
    // within two metres.
    public static bool AtWaterline(in Row row)
        => !float.IsNaN(row.AltitudeMin) && row.AltitudeMin <= 0f && row.AltitudeMax >= 0f && row.AltitudeMax <= 2f;
}
// Every line the mining family says, keyed, in Russian and English.
public static class MiningTexts
{
    public readonly struct Entry
    {
        public readonly string Key, Ru, En;
        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    public const string PickaxeSuggestion = "mining.pickaxe.suggest";
    public const string CarryPartial = "mining.carry.partial";
    public const string CarryNothing = "mining.carry.nothing";
    public const string CarryGoalHint = "mining.carry.goal";
    public const string GoalCopper = "mining.goal.copper";
    public const string GoalIron = "mining.goal.iron";
    public const string HintTin = "mining.hint.tin";
    public const string HintCopper = "mining.hint.copper";
    public const string HintSurtling = "mining.hint.surtling";
    public static readonly Entry[] All =
    {
        // `{0}` is the pickaxe's name.
        new(PickaxeSuggestion,
            "; подойдёт «{0}» или лучше",
            "; the {0} or a better one will do"),
        new(CarryPartial,
            " По весу сейчас унесу только {0} из {1} ({2}: {3} кг за штуку, свободно {4} кг); остальное — после разгрузки.",
            " By weight I can carry only {0} of {1} right now ({2}: {3} kg each, {4} kg free); the rest after unloading."),
        new(CarryNothing,
            " По весу сейчас не унесу ни одной ({0}: {1} кг за штуку, свободно {2} кг); сначала нужна разгрузка.",
            " By weight I cannot carry a single one right now ({0}: {1} kg each, {2} kg free); I need to unload first."),
        new(CarryGoalHint,
            " Для большого количества скажи «{0}» — буду носить в сундук рейсами.",
            " For a large amount say \"{0}\" and I will carry it to the chest in trips."),
        new(GoalCopper,
            "накопай {0} меди и сложи в сундук",
            "mine {0} copper and deliver it to the chest"),
        new(GoalIron,
            "накопай {0} металлолома и сложи в сундук",
            "mine {0} scrap iron and deliver it to the chest"),
        new(HintTin,
            "олово лежит у самой воды: ищи на берегах рек и моря в Чёрном лесу",
            "tin lies right at the water: look along the river and sea shores of the Black Forest"),
        new(HintCopper,
            "медь — крупные валуны на склонах холмов Чёрного леса, не у воды",
            "copper is in large boulders on the hillsides of the Black Forest, away from the water"),
        new(HintSurtling,
            "ядра суртлингов стоят на подставках в погребальных камерах склепов Чёрного леса: это поход в подземелье",
            "surtling cores stand on pedestals in the burial chambers of the Black Forest crypts: that is a dungeon trip"),
    };

    public static string Render(in MiningLine line, bool english)
    {
        string fmt = Pick(line.Key, english);
        // An unknown key renders as "" without formatting. Args must cover every placeholder of
        // both languages, or string.Format throws.
        return fmt.Length > 0 ? string.Format(CultureInfo.InvariantCulture, fmt, line.Args) : "";
    }

    public static string Pick(string key, bool english)
    {
        foreach (var e in All)
            if (string.Equals(e.Key, key, StringComparison.Ordinal)) return english ? e.En : e.Ru;
        return "";
    }

    public static bool TryGet(string key, out Entry entry)
    {
        foreach (var e in All)
            if (string.Equals(e.Key, key, StringComparison.Ordinal)) { entry = e; return true; }
        entry = default;
        return false;
    }
}
