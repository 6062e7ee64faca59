/*
 * Holds one remembered resource source as a mutable record whose setters are internal, so only
 * code in the same assembly, such as ResourceSourceMemory, can change it. Valid checks the fields
 * against fixed ranges. Clone gives a field-by-field copy.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>One natural resource stop the companion remembers. <see cref="Id"/> is a per-world evidence id assigned by the memory.</summary>
    public sealed class ResourceSource
    {
        public int Id { get; internal set; }
        public SourceResource Resource { get; internal set; }
        public SourceKnowledge Knowledge { get; internal set; }
        public SourceState State { get; internal set; }
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public float Z { get; internal set; }
        public ushort Biome { get; internal set; }
        public byte Confidence { get; internal set; }
        /// <summary>
        /// Quantity and Observations start at 1, the lowest value Valid accepts.
        /// </summary>
        public int Quantity { get; internal set; } = 1;
        public int Observations { get; internal set; } = 1;
        public long FirstSeenTicks { get; internal set; }
        public long LastSeenTicks { get; internal set; }
        public long ObjectUser { get; internal set; }
        public uint ObjectId { get; internal set; }
        /// <summary>
        /// An object identity counts as present when either half is nonzero; when both are zero the
        /// source is known only by its position.
        /// </summary>
        public bool HasObjectId => ObjectUser != 0 || ObjectId != 0;
        public HarvestSourceKey Key => new(ObjectUser, ObjectId);
        public int EmptyAttempts { get; internal set; }
        public int DepletionMarks { get; internal set; }
        public long LastDepletionTicks { get; internal set; }
        public int Yields { get; internal set; }
        public long LastYieldTicks { get; internal set; }
        public SourceReach Reach { get; internal set; }
        public int ReachFailures { get; internal set; }
        public long LastReachTicks { get; internal set; }
        /// <summary>
        /// -1 stands for no recorded tool tier; Valid accepts -1 through 16.
        /// </summary>
        public int RequiredToolTier { get; internal set; } = -1;
        public int HarmCount { get; internal set; }
        public int MaxHarmTenths { get; internal set; }
        public long LastHarmTicks { get; internal set; }

        /// <summary>
        /// The copy is shallow, but every stored field here is a number, bool or enum value, so
        /// changing the clone does not touch the original.
        /// </summary>
        internal ResourceSource Clone() => (ResourceSource)MemberwiseClone();

        /// <summary>
        /// TryRestore requires this for each restored record. The 255 and 65535 caps match the
        /// saturating counters in ResourceSourceMemory, LastSeenTicks may not precede
        /// FirstSeenTicks, and only the first three underlying values of State and Reach pass.
        /// </summary>
        public bool Valid =>
            Id > 0 && ResourceSourceRules.ValidResource(Resource) &&
            Knowledge is SourceKnowledge.SelfSeen or SourceKnowledge.Survey or SourceKnowledge.SharedByPlayer &&
            (byte)State <= 2 && (byte)Reach <= 2 &&
            ResourceSourceRules.ValidPosition(X, Y, Z) && Confidence <= 100 && Quantity >= 1 && Quantity <= 65535 &&
            Observations >= 1 && Observations <= 65535 && FirstSeenTicks >= 0 && LastSeenTicks >= FirstSeenTicks &&
            RequiredToolTier >= -1 && RequiredToolTier <= 16 &&
            EmptyAttempts is >= 0 and <= 255 && DepletionMarks is >= 0 and <= 65535 && LastDepletionTicks >= 0 &&
            Yields is >= 0 and <= 65535 && LastYieldTicks >= 0 && ReachFailures is >= 0 and <= 255 && LastReachTicks >= 0 &&
            HarmCount is >= 0 and <= 255 && MaxHarmTenths is >= 0 and <= 65535 && LastHarmTicks >= 0;
    }
}
