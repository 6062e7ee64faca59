/*
 * Runs a seed-fetch errand in which a companion takes a counted amount of one seed from a named
 * chest into its pack, with the intent persisted so it can be checked and cleared across saves.
 * FarmSeedErrand.Begin records and saves the intent, queues the take through an
 * IFarmSeedErrandPort and stores the returned task id; Tick is then called repeatedly to re-check
 * authority, compare the live task with the record, drive it, and clear the record only once
 * FarmSupplyReceipt confirms the counts moved. FarmManagementCodec stores the record as a
 * versioned, digest-checked binary blob and loads it back only for a matching world, npc and
 * commander.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>
    /// Result of one errand step: a state, a refusal reason when blocked, and optionally a point to
    /// walk to with a stop distance; Tick passes a move on only with a finite point and a positive
    /// finite stop.
    /// </summary>
    public readonly struct FarmSupplyProgress
    {
        public readonly FarmSupplyState State;
        public readonly FarmRefusal Reason;
        public readonly bool HasMove;
        public readonly FarmPoint MoveTo;
        public readonly float Stop;

        public FarmSupplyProgress(FarmSupplyState state, FarmRefusal reason = FarmRefusal.None, bool hasMove = false, FarmPoint moveTo = default, float stop = 0f)
        {
            State = state;
            Reason = reason;
            HasMove = hasMove;
            MoveTo = moveTo;
            Stop = stop;
        }
    }

    /// <summary>
    /// The persisted per-companion farm state. World, Npc, Commander and Cycle identify it; the
    /// remaining fields describe one seed errand and must all be empty or zero whenever
    /// SupplyIntent is false, or the codec rejects the record.
    /// </summary>
    public sealed class FarmManagementRecord
    {
        public long World;
        public string Npc = "";
        public long Commander;
        public int Cycle;
        public bool SupplyIntent;

        // The Command id that was current when this errand was written. Every later step asks
        // whether the errand still answers to the current command before it goes on.
        public long Command;
        public string Task = "";
        public string Chest = "";
        public string Seed = "";
        /// <summary>
        /// Before and ChestBefore are the seed counts in the pack and in the chest when the errand
        /// began; the receipt compares later counts against them.
        /// </summary>
        public int Before;
        public int ChestBefore;
        public int Requested;
        public FarmPoint Origin;

        /// <summary>
        /// A shallow copy, taken as a snapshot so a failed save can roll the in-memory record back.
        /// </summary>
        internal FarmManagementRecord Copy() => (FarmManagementRecord)this.MemberwiseClone();

        /// <summary>
        /// Copies back only the errand fields, leaving World, Npc, Commander and Cycle as they are.
        /// </summary>
        internal void RestoreSupply(FarmManagementRecord previous)
        {
            this.SupplyIntent = previous.SupplyIntent;
            this.Task = previous.Task;
            this.Chest = previous.Chest;
            this.Seed = previous.Seed;
            this.Before = previous.Before;
            this.ChestBefore = previous.ChestBefore;
            this.Requested = previous.Requested;
            this.Command = previous.Command;
            this.Origin = previous.Origin;
        }

        /// <summary>
        /// Puts the errand fields into the exact shape Valid demands when SupplyIntent is false.
        /// </summary>
        public void ClearSupply()
        {
            this.SupplyIntent = false;
            this.Task = this.Chest = this.Seed = "";
            this.Before = this.ChestBefore = this.Requested = 0;
            this.Command = 0L;
            this.Origin = default(FarmPoint);
        }
    }

    public static class FarmManagementCodec
    {
        public const string Key = "lc_farm_management_v1";
        public const int MaximumBytes = 1024;
        private const int Magic = 0x464D4731;

        /// <summary>
        /// Strict UTF-8 with no byte-order mark: invalid bytes throw during decoding instead of
        /// becoming replacement characters.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        private static bool TextValid(string value, int max, bool empty)
        {
            if (value == null || value.Length > max || (!empty && value.Length == 0))
            {
                return false;
            }

            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsControl(value[index]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Valid(FarmManagementRecord state)
        {
            // Identity fields must be nonzero or nonempty and Cycle must lie within 0 to 1000000,
            // whatever the errand state.
            if (state.World == 0L || state.Commander == 0L || !TextValid(state.Npc, 64, false) || state.Cycle < 0 || state.Cycle > 1000000 || !TextValid(state.Task, 32, true) || !TextValid(state.Chest, 64, true) || !TextValid(state.Seed, 40, true) || !state.Origin.Finite)
            {
                return false;
            }

            if (state.SupplyIntent)
            {
                // An empty Task is accepted while SupplyIntent is set, because Begin saves the
                // intent before the take is queued and an id exists; once set, Task must be a
                // 32-digit hex Guid in 'N' form.
                if (state.Task.Length > 0 && !Guid.TryParseExact(state.Task, "N", out _))
                {
                    return false;
                }

                return state.Chest.Length > 0 && state.Seed.Length > 0 && state.Before >= 0 && state.Before <= 999 && state.ChestBefore >= 0 && state.ChestBefore <= 1000000 && state.Requested >= 1 && state.Requested <= 999 && state.Command >= 0L;
            }

            // Without intent every errand field must be blank, so a half-cleared record never
            // round-trips.
            return state.Task.Length == 0 && state.Chest.Length == 0 && state.Seed.Length == 0 && state.Before == 0 && state.ChestBefore == 0 && state.Requested == 0 && state.Command == 0L;
        }

        private static void WriteText(System.IO.BinaryWriter writer, string value)
        {
            byte[] bytes = StrictUtf8.GetBytes(value);
            // The length prefix is two bytes; the char limits Valid enforces keep the encoded size
            // far below 65535.
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadText(System.IO.BinaryReader reader, int maximum)
        {
            int size = reader.ReadUInt16();
            // A string of at most maximum chars needs at most four bytes per char in UTF-8, so a
            // larger prefix is refused before any bytes are read.
            if (size > maximum * 4)
            {
                throw new System.IO.InvalidDataException("farm management text size");
            }

            byte[] bytes = reader.ReadBytes(size);
            // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so a
            // short read is turned into an EndOfStreamException here.
            if (bytes.Length != size)
            {
                throw new System.IO.EndOfStreamException();
            }

            string value = StrictUtf8.GetString(bytes);
            if (!TextValid(value, maximum, true))
            {
                throw new System.IO.InvalidDataException("farm management text");
            }

            return value;
        }

        public static byte[] Encode(FarmManagementRecord state)
        {
            if (state == null || !Valid(state))
            {
                throw new System.IO.InvalidDataException("farm management values");
            }

            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(memory, StrictUtf8, true))
            {
                writer.Write(Magic);
                writer.Write((byte)1);
                writer.Write(state.World);
                WriteText(writer, state.Npc);
                writer.Write(state.Commander);
                writer.Write(state.Cycle);
                writer.Write(state.SupplyIntent);
                writer.Write(state.Command);
                WriteText(writer, state.Task);
                WriteText(writer, state.Chest);
                WriteText(writer, state.Seed);
                writer.Write(state.Before);
                writer.Write(state.ChestBefore);
                writer.Write(state.Requested);
                writer.Write(state.Origin.X);
                writer.Write(state.Origin.Y);
                writer.Write(state.Origin.Z);
                // Flushed before ToArray so the digest covers every field written; the 32-byte
                // SHA-256 of this body is then appended as the final bytes.
                writer.Flush();
                byte[] body = memory.ToArray();
                using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create())
                {
                    writer.Write(digest.ComputeHash(body));
                }

                writer.Flush();
                if (memory.Length > MaximumBytes)
                {
                    throw new System.IO.InvalidDataException("farm management size");
                }

                return memory.ToArray();
            }
        }

        public static bool TryLoad(byte[] bytes, long world, string npc, long commander, out FarmManagementRecord state)
        {
            // state always leaves as a record for the requested identity: blank on refusal or when
            // nothing is stored, filled only on success.
            state = new FarmManagementRecord { World = world, Npc = npc, Commander = commander };
            if (world == 0L || string.IsNullOrEmpty(npc) || npc.Length > 64 || commander == 0L)
            {
                return false;
            }

            // No stored bytes is not an error: the blank record comes back with true so the
            // companion starts fresh.
            if (bytes == null)
            {
                return true;
            }

            // A buffer under 70 bytes cannot hold even the fixed fields plus the 32-byte digest.
            if (bytes.Length < 70 || bytes.Length > MaximumBytes)
            {
                return false;
            }

            try
            {
                using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create())
                {
                    // The last 32 bytes must equal the SHA-256 of everything before them; any
                    // changed byte fails here, before parsing starts.
                    byte[] expected = digest.ComputeHash(bytes, 0, bytes.Length - 32);
                    for (int index = 0; index < expected.Length; index++)
                    {
                        if (expected[index] != bytes[bytes.Length - 32 + index])
                        {
                            return false;
                        }
                    }
                }

                // The stream covers only the body, so the position check after parsing catches
                // leftover bytes between the fields and the digest.
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream(bytes, 0, bytes.Length - 32, false))
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(memory, StrictUtf8))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadByte() != 1)
                    {
                        return false;
                    }

                    FarmManagementRecord record = new FarmManagementRecord
                    {
                        World = reader.ReadInt64(),
                        Npc = ReadText(reader, 64),
                        Commander = reader.ReadInt64(),
                        Cycle = reader.ReadInt32()
                    };

                    // The flag is read as a raw byte so values other than 0 or 1 are refused
                    // instead of being read as true.
                    byte supply = reader.ReadByte();
                    if (supply > 1)
                    {
                        return false;
                    }

                    record.SupplyIntent = supply == 1;
                    record.Command = reader.ReadInt64();
                    record.Task = ReadText(reader, 32);
                    record.Chest = ReadText(reader, 64);
                    record.Seed = ReadText(reader, 40);
                    record.Before = reader.ReadInt32();
                    record.ChestBefore = reader.ReadInt32();
                    record.Requested = reader.ReadInt32();
                    record.Origin = new FarmPoint(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // The decoded identity must match the caller's, so a blob saved for another
                    // world, companion or commander is not adopted, and Valid reapplies every rule
                    // Encode enforced.
                    if (memory.Position != memory.Length || record.World != world || record.Npc != npc || record.Commander != commander || !Valid(record))
                    {
                        return false;
                    }

                    state = record;
                    return true;
                }
            }
            catch (Exception error) when (error is System.IO.InvalidDataException || error is System.IO.IOException || error is ArgumentException || error is OverflowException)
            {
                // Truncated data, invalid UTF-8 (a DecoderFallbackException is an
                // ArgumentException) and refused text all end here as a plain refusal.
                return false;
            }
        }
    }

    public static class FarmSupplyReceipt
    {
        public static bool Confirmed(int requested, int completed, int packBefore, int packAfter, int chestBefore, int chestAfter, bool terminalSuccess, bool pendingJournal)
        {
            // The task's own success is not enough: the pack must have risen and the chest fallen
            // by exactly the completed count, which must equal the request. Example: request 5,
            // pack 10 to 15 and chest 20 to 15 passes; chest 20 to 16 fails. The long casts keep
            // the subtractions from overflowing int.
            return (requested > 0 && completed == requested && packBefore >= 0 && chestBefore >= 0 && packAfter >= packBefore && chestAfter >= 0)
                && terminalSuccess
                && !pendingJournal
                && (long)packAfter - packBefore == completed
                && (long)chestBefore - chestAfter == completed;
        }
    }

    /// <summary>
    /// Snapshot of a queued take as the port reports it; SameTask compares it field by field with
    /// the saved record.
    /// </summary>
    public sealed class FarmSupplyTaskView
    {
        public string Id = "";
        public string Chest = "";
        public string Seed = "";
        public long Commander;
        public int Requested;
        public int Completed;
        public bool Terminal;
        public bool Success;
        public bool PendingJournal;
    }

    public sealed class FarmSeedErrand
    {
        /// <summary>
        /// Longest a non-terminal errand may run after Begin before Tick cancels it.
        /// </summary>
        public const double MaximumSeconds = 90d;
        /// <summary>
        /// Start time held only in this object, not in the saved record; Tick measures the timeout
        /// against it.
        /// </summary>
        private double started;

        public bool Begin(FarmManagementRecord record, string chest, string seed, int amount, long command, FarmPoint origin, double now, IFarmSeedErrandPort port)
        {
            // Refuses when an errand is already recorded, when the port lacks readiness, trip
            // right or authority for this command, or when any argument is outside the ranges
            // Valid enforces.
            if (port == null || !port.Ready || !port.HasTripRight || !port.Authority(command) || record.SupplyIntent || !origin.Finite || double.IsNaN(now) || double.IsInfinity(now) || string.IsNullOrEmpty(chest) || chest.Length > 64 || string.IsNullOrEmpty(seed) || seed.Length > 40 || amount < 1 || amount > 999)
            {
                return false;
            }

            int before = port.PackUnits(seed);
            int chestBefore = port.ChestUnits(chest, seed);
            // The chest must already hold the whole amount, and both counts must fit the ranges
            // the codec accepts.
            if (before < 0 || before > 999 || chestBefore < amount || chestBefore > 1000000)
            {
                return false;
            }

            FarmManagementRecord previous = record.Copy();
            record.SupplyIntent = true;
            record.Command = command;
            record.Chest = chest;
            record.Seed = seed;
            record.Before = before;
            record.ChestBefore = chestBefore;
            record.Requested = amount;
            record.Origin = origin;
            // Intent is persisted before anything is queued; if that save fails, the in-memory
            // record is rolled back and nothing has been requested.
            if (!port.Save(record))
            {
                record.RestoreSupply(previous);
                return false;
            }

            // Authority is checked again after the save, and losing it clears the saved intent.
            if (!port.Ready || !port.HasTripRight || !port.Authority(command))
            {
                ClearSaved(record, port);
                return false;
            }

            string id;
            // A take that fails to queue, or returns an id that is not an 'N' Guid, clears the
            // saved intent so no record points at a task that cannot be tracked.
            if (!port.QueueTake(chest, seed, amount, out id) || !Guid.TryParseExact(id, "N", out _))
            {
                ClearSaved(record, port);
                return false;
            }

            record.Task = id;
            this.started = now;
            // The second save stores the task id; its result is Begin's result.
            return port.Save(record);
        }

        public FarmSupplyProgress Tick(FarmManagementRecord record, double now, long command, IFarmSeedErrandPort port)
        {
            // A missing port, lost authority or a non-finite clock cancels any errand and blocks
            // with ChestUnavailable.
            if (port == null || !port.Ready || !port.HasTripRight || !port.Authority(command) || double.IsNaN(now) || double.IsInfinity(now))
            {
                Cancel(record, port);
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.ChestUnavailable);
            }

            if (!record.SupplyIntent)
            {
                return new FarmSupplyProgress(FarmSupplyState.Usable);
            }

            // A record written under an earlier command, or one with no task id, is cancelled and
            // reported as SupplyChanged.
            if (record.Command != command || record.Task.Length == 0)
            {
                Cancel(record, port);
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyChanged);
            }

            FarmSupplyTaskView task = port.Task(record.Task);
            // A task that no longer matches the record blocks without cancelling, leaving the
            // saved intent in place.
            if (!SameTask(record, task))
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyMismatch);
            }

            // The right can be revoked while this errand is already moving, so authority is
            // read again here and any revocation cancels the errand.
            if (!port.Ready || !port.HasTripRight || !port.Authority(command))
            {
                Cancel(record, port);
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.ChestUnavailable);
            }

            if (task == null)
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyMismatch);
            }

            if (task.Terminal)
            {
                // Terminal is never accepted by itself. The receipt proves the pack rose by
                // the requested count and the chest fell by the same count; only then is the
                // saved record cleared.
                if (!FarmSupplyReceipt.Confirmed(record.Requested, task.Completed, record.Before, port.PackUnits(record.Seed), record.ChestBefore, port.ChestUnits(record.Chest, record.Seed), task.Success, task.PendingJournal))
                {
                    return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyMismatch);
                }

                return !ClearSaved(record, port)
                    ? new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyMismatch)
                    : new FarmSupplyProgress(FarmSupplyState.Usable);
            }

            // A clock that went backwards counts as a timeout, just as running past MaximumSeconds
            // does.
            if (now < this.started || now - this.started > MaximumSeconds)
            {
                Cancel(record, port);
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyTimeout);
            }

            FarmSupplyProgress progress = port.Drive(record.Task);
            // Only Proven or Blocked are passed through from the port; any other state, or a move
            // with a non-finite target or a stop that is not positive and finite, is reported as
            // SupplyMismatch.
            if ((progress.State != FarmSupplyState.Proven && progress.State != FarmSupplyState.Blocked)
                || (progress.HasMove && (!progress.MoveTo.Finite || float.IsNaN(progress.Stop) || float.IsInfinity(progress.Stop) || progress.Stop <= 0f)))
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.SupplyMismatch);
            }

            return progress;
        }

        private static bool SameTask(FarmManagementRecord record, FarmSupplyTaskView task)
        {
            // Compares id, chest, seed, commander and requested count, with ordinal string
            // equality; a null view never matches.
            return task != null && task.Id == record.Task && task.Chest == record.Chest && task.Seed == record.Seed && task.Commander == record.Commander && task.Requested == record.Requested;
        }

        /// <summary>
        /// Clears and saves; if the save fails the errand fields are restored so memory matches
        /// what storage still holds.
        /// </summary>
        private static bool ClearSaved(FarmManagementRecord record, IFarmSeedErrandPort port)
        {
            FarmManagementRecord previous = record.Copy();
            record.ClearSupply();
            if (port.Save(record))
            {
                return true;
            }

            record.RestoreSupply(previous);
            return false;
        }

        /// <summary>
        /// Returns true when nothing needs cancelling, or when the errand was aborted and the
        /// cleared record saved; otherwise returns false with the errand still recorded.
        /// </summary>
        public static bool Cancel(FarmManagementRecord record, IFarmSeedErrandPort port)
        {
            if (!record.SupplyIntent)
            {
                return true;
            }

            if (port == null || record.Task.Length == 0)
            {
                return false;
            }

            FarmSupplyTaskView task = port.Task(record.Task);
            // An errand whose task still has a pending journal, or that the port will not abort,
            // stays recorded.
            if (!SameTask(record, task) || task == null || task.PendingJournal || !port.Abort(record.Task))
            {
                return false;
            }

            return ClearSaved(record, port);
        }
    }
}
