namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Which parts of the map the player has already explored, as the scout reads it.</summary>
    public interface IKnownMapView
    {
        bool IsKnown(float x, float z);
    }
}
