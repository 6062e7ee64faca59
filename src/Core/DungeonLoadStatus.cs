namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How reading a saved dungeon record went; only Ok is usable.</summary>
    public enum DungeonLoadStatus
    {
        Ok,
        Missing,
        Corrupt,
        Unsupported,
        Foreign,
    }
}
