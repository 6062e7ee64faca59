using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Which build pieces a companion may use: the game's side of CompanionKnowledgeRules. Global
    /// knowledge (the KnowsAllRecipes setting) covers enabled pieces whose DLC is installed; the
    /// commander's own known recipes add the rest.
    /// </summary>
    internal static class CompanionKnowledge
    {
        internal static bool KnowsEveryPiece(Piece piece)
        {
            return piece != null && CompanionKnowledgeRules.KnowsEveryPiece(
                CompanionKnowledgePolicy.KnowsAllRecipes, piece.m_enabled, DlcInstalled(piece));
        }

        internal static bool PieceKnown(Piece piece, Player commander)
        {
            return piece != null && CompanionKnowledgeRules.PieceKnown(
                CompanionKnowledgePolicy.KnowsAllRecipes, piece.m_enabled, DlcInstalled(piece),
                commander != null && commander.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        }

        private static bool DlcInstalled(Piece piece)
        {
            return string.IsNullOrEmpty(piece.m_dlc)
                || (DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(piece.m_dlc));
        }
    }
}
