/*
 * Keeps a per-world, per-commander record of companion respawns and item graves, stores it as a
 * checksummed binary blob, and holds the rules for grave trips and unloading. AfterlifeBook holds
 * at most eight entries of each kind, keyed by incident id, and when full it evicts closed or
 * empty entries first. AfterlifeCodec writes the book with BinaryWriter and appends a SHA-256
 * digest. TryDecode checks length, digest, magic, schema and identity before reading records, and
 * both directions run Validate. AfterlifeKeeper reads through an IDeathLedgerStore, lets a caller
 * mutate the book, then writes it back and reads it again to confirm the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Одно возрождение спутника после смерти.
    /// </summary>
    public sealed class RespawnEntry
    {
        /// <summary>
        /// Key for lookup and deduplication in AfterlifeBook. Validate requires it to pass
        /// DeathIncident.ValidId and be unique among respawns, and decoding caps it at 32
        /// characters.
        /// </summary>
        public string IncidentId = "";
        public double DiedWorldSeconds;
        public double StateWorldSeconds;
        public float DelaySeconds;
        public RespawnState State;
        /// <summary>
        /// Empty while no body is recorded, otherwise it must pass ValidId. Capped at 32 characters
        /// on decode.
        /// </summary>
        public string BodyNpcId = "";
        public int Attempts;
        public RespawnReason Reason;
        /// <summary>
        /// Starts at 1 because Validate rejects chain lengths below 1 or above 1000.
        /// </summary>
        public int ChainLength = 1;
        public RecoveryAuto Recovery;
        public int RecoveryAttempts;
        public byte SiteKind;
        public bool SoulRestored;
        /// <summary>Кампания обязана пережить перезагрузку: мёртвый спутник и потерянный
        /// лагерь не становятся живыми только потому, что игра заново загрузилась.</summary>
        public int GoalMode = -1;
        public string GoalLabel = "";
        public bool CampaignOpen;

        /// <summary>
        /// Open entries are skipped by the first eviction pass and are the only ones OpenRespawn
        /// returns.
        /// </summary>
        public bool Open => State == RespawnState.Waiting || State == RespawnState.Spawning;

        /// <summary>
        /// MemberwiseClone copies every field. All fields are value types or immutable strings, so
        /// the copy shares nothing mutable with the original.
        /// </summary>
        public RespawnEntry Copy() => (RespawnEntry)MemberwiseClone();
    }

    /// <summary>Одна могила с вещами, оставшаяся после смерти.</summary>
    public sealed class GraveEntry
    {
        public string IncidentId = "";
        public long ZdoUser;
        public uint ZdoId;
        public float X;
        public float Y;
        public float Z;
        public int Stacks;
        public int Units;
        public GraveState State;
        /// <summary>
        /// Serves as the eviction age for graves and must not be negative.
        /// </summary>
        public long CreatedTicks;

        /// <summary>Протухшая запись рядом с полной не должна вытеснить настоящий долг.</summary>
        public bool HoldsItems => State == GraveState.Waiting || State == GraveState.Filled;

        /// <summary>
        /// Field-by-field copy, as with RespawnEntry.Copy.
        /// </summary>
        public GraveEntry Copy() => (GraveEntry)MemberwiseClone();
    }

    /// <summary>
    /// Книга возрождений и могил одного командира в одном мире.
    /// </summary>
    public sealed class AfterlifeBook
    {
        /// <summary>
        /// Upper bound for each list. The add methods evict down to it, and the codec stores each
        /// count in one byte, which Validate keeps at 8 or less.
        /// </summary>
        public const int Capacity = 8;

        public long WorldUid { get; }
        public long Commander { get; }
        /// <summary>
        /// Serialized as one byte; Validate rejects values above UntilRelit.
        /// </summary>
        public RespawnPreference Preference;
        public long SpawnedTotal;
        public readonly List<RespawnEntry> Respawns = new List<RespawnEntry>();
        public readonly List<GraveEntry> Graves = new List<GraveEntry>();

        /// <summary>
        /// A zero world or commander throws. TryDecode checks identity before constructing, so
        /// there a zero reports "identity" instead of throwing.
        /// </summary>
        public AfterlifeBook(long worldUid, long commander)
        {
            if (worldUid == 0 || commander == 0)
            {
                throw new ArgumentException("Invalid world or commander");
            }

            WorldUid = worldUid;
            Commander = commander;
        }

        /// <summary>
        /// Linear ordinal search that returns the first match, or null for a null id.
        /// </summary>
        public RespawnEntry FindRespawn(string incidentId)
        {
            if (incidentId == null)
            {
                return null;
            }

            foreach (RespawnEntry item in Respawns)
            {
                if (item.IncidentId == incidentId)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Последний подтвержденный спаун именно этого тела.
        /// </summary>
        public RespawnEntry FindRespawnByBody(string npcId)
        {
            if (string.IsNullOrEmpty(npcId))
            {
                return null;
            }

            RespawnEntry best = null;
            foreach (RespawnEntry item in Respawns)
            {
                // Only Spawned entries for this body count. The largest StateWorldSeconds wins,
                // and on a tie the earlier list entry is kept.
                if (item.State == RespawnState.Spawned && item.BodyNpcId == npcId && (best == null || item.StateWorldSeconds > best.StateWorldSeconds))
                {
                    best = item;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the open entry with the earliest death, or null if none is open. Ties keep the
        /// first in list order.
        /// </summary>
        public RespawnEntry OpenRespawn()
        {
            RespawnEntry found = null;
            foreach (RespawnEntry item in Respawns)
            {
                if (item.Open && (found == null || item.DiedWorldSeconds < found.DiedWorldSeconds))
                {
                    found = item;
                }
            }

            return found;
        }

        public GraveEntry FindGrave(string incidentId)
        {
            if (incidentId == null)
            {
                return null;
            }

            foreach (GraveEntry item in Graves)
            {
                if (item.IncidentId == incidentId)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// An incident id that is already present leaves the book unchanged: the stored entry is
        /// returned with added false, and the passed entry is not merged into it.
        /// </summary>
        public RespawnEntry AddRespawn(RespawnEntry entry, out bool added)
        {
            RespawnEntry existing = FindRespawn(entry.IncidentId);
            if (existing != null)
            {
                added = false;
                return existing;
            }

            Respawns.Add(entry);
            added = true;
            // Eviction chooses by age alone, so the entry just added is the one removed if it is
            // the oldest candidate. It is returned either way.
            while (Respawns.Count > Capacity)
            {
                EvictRespawn();
            }

            return entry;
        }

        /// <summary>
        /// Same deduplicate-then-evict rule as AddRespawn, with graves aged by CreatedTicks.
        /// </summary>
        public GraveEntry AddGrave(GraveEntry entry, out bool added)
        {
            GraveEntry existing = FindGrave(entry.IncidentId);
            if (existing != null)
            {
                added = false;
                return existing;
            }

            Graves.Add(entry);
            added = true;
            while (Graves.Count > Capacity)
            {
                EvictGrave();
            }

            return entry;
        }

        /// <summary>Сначала уходит старейшая закрытая запись; открытые живут дольше.</summary>
        private void EvictRespawn()
        {
            // First pass picks the oldest closed entry by DiedWorldSeconds, with ties going to the
            // lower index.
            int victim = -1;
            for (int i = 0; i < Respawns.Count; i++)
            {
                if (!Respawns[i].Open && (victim < 0 || Respawns[i].DiedWorldSeconds < Respawns[victim].DiedWorldSeconds))
                {
                    victim = i;
                }
            }

            // Only when every entry is open does the oldest open one go, so the list still ends at
            // Capacity. Example: eight Waiting entries plus a ninth remove the earliest death
            // among all nine.
            if (victim < 0)
            {
                for (int i = 0; i < Respawns.Count; i++)
                {
                    if (victim < 0 || Respawns[i].DiedWorldSeconds < Respawns[victim].DiedWorldSeconds)
                    {
                        victim = i;
                    }
                }
            }

            Respawns.RemoveAt(victim);
        }

        private void EvictGrave()
        {
            int victim = -1;
            for (int i = 0; i < Graves.Count; i++)
            {
                // Graves still holding items (Waiting or Filled) are protected in the first pass,
                // and the oldest of the rest by CreatedTicks is removed.
                if (!Graves[i].HoldsItems && (victim < 0 || Graves[i].CreatedTicks < Graves[victim].CreatedTicks))
                {
                    victim = i;
                }
            }

            // When every grave holds items, the oldest of them is removed.
            if (victim < 0)
            {
                for (int i = 0; i < Graves.Count; i++)
                {
                    if (victim < 0 || Graves[i].CreatedTicks < Graves[victim].CreatedTicks)
                    {
                        victim = i;
                    }
                }
            }

            Graves.RemoveAt(victim);
        }
    }

    /// <summary>
    /// Двоичный формат книги с контрольной суммой SHA-256 в конце.
    /// </summary>
    public static class AfterlifeCodec
    {
        /// <summary>
        /// First int of the payload; TryDecode rejects any other value with reason "magic".
        /// </summary>
        public const int Magic = 0x4641434C;
        public const int Schema = 1;
        /// <summary>
        /// 12,288 bytes including the 32-byte digest. Encode throws above it and TryDecode rejects
        /// it.
        /// </summary>
        public const int MaximumBytes = 12 * 1024;
        /// <summary>
        /// Length of a SHA-256 digest.
        /// </summary>
        private const int DigestBytes = 32;

        public static byte[] Encode(AfterlifeBook book)
        {
            if (book == null)
            {
                throw new ArgumentNullException(nameof(book));
            }

            // Validation runs before writing, so counts fit their one-byte fields and out-of-range
            // values never reach storage.
            if (!Validate(book, out string invalid))
            {
                throw new InvalidDataException("Invalid afterlife book: " + invalid);
            }

            byte[] payload;
            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the writer is disposed, and
                // disposing the writer flushes it before ToArray reads the buffer.
                using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    // Field order and types here must match TryDecode read for read. Strings use
                    // BinaryWriter's length-prefixed UTF-8 form.
                    writer.Write(Magic);
                    writer.Write(Schema);
                    writer.Write(book.WorldUid);
                    writer.Write(book.Commander);
                    writer.Write((byte)book.Preference);
                    writer.Write(book.SpawnedTotal);
                    // Writing the count as a byte is lossless only because Validate capped it at
                    // 8.
                    writer.Write((byte)book.Respawns.Count);
                    foreach (RespawnEntry item in book.Respawns)
                    {
                        writer.Write(item.IncidentId);
                        writer.Write(item.DiedWorldSeconds);
                        writer.Write(item.StateWorldSeconds);
                        writer.Write(item.DelaySeconds);
                        writer.Write((byte)item.State);
                        writer.Write(item.BodyNpcId);
                        writer.Write(item.Attempts);
                        writer.Write((byte)item.Reason);
                        writer.Write(item.ChainLength);
                        writer.Write((byte)item.Recovery);
                        writer.Write(item.RecoveryAttempts);
                        writer.Write(item.SiteKind);
                        writer.Write(item.SoulRestored);
                        writer.Write(item.GoalMode);
                        writer.Write(item.GoalLabel);
                        writer.Write(item.CampaignOpen);
                    }

                    writer.Write((byte)book.Graves.Count);
                    foreach (GraveEntry item in book.Graves)
                    {
                        writer.Write(item.IncidentId);
                        writer.Write(item.ZdoUser);
                        writer.Write(item.ZdoId);
                        writer.Write(item.X);
                        writer.Write(item.Y);
                        writer.Write(item.Z);
                        writer.Write(item.Stacks);
                        writer.Write(item.Units);
                        writer.Write((byte)item.State);
                        writer.Write(item.CreatedTicks);
                    }
                }

                payload = buffer.ToArray();
            }

            using (SHA256 integrity = SHA256.Create())
            {
                // The digest covers the whole payload and becomes the final 32 bytes of the
                // result.
                byte[] digest = integrity.ComputeHash(payload);
                byte[] result = new byte[payload.Length + DigestBytes];
                Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
                Buffer.BlockCopy(digest, 0, result, payload.Length, DigestBytes);
                // Size is checked on the final array, digest included.
                if (result.Length > MaximumBytes)
                {
                    throw new InvalidDataException("Afterlife book exceeds the packet limit");
                }

                return result;
            }
        }

        public static bool TryDecode(byte[] bytes, long world, long commander,
            out AfterlifeBook book, out string reason)
        {
            book = null;
            reason = "";
            if (bytes == null)
            {
                reason = "absent";
                return false;
            }

            // Anything under 40 bytes cannot hold the 32-byte digest plus the magic and schema
            // ints. Anything over MaximumBytes is refused before hashing.
            if (bytes.Length < 40 || bytes.Length > MaximumBytes)
            {
                reason = "length";
                return false;
            }

            try
            {
                // The digest is verified before any parsing, so a damaged blob reports "checksum"
                // rather than a parse error.
                int payloadLength = bytes.Length - DigestBytes;
                using (SHA256 integrity = SHA256.Create())
                {
                    if (!System.Linq.Enumerable.SequenceEqual(
                        integrity.ComputeHash(bytes, 0, payloadLength),
                        System.Linq.Enumerable.Skip(bytes, payloadLength)))
                    {
                        reason = "checksum";
                        return false;
                    }
                }

                // The reader sees only the payload. Reading past it throws EndOfStreamException,
                // an IOException, which ends as "malformed" instead of consuming digest bytes as
                // data.
                using (MemoryStream stream = new MemoryStream(bytes, 0, payloadLength, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic)
                    {
                        reason = "magic";
                        return false;
                    }

                    int schema = reader.ReadInt32();
                    if (schema != Schema)
                    {
                        reason = "schema " + schema;
                        return false;
                    }

                    long savedWorld = reader.ReadInt64();
                    long savedCommander = reader.ReadInt64();
                    // A blob for another world or commander, or a zero id argument, is refused.
                    // This check also runs before the AfterlifeBook constructor, which would throw
                    // on zero.
                    if (world == 0 || commander == 0 || savedWorld != world || savedCommander != commander)
                    {
                        reason = "identity";
                        return false;
                    }

                    AfterlifeBook decoded = new AfterlifeBook(world, commander)
                    {
                        Preference = (RespawnPreference)reader.ReadByte(),
                        SpawnedTotal = reader.ReadInt64()
                    };
                    // Checked before the loop; a count above 8 is rejected as "respawns".
                    int records = reader.ReadByte();
                    if (records > AfterlifeBook.Capacity)
                    {
                        reason = "respawns";
                        return false;
                    }

                    for (int i = 0; i < records; i++)
                    {
                        // Enum bytes are cast unchecked here; Validate rejects out-of-range values
                        // once every record is read.
                        decoded.Respawns.Add(new RespawnEntry
                        {
                            IncidentId = Text(reader, 32),
                            DiedWorldSeconds = reader.ReadDouble(),
                            StateWorldSeconds = reader.ReadDouble(),
                            DelaySeconds = reader.ReadSingle(),
                            State = (RespawnState)reader.ReadByte(),
                            BodyNpcId = Text(reader, 32),
                            Attempts = reader.ReadInt32(),
                            Reason = (RespawnReason)reader.ReadByte(),
                            ChainLength = reader.ReadInt32(),
                            Recovery = (RecoveryAuto)reader.ReadByte(),
                            RecoveryAttempts = reader.ReadInt32(),
                            SiteKind = reader.ReadByte(),
                            SoulRestored = reader.ReadBoolean(),
                            GoalMode = reader.ReadInt32(),
                            GoalLabel = Text(reader, 80),
                            CampaignOpen = reader.ReadBoolean()
                        });
                    }

                    int graves = reader.ReadByte();
                    if (graves > AfterlifeBook.Capacity)
                    {
                        reason = "graves";
                        return false;
                    }

                    for (int i = 0; i < graves; i++)
                    {
                        decoded.Graves.Add(new GraveEntry
                        {
                            IncidentId = Text(reader, 32),
                            ZdoUser = reader.ReadInt64(),
                            ZdoId = reader.ReadUInt32(),
                            X = reader.ReadSingle(),
                            Y = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            Stacks = reader.ReadInt32(),
                            Units = reader.ReadInt32(),
                            State = (GraveState)reader.ReadByte(),
                            CreatedTicks = reader.ReadInt64()
                        });
                    }

                    // Every payload byte must be consumed. Leftover bytes mean the layout does not
                    // match what Encode writes.
                    if (stream.Position != payloadLength)
                    {
                        reason = "trailing";
                        return false;
                    }

                    // Applies the same rules as Encode, so a returned book is one Encode would
                    // accept.
                    if (!Validate(decoded, out string invalid))
                    {
                        reason = "invalid " + invalid;
                        return false;
                    }

                    book = decoded;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is FormatException || ex is InvalidDataException)
            {
                // Reached for truncated data or Text's over-length InvalidDataException. Exception
                // types outside the filter are not caught here.
                reason = "malformed";
                return false;
            }
        }

        /// <summary>
        /// Stops at the first broken rule and reports a short tag, which TryDecode prefixes with
        /// "invalid". The book must not be null.
        /// </summary>
        public static bool Validate(AfterlifeBook book, out string reason)
        {
            reason = "";
            if ((byte)book.Preference > (byte)RespawnPreference.UntilRelit)
            {
                reason = "preference";
                return false;
            }

            if (book.SpawnedTotal < 0)
            {
                reason = "total";
                return false;
            }

            if (book.Respawns.Count > AfterlifeBook.Capacity || book.Graves.Count > AfterlifeBook.Capacity)
            {
                reason = "count";
                return false;
            }

            // Ids must be unique among respawns. The set is cleared before graves, so one incident
            // may have both a respawn and a grave.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (RespawnEntry item in book.Respawns)
            {
                if (!DeathIncident.ValidId(item.IncidentId) || !ids.Add(item.IncidentId))
                {
                    reason = "respawn id";
                    return false;
                }

                if (item.BodyNpcId.Length != 0 && !DeathIncident.ValidId(item.BodyNpcId))
                {
                    reason = "respawn body";
                    return false;
                }

                if ((byte)item.State > (byte)RespawnState.Abandoned ||
                    (byte)item.Reason > (byte)RespawnReason.RoofCaseDestroyed ||
                    (byte)item.Recovery > (byte)RecoveryAuto.Observed)
                {
                    reason = "respawn enum";
                    return false;
                }

                // Times must be finite and non-negative, and the delay may be at most 86400
                // seconds, one day.
                if (!DeathIncident.Finite(item.DiedWorldSeconds) || item.DiedWorldSeconds < 0 ||
                    !DeathIncident.Finite(item.StateWorldSeconds) || item.StateWorldSeconds < 0 ||
                    !DeathIncident.Finite(item.DelaySeconds) || item.DelaySeconds < 0 || item.DelaySeconds > 86400f)
                {
                    reason = "respawn time";
                    return false;
                }

                if (item.GoalMode < -1 || item.GoalMode > 10 || !DeathIncident.Text(item.GoalLabel, 80))
                {
                    reason = "respawn goal";
                    return false;
                }

                if (item.Attempts < 0 || item.Attempts > 1000 ||
                    item.ChainLength < 1 || item.ChainLength > 1000 ||
                    item.RecoveryAttempts < 0 || item.RecoveryAttempts > 1000)
                {
                    reason = "respawn count";
                    return false;
                }

                // A Spawned entry needs either a body id or a reason other than Unknown.
                if (item.State == RespawnState.Spawned && item.BodyNpcId.Length == 0 && item.Reason == RespawnReason.Unknown)
                {
                    reason = "spawned without body";
                    return false;
                }
            }

            ids.Clear();
            foreach (GraveEntry item in book.Graves)
            {
                if (!DeathIncident.ValidId(item.IncidentId) || !ids.Add(item.IncidentId))
                {
                    reason = "grave id";
                    return false;
                }

                if ((byte)item.State > (byte)GraveState.Missing)
                {
                    reason = "grave state";
                    return false;
                }

                // X and Z are bounded to ±100000; Y only has to be finite.
                if (!DeathIncident.Finite(item.X) || !DeathIncident.Finite(item.Y) || !DeathIncident.Finite(item.Z) ||
                    Math.Abs(item.X) > 100000f || Math.Abs(item.Z) > 100000f)
                {
                    reason = "grave position";
                    return false;
                }

                // Stacks must be 0–255, units 0–1,000,000, and creation ticks non-negative.
                if (item.Stacks < 0 || item.Stacks > 255 ||
                    item.Units < 0 || item.Units > 1000000 || item.CreatedTicks < 0)
                {
                    reason = "grave count";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads a length-prefixed string and throws InvalidDataException past maximum characters,
        /// which TryDecode turns into "malformed".
        /// </summary>
        private static string Text(BinaryReader reader, int maximum)
        {
            string value = reader.ReadString();
            if (value.Length > maximum)
            {
                throw new InvalidDataException("text");
            }

            return value;
        }
    }

    /// <summary>
    /// Канал обязан честно различать «отвечает, данных нет» и «данные есть, но их
    /// нельзя доверять», иначе новая пустая книга затрет действующую.
    /// </summary>
    public static class AfterlifeKeeper
    {
        public static bool TryLoad(IDeathLedgerStore store, long world, long commander,
            out AfterlifeBook book, out string reason)
        {
            book = null;
            reason = "";
            if (store == null || !store.Available)
            {
                reason = "commander character data unavailable";
                return false;
            }

            try
            {
                byte[] bytes = store.Read();
                // No stored data is a valid state: a fresh empty book is returned with true.
                if (bytes == null)
                {
                    book = new AfterlifeBook(world, commander);
                    return true;
                }

                // A decode failure returns false with the codec's reason and writes nothing.
                if (AfterlifeCodec.TryDecode(bytes, world, commander, out book, out reason))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any store exception is reported by type name only. This includes the
                // constructor's exception for a zero world or commander.
                reason = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Read-modify-write: load or create the book, let mutate change it and return true to
        /// commit, then encode, write and verify by reading back. It returns false without writing
        /// the main record if loading throws or mutate returns false.
        /// </summary>
        public static bool Update(IDeathLedgerStore store, long world, long commander,
            Func<AfterlifeBook, bool> mutate, out string reason)
        {
            reason = "";
            if (store == null || mutate == null)
            {
                reason = "arguments";
                return false;
            }

            if (!store.Available)
            {
                reason = "commander character data unavailable";
                return false;
            }

            AfterlifeBook book;
            try
            {
                byte[] existing = store.Read();
                if (existing == null)
                {
                    book = new AfterlifeBook(world, commander);
                }
                else if (AfterlifeCodec.TryDecode(existing, world, commander, out AfterlifeBook decoded, out _))
                {
                    book = decoded;
                }
                else
                {
                    // Data that fails to decode, whether from checksum, identity, schema or
                    // values, is passed to WriteBackup and replaced by a fresh book, which the
                    // later Write stores over it. A failing backup is ignored.
                    try
                    {
                        store.WriteBackup(existing);
                    }
                    catch (Exception)
                    {
                    }

                    book = new AfterlifeBook(world, commander);
                }
            }
            catch (Exception ex)
            {
                // Also covers a zero world or commander, since the constructor throws inside this
                // block.
                reason = "unreadable: " + ex.GetType().Name;
                return false;
            }

            try
            {
                // Returning false from mutate leaves the main record as it was.
                if (!mutate(book))
                {
                    reason = "rejected";
                    return false;
                }

                // Encode throws if mutate left the book invalid or too large. That surfaces as
                // "write failed" before Write is called.
                byte[] expected = AfterlifeCodec.Encode(book);
                store.Write(expected);
                // Byte-for-byte comparison. A mismatch returns false even though Write has already
                // run.
                byte[] actual = store.Read();
                if (actual == null || !System.MemoryExtensions.SequenceEqual<byte>(actual, expected))
                {
                    reason = "read-back differs";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = "write failed: " + ex.GetType().Name;
                return false;
            }
        }
    }

    /// <summary>
    /// Пределы поездок за могилой и разгрузок, чтобы спутник не ходил по кругу
    /// с тем же грузом.
    /// </summary>
    public static class GraveTripRules
    {
        public const int MaximumGraveTrips = 4;
        public const int MaximumUnloadLegs = 8;
        /// <summary>
        /// Share of the carry limit an unload must free for AfterUnload to answer Return.
        /// </summary>
        public const float MinimumFreedFraction = 0.10f;
        public const double UnloadSeconds = 420d;

        /// <summary>
        /// Число завершённых попыток возврата в одном смертном деле.
        /// </summary>
        public static int CompletedTrips(DeathIncident incident)
        {
            if (incident == null)
            {
                return 0;
            }

            // A null incident counts as zero, and only attempts with a Completed outcome are
            // counted.
            int count = 0;
            foreach (DeathRecoveryAttempt attempt in incident.Attempts)
            {
                if (attempt.Outcome == DeathAttemptOutcome.Completed) count++;
            }

            return count;
        }

        /// <summary>
        /// Что выгружать первым: до восьми видов предметов, без надетого.
        /// </summary>
        public static List<KeyValuePair<string, int>> UnloadList(
            IReadOnlyList<UnloadStack> stacks)
        {
            List<KeyValuePair<string, int>> ordered =
                new List<KeyValuePair<string, int>>();
            if (stacks == null)
            {
                return ordered;
            }

            // Сначала прочее, затем инструменты, броня и оружие; внутри класса —
            // более тяжёлое раньше, при равенстве — по имени.
            GraveRules.GraveItemClass[] classOrder =
                new[]
                {
                    GraveRules.GraveItemClass.Other,
                    GraveRules.GraveItemClass.Tool,
                    GraveRules.GraveItemClass.Armor,
                    GraveRules.GraveItemClass.Weapon
                };
            Dictionary<string, int> total =
                new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, float> weight =
                new Dictionary<string, float>(StringComparer.Ordinal);
            Dictionary<string, int> rank =
                new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (UnloadStack stack in stacks)
            {
                // Equipped stacks, empty prefab names and stacks with fewer than one unit are left
                // out.
                if (stack.Equipped || string.IsNullOrEmpty(stack.Prefab) ||
                    stack.Units < 1)
                {
                    continue;
                }

                // Units and weight are summed per prefab across stacks; NaN or negative weights
                // add nothing.
                total.TryGetValue(stack.Prefab, out int units);
                total[stack.Prefab] = units + stack.Units;
                weight.TryGetValue(stack.Prefab, out float prior);
                weight[stack.Prefab] = prior + (float.IsNaN(stack.Weight) ||
                    stack.Weight < 0 ? 0 : stack.Weight);
                // rank stores the class position in classOrder; a class not listed there is stored
                // as 4, after Weapon.
                int r = System.Array.IndexOf(classOrder, stack.Class);
                if (!rank.TryGetValue(stack.Prefab, out int bestRank) ||
                    r < bestRank)
                {
                    rank[stack.Prefab] = r < 0 ? classOrder.Length : r;
                }
            }

            // Sorted by class rank ascending, then summed weight descending, then prefab name
            // ordinal. Example: Stone (Other, 50), Wood (Other, 20+10=30) and Sword (Weapon, 2)
            // give Stone, Wood, Sword.
            foreach (string prefab in
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.ThenByDescending(
                        System.Linq.Enumerable.OrderBy((IEnumerable<string>)total.Keys,
                            (string k) => rank[k]),
                        (string k) => weight[k]),
                    (string k) => k,
                    StringComparer.Ordinal))
            {
                // At most eight prefabs are returned, each with its summed units rather than a
                // single stack's count.
                if (ordered.Count >= 8)
                {
                    break;
                }

                ordered.Add(
                    new KeyValuePair<string, int>(prefab, total[prefab]));
            }

            return ordered;
        }

        /// <summary>Освободившийся вес в доле от предела переносимости.</summary>
        public static UnloadVerdict AfterUnload(float weightBefore, float weightAfter, float carryLimit)
        {
            // Non-finite numbers or a non-positive limit give NothingMoved.
            if (!Finite(weightBefore) || !Finite(weightAfter) || !Finite(carryLimit) || carryLimit <= 0)
            {
                return UnloadVerdict.NothingMoved;
            }

            float freed = weightBefore - weightAfter;
            // Порог мельче любого предмета.
            if (freed <= 0.01f)
            {
                // A weight that stayed the same or rose also ends here.
                return UnloadVerdict.NothingMoved;
            }

            // Example with carryLimit 300: 280→240 frees 40 ≥ 30, giving Return, while 280→260
            // frees 20, giving StillFull.
            return freed >= MinimumFreedFraction * carryLimit
                ? UnloadVerdict.Return
                : UnloadVerdict.StillFull;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }

    public sealed class KeptLootPlace
    {
        public int Index;
        public float X;
        public float Y;
        public float Z;
        public string Subject = "";
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] Items = new string[0];
    }

    public sealed class KeptLootPlan
    {
        public bool MaybeDespawned;
        /// <summary>
        /// The three lists are readonly fields created empty. Callers fill them, but the list
        /// references never change.
        /// </summary>
        public readonly List<KeptLootPlace> Collect = new List<KeptLootPlace>();
        public readonly List<KeptLootPlace> LeftToHunt = new List<KeptLootPlace>();
        public readonly List<KeptLootPlace> Report = new List<KeptLootPlace>();
    }
}
