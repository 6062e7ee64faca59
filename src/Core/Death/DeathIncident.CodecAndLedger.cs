/*
 * Holds the record of one companion death, turns it into a binary packet with a checksum, and
 * keeps a small ledger of such records for one world and commander. DeathIncident carries the
 * captured facts and the recovery progress, and checks its own limits in Validate.
 * DeathIncidentCodec runs Validate before writing and again after reading, so a record only
 * round-trips when it passes. DeathLedger accepts records only for its own world and commander,
 * stores copies made by an encode-decode round trip, and merges a later phase into a known id. It
 * evicts the oldest closed record once more than six are held, and credits recovered units to item
 * lines, which moves an incident from Pending to Partial to Recovered.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Death;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Mutable record of one death. The caps below are the bounds Validate enforces, and the codec
/// relies on them because it writes each list count as a single byte.
/// </summary>
public sealed class DeathIncident
{
    /// <summary>
    /// Ids are 32 lowercase hex digits, the form NewId produces from a Guid formatted with "N".
    /// </summary>
    public const int IdLength = 32;
    /// <summary>
    /// Validate and the codec also use this as the 48-character bound for damage-source, threat and
    /// killer names, and use MaximumEvents as the 64-character bound for item prefabs.
    /// </summary>
    public const int MaximumItems = 48;
    public const int MaximumThreats = 8;
    public const int MaximumPreviousSources = 8;
    public const int MaximumEffects = 12;
    public const int MaximumAttempts = 8;
    public const int MaximumEvents = 64;
    public const int MaximumText = 200;

    public string Id = "";
    public long WorldUid;
    public string NpcId = "";
    public long Commander;
    public long UtcTicks;
    public double WorldSeconds;
    public float X;
    public float Y;
    public float Z;
    public string Biome = "";
    public string Task = "";
    public string TaskStatus = "";
    public string LastConfirmedStage = "";
    /// <summary>
    /// -1 marks that no stage age was recorded; Validate only requires it to be finite.
    /// </summary>
    public float LastConfirmedAgeSeconds = -1f;
    public DeathDamageSource? Lethal;
    public readonly List<DeathDamageSource> Previous = [];
    public float Health;
    public float MaxHealth;
    public float Stamina;
    public float MaxStamina;
    public string FoodSummary = "";
    public readonly List<string> Effects = [];
    public readonly List<DeathItem> Items = [];
    public float CargoWeight;
    /// <summary>
    /// -1 means the count was not taken; Validate accepts -1..255, the same range as KnownPortals.
    /// </summary>
    public int VisibleThreatCount = -1;
    public readonly List<DeathThreat> Threats = [];
    public DeathTriState RetreatPathKnown;
    public bool HasSafePlace;
    public float SafeX;
    public float SafeY;
    public float SafeZ;
    public int KnownPortals = -1;
    public string Transport = "";
    public DeathConfidence Confidence;
    public DeathPhase Phase;
    public float DropX;
    public float DropY;
    public float DropZ;
    public float DropRadius;
    public int DroppedStacks;
    public long DropWorldTicks;
    public string ParentIncidentId = "";
    public DeathIncidentStatus Status;
    public readonly List<DeathRecoveryAttempt> Attempts = [];
    public readonly List<DeathEvent> Events = [];
    public DeathKiller? Killer;
    /// <summary>Day count and fraction of the day (0..1) at the death.</summary>
    public int GameDay;
    public float DayTime;
    public string Weather = "";
    public float Wind;
    public bool Sheltered;
    /// <summary>Share of the sky covered above the head, 0..1.</summary>
    public float CoverPercent;
    /// <summary>Facts still unestablished; a capture clears each flag once its fact is in.</summary>
    public DeathOmissions Omissions = DeathOmissions.Exposure;
    /// <summary>Inventory entries at death by kind, each counted before stacks merge; 0..255.</summary>
    public int EquippedItems;
    public int LooseItems;
    public int PreservedStationItems;

    /// <summary>
    /// A drop site exists only once Phase has moved past its default value and at least one stack
    /// was dropped. LatestRecoverable and OpenCount both require it.
    /// </summary>
    public bool HasDropSite => Phase > default(DeathPhase) && DroppedStacks > 0;

    /// <summary>
    /// Sum of Remaining over all item lines, 0 for an empty list. NoteRecovered marks the incident
    /// Recovered when this reaches 0.
    /// </summary>
    public int RemainingUnits
    {
        get
        {
            var total = 0;
            foreach (var item in Items)
                total += item.Remaining;
            return total;
        }
    }

    /// <summary>
    /// Number of item lines that still have units outstanding.
    /// </summary>
    public int RemainingStacks
    {
        get
        {
            var total = 0;
            foreach (var item in Items)
                if (item.Remaining > 0)
                    total++;
            return total;
        }
    }

    /// <summary>
    /// Pending and Partial count as open; any other status is closed, and closed incidents are
    /// evicted from the ledger first.
    /// </summary>
    public bool IsOpen => Status == DeathIncidentStatus.Pending || Status == DeathIncidentStatus.Partial;

    /// <summary>
    /// Appends an attempt while keeping at most MaximumAttempts. When full, it drops the earliest
    /// attempt whose outcome is not Died and repeats until there is room, so Died attempts are
    /// never dropped here. If every held attempt is Died the new one is refused with false; null is
    /// refused too.
    /// </summary>
    public bool AddAttempt(DeathRecoveryAttempt attempt)
    {
        if (attempt is null)
            return false;
        // This is a loop rather than a single removal because the public list may already hold
        // more than the cap.
        while (Attempts.Count >= MaximumAttempts)
        {
            var closed = -1;
            for (var index = 0; index < Attempts.Count; index++)
                if (Attempts[index].Outcome != DeathAttemptOutcome.Died)
                {
                    closed = index;
                    break;
                }

            if (closed < 0)
                return false;
            Attempts.RemoveAt(closed);
        }

        Attempts.Add(attempt);
        return true;
    }

    /// <summary>
    /// Returns one above the highest number held, not the count, so numbers stay unique after
    /// AddAttempt drops entries. An empty list gives 1; numbers 2, 5 and 3 give 6.
    /// </summary>
    public int NextAttemptNumber()
    {
        var highest = 0;
        foreach (var attempt in Attempts)
            if (attempt.Number > highest)
                highest = attempt.Number;
        return highest + 1;
    }

    /// <summary>
    /// Produces 32 lowercase hex digits, which ValidId accepts.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Records a fact source that failed during capture as a journal line at the moment of death,
    /// so the record shows what it lacks. A full journal takes no more lines.
    /// </summary>
    public void Omit(string what)
    {
        // The cap matches the journal limit in Validate, so an omission line never makes the
        // record invalid on count.
        if (Events.Count >= MaximumEvents)
            return;
        // SecondsBeforeDeath 0 pins the line at the death itself. Clean strips control characters
        // and clips to 160, so the text passes the event check in Validate.
        Events.Add(new DeathEvent { SecondsBeforeDeath = 0f, Kind = DeathEventKind.Notice, Text = Clean("omitted " + what, 160) });
    }

    /// <summary>
    /// A name or label cleaned as <see cref="Clean"/> does and clipped to 40 characters, the
    /// shortest text field a record holds, so the result fits any of them.
    /// </summary>
    public static string ClipProper(string? value) => Clean(value, 40);

    /// <summary>
    /// The first slot of a new item line: slot 0, not worn, with the whole stack still pending.
    /// </summary>
    public static DeathItemSlot ItemSlot(string prefab, int stack, int quality, float durability, float durabilityMax) =>
        new DeathItemSlot(prefab, false, 0, stack, stack, quality, durability, durabilityMax);

    /// <summary>
    /// Checks every bounded field and returns false at the first breach, with a short group code in
    /// reason such as "id", "position" or "item"; reason stays empty on success. Enum ranges other
    /// than the source kind are not checked here; TryDecode checks them. Encode, TryDecode,
    /// DeathLedger.Add and Replace all depend on this method.
    /// </summary>
    public bool Validate(out string reason)
    {
        reason = "";
        // The record's own id is required. NpcId and ParentIncidentId may be empty, but must be
        // well formed when set.
        if (!ValidId(Id))
            return Fail(out reason, "id");
        if (NpcId.Length > 0 && !ValidId(NpcId))
            return Fail(out reason, "npc");
        if (ParentIncidentId.Length > 0 && !ValidId(ParentIncidentId))
            return Fail(out reason, "parent");
        // Zero world or commander is treated as unset, matching the DeathLedger constructor.
        if (WorldUid == 0)
            return Fail(out reason, "world");
        if (Commander == 0)
            return Fail(out reason, "commander");
        if (UtcTicks < 0 || !Finite(WorldSeconds) || WorldSeconds < 0)
            return Fail(out reason, "time");
        // Horizontal coordinates must lie within ±100000, and height within -10000..100000.
        if (!Finite(X) || !Finite(Y) || !Finite(Z) || Math.Abs(X) > 100000 || Math.Abs(Z) > 100000 || Y < -10000 || Y > 100000)
            return Fail(out reason, "position");
        if (!Finite(Health) || !Finite(MaxHealth) || !Finite(Stamina) || !Finite(MaxStamina) || !Finite(CargoWeight))
            return Fail(out reason, "vitals");
        if (!Text(Biome, 40) || !Text(Task, 80) || !Text(TaskStatus, MaximumText) || !Text(LastConfirmedStage, MaximumText) || !Text(FoodSummary, MaximumText) || !Text(Transport, 40))
            return Fail(out reason, "text");
        if (!Finite(LastConfirmedAgeSeconds))
            return Fail(out reason, "stage");
        if (Lethal is not null && !ValidSource(Lethal))
            return Fail(out reason, "lethal");
        if (Killer is not null && !Killer.Valid)
            return Fail(out reason, "killer");
        if (Previous.Count > MaximumPreviousSources)
            return Fail(out reason, "previous");
        foreach (var source in Previous)
            if (!ValidSource(source))
                return Fail(out reason, "previous");
        if (Effects.Count > MaximumEffects)
            return Fail(out reason, "effects");
        foreach (var effect in Effects)
            if (!Text(effect, 40))
                return Fail(out reason, "effects");
        if (Items.Count > MaximumItems)
            return Fail(out reason, "items");
        // Prefab length is bounded by 64 and must not be empty. Stack must be 1..65535, quality
        // 1..16, durability -1..100, and Recovered 0..Stack.
        foreach (var item in Items)
            if (!Text(item.Prefab, MaximumEvents) || item.Prefab.Length == 0 || item.Stack < 1 || item.Stack > 65535 || item.Quality < 1 || item.Quality > 16
                || item.DurabilityPercent < -1 || item.DurabilityPercent > 100 || item.Recovered < 0 || item.Recovered > item.Stack)
                return Fail(out reason, "item");
        if (VisibleThreatCount < -1 || VisibleThreatCount > 255 || Threats.Count > MaximumThreats)
            return Fail(out reason, "threats");
        foreach (var threat in Threats)
            if (!Text(threat.Name, MaximumItems) || !Finite(threat.DistanceMeters) || threat.DistanceMeters < 0 || !Finite(threat.X) || !Finite(threat.Z))
                return Fail(out reason, "threat");
        if (!Finite(SafeX) || !Finite(SafeY) || !Finite(SafeZ) || KnownPortals < -1 || KnownPortals > 255)
            return Fail(out reason, "safe");
        // Drop fields are checked even before any drop happens, so they must stay finite. The
        // radius must be 0..64, with at most 255 dropped stacks.
        if (!Finite(DropX) || !Finite(DropY) || !Finite(DropZ) || !Finite(DropRadius) || DropRadius < 0 || DropRadius > 64 || DroppedStacks < 0 || DroppedStacks > 255 || DropWorldTicks < 0)
            return Fail(out reason, "drop");
        if (Attempts.Count > MaximumAttempts)
            return Fail(out reason, "attempts");
        foreach (var attempt in Attempts)
            if (attempt.Number < 1 || attempt.Number > 255 || attempt.SideDegrees is < -360 or > 360 || !Finite(attempt.WorldSeconds))
                return Fail(out reason, "attempt");
        if (Events.Count > MaximumEvents)
            return Fail(out reason, "events");
        foreach (var ev in Events)
            if (!Finite(ev.SecondsBeforeDeath) || ev.SecondsBeforeDeath < 0 || !Text(ev.Text, 160))
                return Fail(out reason, "event");
        return true;
    }

    /// <summary>
    /// Requires exactly IdLength characters, each 0-9 or a-f; uppercase hex fails.
    /// </summary>
    public static bool ValidId(string? id)
    {
        if (id is null || id.Length != IdLength)
            return false;
        foreach (var character in id)
        {
            var valid = character is >= '0' and <= '9' || character is >= 'a' and <= 'f';
            if (!valid)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The source fails when its kind is above Unknown, its name is over 48 characters, damage is
    /// outside 0 to just under 10000000, distance is below -1, or its timing is negative. A
    /// distance of exactly -1 is allowed.
    /// </summary>
    private static bool ValidSource(DeathDamageSource source) =>
        source.Kind <= DeathSourceKind.Unknown && Text(source.Name, MaximumItems) &&
        Finite(source.Damage) && source.Damage is >= 0 and < 10000000 && Finite(source.DistanceMeters) && source.DistanceMeters >= -1 && Finite(source.SecondsBeforeDeath) && source.SecondsBeforeDeath >= 0;

    private static bool Fail(out string reason, string code)
    {
        reason = code;
        return false;
    }

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Unlike Clean, this only tests: null, an over-long value or any control character fails, and
    /// empty passes.
    /// </summary>
    internal static bool Text(string? value, int maximum)
    {
        if (value is null || value.Length > maximum)
            return false;
        foreach (var character in value)
            if (char.IsControl(character))
                return false;
        return true;
    }

    /// <summary>
    /// Collapses each run of control characters to one space, drops surrogate code units so
    /// characters outside the Basic Multilingual Plane vanish entirely, stops at maximum characters
    /// and trims. For example, "a\r\nb" becomes "a b", and null or empty gives "". The trim runs
    /// after clipping, so the result can be shorter than maximum.
    /// </summary>
    public static string Clean(string? value, int maximum)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        var builder = new StringBuilder(Math.Min(value.Length, maximum));
        foreach (var character in value)
        {
            // Checked before each character, so an inserted space counts toward the limit and may
            // be trimmed off at the end.
            if (builder.Length >= maximum)
                break;
            if (char.IsControl(character))
            {
                // No space is added at the start or after another space, so a run of controls
                // leaves a single separator.
                if (builder.Length > 0 && builder[builder.Length - 1] != ' ')
                    builder.Append(' ');
                continue;
            }

            if (char.IsSurrogate(character))
                continue;
            builder.Append(character);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Coordinates are rounded to whole units with the invariant culture, so the text does not vary
    /// with the host locale.
    /// </summary>
    public override string ToString() =>
        "DeathIncident " + Id + " @" + X.ToString("0", CultureInfo.InvariantCulture) + "/" + Z.ToString("0", CultureInfo.InvariantCulture) + " phase=" + Phase + " status=" + Status;
}

/// <summary>
/// Binary packet format for DeathIncident: a BinaryWriter body followed by its SHA-256 digest, at
/// most 32 KiB in all.
/// </summary>
public static class DeathIncidentCodec
{
    /// <summary>
    /// Written first; TryDecode rejects a body whose first int differs, reporting "magic".
    /// </summary>
    public const int Magic = 0x4944434C;
    /// <summary>
    /// Any other schema number is refused, with its value in the reason.
    /// </summary>
    public const int Schema = 1;
    public const int MaximumBytes = 32 * 1024;
    private const int DigestBytes = 32;
    /// <summary>
    /// Marks the optional killer trailer after the events. When there is no killer, the body ends
    /// right after the events.
    /// </summary>
    private const byte KillerTag = 75;

    /// <summary>
    /// Validates first and throws InvalidDataException with the failing code, so only valid records
    /// are encoded; Clone relies on this exception type. Fields go out in a fixed order that
    /// TryDecode reads back one for one, so changing one side alone makes packets misread or fail.
    /// </summary>
    public static byte[] Encode(DeathIncident incident)
    {
        if (incident is null)
            throw new ArgumentNullException(nameof(incident));
        if (!incident.Validate(out var reason))
            throw new System.IO.InvalidDataException("Invalid death incident: " + reason);
        using var stream = new System.IO.MemoryStream();
        // leaveOpen keeps the stream alive after the writer is disposed; disposing the writer
        // flushes it before ToArray reads the bytes.
        using (var writer = new System.IO.BinaryWriter(stream, Encoding.UTF8, true))
        {
            // GameDay, DayTime, Weather, Wind, Sheltered, CoverPercent, Omissions and the three
            // item-kind counts are not written. A decoded copy or a Clone therefore carries their
            // initial values.
            writer.Write(Magic);
            writer.Write(Schema);
            // Strings go out length-prefixed in UTF-8, so a valid 32-character id takes 33 bytes.
            writer.Write(incident.Id);
            writer.Write(incident.NpcId);
            writer.Write(incident.WorldUid);
            writer.Write(incident.Commander);
            writer.Write(incident.UtcTicks);
            writer.Write(incident.WorldSeconds);
            writer.Write(incident.X);
            writer.Write(incident.Y);
            writer.Write(incident.Z);
            writer.Write(incident.Biome);
            writer.Write(incident.Task);
            writer.Write(incident.TaskStatus);
            writer.Write(incident.LastConfirmedStage);
            writer.Write(incident.LastConfirmedAgeSeconds);
            WriteSource(writer, incident.Lethal);
            // Counts are written as single bytes; Validate has capped every list at 64 or fewer,
            // so the cast cannot wrap.
            writer.Write((byte)incident.Previous.Count);
            foreach (var source in incident.Previous) WriteSource(writer, source);
            writer.Write(incident.Health);
            writer.Write(incident.MaxHealth);
            writer.Write(incident.Stamina);
            writer.Write(incident.MaxStamina);
            writer.Write(incident.FoodSummary);
            writer.Write((byte)incident.Effects.Count);
            foreach (var effect in incident.Effects) writer.Write(effect);
            writer.Write((byte)incident.Items.Count);
            foreach (var item in incident.Items)
            {
                writer.Write(item.Prefab);
                writer.Write(item.Stack);
                writer.Write(item.Quality);
                writer.Write(item.Equipped);
                writer.Write(item.DurabilityPercent);
                writer.Write(item.Recovered);
            }
            writer.Write(incident.CargoWeight);
            writer.Write(incident.VisibleThreatCount);
            writer.Write((byte)incident.Threats.Count);
            foreach (var threat in incident.Threats)
            {
                writer.Write(threat.Name);
                writer.Write(threat.DistanceMeters);
                writer.Write(threat.X);
                writer.Write(threat.Z);
            }
            writer.Write((byte)incident.RetreatPathKnown);
            writer.Write(incident.HasSafePlace);
            writer.Write(incident.SafeX);
            writer.Write(incident.SafeY);
            writer.Write(incident.SafeZ);
            writer.Write(incident.KnownPortals);
            writer.Write(incident.Transport);
            writer.Write((byte)incident.Confidence);
            writer.Write((byte)incident.Phase);
            writer.Write(incident.DropX);
            writer.Write(incident.DropY);
            writer.Write(incident.DropZ);
            writer.Write(incident.DropRadius);
            writer.Write(incident.DroppedStacks);
            writer.Write(incident.DropWorldTicks);
            writer.Write(incident.ParentIncidentId);
            writer.Write((byte)incident.Status);
            writer.Write((byte)incident.Attempts.Count);
            foreach (var attempt in incident.Attempts)
            {
                writer.Write(attempt.Number);
                writer.Write((byte)attempt.Strategy);
                writer.Write(attempt.SideDegrees);
                writer.Write((byte)attempt.Outcome);
                writer.Write(attempt.WorldSeconds);
            }
            writer.Write((byte)incident.Events.Count);
            foreach (var ev in incident.Events)
            {
                writer.Write(ev.SecondsBeforeDeath);
                writer.Write((byte)ev.Kind);
                writer.Write(ev.Text);
            }

            // The killer goes last, behind a tag byte, so the body shape without a killer is
            // unchanged.
            if (incident.Killer is not null)
            {
                var killer = incident.Killer;
                writer.Write(KillerTag);
                writer.Write(killer.Prefab);
                writer.Write(killer.Name);
                writer.Write(killer.Boss);
                writer.Write(killer.HasPosition);
                writer.Write(killer.X);
                writer.Write(killer.Z);
            }
        }
        // The digest covers the whole body, magic and schema included, and is appended after it.
        var body = stream.ToArray();
        using var digest = System.Security.Cryptography.SHA256.Create();
        var hash = digest.ComputeHash(body);
        var packet = new byte[body.Length + DigestBytes];
        Buffer.BlockCopy(body, 0, packet, 0, body.Length);
        Buffer.BlockCopy(hash, 0, packet, body.Length, DigestBytes);
        // Size is checked on the finished packet, digest included, so an oversized record throws
        // only after it is fully built.
        if (packet.Length > MaximumBytes)
            throw new System.IO.InvalidDataException("Death incident exceeds the packet limit");
        return packet;
    }

    /// <summary>
    /// Reverses Encode and returns false with a short code instead of throwing. The codes are
    /// "absent", "length", "checksum", "magic", "schema N", a count or enum code, "trailing",
    /// "invalid" followed by the Validate code, or "malformed". incident is set only on success.
    /// </summary>
    public static bool TryDecode(byte[]? bytes, out DeathIncident? incident, out string reason)
    {
        incident = null;
        reason = "";
        if (bytes is null)
            return Fail(out reason, "absent");
        // 40 bytes is the smallest length that can hold the 32-byte digest plus the magic and
        // schema ints.
        if (bytes.Length < 40 || bytes.Length > MaximumBytes)
            return Fail(out reason, "length");
        try
        {
            var bodyLength = bytes.Length - DigestBytes;
            using var digest = System.Security.Cryptography.SHA256.Create();
            // The digest is compared before any field is parsed, so altered or truncated bytes
            // fail as "checksum" rather than being read.
            if (!digest.ComputeHash(bytes, 0, bodyLength).SequenceEqual(bytes.Skip(bodyLength)))
                return Fail(out reason, "checksum");
            // The reader sees only the body, so reading past its end throws EndOfStreamException,
            // an IOException that the catch below turns into "malformed".
            using var stream = new System.IO.MemoryStream(bytes, 0, bodyLength, false);
            using var reader = new System.IO.BinaryReader(stream, Encoding.UTF8);
            if (reader.ReadInt32() != Magic)
                return Fail(out reason, "magic");
            var schema = reader.ReadInt32();
            if (schema != Schema)
                return Fail(out reason, "schema " + schema);
            // Reads follow the write order in Encode exactly; Text caps each string at its field
            // limit while reading.
            var result = new DeathIncident
            {
                Id = Text(reader, DeathIncident.IdLength),
                NpcId = Text(reader, DeathIncident.IdLength),
                WorldUid = reader.ReadInt64(),
                Commander = reader.ReadInt64(),
                UtcTicks = reader.ReadInt64(),
                WorldSeconds = reader.ReadDouble(),
                X = reader.ReadSingle(),
                Y = reader.ReadSingle(),
                Z = reader.ReadSingle(),
                Biome = Text(reader, 40),
                Task = Text(reader, 80),
                TaskStatus = Text(reader, DeathIncident.MaximumText),
                LastConfirmedStage = Text(reader, DeathIncident.MaximumText),
                LastConfirmedAgeSeconds = reader.ReadSingle(),
            };
            result.Lethal = ReadSource(reader);
            var previous = reader.ReadByte();
            // Each count is checked against its cap before its loop, so a bad count byte never
            // builds a list longer than Validate allows.
            if (previous > DeathIncident.MaximumPreviousSources)
                return Fail(out reason, "previous");
            for (var index = 0; index < previous; index++)
            {
                var item = ReadSource(reader);
                // The writer never emits a null previous source, so a false presence flag at this
                // point fails the decode.
                if (item is null)
                    return Fail(out reason, "previous");
                result.Previous.Add(item);
            }
            result.Health = reader.ReadSingle();
            result.MaxHealth = reader.ReadSingle();
            result.Stamina = reader.ReadSingle();
            result.MaxStamina = reader.ReadSingle();
            result.FoodSummary = Text(reader, DeathIncident.MaximumText);
            var effects = reader.ReadByte();
            if (effects > DeathIncident.MaximumEffects)
                return Fail(out reason, "effects");
            for (var index = 0; index < effects; index++) result.Effects.Add(Text(reader, 40));
            var items = reader.ReadByte();
            if (items > DeathIncident.MaximumItems)
                return Fail(out reason, "items");
            for (var index = 0; index < items; index++)
                result.Items.Add(new DeathItem
                {
                    Prefab = Text(reader, 64),
                    Stack = reader.ReadInt32(),
                    Quality = reader.ReadInt32(),
                    Equipped = reader.ReadBoolean(),
                    DurabilityPercent = reader.ReadInt32(),
                    Recovered = reader.ReadInt32(),
                });
            result.CargoWeight = reader.ReadSingle();
            result.VisibleThreatCount = reader.ReadInt32();
            var threats = reader.ReadByte();
            if (threats > DeathIncident.MaximumThreats)
                return Fail(out reason, "threats");
            for (var index = 0; index < threats; index++)
                result.Threats.Add(new DeathThreat
                {
                    Name = Text(reader, DeathIncident.MaximumItems),
                    DistanceMeters = reader.ReadSingle(),
                    X = reader.ReadSingle(),
                    Z = reader.ReadSingle(),
                });
            // Enum fields are cast straight from bytes here and range-checked only after the whole
            // body is read.
            result.RetreatPathKnown = (DeathTriState)reader.ReadByte();
            result.HasSafePlace = reader.ReadBoolean();
            result.SafeX = reader.ReadSingle();
            result.SafeY = reader.ReadSingle();
            result.SafeZ = reader.ReadSingle();
            result.KnownPortals = reader.ReadInt32();
            result.Transport = Text(reader, 40);
            result.Confidence = (DeathConfidence)reader.ReadByte();
            result.Phase = (DeathPhase)reader.ReadByte();
            result.DropX = reader.ReadSingle();
            result.DropY = reader.ReadSingle();
            result.DropZ = reader.ReadSingle();
            result.DropRadius = reader.ReadSingle();
            result.DroppedStacks = reader.ReadInt32();
            result.DropWorldTicks = reader.ReadInt64();
            result.ParentIncidentId = Text(reader, DeathIncident.IdLength);
            result.Status = (DeathIncidentStatus)reader.ReadByte();
            var attempts = reader.ReadByte();
            if (attempts > DeathIncident.MaximumAttempts)
                return Fail(out reason, "attempts");
            for (var index = 0; index < attempts; index++)
                result.Attempts.Add(new DeathRecoveryAttempt
                {
                    Number = reader.ReadInt32(),
                    Strategy = (DeathRecoveryStrategy)reader.ReadByte(),
                    SideDegrees = reader.ReadInt32(),
                    Outcome = (DeathAttemptOutcome)reader.ReadByte(),
                    WorldSeconds = reader.ReadDouble(),
                });
            var events = reader.ReadByte();
            if (events > DeathIncident.MaximumEvents)
                return Fail(out reason, "events");
            for (var index = 0; index < events; index++)
                result.Events.Add(new DeathEvent
                {
                    SecondsBeforeDeath = reader.ReadSingle(),
                    Kind = (DeathEventKind)reader.ReadByte(),
                    Text = Text(reader, 160),
                });
            // Any bytes left after the events must begin with KillerTag; anything else is rejected
            // as "trailing".
            if (stream.Position < bodyLength)
            {
                if (reader.ReadByte() != KillerTag)
                    return Fail(out reason, "trailing");
                result.Killer = new DeathKiller
                {
                    Prefab = Text(reader, 64),
                    Name = Text(reader, DeathIncident.MaximumItems),
                    Boss = reader.ReadBoolean(),
                    HasPosition = reader.ReadBoolean(),
                    X = reader.ReadSingle(),
                    Z = reader.ReadSingle(),
                };
            }
            // After the optional killer, the body must be fully consumed.
            if (stream.Position != bodyLength)
                return Fail(out reason, "trailing");
            // A cast from a byte accepts any value, so each enum is checked against the highest
            // member named here: No, Inferred, GhostSpawned and Partial, then strategy, outcome
            // and event kind below.
            if (result.RetreatPathKnown > DeathTriState.No || result.Confidence > DeathConfidence.Inferred || result.Phase > DeathPhase.GhostSpawned || result.Status > DeathIncidentStatus.Partial)
                return Fail(out reason, "enum");
            foreach (var attempt in result.Attempts)
                if (attempt.Strategy > DeathRecoveryStrategy.Take || attempt.Outcome > DeathAttemptOutcome.Stranded)
                    return Fail(out reason, "attempt");
            foreach (var ev in result.Events)
                if (ev.Kind > DeathEventKind.Portal)
                    return Fail(out reason, "event");
            // Finally the whole record goes through Validate, so a decoded incident meets the same
            // rules as one that can be encoded.
            if (!result.Validate(out var invalid))
                return Fail(out reason, "invalid " + invalid);
            incident = result;
            return true;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or ArgumentException or OverflowException or FormatException or System.IO.InvalidDataException)
        {
            // Reached for reading past the body end, for over-long strings from Text, and for the
            // other listed exception types; any other exception still propagates.
            return Fail(out reason, "malformed");
        }
    }

    /// <summary>
    /// Adds an identity check on top of decoding: a packet from another world or commander is
    /// refused as "identity", and incident is reset to null.
    /// </summary>
    public static bool TryDecode(byte[]? bytes, long world, long commander, out DeathIncident? incident, out string reason)
    {
        if (!TryDecode(bytes, out incident, out reason))
            return false;
        if (incident!.WorldUid != world || incident.Commander != commander)
        {
            incident = null;
            return Fail(out reason, "identity");
        }
        return true;
    }

    private static bool Fail(out string reason, string code)
    {
        reason = code;
        return false;
    }

    /// <summary>
    /// Writes a presence flag first, then the fields in the order ReadSource reads them back.
    /// </summary>
    private static void WriteSource(System.IO.BinaryWriter writer, DeathDamageSource? source)
    {
        writer.Write(source is not null);
        if (source is null)
            return;
        writer.Write((byte)source.Kind);
        writer.Write(source.Name);
        writer.Write(source.Damage);
        writer.Write(source.DistanceMeters);
        writer.Write(source.SecondsBeforeDeath);
    }

    private static DeathDamageSource? ReadSource(System.IO.BinaryReader reader)
    {
        // A false flag means no source was written, so no further bytes belong to it.
        if (!reader.ReadBoolean())
            return null;
        return new DeathDamageSource
        {
            Kind = (DeathSourceKind)reader.ReadByte(),
            Name = Text(reader, DeathIncident.MaximumItems),
            Damage = reader.ReadSingle(),
            DistanceMeters = reader.ReadSingle(),
            SecondsBeforeDeath = reader.ReadSingle(),
        };
    }

    /// <summary>
    /// Reads a length-prefixed string and throws InvalidDataException when it exceeds maximum,
    /// which TryDecode reports as "malformed"; the length is tested only after the whole string is
    /// read.
    /// </summary>
    private static string Text(System.IO.BinaryReader reader, int maximum)
    {
        var result = reader.ReadString();
        if (result.Length > maximum)
            throw new System.IO.InvalidDataException("text");
        return result;
    }
}

/// <summary>
/// Bounded store of incidents for one world and commander.
/// </summary>
public sealed class DeathLedger
{
    /// <summary>
    /// At most six incidents are kept; Add evicts until the count is back at this value.
    /// </summary>
    public const int Capacity = 6;
    private readonly List<DeathIncident> incidents = [];

    /// <summary>
    /// Zero for either value is refused, matching Validate, which also treats zero as unset.
    /// </summary>
    public DeathLedger(long worldUid, long commander)
    {
        if (worldUid == 0 || commander == 0)
            throw new ArgumentException("Invalid world or commander");
        WorldUid = worldUid;
        Commander = commander;
    }

    public long WorldUid { get; }
    public long Commander { get; }
    public IReadOnlyList<DeathIncident> Incidents => incidents;
    /// <summary>
    /// Counts every incident removed by eviction; RestoreEvicted sets it directly.
    /// </summary>
    public long EvictedTotal { get; private set; }
    public int Count => incidents.Count;

    internal void RestoreEvicted(long total) => EvictedTotal = total;

    /// <summary>
    /// Linear search by exact, case-sensitive id; a null id gives null.
    /// </summary>
    public DeathIncident? Find(string id)
    {
        if (id is null)
            return null;
        foreach (var incident in incidents)
            if (incident.Id == id)
                return incident;
        return null;
    }

    /// <summary>
    /// Refuses records that fail Validate or belong to another world or commander. A known id is
    /// not replaced: only a later Phase and its drop fields are copied over, and items, status and
    /// the rest stay as held. A new record is stored as a Clone, so the caller's later edits do not
    /// reach the ledger. Evictions then run while over Capacity, and the new record itself may go
    /// if it is the oldest closed one.
    /// </summary>
    public DeathLedgerChange Add(DeathIncident incident)
    {
        if (incident is null || !incident.Validate(out _) || incident.WorldUid != WorldUid || incident.Commander != Commander)
            return DeathLedgerChange.Rejected;
        var existing = Find(incident.Id);
        if (existing is not null)
        {
            // Equal or lower phases are ignored, so a stale repeat cannot move the phase back.
            if (incident.Phase > existing.Phase)
            {
                existing.Phase = incident.Phase;
                existing.DropX = incident.DropX;
                existing.DropY = incident.DropY;
                existing.DropZ = incident.DropZ;
                existing.DropRadius = incident.DropRadius;
                existing.DroppedStacks = incident.DroppedStacks;
                existing.DropWorldTicks = incident.DropWorldTicks;
            }
            return DeathLedgerChange.Duplicate;
        }
        // When the parent's last attempt is still Started, that attempt is taken to have ended in
        // this new death. Marking it Died also stops AddAttempt from dropping it.
        if (incident.ParentIncidentId.Length > 0)
        {
            var parent = Find(incident.ParentIncidentId);
            if (parent is not null && parent.Attempts.Count > 0 && parent.Attempts[parent.Attempts.Count - 1].Outcome == DeathAttemptOutcome.Started)
                parent.Attempts[parent.Attempts.Count - 1].Outcome = DeathAttemptOutcome.Died;
        }
        incidents.Add(Clone(incident));
        while (incidents.Count > Capacity)
            EvictOne();
        return DeathLedgerChange.Added;
    }

    /// <summary>
    /// Evicts one incident, preferring the oldest closed one. Returns false when only one incident remains.
    /// </summary>
    public bool TrimOldest()
    {
        if (incidents.Count <= 1)
            return false;
        EvictOne();
        return true;
    }

    /// <summary>
    /// Picks the closed incident with the smallest UtcTicks, and falls back to the oldest overall
    /// only when every incident is open. Ties keep the earlier list entry. Callers only invoke this
    /// with a non-empty list.
    /// </summary>
    private void EvictOne()
    {
        var closed = -1;
        for (var index = 0; index < incidents.Count; index++)
            if (!incidents[index].IsOpen && (closed < 0 || incidents[index].UtcTicks < incidents[closed].UtcTicks))
                closed = index;
        if (closed < 0)
            for (var index = 0; index < incidents.Count; index++)
                if (closed < 0 || incidents[index].UtcTicks < incidents[closed].UtcTicks)
                    closed = index;
        incidents.RemoveAt(closed);
        EvictedTotal++;
    }

    /// <summary>
    /// Returns the newest open incident that has a drop site and units left, or null when none
    /// does. Ties on UtcTicks keep the earlier entry.
    /// </summary>
    public DeathIncident? LatestRecoverable()
    {
        DeathIncident? result = null;
        foreach (var incident in incidents)
            if (incident.IsOpen && incident.HasDropSite && incident.RemainingUnits > 0 && (result is null || incident.UtcTicks > result.UtcTicks))
                result = incident;
        return result;
    }

    /// <summary>
    /// Returns the newest incident by UtcTicks regardless of status, or null on an empty ledger.
    /// </summary>
    public DeathIncident? Latest()
    {
        DeathIncident? result = null;
        foreach (var incident in incidents)
            if (result is null || incident.UtcTicks > result.UtcTicks)
                result = incident;
        return result;
    }

    /// <summary>
    /// Uses the same test as LatestRecoverable, so it is nonzero exactly when that method returns
    /// an incident.
    /// </summary>
    public int OpenCount()
    {
        var count = 0;
        foreach (var incident in incidents)
            if (incident.IsOpen && incident.HasDropSite && incident.RemainingUnits > 0)
                count++;
        return count;
    }

    /// <summary>
    /// Credits recovered units to the incident's unfinished stacks of the given prefab, in list order.
    /// </summary>
    public int NoteRecovered(string incidentId, string prefab, int units)
    {
        // Walks matching item lines in list order, giving each up to its Remaining until the units
        // run out, and returns how many were credited; units beyond what the lines can take are
        // not credited. For example, two matching lines with Remaining 3 and 5 and units 10 take 3
        // and 5, and the call returns 8. An unknown id or units below 1 returns 0.
        var incident = Find(incidentId);
        if (incident is null || units < 1)
            return 0;
        var remaining = units;
        foreach (var item in incident.Items)
        {
            if (item.Prefab != prefab || item.Remaining == 0)
                continue;
            // Never more than the line's Remaining or the units still to place.
            var allotted = Math.Min(remaining, item.Remaining);
            item.Recovered += allotted;
            remaining -= allotted;
            if (remaining == 0)
                break;
        }
        // Status becomes Recovered once nothing remains, whatever it was before. Otherwise a
        // Pending incident turns Partial only when at least one unit was credited.
        if (incident.RemainingUnits == 0)
            incident.Status = DeathIncidentStatus.Recovered;
        else if (remaining < units && incident.Status == DeathIncidentStatus.Pending)
            incident.Status = DeathIncidentStatus.Partial;
        return units - remaining;
    }

    /// <summary>
    /// Swaps in a Clone of the record with the same id; only Validate and the id are checked. An
    /// unknown id returns false and adds nothing.
    /// </summary>
    public bool Replace(DeathIncident updated)
    {
        if (updated is null || !updated.Validate(out _))
            return false;
        for (var index = 0; index < incidents.Count; index++)
            if (incidents[index].Id == updated.Id)
            {
                incidents[index] = Clone(updated);
                return true;
            }
        return false;
    }

    /// <summary>
    /// Appends the instance as given, without Validate, Clone, identity or Capacity checks.
    /// </summary>
    internal void AddRestored(DeathIncident incident) => incidents.Add(incident);

    /// <summary>
    /// Makes a deep copy through an encode-decode round trip. It throws when the source is invalid
    /// or the bytes fail to decode, and fields outside the encoded format come back at their
    /// initial values.
    /// </summary>
    public static DeathIncident Clone(DeathIncident source)
    {
        if (!DeathIncidentCodec.TryDecode(DeathIncidentCodec.Encode(source), out var copy, out var reason))
            throw new System.IO.InvalidDataException("incident clone");
        return copy!;
    }
}
