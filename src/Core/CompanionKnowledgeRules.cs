namespace Altarex.Valheim.LivingCompanion.Core
{
    // Global knowledge applies to every companion; the commander's own knowledge
    // only adds to it.
    public static class CompanionKnowledgeRules
    {
        /// <summary>
        /// All three must hold, so the global rule never covers a disabled piece or one whose DLC
        /// is missing.
        /// </summary>
        public static bool KnowsEveryPiece(bool knowsAll, bool pieceEnabled, bool dlcInstalled)
        {
            return knowsAll && pieceEnabled && dlcInstalled;
        }

        public static bool PieceKnown(
            bool knowsAll,
            bool pieceEnabled,
            bool dlcInstalled,
            bool commanderKnows)
        {
            // The commander's knowledge counts on its own, even when the piece is disabled or its
            // DLC is absent.
            return KnowsEveryPiece(knowsAll, pieceEnabled, dlcInstalled) || commanderKnows;
        }
    }
}
