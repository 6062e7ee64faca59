using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>
    /// The questions the game's knowledge base answers. KnowledgeEngine answers from a loaded base;
    /// UnavailableKnowledge answers every question as unavailable with its reason.
    /// </summary>
    public interface IGameKnowledge
    {
        KnowledgeMode Mode { get; }
        /// <summary>Empty while knowledge is available.</summary>
        string UnavailableReason { get; }
        /// <summary>Null when no base is loaded.</summary>
        KbHeader Header { get; }
        KnowledgeBase Base { get; }

        AcquisitionGraph HowToObtain(string item, KnowledgeBudget budget = null);
        StationRequirementResult StationRequirement(string recipeOrPiece);
        ToolRequirementResult ToolRequirement(string source);
        PlacementResult WhereToFind(string id);
        BossGateResult BossGate(string boss);
        SetResult SetMembers(string setName);
        DangerAssessment DangerOf(string creature);
        FuelResult FuelFor(string conversionDeviceOrOutput);
        ExpeditionPlan ExpeditionRequirements(string item, int amount = 1, KnowledgeBudget budget = null);
        ExpeditionPlan ExpeditionRequirements(IReadOnlyList<ItemAmount> targets, KnowledgeBudget budget = null);
    }
}
