using System;
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;

// The tool table a native source statement writes down, on the game's
// own terms.
public readonly struct NativeToolFact
{
    public readonly string Prefab;
    public readonly NativeToolSkill Skill;
    public readonly int Tier;
    public readonly bool Usable;
    public NativeToolFact(string prefab, NativeToolSkill skill, int tier, bool usable)
    {
        Prefab = prefab ?? "";
        Skill = skill;
        Tier = tier;
        Usable = usable;
    }
}

public readonly struct NativeToolGateResult
{
    public readonly bool Allowed;
    public readonly NativeToolSkill Skill;
    public readonly int RequiredTier;
    public readonly int BestHeldTier;
    public readonly string Message;
    public NativeToolGateResult(bool allowed, NativeToolSkill skill, int requiredTier,
        int bestHeldTier, string message)
    {
        Allowed = allowed;
        Skill = skill;
        RequiredTier = requiredTier;
        BestHeldTier = bestHeldTier;
        Message = message ?? "";
    }
}

public static class NativeToolGate
{
    // Both game tables carry minimum tools of at most 16 and hit power
    // 0..16.
    public const int MaximumTier = 16;
    /// <summary>
    /// This value is used only for the "no stock pickaxe" hint in HeldNote.
    /// </summary>
    public const int HighestStockPickaxeTier = 3;

    // Whether an additional stone pickaxe counts as a known pickaxe.
    public static bool StonePickaxeAdmitted { get; set; }

    public static readonly string[] StockPickaxes =
    {
        "PickaxeAntler", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal",
    };

    private static readonly HashSet<string> Pickaxes =
        new HashSet<string>(StockPickaxes, StringComparer.Ordinal);

    // Whether a PREFAB is a tool this skill means. A fact picked off an
    // equipped item must name a real tool before it is counted: axes use
    // the axe recognition the wood job established; pickaxes the stock
    // list plus the stone pickaxe when admitted.
    public static bool IsKnownHarvestTool(NativeToolSkill skill, string prefab)
    {
        if (prefab == null) return false;
        switch (skill)
        {
            case NativeToolSkill.Axes:
                return ResourceWoodToolRules.IsKnownAxe(prefab);
            case NativeToolSkill.Pickaxes:
                return Pickaxes.Contains(prefab)
                    || ResourceOreDropRules.AdditionalPickaxe(prefab, StonePickaxeAdmitted);
            default:
                return false;
        }
    }

    /// <summary>
    /// Any modifier other than Immune or Ignore counts as taking damage.
    /// </summary>
    public static bool Hurts(NativeDamageMod modifier) =>
        modifier != NativeDamageMod.Immune && modifier != NativeDamageMod.Ignore;

    // The tool a stated destructible would take, from its damage
    // modifiers: trees and logs take the axe, rock takes the pickaxe.
    public static NativeToolSkill SkillFor(NativeSourceKind kind, string destructibleType,
        NativeDamageMod chop, NativeDamageMod pickaxe)
    {
        switch (kind)
        {
            case NativeSourceKind.Tree:
            case NativeSourceKind.TreeLog:
                return Hurts(chop) ? NativeToolSkill.Axes : NativeToolSkill.None;
            case NativeSourceKind.MineRock:
            case NativeSourceKind.MineRock5:
                return Hurts(pickaxe) ? NativeToolSkill.Pickaxes : NativeToolSkill.None;
            case NativeSourceKind.Destructible:
                // A Tree-typed destructible takes the axe; other
                // destructibles take what hurts them, axe first.
                if (string.Equals(destructibleType, "Tree", StringComparison.Ordinal))
                    return Hurts(chop) ? NativeToolSkill.Axes : NativeToolSkill.None;
                // When both tools hurt, the pickaxe is chosen. The axe is chosen only when chop
                // alone hurts.
                if (Hurts(chop) && !Hurts(pickaxe)) return NativeToolSkill.Axes;
                return Hurts(pickaxe) ? NativeToolSkill.Pickaxes : NativeToolSkill.None;
            default:
                return NativeToolSkill.None;
        }
    }

    public static string ToolName(NativeToolSkill skill, bool english) =>
        (skill, english) switch
        {
            (NativeToolSkill.Axes, false) => "топор",
            (NativeToolSkill.Axes, true) => "axe",
            (NativeToolSkill.Pickaxes, false) => "кирка",
            (NativeToolSkill.Pickaxes, true) => "pickaxe",
            (_, false) => "инструмент",
            _ => "tool",
        };

    public static string NeedMessage(NativeToolSkill skill, int tier)
    {
        // Russian needs gender agreement here: the pickaxe takes "Нужна", the axe takes "Нужен".
        string rus = skill == NativeToolSkill.Pickaxes ? "Нужна кирка"
            : skill == NativeToolSkill.Axes ? "Нужен топор" : "Нужен инструмент";
        return $"{rus} уровня {tier} (need {ToolName(skill, true)} tier {tier})";
    }

    // The pure decision. `held` is every tool fact available: only
    // usable, known tools of the skill count. A stated tier outside
    // 0..MaximumTier is refused outright.
    public static NativeToolGateResult Check(NativeToolSkill skill, int minTier,
        IEnumerable<NativeToolFact> held)
    {
        // A missing skill is checked before the tier range. Both refusals report a best tier of
        // -1.
        if (skill == NativeToolSkill.None)
            return new NativeToolGateResult(false, skill, minTier, -1,
                "Для этого источника нет подходящего инструмента добычи");
        if (minTier < 0 || minTier > MaximumTier)
            return new NativeToolGateResult(false, skill, minTier, -1,
                "Некорректный ярус инструмента источника (invalid source tier)");
        // A best of -1 means no fact qualified: wrong skill, unusable, a negative tier, or not a
        // known tool.
        int best = -1;
        if (held != null)
            foreach (var f in held)
                if (f.Skill == skill && f.Usable && f.Tier >= 0
                    && IsKnownHarvestTool(skill, f.Prefab) && f.Tier > best)
                    best = f.Tier;
        // An equal tier is enough. For example, facts at tiers 2 and 3 with a minimum of 3 pass
        // with best 3.
        if (best < minTier)
            return new NativeToolGateResult(false, skill, minTier, best,
                NeedMessage(skill, minTier) + HeldNote(skill, minTier, best));
        return new NativeToolGateResult(true, skill, minTier, best, "");
    }

    // True when no known tool of the skill holds that power.
    // `heldTiersOfSkill` are the powers known for the skill, not
    // "the best held".
    public static bool TierBeyondAll(int neededTier, IEnumerable<int> heldTiersOfSkill)
    {
        // A null or empty input returns true. A tier equal to the needed one counts as reaching
        // it.
        if (heldTiersOfSkill != null)
            foreach (var t in heldTiersOfSkill)
                if (t >= neededTier) return false;
        return true;
    }

    private static string HeldNote(NativeToolSkill skill, int needed, int best)
    {
        string s = best < 0
            ? "; в рюкзаке подходящего нет (none held)"
            : $"; в рюкзаке лучший уровня {best} (best held: tier {best})";
        // For example, a pickaxe need of 4 adds this note, because stock pickaxes stop at 3.
        if (skill == NativeToolSkill.Pickaxes && needed > HighestStockPickaxeTier)
            s += $"; штатной кирки такого уровня нет (no stock pickaxe reaches it)";
        return s;
    }
}
