namespace Altarex.Valheim.LivingCompanion.Core
{
    // Build knowledge for material validation: KnowsAllRecipes adds everything the
    // locally known pieces do.
    public static class CompanionKnowledgePolicy
    {
        /// <summary>
        /// A mutable static shared by every companion in the process, true by default.
        /// </summary>
        public static bool KnowsAllRecipes = true;
    }
}
