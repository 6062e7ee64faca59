using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Ready, object-free records of loaded native comfort anchors: the NPC remembers a few fires
/// it actually sees, so it can walk to one when hurt and tired.
/// Each record keeps the fire's own coordinates and the observer's, so a fire can only be used
/// close to where the NPC himself observed it.
/// </summary>
public sealed class RestAnchorRecord
{
    public long SourceUser { get; }
    public uint SourceId { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float ObserverX { get; }
    public float ObserverY { get; }
    public float ObserverZ { get; }
    public double ObservedAt { get; }
    public RestAnchorEvidence Evidence { get; }

    public RestAnchorRecord(long user, uint id, float x, float y, float z,
        float ox, float oy, float oz, double time, RestAnchorEvidence evidence)
    {
        SourceUser = user; SourceId = id; X = x; Y = y; Z = z;
        ObserverX = ox; ObserverY = oy; ObserverZ = oz; ObservedAt = time; Evidence = evidence;
    }

    /// <summary>
    /// Identity is user plus id only. Position and time are ignored, so a moved or re-seen fire
    /// replaces its older record. Null never matches.
    /// </summary>
    public bool SameSource(RestAnchorRecord other)
        => other != null && SourceUser == other.SourceUser && SourceId == other.SourceId;

    /// <summary>True when this anchor is a shelter, not an open-air fire.</summary>
    public bool Sheltered => (Evidence & RestAnchorEvidence.Shelter) != 0;
}

/// <summary>
/// Limits, ranking and validation for remembered rest anchors. Near anchors (within 20 m of the
/// observer) may be stored; far ones only qualify for ranking.
/// </summary>
public static class RestAnchorRules
{
    /// <summary>
    /// Also bounds the encoded record, whose count is written as a single byte.
    /// </summary>
    public const int MaximumAnchors = 8;
    public const int ColliderBudget = 64;
    public const int CandidateBudget = 8;
    public const int PathBudget = 2;
    /// <summary>
    /// Valid checks the same 20 m as a literal, so both must change together.
    /// </summary>
    public const float ObservationRadius = 20f;

    public const float CacheSeconds = 2f;
    public const float ArrivalDistance = 0.75f;

    /// <summary>
    /// ValidFar checks the same 80 m as a literal.
    /// </summary>
    public const float FarObservationRadius = 80f;
    public const int FarColliderBudget = 128;

    /// <summary>Source user of a prop anchor; such a record is never a valid near anchor.</summary>
    public const long PropUser = -1;

    /// <summary>Boss arena radii (metres).</summary>
    public const float BossArenaRadius = 60f;
    public const float GuardSiteRadius = 15f;
    public const float GuardMinFromBoss = 30f;

    public const float MetresPerComfortLevel = 3f;

    /// <summary>A near shelter outranks any fire however bright or close.</summary>
    public const float ShelterBonus = 1000f;
    /// <summary>Far shelters only get a smaller bonus.</summary>
    public const float FarShelterBonus = 25f;

    /// <summary>
    /// A non-finite distance counts as near, so an unmeasured fire gets the full straight-line
    /// checks rather than skipping them.
    /// </summary>
    public static bool NeedsStraightChecks(float distance) =>
        !Finite(distance) || distance <= ObservationRadius;
    public static bool IsProp(RestAnchorRecord record) => record != null && record.SourceUser == PropUser;
    /// <summary>
    /// Id 0 maps to 1 because a source id of 0 marks a record invalid. A negative instance id wraps
    /// to a large uint.
    /// </summary>
    public static uint PropId(int instanceId) => instanceId == 0 ? 1u : (uint)instanceId;

    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool IsNear(float distance) => Finite(distance) && distance <= ObservationRadius;

    /// <summary>Finite, non-negative, inside the far radius.</summary>
    public static bool IsWithinReach(float distance)
        => Finite(distance) && distance >= 0f && distance <= FarObservationRadius;

    /// <summary>A fire inside the boss arena radius refuses an autonomous rest, unless a guard
    /// site lies within <see cref="GuardSiteRadius"/> and the fire is at least
    /// <see cref="GuardMinFromBoss"/> from the boss.</summary>
    public static bool BossArenaRefuses(float distanceToBoss)
        => Finite(distanceToBoss) && distanceToBoss >= 0f && distanceToBoss <= BossArenaRadius;

    /// <summary>
    /// Example: a fire 40 m from the boss with a guard site 10 m away is allowed. At 20 m from the
    /// boss it is refused even with a guard site. A non-finite guard distance never lifts the
    /// refusal.
    /// </summary>
    public static bool BossArenaRefuses(float distanceToBoss, float distanceToGuardSite)
        => BossArenaRefuses(distanceToBoss)
           && !(Finite(distanceToGuardSite) && distanceToGuardSite >= 0f
                && distanceToGuardSite <= GuardSiteRadius && distanceToBoss >= GuardMinFromBoss);

