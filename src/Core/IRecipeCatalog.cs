/*
 * Read-only recipe data: known-item checks, recipes and sources per output, tools for a skill with
 * a minimum tier, and lookups by id or by item.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IRecipeCatalog
    {
        bool IsKnownItem(string item);
        IReadOnlyList<ProgressionRecipe> RecipesFor(string output);
        IReadOnlyList<ProgressionSource> SourcesFor(string output);
        IReadOnlyList<ProgressionTool> ToolsFor(string skill, int minTier);
        ProgressionRecipe GetRecipe(string id);
        ProgressionSource GetSource(string id);
        ProgressionTool GetTool(string item);
    }
}
