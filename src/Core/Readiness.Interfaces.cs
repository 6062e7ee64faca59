/*
 * Contracts behind readiness planning: boss kit lookup with a key collection, an item catalog, and
 * creature, place and tool knowledge. A world observes facts and a progression snapshot, exposes
 * these catalogs, and runs preparation steps.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IReadinessBossKnowledge
    {
        bool TryGetBossKit(string id, ICollection<string> keys, out ReadinessBossKit kit);
    }

    public interface IReadinessItemCatalog
    {
        IReadOnlyList<ReadinessItemInfo> Items { get; }
    }

    public interface IReadinessKnowledge
    {
        bool TryGetCreature(string id, out ReadinessCreatureFact creature);
        IReadOnlyList<ReadinessCreatureFact> CreaturesAt(string placeId);
        bool TryGetHarvestTool(string item, out string skill, out int tier);
        bool TryGetToolOf(string item, out string skill, out int tier);
    }

    public interface IReadinessWorld
    {
        double Now { get; }
        ReadinessFacts Observe();
        ProgressionSnapshot Snapshot();
        IRecipeCatalog Recipes { get; }
        IReadinessItemCatalog Items { get; }
        IReadinessKnowledge Knowledge { get; }
        /// <summary>
        /// Start takes a goal, and Poll and Abort then refer to the step by a string reference.
        /// </summary>
        ReadinessStepStart Start(PreparationGoal goal);
        ReadinessStepPoll Poll(string reference);
        void Abort(string reference, string reason);
    }
}
