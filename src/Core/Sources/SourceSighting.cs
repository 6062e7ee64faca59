/*
 * Carries one raw observation into ResourceSourceMemory.Observe, which rejects out-of-range fields
 * and caps others, such as Quantity at 65535, before merging it into a remembered source.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>One bounded observation. <see cref="Confidence"/> 0 keeps the knowledge kind's standard value.</summary>
    public struct SourceSighting
    {
        public SourceResource Resource;
        public float X, Y, Z;
        public ushort Biome;
        public long ObjectUser;
        public uint ObjectId;
        public int Quantity;
        public bool QuantityUnknown;
        public SourceState State;
        public SourceKnowledge Knowledge;
        public bool HasToolTier;
        public byte ToolTier;
        public byte Confidence;
        public bool HasObjectId => ObjectUser != 0 || ObjectId != 0;
    }
}
