namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// The world as a loose-source sweep reads it: what lies within radius of a sweep point.
    /// An unloaded area reads LooseSourceReading.Unmeasured, never as empty.
    /// </summary>
    public interface ILooseSourceWorld
    {
        LooseSourceReading Read(float centerX, float centerZ, float radius, float originX, float originZ);
    }
}
