/*
 * Keeps up to twelve entries, each keyed by an opponent type and a level bucket, and each entry
 * holds six cells of age-weighted averages of health loss and stamina cost, one per reaction.
 * Record ages every cell of an entry to the current time and then blends in the new observation.
 * TryGet ages a cell only for the read and writes nothing back. Encode writes a header, the
 * entries and a truncated SHA-256 checksum. TryDecode checks all of these before it builds a new
 * instance. CombatMemoryPackages uses the pair to load from a current or backup package and to
 * keep a backup when saving.
 */
using System;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The companion's empirical record of what each opponent's attacks actually cost it.
    // Reactions age exponentially toward oblivion and are trusted once their weight reaches
    // TrustWeight. Persistable.
    public sealed class CombatMemory
    {
        /// <summary>
        /// When all twelve slots are used, Record evicts the entry with the oldest Updated time.
        /// The count also has to fit in the single header byte that Encode writes.
        /// </summary>
        public const int MaximumKeys = 12;
        public const int ReactionCount = 6;
        public const int MaximumLevel = 3;
        /// <summary>
        /// This is 1800 seconds. A weight left alone for 30 minutes drops to half, and after 60
        /// minutes it is a quarter.
        /// </summary>
        public const float HalfLifeSeconds = 30.0f * 60.0f;
        public const float TrustWeight = 2.5f;
        /// <summary>
        /// The stored weight stays at or below 24, so the divisor in Record is at most 25. Each new
        /// observation therefore moves the average by at least 1/25 of the gap.
        /// </summary>
        public const float WeightCap = 24.0f;
        public const float MaximumSpCost = 1000.0f;
        public int Count => count;

        /// <summary>
        /// Levels are clamped to 1..3. For example, 0 or -2 map to 1 and 7 maps to 3, so every
        /// level above 3 shares one key.
        /// </summary>
        public static byte LevelBucket(int level) => (byte)Math.Max(1, Math.Min(MaximumLevel, level));

        public void Clear()
        {
            count = 0;
            Array.Clear(entries, 0, entries.Length);
        }

        // Record one observation: the defender reacted by `reaction` while `type` at `level` was
        // swinging, and afterwards lost `hpLossFraction` of its health and spent `spCost`
        // stamina. Observations are averaged with age-weighting. Returns false when refused
        // (unknown reaction, non-finite or negative data, or a negative `now`).
        public bool Record(int type, int level, CombatReaction reaction, float hpLossFraction, float spCost, double now)
        {
            // Stored values are held to the same finite and range rules the decoder enforces:
            // health loss in [0, 1] and stamina cost in [0, MaximumSpCost].
            if ((byte)reaction >= ReactionCount || !CombatMath.Finite(hpLossFraction) || !CombatMath.Finite(spCost)
                || double.IsNaN(now) || double.IsInfinity(now) || now < 0.0 || hpLossFraction < 0.0f || spCost < 0.0f)
            {
                return false;
            }
            // A first observation for an unknown type and bucket claims a free slot or the stalest
            // one. The new entry has zero-weight cells and Updated 0, so decaying it has no
            // effect.
            byte bucket = LevelBucket(level);
            int index = Find(type, bucket);
            if (index < 0)
            {
                if (count < MaximumKeys)
                {
                    index = count++;
                }
                else
                {
                    index = 0;
                    // Because the comparison is strict, ties go to the lowest index.
                    for (int candidate = 1; candidate < count; candidate++)
                    {
                        if (entries[candidate].Updated < entries[index].Updated)
                        {
                            index = candidate;
                        }
                    }
                }
                entries[index] = new Entry { Type = type, Level = bucket };
            }
            // Entry is a class, so this local refers to the stored object and changes through it
            // persist.
            Entry entry = entries[index];
            // Updated never moves backward. A clock that goes back is treated as no elapsed time.
            if (now < entry.Updated)
            {
                now = entry.Updated;
            }
            // All six cells share one timestamp, so they must all be aged before Updated is reset.
            // Otherwise their elapsed age would be lost.
            float decay = Decay(now - entry.Updated);
            for (int scan = 0; scan < ReactionCount; scan++)
            {
                entry.Cells[scan].Weight *= decay;
            }
            // Cell is a struct, so a ref is needed to change the element inside the array rather
            // than a copy.
            ref Cell cell = ref entry.Cells[(byte)reaction];
            float previousWeight = cell.Weight;
            float updatedWeight = previousWeight + 1.0f;
            // This is an incremental weighted mean. For example, with a previous weight of 1.0 and
            // HpLoss 0.2, a new 0.5 gives a divisor of 2 and HpLoss 0.2 + 0.3/2 = 0.35.
            cell.HpLoss += (CombatMath.Clamp(hpLossFraction, 0.0f, 1.0f) - cell.HpLoss) / updatedWeight;
            cell.SpCost += (CombatMath.Clamp(spCost, 0.0f, MaximumSpCost) - cell.SpCost) / updatedWeight;
            cell.Weight = Math.Min(WeightCap, updatedWeight);
            entry.Updated = now;
            return true;
        }

        // The decayed estimate of one opponent/level/reaction cell; trusted once its weight reaches TrustWeight.
        public bool TryGet(int type, int level, CombatReaction reaction, double now, out MemoryView view)
        {
            view = default;
            int index = Find(type, LevelBucket(level));
            if (index < 0 || (byte)reaction >= ReactionCount || double.IsNaN(now))
            {
                return false;
            }
            Entry entry = entries[index];
            Cell cell = entry.Cells[(byte)reaction];
            // Only the weight is aged here. The averages are returned as stored, since decay
            // scales weight, not values. A negative age leaves the weight unchanged.
            float weight = cell.Weight * Decay(now - entry.Updated);
            // A weight of 1 falls to 0.01 after about 6.6 half-lives, roughly 3.3 hours, and from
            // then on reads as absent.
            if (weight <= 0.01f)
            {
                return false;
            }
            // For example, a weight of 3 stays trusted for about 7.9 minutes, until it decays
            // below 2.5.
            view = new MemoryView(weight, cell.HpLoss, cell.SpCost, weight >= TrustWeight);
            return true;
        }

        public byte[] Encode()
        {
            // The layout is 6 header bytes, then 85 bytes per entry, then 8 checksum bytes. Two
            // entries give 6 + 170 + 8 = 184 bytes.
            byte[] bytes = new byte[HeaderBytes + (count * EntryBytes) + ChecksumBytes];
            int at = 0;
            Put(bytes, ref at, BitConverter.GetBytes(Magic));
            bytes[at++] = Version;
            bytes[at++] = (byte)count;
            for (int index = 0; index < count; index++)
            {
                Entry entry = entries[index];
                Put(bytes, ref at, BitConverter.GetBytes(entry.Type));
                bytes[at++] = entry.Level;
                Put(bytes, ref at, BitConverter.GetBytes(entry.Updated));
                for (int reaction = 0; reaction < ReactionCount; reaction++)
                {
                    Put(bytes, ref at, BitConverter.GetBytes(entry.Cells[reaction].Weight));
                    Put(bytes, ref at, BitConverter.GetBytes(entry.Cells[reaction].HpLoss));
                    Put(bytes, ref at, BitConverter.GetBytes(entry.Cells[reaction].SpCost));
                }
            }
            // The checksum covers every byte written before it, including the header.
            Array.Copy(Checksum(bytes, at), 0, bytes, at, ChecksumBytes);
            return bytes;
        }

        public static bool TryDecode(byte[] bytes, out CombatMemory memory, out string reason)
        {
            memory = null;
            reason = "";
            // Checks run from cheapest to most detailed, and the first failure sets reason. The
            // out memory stays null on every rejection.
            if (bytes == null || bytes.Length < HeaderBytes + ChecksumBytes)
            {
                reason = "package too short";
                return false;
            }
            if (BitConverter.ToInt32(bytes, 0) != Magic)
            {
                reason = "bad magic";
                return false;
            }
            if (bytes[4] != Version)
            {
                reason = "unknown version " + bytes[4];
                return false;
            }
            int declared = bytes[5];
            // The length must match the declared count exactly, so trailing or missing bytes are
            // refused before the checksum is computed.
            if (declared > MaximumKeys || bytes.Length != HeaderBytes + (declared * EntryBytes) + ChecksumBytes)
            {
                reason = "bad length or entry count";
                return false;
            }
            int checksumAt = bytes.Length - ChecksumBytes;
            byte[] expected = Checksum(bytes, checksumAt);
            for (int scan = 0; scan < ChecksumBytes; scan++)
            {
                if (bytes[checksumAt + scan] != expected[scan])
                {
                    reason = "checksum mismatch";
                    return false;
                }
            }
            CombatMemory decoded = new CombatMemory();
            int at = HeaderBytes;
            for (int index = 0; index < declared; index++)
            {
                Entry entry = new Entry { Type = BitConverter.ToInt32(bytes, at) };
                at += 4;
                entry.Level = bytes[at++];
                entry.Updated = BitConverter.ToDouble(bytes, at);
                at += 8;
                // The same rules as LevelBucket and Record apply here, so decoded keys could also
                // have been produced by recording.
                if (entry.Level < 1 || entry.Level > MaximumLevel || double.IsNaN(entry.Updated) || double.IsInfinity(entry.Updated) || entry.Updated < 0.0)
                {
                    reason = "bad key";
                    return false;
                }
                // Record and TryGet rely on Find returning the single match for a key, so repeated
                // keys are refused.
                for (int earlier = 0; earlier < index; earlier++)
                {
                    if (decoded.entries[earlier].Type == entry.Type && decoded.entries[earlier].Level == entry.Level)
                    {
                        reason = "duplicate key";
                        return false;
                    }
                }
                for (int reaction = 0; reaction < ReactionCount; reaction++)
                {
                    float weight = BitConverter.ToSingle(bytes, at);
                    float hpLoss = BitConverter.ToSingle(bytes, at + 4);
                    float spCost = BitConverter.ToSingle(bytes, at + 8);
                    at += 12;
                    // The weight may exceed WeightCap by 0.001. The other values must sit exactly
                    // within the ranges that Record clamps to.
                    if (!CombatMath.Finite(weight) || !CombatMath.Finite(hpLoss) || !CombatMath.Finite(spCost)
                        || weight < 0.0f || weight > WeightCap + 0.001f || hpLoss < 0.0f || hpLoss > 1.0f || spCost < 0.0f || spCost > MaximumSpCost)
                    {
                        reason = "value out of range";
                        return false;
                    }
                    entry.Cells[reaction] = new Cell { Weight = weight, HpLoss = hpLoss, SpCost = spCost };
                }
                decoded.entries[index] = entry;
            }
            // The count is set only after every entry has passed, so a partly read instance is
            // never returned.
            decoded.count = declared;
            memory = decoded;
            return true;
        }

        private static float Decay(double age)
        {
            // A zero, negative or NaN age means no decay.
            if (age <= 0.0 || double.IsNaN(age))
            {
                return 1.0f;
            }
            // This computes 0.5 to the power age/1800, so an age of 3600 gives 0.25. Capping the
            // age at 1e9 bounds the exponent.
            return (float)Math.Pow(0.5, Math.Min(age, 1.0e9) / HalfLifeSeconds);
        }

        private int Find(int type, byte level)
        {
            // The scan covers only the used slots.
            for (int scan = 0; scan < count; scan++)
            {
                if (entries[scan].Type == type && entries[scan].Level == level)
                {
                    return scan;
                }
            }
            return -1;
        }

        private static void Put(byte[] target, ref int at, byte[] source)
        {
            Array.Copy(source, 0, target, at, source.Length);
            at += source.Length;
        }

        private static byte[] Checksum(byte[] bytes, int length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Only the first eight bytes of the SHA-256 digest over bytes [0, length) are
                // kept.
                byte[] digest = sha.ComputeHash(bytes, 0, length);
                byte[] checksum = new byte[ChecksumBytes];
                Array.Copy(digest, checksum, ChecksumBytes);
                return checksum;
            }
        }

        /// <summary>
        /// Slots at or beyond count are null after Clear or on a new instance and are never read.
        /// </summary>
        private readonly Entry[] entries = new Entry[MaximumKeys];

        private sealed class Entry
        {
            public int Type;
            public byte Level;
            public readonly Cell[] Cells = new Cell[ReactionCount];
            public double Updated;
        }

        private struct Cell
        {
            public float Weight;
            public float HpLoss;
            public float SpCost;
        }

        private int count;
        /// <summary>
        /// TryDecode tests this value first, before it reads the version byte.
        /// </summary>
        private const int Magic = 0x314D434C;
        public const int Version = 1;
        public const int CellBytes = sizeof(float) * 3;
        /// <summary>
        /// This works out to 4 + 1 + 8 + 6 × 12 = 85 bytes per entry.
        /// </summary>
        public const int EntryBytes = sizeof(int) + 1 + sizeof(double) + (CellBytes * ReactionCount);
        public const int HeaderBytes = sizeof(int) + 2;
        public const int ChecksumBytes = 8;
    }

    public static class CombatMemoryPackages
    {
        // A valid current snapshot wins outright. A rejected or absent current snapshot falls
        // back to the previous package, which is reported as dirty so the next save writes it
        // back. `note` names the decision for the log (empty when nothing was stored).
        public static CombatMemory Resolve(byte[] primary, byte[] previous, out string note, out bool dirty)
        {
            note = "";
            dirty = false;
            // With nothing stored, the result is an empty memory, an empty note and dirty left
            // false.
            if (primary == null && previous == null)
            {
                return new CombatMemory();
            }
            string primaryReason = "";
            // When primary is null, primaryReason keeps its empty value and basis reports the
            // snapshot as absent instead.
            if (primary != null && CombatMemory.TryDecode(primary, out CombatMemory memory, out primaryReason) && memory != null)
            {
                note = "combat memory loaded: " + memory.Count + " opponent classes";
                return memory;
            }
            string basis = primary == null ? "current snapshot absent" : "current snapshot rejected (" + primaryReason + ")";
            if (previous != null && CombatMemory.TryDecode(previous, out CombatMemory fallback, out string previousReason) && fallback != null)
            {
                dirty = true; // schedule a save so the next restart sees the good snapshot
                note = "combat memory rolled back to the previous good snapshot: " + basis + "; " + fallback.Count + " opponent classes";
                return fallback;
            }
            // In this path dirty stays false, so nothing forces a save of the empty memory.
            note = "combat memory discarded: " + basis + (previous == null ? "" : "; previous snapshot also invalid") + "; learning restarts, saved bytes left untouched until the next valid save";
            return new CombatMemory();
        }

        // Encodes `memory` as the new active package. The current primary becomes the new
        // previous package only if it decodes; otherwise the backup slot is left empty.
        public static byte[] PrepareSave(CombatMemory memory, byte[] currentPrimary, out byte[] newPrevious)
        {
            // A primary that fails to decode is dropped instead of being copied into the backup
            // slot. The backup therefore only ever receives bytes that passed TryDecode.
            newPrevious = currentPrimary != null && CombatMemory.TryDecode(currentPrimary, out _, out _) ? currentPrimary : null;
            return memory.Encode();
        }
    }
}
