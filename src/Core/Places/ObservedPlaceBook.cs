/*
 * Defines the stored place record and the incoming sighting shape. ObservedPlace has internal
 * setters, so only its own assembly, mainly the book's Record, UpdateCampDetail, MarkGone and
 * MarkShared, changes a place. Its Valid property gathers every range rule that a restored record
 * must pass. PlaceSighting is the mutable input that Record validates, and it either becomes a new
 * place or is merged into an existing one.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    // One place the companion has seen. Ticks are supplied by the caller.
    public sealed class ObservedPlace
    {
        public int Id { get; internal set; }
        public ObservedPlaceKind Kind { get; internal set; }
        public ObservedPlaceSource Source { get; internal set; }
        public ObservedPlacePersistence Persistence { get; internal set; }
        public ObservedPlaceCondition Condition { get; internal set; }

        public string Detail { get; internal set; } = "";
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public float Z { get; internal set; }
        public byte Confidence { get; internal set; }
        /// <summary>
        /// Defaults to 1 so that a new instance already satisfies Valid's lower bound.
        /// </summary>
        public int Quantity { get; internal set; } = 1;
        public int Observations { get; internal set; } = 1;
        public long FirstObservedTicks { get; internal set; }
        public long LastObservedTicks { get; internal set; }

        // 0 means the place was never shared.
        public long SharedTicks { get; internal set; }
        public long ObjectUser { get; internal set; }
        public uint ObjectId { get; internal set; }

        /// <summary>
        /// Both parts being zero means the place has no object identity and is matched by position
        /// only.
        /// </summary>
        public bool HasObjectId => ObjectUser != 0 || ObjectId != 0;
        public bool NeverShared => SharedTicks == 0;
        /// <summary>
        /// False for a place that was never shared; true once the place has been observed after its
        /// last share stamp.
        /// </summary>
        public bool ChangedSinceShare => SharedTicks != 0 && LastObservedTicks > SharedTicks;

        /// <summary>
        /// MemberwiseClone makes a shallow copy; every member here is a value type or a string.
        /// </summary>
        internal ObservedPlace Clone() => (ObservedPlace)MemberwiseClone();

        /// <summary>
        /// Requires Kind to be between None (exclusive) and Camp, and keeps the first and last tick
        /// order as well as the 65535 bounds for Quantity and Observations.
        /// </summary>
        public bool Valid =>
            Id > 0 &&
            Kind != ObservedPlaceKind.None && Kind <= ObservedPlaceKind.Camp &&
            (Source == ObservedPlaceSource.ObservedByNpc || Source == ObservedPlaceSource.GivenByPlayer) &&
            Persistence <= ObservedPlacePersistence.Stable &&
            Condition <= ObservedPlaceCondition.Depleted &&
            ObservedPlaceRules.ValidDetail(Detail) &&
            Confidence <= 100 &&
            Quantity >= 1 && Quantity <= 65535 &&
            Observations >= 1 && Observations <= 65535 &&
            ObservedPlaceRules.ValidPosition(X, Y, Z) &&
            FirstObservedTicks >= 0 && LastObservedTicks >= FirstObservedTicks &&
            SharedTicks >= 0;
    }

    /// <summary>
    /// One personally observed place.
    /// </summary>
    public struct PlaceSighting
    {
        public ObservedPlaceKind Kind;
        public string Detail;
        public float X;
        public float Y;
        public float Z;
        public long ObjectUser;
        public uint ObjectId;
        /// <summary>
        /// Must be at least 1; Record clamps anything above 65535.
        /// </summary>
        public int Quantity;
        /// <summary>
        /// Gone is refused by Record; only MarkGone sets it.
        /// </summary>
        public ObservedPlaceCondition Condition;
        /// <summary>
        /// Null means the kind's default persistence.
        /// </summary>
        public ObservedPlacePersistence? Persistence;
        public bool Loaded;
        public bool Visible;
        public bool HasObjectId => ObjectUser != 0 || ObjectId != 0;
    }
}
