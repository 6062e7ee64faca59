/*
 * The game view used for stations: clock, catalog, text, identity and position, held items, tool
 * and piece checks, standing stations and houses nearby, ground and surface heights, site
 * inspection, and a journal-driven placement flow. Journal parts are adopted, counted, verified,
 * charged, checked for work and placed natively under an operation id. Inventory can be hashed and
 * saved, and the journal loaded and saved.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IStationWorld
    {
        double NowSeconds { get; }
        IStationCatalog Catalog { get; }
        string Text(string key, params object[] args);
        string NpcId { get; }
        long WorldUid { get; }
        long Commander { get; }
        CampaignPoint Position { get; }
        bool Owned { get; }
        int Held(string item);
        bool ToolReady(string toolPrefab);
        bool PieceKnown(StationPieceInfo piece);
        IReadOnlyList<StationStanding> Standing(CampaignPoint around, float radius);
        float GroundHeight(float x, float z);
        IReadOnlyList<BuildSession> Houses(CampaignPoint around, float radius);
        float SurfaceHeight(float x, float z);
        StationSiteFacts Inspect(StationSiteRequest request, StationCandidate candidate);
        string FindAdoptable(StationJournalPart part);
        /// <summary>
        /// Returns an int for an operation id at x and z and hands back an object id through an out
        /// parameter.
        /// </summary>
        int CountOperationPieces(string operationId, float x, float z, out string objectId);
        bool VerifyPiece(StationJournalPart part, out string reason);
        int StationLevel(string objectId);
        StationUsability Usability(StationStanding station);
        string InventoryHash();
        bool SaveInventory();
        StationJournal LoadJournal();
        bool SaveJournal(StationJournal journal);
        bool EquipTool(string toolPrefab);
        StationWork CheckWorking(StationJournalPart part);
        bool Charge(StationJournalPart part);
        string PlaceNative(StationJournalPart part, string operationId);
    }
}
