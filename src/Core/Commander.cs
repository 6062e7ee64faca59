/*
 * Two slots for commander data: one that holds a single long owner, and one that holds a
 * byte-array value per string key.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ICommanderOwnerSlot
    {
        long Read();
        void Write(long owner);
    }

    public interface ICommanderSlots
    {
        byte[] Read(string key);
        void Write(string key, byte[] value);
    }
}
