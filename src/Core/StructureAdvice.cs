using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A recommendation for a structure: the suggestions, the pieces they add and the resulting model.
    /// </summary>
    public sealed class StructureAdvice
    {
        /// <summary>True only when what remains after adding the recommended pieces is within limits.</summary>
        public bool ResultingStable;
        /// <summary>What is recommended.</summary>
        public readonly List<StructureSuggestion> Suggestions = new List<StructureSuggestion>();
        /// <summary>The added pieces of a combined option.</summary>
        public readonly List<StructurePiece> AddedPieces = new List<StructurePiece>();
        /// <summary>The structure after those pieces.</summary>
        public StructureModel Resulting = new StructureModel();
    }
}
