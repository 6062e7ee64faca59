namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure decision whether a spent seed was followed by a recorded plant at the
    /// point.  The adapter supplies the observed world facts;
    /// this method never treats an inventory subtraction as proof by itself.
    /// </summary>
    public static class FarmPlacementReceipt
    {
        public static FarmPlaceResult Result(FarmState state, FarmSeedDef def, FarmPoint point,
                                             int seedsBefore, int seedsAfter, int plantedBefore,
                                             long sequence, long objectUser, uint objectId,
                                             bool observationReady)
        {
            // All must hold, or the placement is refused. That means exactly one seed spent, the
            // planted total advanced by one (capped at 1,000,000), a matching sequence, and a
            // non-zero object id.
            if (!observationReady || state == null || def == null || !def.Valid || !state.Granted || state.Faulted ||
                state.Pending != null || state.World == 0 || state.Commander == 0 || !point.Finite ||
                !state.InPlot(point) || seedsBefore < 1 || seedsAfter < 0 || (long)seedsBefore - seedsAfter != 1L ||
                state.TotalPlanted != System.Math.Min(1000000, plantedBefore + 1) ||
                state.Sequence != sequence || objectUser == 0 || objectId == 0)
                return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);

            // The plant must be recorded under this exact object and this sequence. Any other
            // entry at the point does not count.
            FarmPlantEntry plant = System.Linq.Enumerable.FirstOrDefault(
                state.Plants, p => p.ZdoUser == objectUser && p.ZdoId == objectId && p.Sequence == sequence);
            // The recorded crop must match the def, and its point must lie within 0.35 m
            // horizontally of the requested point.
            if (plant == null || plant.Sapling != def.Sapling || plant.Seed != def.Seed ||
                !plant.Point.Finite || plant.Point.Flat(point) > 0.35f)
                return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
            return FarmPlaceResult.Placed();
        }
    }
}
