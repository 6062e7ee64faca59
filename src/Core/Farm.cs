/*
 * Farming's game contracts: a cancellable soil preparer, and a farm world that reads state, stocks
 * and crops, probes and places seeds at points, picks crops and prepares soil, with abandon calls
 * for picking and soil.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFarmSoilPreparer
    {
        FarmSoilProgress PrepareSoil(FarmSoilRequest request);
        void CancelSoil();
    }

    public interface IFarmWorld
    {
        FarmState State { get; }
        FarmNpcFacts Npc();
        IReadOnlyList<FarmSeedStock> Stocks();
        FarmToolState Tool(FarmSeedDef def);
        FarmSpotFacts Probe(FarmSeedDef def, FarmPoint point);
        FarmPlaceResult Place(FarmSeedDef def, FarmPoint point);
        IReadOnlyList<FarmCropView> Crops();
        FarmPickProgress Pick(FarmCropView crop);
        void AbandonPick();
        FarmSoilProgress PrepareSoil(FarmSoilRequest request);
        void AbandonSoil();
    }
}
