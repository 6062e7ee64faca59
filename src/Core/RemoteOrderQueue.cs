/*
 * Holds up to four pending text orders for one world and commander, each with a nonce and an
 * expiry time, and serializes them to a checksummed byte array. Callers take a nonce from
 * NextNonce and pass it to Enqueue, then later drain live orders with TakeDue. TakeDue also
 * advances LastApplied, so drained or expired nonces can't be queued again. Encode and TryDecode
 * share one layout. TryDecode rejects malformed, oversized or foreign-owned data and still hands
 * back a usable queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class RemoteOrderQueue
    {
        public const int MaxEntries = 4;
        public const int MaxBytes = 4096;
        public const double MaxTtlSeconds = 7200.0;
        private const byte Magic = 0xA7;
        private const byte Version = 1;
        private readonly List<RemoteOrder> entries = new List<RemoteOrder>();

        public RemoteOrderQueue(long world, long commander)
        {
            World = world;
            Commander = commander;
        }
        public long World { get; }
        public long Commander { get; }
        public long LastNonce { get; private set; }
        public long LastApplied { get; private set; }
        public IReadOnlyList<RemoteOrder> Entries => entries;
        public int Count => entries.Count;

        /// <summary>
        /// The result is always above both watermarks, even if the clock goes backwards: ticks 100
        /// with LastNonce 150 gives 151.
        /// </summary>
        public long NextNonce(long ticks)
            => Math.Max(ticks, Math.Max(LastNonce, LastApplied) + 1L);

        public static string Fold(string phrase)
            => (phrase ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');

        public RemoteEnqueueStatus Enqueue(string phrase, double now, double ttlSeconds, long nonce)
        {
            // These phrase rules (non-blank, at most 120 characters, no control characters) are
            // the same checks TryDecode applies to stored orders.
            if (string.IsNullOrWhiteSpace(phrase) || phrase.Length > 120) return RemoteEnqueueStatus.RejectedPhrase;
            foreach (char c in phrase) if (char.IsControl(c)) return RemoteEnqueueStatus.RejectedPhrase;
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(ttlSeconds)
                || ttlSeconds <= 0.0 || ttlSeconds > MaxTtlSeconds)
                return RemoteEnqueueStatus.RejectedExpiry;
            // Expired entries are dropped first, so the duplicate check below only compares
            // against a live order.
            Expire(now);
            string normalised = phrase.Trim();
            // Repeating the newest phrase (compared trimmed, lowercased, with ё folded to е) only
            // refreshes its times; the old nonce and wording stay. Because this check comes before
            // the nonce test, a duplicate is reported even when the nonce is stale.
            if (entries.Count > 0 && Fold(entries[entries.Count - 1].Phrase) == Fold(normalised))
            {
                RemoteOrder old = entries[entries.Count - 1];
                entries[entries.Count - 1] = new RemoteOrder(old.Nonce, now, now + ttlSeconds, old.Phrase);
                return RemoteEnqueueStatus.Duplicate;
            }
            // A nonce must be positive and newer than both the last queued and the last applied
            // one.
            if (nonce <= 0L || nonce <= LastNonce || nonce <= LastApplied)
                return RemoteEnqueueStatus.RejectedNonce;
            RemoteEnqueueStatus result = RemoteEnqueueStatus.Queued;
            // At capacity the oldest orders are evicted: a fifth order removes the first one and
            // reports QueuedDroppedOldest.
            while (entries.Count >= MaxEntries)
            {
                entries.RemoveAt(0);
                result = RemoteEnqueueStatus.QueuedDroppedOldest;
            }
            entries.Add(new RemoteOrder(nonce, now, now + ttlSeconds, normalised));
            LastNonce = nonce;
            return result;
        }

        public int Expire(double now, List<RemoteOrder> removedOrders = null)
        {
            int removed = 0;
            // The index advances only when an entry is kept, because RemoveAt shifts the next
            // entry into slot i. An entry expires when ExpiresAt <= now.
            for (int i = 0; i < entries.Count; )
            {
                if (entries[i].ExpiresAt > now) { i++; continue; }
                removedOrders?.Add(entries[i]);
                entries.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Drains the queue completely. Live orders are returned in queue order and expired ones go
        /// to the out list. LastApplied rises to the highest nonce among both, so neither can be
        /// accepted again.
        /// </summary>
        public List<RemoteOrder> TakeDue(double now, out List<RemoteOrder> expired)
        {
            expired = new List<RemoteOrder>();
            Expire(now, expired);
            List<RemoteOrder> due = new List<RemoteOrder>(entries);
            foreach (RemoteOrder order in due) LastApplied = Math.Max(LastApplied, order.Nonce);
            foreach (RemoteOrder order in expired) LastApplied = Math.Max(LastApplied, order.Nonce);
            entries.Clear();
            return due;
        }

        public byte[] Encode()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Layout: magic and version bytes, four little-endian Int64 fields and a count
                // byte. Then, per order: an Int64 nonce, two doubles and a length-prefixed UTF-8
                // string. The count fits in a byte because entries never exceed MaxEntries.
                w.Write(Magic); w.Write(Version);
                w.Write(World); w.Write(Commander); w.Write(LastNonce); w.Write(LastApplied);
                w.Write((byte)entries.Count);
                foreach (RemoteOrder order in entries)
                {
                    w.Write(order.Nonce); w.Write(order.IssuedAt);
                    w.Write(order.ExpiresAt); w.Write(order.Phrase);
                }
                w.Flush();
                byte[] body = ms.ToArray();
                // The 32-bit FNV-1a hash of the body is appended in little-endian byte order.
                uint sum = Checksum(body, body.Length);
                byte[] result = new byte[body.Length + 4];
                Buffer.BlockCopy(body, 0, result, 0, body.Length);
                result[body.Length] = (byte)sum; result[body.Length + 1] = (byte)(sum >> 8);
                result[body.Length + 2] = (byte)(sum >> 16); result[body.Length + 3] = (byte)(sum >> 24);
                return result;
            }
        }

        public static RemoteQueueLoad TryDecode(byte[] bytes, long world, long commander, out RemoteOrderQueue queue)
        {
            // The out value gets a fresh empty queue up front and again in the catch, so it is
            // usable on every return and is replaced by the loaded queue only on Ok.
            queue = new RemoteOrderQueue(world, commander);
            // Missing data reports Empty rather than Corrupt.
            if (bytes == null || bytes.Length == 0) return RemoteQueueLoad.Empty;
            // The lower bound, 39 bytes, is a header with no orders plus the checksum.
            if (bytes.Length < 2 + 8 + 8 + 8 + 8 + 1 + 4 || bytes.Length > MaxBytes)
                return RemoteQueueLoad.Corrupt;
            uint stored = (uint)bytes[bytes.Length - 4] | ((uint)bytes[bytes.Length - 3] << 8)
                        | ((uint)bytes[bytes.Length - 2] << 16) | ((uint)bytes[bytes.Length - 1] << 24);
            if (Checksum(bytes, bytes.Length - 4) != stored) return RemoteQueueLoad.Corrupt;
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes, 0, bytes.Length - 4))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (r.ReadByte() != Magic || r.ReadByte() != Version) return RemoteQueueLoad.Corrupt;
                    long fileWorld = r.ReadInt64(), fileCommander = r.ReadInt64();
                    long lastNonce = r.ReadInt64(), lastApplied = r.ReadInt64();
                    int count = r.ReadByte();
                    // A count above MaxEntries, negative watermarks, or LastApplied above
                    // LastNonce can't come from Encode.
                    if (count > MaxEntries || lastNonce < 0L || lastApplied < 0L
                        || lastApplied > lastNonce) return RemoteQueueLoad.Corrupt;
                    // Ownership is checked only after these structural checks, so a file with a
                    // bad header reads as Corrupt even when it belongs to another owner.
                    if (fileWorld != world || fileCommander != commander || fileCommander == 0L)
                        return RemoteQueueLoad.ForeignOwner;
                    RemoteOrderQueue q = new RemoteOrderQueue(world, commander)
                        { LastNonce = lastNonce, LastApplied = lastApplied };
                    long previous = lastApplied;
                    for (int i = 0; i < count; i++)
                    {
                        long nonce = r.ReadInt64();
                        double issued = r.ReadDouble(), expires = r.ReadDouble();
                        string phrase = r.ReadString();
                        // Each order needs a nonce above the previous one (starting from
                        // LastApplied) and at most LastNonce. Its times must be finite, its
                        // lifetime in (0, MaxTtlSeconds], and its phrase must pass the Enqueue
                        // rules.
                        if (nonce <= previous || nonce > lastNonce || double.IsNaN(issued) || double.IsInfinity(issued)
                            || double.IsNaN(expires) || double.IsInfinity(expires) || expires - issued <= 0.0
                            || expires - issued > MaxTtlSeconds || string.IsNullOrWhiteSpace(phrase)
                            || phrase.Length > 120) return RemoteQueueLoad.Corrupt;
                        foreach (char c in phrase) if (char.IsControl(c)) return RemoteQueueLoad.Corrupt;
                        q.entries.Add(new RemoteOrder(nonce, issued, expires, phrase));
                        previous = nonce;
                    }
                    // Leftover bytes before the checksum mean the stated count did not match the
                    // content.
                    if (ms.Position != ms.Length) return RemoteQueueLoad.Corrupt;
                    queue = q;
                    return RemoteQueueLoad.Ok;
                }
            }
            catch (Exception)
            {
                // Truncated strings or fields make BinaryReader throw, and that is reported as
                // Corrupt with an empty queue.
                queue = new RemoteOrderQueue(world, commander);
                return RemoteQueueLoad.Corrupt;
            }
        }

        private static uint Checksum(byte[] data, int length)
        {
            // FNV-1a with the standard 32-bit offset basis and prime, over the first length bytes.
            uint h = 2166136261u;
            for (int i = 0; i < length; i++) { h ^= data[i]; h *= 16777619u; }
            return h;
        }
    }
}
