/*
 * Lists the kinds of change that can be suggested for a structure; AddPillar is the zero default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum StructureSuggestionKind
    {
        AddPillar,
        AddBeam,
        AddFoundation,
        UpgradeMaterial,
        AddRoof,
        AddWall,
        ShortenSpan,
        LevelTerrain,
        MoveFireplace,
        AddSupportOnGround,
        ReduceHeight,
        RemovePiece,
    }

}
