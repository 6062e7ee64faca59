/*
 * Keeps a durable record of a multi-part station build: each part's prefab, tool, role, parent,
 * costs, pose, status and the inventory hashes taken around payment, plus a bounded text log.
 * Create and FromPlan build an Active journal after checking the same identity and size bounds the
 * codec enforces. The codec writes a binary payload with a leading magic and schema and a trailing
 * SHA-256. It drops the oldest log entries until the result fits 16 KiB. Decoding verifies the
 * hash and exact layout, requires the stored world, NPC id and commander to match the caller's,
 * then runs the same Validate. StationRecovery passes a part's status and hashes to
 * BuildingRecovery.Decide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One part of a station build. String fields start empty rather than null because the codec
    /// writes and length-checks each of them directly.
    /// </summary>
    public sealed class StationJournalPart
    {
        public string Prefab = "";
        public string StationId = "";
        public string ToolPrefab = "";
        public StationPartRole Role;
        public bool Sited;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public BuildingPartStatus Status;
        /// <summary>
        /// When set, each hash must be 64 characters and pass BuildingPlan.HashValid. Validate ties
        /// them to Status: Prepared and Paid need a before hash, while Paid, Placed and Confirmed
        /// need an after hash. Existing must have neither.
        /// </summary>
        public string BeforeInventoryHash = "";
        public string AfterInventoryHash = "";
        public string ObjectId = "";
        public List<StationCost> Costs = new List<StationCost>();
        /// <summary>
        /// -1 means no parent; otherwise Validate requires an index inside the journal's Parts list
        /// and different from the part's own index.
        /// </summary>
        public int ParentIndex = -1;
        public long ConfirmedUtcTicks;

        // A prepared, paid or placed part is not known safe: adoption could mistake spent materials
        // for absent ones and place them a second time.
        public bool Unresolved { get { return Status == BuildingPartStatus.Prepared || Status == BuildingPartStatus.Paid || Status == BuildingPartStatus.Placed; } }
        /// <summary>
        /// Confirmed or Existing parts count as standing; AllStanding and the codec's completion
        /// check both rely on this.
        /// </summary>
        public bool Standing { get { return Status == BuildingPartStatus.Confirmed || Status == BuildingPartStatus.Existing; } }
    }

    public sealed class StationJournal
    {
        /// <summary>
        /// Record discards the oldest entry past this count, and the codec rejects journals holding
        /// more.
        /// </summary>
        public const int MaximumLog = 48;
        public const int MaximumReason = 240;   // human-readable, validated: never unbounded

        public string Id = "";
        public string NpcId = "";
        public long World;
        public long Commander;
        public long CreatedUtcTicks;
        public StationJournalStatus Status;
        public string StationId = "";
        public string TargetPrefab = "";
        public string Reason = "";              // honest note a failure leaves for the human
        public int WantedLevel = 1;
        public float AnchorX;
        public float AnchorY;
        public float AnchorZ;
        /// <summary>
        /// Validate requires a finite, non-negative value.
        /// </summary>
        public float Elapsed;
        public readonly List<StationJournalPart> Parts = new List<StationJournalPart>();
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// Example: part 2 of a journal with id X yields "X/2". Invariant formatting keeps the
        /// digits independent of the current culture.
        /// </summary>
        public string OperationId(int index)
        {
            return Id + "/" + index.ToString(CultureInfo.InvariantCulture);
        }

        public bool HasUnresolved { get { return Parts.Any(p => p.Unresolved); } }
        public int StandingCount { get { return Parts.Count(p => p.Standing); } }
        /// <summary>
        /// An empty Parts list is never all standing, so a journal with no parts cannot look
        /// complete.
        /// </summary>
        public bool AllStanding { get { return Parts.Count > 0 && Parts.All(p => p.Standing); } }
        // Completed and cancelled journals are terminal.
        public bool IsTerminal { get { return Status == StationJournalStatus.Completed || Status == StationJournalStatus.Cancelled; } }

        /// <summary>
        /// Null messages are ignored and long ones cut to 160 characters, the per-entry limit the
        /// codec enforces. Dropping the oldest entry first keeps the log at most 48 long, so Record
        /// alone never makes a journal unencodable.
        /// </summary>
        public void Record(string message)
        {
            if (message == null)
                return;
            if (message.Length > 160)
                message = message.Substring(0, 160);
            if (Log.Count >= MaximumLog)
                Log.RemoveAt(0);
            Log.Add(message);
        }

        public void SetReason(string text)
        {
            // Null or empty text clears the reason; longer text is cut to 240 characters so
            // Validate's reason bound always holds.
            Reason = string.IsNullOrEmpty(text) ? ""
                : (text.Length > MaximumReason ? text.Substring(0, MaximumReason) : text);
        }

        // Enforces now the bounds the codec later enforces on the journal's own fields:
        // a journal that cannot be written back must never become a live claim.
        public static StationJournal Create(string npcId, long world, long commander, string stationId,
                                            string targetPrefab, int level,
                                            float anchorX, float anchorY, float anchorZ)
        {
            // Throws ArgumentException for any violation. Create adds no parts, and Validate needs
            // at least one, so a journal from Create alone cannot be encoded until parts are
            // added.
            if (!ValidId(npcId) || world == 0 || commander == 0 || stationId == null ||
                stationId.Length == 0 || stationId.Length > 96 ||
                targetPrefab == null || targetPrefab.Length == 0 || targetPrefab.Length > 96 ||
                level < 1 || level > 8 ||
                !BuildingPlan.FinitePosition(anchorX, anchorY, anchorZ))
                throw new ArgumentException("Invalid station journal parameters");
            // The "N" format gives 32 hex digits without separators, the only form ValidId
            // accepts.
            return new StationJournal
            {
                Id = Guid.NewGuid().ToString("N"),
                NpcId = npcId,
                World = world,
                Commander = commander,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                StationId = stationId,
                TargetPrefab = targetPrefab,
                WantedLevel = level,
                AnchorX = anchorX,
                AnchorY = anchorY,
                AnchorZ = anchorZ,
                Status = StationJournalStatus.Active
            };
        }

        internal static bool ValidId(string value)
        {
            // Requires exactly 32 characters that parse as an "N"-format GUID; NpcId must pass
            // this as well as the journal Id.
            return value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out _);
        }

        public static StationJournal FromPlan(StationPlan plan, string npcId, long world, long commander,
                                              float anchorX, float anchorY, float anchorZ)
        {
            // Only a ready plan with a target is accepted; anything else throws ArgumentException
            // before a journal is created.
            if (plan == null || plan.Target == null || !plan.Ready)
                throw new ArgumentException("Only a ready plan can be journalled");
            var journal = Create(npcId, world, commander, plan.Target.StationId, plan.Target.Prefab, plan.WantedLevel,
                                 anchorX, anchorY, anchorZ);
            // Every part starts as Planned with no pose or hashes. FromPlan does not limit part or
            // cost counts: more than 8 parts, or costs outside 1 to 6, only fail later when
            // Validate runs during encoding.
            foreach (StationPlanPart part in plan.Parts)
            {
                var journalPart = new StationJournalPart
                {
                    Prefab = part.Piece.Prefab,
                    StationId = part.Piece.StationId,
                    ToolPrefab = part.Piece.ToolPrefab,
                    Role = part.Role,
                    ParentIndex = part.ParentIndex,
                    Status = BuildingPartStatus.Planned
                };
                // Each cost is rebuilt as a new StationCost, so the journal's list is separate
                // from the plan piece's list.
                foreach (StationCost cost in part.Piece.Costs)
                    journalPart.Costs.Add(new StationCost(cost.Item, cost.Amount));
                journal.Parts.Add(journalPart);
            }
            journal.Record("planned " + plan.Parts.Count.ToString(CultureInfo.InvariantCulture) + " part(s) for "
                + plan.Target.Prefab + " level " + plan.WantedLevel.ToString(CultureInfo.InvariantCulture));
            return journal;
        }
    }

    public static class StationJournalCodec
    {
        public const int MaximumBytes = 16 * 1024;
        public const int Magic = 0x4A4E5453;
        public const int Schema = 1;
        public const int MaximumParts = 8;
        public const string Key = "lc_station_build_v1";

        /// <summary>
        /// Mutates the journal: each time the encoded form would exceed MaximumBytes, the oldest
        /// log entry is removed and encoding retried. If the log is already empty, it throws
        /// InvalidDataException. Validation failures are not caught and reach the caller unchanged.
        /// </summary>
        public static byte[] Encode(StationJournal journal)
        {
            for (;;)
            {
                try
                {
                    return EncodeCore(journal);
                }
                catch (TooLarge)
                {
                    if (journal.Log.Count == 0)
                        throw new InvalidDataException("Station journal size exceeded");
                    journal.Log.RemoveAt(0);
                }
            }
        }

        private static byte[] EncodeCore(StationJournal journal)
        {
            // Validation runs before anything is written, so an out-of-bounds journal is never
            // serialized.
            Validate(journal);
            using (var buffer = new MemoryStream())
            {
                // The writer leaves the stream open so the hash can be appended after the writer
                // flushes and is disposed. Strings go out length-prefixed in UTF-8, and the field
                // order here must match TryDecode's read order exactly.
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Schema);
                    writer.Write(journal.Id);
                    writer.Write(journal.NpcId);
                    writer.Write(journal.World);
                    writer.Write(journal.Commander);
                    writer.Write(journal.CreatedUtcTicks);
                    writer.Write(journal.StationId);
                    writer.Write(journal.TargetPrefab);
                    writer.Write(journal.WantedLevel);
                    // Journal status is written as one byte but part status as a four-byte int;
                    // TryDecode reads them the same way.
                    writer.Write((byte)journal.Status);
                    writer.Write(journal.Reason);
                    writer.Write(journal.AnchorX);
                    writer.Write(journal.AnchorY);
                    writer.Write(journal.AnchorZ);
                    writer.Write(journal.Elapsed);
                    writer.Write(journal.Parts.Count);
                    foreach (StationJournalPart part in journal.Parts)
                    {
                        writer.Write(part.Prefab);
                        writer.Write(part.StationId);
                        writer.Write(part.ToolPrefab);
                        writer.Write((byte)part.Role);
                        writer.Write(part.Sited);
                        writer.Write(part.X);
                        writer.Write(part.Y);
                        writer.Write(part.Z);
                        writer.Write(part.Yaw);
                        writer.Write((int)part.Status);
                        writer.Write(part.BeforeInventoryHash);
                        writer.Write(part.AfterInventoryHash);
                        writer.Write(part.ObjectId);
                        writer.Write(part.ParentIndex);
                        writer.Write(part.ConfirmedUtcTicks);
                        writer.Write(part.Costs.Count);
                        foreach (StationCost cost in part.Costs)
                        {
                            writer.Write(cost.Item);
                            writer.Write(cost.Amount);
                        }
                    }
                    writer.Write(journal.Log.Count);
                    foreach (string entry in journal.Log)
                        writer.Write(entry);
                }
                // The 32 bytes reserved for the hash count toward the 16 KiB limit.
                if (buffer.Length + 32 > MaximumBytes) throw new TooLarge();
                // The hash covers only the payload bytes written so far. It is then appended to
                // the same stream, so the blob is payload followed by 32 hash bytes.
                byte[] payload = buffer.ToArray();
                using (SHA256 sha = SHA256.Create())
                    buffer.Write(sha.ComputeHash(payload), 0, 32);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns false, with a null journal and the exception message in error, for size, hash,
        /// schema, bounds or identity failures and truncated input. Exception types outside the
        /// filter still propagate.
        /// </summary>
        public static bool TryDecode(byte[] blob, long world, string npcId, long commander,
                                     out StationJournal journal, out string error)
        {
            journal = null;
            error = "";
            try
            {
                // Blobs under 64 bytes or over 16 KiB are refused before any hashing.
                if (blob == null || blob.Length < 64 || blob.Length > MaximumBytes)
                    throw new InvalidDataException("Invalid station journal size");
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] expected = sha.ComputeHash(blob, 0, blob.Length - 32);
                    // Differences in all 32 bytes are OR-ed together, so every byte is compared no
                    // matter where a mismatch occurs.
                    int difference = 0;
                    for (int index = 0; index < 32; index++)
                        difference |= expected[index] ^ blob[blob.Length - 32 + index];
                    if (difference != 0)
                        throw new InvalidDataException("Station journal checksum mismatch");
                }
                // The reader sees only the payload, not the trailing hash.
                using (var buffer = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var reader = new BinaryReader(buffer))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema)
                        throw new InvalidDataException("Unknown station journal schema");
                    // Each string's maximum length is enforced as it is read, before Validate runs
                    // on the whole journal.
                    var value = new StationJournal
                    {
                        Id = Read(reader, 32),
                        NpcId = Read(reader, 32),
                        World = reader.ReadInt64(),
                        Commander = reader.ReadInt64(),
                        CreatedUtcTicks = reader.ReadInt64(),
                        StationId = Read(reader, 96),
                        TargetPrefab = Read(reader, 96),
                        WantedLevel = reader.ReadInt32(),
                        Status = (StationJournalStatus)reader.ReadByte(),
                        Reason = Read(reader, StationJournal.MaximumReason),
                        AnchorX = reader.ReadSingle(),
                        AnchorY = reader.ReadSingle(),
                        AnchorZ = reader.ReadSingle(),
                        Elapsed = reader.ReadSingle()
                    };
                    // The part count is bounded before the loop, so a corrupt count cannot drive
                    // unbounded reads.
                    int parts = reader.ReadInt32();
                    if (parts < 1 || parts > MaximumParts)
                        throw new InvalidDataException("Invalid station part count");
                    for (int partIndex = 0; partIndex < parts; partIndex++)
                    {
                        var part = new StationJournalPart
                        {
                            Prefab = Read(reader, 96),
                            StationId = Read(reader, 96),
                            ToolPrefab = Read(reader, 96),
                            Role = (StationPartRole)reader.ReadByte(),
                            Sited = reader.ReadBoolean(),
                            X = reader.ReadSingle(),
                            Y = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            Yaw = reader.ReadSingle(),
                            Status = (BuildingPartStatus)reader.ReadInt32(),
                            BeforeInventoryHash = Read(reader, 64),
                            AfterInventoryHash = Read(reader, 64),
                            ObjectId = Read(reader, 64),
                            ParentIndex = reader.ReadInt32(),
                            ConfirmedUtcTicks = reader.ReadInt64()
                        };
                        int costs = reader.ReadInt32();
                        // Zero costs passes here, but Validate later requires at least one cost
                        // per part.
                        if (costs < 0 || costs > 6)
                            throw new InvalidDataException("Invalid station cost count");
                        for (int costIndex = 0; costIndex < costs; costIndex++)
                            part.Costs.Add(new StationCost(Read(reader, 96), reader.ReadInt32()));
                        value.Parts.Add(part);
                    }
                    int entries = reader.ReadInt32();
                    if (entries < 0 || entries > StationJournal.MaximumLog)
                        throw new InvalidDataException("Invalid station journal log count");
                    for (int index = 0; index < entries; index++)
                        value.Log.Add(Read(reader, 160));
                    // Leftover bytes are rejected, as is a journal stored for a different world,
                    // NPC id or commander than the caller names.
                    if (buffer.Position != buffer.Length || value.World != world ||
                        value.NpcId != npcId || value.Commander != commander)
                        throw new InvalidDataException("Station journal identity/world or payload mismatch");
                    // Decoded data goes through the same Validate as encoding, which also rejects
                    // undefined enum values cast from raw bytes above.
                    Validate(value);
                    journal = value;
                    return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException ||
                ex is ArgumentException || ex is OverflowException || ex is EndOfStreamException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Lengths are compared in characters. A truncated string throws from ReadString itself,
        /// and that exception type is caught by TryDecode's filter.
        /// </summary>
        static string Read(BinaryReader reader, int maximum)
        {
            string value = reader.ReadString();
            if (value.Length > maximum) throw new InvalidDataException("Oversized station journal string");
            return value;
        }

        /// <summary>
        /// Throws InvalidDataException on the first violated rule. Encoding and decoding share it,
        /// so both sides accept exactly the same journals.
        /// </summary>
        public static void Validate(StationJournal j)
        {
            if (j == null) throw new InvalidDataException("Missing station journal");
            // Journal-level bounds: both ids must be GUIDs, world and commander nonzero, ticks
            // within the DateTime range, and ids and prefix fields within 96 characters. Level
            // must be 1 to 8, status a defined value, anchor finite and elapsed time finite and
            // non-negative. The journal must hold 1 to 8 parts and at most 48 log entries.
            if (!StationJournal.ValidId(j.Id) || !StationJournal.ValidId(j.NpcId) ||
                j.World == 0 || j.Commander == 0 || j.CreatedUtcTicks < 0 ||
                j.CreatedUtcTicks > DateTime.MaxValue.Ticks || j.StationId.Length == 0 ||
                j.StationId.Length > 96 || j.TargetPrefab.Length == 0 || j.TargetPrefab.Length > 96 ||
                j.WantedLevel < 1 || j.WantedLevel > 8 || !Enum.IsDefined(typeof(StationJournalStatus), j.Status) ||
                j.Reason.Length > StationJournal.MaximumReason ||
                !BuildingPlan.FinitePosition(j.AnchorX, j.AnchorY, j.AnchorZ) ||
                float.IsNaN(j.Elapsed) || float.IsInfinity(j.Elapsed) || j.Elapsed < 0f ||
                j.Parts.Count < 1 || j.Parts.Count > MaximumParts ||
                j.Log.Count > StationJournal.MaximumLog)
                throw new InvalidDataException("Invalid station journal bounds");
            // Completion must be proven, not asserted.
            if (j.Status == StationJournalStatus.Completed && j.Parts.Any(p => !p.Standing))
                throw new InvalidDataException("Unconfirmed station completion");
            for (int index = 0; index < j.Parts.Count; index++)
            {
                StationJournalPart part = j.Parts[index];
                // Each part needs a prefab of 1 to 96 characters, defined role and status, 1 to 6
                // valid costs, an ObjectId of at most 64 characters, hashes that pass HashValid,
                // and a parent index inside the list and not its own.
                if (part.Prefab.Length == 0 || part.Prefab.Length > 96 ||
                    !Enum.IsDefined(typeof(StationPartRole), part.Role) ||
                    !Enum.IsDefined(typeof(BuildingPartStatus), part.Status) ||
                    part.Costs.Count < 1 || part.Costs.Count > 6 || part.Costs.Any(c => c == null || !c.Valid) ||
                    part.ObjectId.Length > 64 || !BuildingPlan.HashValid(part.BeforeInventoryHash) ||
                    !BuildingPlan.HashValid(part.AfterInventoryHash) ||
                    part.ParentIndex < -1 || part.ParentIndex >= j.Parts.Count || part.ParentIndex == index ||
                    part.ConfirmedUtcTicks < 0)
                    throw new InvalidDataException("Invalid station part");
                // Pose values are only required to be finite once the part is sited.
                if (part.Sited && (!BuildingPlan.FinitePosition(part.X, part.Y, part.Z) ||
                    !BuildingPlan.Finite(part.Yaw)))
                    throw new InvalidDataException("Invalid station part pose");
                bool occupied = part.Status == BuildingPartStatus.Placed || part.Status == BuildingPartStatus.Confirmed;
                // Every status other than Planned and Existing must carry a pose.
                if (part.Status != BuildingPartStatus.Planned && part.Status != BuildingPartStatus.Existing && !part.Sited)
                    throw new InvalidDataException("A paid or placed part must have a pose");
                // Prepared and Paid both legitimately hold a snapshot: Paid is a kill point
                // between the spend and the place, exactly like Prepared.
                if ((part.Status == BuildingPartStatus.Prepared || part.Status == BuildingPartStatus.Paid) &&
                    part.BeforeInventoryHash.Length != 64)
                    throw new InvalidDataException("Prepared station part without inventory hash");
                if (part.Status == BuildingPartStatus.Paid && part.AfterInventoryHash.Length != 64)
                    throw new InvalidDataException("Paid station part without after hash");
                // Placed and Confirmed parts must carry both the after-payment hash and the
                // ObjectId of the placed piece.
                if (occupied && (part.AfterInventoryHash.Length != 64 || part.ObjectId.Length == 0))
                    throw new InvalidDataException("Placed station part without evidence");
                // An adopted part must name the object it adopted and carry no inventory hashes,
                // since nothing was spent on it.
                if (part.Status == BuildingPartStatus.Existing &&
                    (part.ObjectId.Length == 0 || part.BeforeInventoryHash.Length != 0 ||
                     part.AfterInventoryHash.Length != 0))
                    throw new InvalidDataException("Adopted station part with spending evidence");
                // A payment that leaves the same inventory hash before and after is rejected as
                // not having spent anything.
                if (part.AfterInventoryHash.Length == 64 && part.AfterInventoryHash == part.BeforeInventoryHash)
                    throw new InvalidDataException("Station part payment left the inventory unchanged");
            }
            foreach (string entry in j.Log)
                if (entry.Length > 160)
                    throw new InvalidDataException("Oversized station journal entry");
        }

        /// <summary>
        /// Private so that only Encode's retry loop can catch it; it never reaches callers of
        /// Encode.
        /// </summary>
        private sealed class TooLarge : Exception { }
    }

    public static class StationRecovery
    {
        /// <summary>
        /// Takes its status and both hashes from the part; the current inventory hash and physical
        /// match count pass through unchanged.
        /// </summary>
        public static BuildingRecoveryDecision Decide(StationJournalPart part, string currentInventoryHash,
                                                      int physicalMatches)
        {
            return BuildingRecovery.Decide(part.Status, part.BeforeInventoryHash, part.AfterInventoryHash,
                                           currentInventoryHash, physicalMatches);
        }
    }

    public readonly struct StationSighting
    {
        public string Site { get; }
        public IReadOnlyList<string> Ids { get; }
        public int Level { get; }
        public CampaignPoint Point { get; }

        public StationSighting(string site, IReadOnlyList<string> ids, int level, CampaignPoint point)
        {
            // Null site and ids become an empty string and an empty array, so readers of a
            // sighting need no null checks.
            Site = site ?? "";
            Ids = ids ?? Array.Empty<string>();
            Level = level;
            Point = point;
        }
    }
}
