/*
 * Turns one portal-transit answer into a bounded byte blob and back, and judges a decoded answer
 * against the current world time. Encode writes the magic, schema 2, the fields in a fixed order,
 * then the SHA-256 of everything before it. TryDecode undoes that in reverse: it checks the size,
 * then the hash, then reads each field, rejects trailing bytes and runs the same Valid check
 * Encode uses. The static helpers then read the stored state and WorldSeconds to give the time
 * since a transit, whether a transit is still running, and whether an answer is fresh.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A complete portal-transition answer, encoded as one blob.
/// The blob carries a domain magic and a SHA-256 trailer.
/// Pure: this file never reads the game and never touches the network.</summary>
public sealed class PortalTransitRecord
{
    /// <summary>'L','O','P','F' — a domain magic, so random bytes never parse as a record.</summary>
    public const int Magic = 'L' << 24 | 'O' << 16 | 'P' << 8 | 'F';
    /// <summary>
    /// Bounds both the blob Encode returns and any blob TryDecode accepts.
    /// </summary>
    public const int MaximumBytes = 512;
    public const int MaximumItemCharacters = 64;

    public PortalTransitState State { get; }
    public long Id { get; }
    /// <summary>The commanding player's id, stored as a raw long.</summary>
    public long Commander { get; }
    public PortalFollowReason Reason { get; }
    public PortalKind Kind { get; }
    public string Item { get; }
    public float DepartureX { get; }
    public float DepartureY { get; }
    public float DepartureZ { get; }
    public float ExitX { get; }
    public float ExitY { get; }
    public float ExitZ { get; }
    public double WorldSeconds { get; }

    public PortalTransitRecord(PortalTransitState state, long id, long commander, PortalFollowReason reason,
        string item, float departureX, float departureY, float departureZ, float exitX, float exitY, float exitZ,
        double worldSeconds, PortalKind kind = PortalKind.World)
    {
        State = state;
        Id = id;
        Commander = commander;
        Reason = reason;
        // Carriage returns and newlines become spaces before the cut to 64 UTF-16 characters, so a
        // stored item always reads back on one line.
        string safe = (item ?? "").Replace('\r', ' ').Replace('\n', ' ');
        Item = safe.Length > MaximumItemCharacters ? safe.Substring(0, MaximumItemCharacters) : safe;
        DepartureX = departureX;
        DepartureY = departureY;
        DepartureZ = departureZ;
        ExitX = exitX;
        ExitY = exitY;
        ExitZ = exitZ;
        WorldSeconds = worldSeconds;
        Kind = kind;
    }

    /// <summary>
    /// Copies every field except state and time through the constructor, so the item is sanitised
    /// again, which has no effect on an already clean one.
    /// </summary>
    public PortalTransitRecord With(PortalTransitState state, double worldSeconds) =>
        new PortalTransitRecord(state, Id, Commander, Reason, Item,
            DepartureX, DepartureY, DepartureZ, ExitX, ExitY, ExitZ, worldSeconds, Kind);

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Every field must be a real value: an unknown state/reason byte or a non-finite float
    /// is rejected rather than trusted.</summary>
    private static bool Valid(PortalTransitRecord r) =>
        Enum.IsDefined(typeof(PortalTransitState), r.State) && r.State != PortalTransitState.None &&
        Enum.IsDefined(typeof(PortalFollowReason), r.Reason) && Enum.IsDefined(typeof(PortalKind), r.Kind) &&
        r.Id != 0 &&
        Finite(r.DepartureX) && Finite(r.DepartureY) && Finite(r.DepartureZ) &&
        Finite(r.ExitX) && Finite(r.ExitY) && Finite(r.ExitZ) &&
        !double.IsNaN(r.WorldSeconds) && !double.IsInfinity(r.WorldSeconds) && r.WorldSeconds >= 0;

    /// <summary>
    /// Throws InvalidDataException instead of returning a partial blob, either when Valid fails or
    /// when the result would pass MaximumBytes.
    /// </summary>
    public byte[] Encode()
    {
        if (!Valid(this))
            throw new InvalidDataException("Invalid portal record");
        // leaveOpen keeps body usable after the writer is disposed, because the hash is appended
        // to the same stream afterwards.
        using var body = new MemoryStream();
        byte[] data;
        using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(2); // schema version; any other version is refused
            writer.Write((byte)State);
            writer.Write(Id);
            writer.Write(Commander);
            writer.Write((byte)Reason);
            writer.Write((byte)Kind);
            // BinaryWriter writes a length prefix and then the UTF-8 bytes, and ReadString in
            // TryDecode reads that same layout back.
            writer.Write(Item);
            writer.Write(DepartureX);
            writer.Write(DepartureY);
            writer.Write(DepartureZ);
            writer.Write(ExitX);
            writer.Write(ExitY);
            writer.Write(ExitZ);
            writer.Write(WorldSeconds);
        }
        // Snapshot of the body alone, which is what the hash covers; the returned array is this
        // body followed by its 32-byte hash.
        data = body.ToArray();
        using (SHA256 sha = SHA256.Create())
            body.Write(sha.ComputeHash(data), 0, 32);
        // The fixed fields take 59 bytes and the hash 32, so with an empty item (1-byte prefix) a
        // record is 92 bytes; only the item's UTF-8 length moves the total toward 512.
        if (body.Length > MaximumBytes)
            throw new InvalidDataException("Portal record too large");
        return body.ToArray();
    }

    public static bool TryDecode(byte[] blob, out PortalTransitRecord record, out string error)
    {
        record = null;
        error = "";
        try
        {
            // 40 is the 32-byte hash plus the 8 bytes of magic and schema, the least a blob needs
            // before any field can be read.
            if (blob == null || blob.Length < 40 || blob.Length > MaximumBytes)
                throw new InvalidDataException("Invalid portal record size");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] expected = sha.ComputeHash(blob, 0, blob.Length - 32);
                // XOR differences are OR-ed over all 32 bytes, so every byte is compared before
                // the decision instead of stopping at the first mismatch.
                int diff = 0;
                for (int i = 0; i < 32; i++)
                    diff |= expected[i] ^ blob[blob.Length - 32 + i];
                if (diff != 0)
                    throw new InvalidDataException("Portal record checksum mismatch");
            }
            // The reader sees only the body without the hash, so the position check below catches
            // extra bytes between the last field and the hash.
            using (var mem = new MemoryStream(blob, 0, blob.Length - 32, false))
            using (var reader = new BinaryReader(mem, Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic || reader.ReadInt32() != 2)
                    throw new InvalidDataException("Unknown portal record schema");
                byte state = reader.ReadByte();
                long id = reader.ReadInt64();
                long commander = reader.ReadInt64();
                PortalFollowReason reason = (PortalFollowReason)reader.ReadByte();
                PortalKind kind = (PortalKind)reader.ReadByte();
                string item = reader.ReadString();
                float dx = reader.ReadSingle();
                float dy = reader.ReadSingle();
                float dz = reader.ReadSingle();
                float ex = reader.ReadSingle();
                float ey = reader.ReadSingle();
                float ez = reader.ReadSingle();
                double at = reader.ReadDouble();
                var decoded = new PortalTransitRecord((PortalTransitState)state, id, commander, reason,
                    item, dx, dy, dz, ex, ey, ez, at, kind);
                if (mem.Position != mem.Length) throw new InvalidDataException("Trailing portal record bytes");
                // The length test uses the raw string read from the blob, because the constructor
                // has already cut decoded.Item to 64 characters.
                if (!Valid(decoded) || item.Length > MaximumItemCharacters)
                    throw new InvalidDataException("Portal record contains an impossible value");
                record = decoded;
                return true;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException or FormatException or IOException)
        {
            // Only the listed exception types become a false result with this message; any other
            // exception still propagates to the caller.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Seconds since the last committed or arrived transit; +infinity when there is none.
    /// A stamp in the future counts as zero.</summary>
    public static float SecondsSinceLastTransit(PortalTransitRecord record, double now)
    {
        // A null record or any state other than Committed or Arrived gives infinity, so Evaluate's
        // check against MinInterval never refuses on it.
        if (record == null || (record.State != PortalTransitState.Committed && record.State != PortalTransitState.Arrived))
            return float.PositiveInfinity;
        double age = now - record.WorldSeconds;
        if (age < 0 || double.IsNaN(age)) return 0f;
        // Clamping before the cast keeps a huge age at float.MaxValue rather than letting it turn
        // into infinity.
        return (float)Math.Min(age, float.MaxValue);
    }

    /// <summary>
    /// The 90 s limit has the same value as PortalArrivalRules.TimeoutSeconds; a stamp in the
    /// future gives a negative age and so still counts as in progress.
    /// </summary>
    public static bool InProgress(PortalTransitRecord record, double now) =>
        record != null && record.State == PortalTransitState.Committed && now - record.WorldSeconds < 90d;

    /// <summary>A record is a fresh answer only if it was published at or before now and at most 900 s ago;
    /// a record stamped in the future is refused.</summary>
    public static bool IsFreshAnswer(PortalTransitRecord record, double now) =>
        record != null && now >= record.WorldSeconds && now - record.WorldSeconds <= 900d;
}
