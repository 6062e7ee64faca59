/*
 * Holds the persisted state of one recovery expedition and the binary envelope that stores it.
 * DeathMission.Validate checks ids, identity, enum values, counters and that every number is
 * finite and in range. Encode refuses to write a mission that fails it, and TryDecode runs the
 * same check after reading, so both directions share one rule set. The layout follows the ledger
 * codec: magic, schema, fields in a fixed order and a SHA-256 trailer, capped at 512 bytes, with
 * decoding also bound to the expected world, commander and NPC.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public sealed class DeathMission
    {
        public string IncidentId = "";
        public string NpcId = "";
        public long WorldUid;
        public long Commander;
        public DeathMissionPhase Phase;
        public DeathRecoveryStrategy Strategy;
        public int Attempt;
        public int SideDegrees;
        /// <summary>
        /// Must be positive; Validate rejects zero or negative values.
        /// </summary>
        public long CommandNonce;
        public float StartX;
        public float StartY;
        public float StartZ;
        public bool HasWaypoint;
        public bool WaypointReached;
        public float WaypointX;
        public float WaypointZ;
        public float MinHealthFraction;
        public float MinStaminaFraction;
        public double StartedWorldSeconds;
        public int PickedUnits;
        public int EmptyScans;
        /// <summary>
        /// Finished and Cancelled are the only phases that end a mission; every other phase counts
        /// as running.
        /// </summary>
        public bool Active { get { return Phase != DeathMissionPhase.Finished && Phase != DeathMissionPhase.Cancelled; } }

        /// <summary>
        /// Shared by Encode and TryDecode; it reports only the first failing group as a one-word
        /// reason: id, identity, enum, counts, numbers or range.
        /// </summary>
        public bool Validate(out string reason)
        {
            reason = "";
            if (!DeathIncident.ValidId(IncidentId) || !DeathIncident.ValidId(NpcId)) { reason = "id"; return false; }
            if (WorldUid == 0 || Commander == 0 || CommandNonce <= 0) { reason = "identity"; return false; }
            // Enums are compared by numeric value, so a byte read from disk above 5 for the phase
            // or above 4 for the strategy is refused even though the cast itself never fails.
            if ((byte)Phase > 5 || (byte)Strategy > 4) { reason = "enum"; return false; }
            // Example: Attempt 0 or 256, SideDegrees 400, or EmptyScans -1 each fail as "counts".
            if (Attempt < 1 || Attempt > 255 || SideDegrees < -360 || SideDegrees > 360 || PickedUnits < 0 || PickedUnits > 65535 || EmptyScans < 0 || EmptyScans > 255) { reason = "counts"; return false; }
            // Runs before the range test because NaN compares false against every bound and would
            // otherwise pass it.
            if (!Finite(StartX) || !Finite(StartY) || !Finite(StartZ) || !Finite(WaypointX) || !Finite(WaypointZ) || !Finite(MinHealthFraction) || !Finite(MinStaminaFraction) || !Finite(StartedWorldSeconds)) { reason = "numbers"; return false; }
            if (MinHealthFraction < 0f || MinHealthFraction > 1f || MinStaminaFraction < 0f || MinStaminaFraction > 1f || StartedWorldSeconds < 0d) { reason = "range"; return false; }
            return true;
        }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }

    public static class DeathMissionCodec
    {
        public const int Magic = 0x4D44434C;
        public const int Schema = 1;
        public const int MaximumBytes = 512;
        const int DigestBytes = 32;

        public static byte[] Encode(DeathMission mission)
        {
            if (mission == null) throw new ArgumentNullException("mission");
            string reason;
            // A mission that would fail TryDecode's own validation is never written.
            if (!mission.Validate(out reason)) throw new InvalidDataException("Invalid death mission: " + reason);
            byte[] body;
            using (var s = new MemoryStream())
            {
                using (var w = new BinaryWriter(s, Encoding.UTF8, true))
                {
                    w.Write(Magic);
                    w.Write(Schema);
                    w.Write(mission.IncidentId);
                    w.Write(mission.NpcId);
                    w.Write(mission.WorldUid);
                    w.Write(mission.Commander);
                    // Phase and strategy are stored as single bytes; the counters go out as full
                    // Int32 values even though Validate keeps them much smaller.
                    w.Write((byte)mission.Phase);
                    w.Write((byte)mission.Strategy);
                    w.Write(mission.Attempt);
                    w.Write(mission.SideDegrees);
                    w.Write(mission.CommandNonce);
                    w.Write(mission.StartX);
                    w.Write(mission.StartY);
                    w.Write(mission.StartZ);
                    w.Write(mission.HasWaypoint);
                    w.Write(mission.WaypointReached);
                    w.Write(mission.WaypointX);
                    w.Write(mission.WaypointZ);
                    w.Write(mission.MinHealthFraction);
                    w.Write(mission.MinStaminaFraction);
                    w.Write(mission.StartedWorldSeconds);
                    w.Write(mission.PickedUnits);
                    w.Write(mission.EmptyScans);
                }
                body = s.ToArray();
            }
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(body);
                var all = new byte[body.Length + DigestBytes];
                Buffer.BlockCopy(body, 0, all, 0, body.Length);
                Buffer.BlockCopy(digest, 0, all, body.Length, DigestBytes);
                // 512 bytes including the digest; TryDecode applies the same cap before hashing.
                if (all.Length > MaximumBytes) throw new InvalidDataException("Death mission exceeds the packet limit");
                return all;
            }
        }

        /// <summary>
        /// Succeeds only when checksum, magic, schema, exact field layout, Validate and identity
        /// all hold; npcId must match ordinally along with world and commander.
        /// </summary>
        public static bool TryDecode(byte[] bytes, long world, long commander, string npcId,
            out DeathMission mission, out string reason)
        {
            mission = null;
            reason = "";
            if (bytes == null) { reason = "absent"; return false; }
            if (bytes.Length < 40 || bytes.Length > MaximumBytes) { reason = "length"; return false; }
            try
            {
                var body = bytes.Length - DigestBytes;
                using (var sha = SHA256.Create())
                {
                    if (!sha.ComputeHash(bytes, 0, body).SequenceEqual(bytes.Skip(body))) { reason = "checksum"; return false; }
                }
                using (var s = new MemoryStream(bytes, 0, body, false))
                using (var r = new BinaryReader(s, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) { reason = "magic"; return false; }
                    var schema = r.ReadInt32();
                    if (schema != Schema) { reason = "schema " + schema.ToString(); return false; }
                    // Object initializer assignments run in textual order, so this list must keep
                    // the exact order in which Encode writes the fields.
                    var m = new DeathMission
                    {
                        IncidentId = Bounded(r.ReadString(), 32),
                        NpcId = Bounded(r.ReadString(), 32),
                        WorldUid = r.ReadInt64(),
                        Commander = r.ReadInt64(),
                        Phase = (DeathMissionPhase)r.ReadByte(),
                        Strategy = (DeathRecoveryStrategy)r.ReadByte(),
                        Attempt = r.ReadInt32(),
                        SideDegrees = r.ReadInt32(),
                        CommandNonce = r.ReadInt64(),
                        StartX = r.ReadSingle(), StartY = r.ReadSingle(), StartZ = r.ReadSingle(),
                        HasWaypoint = r.ReadBoolean(), WaypointReached = r.ReadBoolean(),
                        WaypointX = r.ReadSingle(), WaypointZ = r.ReadSingle(),
                        MinHealthFraction = r.ReadSingle(), MinStaminaFraction = r.ReadSingle(),
                        StartedWorldSeconds = r.ReadDouble(),
                        PickedUnits = r.ReadInt32(), EmptyScans = r.ReadInt32(),
                    };
                    // Checked before Validate so leftover bytes are reported as "trailing" rather
                    // than as an invalid field.
                    if (s.Position != body) { reason = "trailing"; return false; }
                    string invalid;
                    if (!m.Validate(out invalid)) { reason = "invalid " + invalid; return false; }
                    // Identity is compared after Validate, so a valid mission stored for another
                    // NPC in this slot is refused as "identity".
                    if (m.WorldUid != world || m.Commander != commander || m.NpcId != npcId) { reason = "identity"; return false; }
                    mission = m;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is FormatException || ex is InvalidDataException)
            {
                reason = "malformed";
                return false;
            }
        }

        /// <summary>
        /// Counts UTF-16 characters, not encoded bytes.
        /// </summary>
        static string Bounded(string value, int maximum)
        {
            if (value.Length > maximum) throw new InvalidDataException("text");
            return value;
        }
    }
}
