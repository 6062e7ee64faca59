namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// Where a journal keeps its bytes: one blob a key. Read gives null for a key never written;
    /// both may throw when the store cannot be reached, and the journal treats that as a failure.
    /// </summary>
    public interface IPlaceJournalStore
    {
        byte[] Read(string key);
        void Write(string key, byte[] value);
    }
}
