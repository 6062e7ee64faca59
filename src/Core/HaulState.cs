/*
 * Keeps the per-NPC hauling record that survives saves and turns it into a small checksummed
 * binary blob. HaulState counts trips and hauled units for one bound task token, keeps a fault
 * flag that inconsistent runs set, and remembers an economy task left open. BeginTrip is called
 * before a run, and EndTrip or EndGoalTrip after it with the finished HaulRun. HaulStateCodec
 * writes the fields in a fixed order followed by a 32-bit FNV-1a hash. On load it checks size,
 * hash, marker, schema, identity and value ranges before returning a state.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.IO;

    /// <summary>
    /// Everything about hauling that is saved: the consent, the safety state
    /// and the numbers already counted for the bound task. An item object is
    /// never saved.
    /// </summary>
    public sealed class HaulState
    {
        public long World;
        public string Npc = "";
        public bool AutoAllowed;
        public bool Faulted;
        public long Token;
        public int Trips;
        public int HauledUnits;
        public int CollectedAtLastTrip;
        public string ActiveTask = "";

        /// <summary>
        /// Switching to a different token resets the per-task counters, while Faulted, AutoAllowed
        /// and ActiveTask are kept. Binding the same token again changes nothing.
        /// </summary>
        public void BindTask(long token)
        {
            if (this.Token == token)
            {
                return;
            }
            this.Token = token;
            this.Trips = 0;
            this.HauledUnits = 0;
            this.CollectedAtLastTrip = 0;
        }

        public void BeginTrip(HaulWork work)
        {
            // Work without a token keeps counting against the task already bound.
            if (work.HasToken)
            {
                this.BindTask(work.Token);
            }
            // Counters saturate at CounterLimit because Encode rejects larger values.
            this.Trips = Math.Min(this.Trips + 1, HaulStateCodec.CounterLimit);
            this.CollectedAtLastTrip = work.Collected;
            this.ActiveTask = "";
        }

        /// <summary>
        /// Close one trip. An inconsistent count faults the work; a consistent
        /// ordered trip clears that fault.
        /// </summary>
        public void EndTrip(HaulRun run, bool economyTaskLeftOpen)
        {
            // The run's measured Moved is added, clamped at zero and saturated at CounterLimit.
            this.HauledUnits = Math.Min(
                HaulStateCodec.CounterLimit, this.HauledUnits + Math.Max(0, run.Moved));
            if (run.Inconsistent)
            {
                this.Faulted = true;
            }
            else if (run.Plan.Trigger == HaulTrigger.Ordered)
            {
                // Only a consistent ordered trip clears an earlier fault; consistent trips of
                // other triggers leave the flag as it was.
                this.Faulted = false;
            }
            // The open task id is recorded only when the caller reports the economy task still
            // open; otherwise it is cleared.
            this.ActiveTask = economyTaskLeftOpen ? run.ActiveTaskId : "";
        }

        /// <summary>
        /// Close a manual "haul to ..." goal. Counters are left alone; only an
        /// inconsistent count faults the work. A task left open is kept in
        /// <see cref="ActiveTask"/>.
        /// </summary>
        public void EndGoalTrip(HaulRun run, bool economyTaskLeftOpen)
        {
            if (run.Inconsistent)
            {
                this.Faulted = true;
            }
            this.ActiveTask = economyTaskLeftOpen ? run.ActiveTaskId : "";
        }

        /// <summary>
        /// All fields are value types or strings, so the copy shares nothing mutable with the
        /// source.
        /// </summary>
        public HaulState Copy() => new HaulState
        {
            World = this.World,
            Npc = this.Npc,
            AutoAllowed = this.AutoAllowed,
            Faulted = this.Faulted,
            Token = this.Token,
            Trips = this.Trips,
            HauledUnits = this.HauledUnits,
            CollectedAtLastTrip = this.CollectedAtLastTrip,
            ActiveTask = this.ActiveTask
        };

        /// <summary>
        /// Compares every saved field, using ordinal string equality for Npc and ActiveTask.
        /// </summary>
        public bool SameAs(HaulState other) =>
            this.World == other.World
            && this.Npc == other.Npc
            && this.AutoAllowed == other.AutoAllowed
            && this.Faulted == other.Faulted
            && this.Token == other.Token
            && this.Trips == other.Trips
            && this.HauledUnits == other.HauledUnits
            && this.CollectedAtLastTrip == other.CollectedAtLastTrip
            && this.ActiveTask == other.ActiveTask;
    }

    public static class HaulStateCodec
    {
        public const string Key = "lc_haul_v1";
        public const int MaximumBytes = 512;
        /// <summary>
        /// Bounds every counter both when encoding and when decoding.
        /// </summary>
        internal const int CounterLimit = 1000000;

        /// <summary>
        /// Magic and Schema lead every blob, and Decode rejects any other pair.
        /// </summary>
        private const int Magic = 0x4C43484C;
        private const int Schema = 1;

        /// <summary>
        /// Missing bytes are not an error: a fresh state bound to this world and NPC is returned.
        /// On a decode failure of the listed kinds, it returns false with the message and an empty,
        /// unbound state. Other exception types propagate.
        /// </summary>
        public static bool TryLoad(
            byte[]? bytes, long world, string npc, out HaulState state, out string error)
        {
            error = "";
            if (bytes == null)
            {
                state = new HaulState { World = world, Npc = npc };
                return true;
            }
            state = new HaulState();
            try
            {
                state = Decode(bytes, world, npc);
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException
                or IOException or ArgumentException or OverflowException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Refuses state outside the saved ranges: a zero world, an empty or overlong Npc, an
        /// overlong ActiveTask, a negative token or any counter outside zero to CounterLimit.
        /// </summary>
        public static byte[] Encode(HaulState s)
        {
            if (s.World == 0L
                || s.Npc.Length == 0
                || s.Npc.Length > 64
                || s.ActiveTask.Length > 32
                || s.Token < 0L
                || Bad(s.Trips)
                || Bad(s.HauledUnits)
                || Bad(s.CollectedAtLastTrip))
            {
                throw new InvalidDataException("Haul state invalid");
            }
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory);
            writer.Write(Magic);
            writer.Write(Schema);
            writer.Write(s.World);
            // BinaryWriter writes strings with a length prefix, which ReadString in Decode relies
            // on.
            writer.Write(s.Npc);
            writer.Write(s.AutoAllowed);
            writer.Write(s.Faulted);
            writer.Write(s.Token);
            writer.Write(s.Trips);
            writer.Write(s.HauledUnits);
            writer.Write(s.CollectedAtLastTrip);
            writer.Write(s.ActiveTask);
            writer.Flush();
            // The hash covers everything written so far and is appended as four trailing bytes.
            byte[] body = memory.ToArray();
            writer.Write(Hash(body));
            writer.Flush();
            byte[] result = memory.ToArray();
            // Decode rejects anything over MaximumBytes, so Encode refuses to produce it.
            if (result.Length > MaximumBytes)
            {
                throw new InvalidDataException("Haul state limit");
            }
            return result;
        }

        /// <summary>
        /// Checks run cheapest first. Size comes first, then the trailing hash over the rest, then
        /// marker and schema, then the fields, read in the order Encode writes them.
        /// </summary>
        public static HaulState Decode(byte[] bytes, long world, string npc)
        {
            if (bytes.Length < 25 || bytes.Length > MaximumBytes)
            {
                throw new InvalidDataException("Haul size");
            }
            uint hash = BitConverter.ToUInt32(bytes, bytes.Length - 4);
            var body = new byte[bytes.Length - 4];
            Array.Copy(bytes, body, body.Length);
            if (hash != Hash(body))
            {
                throw new InvalidDataException("Haul checksum");
            }

            using var stream = new MemoryStream(body);
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema)
            {
                throw new InvalidDataException("Haul schema");
            }
            var state = new HaulState
            {
                World = reader.ReadInt64(),
                Npc = reader.ReadString(),
                AutoAllowed = reader.ReadBoolean(),
                Faulted = reader.ReadBoolean(),
                Token = reader.ReadInt64(),
                Trips = reader.ReadInt32(),
                HauledUnits = reader.ReadInt32(),
                CollectedAtLastTrip = reader.ReadInt32(),
                ActiveTask = reader.ReadString()
            };
            // Bytes left after the last field mean a different layout, even when the hash matches.
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Haul trailing data");
            }
            // A blob saved for another world or NPC is rejected rather than adopted.
            if (state.World != world || state.Npc != npc)
            {
                throw new InvalidDataException("Haul identity");
            }
            // ActiveTask must be empty or a Guid written as 32 hex digits in N format.
            if (state.Token < 0L
                || Bad(state.Trips)
                || Bad(state.HauledUnits)
                || Bad(state.CollectedAtLastTrip)
                || state.ActiveTask.Length > 32
                || state.Npc.Length > 64
                || (state.ActiveTask.Length != 0
                    && !Guid.TryParseExact(state.ActiveTask, "N", out _)))
            {
                throw new InvalidDataException("Haul values");
            }
            return state;
        }

        private static bool Bad(int value) => value < 0 || value > CounterLimit;

        /// <summary>
        /// 32-bit FNV-1a; unchecked lets the multiply wrap modulo 2^32.
        /// </summary>
        private static uint Hash(byte[] bytes)
        {
            unchecked
            {
                uint value = 2166136261;
                foreach (byte b in bytes)
                {
                    value = (value ^ b) * 16777619;
                }
                return value;
            }
        }
    }
}
