/*
 * Holds Mistlands gathering as plain data. MistlandsWay is an immutable way to get an item: its
 * method, sources, required tool and tier, and rank. MistlandsFacts gathers what is known of the
 * companion's gear and surroundings. MistlandsChoice carries a verdict, a refusal reason, prep and
 * the chosen way.
 */
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;
public sealed class MistlandsWay
{
    public readonly string Item;
    public readonly MistlandsMethod Method;
    public readonly IReadOnlyList<string> Sources;
    public readonly string Tool;
    public readonly int ToolTier, Rank;
    public MistlandsWay(string item, MistlandsMethod method, string[] sources, string tool, int toolTier, int rank)
    {
        // Array.AsReadOnly wraps the passed array without copying it.
        Item = item; Method = method; Sources = System.Array.AsReadOnly(sources); Tool = tool; ToolTier = toolTier; Rank = rank;
    }
    public override string ToString()
        => Item + ":" + Method + "(" + string.Join(",", Sources) + ")" + (Tool.Length > 0 ? " " + Tool + ">=" + ToolTier : "");
}
public struct MistlandsFacts
{
    public BiomeGearFacts Gear;
    public int PickaxeTier, AxeTier;
    public bool BuildRight, DungeonRight;
    public bool CollectorStanding, CollectorKit;
    public bool InDvergrWard, DvergrAwake;
    /// <summary>
    /// Tiers start at -1, the value MiningPickaxeLadder.TierOf gives for an unknown prefab. The
    /// health fraction starts at NaN rather than the zero defaults.
    /// </summary>
    public static MistlandsFacts Empty => new() { PickaxeTier = -1, AxeTier = -1, Gear = new() { HealthFraction = float.NaN } };
}
public struct MistlandsChoice
{
    public MistlandsVerdict Verdict;
    public MistlandsRefusal Refusal;
    public BiomePrep Prep;
    public MistlandsWay? Way;
    /// <summary>
    /// Renders as "Verdict/Refusal Method". The refusal is omitted when None, and the method when
    /// no way is set.
    /// </summary>
    public override string ToString()
        => Verdict + (Refusal != MistlandsRefusal.None ? "/" + Refusal : "") + (Way is not null ? " " + Way.Method : "");
}
