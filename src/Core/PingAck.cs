/*
 * Carries the inputs and the result of deciding whether the companion answers a ping. PingFacts is
 * an immutable bundle of already-resolved game facts. PingVerdict is the outcome: Go accepts,
 * Quiet refuses without speaking a line, and Refuse names the line's text key with up to two
 * arguments.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Everything the ping verdict needs, pre-resolved, so the decision itself
    /// does not depend on the game.
    /// </summary>
    public readonly struct PingFacts
    {
        public bool Enabled { get; }
        public bool RightOn { get; }
        public bool SinglePlayer { get; }
        public bool NpcFound { get; }
        public bool NpcReady { get; }
        public bool Fighting { get; }
        public bool Lying { get; }
        public float SecondsSinceLastPing { get; }
        public float DistanceToNpc { get; }
        public float MaxDistance { get; }
        public bool PointFinite { get; }
        public float WaterDepth { get; }
        public bool WardForbids { get; }
        /// <summary>
        /// Stores each value as given; distances, seconds and depth are not checked here for NaN or
        /// range.
        /// </summary>
        public PingFacts(bool enabled, bool rightOn, bool singlePlayer,
            bool npcFound, bool npcReady, bool fighting, bool lying,
            float secondsSinceLastPing, float distanceToNpc, float maxDistance,
            bool pointFinite, float waterDepth, bool wardForbids)
        {
            Enabled = enabled;
            RightOn = rightOn;
            SinglePlayer = singlePlayer;
            NpcFound = npcFound;
            NpcReady = npcReady;
            Fighting = fighting;
            Lying = lying;
            SecondsSinceLastPing = secondsSinceLastPing;
            DistanceToNpc = distanceToNpc;
            MaxDistance = maxDistance;
            PointFinite = pointFinite;
            WaterDepth = waterDepth;
            WardForbids = wardForbids;
        }
    }

    /// <summary>
    /// The accept or refuse outcome of a ping, with the text key of the line to
    /// speak and its arguments.
    /// </summary>
    public readonly struct PingVerdict
    {
        public bool Accepted { get; }
        /// <summary>True when the ping is refused without speaking a line.</summary>
        public bool Silent { get; }
        public string RefusalKey { get; }
        public string RefusalArg { get; }
        public string RefusalArg2 { get; }

        /// <summary>
        /// Nulls become empty strings, so a verdict built through this constructor never exposes
        /// null. A default(PingVerdict) skips the constructor and so still has null strings.
        /// </summary>
        public PingVerdict(bool accepted, bool silent, string key, string arg, string arg2)
        {
            Accepted = accepted;
            Silent = silent;
            RefusalKey = key ?? "";
            RefusalArg = arg ?? "";
            RefusalArg2 = arg2 ?? "";
        }

        public static PingVerdict Go
        {
            // Although Go is accepted, it carries ping.do.go in RefusalKey, so that property holds
            // the line to speak on acceptance as well as on refusal.
            get { return new PingVerdict(true, false, "ping.do.go", "", ""); }
        }
        public static PingVerdict Quiet
        {
            // Quiet is the only factory shown that sets Silent, and its key is empty.
            get { return new PingVerdict(false, true, "", "", ""); }
        }
        public static PingVerdict Refuse(string key)
        {
            // The one-key form passes null arguments, which the constructor turns into empty
            // strings.
            return new PingVerdict(false, false, key, null, null);
        }
        public static PingVerdict Refuse(string key, string arg, string arg2)
        {
            return new PingVerdict(false, false, key, arg, arg2);
        }
    }
}
