using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class KnowledgeConsistency
    {
        /// <summary>
        /// This caps only the example list; the counts still cover every recipe.
        /// </summary>
        public const int MaximumExamples = 5;

        /// <summary>
        /// Compares the bundled base recipes with every recipe the game reports, grouped by item.
        /// One craftable item can have several recipes, and the knowledge base keeps only one of them, so a match
        /// on any of the game's recipes for an item counts. An item the base
        /// lists a craft step for but the game does not craft at all is surely out of date.
        /// A base recipe the game does not confirm for the very same item
        /// is out of date or, at best, not recommended. Smelting, cooking and fermenting steps are not
        /// compared because they are neither the game's table nor its workbench.
        /// </summary>
        /// <remarks>
        /// This never changes the loaded knowledge.
        /// </remarks>
        public static RecipeConsistencyReport CompareRecipes(KnowledgeBase kb, IRecipeCatalog catalog)
        {
            // A null knowledge base or catalog gives an all-zero report.
            if (kb == null || catalog == null) return new RecipeConsistencyReport(0, 0, 0, 0, new string[0]);
            int comparable = 0;
            int matching = 0;
            int missing = 0;
            int differing = 0;
            var examples = new List<string>();
            foreach (KbRecipe recipe in kb.Recipes)
            {
                // Upgrade steps and recipes without ingredients are not compared
                if (recipe.UpgradeOnly || recipe.Ingredients.Count == 0) continue;
                // A part of the game the process cannot list is judged nowhere
                if (kb.TryGetItem(recipe.Output, out KbItem crossChecked) && crossChecked.Dlc.Length > 0) continue;
                // Only the game's Craft-kind recipes are kept, so an output the game makes only by
                // other kinds counts as missing.
                List<ProgressionRecipe> gameRecipes = catalog.RecipesFor(recipe.Output).Where(candidate => candidate.Kind == ProgressionRecipeKind.Craft).ToList();
                // Counted after the skips, so comparable always equals matching plus missing plus
                // differing.
                comparable++;
                if (gameRecipes.Count == 0)
                {
                    missing++;
                    if (examples.Count < MaximumExamples) examples.Add("missing in the game: " + recipe.Id);
                    continue;
                }
                // A base recipe naming a station the base does not list gets an empty token, and
                // SameStation then accepts any game station.
                string stationToken = recipe.Station.Length > 0 && kb.TryGetStation(recipe.Station, out KbStation station) ? station.Token : "";
                // With OnlyOneIngredient each ingredient becomes a one-item alternative, and every
                // alternative must exist in the game. For example, 10 of one item or 5 of another
                // needs one game recipe of just the 10 and another of just the 5.
                List<List<KbIngredient>> variants = recipe.OnlyOneIngredient
                    ? recipe.Ingredients.Select(ingredient => new List<KbIngredient> { new KbIngredient(ingredient.Item, ingredient.Amount, 0, 0) }).ToList()
                    : new List<List<KbIngredient>> { recipe.Ingredients.ToList() };
                // Ingredients and station must match on the same game recipe, not on two different
                // ones.
                bool same = variants.All(variant => gameRecipes.Any(candidate => SameIngredients(variant, candidate) && SameStation(recipe, stationToken, candidate)));
                if (same)
                {
                    matching++;
                }
                else
                {
                    differing++;
                    if (examples.Count < MaximumExamples) examples.Add("differs from the game: " + recipe.Id);
                }
            }
            return new RecipeConsistencyReport(comparable, matching, missing, differing, examples);
        }

        private static bool SameIngredients(List<KbIngredient> variant, ProgressionRecipe candidate)
        {
            // Repeated items in the base are summed, so two entries of 5 of the same item compare
            // as 10. Item names compare ordinally, case included.
            Dictionary<string, int> merged = variant.GroupBy(ingredient => ingredient.Item, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Sum(ingredient => ingredient.Amount), StringComparer.Ordinal);
            // An equal distinct-item count plus every game input found with its amount means no
            // extra or missing ingredient.
            if (merged.Count != candidate.Inputs.Count) return false;
            foreach (ProgressionIngredient ingredient in candidate.Inputs)
            {
                if (!merged.TryGetValue(ingredient.Item, out int amount) || amount != ingredient.Amount) return false;
            }
            return true;
        }

        private static bool SameStation(KbRecipe recipe, string stationToken, ProgressionRecipe candidate)
        {
            if (recipe.Station.Length == 0) return candidate.Station.Length == 0;
            if (stationToken.Length == 0 || candidate.Station.Length == 0) return true;
            // Game station ids carry a "cs:" prefix before the token. A minimum level of 0 is
            // expected as level 1.
            return string.Equals(candidate.Station, "cs:" + stationToken, StringComparison.Ordinal)
                && candidate.StationLevel == Math.Max(recipe.MinStationLevel, 1);
        }
    }
}
