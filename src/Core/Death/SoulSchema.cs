/*
 * Keeps the limits and the table of known keys for a companion record, and how records are
 * checked, hashed and trimmed against them. SoulSchema.All gives each key its kind, group, size or
 * range and, for blobs, a drop priority, and TryGet looks keys up in an ordinal index built from
 * that table. SoulEntry is a tagged value whose kind picks which slots matter. SoulRecord.Validate
 * checks every entry against the table and the blob budget, and ContentDigest hashes the content
 * fields. FitBudget drops blobs by priority and returns a bit mask in the same layout that
 * SkippedBlobKeys turns back into key names.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The portable active-status body. Keys are stable ASCII.
    /// Pure on purpose: the Unity side holds the registries, this file holds the limits.
    /// </summary>
    public static class SoulSchema
    {
        /// <summary>
        /// Validate rejects a record with more entries than this before it looks at any key.
        /// </summary>
        public const int MaximumEntries = 48;
        /// <summary>
        /// Validate lets blobs use this total minus 4 KiB: 384 − 4 = 380 KiB, which is 389,120
        /// bytes. The blob caps in All add up to 2 + 32 + 64 + 128 + 64 + 192 = 482 KiB, so a
        /// record with every blob full can exceed it.
        /// </summary>
        public const int MaximumBytes = 384 * 1024;
        /// <summary>
        /// Validate rejects a record whose outfit list has more items than this.
        /// </summary>
        public const int MaximumOutfit = 16;
        public const int MaximumName = 48;
        /// <summary>
        /// Validate caps GoalLabel at this length, and SoulRespawnRules.Schedule cuts a longer goal
        /// label to the same length.
        /// </summary>
        public const int MaximumGoalText = 80;

        /// <summary>
        /// Each key must appear only once, because Build adds them with Dictionary.Add. The blob
        /// priorities set the drop order in FitBudget: the highest index goes first, so lc_map_v1
        /// (4) is dropped before lc_skills_v1 (0).
        /// </summary>
        public static readonly SoulKeyInfo[] All = new[]
        {
            new SoulKeyInfo("lc_id", SoulEntryKind.Text, SoulGroup.Identity, 32),
            new SoulKeyInfo("lc_npc_name", SoulEntryKind.Text, SoulGroup.Identity, MaximumName),

            new SoulKeyInfo("lc_mode", SoulEntryKind.Int, SoulGroup.Role, min: 0, max: 10),
            new SoulKeyInfo("lc_resume_mode", SoulEntryKind.Int, SoulGroup.Role, 0, -1, 10, false, 0),
            new SoulKeyInfo("lc_role_schema", SoulEntryKind.Int, SoulGroup.Role, min: 0, max: 1),
            new SoulKeyInfo("lc_role_mode", SoulEntryKind.Int, SoulGroup.Role, min: -1, max: 2),
            new SoulKeyInfo("lc_role_post", SoulEntryKind.Bool, SoulGroup.Role),
            new SoulKeyInfo("lc_role_anchor", SoulEntryKind.Vec3, SoulGroup.Role),
            new SoulKeyInfo("lc_attack_first", SoulEntryKind.Bool, SoulGroup.Role),
            new SoulKeyInfo("lc_no_chase", SoulEntryKind.Bool, SoulGroup.Role),
            new SoulKeyInfo("lc_stance", SoulEntryKind.Int, SoulGroup.Role, min: 0, max: 16),

            new SoulKeyInfo("lc_has_home", SoulEntryKind.Bool, SoulGroup.Home),
            new SoulKeyInfo("lc_home", SoulEntryKind.Vec3, SoulGroup.Home),

            new SoulKeyInfo("lc_campaign_rights", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: ushort.MaxValue),

            new SoulKeyInfo("lc_routine_schema", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: 16),
            new SoulKeyInfo("lc_routine_perm", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: ushort.MaxValue),
            new SoulKeyInfo("lc_routine_author", SoulEntryKind.Long, SoulGroup.Rights),
            new SoulKeyInfo("lc_repair_perm", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: ushort.MaxValue),

            new SoulKeyInfo("lc_basekeeping_right_v1", SoulEntryKind.Bool, SoulGroup.Rights),
            new SoulKeyInfo("lc_basekeeping_author_v1", SoulEntryKind.Long, SoulGroup.Rights),

            new SoulKeyInfo("lc_aw_schema", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: 16),
            new SoulKeyInfo("lc_aw_flags", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: ushort.MaxValue),
            new SoulKeyInfo("lc_aw_author", SoulEntryKind.Long, SoulGroup.Rights),
            new SoulKeyInfo("lc_reports_v1", SoulEntryKind.Int, SoulGroup.Rights, min: 0, max: 1),
            new SoulKeyInfo("lc_autoeat_v1", SoulEntryKind.Bool, SoulGroup.Rights),
            new SoulKeyInfo("lc_commanders_v1", SoulEntryKind.Blob, SoulGroup.Rights, 2 * 1024),

            new SoulKeyInfo(
                "lc_skills_v1", SoulEntryKind.Blob, SoulGroup.Memory, 32 * 1024,
                priority: 0),
            new SoulKeyInfo(
                "lc_places_v1", SoulEntryKind.Blob, SoulGroup.Memory, 64 * 1024,
                priority: 1),
            new SoulKeyInfo(
                "lc_memory_v1", SoulEntryKind.Blob, SoulGroup.Memory, 128 * 1024,
                priority: 2),
            new SoulKeyInfo(
                "lc_srcmem_v1", SoulEntryKind.Blob, SoulGroup.Memory, 64 * 1024,
                priority: 3),
            new SoulKeyInfo(
                "lc_map_v1", SoulEntryKind.Blob, SoulGroup.Memory, 192 * 1024,
                priority: 4),
        };

        /// <summary>
        /// Static field initializers run in textual order, so All must stay declared above this
        /// line; otherwise Build would read a null All.
        /// </summary>
        static readonly Dictionary<string, SoulKeyInfo> Index = Build();

        static Dictionary<string, SoulKeyInfo> Build()
        {
            // Ordinal comparison makes lookups exact and case-sensitive, so "LC_ID" is not a known
            // key.
            var map = new Dictionary<string, SoulKeyInfo>(StringComparer.Ordinal);
            // A duplicate key in All makes Add throw during type initialization, which breaks
            // every use of SoulSchema.
            foreach (var k in All) map.Add(k.Key, k);
            return map;
        }

        public static bool TryGet(string key, out SoulKeyInfo info)
        {
            // The null check is needed because Dictionary.TryGetValue throws on a null key; here a
            // null key just counts as unknown.
            if (key != null && Index.TryGetValue(key, out var found))
            {
                info = found;
                return true;
            }
            info = null;
            return false;
        }

        /// <summary>
        /// Blob keys whose priority index has its bit set in the mask (indexes 0..29).
        /// </summary>
        public static List<string> SkippedBlobKeys(int mask)
        {
            var list = new List<string>();
            foreach (var k in All)
            {
                // Only blob keys with a priority from 0 to 29 map to a bit, matching the bits
                // FitBudget sets.
                if (k.Kind != SoulEntryKind.Blob || k.Priority < 0 || k.Priority >= 30)
                    continue;
                // For example, mask 17 (bits 0 and 4) gives lc_skills_v1 and lc_map_v1, in the
                // order of All.
                if ((mask & (1 << k.Priority)) != 0) list.Add(k.Key);
            }
            return list;
        }
    }

    /// <summary>
    /// The factories below fill only the slots their kind uses and leave the rest at their
    /// defaults.
    /// </summary>
    public sealed class SoulEntry
    {
        public string Key = "";
        public SoulEntryKind Kind;

        // One number slot covers int/long/bool. Float uses X, vector uses the
        // three floats, text and blob use Text and Bytes.
        public long Number;
        public float X, Y, Z;
        public string Text = "";
        public byte[] Bytes = Array.Empty<byte>();

        public static SoulEntry Int(string key, int value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Int, Number = value };

        public static SoulEntry Long(string key, long value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Long, Number = value };

        /// <summary>
        /// Stores exactly 1 or 0, which is the only pair Validate accepts for a Bool entry.
        /// </summary>
        public static SoulEntry Bool(string key, bool value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Bool, Number = value ? 1 : 0 };

        public static SoulEntry Float(string key, float value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Float, X = value };

        public static SoulEntry Vec3(string key, float x, float y, float z) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Vec3, X = x, Y = y, Z = z };

        /// <summary>
        /// Null text becomes empty so Size and ContentDigest can read Text without a null check.
        /// </summary>
        public static SoulEntry TextOf(string key, string value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Text, Text = value ?? "" };

        public static SoulEntry Blob(string key, byte[] value) =>
            new SoulEntry { Key = key, Kind = SoulEntryKind.Blob, Bytes = value ?? Array.Empty<byte>() };

        /// <summary>
        /// Text counts characters and Blob counts bytes; every other kind counts as 0.
        /// </summary>
        public int Size => Kind switch
        {
            SoulEntryKind.Blob => Bytes.Length,
            SoulEntryKind.Text => Text.Length,
            _ => 0,
        };

        /// <summary>
        /// Reads any non-zero number as true, although Validate accepts only 0 and 1.
        /// </summary>
        public bool BoolValue => Number != 0;
    }

    public sealed class SoulRecord
    {
        public const int IdLength = 32;

        public long WorldUid;
        public long Commander;
        public string NpcId = "", Name = "";
        public int Revision;
        public long UtcTicks;
        public double WorldSeconds;
        public bool Final;
        public float LastX, LastY, LastZ;
        public string IncidentId = "";
        public string Hair = "", Beard = "";
        public readonly List<string> Outfit = new List<string>();
        public int GoalMode = -1;
        public string GoalLabel = "";
        public bool CampaignOpen;
        public int SkippedBlobs;
        public readonly List<SoulEntry> Entries = new List<SoulEntry>();

        /// <summary>
        /// A linear scan that returns the first entry with an exactly equal key, or null.
        /// </summary>
        public SoulEntry Find(string key)
        {
            foreach (var e in Entries) if (e.Key == key) return e;
            return null;
        }

        /// <summary>
        /// Replaces the first entry with the same key in place, keeping its position, and appends
        /// only when the key is new; records built through Set never hold duplicate keys.
        /// </summary>
        public void Set(SoulEntry entry)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Key == entry.Key) { Entries[i] = entry; return; }
            Entries.Add(entry);
        }

        public string Text(string key) => Find(key)?.Text ?? "";
        /// <summary>
        /// The fallback applies only when the key is absent; a present entry of another kind
        /// returns its Number slot, which its factory leaves at 0.
        /// </summary>
        public long Number(string key, long fallback = 0) => Find(key)?.Number ?? fallback;

        public static bool ValidId(string id) => DeathIncident.ValidId(id);

        /// <summary>
        /// Checks run in a fixed order and the first failure sets a short reason, with the key
        /// added for entry-level failures.
        /// </summary>
        public bool Validate(out string reason)
        {
            reason = "";
            if (WorldUid == 0) { reason = "world"; return false; }
            if (Commander == 0) { reason = "commander"; return false; }
            if (!ValidId(NpcId)) { reason = "npc"; return false; }
            if (IncidentId.Length > 0 && !ValidId(IncidentId)) { reason = "incident"; return false; }
            if (!DeathIncident.Text(Name, SoulSchema.MaximumName)) { reason = "name"; return false; }
            if (Revision < 0 || UtcTicks < 0 || !DeathIncident.Finite(WorldSeconds) || WorldSeconds < 0)
            { reason = "time"; return false; }
            // X and Z must lie within ±100000; Y only has to be finite.
            if (!DeathIncident.Finite(LastX) || !DeathIncident.Finite(LastY) || !DeathIncident.Finite(LastZ) ||
                Math.Abs(LastX) > 100000f || Math.Abs(LastZ) > 100000f)
            { reason = "position"; return false; }
            if (!DeathIncident.Text(Hair, 24) || !DeathIncident.Text(Beard, 24)) { reason = "appearance"; return false; }
            if (Outfit.Count > SoulSchema.MaximumOutfit) { reason = "outfit"; return false; }
            foreach (var outfit in Outfit)
                if (outfit.Length == 0 || !DeathIncident.Text(outfit, 64)) { reason = "outfit"; return false; }
            if (GoalMode < -1 || GoalMode > 10 || !DeathIncident.Text(GoalLabel, SoulSchema.MaximumGoalText))
            { reason = "goal"; return false; }
            if (Entries.Count > SoulSchema.MaximumEntries) { reason = "entries"; return false; }

            // Tracks keys already seen, so a second entry with the same key fails as "duplicate".
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int blobBytes = 0;
            foreach (var entry in Entries)
            {
                if (!SoulSchema.TryGet(entry.Key, out var info))
                { reason = "key " + entry.Key; return false; }  // unknown keys never enter a new record
                if (!seen.Add(entry.Key)) { reason = "duplicate " + entry.Key; return false; }
                if (entry.Kind != info.Kind) { reason = "kind " + entry.Key; return false; }
                switch (entry.Kind)
                {
                    case SoulEntryKind.Int:
                    case SoulEntryKind.Long:
                        // Int and Long entries share the Number slot and the Min/Max range from
                        // the key table.
                        if (entry.Number < info.Min || entry.Number > info.Max)
                        { reason = "range " + entry.Key; return false; }
                        break;
                    case SoulEntryKind.Bool:
                        if (entry.Number != 0 && entry.Number != 1) { reason = "bool " + entry.Key; return false; }
                        break;
                    case SoulEntryKind.Float:
                        if (!DeathIncident.Finite(entry.X)) { reason = "float " + entry.Key; return false; }
                        break;
                    case SoulEntryKind.Vec3:
                        // For vectors, X and Z must lie within ±100000 and Y within −10000 to
                        // 100000.
                        if (!DeathIncident.Finite(entry.X) || !DeathIncident.Finite(entry.Y) || !DeathIncident.Finite(entry.Z) ||
                            Math.Abs(entry.X) > 100000f || Math.Abs(entry.Z) > 100000f ||
                            entry.Y < -10000f || entry.Y > 100000f)
                        { reason = "vector " + entry.Key; return false; }
                        break;
                    case SoulEntryKind.Text:
                        if (!DeathIncident.Text(entry.Text, info.MaxSize)) { reason = "text " + entry.Key; return false; }
                        break;
                    case SoulEntryKind.Blob:
                        // Bytes is a public field, so it can be null even though the Blob factory
                        // never sets null.
                        if (entry.Bytes == null || entry.Bytes.Length > info.MaxSize)
                        { reason = "blob " + entry.Key; return false; }
                        blobBytes += entry.Bytes.Length;
                        break;
                }
            }
            // The blob total must stay within 380 KiB; with skills 30 KiB and memory 120 KiB that
            // is 150 KiB, which passes.
            if (blobBytes > SoulSchema.MaximumBytes - 4 * 1024)
            { reason = "budget"; return false; }
            var id = Find("lc_id");
            // When lc_id is present it must equal NpcId; a record without lc_id skips this check.
            if (id != null && id.Text != NpcId) { reason = "identity entry"; return false; }
            return true;
        }

        /// <summary>
        /// SHA-256 over the normalized record, so a revision bump with equal content reads as
        /// a duplicate and never as a second history.
        /// </summary>
        public byte[] ContentDigest()
        {
            // Revision, UtcTicks, WorldSeconds and the last position are not written, so records
            // that differ only in those produce the same digest.
            using var hash = System.Security.Cryptography.SHA256.Create();
            using var stream = new System.IO.MemoryStream();
            using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(WorldUid);
                writer.Write(Commander);
                // BinaryWriter prefixes each string with its length, so neighbouring text fields
                // cannot run into each other and collide.
                writer.Write(NpcId);
                writer.Write(Name);
                writer.Write(Final);
                writer.Write(IncidentId);
                writer.Write(Hair);
                writer.Write(Beard);
                writer.Write(Outfit.Count);
                foreach (var outfit in Outfit) writer.Write(outfit);
                writer.Write(GoalMode);
                writer.Write(GoalLabel);
                writer.Write(CampaignOpen);
                writer.Write(SkippedBlobs);
                // The digest uses a sorted copy, so the order of Entries does not change the
                // digest and the record's own list stays as it is.
                var ordered = new List<SoulEntry>(Entries);
                ordered.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                foreach (var entry in ordered)
                {
                    writer.Write(entry.Key);
                    // Every slot is written whatever the kind, so unused slots hold their defaults
                    // and still feed the digest.
                    writer.Write((byte)entry.Kind);
                    writer.Write(entry.Number);
                    writer.Write(entry.X);
                    writer.Write(entry.Y);
                    writer.Write(entry.Z);
                    writer.Write(entry.Text);
                    writer.Write(entry.Bytes.Length);
                    writer.Write(entry.Bytes);
                }
                // Flush pushes any buffered bytes into the stream before ToArray reads it.
                writer.Flush();
                return hash.ComputeHash(stream.ToArray());
            }
        }

        /// <summary>
        /// Drops blob entries, highest priority index first, until the blobs fit the byte budget.
        /// Returns the mask of priority indexes actually dropped.
        /// </summary>
        public static int FitBudget(List<SoulEntry> entries, int budgetBytes)
        {
            // Each pass recomputes the blob total and picks one victim, then loops until the blobs
            // fit.
            int dropped = 0;
            while (true)
            {
                long total = 0;
                SoulEntry worst = null;
                int worstPriority = -1;
                foreach (var entry in entries)
                {
                    if (entry.Kind != SoulEntryKind.Blob) continue;
                    total += entry.Bytes.Length;
                    // The highest priority index loses first; on a tie the larger blob goes.
                    SoulSchema.TryGet(entry.Key, out var meta);
                    // A blob key missing from the table counts as priority 0.
                    int priority = meta?.Priority ?? 0;
                    if (priority > worstPriority ||
                        (priority == worstPriority && worst != null && entry.Bytes.Length > worst.Bytes.Length))
                    { worst = entry; worstPriority = priority; }
                }
                // Example with a 389,120-byte budget and only the five memory blobs at 30, 60,
                // 120, 60 and 190 KiB: the total is 460 KiB, so lc_map_v1 (priority 4) goes. That
                // leaves 270 KiB, which fits, and the result is 16. With a negative budget the
                // loop ends only after no blob is left.
                if (total <= budgetBytes || worst == null) return dropped;
                // This removes the entry from the caller's list; SoulEntry does not override
                // Equals, so Remove matches this exact instance.
                entries.Remove(worst);
                // Bits cover priority indexes 0..29; a blob with a priority outside that
                // range is dropped without setting a bit.
                if (worstPriority >= 0 && worstPriority < 30)
                    dropped |= 1 << worstPriority;
            }
        }
    }
}
