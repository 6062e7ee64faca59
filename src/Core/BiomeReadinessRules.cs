/*
 * Judges readiness to enter cold, misty or burning biomes from collected gear facts, and derives
 * the next preparation step, the items to obtain and the enemies to detour around. Evaluate skips
 * biomes outside Judged and refuses when facts are unknown. For frost and fire it uses Protection
 * to turn worn gear, carried gear and mead time into a cover budget. Missing protection refuses
 * entry, night or low health waits, and pending preparation gives PrepareSelf. AvoidMask reruns
 * Evaluate per judged biome, NextAction yields one step at a time, and NeedItems with MeadsFor
 * list what to fetch.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Результат проверки готовности; сам он ничего не делает.</summary>
public readonly struct BiomeReadiness
{
    public SurvivalBiome Biome { get; }
    public BiomeVerdict Verdict { get; }
    public BiomeLack Lack { get; }
    public BiomePrep Prep { get; }
    public BiomeHazard Hazards { get; }
    /// <summary>
    /// Positive infinity when gear covers the biome, the biome is Mistlands or it is not judged;
    /// zero when facts are unknown.
    /// </summary>
    public double CoverSeconds { get; }
    public double PlannedSeconds { get; }

    public BiomeReadiness(SurvivalBiome biome, BiomeVerdict verdict, BiomeLack lack, BiomePrep prep,
        BiomeHazard hazards, double cover, double planned)
    {
        Biome = biome;
        Verdict = verdict;
        Lack = lack;
        Prep = prep;
        Hazards = hazards;
        CoverSeconds = cover;
        PlannedSeconds = planned;
    }

    /// <summary>
    /// Only Ready and PrepareSelf permit entry; Wait and Refuse both block it.
    /// </summary>
    public bool MayEnter => Verdict == BiomeVerdict.Ready || Verdict == BiomeVerdict.PrepareSelf;
    /// <summary>
    /// Set when cover reached the 240 s minimum but not the plan plus return margin.
    /// </summary>
    public bool ShortTrip => (Lack & (BiomeLack.FrostCoverShort | BiomeLack.FireCoverShort)) != 0;
}

/// <summary>
/// Чистые правила готовности к опасным биомам: бюджет защиты вещью или
/// напитком, следующий шаг подготовки и список недостающих вещей.
/// Ничего не пишет и не говорит.
/// </summary>
public static class BiomeReadinessRules
{
    /// <summary>
    /// Used when the plan is missing, non-finite or not positive.
    /// </summary>
    public const double DefaultPlannedSeconds = 600.0;
    /// <summary>
    /// Added to the plan so drink cover also lasts for the way back.
    /// </summary>
    public const double ReturnMarginSeconds = 120.0;
    /// <summary>
    /// Drink cover below this counts as no protection at all.
    /// </summary>
    public const double MinUsefulSeconds = 240.0;
    /// <summary>Доливка бонуса, чей остаток уже ниже этого.</summary>
    public const double RedrinkSeconds = 30.0;
    /// <summary>
    /// A health fraction under one half turns the verdict into Wait.
    /// </summary>
    public const float MinEnterHealth = 0.5f;
    /// <summary>Выход чуть мимо границы ещё не считается входом в биом.</summary>
    public const float BorderExcursionMeters = 24f;

    /// <summary>
    /// A biome is judged only if all its flags lie inside this mask.
    /// </summary>
    public const SurvivalBiome Judged = SurvivalBiome.Mountain | SurvivalBiome.AshLands
        | SurvivalBiome.DeepNorth | SurvivalBiome.Mistlands;
    public const SurvivalBiome FrostBiomes = SurvivalBiome.Mountain | SurvivalBiome.DeepNorth;

    /// <summary>
    /// FrostMead, WispLight and FireMead are the item names that NeedItems puts on the list.
    /// </summary>
    public const string FrostMead = "MeadFrostResist";
    public const string FrostEffect = "Potion_frostresist";
    public const string WispLight = "Demister";
    public const string WispEffect = "Demister";
    public const string FireMead = "BarleyWine";
    public const string FireEffect = "Potion_barleywine";

    /// <summary>Вещи, защищающие от холода.</summary>
    public static readonly string[] FrostGear =
    {
        "CapeWolf", "CapeLox", "CapeFeather", "CapeAsh",
        "CapeAsksvin", "CapeDeepNorth", "CapeDeepNorthMage",
        "ArmorWolfChest", "ArmorFenringChest",
        "ArmorDeepNorthHeavyChest", "ArmorDeepNorthMageChest", "ArmorDeepNorthMediumChest"
    };

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Accepts only an exact single biome value; combined or unknown flags give None, which
    /// IsJudged rejects.
    /// </summary>
    public static SurvivalBiome FromFlags(int flags)
    {
        switch (flags)
        {
            case (int)SurvivalBiome.Meadows: return SurvivalBiome.Meadows;
            case (int)SurvivalBiome.Swamp: return SurvivalBiome.Swamp;
            case (int)SurvivalBiome.Mountain: return SurvivalBiome.Mountain;
            case (int)SurvivalBiome.BlackForest: return SurvivalBiome.BlackForest;
            case (int)SurvivalBiome.Plains: return SurvivalBiome.Plains;
            case (int)SurvivalBiome.AshLands: return SurvivalBiome.AshLands;
            case (int)SurvivalBiome.DeepNorth: return SurvivalBiome.DeepNorth;
            case (int)SurvivalBiome.Ocean: return SurvivalBiome.Ocean;
            case (int)SurvivalBiome.Mistlands: return SurvivalBiome.Mistlands;
            default: return SurvivalBiome.None;
        }
    }

    /// <summary>
    /// Also true for a combination of judged flags, such as Mountain together with DeepNorth.
    /// </summary>
    public static bool IsJudged(SurvivalBiome biome) => biome != SurvivalBiome.None && (biome & Judged) == biome;

    /// <summary>Родные опасности судимого биома.</summary>
    public static BiomeHazard HazardsOf(SurvivalBiome biome)
    {
        // Biomes outside these four cases get no hazards.
        switch (biome)
        {
            case SurvivalBiome.Mountain:
                return BiomeHazard.Freezing | BiomeHazard.Cliffs | BiomeHazard.WolvesAtNight
                    | BiomeHazard.Drakes | BiomeHazard.StoneGolems;
            case SurvivalBiome.DeepNorth:
                return BiomeHazard.Freezing | BiomeHazard.Cliffs;
            case SurvivalBiome.Mistlands:
                return BiomeHazard.Mist | BiomeHazard.Cliffs | BiomeHazard.Seekers;
            case SurvivalBiome.AshLands:
                return BiomeHazard.Lava | BiomeHazard.Cliffs | BiomeHazard.Charred
                    | BiomeHazard.BoilingSea;
            default:
                return BiomeHazard.None;
        }
    }

    /// <summary>
    /// Example: 0 or NaN gives 600 s, 100000 is clamped to one day (86400 s).
    /// </summary>
    public static double Planned(in BiomeGearFacts f)
        => Finite(f.PlannedSeconds) && f.PlannedSeconds > 0 ? System.Math.Min(f.PlannedSeconds, 86400.0) : DefaultPlannedSeconds;

    /// <summary>Защита одного биома. Надетая или носимая вещь закрывает
    /// бесконечно; иначе действующий и носимый напиток вместе должны покрыть
    /// план с запасом на возврат. Покрытие между минимумом и потребностью
    /// даёт короткий выход.</summary>
    public static void Protection(bool worn, bool inBag, double activeSeconds, int meads,
        double perMead, double planned, out bool ok, out bool equip, out bool drink,
        out bool shortCover, out double cover)
    {
        // All flags start false, so falling past both cover checks leaves ok false, which Evaluate
        // reports as missing protection.
        ok = equip = drink = shortCover = false;
        if (worn) { ok = true; cover = double.PositiveInfinity; return; }
        if (inBag) { ok = true; equip = true; cover = double.PositiveInfinity; return; }

        // Non-finite or non-positive inputs count as zero cover.
        double active = Finite(activeSeconds) && activeSeconds > 0 ? activeSeconds : 0.0;
        double carried = meads > 0 && Finite(perMead) && perMead > 0 ? meads * perMead : 0.0;
        cover = active + carried;
        double need = planned + ReturnMarginSeconds;
        // Example: a 600 s plan needs 720 s. Active 100 s plus two 300 s meads gives 700, which is
        // short but at least 240, so ok and shortCover are set, with drink true since carried > 0.
        // Three meads give 1000 ≥ 720, and drink is true because 100 < 720.
        if (cover >= need) { ok = true; drink = active < need; return; }
        if (cover >= MinUsefulSeconds) { ok = true; shortCover = true; drink = carried > 0; return; }
    }

    public static BiomeReadiness Evaluate(SurvivalBiome biome, in BiomeGearFacts f)
    {
        // The plan and hazards are computed first so every returned result carries them.
        double planned = Planned(in f);
        BiomeHazard hazards = HazardsOf(biome);
        if (!IsJudged(biome))
            return new BiomeReadiness(biome, BiomeVerdict.Ready, BiomeLack.None, BiomePrep.None, hazards,
                double.PositiveInfinity, planned);

        BiomeLack lack = BiomeLack.None;
        BiomePrep prep = BiomePrep.None;
        double cover = double.PositiveInfinity;

        // The lack flag names what the biome would need: frost protection for Mountain or
        // DeepNorth, a wisp light for Mistlands, and otherwise fire resistance.
        if (!f.Known)
        {
            // Факты не собраны: доказательство слабое, вход не разрешается.
            lack = BiomeLack.Unknown | ((biome & FrostBiomes) != 0
                ? BiomeLack.FrostProtection
                : biome == SurvivalBiome.Mistlands ? BiomeLack.WispLight : BiomeLack.FireResistance);
            return new BiomeReadiness(biome, BiomeVerdict.Refuse, lack, BiomePrep.None, hazards, 0.0, planned);
        }

        // A mask test, so Mountain and DeepNorth share this branch.
        if ((biome & FrostBiomes) != 0)
        {
            Protection(f.FrostGearWorn, f.FrostGearInBag, f.FrostMeadActiveSeconds, f.FrostMeads,
                f.FrostMeadSeconds, planned, out bool ok, out bool equip, out bool drink, out bool short_, out cover);
            if (!ok) lack |= BiomeLack.FrostProtection;
            if (short_) lack |= BiomeLack.FrostCoverShort;
            if (equip) prep |= BiomePrep.EquipFrostGear;
            if (drink) prep |= BiomePrep.DrinkFrostMead;
        }
        else if (biome == SurvivalBiome.Mistlands)
        {
            // A light in the bag is a preparation step, not a lack, so it allows PrepareSelf
            // instead of Refuse.
            if (!f.WispLightWorn)
            {
                if (f.WispLightInBag) prep |= BiomePrep.EquipWispLight;
                else lack |= BiomeLack.WispLight;
            }
        }
        else if (biome == SurvivalBiome.AshLands)
        {
            Protection(f.FireGearWorn, f.FireGearInBag, f.FireMeadActiveSeconds, f.FireMeads,
                f.FireMeadSeconds, planned, out bool ok, out bool equip, out bool drink, out bool short_, out cover);
            if (!ok) lack |= BiomeLack.FireResistance;
            if (short_) lack |= BiomeLack.FireCoverShort;
            if (equip) prep |= BiomePrep.EquipFireGear;
            if (drink) prep |= BiomePrep.DrinkFireMead;
        }

        // Без защиты вход запрещён.
        bool gear = (lack & (BiomeLack.FrostProtection | BiomeLack.WispLight | BiomeLack.FireResistance)) != 0;
        // The refusal drops prep, so no step is offered for a biome that cannot be covered.
        if (gear)
            return new BiomeReadiness(biome, BiomeVerdict.Refuse, lack, BiomePrep.None, hazards, cover, planned);

        // Ночью или с низким здоровьем — ждать.
        if (f.Night) lack |= BiomeLack.Night;
        // A NaN health fraction sets no LowHealth flag.
        if (!float.IsNaN(f.HealthFraction) && f.HealthFraction < MinEnterHealth) lack |= BiomeLack.LowHealth;
        // Wait keeps prep, so the caller still sees the pending steps.
        if ((lack & (BiomeLack.Night | BiomeLack.LowHealth)) != 0)
            return new BiomeReadiness(biome, BiomeVerdict.Wait, lack, prep, hazards, cover, planned);

        // Ready or PrepareSelf may still carry short-cover flags in lack, which ShortTrip exposes.
        return new BiomeReadiness(biome, prep != BiomePrep.None ? BiomeVerdict.PrepareSelf : BiomeVerdict.Ready,
            lack, prep, hazards, cover, planned);
    }

    /// <summary>Маска судимых биомов, во входе в которые сейчас отказано.</summary>
    public static SurvivalBiome AvoidMask(in BiomeGearFacts f)
    {
        SurvivalBiome mask = SurvivalBiome.None;
        // Evaluates each judged biome with the same facts; Wait and PrepareSelf verdicts leave the
        // biome out of the mask.
        foreach (SurvivalBiome candidate in new[] { SurvivalBiome.Mountain, SurvivalBiome.DeepNorth,
            SurvivalBiome.Mistlands, SurvivalBiome.AshLands })
        {
            if (Evaluate(candidate, in f).Verdict == BiomeVerdict.Refuse) mask |= candidate;
        }
        return mask;
    }

    /// <summary>Настоящий вход в судимый биом: выход чуть мимо границы входом не считается.</summary>
    public static bool Enters(SurvivalBiome here, SurvivalBiome target, float distance)
        => IsJudged(target) && here != target && !float.IsNaN(distance) && distance > BorderExcursionMeters;

    /// <summary>Следующий шаг подготовки: одна вещь или один напиток за раз,
    /// затем пересчёт.</summary>
    public static BiomePrepAction NextAction(SurvivalBiome biome, in BiomeGearFacts f,
        bool heading, bool inside)
    {
        // Nothing is suggested without facts, for an unjudged biome, or when the companion is
        // neither heading to nor inside it.
        if (!f.Known || !IsJudged(biome) || (!heading && !inside)) return BiomePrepAction.None;

        if ((biome & FrostBiomes) != 0)
        {
            if (f.FrostGearWorn) return BiomePrepAction.None;
            // Carried gear is equipped before any mead is considered, and meads are offered only
            // once inside.
            if (f.FrostGearInBag) return BiomePrepAction.EquipFrostGear;
            // The negated comparison also treats a NaN active time as expired; 30 s left allows a
            // drink, 31 s does not.
            if (inside && f.FrostMeads > 0 && !(f.FrostMeadActiveSeconds > RedrinkSeconds))
                return BiomePrepAction.DrinkFrostMead;
            return BiomePrepAction.None;
        }
        if (biome == SurvivalBiome.Mistlands)
        {
            if (f.WispLightWorn || !f.WispLightInBag) return BiomePrepAction.None;
            return BiomePrepAction.EquipWispLight;
        }
        if (biome == SurvivalBiome.AshLands)
        {
            if (f.FireGearWorn) return BiomePrepAction.None;
            if (f.FireGearInBag) return BiomePrepAction.EquipFireGear;
            if (inside && f.FireMeads > 0 && !(f.FireMeadActiveSeconds > RedrinkSeconds)) return BiomePrepAction.DrinkFireMead;
        }
        return BiomePrepAction.None;
    }

    public static List<(string, int)> NeedItems(in BiomeReadiness r, in BiomeGearFacts f)
    {
        List<(string, int)> needs = new();
        // Short cover and missing frost protection both ask for meads plus the first two FrostGear
        // items.
        bool frost = (r.Lack & (BiomeLack.FrostProtection | BiomeLack.FrostCoverShort)) != 0;
        if (frost)
        {
            needs.Add((FrostMead, MeadsFor(r.PlannedSeconds, f.FrostMeadSeconds, f.FrostMeads, f.FrostMeadActiveSeconds)));
            needs.Add((FrostGear[0], 1));
            needs.Add((FrostGear[1], 1));
        }
        if ((r.Lack & BiomeLack.WispLight) != 0) needs.Add((WispLight, 1));
        // Fire lacks get only meads, with no gear item on the list.
        if ((r.Lack & (BiomeLack.FireResistance | BiomeLack.FireCoverShort)) != 0)
            needs.Add((FireMead, MeadsFor(r.PlannedSeconds, f.FireMeadSeconds, f.FireMeads, f.FireMeadActiveSeconds)));
        return needs;
    }

    /// <summary>
    /// Example: plan 600, 100 s active, 300 s per mead, one carried. Need is 720, the deficit 620,
    /// the total ceil(620/300) = 3, and the result 3 − 1 = 2.
    /// </summary>
    public static int MeadsFor(double planned, double perMead, int carried, double active)
    {
        double need = (Finite(planned) && planned > 0 ? planned : DefaultPlannedSeconds) + ReturnMarginSeconds;
        double deficit = need - (Finite(active) && active > 0 ? active : 0.0);
        double each = Finite(perMead) && perMead > 0 ? perMead : DefaultPlannedSeconds;
        int total = deficit <= 0 ? 0 : (int)System.Math.Ceiling(deficit / each);
        // Clamped to 1..20, so at least one mead is asked for even when the deficit is already
        // covered.
        return System.Math.Max(1, System.Math.Min(20, total - System.Math.Max(0, carried)));
    }
}

/// <summary>Включает правила безопасности биомов.</summary>
public static class BiomeSafetyPolicy
{
    /// <summary>
    /// A public static field, true by default, that can be changed at run time.
    /// </summary>
    public static bool Enabled = true;
}

/// <summary>
/// Враги вдоль маршрута, которых стоит обойти, и радиус обхода.
/// </summary>
public static class BiomeThreatRules
{
    /// <summary>
    /// Detour radii in meters, returned through Avoid's out parameter.
    /// </summary>
    public const float GolemRadius = 28f;
    public const float PackRadius = 30f;
    public const float DrakeRadius = 26f;
    public const float GiantRadius = 40f;
    public const float BlobRadius = 12f;

    /// <summary>
    /// Matches exact prefab names; any other name, or null, matches no case, leaving radius 0 and
    /// returning false.
    /// </summary>
    public static bool Avoid(string prefab, in BiomeGearFacts f, out float radius)
    {
        radius = 0f;
        switch (prefab)
        {
            case "StoneGolem":
                // С киркой или дробящим оружием голема не обходим.
                if (f.HasPickaxe || f.HasBlunt) break;
                radius = GolemRadius; break;
            case "Wolf":
            case "Fenring":
            case "Ulv":
                // Wolf-type packs are avoided only at night.
                if (!f.Night) break;
                radius = PackRadius; break;
            case "Hatchling":
                // С защитой от холода дрейков не обходим.
                if (f.FrostGearWorn || f.FrostMeadActiveSeconds > 0) break;
                radius = DrakeRadius; break;
            // These enemies are always avoided at 40 m, whatever the gear.
            case "Gjall":
            case "SeekerBrute":
            case "Morgen":
            case "Morgen_NonSleeping":
            case "FallenValkyrie":
            case "Fenring_Cultist":
                radius = GiantRadius; break;
            case "BlobLava":
                radius = BlobRadius; break;
        }
        return radius > 0f;
    }
}
