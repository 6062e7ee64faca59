/*
 * Keeps up to twelve portal pairs, each a field end and a home end identified by portal id and
 * position, and serializes them into a checksummed binary blob. The registry's Add and SetEnd
 * refuse duplicate tags and ids, over-long strings and empty pairs. ClearEnd and Prune remove ends
 * and drop a pair once both are gone, and AwaitingHome and AwaitingField pick the newest
 * half-built pair. Encode writes the pairs in list order followed by a SHA-256 of that body.
 * TryDecode checks size, checksum, schema and the same limits before returning a registry, or an
 * empty one on any recognized failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One remembered portal pair: a field end and a home end, either of which may be missing.
    /// </summary>
    public sealed class PortalPair
    {
        /// <summary>
        /// Tags are compared after PortalTags.Normalize, so two tags that normalize alike count as
        /// the same pair. The raw text is what gets stored and encoded.
        /// </summary>
        public string Tag = "";
        public string Place = "";
        /// <summary>
        /// An empty id means that end does not exist. HasField, HasHome and the states derived from
        /// them rest only on these two strings, not on the points.
        /// </summary>
        public string FieldId = "";
        public string HomeId = "";
        /// <summary>
        /// An absent end holds Nowhere, whose coordinates are all NaN.
        /// </summary>
        public PortalPoint Field = PortalPairRegistry.Nowhere;
        public PortalPoint Home = PortalPairRegistry.Nowhere;
        /// <summary>
        /// AwaitingHome and AwaitingField use CreatedAt to pick the newest pair. The codec rejects
        /// a negative or non-finite CreatedAt or AskedAt.
        /// </summary>
        public double CreatedAt;
        public bool Temporary;
        public PortalHomeAsk Ask;
        public double AskedAt;

        public bool HasField { get { return FieldId.Length > 0; } }
        public bool HasHome { get { return HomeId.Length > 0; } }
        public bool Complete { get { return HasField && HasHome; } }
        public bool Empty { get { return !HasField && !HasHome; } }
        public bool AwaitsHome { get { return HasField && !HasHome; } }
        public bool AwaitsField { get { return HasHome && !HasField; } }

        /// <summary>
        /// Returns the single absent end of a half-built pair, and None for a pair with both ends
        /// or with neither.
        /// </summary>
        public PortalEnd Missing
        {
            get
            {
                if (Complete || Empty) return PortalEnd.None;
                return !HasField ? PortalEnd.Field : PortalEnd.Home;
            }
        }

        /// <summary>
        /// Any end other than Home or Field, including None, yields an empty id, and PointOf
        /// likewise falls back to Nowhere.
        /// </summary>
        public string IdOf(PortalEnd end)
        {
            return end == PortalEnd.Home ? HomeId : end == PortalEnd.Field ? FieldId : "";
        }

        public PortalPoint PointOf(PortalEnd end)
        {
            return end == PortalEnd.Home ? Home : end == PortalEnd.Field
                ? Field : PortalPairRegistry.Nowhere;
        }

        /// <summary>
        /// A memberwise copy: reassigning fields on the copy leaves the stored pair unchanged,
        /// while the indexer hands out live instances.
        /// </summary>
        public PortalPair Copy()
        {
            return (PortalPair)MemberwiseClone();
        }
    }

    /// <summary>Bounded, validated storage of portal pairs.</summary>
    public sealed class PortalPairRegistry
    {
        /// <summary>
        /// Add enforces the cap through Full, and the codec's count check enforces it on decode
        /// because AddDecoded bypasses Add.
        /// </summary>
        public const int MaximumPairs = 12;
        public const int MaximumIdCharacters = 40;
        /// <summary>
        /// This limit applies to the place text and also to the raw tag length.
        /// </summary>
        public const int MaximumPlaceCharacters = 24;

        public static readonly PortalPoint Nowhere =
            new PortalPoint(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Pairs stay in insertion order. ClearEnd removes a pair with RemoveAt, which shifts every
        /// later index down, so callers must not keep an index across a removal.
        /// </summary>
        private readonly List<PortalPair> pairs = new List<PortalPair>(MaximumPairs);

        public int Count { get { return pairs.Count; } }
        /// <summary>
        /// Returns the live stored pair, not a copy, and an out-of-range index throws from the
        /// list.
        /// </summary>
        public PortalPair this[int index] { get { return pairs[index]; } }
        public bool Full { get { return pairs.Count >= MaximumPairs; } }

        public static bool ValidId(string id)
        {
            // Ids are compared exactly elsewhere, so this checks only that an id is present and
            // within 40 characters.
            return !string.IsNullOrEmpty(id) && id.Length <= MaximumIdCharacters;
        }

        public bool Add(PortalPair pair)
        {
            // Add stores the caller's own instance, so later edits through that reference change
            // the stored pair without passing these checks again.
            if (pair == null || Full)
            {
                return false;
            }
            // The length is checked on the raw tag, but uniqueness on the normalized one through
            // IndexOfTag.
            if (PortalTags.Normalize(pair.Tag).Length == 0 ||
                pair.Tag.Length > MaximumPlaceCharacters || IndexOfTag(pair.Tag) >= 0)
            {
                return false;
            }
            // An id already used at either end of any stored pair is refused, and a complete pair
            // may not point both of its ends at one portal.
            if (pair.Place.Length > MaximumPlaceCharacters ||
                (pair.HasField && (!ValidId(pair.FieldId) || IndexOfId(pair.FieldId, out _) >= 0)) ||
                (pair.HasHome && (!ValidId(pair.HomeId) || IndexOfId(pair.HomeId, out _) >= 0)) ||
                (pair.Complete && pair.FieldId == pair.HomeId))
            {
                return false;
            }
            // A pair with neither end is refused, so every pair stored through Add has at least
            // one end.
            if (pair.Empty)
            {
                return false;
            }
            pairs.Add(pair);
            return true;
        }

        public int IndexOfTag(string tag)
        {
            // A tag that normalizes to empty never matches, even a stored tag that also normalizes
            // to empty.
            string normalized = PortalTags.Normalize(tag);
            if (normalized.Length == 0)
            {
                return -1;
            }
            for (int index = 0; index < pairs.Count; index++)
            {
                if (PortalTags.Normalize(pairs[index].Tag) == normalized)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Ids are matched with ordinal string equality. The first pair holding the id wins, and
        /// within a pair the field end is checked before the home end.
        /// </summary>
        public int IndexOfId(string id, out PortalEnd end)
        {
            end = PortalEnd.None;
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }
            for (int index = 0; index < pairs.Count; index++)
            {
                if (pairs[index].FieldId == id)
                {
                    end = PortalEnd.Field;
                    return index;
                }
                if (pairs[index].HomeId == id)
                {
                    end = PortalEnd.Home;
                    return index;
                }
            }
            return -1;
        }

        /// <summary>Most recent pair still waiting for a home end.</summary>
        public int AwaitingHome(bool includeDeclined)
        {
            int best = -1;
            for (int index = 0; index < pairs.Count; index++)
            {
                PortalPair pair = pairs[index];
                // Because of the >= comparison, a later index wins a CreatedAt tie: pairs created
                // at 10, 30 and 30 return index 2. Declined home questions are skipped unless
                // includeDeclined is set, and -1 means no pair is waiting.
                if (pair.AwaitsHome && (includeDeclined || pair.Ask != PortalHomeAsk.Declined) &&
                    (best < 0 || pair.CreatedAt >= pairs[best].CreatedAt))
                {
                    best = index;
                }
            }
            return best;
        }

        public int AwaitingField()
        {
            int best = -1;
            for (int index = 0; index < pairs.Count; index++)
            {
                PortalPair pair = pairs[index];
                // Uses the same newest-wins rule as AwaitingHome, with ties going to the later
                // index, but without any filter on the ask state.
                if (pair.AwaitsField && (best < 0 || pair.CreatedAt >= pairs[best].CreatedAt))
                {
                    best = index;
                }
            }
            return best;
        }

        /// <summary>
        /// Fill one missing End of a pair with an id not used anywhere else.
        /// </summary>
        public bool SetEnd(int index, PortalEnd end, string id, PortalPoint at)
        {
            // The id must be unused across the whole registry, including this pair's other end,
            // and the point must report Finite.
            if (index < 0 || index >= pairs.Count || end == PortalEnd.None ||
                !ValidId(id) || !at.Finite || IndexOfId(id, out _) >= 0)
            {
                return false;
            }
            PortalPair pair = pairs[index];
            // Any end other than Field reaches the else branch and fills the home end, since None
            // was already refused above.
            if (end == PortalEnd.Field)
            {
                // An end that already has an id is never overwritten, so ClearEnd must be called
                // first. The pair's Ask state is left as it was.
                if (pair.HasField)
                {
                    return false;
                }
                pair.FieldId = id;
                pair.Field = at;
            }
            else
            {
                if (pair.HasHome)
                {
                    return false;
                }
                pair.HomeId = id;
                pair.Home = at;
            }
            return true;
        }

        /// <summary>
        /// Remove one End from a pair and delete the pair if it reaches zero.
        /// </summary>
        /// <returns>The surviving End, or None if the pair was removed/unchanged.</returns>
        public PortalEnd ClearEnd(int index, PortalEnd end)
        {
            // An end of None clears nothing but still falls through: the pair is kept, its ask
            // state is reset and its remaining end is reported.
            if (index < 0 || index >= pairs.Count)
            {
                return PortalEnd.None;
            }
            PortalPair pair = pairs[index];
            if (end == PortalEnd.Field)
            {
                pair.FieldId = "";
                pair.Field = Nowhere;
            }
            else if (end == PortalEnd.Home)
            {
                pair.HomeId = "";
                pair.Home = Nowhere;
            }

            // Once both ids are empty the pair is deleted, and every later index shifts down by
            // one.
            if (pair.Empty)
            {
                pairs.RemoveAt(index);
                return PortalEnd.None;
            }
            // Any pending or declined home question is forgotten whenever the pair survives the
            // call.
            pair.Ask = PortalHomeAsk.None;
            pair.AskedAt = 0d;
            // A complete pair reports Field here, because only a missing field end yields Home.
            return !pair.HasField ? PortalEnd.Home : PortalEnd.Field;
        }

        /// <summary>Clear every stored End whose Portal no longer exists.</summary>
        public int Prune(ICollection<string> existing)
        {
            // A null collection clears nothing, while an empty collection clears every stored end
            // and so removes every pair.
            if (existing == null)
            {
                return 0;
            }
            int cleared = 0;
            // Walking backward keeps the RemoveAt inside ClearEnd from shifting pairs that have
            // not been visited yet.
            for (int index = pairs.Count - 1; index >= 0; index--)
            {
                PortalPair pair = pairs[index];
                // Both ends are judged before either is cleared, and Contains uses the
                // collection's own comparer.
                bool field = pair.HasField && !existing.Contains(pair.FieldId);
                bool home = pair.HasHome && !existing.Contains(pair.HomeId);
                if (field)
                {
                    ClearEnd(index, PortalEnd.Field);
                    cleared++;
                }
                // The home end is cleared only while the pair at this index is still the same
                // object, so a removal by the field clear cannot hit another pair. A pair losing
                // both ends adds two to the count and is then removed.
                if (home && index < pairs.Count && ReferenceEquals(pairs[index], pair))
                {
                    ClearEnd(index, PortalEnd.Home);
                    cleared++;
                }
            }
            return cleared;
        }

        public IEnumerable<string> Tags()
        {
            // Yields raw, unnormalized tags lazily from the live list, so changing the registry
            // during enumeration makes the list enumerator throw.
            foreach (PortalPair pair in pairs) yield return pair.Tag;
        }

        // Codec hook: the codec validates the pair itself before appending it.
        internal void AddDecoded(PortalPair pair)
        {
            // Skips Add's checks and the Full cap, because TryDecode enforces the count limit and
            // the per-pair rules before calling it.
            pairs.Add(pair);
        }
    }

    /// <summary>Checksummed binary codec for the pair registry.</summary>
    public static class PortalPairCodec
    {
        public const int Magic = 0x5250504C;
        public const int Schema = 1;
        /// <summary>
        /// The cap covers the whole blob, including the 32-byte checksum. Encode throws when it is
        /// exceeded, and TryDecode refuses a larger blob.
        /// </summary>
        public const int MaximumBytes = 4 * 1024;

        public static byte[] Encode(PortalPairRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            using (var body = new MemoryStream())
            {
                byte[] bytes;
                // The writer leaves the stream open, so disposing it flushes the body while the
                // stream can still take the checksum.
                using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
                {
                    // Layout: three Int32 header values, then for each pair four length-prefixed
                    // UTF-8 strings, six floats for the two points, the CreatedAt double, a bool,
                    // the ask byte and the AskedAt double, little-endian as BinaryWriter writes
                    // them. TryDecode reads them in this order.
                    writer.Write(Magic);
                    writer.Write(Schema);
                    writer.Write(registry.Count);
                    for (int index = 0; index < registry.Count; index++)
                    {
                        PortalPair pair = registry[index];
                        writer.Write(pair.Tag);
                        writer.Write(pair.Place);
                        writer.Write(pair.FieldId);
                        writer.Write(pair.HomeId);
                        Point(writer, pair.Field);
                        Point(writer, pair.Home);
                        writer.Write(pair.CreatedAt);
                        writer.Write(pair.Temporary);
                        writer.Write((byte)pair.Ask);
                        writer.Write(pair.AskedAt);
                    }
                }
                // The hash covers exactly the bytes written so far, and its 32 bytes are appended
                // at the stream's end.
                bytes = body.ToArray();
                using (var sha = SHA256.Create())
                {
                    body.Write(sha.ComputeHash(bytes), 0, 32);
                }
                // The size is checked only after encoding, so an oversized registry throws
                // InvalidDataException and no blob is returned.
                if (body.Length > MaximumBytes)
                {
                    throw new InvalidDataException("Portal pair registry too large");
                }
                return body.ToArray();
            }
        }

        /// <summary>
        /// Points are written X, Y, Z, and the reader below must keep this order.
        /// </summary>
        private static void Point(BinaryWriter writer, PortalPoint point)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }

        private static PortalPoint Point(BinaryReader reader)
        {
            float x = reader.ReadSingle();
            float y = reader.ReadSingle();
            float z = reader.ReadSingle();
            return new PortalPoint(x, y, z);
        }

        /// <summary>
        /// Accepts only values that are non-negative and neither NaN nor infinite, so a negative
        /// CreatedAt or AskedAt fails decoding.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }

        /// <returns>False with an unchanged empty registry for every malformed blob.</returns>
        public static bool TryDecode(byte[] blob, out PortalPairRegistry registry,
            out string error)
        {
            registry = new PortalPairRegistry();
            error = "";
            try
            {
                // 44 bytes is the smallest possible blob, as for an empty registry: 12 bytes for
                // the magic, schema and count integers plus the 32-byte checksum.
                if (blob == null || blob.Length < 44 || blob.Length > MaximumBytes)
                {
                    throw new InvalidDataException("Invalid portal pair registry size");
                }
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(blob, 0, blob.Length - 32);
                    // Every byte pair is folded into one difference value instead of returning at
                    // the first mismatch.
                    int difference = 0;
                    for (int index = 0; index < 32; index++)
                    {
                        difference |= hash[index] ^ blob[blob.Length - 32 + index];
                    }
                    if (difference != 0)
                    {
                        throw new InvalidDataException("Portal pair registry checksum mismatch");
                    }
                }
                // The reader sees only the body and not the checksum, so the trailing-bytes check
                // below compares against the body's end.
                using (var body = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var reader = new BinaryReader(body, Encoding.UTF8))
                {
                    // Short-circuiting means the schema is read only when the magic matches, and
                    // either mismatch rejects the blob.
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema)
                    {
                        throw new InvalidDataException("Unknown portal pair registry schema");
                    }
                    int count = reader.ReadInt32();
                    if (count < 0 || count > PortalPairRegistry.MaximumPairs)
                    {
                        throw new InvalidDataException("Impossible portal pair count");
                    }
                    var decoded = new PortalPairRegistry();
                    for (int index = 0; index < count; index++)
                    {
                        var pair = new PortalPair
                        {
                            Tag = reader.ReadString(),
                            Place = reader.ReadString(),
                            FieldId = reader.ReadString(),
                            HomeId = reader.ReadString()
                        };
                        pair.Field = Point(reader);
                        pair.Home = Point(reader);
                        pair.CreatedAt = reader.ReadDouble();
                        pair.Temporary = reader.ReadBoolean();
                        byte ask = reader.ReadByte();
                        pair.AskedAt = reader.ReadDouble();
                        // Only byte values 0 through 2 are accepted. The ask byte is checked after
                        // AskedAt is read so the read order stays the same as Encode's write
                        // order.
                        if (ask > 2)
                        {
                            throw new InvalidDataException("Unknown home question state");
                        }
                        pair.Ask = (PortalHomeAsk)ask;

                        // The limits Add and ValidId enforce.
                        if (pair.Tag.Length == 0 || pair.Tag.Length > PortalPairRegistry.MaximumPlaceCharacters ||
                            pair.Place.Length > PortalPairRegistry.MaximumPlaceCharacters || pair.FieldId.Length > PortalPairRegistry.MaximumIdCharacters ||
                            pair.HomeId.Length > PortalPairRegistry.MaximumIdCharacters)
                        {
                            throw new InvalidDataException("Portal pair out of bounds");
                        }
                        // A point must be finite only for an end that has an id, so an absent end
                        // may decode with any coordinates.
                        if ((pair.HasField && !pair.Field.Finite) ||
                            (pair.HasHome && !pair.Home.Finite) ||
                            !Finite(pair.CreatedAt) || !Finite(pair.AskedAt) ||
                            pair.Empty)
                        {
                            throw new InvalidDataException("Portal pair invalid");
                        }
                        // A tag or an id may not repeat across pairs, and a pair's two
                        // ends may not share an id.
                        PortalEnd ignored;
                        // These checks run against the pairs decoded so far, using the same
                        // normalized tag and exact id comparisons as Add.
                        if (decoded.IndexOfTag(pair.Tag) >= 0 ||
                            (pair.HasField && decoded.IndexOfId(pair.FieldId, out ignored) >= 0) ||
                            (pair.HasHome && decoded.IndexOfId(pair.HomeId, out ignored) >= 0) ||
                            (pair.HasField && pair.HasHome && pair.FieldId == pair.HomeId))
                        {
                            throw new InvalidDataException("Duplicate portal pair");
                        }
                        decoded.AddDecoded(pair);
                    }
                    // Unread body bytes mean the blob does not match this layout, even though its
                    // checksum matched.
                    if (body.Position != body.Length)
                    {
                        throw new InvalidDataException("Trailing portal pair bytes");
                    }
                    // The out registry is replaced only here, after every pair has passed, and a
                    // failure part way leaves a fresh empty registry.
                    registry = decoded;
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException ||
                exception is EndOfStreamException || exception is ArgumentException ||
                exception is FormatException || exception is IOException ||
                exception is DecoderFallbackException)
            {
                // Only the listed read and format exceptions turn into a false return carrying the
                // message, and any other exception still propagates.
                error = exception.Message;
                registry = new PortalPairRegistry();
                return false;
            }
        }
    }
}
