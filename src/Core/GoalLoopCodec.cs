/*
 * Turns a GoalLoopGoal into a binary record followed by a SHA-256 digest, and turns such a record
 * back into a goal with a status that says what went wrong. Encode validates the goal, writes a
 * header and then every field in a fixed order, enforces the size cap and appends the digest.
 * Decode checks the size, then checks the digest before parsing anything, reads the fields in the
 * same order, and finally checks the values and the identity. Both methods must list the fields in
 * the same order, or every stored record stops decoding. GoalCommand is a small value type with a
 * factory and a readable ToString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class GoalLoopCodec
    {
        public const string Key = "lc_goal_v1";
        public const string BackupKey = "lc_goal_backup_v1";
        /// <summary>
        /// The first Int32 of every record. Decode reports "magic" as the reason when it does not
        /// match.
        /// </summary>
        public const int Magic = 0x4C4C4F47;
        public const int Version = 1;
        /// <summary>
        /// The cap applies to the payload plus the digest. Encode throws when a record is larger,
        /// and Decode reports such input as Corrupt with reason "size".
        /// </summary>
        public const int MaximumBytes = 640;
        public const int DigestBytes = 32;
        /// <summary>
        /// Only Decode uses this lower bound, and it includes the 32 digest bytes.
        /// </summary>
        public const int MinimumBytes = 96;

        public static byte[] Encode(GoalLoopGoal goal)
        {
            if (goal == null) throw new ArgumentNullException("goal");
            string reason;
            // Validation happens before any bytes are written, so Encode never produces a record
            // for an invalid goal.
            if (!goal.IsStructurallyValid(out reason)) throw new InvalidDataException("Invalid goal record: " + reason);
            using (var stream = new MemoryStream())
            {
                byte[] payload;
                // The writer is created with leaveOpen set to true. Disposing the writer flushes
                // it into the stream but leaves the stream open, so the digest can still be
                // appended below.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    // Strings are written with a 7-bit encoded length prefix followed by their
                    // UTF-8 bytes. Enum fields are written as a single byte each.
                    writer.Write(goal.World);
                    writer.Write(goal.Npc);
                    writer.Write(goal.Owner);
                    writer.Write(goal.Id);
                    writer.Write(goal.Generation);
                    writer.Write(goal.Resource);
                    writer.Write(goal.Target);
                    writer.Write((byte)goal.Mode);
                    writer.Write(goal.Radius);
                    writer.Write(goal.AnchorX);
                    writer.Write(goal.AnchorY);
                    writer.Write(goal.AnchorZ);
                    writer.Write(goal.StagingConsent);
                    writer.Write(goal.DestinationKey);
                    writer.Write((byte)goal.Phase);
                    writer.Write(goal.Paused);
                    writer.Write((byte)goal.PauseReason);
                    writer.Write((byte)goal.Block);
                    writer.Write((byte)goal.LastBlock);
                    writer.Write(goal.Harvested);
                    writer.Write(goal.Delivered);
                    writer.Write(goal.Lost);
                    writer.Write(goal.StockBaseline);
                    writer.Write(goal.StockSeen);
                    writer.Write(goal.Portions);
                    writer.Write(goal.Trips);
                    writer.Write(goal.Extensions);
                    writer.Write(goal.NoProgress);
                    writer.Write(goal.ActiveSeconds);
                    writer.Write(goal.ReturnClock);
                    writer.Write(goal.ReconcileClock);
                    writer.Write(goal.OwnCommand);
                    writer.Write(goal.PortionToken);
                    writer.Write(goal.PortionLimit);
                    writer.Write(goal.PortionCredited);
                    writer.Write(goal.TripActive);
                    writer.Write(goal.TripHeldBefore);
                    writer.Write(goal.TripChestBefore);
                    writer.Write(goal.TripChestKey);
                    writer.Write(goal.CreatedTicks);
                    writer.Write(goal.StagingPlaced);
                }
                // Takes a copy of the payload before the digest exists. The stream position stays
                // at the end, so the later Write appends the digest.
                payload = stream.ToArray();
                // For example, a 610-byte payload plus 32 digest bytes is 642, which is over 640,
                // so Encode throws.
                if (payload.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Goal record too large");
                using (var hash = SHA256.Create())
                {
                    var digest = hash.ComputeHash(payload);
                    stream.Write(digest, 0, digest.Length);
                }
                return stream.ToArray();
            }
        }

        public static GoalLoopLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            // A null input counts as Missing rather than Corrupt, so the caller can tell "nothing
            // stored" apart from "damaged".
            if (bytes == null) return new GoalLoopLoad(GoalLoadStatus.Missing, null, "");
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            try
            {
                // The last 32 bytes are the digest, and everything before them is the payload.
                int payload = bytes.Length - DigestBytes;
                using (var hash = SHA256.Create())
                {
                    var expected = hash.ComputeHash(bytes, 0, payload);
                    int diff = 0;
                    // The differences are ORed together over all 32 bytes rather than returning at
                    // the first mismatch, so the comparison always runs the full length.
                    for (int i = 0; i < DigestBytes; i++) diff |= expected[i] ^ bytes[payload + i];
                    if (diff != 0) return Bad("checksum");
                }
                // The reader only sees the payload region, so a read that runs past it ends in
                // EndOfStreamException, which the IOException filter catches.
                using (var stream = new MemoryStream(bytes, 0, payload, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic) return Bad("magic");
                    int schema = reader.ReadInt32();
                    // A different schema is reported as Unsupported instead of Corrupt, and the
                    // message carries the schema number that was read.
                    if (schema != Version) return new GoalLoopLoad(GoalLoadStatus.Unsupported, null, "schema " + schema);
                    long readWorld = reader.ReadInt64();
                    string readNpc = reader.ReadString();
                    long readOwner = reader.ReadInt64();
                    // The length limit is checked only after the whole string has been read, and
                    // the npc is the only string limited here.
                    if (readNpc.Length > 64) return Bad("npc");
                    var goal = new GoalLoopGoal { World = readWorld, Npc = readNpc, Owner = readOwner };
                    goal.Id = reader.ReadString(); goal.Generation = reader.ReadInt32(); goal.Resource = reader.ReadString();
                    goal.Target = reader.ReadInt32(); goal.Mode = (GoalQuantityMode)reader.ReadByte();
                    goal.Radius = reader.ReadSingle(); goal.AnchorX = reader.ReadSingle(); goal.AnchorY = reader.ReadSingle(); goal.AnchorZ = reader.ReadSingle();
                    goal.StagingConsent = reader.ReadBoolean(); goal.DestinationKey = reader.ReadString();
                    goal.Phase = (GoalPhase)reader.ReadByte(); goal.Paused = reader.ReadBoolean(); goal.PauseReason = (GoalInterrupt)reader.ReadByte();
                    goal.Block = (GoalBlock)reader.ReadByte(); goal.LastBlock = (GoalBlock)reader.ReadByte();
                    goal.Harvested = reader.ReadInt32(); goal.Delivered = reader.ReadInt32(); goal.Lost = reader.ReadInt32();
                    goal.StockBaseline = reader.ReadInt32(); goal.StockSeen = reader.ReadInt32(); goal.Portions = reader.ReadInt32();
                    goal.Trips = reader.ReadInt32(); goal.Extensions = reader.ReadInt32(); goal.NoProgress = reader.ReadInt32();
                    goal.ActiveSeconds = reader.ReadDouble(); goal.ReturnClock = reader.ReadDouble(); goal.ReconcileClock = reader.ReadDouble();
                    goal.OwnCommand = reader.ReadInt64(); goal.PortionToken = reader.ReadInt64(); goal.PortionLimit = reader.ReadInt32(); goal.PortionCredited = reader.ReadInt32();
                    goal.TripActive = reader.ReadBoolean(); goal.TripHeldBefore = reader.ReadInt32(); goal.TripChestBefore = reader.ReadInt32(); goal.TripChestKey = reader.ReadString();
                    goal.CreatedTicks = reader.ReadInt64(); goal.StagingPlaced = reader.ReadBoolean();
                    // Catches bytes left over that no field consumed, so a record whose content
                    // does not match this layout counts as Corrupt.
                    if (stream.Position != payload) return Bad("trailing data");
                    string values;
                    if (!goal.IsStructurallyValid(out values)) return Bad("values: " + values);
                    // Identity is checked last, so a well-formed record that belongs to another
                    // world, npc or owner is reported as Foreign rather than Corrupt.
                    if (goal.World != world || goal.Npc != npc || goal.Owner != owner) return new GoalLoopLoad(GoalLoadStatus.Foreign, null, "identity");
                    return new GoalLoopLoad(GoalLoadStatus.Ok, goal, "");
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is OverflowException || exception is InvalidDataException || exception is FormatException)
            { return Bad(exception.GetType().Name); }
        }

        private static GoalLoopLoad Bad(string reason) { return new GoalLoopLoad(GoalLoadStatus.Corrupt, null, reason); }
        /// <summary>
        /// Returns false if either array is null, including when both are null. Otherwise the
        /// arrays must match in length and in every byte.
        /// </summary>
        public static bool Same(byte[] a, byte[] b) { return a != null && b != null && a.AsSpan().SequenceEqual(b); }
    }

    public struct GoalCommand
    {
        public GoalCommandKind Kind;
        public int Units;
        public GoalInterrupt Interrupt;
        public float X, Y, Z;
        /// <summary>
        /// Interrupt and X, Y, Z keep their default values here.
        /// </summary>
        public static GoalCommand Of(GoalCommandKind kind, int units = 0) { return new GoalCommand { Kind = kind, Units = units }; }
        /// <summary>
        /// For example, Units 3 gives the kind followed by " x3", while Units 0 gives the kind
        /// alone.
        /// </summary>
        public override string ToString() { return Kind + (Units != 0 ? " x" + Units : ""); }
    }
}
