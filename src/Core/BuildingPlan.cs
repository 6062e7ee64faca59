/*
 * Models a wooden building job as a plan of placed parts that moves through statuses from preview
 * to completion or cancellation. Create lays out a grid of identical template pieces around an
 * origin, rotated by a yaw. CreateStructureBatch instead takes caller-supplied prefabs and
 * positions and passes the plan to BuildingPlanCodec for validation. Count and status properties
 * derive from part statuses and decide whether a plan may be replaced or may expire. Record keeps
 * a bounded journal of short messages, and the static validators bound identifiers, hashes, prefab
 * names, extra-cost strings and world coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One piece of a plan. The hash, object id, confirmation time and memory fields are filled in
    /// as the part is paid, placed and verified.
    /// </summary>
    public sealed class BuildingPart
    {
        public string Prefab = "";
        public int WoodAmount;
        public string ResourceName = "";
        public string ExtraCosts = "";
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public BuildingPartStatus Status;
        public string BeforeInventoryHash = "";
        public string AfterInventoryHash = "";
        public string ObjectId = "";
        public long ConfirmedUtcTicks;
        public bool MemoryRecorded;
        public string MemoryDescription = "";
    }

    public sealed class BuildingPlan
    {
        public const int MaximumParts = 9;
        public const int MaximumJournal = 64;
        public const int MaximumStructureParts = 24;
        public const int AbsoluteMaximumParts = 24;
        public const float MaximumStructureRadius = 24f;
        public const float MaximumStructureHeight = 40f;
        public string Id = "";
        public string CompanionId = "";
        public long WorldUid;
        public long Commander;
        public long CreatedUtcTicks;
        public BuildingTemplate Template;
        public BuildingStatus Status;
        public string Reason = "";
        public long CompletedUtcTicks;
        public bool CompletionMemoryRecorded;
        public string CompletionMemoryDescription = "";
        /// <summary>
        /// Readonly reference so the list is never swapped, though callers may still add or remove
        /// parts.
        /// </summary>
        public readonly List<BuildingPart> Parts = new List<BuildingPart>();
        /// <summary>
        /// Holds at most MaximumJournal entries; Record evicts the oldest first.
        /// </summary>
        public readonly List<string> Journal = new List<string>();
        public float OriginX;
        public float OriginY;
        public float OriginZ;
        public float Yaw;
        public int Width;
        public int Length;
        public float Elapsed;

        /// <summary>
        /// Counts only parts this companion placed and confirmed; parts that were already standing
        /// are counted by ExistingCount.
        /// </summary>
        public int BuiltCount
        {
            get
            {
                int count = 0;
                foreach (BuildingPart part in Parts)
                    if (part.Status == BuildingPartStatus.Confirmed)
                        count++;
                return count;
            }
        }

        public int ExistingCount
        {
            get
            {
                int count = 0;
                foreach (BuildingPart part in Parts)
                    if (part.Status == BuildingPartStatus.Existing)
                        count++;
                return count;
            }
        }

        public int StandingCount => BuiltCount + ExistingCount;

        public bool IsTerminal =>
            Status == BuildingStatus.Completed || Status == BuildingStatus.Cancelled;

        /// <summary>
        /// Prepared, Paid and Placed are in-flight states. A plan with any of them cannot be
        /// replaced or expired until recovery settles it.
        /// </summary>
        public bool HasUnresolvedOperations =>
            Parts.Exists(p => p.Status == BuildingPartStatus.Prepared ||
                p.Status == BuildingPartStatus.Paid ||
                p.Status == BuildingPartStatus.Placed);

        /// <summary>
        /// Pending when any part or the plan has a verification time but its memory receipt has not
        /// been recorded yet.
        /// </summary>
        public bool HasPendingMemory =>
            Parts.Exists(p => p.ConfirmedUtcTicks > 0 && !p.MemoryRecorded) ||
            (CompletedUtcTicks > 0 && !CompletionMemoryRecorded);

        public bool CanReplace =>
            (IsTerminal || Status == BuildingStatus.Preview) &&
            !HasUnresolvedOperations && !HasPendingMemory;

        public const int PreviewMinutes = 5;

        /// <summary>
        /// Structure batches never expire. For other templates, a preview created at tick T expires
        /// once utcTicks exceeds T plus five minutes of ticks (3,000,000,000).
        /// </summary>
        public bool PreviewExpired(long utcTicks) =>
            Status == BuildingStatus.Preview &&
            Template != BuildingTemplate.Structure &&
            utcTicks - CreatedUtcTicks > TimeSpan.FromMinutes(PreviewMinutes).Ticks;

        public const string PreviewExpiredReason =
            "Preview не подтверждён за пять минут и снят; ничего не поставлено и " +
            "не списано. Для стройки нужен новый осмотр";

        /// <summary>
        /// Returns false and leaves the plan untouched if it has not expired or still has in-flight
        /// parts. Otherwise it cancels the plan with the fixed reason and journals it.
        /// </summary>
        public bool ExpirePreview(long utcTicks)
        {
            if (!PreviewExpired(utcTicks) || HasUnresolvedOperations)
                return false;
            Status = BuildingStatus.Cancelled;
            Reason = PreviewExpiredReason;
            Record("preview expired unconfirmed; nothing spent or placed");
            return true;
        }

        /// <summary>
        /// Uses the culture-sensitive ToString() for the index, unlike the invariant formatting
        /// elsewhere in the file.
        /// </summary>
        public string OperationId(int index) => Id + "/" + index.ToString();

        /// <summary>
        /// Messages are clipped to 192 characters. At 64 entries the oldest is dropped before the
        /// new one is added, so the count never exceeds 64.
        /// </summary>
        public void Record(string message)
        {
            if (message.Length > 192) message = message.Substring(0, 192);
            if (Journal.Count == MaximumJournal) Journal.RemoveAt(0);
            Journal.Add(message);
        }

        public static BuildingPlan Create(BuildingTemplate template, int width, int length,
            float x, float y, float z, float yaw, long worldUid, long commander, string companionId)
        {
            // Width limits are Platform 3, Chest 1 and Fence 6; length limits are 3 for Platform
            // and Fence and 1 for Chest.
            int maxWidth = template == BuildingTemplate.Platform
                ? 3
                : (template == BuildingTemplate.Chest ||
                   template == BuildingTemplate.Structure ? 1 : 6);
            int maxLength = template == BuildingTemplate.Chest ||
                            template == BuildingTemplate.Structure ? 1 : 3;
            // Structure is rejected here because structures come only through
            // CreateStructureBatch. Fences must be a single row, and a chest must be exactly 1×1.
            if (!Enum.IsDefined(typeof(BuildingTemplate), template) ||
                template == BuildingTemplate.Structure || worldUid == 0 || commander == 0 ||
                !ValidId(companionId) || !FinitePosition(x, y, z) || !Finite(yaw) ||
                width < 1 || width > maxWidth || length < 1 || length > maxLength ||
                (template == BuildingTemplate.Fence && length != 1) ||
                (template == BuildingTemplate.Chest && (width != 1 || length != 1)))
                throw new ArgumentException("Unsupported or out-of-bounds building plan");
            var plan = new BuildingPlan
            {
                Id = Guid.NewGuid().ToString("N"),
                CompanionId = companionId,
                WorldUid = worldUid,
                Commander = commander,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                Template = template,
                Width = width,
                Length = length,
                OriginX = x,
                OriginY = y,
                OriginZ = z,
                Yaw = NormalizeYaw(yaw),
                Status = BuildingStatus.Preview
            };
            string prefab = PrefabOf(template);
            // Uses the normalized yaw, so the parts and the plan share the same angle in 0–360.
            double radians = plan.Yaw * Math.PI / 180.0;
            for (int row = 0; row < length; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    // Centers the grid on the origin with 2-unit spacing: width 3 gives local X of
                    // -2, 0 and 2, and width 2 gives -1 and 1.
                    float localX = (column - (width - 1) * 0.5f) * 2.0f;
                    float localZ = (row - (length - 1) * 0.5f) * 2.0f;
                    // Rotates the local offset by yaw around the origin. At yaw 90 a 3-wide
                    // fence's local X of -2, 0 and 2 becomes Z offsets of +2, 0 and -2, with X
                    // unchanged.
                    float pieceX = x + localX * (float)Math.Cos(radians) +
                                   localZ * (float)Math.Sin(radians);
                    float pieceZ = z - localX * (float)Math.Sin(radians) +
                                   localZ * (float)Math.Cos(radians);
                    plan.Parts.Add(new BuildingPart
                    {
                        Prefab = prefab,
                        X = pieceX,
                        Y = y,
                        Z = pieceZ,
                        Yaw = plan.Yaw
                    });
                }
            }
            plan.Record("preview");
            return plan;
        }

        public static string PrefabOf(BuildingTemplate template)
        {
            switch (template)
            {
                // Structure has no single prefab; its parts carry their own.
                case BuildingTemplate.Structure: return "";
                case BuildingTemplate.Fence: return "wood_fence";
                case BuildingTemplate.Platform: return "wood_floor";
                default: return "piece_chest_wood";
            }
        }

        /// <summary>
        /// Accepts 1–32 ASCII letters, digits, underscores, hyphens or dots.
        /// </summary>
        public static bool ValidPrefab(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
            foreach (char ch in value)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                      (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' || ch == '.'))
                    return false;
            return true;
        }

        /// <summary>
        /// Format is up to three ';'-separated "name=amount" entries, e.g. "Stone=3;Resin=2". The
        /// empty string means no extra cost. A trailing ';' creates an empty entry with no '=',
        /// which fails.
        /// </summary>
        public static bool ValidExtraCosts(string value)
        {
            if (value == null || value.Length > 200) return false;
            if (value.Length == 0) return true;
            string[] entries = value.Split(';');
            if (entries.Length > 3) return false;
            foreach (string entry in entries)
            {
                int equals = entry.IndexOf('=');
                // The name must be non-empty, at most 64 characters, and contain exactly one '='.
                // The amount must be 1–3 digits with no sign or spaces (NumberStyles.None) and lie
                // in 1–100.
                if (equals < 1 || equals != entry.LastIndexOf('=') ||
                    entry.Length - equals - 1 > 3 || entry.Length - equals - 1 < 1 ||
                    equals > MaximumJournal ||
                    !int.TryParse(entry.Substring(equals + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int amount) || amount < 1 ||
                    amount > 100)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lenient reader: it skips entries lacking a name or an unsigned integer amount and does
        /// not apply ValidExtraCosts' count or range limits.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, int>> ParseExtraCosts(string value)
        {
            if (string.IsNullOrEmpty(value)) yield break;
            foreach (string entry in value.Split(';'))
            {
                int equals = entry.IndexOf('=');
                if (equals >= 1 && int.TryParse(entry.Substring(equals + 1),
                    NumberStyles.None, CultureInfo.InvariantCulture,
                    out int amount))
                    yield return new KeyValuePair<string, int>(
                        entry.Substring(0, equals), amount);
            }
        }

        /// <summary>
        /// All input tuples are checked for a valid prefab and in-bounds finite position before any
        /// plan object exists, so a bad batch throws without side effects.
        /// </summary>
        public static BuildingPlan CreateStructureBatch(
            IList<(string Prefab, float X, float Y, float Z, float Yaw)> parts,
            long worldUid, long commander, string companionId)
        {
            if (parts == null || parts.Count < 1 || parts.Count >
                    MaximumStructureParts || worldUid == 0 || commander == 0 ||
                    !ValidId(companionId))
                throw new ArgumentException(
                    "Unsupported or out-of-bounds structure batch");
            foreach (var part in parts)
                if (!ValidPrefab(part.Prefab) || !FinitePosition(
                        part.X, part.Y, part.Z) || !Finite(part.Yaw))
                    throw new ArgumentException(
                        "Unsupported or out-of-bounds structure batch");
            // The first part's position becomes the plan origin. Width records the part count, and
            // the plan yaw stays 0 because each part keeps its own normalized yaw.
            var origin = parts[0];
            var plan = new BuildingPlan
            {
                Id = Guid.NewGuid().ToString("N"),
                CompanionId = companionId,
                WorldUid = worldUid,
                Commander = commander,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                Template = BuildingTemplate.Structure,
                Width = parts.Count,
                Length = 1,
                OriginX = origin.X,
                OriginY = origin.Y,
                OriginZ = origin.Z,
                Yaw = 0,
                Status = BuildingStatus.Preview
            };
            foreach (var part in parts)
                plan.Parts.Add(new BuildingPart
                {
                    Prefab = part.Prefab,
                    X = part.X,
                    Y = part.Y,
                    Z = part.Z,
                    Yaw = NormalizeYaw(part.Yaw)
                });
            // Runs the codec's plan validation before the journal entry, so a plan that fails it
            // throws and is never returned.
            plan.Validate();
            plan.Record("structure batch preview");
            return plan;
        }

        public void Validate() => BuildingPlanCodec.ValidatePlan(this);

        public static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Horizontal coordinates are limited to ±15000, and height must lie in -1000 to 5000.
        /// </summary>
        public static bool FinitePosition(float x, float y, float z) =>
            Finite(x) && Finite(y) && Finite(z) &&
            Math.Abs(x) <= 15000f &&
            Math.Abs(z) <= 15000f &&
            y >= -1000f && y <= 5000f;

        /// <summary>
        /// Matches the 32-hex-digit "N" GUID form that Create and CreateStructureBatch use for Id.
        /// </summary>
        internal static bool ValidId(string value) =>
            value != null && value.Length == 32 &&
            Guid.TryParseExact(value, "N", out _);

        /// <summary>
        /// Maps any finite angle into 0 to under 360: -90 becomes 270 and 450 becomes 90.
        /// </summary>
        private static float NormalizeYaw(float yaw) =>
            (yaw % 360f + 360f) % 360f;

        /// <summary>
        /// A hash is either unset ("") or 64 lowercase hex characters; IsHex rejects uppercase.
        /// </summary>
        internal static bool HashValid(string value) =>
            value == "" || (value.Length == MaximumJournal && IsHex(value));

        private static bool IsHex(string value)
        {
            foreach (char ch in value)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                    return false;
            return true;
        }
    }
}
