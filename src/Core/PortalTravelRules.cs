/*
 * Pure decision rules for a companion's trip to and through a portal, plus the trip state that
 * must survive a save. Evaluate turns one snapshot of facts into a verdict by checking in a fixed
 * order: valid numbers, command ownership, pairing, world, boss and cargo blocks, retry and
 * interval limits, then distance and exit loading. OrderIsStale, RestoredPhase and ResolveCrossing
 * decide what a stored trip means once time has passed or the game has reloaded. PortalStallClock
 * measures one continuous stall. PortalTravelRecord packs a trip into a SHA-256-trailed binary
 * blob and checks every field when reading it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class PortalTravelRules
{
    /// <summary>
    /// Schema 2 adds OrderStartedAt to the blob. TryDecode still accepts schema 1 blobs and gives
    /// them an order time of 0.
    /// </summary>
    public const int Schema      = 2;
    public const int LegacySchema = 1;
    public const float DriverEnterRadius = 1.6f;
    public const float FallbackEnterRadius = 2.6f;
    public const float DriveFreshSeconds = 1f;
    /// <summary>
    /// With the limit at 1, any recorded attempt makes Evaluate refuse with CrossingFailed, so a
    /// crossing is never retried.
    /// </summary>
    public const int   MaxAttempts = 1;
    /// <summary>
    /// ResolveCrossing fails a crossing once more than this many seconds pass without a decisive
    /// transit state.
    /// </summary>
    public const float CrossingCapSeconds = 15f;
    /// <summary>
    /// OrderIsStale expires a walk-to-entry order older than 300 seconds.
    /// </summary>
    public const float OrderMaxAgeSeconds = 300f;
    public const float NearStallSeconds = 8f;

    public static float LegTimeoutSeconds(float distance)
        => HomeRules.TimeoutSeconds(distance);

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    public static PortalTravelVerdict Evaluate(in PortalTravelFacts f)
    {
        PortalTravelVerdict Refuse(PortalTravelReason reason)
            => new PortalTravelVerdict(PortalTravelOutcome.Refused, reason);

        // Bad numbers refuse before any other check. SecondsSinceLastTransit is only rejected when
        // NaN, so positive infinity passes the interval check, while negative infinity is below 30
        // and refuses there.
        if (!Finite(f.DistanceToEntry) || f.DistanceToEntry < 0f ||
            !Finite(f.EnterRadius) || f.EnterRadius <= 0f ||
            !Finite(f.ExitWaitSeconds) || f.ExitWaitSeconds < 0f ||
            float.IsNaN(f.SecondsSinceLastTransit) || f.Attempts < 0)
            return Refuse(PortalTravelReason.InvalidFacts);

        // A changed command or an ended retreat cancels rather than refuses. ReasonIsSilent
        // reports both of these reasons as silent, and ForReason gives them no sentence.
        if (f.CommandChanged || !f.Retreating)
            return new PortalTravelVerdict(PortalTravelOutcome.Cancelled, PortalTravelReason.NewCommand);
        if (!f.Executor)
            return new PortalTravelVerdict(PortalTravelOutcome.Cancelled, PortalTravelReason.NotExecutor);
        if (!f.PortalKnown)
            return Refuse(PortalTravelReason.NoPortalNear);
        if (!f.ExitKnown)
            return Refuse(PortalTravelReason.Unpaired);
        if (f.WorldBlocksPortals)
            return Refuse(PortalTravelReason.WorldBlocked);
        if (f.BossBlocksPortals)
            return Refuse(PortalTravelReason.BossBlocked);
        if (!f.CargoTeleportable)
            return Refuse(PortalTravelReason.Cargo);
        if (f.ExitBiomeUnready)
            return Refuse(PortalTravelReason.BiomeUnready);
        // For example, Attempts 1 against MaxAttempts 1 refuses with CrossingFailed before the
        // interval is even looked at.
        if (f.Attempts >= MaxAttempts)
            return Refuse(PortalTravelReason.CrossingFailed);
        // Fewer than 30 seconds since the last transit refuses: 12.5 refuses, 30 passes.
        if (f.SecondsSinceLastTransit < 30f)
            return Refuse(PortalTravelReason.Interval);
        // An active transit only defers. It is checked after all refusals, so a blocked trip is
        // refused even while a transit runs.
        if (f.TransitInProgress)
            return new PortalTravelVerdict(PortalTravelOutcome.Deferred, PortalTravelReason.Busy);

        // Outside the enter radius the NPC walks first. For example, distance 4 with radius 1.6
        // lands here. A missing path refuses before danger is checked, so danger only defers a
        // trip that has a path.
        if (f.DistanceToEntry > f.EnterRadius)
        {
            if (!f.PathExists)
                return Refuse(PortalTravelReason.NoPath);
            if (f.Danger)
                return new PortalTravelVerdict(PortalTravelOutcome.Deferred, PortalTravelReason.Danger);
            return new PortalTravelVerdict(PortalTravelOutcome.Walk, PortalTravelReason.None);
        }

        // Close to the portal.
        if (f.Danger)
            return new PortalTravelVerdict(PortalTravelOutcome.Deferred, PortalTravelReason.Danger);
        // Inside the radius, a loaded exit starts the crossing. Otherwise the NPC waits:
        // ExitWaitSeconds of 10 still waits, while 10.5 refuses with ExitNotLoaded.
        if (f.ExitLoaded)
            return new PortalTravelVerdict(PortalTravelOutcome.Transit, PortalTravelReason.None);
        if (f.ExitWaitSeconds > 10f)
            return Refuse(PortalTravelReason.ExitNotLoaded);
        return new PortalTravelVerdict(PortalTravelOutcome.WaitExit, PortalTravelReason.None);
    }

    /// <summary>
    /// Only the WalkToEntry phase can expire. Every other phase returns false whatever the times
    /// are.
    /// </summary>
    public static bool OrderIsStale(PortalTravelPhase phase, double orderStartedAt,
                                    double now)
    {
        if (phase != PortalTravelPhase.WalkToEntry)
            return false;
        // Non-finite or non-positive times count as stale. So a schema 1 record, decoded with
        // order time 0, is expired whenever it is still walking to the entry.
        if (double.IsNaN(orderStartedAt) || double.IsInfinity(orderStartedAt) ||
            orderStartedAt <= 0 || double.IsNaN(now) || double.IsInfinity(now) ||
            now <= 0)
            return true;
        // A negative age also counts as stale. For example, started at 100 with now at 450 gives
        // an age of 350, which is over 300 and stale.
        double age = now - orderStartedAt;
        return age < 0 || age > OrderMaxAgeSeconds;
    }

    public static PortalTravelOutcome GotoOutcome(bool danger)
        => danger ? PortalTravelOutcome.Deferred : PortalTravelOutcome.Walk;

    /// <summary>
    /// After a reload, a stored Crossing becomes AfterExit only when the transit was Committed or
    /// Arrived no earlier than one second before this crossing began. An older transit belongs to
    /// an earlier crossing and drops the phase to None. With the crossing at 200, a transit at
    /// 199.5 gives AfterExit and one at 198 gives None. Other phases come back unchanged.
    /// </summary>
    public static PortalTravelPhase RestoredPhase(PortalTravelPhase stored,
        PortalTransitState transit, double transitWorldSeconds, double crossingStartedAt)
    {
        if (stored != PortalTravelPhase.Crossing)
            return stored;
        return transit is PortalTransitState.Committed or PortalTransitState.Arrived
                && transitWorldSeconds >= crossingStartedAt - 1.0
            ? PortalTravelPhase.AfterExit
            : PortalTravelPhase.None;
    }

    /// <summary>
    /// Polled during a crossing. Success reuses RestoredPhase's rule, and a Refused or Abandoned
    /// transit from this crossing fails it. Otherwise the call waits until elapsed exceeds 15
    /// seconds; a NaN elapsed fails at once.
    /// </summary>
    public static PortalCrossingResolution ResolveCrossing(PortalTransitState transit,
        double transitWorldSeconds, double crossingStartedAt, double elapsedSeconds)
    {
        if (RestoredPhase(PortalTravelPhase.Crossing, transit,
                transitWorldSeconds, crossingStartedAt) == PortalTravelPhase.AfterExit)
            return PortalCrossingResolution.AfterExit;
        if (transit is PortalTransitState.Refused or PortalTransitState.Abandoned
            && transitWorldSeconds >= crossingStartedAt - 1.0)
            return PortalCrossingResolution.Failed;
        return double.IsNaN(elapsedSeconds) ||
               elapsedSeconds > CrossingCapSeconds
            ? PortalCrossingResolution.Failed
            : PortalCrossingResolution.Wait;
    }

    /// <summary>
    /// Clears names, then adds at most maximum distinct, non-empty item names and returns the
    /// count. Pass 0 takes items with ToolTier 1000 or more whether or not BlocksTeleport flags
    /// them. Pass 1 takes the remaining items that BlocksTeleport flags, so heavy items always come
    /// first.
    /// </summary>
    public static int FindBlockingItems(IReadOnlyList<PortalCargoItem> items,
        bool allowAllItems, bool teleportAllKey, List<string> names, int maximum)
    {
        names.Clear();
        if (items == null) return 0;
        for (int phase = 0; phase < 2; phase++) foreach (var item in items)
        {
            bool heavy = item.ToolTier >= 1000;
            if (phase == 0 ? !heavy
                : heavy || !PortalFollowRules.BlocksTeleport(item, allowAllItems, teleportAllKey))
                continue;
            if (item.Name.Length == 0 || names.Contains(item.Name))
                continue;
            // The limit is checked before adding, so reaching it returns at once. With maximum 2
            // and three blockers, the result is 2.
            if (names.Count >= maximum) return names.Count;
            names.Add(item.Name);
        }
        return names.Count;
    }

    public static bool ReasonIsSilent(PortalTravelReason reason)
        => reason is PortalTravelReason.NewCommand or PortalTravelReason.NotExecutor;
}

/// <summary>
/// Times one continuous stall. The first stalled step only starts the clock, later stalled steps
/// compare against that start, and any non-stalled step stops the clock.
/// </summary>
public sealed class PortalStallClock
{
    private bool running;
    private double since;
    public bool Running => running;
    public void Reset() => running = false;
    public bool Step(double now, bool stalled, float limitSeconds)
    {
        if (!stalled) { running = false; return false; }
        if (!running) { running = true; since = now; return false; }
        // For example, started at 10 with a limit of 8: a step at 17 returns false, and from 18 on
        // it returns true until the stall ends or Reset is called.
        return now - since >= limitSeconds;
    }
}

/// <summary>
/// Immutable snapshot of one trip. With copies it, changing only the phase and crossing time.
/// </summary>
public sealed class PortalTravelRecord
{
    public const int Magic = 0x5254504C; // "LPTR"
    /// <summary>
    /// Bound on the whole blob including the 32-byte hash. Encode throws above it, and TryDecode
    /// rejects larger input.
    /// </summary>
    public const int MaximumBytes = 512;
    public PortalTravelMode Mode { get; }
    public PortalTravelPhase Phase { get; }
    public long Token { get; }
    public string Tag { get; }
    public string EntryId { get; }
    public PortalPoint Entry { get; }
    public PortalPoint Exit { get; }
    public PortalPoint Destination { get; }
    public double CrossingStartedAt { get; }
    public double OrderStartedAt { get; }

    public PortalTravelRecord(PortalTravelMode mode, PortalTravelPhase phase, long token,
        string tag, string entryId, PortalPoint entry, PortalPoint exit,
        PortalPoint destination, double crossingStartedAt,
        double orderStartedAt = 0d)
    {
        Mode = mode; Phase = phase; Token = token;
        Tag = PortalTags.Clean(tag, 24);
        EntryId = PortalTags.Clean(entryId, 40);
        Entry = entry; Exit = exit; Destination = destination;
        CrossingStartedAt = crossingStartedAt;
        OrderStartedAt = orderStartedAt;
    }

    public PortalTravelRecord With(PortalTravelPhase phase, double crossingStartedAt)
        => new PortalTravelRecord(Mode, phase, Token, Tag, EntryId, Entry, Exit,
            Destination, crossingStartedAt, OrderStartedAt);

    /// <summary>
    /// Shared by Encode and TryDecode. It rejects an undefined or None mode or phase, a zero token,
    /// non-finite points, and negative or non-finite times.
    /// </summary>
    private static bool Valid(PortalTravelRecord r)
        => Enum.IsDefined(typeof(PortalTravelMode), r.Mode) &&
           r.Mode != PortalTravelMode.None &&
           Enum.IsDefined(typeof(PortalTravelPhase), r.Phase) &&
           r.Phase != PortalTravelPhase.None &&
           r.Token != 0 && r.Entry.Finite && r.Exit.Finite && r.Destination.Finite &&
           !double.IsNaN(r.CrossingStartedAt) && !double.IsInfinity(r.CrossingStartedAt) &&
           r.CrossingStartedAt >= 0 && !double.IsNaN(r.OrderStartedAt) &&
           !double.IsInfinity(r.OrderStartedAt) && r.OrderStartedAt >= 0;

    /// <summary>
    /// Layout: magic, schema, mode and phase bytes, token, two length-prefixed UTF-8 strings, nine
    /// floats, two doubles, then the SHA-256 of every preceding byte.
    /// </summary>
    public byte[] Encode()
    {
        if (!Valid(this))
            throw new InvalidDataException("Invalid portal travel record");
        using var m = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed. Disposal flushes the
        // writer, so the payload is read only after this block.
        using (var w = new BinaryWriter(m, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Magic); w.Write(PortalTravelRules.Schema); w.Write((byte)Mode);
            w.Write((byte)Phase); w.Write(Token); w.Write(Tag);
            w.Write(EntryId);
            w.Write(Entry.X); w.Write(Entry.Y); w.Write(Entry.Z);
            w.Write(Exit.X); w.Write(Exit.Y); w.Write(Exit.Z);
            w.Write(Destination.X); w.Write(Destination.Y); w.Write(Destination.Z);
            w.Write(CrossingStartedAt); w.Write(OrderStartedAt);
        }
        byte[] payload = m.ToArray();
        using var sha = SHA256.Create();
        // The digest is appended to the same stream, so the blob ends with the 32 hash bytes that
        // TryDecode checks.
        m.Write(sha.ComputeHash(payload), 0, 32);
        if (m.Length > MaximumBytes)
            throw new InvalidDataException("Portal travel record too large");
        return m.ToArray();
    }

    /// <summary>
    /// Returns false with a null record and the exception message in error for any of the caught
    /// exception kinds.
    /// </summary>
    public static bool TryDecode(byte[] blob, out PortalTravelRecord record,
        out string error)
    {
        record = null; error = "";
        try
        {
            // The minimum of 40 bytes is the 32-byte hash plus the 8 bytes of magic and schema.
            if (blob == null || blob.Length < 40 || blob.Length > MaximumBytes)
                throw new InvalidDataException("Invalid portal travel record size");
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(blob, 0, blob.Length - 32);
                int diff = 0;
                // All 32 bytes are folded into diff before the test, rather than stopping at the
                // first difference.
                for (int i = 0; i < 32; i++)
                    diff |= hash[i] ^ blob[blob.Length - 32 + i];
                if (diff != 0)
                    throw new InvalidDataException("Portal travel record checksum mismatch");
            }
            // The reader sees only the payload, never the trailing hash.
            using var m = new MemoryStream(blob, 0, blob.Length - 32, writable: false);
            using var r = new BinaryReader(m, Encoding.UTF8);
            if (r.ReadInt32() != Magic)
                throw new InvalidDataException("Unknown portal travel schema");
            int schema = r.ReadInt32();
            if (schema != PortalTravelRules.Schema && schema != PortalTravelRules.LegacySchema)
                throw new InvalidDataException("Unknown portal travel schema");
            byte mode = r.ReadByte();
            var phase = (PortalTravelPhase)r.ReadByte();
            long token = r.ReadInt64();
            string tag = r.ReadString();
            string entryId = r.ReadString();
            var entry = new PortalPoint(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var exit = new PortalPoint(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var destination = new PortalPoint(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            double crossing = r.ReadDouble();
            // Schema 1 blobs carry no order time and decode it as 0.
            double order = schema == PortalTravelRules.Schema ? r.ReadDouble() : 0;
            var candidate = new PortalTravelRecord((PortalTravelMode)mode, phase, token,
                tag, entryId, entry, exit, destination, crossing, order);
            // Every payload byte must be consumed, so a blob with extra data after the last field
            // is rejected.
            if (m.Position != m.Length)
                throw new InvalidDataException("Trailing portal travel bytes");
            // The length limits apply to the strings exactly as read, before any cleaning in the
            // constructor.
            if (!Valid(candidate) || tag.Length > 24 ||
                entryId.Length > 40)
                throw new InvalidDataException("Portal travel record contains an impossible value");
            record = candidate;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException ||
                                   ex is ArgumentException || ex is FormatException ||
                                   ex is IOException)
        {
            error = ex.Message; return false;
        }
    }
}