    /// <summary>
    /// Rejects NaN and runaway coordinates: at most 100000 m horizontally and 20000 m in height.
    /// </summary>
    public static bool Position(float x, float y, float z)
        => SurvivalRules.Finite(x) && SurvivalRules.Finite(y) && SurvivalRules.Finite(z)
           && Math.Abs(x) <= 100000f && Math.Abs(y) <= 20000f && Math.Abs(z) <= 100000f;

    /// <summary>3-D squared distance between a fire and the observer that saw it, in metres.
    /// Height counts.</summary>
    public static double DistanceSquared(float x, float y, float z, float tx, float ty, float tz)
    {
        double dx = x - tx, dy = y - ty, dz = z - tz;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>A near observation must be functional evidence, not a prop, and within 20 m
    /// of its observer in 3-D.</summary>
    public static bool Valid(RestAnchorRecord record)
    {
        // User 0, source id 0 and the prop user are all unusable. ObservedAt must lie between 0
        // and 1e12.
        if (record == null || record.SourceUser == 0 || record.SourceUser == PropUser || record.SourceId == 0u ||
            !Position(record.X, record.Y, record.Z) ||
            !Position(record.ObserverX, record.ObserverY, record.ObserverZ) ||
            !Finite(record.ObservedAt) || record.ObservedAt < 0 || record.ObservedAt > 1000000000000.0)
        {
            return false;
        }
        // Shelter or any other evidence value is refused, including bytes cast from a decoded
        // record.
        if (record.Evidence != RestAnchorEvidence.Functional && record.Evidence != RestAnchorEvidence.FunctionalOpen)
        {
            return false;
        }
        // Compared squared to avoid a square root: 20 m gives 400.
        if (DistanceSquared(record.X, record.Y, record.Z,
            record.ObserverX, record.ObserverY, record.ObserverZ) > 20.0 * 20.0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A far remembered anchor: the same checks as <see cref="Valid"/>, except that a prop
    /// source is not excluded and the anchor may stand up to 80 m from its observer.
    /// </summary>
    public static bool ValidFar(RestAnchorRecord record)
    {
        // Same checks as Valid, except that a prop source passes here.
        if (record == null || record.SourceUser == 0 || record.SourceId == 0u ||
            !Position(record.X, record.Y, record.Z) ||
            !Position(record.ObserverX, record.ObserverY, record.ObserverZ) ||
            !Finite(record.ObservedAt) || record.ObservedAt < 0 || record.ObservedAt > 1000000000000.0)
        {
            return false;
        }
        if (record.Evidence != RestAnchorEvidence.Functional && record.Evidence != RestAnchorEvidence.FunctionalOpen)
        {
            return false;
        }
        // 80 m gives 6400.
        return DistanceSquared(record.X, record.Y, record.Z,
            record.ObserverX, record.ObserverY, record.ObserverZ) <= 80 * 80;
    }

    /// <summary>The preferred slot, when given, comes first; the rest follow in rotation from
    /// the cursor.</summary>
    public static int CandidateAt(int slot, int count, int cursor, int preferred)
    {
        // preferred is -1 for none. Anything out of range throws rather than producing a wrapped
        // index.
        if (count < 1 || count > MaximumAnchors || slot < 0 || slot >= count || cursor < 0 ||
            preferred < -1 || preferred >= count) throw new ArgumentOutOfRangeException();
        if (preferred >= 0 && slot == 0) return preferred;
        // The preferred slot already used slot 0, so the rotation starts one slot earlier.
        int remaining = preferred >= 0 ? slot - 1 : slot;
        for (int offset = 0; offset < count; offset++)
        {
            // Example: count 4, cursor 5, preferred 2. Slot 0 is 2, then the rotation from 5 % 4 =
            // 1 skips 2, giving slots 1, 2 and 3 as 1, 3 and 0.
            int candidate = (cursor % count + offset) % count;
            if (candidate == preferred) continue;
            if (remaining-- == 0) return candidate;
        }
        throw new InvalidOperationException("Candidate ordering exceeded its bounded list.");
    }

    /// <summary>Comfort level expressed in metres of walk it is worth; a shelter adds its bonus.
    /// Distance subtracts metres.</summary>
    public static float Rank(bool sheltered, float distance, int comfortLevel)
    {
        // Example: a shelter at 10 m with comfort 2 scores 1000 + 6 - 10 = 996. An open fire at 5
        // m with comfort 3 scores 9 - 5 = 4. A shelter at 30 m with comfort 1 scores 25 + 3 - 30 =
        // -2. Comfort below 1 counts as 1, and a non-finite distance subtracts 10000.
        return (sheltered
            ? (SurvivalRules.Finite(distance) && distance > ObservationRadius ? FarShelterBonus : ShelterBonus)
            : 0)
            + Math.Max(1, comfortLevel) * MetresPerComfortLevel
            - (SurvivalRules.Finite(distance) ? distance : 10000f);
    }

    /// <summary>Shelter first; within the same shelter status, the nearer one wins.</summary>
    public static bool Better(bool candidateSheltered, double candidateDistanceSquared,
        bool currentSheltered, double currentDistanceSquared)
    {
        // Shelter status decides before distance. At equal distance the current pick is kept,
        // because the comparison is strict.
        if (candidateSheltered != currentSheltered) return candidateSheltered;
        return candidateDistanceSquared < currentDistanceSquared;
    }

    /// <summary>Under the open sky, not every fire serves the rain or the frost.</summary>
    public static OpenAirVerdict OpenAir(bool weatherKnown, bool raining, bool freezing,
        bool coveredFromRain, bool shielded, bool frostProtected, bool warmCozy)
    {
        // Order matters. Unknown weather refuses even a warm, cozy fire. Warm and cozy then
        // overrides both rain and frost. Rain refuses only when the spot is neither covered nor
        // shielded.
        if (!weatherKnown) return OpenAirVerdict.WeatherUnknown;
        if (warmCozy) return OpenAirVerdict.Usable;
        if (raining && !coveredFromRain && !shielded) return OpenAirVerdict.Rain;
        if (freezing && !frostProtected) return OpenAirVerdict.Freezing;
        return OpenAirVerdict.Usable;
    }

    /// <summary>Arrival and rest must have lasted past the native delay, and health and
    /// stamina must be largely restored.</summary>
    public static bool RecoveryQualified(bool physicallyArrived, bool canRest,
        float continuousRest, float nativeDelay, bool finiteRested,
        float healthRatio, float staminaRatio, bool hasActiveFood)
        => physicallyArrived && canRest && SurvivalRules.Finite(continuousRest)
           && SurvivalRules.Finite(nativeDelay) && nativeDelay >= 0f
           && continuousRest > nativeDelay && finiteRested
           && SurvivalRules.Finite(healthRatio) && SurvivalRules.Finite(staminaRatio)
           && healthRatio >= ArrivalDistance && healthRatio <= 1f
           && staminaRatio >= 0.80f && staminaRatio <= 1f
           && (healthRatio >= 0.999f || hasActiveFood);

    public static void Remember(List<RestAnchorRecord> records, RestAnchorRecord observation)
    {
        // A valid far observation is dropped silently. Only an observation that is neither near
        // nor far throws.
        if (records != null && records.Count <= MaximumAnchors && !Valid(observation) && ValidFar(observation)) return;
        if (records == null || records.Count > MaximumAnchors || !Valid(observation))
        {
            throw new ArgumentException("Invalid rest observation.");
        }
        for (int i = 0; i < records.Count; i++)
        {
            // A re-seen source is replaced in its own slot, so the list order and count stay
            // unchanged.
            if (!records[i].SameSource(observation)) continue;
            records[i] = observation;
            return;
        }
        if (records.Count == MaximumAnchors)
        {
            // At capacity the record with the smallest ObservedAt is evicted. On a tie the lowest
            // index goes.
            int oldest = 0;
            for (int i = 1; i < records.Count; i++)
            {
                if (records[i].ObservedAt < records[oldest].ObservedAt) oldest = i;
            }
            records.RemoveAt(oldest);
        }
        records.Add(observation);
    }
}

/// <summary>Exclusively separate store entry for native anchors. Do not mix it with inventory.</summary>
public static class RestAnchorCodec
{
    /// <summary>
    /// Never reached with 8 records: a 54-byte header plus 8 × 45-byte records plus a 32-byte hash
    /// is 446 bytes.
    /// </summary>
    public const int MaximumBytes = 1024;
    /// <summary>
    /// The "N" format guarantees 32 hex digits, so the ASCII id is always exactly the 32 bytes
    /// TryDecode reads back.
    /// </summary>
    private static bool Identity(long world, string npc, long commander)
        => world != 0 && commander != 0 && npc != null && Guid.TryParseExact(npc, "N", out _);

    public static byte[] Encode(long world, string npc, long commander, IReadOnlyList<RestAnchorRecord> records)
    {
        if (!Identity(world, npc, commander) || records == null || records.Count > RestAnchorRules.MaximumAnchors)
            throw new System.IO.InvalidDataException("Rest anchor identity/count unavailable.");
        using (var stream = new System.IO.MemoryStream())
        {
            using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                // Layout: magic int32, version byte, world int64, 32-byte npc id, commander int64,
                // count byte. That is 4 + 1 + 8 + 32 + 8 + 1 = 54 bytes of header.
                writer.Write(0x4C435241); writer.Write((byte)1); writer.Write(world);
                writer.Write(System.Text.Encoding.ASCII.GetBytes(npc));
                writer.Write(commander); writer.Write((byte)records.Count);
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (RestAnchorRecord record in records)
                {
                    // Each record is revalidated and checked for a duplicate source, so what is
                    // written always decodes.
                    if (!RestAnchorRules.Valid(record) || !seen.Add(record.SourceUser + ":" + record.SourceId))
                        throw new System.IO.InvalidDataException("Invalid or duplicate rest observation.");
                    writer.Write(record.SourceUser); writer.Write(record.SourceId);
                    writer.Write(record.X); writer.Write(record.Y); writer.Write(record.Z);
                    writer.Write(record.ObserverX); writer.Write(record.ObserverY); writer.Write(record.ObserverZ);
                    writer.Write(record.ObservedAt); writer.Write((byte)record.Evidence);
                }
                // Flush before ToArray so the hash covers every byte written so far.
                writer.Flush();
                byte[] bytes = stream.ToArray();
                // The 32-byte hash covers header and records, and is appended after them.
                using (var sha = System.Security.Cryptography.SHA256.Create()) writer.Write(sha.ComputeHash(bytes));
                writer.Flush();
                if (stream.Length > MaximumBytes) throw new System.IO.InvalidDataException("Rest observations exceed limit.");
                return stream.ToArray();
            }
        }
    }

    public static bool TryDecode(byte[] bytes, long world, string npc, long commander, out List<RestAnchorRecord> records)
    {
        records = new List<RestAnchorRecord>(RestAnchorRules.MaximumAnchors);
        // No stored entry is not an error: it yields an empty list and success.
        if (bytes == null) return true;
        // 54 + 32 is the size of a valid record with zero anchors.
        if (!Identity(world, npc, commander) || bytes.Length < 54 + 32 || bytes.Length > MaximumBytes)
            return false;
        try
        {
            int payload = bytes.Length - 32;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] expected = sha.ComputeHash(bytes, 0, payload);
                int diff = 0;
                // Accumulates every byte difference instead of returning at the first one, so the
                // comparison time does not depend on where the bytes differ.
                for (int i = 0; i < 32; i++) diff |= expected[i] ^ bytes[payload + i];
                if (diff != 0) return false;
            }
            var result = new List<RestAnchorRecord>(RestAnchorRules.MaximumAnchors);
            // The reader sees only the payload, so the hash bytes can never be read as record
            // data.
            using (var stream = new System.IO.MemoryStream(bytes, 0, payload, false))
            using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, false))
            {
                if (reader.ReadInt32() != 0x4C435241 || reader.ReadByte() != 1 ||
                    reader.ReadInt64() != world || System.Text.Encoding.ASCII.GetString(reader.ReadBytes(32)) != npc ||
                    reader.ReadInt64() != commander) return false;
                int count = reader.ReadByte();
                if (count > RestAnchorRules.MaximumAnchors) return false;
                for (int i = 0; i < count; i++)
                {
                    // Each record is 8 + 4 + 6 × 4 + 8 + 1 = 45 bytes, in the order Encode writes
                    // them.
                    var record = new RestAnchorRecord(reader.ReadInt64(), reader.ReadUInt32(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadDouble(), (RestAnchorEvidence)reader.ReadByte());
                    // Bad evidence, bad positions and duplicate sources reject the whole entry,
                    // not just that record.
                    if (!RestAnchorRules.Valid(record) || result.Exists(
                        previous => previous.SameSource(record))) return false;
                    result.Add(record);
                }
                // Trailing bytes after the declared count reject the entry.
                if (stream.Position != stream.Length) return false;
            }
            records = result;
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>Whether a hazard area refuses a rest spot: any burning area does, a fire area
/// only when it does not belong to a burning fireplace.</summary>
public static class RestHazardRules
{
    /// <summary>
    /// Example: the fire area of a burning fireplace does not refuse, but the same area with no
    /// burning fireplace does. A burning area always refuses.
    /// </summary>
    public static bool AreaRefuses(bool fireType, bool burningType, bool belongsToBurningFireplace)
        => burningType || (fireType && !belongsToBurningFireplace);
}
