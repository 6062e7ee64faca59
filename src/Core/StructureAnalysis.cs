namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// <para>What changes when one wall comes down.</para>
    /// <para><see cref="Criticality"/> solves once per piece on the prepared scene; no model is copied.</para>
    /// </summary>
    public static class StructureAnalysis
    {
        /// <summary>An independent copy, so speculation cannot touch the caller's live model.</summary>
        public static StructureModel Clone(StructureModel model)
        {
            // Pieces are cloned, while catalog, terrain and climate are shared. The remaining
            // lists are refilled with the same elements.
            StructureModel copy = new StructureModel(model.Catalog, model.Terrain) { Climate = model.Climate };
            foreach (StructurePiece piece in model.Pieces)
                copy.Pieces.Add(piece.Clone());
            foreach (StructureSolid solid in model.Solids)
                copy.Solids.Add(solid);
            foreach (string id in model.GroundedIds)
                copy.GroundedIds.Add(id);
            foreach (StructureVec3 point in model.InteriorPoints)
                copy.InteriorPoints.Add(point);
            return copy;
        }

        /// <summary>
        /// Counts the other live pieces that fall when a piece is removed.
        /// </summary>
        public static int[] Criticality(StructureModel model)
        {
            // Uses one scene and one full solve, plus one solve per standing piece.
            StructureScene scene = new StructureScene(model);
            StructureSolution truth = StructureSolver.Solve(scene, null);

            int[] counts = new int[scene.Nodes.Length];
            for (int i = 0; i < counts.Length; i++)
            {
                // Pieces that already fall in the full structure keep a count of 0 and are not
                // tested.
                if (!truth.Alive[i])
                {
                    continue;
                }
                bool[] removed = new bool[counts.Length];
                removed[i] = true;

                StructureSolution without = StructureSolver.Solve(scene, removed);
                int lost = 0;
                for (int j = 0; j < counts.Length; j++)
                {
                    // Counts only pieces that stood before, and never the removed piece itself.
                    if (j != i && truth.Alive[j] && !without.Alive[j])
                    {
                        lost++;
                    }
                }
                counts[i] = lost;
            }
            return counts;
        }
    }
}
