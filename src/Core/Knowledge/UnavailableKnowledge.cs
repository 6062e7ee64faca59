/*
 * Answers every knowledge query with an Unavailable result that carries the cause and reason fixed
 * at construction, so callers handle a missing or unreadable base through the normal result types.
 * No lookup takes place: each method echoes its input into the result, with null replaced by an
 * empty string. The remaining fields are filled with nulls, zeros, None or Unknown. The instance
 * has no mutable state, so repeated queries return equivalent results.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// The fail-safe knowledge engine: no knowledge base, or one that could not be read. Every query
/// returns Unavailable with the reason - never a guess, never an exception.
/// </summary>
public sealed class UnavailableKnowledge : IGameKnowledge
{
    private readonly KnowledgeUnknown why;

    /// <summary>
    /// A null reason or detail becomes an empty string, so results never carry null text. The cause
    /// defaults to NoKnowledgeBase when omitted.
    /// </summary>
    public UnavailableKnowledge(string reason, KnowledgeUnknown cause = KnowledgeUnknown.NoKnowledgeBase,
        string detailA = "", string detailB = "")
    {
        UnavailableReason = reason ?? "";
        why = cause;
        DetailA = detailA ?? "";
        DetailB = detailB ?? "";
    }

    /// <summary>First optional detail supplied by the caller.</summary>
    public string DetailA { get; }

    /// <summary>A second, independent detail.</summary>
    public string DetailB { get; }

    /// <summary>The structured reason this instance was built with.</summary>
    public KnowledgeUnknown Cause => why;

    public KnowledgeMode Mode => KnowledgeMode.Unavailable;
    public string UnavailableReason { get; }
    /// <summary>
    /// With no base loaded, both the header and the base report null rather than an empty object.
    /// </summary>
    public KbHeader? Header => null;
    public KnowledgeBase? Base => null;

    /// <summary>
    /// The budget is ignored because no search runs, and the failed graph still names the requested
    /// item.
    /// </summary>
    public AcquisitionGraph HowToObtain(string item, KnowledgeBudget? budget = null) =>
        AcquisitionGraph.Failed(item ?? "", KnowledgeStatus.Unavailable, why, UnavailableReason);

    public StationRequirementResult StationRequirement(string recipeOrPiece) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, recipeOrPiece ?? "", "", 0, 0, 0, true,
            false, false, null, null, "");

    public ToolRequirementResult ToolRequirement(string source) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, source ?? "", null, 0, null, false, "");

    public PlacementResult WhereToFind(string id) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, id ?? "", "", null);

    public BossGateResult BossGate(string boss) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, boss ?? "", null, null, "", "",
            DangerLevel.Unknown, null);

    public SetResult SetMembers(string setName) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, setName ?? "", null, 0);

    public DangerAssessment DangerOf(string creature) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, creature ?? "",
            DangerLevel.Unknown, false, 0f, 0f);

    public FuelResult FuelFor(string conversionDeviceOrOutput) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, conversionDeviceOrOutput ?? "",
            "", 0, 0, null, null);

    /// <summary>
    /// The item and amount are wrapped as a single target without any check on the amount, so 0 or
    /// a negative value passes through unchanged.
    /// </summary>
    public ExpeditionPlan ExpeditionRequirements(string item, int amount = 1, KnowledgeBudget? budget = null) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason,
            new[] { new ItemAmount(item ?? "", amount) }, null, null, null, null, null, null, null,
            KbBiome.None, DangerLevel.Unknown, null, false);

    /// <summary>
    /// Null targets become an empty array, so the plan's requested list is never null.
    /// </summary>
    public ExpeditionPlan ExpeditionRequirements(
        IReadOnlyList<ItemAmount> targets, KnowledgeBudget? budget = null) =>
        new(KnowledgeStatus.Unavailable, why, UnavailableReason, targets ?? Array.Empty<ItemAmount>(),
            null, null, null, null, null, null, null, KbBiome.None, DangerLevel.Unknown, null, false);
}
