/*
 * Parses spoken brewing commands, drives a brewing job one tick at a time against a world
 * interface, checks and persists order checkpoints, and supplies bilingual status texts. The
 * executor observes the world, asks the job for the next step, and brackets each native load, tap
 * or pickup between two persisted stage writes: an intent stage before the call and a follow-up
 * stage once the job confirms the receipt. Any outcome it cannot classify holds the executor for
 * good. An order record ties a job checkpoint to its station and to the drops it has received, and
 * its Valid property enforces unit conservation. The codec stores that record with a SHA-256
 * trailer and rejects records bound to another world, NPC or commander.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Fixed phrases are checked first by exact match; only if none matches is the free-form order
    /// pattern tried.
    /// </summary>
    public static class BrewingPhraseParser
    {
        /// <summary>
        /// Requires one of four verbs at the start, with single spaces between parts, and rejects a
        /// verb followed by the word "бы". Amount is 1 to 6 digits and item is up to 96 characters
        /// without line breaks. "brew 5 mead" gives amount "5" and item "mead". In "brew 1234567",
        /// seven digits cannot fill the amount group before a space or the end, so the whole number
        /// becomes the item. The 250 ms timeout bounds matching time.
        /// </summary>
        private static readonly Regex Order = new Regex(@"\A(?:свари|сварить|вари|brew)(?! бы(?: |\z))(?: (?<amount>[0-9]{1,6}))?(?: (?<item>[^\r\n]{1,96}))?\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Replacing ё with е lets both spellings hit the same case labels. This throws on null, so
        /// TryParse tests for null first.
        /// </summary>
        public static string Normalize(string value) => value.Trim().ToLowerInvariant().Replace('ё','е');
        public static bool TryParse(string text, out BrewingCommand command, out string error)
        {
            command = default; error = "";
            // Null or overlong input returns false with an empty error, meaning the text is not a
            // brewing phrase at all.
            if (text == null || text.Length > 160) return false;
            // Trailing punctuation is stripped only after normalizing, so "Brew status?" becomes
            // "brew status". A space left before the punctuation stays and defeats the exact
            // match.
            string normalized = Normalize(text).TrimEnd('.','!','?');
            switch(normalized)
            {
                // Every fixed phrase yields an empty item and amount 0. Status, resume, pause,
                // grant and revoke carry no parameters.
                case "как варка": case "статус варки": case "brew status": case "brewing status": case "how is brewing": case "how is the brewing": command = new BrewingCommand(BrewingCommandKind.Status,"",0); return true;
                case "продолжи варку": case "resume brewing": case "continue brewing": command = new BrewingCommand(BrewingCommandKind.Resume,"",0); return true;
                case "stop brewing": case "останови варку": case "прекрати варку": case "stop the brewing": case "pause brewing": command = new BrewingCommand(BrewingCommandKind.Pause,"",0); return true;
                case "разрешаю варку": case "allow brewing mead": case "allow brewing": case "разрешаю варить мед": case "i allow brewing": case "i allow brewing mead": command = new BrewingCommand(BrewingCommandKind.Grant,"",0); return true;
                case "запрещаю варку": case "forbid brewing": case "i forbid brewing": case "запрещаю варить мед": case "forbid brewing mead": case "i forbid brewing mead": command = new BrewingCommand(BrewingCommandKind.Revoke,"",0); return true;
            }
            Match match = Order.Match(normalized);
            if (!match.Success) return false;
            int amount = 0;
            // NumberStyles.None admits digits only. An amount outside 1..1000 returns true with an
            // error and a default command: the phrase is recognised as brewing but rejected, so
            // callers must read error before command. "brew 0 mead" and "brew 1001" both land
            // here.
            if (match.Groups["amount"].Success && (!int.TryParse(match.Groups["amount"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > 1000))
            {
                error = "brew amount must be 1..1000"; return true;
            }
            // Amount stays 0 when no number was spoken, and item is empty for a bare verb.
            command = new BrewingCommand(BrewingCommandKind.Order, match.Groups["item"].Value, amount);
            return true;
        }
    }

    /// <summary>
    /// Each Tick performs at most one native action. Once Failed is set, nothing in this class
    /// clears it.
    /// </summary>
    public sealed class BrewingExecutor
    {
        public BrewingJob Job { get; }
        public BrewingStep LastStep { get; private set; }
        public bool Failed { get; private set; }
        public BrewingExecutor(BrewingJob job) { Job = job ?? throw new ArgumentNullException(nameof(job)); }
        /// <summary>
        /// A null world throws before the try block, so it is not turned into a hold the way other
        /// exceptions are.
        /// </summary>
        public void Tick(IBrewingExecutionWorld world, float dt)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (Failed) return;
            // Any exception from Observe, the job or a native call becomes a hold whose message
            // carries only the exception type name.
            try
            {
                BrewingObservation observation = world.Observe();
                LastStep = Job.Next(observation, dt);
                switch (LastStep.Action)
                {
                    case BrewingAction.Load:
                        // The intent stage is written before the native call. If that write fails,
                        // the method returns without touching the station, so no action is ever
                        // taken that the record does not show.
                        if (!world.SaveStage("load")) { Fail(world, "load intent could not be persisted"); return; }
                        BrewingLoadReceipt load = world.LoadNative();
                        // A confirmed load moves the record to "ferment". A clean refusal (receipt
                        // saved, not accepted, input count unchanged, barrel empty before and
                        // after) clears the stage because nothing moved. Anything else, such as an
                        // input debit with an empty barrel, is held as ambiguous.
                        if (Job.ConfirmLoad(load)) { if (!world.SaveStage("ferment")) Fail(world, "confirmed load checkpoint could not be persisted"); }
                        else if (load.Saved && !load.Accepted && load.BeforeInput == load.AfterInput && load.BeforeContent == 0 && load.AfterContent == 0) { if (!world.ClearStage()) Fail(world, "refused load checkpoint could not be persisted"); }
                        else Fail(world, "ambiguous native base debit retained");
                        break;
                    case BrewingAction.Tap:
                        if (!world.SaveStage("tap")) { Fail(world, "tap intent could not be persisted"); return; }
                        // The tap receives the same observation the job just planned from.
                        // Unconfirmed but accepted, or with barrel content changed, is ambiguous.
                        // An untouched barrel goes back to "ferment" so the tap can be retried.
                        BrewingTapReceipt tap = world.TapNative(observation);
                        if (Job.ConfirmTap(tap)) { if (!world.SaveStage("collect")) Fail(world, "confirmed tap checkpoint could not be persisted"); }
                        else if (tap.Accepted || tap.BeforeContent != tap.AfterContent) Fail(world, "ambiguous native tap retained");
                        else if (!world.SaveStage("ferment")) Fail(world, "refused tap checkpoint could not be persisted");
                        break;
                    case BrewingAction.Collect:
                        if (!world.SaveStage("pickup")) { Fail(world, "pickup intent could not be persisted"); return; }
                        // A confirmed pickup with units still pending stays in "collect" for
                        // further bottles. When nothing is pending the stage is cleared. An
                        // unsaved receipt, an acceptance, a changed output count or a debited
                        // source without confirmation is held. A plain refusal returns to
                        // "collect".
                        BrewingPickupReceipt pickup = world.PickupNative();
                        if (Job.ConfirmPickup(pickup)) { if (Job.Pending) { if (!world.SaveStage("collect")) Fail(world, "confirmed pickup checkpoint could not be persisted"); } else if (!world.ClearStage()) Fail(world, "completed batch checkpoint could not be persisted"); }
                        else if (!pickup.Saved || pickup.Accepted || pickup.BeforeOutput != pickup.AfterOutput || pickup.SourceDebited) Fail(world, "ambiguous native pickup retained");
                        else if (!world.SaveStage("collect")) Fail(world, "refused pickup checkpoint could not be persisted");
                        break;
                }
                // Checked after every tick, including ticks with no action. A job that blocked
                // while units remain pending is held with its reason; a blocked job with nothing
                // pending is not failed here.
                if (Job.Phase == BrewingPhase.Blocked && Job.Pending) Fail(world, "native batch remains pending: " + Job.Reason);
            }
            catch (Exception error) { Fail(world, "native brewing stopped: " + error.GetType().Name); }
        }
        /// <summary>
        /// Failed is set before Hold is called, so even if Hold throws, later ticks return at once.
        /// </summary>
        private void Fail(IBrewingExecutionWorld world, string why) { Failed = true; world.Hold(why); }
    }

    /// <summary>
    /// One recipe: input and output item ids, the input hash that a fermenting barrel must report,
    /// bottles per batch, and native fermentation time in seconds.
    /// </summary>
    public sealed class BrewingSpec
    {
        public string Input = "", Output = "";
        public int InputHash, Yield;
        public double Seconds;
        /// <summary>
        /// Both ids must pass BrewingRules.Id and differ. The hash must be nonzero, the yield
        /// 1..64, and the seconds finite within (0, 21600].
        /// </summary>
        public bool Valid => BrewingRules.Id(Input) && BrewingRules.Id(Output) && Input != Output && InputHash != 0 && Yield > 0 && Yield <= BrewingRules.MaximumYield && BrewingRules.Finite(Seconds) && Seconds > 0 && Seconds <= BrewingRules.MaximumSeconds;
    }

    public static class BrewingRules
    {
        /// <summary>
        /// MaximumYield also caps the number of drop receipts, in both the record and the codec.
        /// </summary>
        public const int MaximumAmount = 1000, MaximumYield = 64, MaximumRetries = 3;
        /// <summary>
        /// MaximumSeconds is six hours. The approach, shelter and collection allowances are added
        /// per batch in RequiredSeconds.
        /// </summary>
        public const double MaximumSeconds = 21600, ApproachSeconds = 90, ShelterSeconds = 90, SpawnSeconds = 30, CollectionSeconds = 90, InvalidSeconds = 30;
        public const float MinimumCover = 0.7f, InteractionMeters = 2.5f;
        public const double GoneGraceSeconds = 10;
        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Accepts 1 to 96 ASCII letters, digits or underscores. Any other character, including
        /// non-ASCII letters, fails.
        /// </summary>
        public static bool Id(string value) { if (string.IsNullOrEmpty(value) || value.Length > 96) return false; foreach (char c in value) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false; return true; }
        /// <summary>
        /// Ceiling division of units by yield, or 0 for out-of-range input. For 10 units at yield
        /// 4: 1 + 9/4 = 3 batches.
        /// </summary>
        public static int Batches(int units, int yield) => units < 1 || units > MaximumAmount || yield < 1 || yield > MaximumYield ? 0 : 1 + (units - 1) / yield;
        /// <summary>
        /// Each batch gets its fermentation time plus 270 s of allowances, and 60 s is added once.
        /// 10 units at yield 4 with 1800 s gives 3 × 2070 + 60 = 6270. A result of 0 marks invalid
        /// input.
        /// </summary>
        public static double RequiredSeconds(int units,int yield,double seconds){int batches=Batches(units,yield);return batches==0||!Finite(seconds)||seconds<=0||seconds>MaximumSeconds?0:batches*(seconds+ApproachSeconds+ShelterSeconds+CollectionSeconds)+60;}
        /// <summary>
        /// NaN cover fails the range test, so a roof alone is not enough.
        /// </summary>
        public static bool Covered(bool roof,float cover) => roof && Finite(cover) && cover >= MinimumCover && cover <= 1;
        /// <summary>
        /// Elapsed time must strictly exceed the required seconds. A start 1800 s before now with
        /// seconds 1800 is not yet ready. A clock behind the start, or ticks beyond
        /// DateTime.MaxValue, also give false.
        /// </summary>
        public static bool Ready(long startTicks,long nowTicks,double seconds) => startTicks > 0 && startTicks <= DateTime.MaxValue.Ticks && nowTicks >= startTicks && nowTicks <= DateTime.MaxValue.Ticks && Finite(seconds) && seconds > 0 && (nowTicks-startTicks)/(double)TimeSpan.TicksPerSecond > seconds;
    }

    /// <summary>
    /// What Job.Next decided for this tick: the native action to attempt and the reason reported
    /// with it.
    /// </summary>
    public readonly struct BrewingStep
    {
        public readonly BrewingAction Action;
        public readonly BrewingReason Reason;
        public BrewingStep(BrewingAction action, BrewingReason reason) { Action = action; Reason = reason; }
    }

    /// <summary>
    /// Snapshot taken by world.Observe and handed to Job.Next and TapNative. Distance starts as
    /// NaN, and NaN compares false with every number, so a distance never filled in cannot pass a
    /// range comparison.
    /// </summary>
    public sealed class BrewingObservation
    {
        public bool Valid, Owner, Permission, CanMutate, Safe, Roof, RouteReady, Capacity, PickupDeferred;
        public float Cover, Distance = float.NaN;
        public int Content, Bases, WitnessUnits;
        public long StartTicks, NowTicks;
    }
    /// <summary>
    /// The before and after counts let the executor tell a clean refusal from a partial or
    /// unexplained debit.
    /// </summary>
    public sealed class BrewingLoadReceipt
    {
        public bool Accepted, Saved;
        public int BeforeInput, AfterInput, BeforeContent, AfterContent;
        public long StartTicks;
    }
    /// <summary>
    /// Barrel content before and after the tap; any change without confirmation is treated as
    /// ambiguous.
    /// </summary>
    public sealed class BrewingTapReceipt
    {
        public bool Accepted, ReadyBefore;
        public int BeforeContent, AfterContent;
    }
    /// <summary>
    /// SourceDebited and the output counts reveal a pickup that moved items without being
    /// confirmed.
    /// </summary>
    public sealed class BrewingPickupReceipt
    {
        public bool Accepted, Saved, Witnessed, SourceDebited;
        public int Units, BeforeOutput, AfterOutput;
    }

    /// <summary>
    /// A received drop, keyed by user and object id. The pair must be unique within a record, and
    /// Units lies within one batch yield.
    /// </summary>
    public sealed class BrewingDropIdentity
    {
        public long User; public uint Id; public int Units;
    }
    /// <summary>
    /// Persisted state of one brewing order: who gave it, which station and NPC it binds, the job
    /// checkpoint and the drops credited from the current batch.
    /// </summary>
    public sealed class BrewingOrderRecord
    {
        /// <summary>
        /// Valid admits seven Stage values. The executor writes load, ferment, tap, collect and
        /// pickup, or clears the stage.
        /// </summary>
        public string Id = "", Npc = "", Stage = "idle", SupplyTask = "";
        public long World, Commander, StationUser;
        public uint StationId;
        public float StationX, StationY, StationZ;
        public bool Spoken, Paused;
        public BrewingCheckpoint Job = new BrewingCheckpoint();
        public List<BrewingDropIdentity> Drops = new List<BrewingDropIdentity>();
        public int BornUnits, SupplyBefore, SupplyUnits;
        public bool Valid
        {
            get
            {
                // Id, and SupplyTask when it is nonempty, must be 32-hex-digit "N" GUIDs. The
                // identity numbers must be nonzero, BornUnits must not exceed one batch yield, and
                // there may be at most 64 drops.
                if (!Guid.TryParseExact(Id, "N", out _) || Npc.Length < 1 || Npc.Length > 96 || World == 0 || Commander == 0 || StationUser == 0 || StationId == 0 || Job == null || !Job.Valid || Drops == null || Drops.Count > 64 || BornUnits < 0 || BornUnits > Job.Spec.Yield || SupplyBefore < 0 || SupplyBefore > 1000000 || SupplyUnits < 0 || SupplyUnits > 1000 || (SupplyTask.Length > 0 && !Guid.TryParseExact(SupplyTask, "N", out _))) return false;
                if (!Coord(StationX) || !Coord(StationY) || !Coord(StationZ)) return false;
                if (Stage != "idle" && Stage != "load" && Stage != "ferment" && Stage != "tap" && Stage != "collect" && Stage != "pickup" && Stage != "complete") return false;
                // Each drop must be non-null with nonzero ids and 1..yield units. Its user:id pair
                // must be unique, and the sum of drops may not exceed BornUnits.
                if (Drops.Any(d => d == null || d.User == 0 || d.Id == 0 || d.Units < 1 || d.Units > Job.Spec.Yield) || Drops.Select(d => d.User + ":" + d.Id).Distinct(StringComparer.Ordinal).Count() != Drops.Count || Drops.Sum(d => d.Units) > BornUnits) return false;
                // With no batch loaded beyond those completed there must be no drops. Otherwise
                // drops plus BatchReceived must equal BornUnits: with yield 4, BornUnits 4, one
                // drop of 3 and BatchReceived 1, the record is valid.
                return Job.Loaded <= Job.CompletedBatches ? Drops.Count == 0 : (Drops.Sum(d => d.Units) + Job.BatchReceived) == BornUnits;
            }
        }
        /// <summary>
        /// Coordinates must be finite and within ±100000 on each axis.
        /// </summary>
        private static bool Coord(float value) => BrewingRules.Finite(value) && Math.Abs(value) <= 100000;
    }
    public static class BrewingRecoveryRules
    {
        /// <summary>
        /// Only idle, ferment, collect and complete can be stable. The intent stages load, tap and
        /// pickup mark a native call whose outcome was never recorded, so they, a blocked job and
        /// an invalid record all return false.
        /// </summary>
        public static bool Stable(BrewingOrderRecord record)
        {
            if (record == null || !record.Valid || record.Job.Phase == BrewingPhase.Blocked) return false;
            switch (record.Stage)
            {
                // Idle needs the Load phase with no batch outstanding. Ferment needs nothing born
                // yet. Collect needs the whole batch yield born.
                case "idle": return record.Job.Phase == BrewingPhase.Load && record.Job.Loaded == record.Job.CompletedBatches;
                case "ferment": return record.Job.Phase == BrewingPhase.Ferment && record.BornUnits == 0 && record.Drops.Count == 0;
                case "collect": return record.Job.Phase == BrewingPhase.Collect && record.BornUnits == record.Job.Spec.Yield;
                case "complete": return record.Job.Phase == BrewingPhase.Done;
                default: return false;
            }
        }
        /// <summary>
        /// Compares the live station with a stable record. While fermenting, the barrel must hold
        /// the input hash, and its start must be positive, no earlier than the recorded load and no
        /// later than now. In every other stable stage the barrel must be empty.
        /// </summary>
        public static bool StationMatches(BrewingOrderRecord record, int content, long start, long now)
        {
            if (!Stable(record)) return false;
            return record.Job.Phase == BrewingPhase.Ferment ? content == record.Job.Spec.InputHash && start >= record.Job.LoadedStartTicks && start <= now && start > 0 : content == 0;
        }
    }
    public static class BrewingOrderCodec
    {
        public const string Key = "lc_brew_order_v1";
        public const int MaximumBytes = 32768;
        /// <summary>
        /// The leading marker and version 1 are checked on load. The encoding emits no byte order
        /// mark and throws on invalid bytes, and that exception derives from ArgumentException,
        /// which TryLoad catches.
        /// </summary>
        private const int Magic = 0x314F5242; private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static byte[] Digest(byte[] bytes) { using (var s = SHA256.Create()) return s.ComputeHash(bytes); }
        /// <summary>
        /// Writes an int32 byte count followed by the bytes. The limit is in UTF-8 bytes, so a
        /// 96-character NPC name may need up to 384.
        /// </summary>
        private static void String(BinaryWriter w, string v, int max) { byte[] b = Utf8.GetBytes(v); if (b.Length > max) throw new InvalidDataException("Brewing field exceeds limit"); w.Write(b.Length); w.Write(b); }
        /// <summary>
        /// Rejects a negative or oversized length, and a short read at the end of the stream.
        /// </summary>
        private static string String(BinaryReader r, int max) { int n=r.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException("Brewing field exceeds limit"); byte[] b=r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Utf8.GetString(b); }
        /// <summary>
        /// Refuses invalid records before writing. The field order here must mirror TryLoad
        /// exactly, because the format has no field tags.
        /// </summary>
        public static byte[] Encode(BrewingOrderRecord record)
        {
            if (record == null || !record.Valid) throw new InvalidDataException("Invalid brewing checkpoint");
            using (var m=new MemoryStream()) using (var w=new BinaryWriter(m, Utf8)) {
                w.Write(Magic); w.Write(1); String(w, record.Id, 32); String(w, record.Npc, 384); w.Write(record.World); w.Write(record.Commander); w.Write(record.StationUser); w.Write(record.StationId); w.Write(record.StationX); w.Write(record.StationY); w.Write(record.StationZ); w.Write(record.Spoken); w.Write(record.Paused); String(w, record.Stage, 16); w.Write(record.BornUnits); String(w, record.SupplyTask, 32); w.Write(record.SupplyBefore); w.Write(record.SupplyUnits); BrewingCheckpoint job=record.Job; BrewingSpec spec=job.Spec;
                String(w, spec.Input, 96); String(w, spec.Output, 96); w.Write(spec.InputHash); w.Write(spec.Yield); w.Write(spec.Seconds); w.Write(job.Requested); w.Write(job.Loaded); w.Write(job.Received); w.Write(job.CompletedBatches); w.Write(job.BatchReceived); w.Write(job.LoadedStartTicks); w.Write((byte)job.Phase); w.Write((byte)job.Reason); w.Write(job.Retries); w.Write(job.ActiveSeconds); w.Write(job.ApproachSeconds); w.Write(job.UncoveredSeconds); w.Write(job.InvalidSeconds); w.Write(job.CollectingSeconds);
                w.Write(record.Drops.Count); foreach (BrewingDropIdentity d in record.Drops) { w.Write(d.User); w.Write(d.Id); w.Write(d.Units); }
                // The 32-byte SHA-256 of the body is appended, and the whole output may not exceed
                // 32768 bytes.
                w.Flush(); byte[] body=m.ToArray(); byte[] hash=Digest(body); byte[] output=new byte[body.Length+hash.Length]; Buffer.BlockCopy(body,0,output,0,body.Length); Buffer.BlockCopy(hash,0,output,body.Length,hash.Length); if (output.Length > MaximumBytes) throw new InvalidDataException("Brewing checkpoint exceeds limit"); return output;
            }
        }
        /// <summary>
        /// Null or empty input returns true with a null record, meaning no saved order; callers
        /// tell this apart from success by the null.
        /// </summary>
        public static bool TryLoad(byte[] bytes, long world, string npc, long commander, out BrewingOrderRecord record, out string error)
        {
            record = null; error = "";
            if (bytes == null || bytes.Length == 0) return true;
            // 40 bytes is the smallest possible input: the 8-byte header plus the 32-byte digest.
            if (bytes.Length < 40 || bytes.Length > MaximumBytes) { error = "invalid brewing checkpoint size"; return false; }
            // Only I/O, argument, overflow and invalid-data exceptions become an error result; any
            // other exception type propagates.
            try
            {
                // The digest covers every byte except the last 32, and any mismatch rejects the
                // whole input before parsing.
                byte[] body=Enumerable.Take(bytes, bytes.Length-32).ToArray(); if (!Digest(body).SequenceEqual(Enumerable.Skip(bytes, body.Length))) throw new InvalidDataException("brewing checkpoint checksum differs");
                using (var stream=new MemoryStream(body, false)) using (var r=new BinaryReader(stream, Utf8)) {
                    if (r.ReadInt32()!=Magic || r.ReadInt32()!=1) throw new InvalidDataException("unsupported brewing checkpoint");
                    var parsed=new BrewingOrderRecord { Id=String(r,32), Npc=String(r,384), World=r.ReadInt64(), Commander=r.ReadInt64(), StationUser=r.ReadInt64(), StationId=r.ReadUInt32(), StationX=r.ReadSingle(), StationY=r.ReadSingle(), StationZ=r.ReadSingle(), Spoken=r.ReadBoolean(), Paused=r.ReadBoolean(), Stage=String(r,16), BornUnits=r.ReadInt32(), SupplyTask=String(r,32), SupplyBefore=r.ReadInt32(), SupplyUnits=r.ReadInt32() };
                    var spec=new BrewingSpec { Input=String(r,96), Output=String(r,96), InputHash=r.ReadInt32(), Yield=r.ReadInt32(), Seconds=r.ReadDouble() };
                    parsed.Job=new BrewingCheckpoint { Spec=spec, Requested=r.ReadInt32(), Loaded=r.ReadInt32(), Received=r.ReadInt32(), CompletedBatches=r.ReadInt32(), BatchReceived=r.ReadInt32(), LoadedStartTicks=r.ReadInt64(), Phase=(BrewingPhase)r.ReadByte(), Reason=(BrewingReason)r.ReadByte(), Retries=r.ReadInt32(), ActiveSeconds=r.ReadDouble(), ApproachSeconds=r.ReadDouble(), UncoveredSeconds=r.ReadDouble(), InvalidSeconds=r.ReadDouble(), CollectingSeconds=r.ReadDouble() };
                    // The drop count is capped at 64 before looping, which matches the limit in
                    // Valid.
                    int count=r.ReadInt32(); if (count < 0 || count > BrewingRules.MaximumYield) throw new InvalidDataException("too many brewing sources");
                    for (int i=0;i<count;i++) parsed.Drops.Add(new BrewingDropIdentity { User=r.ReadInt64(), Id=r.ReadUInt32(), Units=r.ReadInt32() });
                    // Trailing bytes, a record failing Valid, or a record bound to another world,
                    // NPC or commander all reject the load with the same message.
                    if (stream.Position != stream.Length || !parsed.Valid || parsed.World != world || parsed.Npc != npc || parsed.Commander != commander) throw new InvalidDataException("brewing identity or conservation differs");
                    record=parsed; return true;
                }
            }
            catch (Exception error2) when (error2 is IOException || error2 is ArgumentException || error2 is OverflowException || error2 is InvalidDataException) { error=error2.Message; return false; }
        }
    }

    /// <summary>
    /// Key is stored with the "brewing." prefix, while TryGet and the key helpers use the bare
    /// name.
    /// </summary>
    public readonly struct BrewingTextEntry
    {
        public readonly string Key, Ru, En;
        public BrewingTextEntry(string key, string ru, string en) { Key = "brewing." + key; Ru = ru; En = en; }
    }
    public static class BrewingTexts
    {
        /// <summary>
        /// Each entry carries Russian and English text, and {0}-style placeholders are filled with
        /// composite formatting.
        /// </summary>
        private static readonly BrewingTextEntry[] entries =
{
new BrewingTextEntry("off","Варка выключена в настройках. Настоящие предметы и незавершённая партия сохранены.","Brewing is disabled in settings. Real items and any unfinished batch are retained."),
new BrewingTextEntry("authority","Поручение варки принимает только живой местный командир рядом с NPC; исполнитель и имущество должны быть готовы.","Only the living local commander near the NPC may order brewing; the executor and inventory must be ready."),
new BrewingTextEntry("right","Варка не разрешена. Скажи «разрешаю варку»; доступ к сундукам задаётся отдельно.","Brewing has no permission. Say 'allow brewing'; chest access is granted separately."),
new BrewingTextEntry("busy","Другое поручение ещё занято. Сначала останови его или дождись окончания; незавершённую варку я не заменяю.","Another order is still active. Stop it or wait for completion; an unfinished brew is not replaced."),
new BrewingTextEntry("ambiguous","Не смог однозначно выбрать настоящую медовуху или основу. Назови точный предмет; у общей команды «свари мёд» должна быть ровно одна доступная основа.","I cannot select a unique real mead or base. Name the exact item; generic 'brew mead' needs exactly one available base."),
new BrewingTextEntry("refused","Варка не принята: {0}","Brewing was refused: {0}"),
new BrewingTextEntry("accepted","Принята варка {0} {1}: {2} целых партий, штатное время каждой — {3} с. Готовых бутылок пока нет.","Accepted brewing {0} {1}: {2} whole batches, each taking the native {3} seconds. No finished bottles yet."),
new BrewingTextEntry("unresolved","Есть непроверенная операция варки. Действия закрыты, исходные записи и настоящее имущество удержаны; завершение не заявляю.","A brewing operation is unverified. Actions are closed, the original records and real property are retained; completion is not claimed."),
new BrewingTextEntry("resumed","Продолжаю ту же подтверждённую партию. Время бочки проверю заново; повторной загрузки и выдуманного выхода не будет.","Resuming the same confirmed batch. The barrel clock is checked again; no duplicate loading or invented output."),
new BrewingTextEntry("paused","Варка остановлена. Уже загруженная основа остаётся в своей бочке; подтверждённый выход остаётся в моём рюкзаке.","Brewing is paused. A loaded base stays in its own barrel; confirmed output stays in my pack."),
new BrewingTextEntry("base","Не хватает настоящей основы {0}. Нужны предметы в моём рюкзаке либо отдельное разрешение брать их из доступного сундука.","Missing the real base {0}. It must be in my pack, or separately permitted in an accessible chest."),
new BrewingTextEntry("supplyfailed","Взятие основы остановилось: {0}. Другие сундуки и чужие предметы не трогаю.","Fetching the base stopped: {0}. Other chests and other people's items remain untouched."),
new BrewingTextEntry("complete","Подтверждено получение {0} настоящих {1} в мой рюкзак. Еда и зелья дальше используются по своим действующим правилам.","Confirmed {0} real {1} received into my pack. Food and potions then follow their existing rules."),
new BrewingTextEntry("status","Варка: получено {0} из {1}; этап: {2}; сейчас: {3}","Brewing: received {0} of {1}; stage: {2}; now: {3}"),
new BrewingTextEntry("phase.load","загрузка основы в бочку","loading the base into the barrel"),
new BrewingTextEntry("phase.ferment","брожение в бочке","fermenting in the barrel"),
new BrewingTextEntry("phase.collect","сбор готовых бутылок","collecting the finished bottles"),
new BrewingTextEntry("phase.done","готово","done"),new BrewingTextEntry("phase.blocked","остановлено","stopped"),
new BrewingTextEntry("why.none","всё идёт штатно","all is on track"),
new BrewingTextEntry("why.permission","варка не разрешена","brewing is not allowed"),
new BrewingTextEntry("why.busy","я занят, рядом небезопасно или бочка в работе","I am busy, it is unsafe here or the barrel is in use"),
new BrewingTextEntry("why.unverified","состояние партии не подтверждено","the batch state is not confirmed"),
new BrewingTextEntry("why.base","не хватает основы","the base is missing"),
new BrewingTextEntry("why.roof","над бочкой нужна крыша","the barrel needs a roof above it"),
new BrewingTextEntry("why.space","в рюкзаке нет места для бутылок","there is no room in my pack for the bottles"),
new BrewingTextEntry("why.walk","иду к бочке","heading to the barrel"),
new BrewingTextEntry("why.noway","не могу добраться до бочки","I cannot get to the barrel"),
new BrewingTextEntry("why.wait","бочка бродит или выдаёт бутылки, жду","the barrel is fermenting or producing bottles, so I wait"),
new BrewingTextEntry("why.limit","исчерпан лимит попыток или времени","the retry or time limit is used up"),
new BrewingTextEntry("softpaused","Варка приостановлена: {0}. Загруженная партия остаётся в бочке и бродит сама. Когда будешь у бочки, скажи «продолжи варку».","Brewing is paused: {0}. The loaded batch stays in the barrel and ferments on its own. When you are at the barrel, say 'resume brewing'."),
new BrewingTextEntry("away","Бочка сейчас вне загруженной зоны: она бродит сама, ждать у неё не нужно. Вернусь к ней, когда мы окажемся рядом.","The barrel is outside the loaded area: it ferments on its own and I do not wait beside it. I will go back to it once we are near."),
new BrewingTextEntry("taken","Партию из бочки забрал кто-то другой; в мой рюкзак она не попала и не засчитана. Поручение закрыто, ничего не возвращаю и не выдумываю.","Somebody else took the batch out of the barrel; it never reached my pack and is not credited. The order is closed; nothing is refunded or invented."),
new BrewingTextEntry("gone","Бочки больше нет в мире. Поручение закрыто, ничего не засчитано и не выдумано.","The barrel no longer exists in the world. The order is closed; nothing is credited or invented."),
new BrewingTextEntry("none","Сохранённого поручения варки нет.","There is no saved brewing order."),
new BrewingTextEntry("amount","Назови от 1 до 1000 единиц готового продукта. Бочка выдаёт только целые настоящие партии.","Request 1 to 1000 units of the finished product. The barrel produces whole real batches only."),
new BrewingTextEntry("granted","Разрешение на варку сохранено. Глобальная настройка варки и права брать предметы из сундуков проверяются отдельно.","Brewing permission is saved. The global setting and chest Take permissions are checked separately."),
new BrewingTextEntry("revoked","Разрешение на варку отозвано. Уже загруженная партия и её сохранённые квитанции удержаны.","Brewing permission is withdrawn. Any loaded batch and its saved receipts are retained.")
};
        public static IReadOnlyList<BrewingTextEntry> All => entries;
        public static IReadOnlyList<BrewingTextEntry> Entries => entries;
        /// <summary>
        /// Linear search. A missing key yields the default struct, whose Key is null, so the method
        /// returns false.
        /// </summary>
        public static bool TryGet(string key, out BrewingTextEntry entry) { entry = entries.FirstOrDefault(e => e.Key == "brewing."+key); return !string.IsNullOrEmpty(entry.Key); }
        /// <summary>
        /// Any phase other than the four named ones maps to phase.blocked.
        /// </summary>
        public static string PhaseKey(BrewingPhase phase) => phase == BrewingPhase.Load ? "phase.load" : phase == BrewingPhase.Ferment ? "phase.ferment" : phase == BrewingPhase.Collect ? "phase.collect" : phase == BrewingPhase.Done ? "phase.done" : "phase.blocked";
        /// <summary>
        /// Several reasons share one text. Any reason not listed falls through to why.unverified.
        /// </summary>
        public static string ReasonKey(BrewingReason reason)
        {
            switch(reason)
            {
                case BrewingReason.None: case BrewingReason.Finished: return "why.none";
                case BrewingReason.PermissionOff: return "why.permission";
                case BrewingReason.Busy: case BrewingReason.Unsafe: case BrewingReason.StationBusy: return "why.busy";
                case BrewingReason.MissingBase: return "why.base";
                case BrewingReason.MissingRoof: case BrewingReason.Exposed: return "why.roof";
                case BrewingReason.Capacity: return "why.space";
                case BrewingReason.Approach: return "why.walk";
                case BrewingReason.NoPath: return "why.noway";
                case BrewingReason.Fermenting: case BrewingReason.SpawnPending: return "why.wait";
                case BrewingReason.Retries: case BrewingReason.TimeBudget: return "why.limit";
                default: return "why.unverified";
            }
        }
    }
}
