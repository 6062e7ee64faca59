/*
 * Serializes and checks a station-processing transaction record, which wraps a smelt record with
 * phases, transfer bookkeeping, receipts and dropped outputs. Encode validates the record, writes
 * a fixed field order and appends a SHA-256 digest of everything before it. Decode reverses that
 * order and rejects any bad size, digest, header, count or trailing byte. It upgrades schema 1
 * payloads and then runs the same Valid check as Encode, so a record that decodes can always be
 * encoded again. StationProcessingGate holds one armed expectation that the next matching Take
 * call consumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class StationProcessingCodec
    {
        public const string Key = "lc_station_processing_v1";
        /// <summary>
        /// MaximumBytes caps both the encoded output and the accepted input. The same bound on both
        /// sides means anything Encode produces fits the limit Decode enforces.
        /// </summary>
        public const int Schema = 2, MaximumBytes = 851968;
        /// <summary>
        /// Header value written first and compared first on decode, before any length or count is
        /// trusted.
        /// </summary>
        const int Magic = 0x53545031;
        /// <summary>
        /// Layout: magic, schema, length-prefixed smelt blob, scalar fields, receipt count and
        /// receipts, pending pickup, output count and outputs, then a 32-byte SHA-256 of all
        /// preceding bytes.
        /// </summary>
        public static byte[] Encode(StationProcessingRecord state)
        {
            // Validating before writing keeps invalid records out of storage; Decode runs the same
            // check, so the two stay symmetric.
            if (!StationProcessingRules.Valid(state)) throw new InvalidDataException("Station processing state invalid");
            using var memory = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable when the writer is disposed. The digest is
            // taken from the stream's current contents in the middle of the writer block.
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(Schema);
                // The nested smelt encoding is length-prefixed so Decode can bound-check it and
                // hand exactly those bytes to SmeltRecordCodec.Decode.
                var smelt = SmeltRecordCodec.Encode(state.Smelt);
                writer.Write(smelt.Length);
                writer.Write(smelt);
                writer.Write((byte)state.Phase);
                writer.Write((byte)state.ResumePhase);
                writer.Write(state.Deliver);
                writer.Write(state.Wind);
                writer.Write(state.Campaign);
                writer.Write(state.UnverifiedPickup);
                writer.Write(state.UnverifiedLoad);
                writer.Write(state.Delivered);
                writer.Write(state.ActiveSeconds); writer.Write(state.WaitSeconds);
                // Strings go through BinaryWriter's 7-bit length prefix followed by UTF-8 bytes,
                // which is the format ReadText parses.
                writer.Write(state.Transfer); writer.Write(state.Chest); writer.Write(state.TransferItem);
                writer.Write(state.TransferTake); writer.Write(state.TransferUnits); writer.Write(state.NpcBefore); writer.Write(state.ChestBefore);
                writer.Write(state.Receipts.Count);
                foreach (var receipt in state.Receipts) { writer.Write(receipt.Operation); writer.Write((byte)receipt.Kind); writer.Write(receipt.Item); writer.Write(receipt.Other); writer.Write(receipt.Units); writer.Write(receipt.Source); }
                writer.Write(state.PendingPickup); writer.Write(state.PendingPickupUnits); writer.Write(state.PickupBefore);
                writer.Write(state.Outputs.Count);
                foreach (var output in state.Outputs) { writer.Write(output.Key); writer.Write(output.Units); writer.Write(output.SpawnSeconds); writer.Write(output.Picked); writer.Write(output.Gone); }
                // Flushing before ToArray ensures every field is in the stream, so the hash covers
                // the whole body.
                writer.Flush();
                var body = memory.ToArray();
                using var digest = SHA256.Create();
                // The 32-byte digest is written after the body it covers; Decode strips exactly
                // these last 32 bytes.
                writer.Write(digest.ComputeHash(body));
                writer.Flush();
                var bytes = memory.ToArray();
                // The size is only known after writing, so an oversized record throws here instead
                // of being returned.
                if (bytes.Length > MaximumBytes) throw new InvalidDataException("Station processing size");
                return bytes;
            }
        }
        /// <summary>
        /// world and npc are passed through unchanged to SmeltRecordCodec.Decode for the nested
        /// record.
        /// </summary>
        public static StationProcessingRecord Decode(byte[] bytes, long world, string npc)
        {
            // Inputs shorter than 48 bytes are rejected before the digest offset is computed.
            if (bytes == null || bytes.Length < 48 || bytes.Length > MaximumBytes) throw new InvalidDataException("Station processing size");
            // body is the offset where the trailing digest starts. For example, a 200-byte input
            // hashes bytes 0 through 167 and compares them with bytes 168 through 199.
            int body = bytes.Length - 32;
            using (var digest = SHA256.Create())
            {
                var expected = digest.ComputeHash(bytes, 0, body);
                // Any single differing digest byte rejects the whole payload before a field is
                // parsed.
                for (int i = 0; i < expected.Length; i++) if (bytes[body + i] != expected[i]) throw new InvalidDataException("Station processing checksum");
            }
            // The stream spans only the body, so the reader can never read into the digest. It
            // also makes the Position == Length check at the end mean there are no unread body
            // bytes.
            using var memory = new MemoryStream(bytes, 0, body, false);
            using var reader = new BinaryReader(memory, Encoding.UTF8);
            if (reader.ReadInt32() != Magic) throw new InvalidDataException("Station processing schema");
            // Both the current schema 2 and the older schema 1 are accepted. Later reads branch on
            // version.
            int version=reader.ReadInt32(); if (version != Schema && version != 1) throw new InvalidDataException("Station processing schema");
            int smeltBytes = reader.ReadInt32();
            // The smelt blob must be 40 to 786432 bytes and must fit in what is left of the body.
            // This stops a forged length from reading past the body.
            if (smeltBytes < 40 || smeltBytes > 768*1024 || smeltBytes > memory.Length - memory.Position) throw new InvalidDataException("Station processing WAL size");
            // The object initializer reads in source order, which matches the write order in
            // Encode field by field.
            var state = new StationProcessingRecord
            {
                Smelt = SmeltRecordCodec.Decode(reader.ReadBytes(smeltBytes), world, npc), Phase = (StationProcessingPhase)reader.ReadByte(), ResumePhase = (StationProcessingPhase)reader.ReadByte(),
                Deliver = reader.ReadBoolean(), Wind = reader.ReadBoolean(), Campaign = reader.ReadBoolean(), UnverifiedPickup = reader.ReadBoolean(), UnverifiedLoad = reader.ReadBoolean(), Delivered = reader.ReadInt32(),
                ActiveSeconds = reader.ReadDouble(), WaitSeconds = reader.ReadDouble(), Transfer = ReadText(reader), Chest = ReadText(reader), TransferItem = ReadText(reader),
                TransferTake = reader.ReadBoolean(), TransferUnits = reader.ReadInt32(), NpcBefore = reader.ReadInt32(), ChestBefore = reader.ReadInt32()
            };
            int receipts = reader.ReadInt32();
            // The 128 cap matches MaximumReceipts and is checked before looping, so a huge count
            // cannot drive allocation.
            if (receipts < 0 || receipts > 128) throw new InvalidDataException("Station processing receipt count");
            // Schema 1 receipts have no Source string, so it defaults to empty.
            for (int i=0;i<receipts;i++) state.Receipts.Add(new StationProcessingReceipt{Operation=ReadText(reader),Kind=(StationProcessingReceiptKind)reader.ReadByte(),Item=ReadText(reader),Other=ReadText(reader), Units=reader.ReadInt32(), Source=version>=2?ReadText(reader):""});
            if (version >= 2)
            {
                // Only schema 2 carries the pending pickup and output list. For schema 1 these
                // keep their empty defaults unless the branches below fill them.
                state.PendingPickup=ReadText(reader); state.PendingPickupUnits=reader.ReadInt32(); state.PickupBefore=reader.ReadInt32();
                // The 48 cap matches MaximumOutputs.
                int outputs=reader.ReadInt32(); if (outputs<0 || outputs>48) throw new InvalidDataException("Station processing output count");
                for(int i=0;i<outputs;i++) state.Outputs.Add(new StationProcessingOutput{Key=ReadText(reader),Units=reader.ReadInt32(),SpawnSeconds=reader.ReadDouble(),Picked=reader.ReadBoolean(),Gone=reader.ReadBoolean()});
            }
            else if (state.Terminal)
            {
                // For a finished schema 1 record, each Pickup receipt gets a synthetic output key
                // "1:1", "1:2" and so on. The output is marked picked with the receipt's units,
                // and the receipt's Source is set to that key. This satisfies the rule in Valid
                // that a sourced pickup receipt must match a picked output with equal key and
                // units, and "1:n" passes WorldKey because both parts are nonzero.
                int n=0;
                foreach(var r in state.Receipts) if(r.Kind==StationProcessingReceiptKind.Pickup) { r.Source="1:"+(++n).ToString(CultureInfo.InvariantCulture); state.Outputs.Add(new StationProcessingOutput{Key=r.Source,Units=r.Units,Picked=true}); }
            }
            else if(state.Smelt.Loaded>0 || state.Smelt.Received>0)
            {
                // Outputs already physically dropped by a v1 binary cannot be traversed by key, so conservatively hold every positive v1 item claim.
                state.UnverifiedLoad=state.Smelt.Loaded>0; state.UnverifiedPickup=state.Smelt.Received>0;
                // A schema 1 record that was still running is parked. Its phase moves to
                // ResumePhase and both it and the smelt record become Suspended, which together
                // with the unverified flags makes Held and Blocks true.
                if(state.Active) {state.ResumePhase=state.Phase;state.Phase=StationProcessingPhase.Suspended;state.Smelt.Phase=SmeltPhase.Suspended;}
            }
            // Trailing unread body bytes and any record that Valid rejects both fail here, so
            // partly upgraded schema 1 data cannot be returned.
            if (memory.Position != memory.Length || !StationProcessingRules.Valid(state)) throw new InvalidDataException("Station processing fields/trailing data");
            return state;
        }
        /// <summary>
        /// Parses BinaryWriter's 7-bit length prefix. Each byte adds 7 low bits and a set high bit
        /// means another byte follows. For example, 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300.
        /// </summary>
        private static string ReadText(BinaryReader reader)
        {
            int length = 0, shift = 0;
            for (int i = 0; i < 5; i++)
            {
                byte b = reader.ReadByte();
                // The fifth byte starts at bit 28, so values above 0x07 would overflow or make the
                // int length negative.
                if (i == 4 && b > 0x07) throw new InvalidDataException("Station processing string length");
                length |= (b & 0x7f) << shift;
                if ((b & 0x80) == 0)
                {
                    // Lengths are capped at 512 bytes before reading, whatever the remaining
                    // stream size.
                    if (length > 512) throw new InvalidDataException("Station processing string bound");
                    var bytes = reader.ReadBytes(length);
                    if (bytes.Length != length) throw new EndOfStreamException();
                    // throwOnInvalidBytes is true, so malformed UTF-8 throws instead of being
                    // replaced silently.
                    return new UTF8Encoding(false, true).GetString(bytes);
                }
                shift += 7;
            }
            // Reaching here means five bytes all had the continuation bit set.
            throw new InvalidDataException("Station processing string length");
        }
    }

    /// <summary>
    /// One ledger entry. Valid requires Operation to be a 32-hex-digit GUID and allows each
    /// Operation and Kind pair only once.
    /// </summary>
    public sealed class StationProcessingReceipt { public string Operation = "", Item = "", Other = "", Source = ""; public StationProcessingReceiptKind Kind; public int Units; }
    /// <summary>
    /// One dropped product stack, identified by a "uid:index" key. Picked and Gone cannot both be
    /// true.
    /// </summary>
    public sealed class StationProcessingOutput { public string Key=""; public int Units; public double SpawnSeconds; public bool Picked, Gone; }
    /// <summary>
    /// Mutable transaction state. The lists are readonly fields, so Decode fills them in place.
    /// </summary>
    public sealed class StationProcessingRecord
    {
        public SmeltRecord Smelt = new SmeltRecord();
        public StationProcessingPhase Phase, ResumePhase;
        public bool Deliver;
        public bool Wind;
        public bool Campaign;
        public bool UnverifiedPickup, UnverifiedLoad;
        public int Delivered;
        public double ActiveSeconds;
        public double WaitSeconds;
        public string Transfer = "";
        public string Chest = "";
        public string TransferItem = "";
        public bool TransferTake;
        public int TransferUnits;
        public int NpcBefore, ChestBefore;
        public readonly List<StationProcessingReceipt> Receipts = new List<StationProcessingReceipt>();
        public string PendingPickup = "";
        public int PendingPickupUnits, PickupBefore;
        public readonly List<StationProcessingOutput> Outputs = new List<StationProcessingOutput>();
        /// <summary>
        /// Done, Failed and Cancelled are final. Suspended is neither terminal nor active.
        /// </summary>
        public bool Terminal => Phase == StationProcessingPhase.Done || Phase == StationProcessingPhase.Failed || Phase == StationProcessingPhase.Cancelled;
        public bool Active => !Terminal && Phase != StationProcessingPhase.Suspended;
        /// <summary>
        /// Held is true while anything is unresolved: a pending smelt step, an unverified claim, a
        /// pickup in flight, or a transfer id left on a record that is not active.
        /// </summary>
        public bool Held => Smelt.Pending != null || UnverifiedPickup || UnverifiedLoad || PendingPickup.Length > 0 || (!Active && Transfer.Length > 0);
    }
    /// <summary>
    /// Immutable snapshot handed in by the caller. Its constructor only copies arguments.
    /// </summary>
    public readonly struct StationProcessingFacts
    {
        public readonly bool Found, Owner, Allowed, Roof, Smoke, Route;
        public readonly float Distance, WindPower;
        public readonly SmelterSpec Spec;
        public readonly SmelterObservation Observation;
        public StationProcessingFacts(bool found,bool owner,bool allowed,bool roof,bool smoke,bool route,float distance,float windPower,SmelterSpec spec,SmelterObservation observation)
        { Found=found; Owner=owner; Allowed=allowed; Roof=roof; Smoke=smoke; Route=route; Distance=distance; WindPower=windPower; Spec=spec; Observation=observation; }
    }
    public readonly struct StationProcessingTransfer
    { public readonly bool Exists, Pending, Ended, Matches, Absent; public readonly int Confirmed; public StationProcessingTransfer(bool exists,bool pending,bool ended,bool matches,int confirmed,bool absent=false)
        { Exists=exists; Pending=pending; Ended=ended; Matches=matches; Confirmed=confirmed; Absent=absent; } }
    /// <summary>
    /// drop defaults to -1 and reason to Ok when the caller omits them.
    /// </summary>
    public readonly struct StationProcessingStep
    {
        public readonly StationProcessingAction Action;
        public readonly int Drop; public readonly SmeltReason Reason;
        public StationProcessingStep(StationProcessingAction action,SmeltReason reason=SmeltReason.Ok,int drop=-1)
        { Action=action; Reason=reason; Drop=drop; }
    }
    // One-shot credential
    public sealed class StationProcessingGate
    {
        enum Armed : byte {None,Debit,Pickup}
        /// <summary>
        /// Only one expectation can be armed at a time. Every Arm call starts by disarming.
        /// </summary>
        Armed kind;
        string ore="",fuel="",identity="";
        int oreUnits,fuelUnits,units;
        byte[] staged;
        public bool IsArmed=>kind!=Armed.None;
        public void Disarm(){kind=Armed.None;ore=fuel=identity="";oreUnits=fuelUnits=units=0;staged=null;}
        /// <summary>
        /// Arguments that fail the checks leave the gate disarmed rather than partly armed.
        /// </summary>
        public void ArmDebit(string ore,int oreUnits,string fuel,int fuelUnits,byte[] stagedAfter)
        {Disarm(); if(ore==null || fuel==null || stagedAfter==null || stagedAfter.Length==0 || oreUnits<1 || fuelUnits<0) return; kind=Armed.Debit;this.ore=ore;this.fuel=fuel;this.oreUnits=oreUnits;this.fuelUnits=fuelUnits;staged=stagedAfter;}
        /// <summary>
        /// Single use: the gate is disarmed whether or not the check passes. It succeeds only if
        /// the armed values, the record's Prepared pending step and its planned amounts all agree,
        /// and the pending ActorAfter bytes equal the staged bytes.
        /// </summary>
        public bool TakeDebit(SmeltRecord record,string ore,int oreUnits,string fuel,int fuelUnits)
        {var p=record?.Pending; bool ok=kind==Armed.Debit && p!=null && p.Phase==SmeltPendingPhase.Prepared && ore==this.ore && fuel==this.fuel && oreUnits==this.oreUnits && fuelUnits==this.fuelUnits && p.PlannedOre==oreUnits && p.PlannedFuel==fuelUnits && staged!=null && p.ActorAfter!=null && p.ActorAfter.SequenceEqual(staged); Disarm(); return ok;}
        public void ArmPickup(string identity,int units) {Disarm(); if(string.IsNullOrEmpty(identity)||units<1) return; kind=Armed.Pickup; this.identity=identity; this.units=units;}
        /// <summary>
        /// Also single use. The identity and units must match both the armed values and the
        /// record's current pending pickup.
        /// </summary>
        public bool TakePickup(StationProcessingRecord state,string identity)
        {bool ok=kind==Armed.Pickup && state!=null && identity==this.identity && state.PendingPickup==identity && state.PendingPickupUnits==units; Disarm(); return ok;}
    }

    public static class StationProcessingRules
    {
        /// <summary>
        /// MaximumReceipts also serves as the length limit for keys and receipt strings in Valid
        /// and WorldKey.
        /// </summary>
        public const int MaximumUnits = 24, MaximumReceipts = 128, MaximumOutputs = 48;
        /// <summary>
        /// Valid allows one extra second over each of these limits.
        /// </summary>
        public const double MaximumActiveSeconds = 30L * 60, MaximumWaitSeconds = 20L * 60;
        /// <summary>
        /// Copies the live spec with PoweredByWind forced to false. Conversions is added to a new
        /// list, so changes to the copy's list do not affect the original.
        /// </summary>
        public static SmelterSpec TransactionSpec(SmelterSpec actual)
        {
            var spec = new SmelterSpec { Prefab = actual.Prefab, FuelItem = actual.FuelItem, MaxOre = actual.MaxOre, MaxFuel = actual.MaxFuel, FuelPerProduct = actual.FuelPerProduct, SecPerProduct = actual.SecPerProduct, RequiresRoof = actual.RequiresRoof, SpawnStack = actual.SpawnStack, PoweredByWind = false };
            spec.Conversions.AddRange(actual.Conversions);
            return spec;
        }
        public static bool Supports(SmelterSpec spec, string input, string output)
            => spec != null && spec.Valid && spec.Converts(input) && spec.OutputOf(input)==output;
        /// <summary>
        /// Returns the ore count that SmeltRules.PlanLoad would load for the wind-free spec, or 0
        /// when the plan is not Ok.
        /// </summary>
        public static int Portion(SmelterSpec actual, SmelterObservation observation, string input, int remaining)
        {
            var spec=TransactionSpec(actual);
            var plan=SmeltRules.PlanLoad(spec,observation,input,remaining,remaining,0,spec.MaxFuel,0,1,20*60);
            return plan.Ok ? plan.Ore : 0;
        }
        /// <summary>
        /// Rejects null, blank, over-long and NUL-containing strings.
        /// </summary>
        public static bool Text(string text, int maximum = 128) => !string.IsNullOrWhiteSpace(text) && text.Length <= maximum && text.IndexOf('\0') < 0;
        /// <summary>
        /// Accepts "uid:index" where uid is a nonzero long and index is a nonzero uint. For
        /// example, "7:2" passes, while "0:2", "7:0" and ":2" fail.
        /// </summary>
        public static bool WorldKey(string key)
        {
            if (!Text(key, MaximumReceipts)) return false;
            int split = key.IndexOf(':');
            return split > 0 && long.TryParse(key.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out long uid) && uid != 0
                && uint.TryParse(key.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint index) && index != 0;
        }
        /// <summary>
        /// A suspended record still blocks while its smelt record expects output, even when nothing
        /// is held.
        /// </summary>
        public static bool Blocks(StationProcessingRecord state) => state != null && (state.Active || state.Held || (state.Phase == StationProcessingPhase.Suspended && state.Smelt.Expected > 0));

        public static bool Valid(StationProcessingRecord state)
        {
            // Checks nulls, defined enum values, elapsed times that are finite and within range,
            // list caps, and that Delivered stays within Smelt.Received.
            if (state == null || state.Smelt == null || !SmeltRecordCodec.Valid(state.Smelt) || state.Smelt.Requested > MaximumUnits || state.Transfer == null || state.Chest == null || state.TransferItem == null || state.PendingPickup == null
                || !Enum.IsDefined(typeof(StationProcessingPhase), state.Phase) || !Enum.IsDefined(typeof(StationProcessingPhase), state.ResumePhase)
                || state.Delivered < 0 || state.Delivered > state.Smelt.Received || !Finite(state.ActiveSeconds) || !Finite(state.WaitSeconds) || state.ActiveSeconds < 0 || state.ActiveSeconds > MaximumActiveSeconds + 1 || state.WaitSeconds < 0 || state.WaitSeconds > MaximumWaitSeconds + 1 || state.Receipts.Count > MaximumReceipts || state.Outputs.Count > MaximumOutputs || state.PendingPickupUnits < 0 || state.PickupBefore < 0) return false;
            var outputKeys = new HashSet<string>(StringComparer.Ordinal);
            // Output keys must be unique by ordinal comparison and units must be between 1 and
            // MaximumUnits.
            foreach (var output in state.Outputs) { if (output == null || !WorldKey(output.Key) || !outputKeys.Add(output.Key) || output.Units < 1 || output.Units > MaximumUnits || (output.Picked && output.Gone) || !Finite(output.SpawnSeconds) || output.SpawnSeconds < 0) return false; }
            long generated = state.Outputs.Sum(o => (long) o.Units), picked = state.Outputs.Where(o => o.Picked).Sum(o => (long) o.Units), lost = state.Outputs.Where(o => o.Gone).Sum(o => (long) o.Units);
            // Totals over outputs cannot exceed the smelt counters. All outputs are bounded by
            // Loaded, picked by Received, and gone by Lost.
            if (generated > state.Smelt.Loaded || picked > state.Smelt.Received || lost > state.Smelt.Lost) return false;
            // With no pending pickup, its counters must be zero. Otherwise exactly the named
            // output must still be live with the same units.
            if (state.PendingPickup.Length == 0) { if (state.PendingPickupUnits != 0 || state.PickupBefore != 0) return false; }
            else if (!state.Outputs.Any(o => o.Key == state.PendingPickup && !o.Picked && !o.Gone && o.Units == state.PendingPickupUnits)) return false;
            var receiptKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var receipt in state.Receipts) {
                // Receipt units are between 1 and 1000. The key includes the kind byte, so one
                // operation id may appear once for each kind.
                if (receipt == null || !Guid.TryParseExact(receipt.Operation, "N", out _) || !Text(receipt.Item, MaximumReceipts) || receipt.Other == null || receipt.Other.Length > MaximumReceipts || receipt.Other.IndexOf('\0') >= 0 || receipt.Source == null || receipt.Source.Length > MaximumReceipts || receipt.Source.IndexOf('\0') >= 0 || !Enum.IsDefined(typeof(StationProcessingReceiptKind), receipt.Kind) || receipt.Units < 1 || receipt.Units > 1000 || !receiptKeys.Add(receipt.Operation + ":" + (byte) receipt.Kind))
                    return false;
                // Each kind must name the matching smelt item, and the station-bound kinds must
                // also name the same smelter key.
                if (receipt.Kind == StationProcessingReceiptKind.InputSpent && (receipt.Item != state.Smelt.Ore || receipt.Other != state.Smelt.SmelterKey)) return false;
                if (receipt.Kind == StationProcessingReceiptKind.FuelSpent && (receipt.Item != state.Smelt.Fuel || receipt.Other != state.Smelt.SmelterKey)) return false;
                if (receipt.Kind == StationProcessingReceiptKind.Pickup && (receipt.Item != state.Smelt.Output || receipt.Other != state.Smelt.SmelterKey)) return false;
                if (receipt.Kind == StationProcessingReceiptKind.Deposit && receipt.Item != state.Smelt.Output) return false;
                if (receipt.Kind == StationProcessingReceiptKind.Take && receipt.Item != state.Smelt.Ore && receipt.Item != state.Smelt.Fuel) return false;
                // Only Pickup receipts may carry a Source, and every Pickup must have one. Unless
                // UnverifiedPickup is set, that source must be a picked output with equal units.
                if ((receipt.Kind == StationProcessingReceiptKind.Pickup || receipt.Source.Length > 0) && (receipt.Kind != StationProcessingReceiptKind.Pickup || !state.UnverifiedPickup && !state.Outputs.Any(o=>o.Key==receipt.Source && o.Picked && o.Units==receipt.Units))) return false;
            }
            long ore = state.Receipts.Where(r => r.Kind == StationProcessingReceiptKind.InputSpent && r.Item == state.Smelt.Ore).Sum(r => (long)r.Units);
            long fuel = state.Receipts.Where(r => r.Kind == StationProcessingReceiptKind.FuelSpent && r.Item == state.Smelt.Fuel).Sum(r => (long)r.Units);
            long product = state.Receipts.Where(r => r.Kind == StationProcessingReceiptKind.Pickup && r.Item == state.Smelt.Output).Sum(r => (long)r.Units);
            long deposited = state.Receipts.Where(r => r.Kind == StationProcessingReceiptKind.Deposit && r.Item == state.Smelt.Output).Sum(r => (long)r.Units);
            // Ore, fuel and product receipts can lag behind the smelt counters, but deposits must
            // equal Delivered exactly.
            if (ore > state.Smelt.Loaded || fuel > state.Smelt.FuelLoaded || product > state.Smelt.Received || deposited != state.Delivered) return false;
            // Two sourced pickup receipts cannot name the same output.
            if (state.Receipts.Where(r => r.Kind == StationProcessingReceiptKind.Pickup && r.Source.Length > 0).Select(r => r.Source).Distinct(StringComparer.Ordinal).Count() != state.Receipts.Count(r => r.Kind == StationProcessingReceiptKind.Pickup && r.Source.Length > 0)) return false;
            // Done requires a closed ledger. Nothing may be held, there may be no transfer, and
            // receipts and picked outputs must equal every smelt counter. When Deliver is set, all
            // received output must also be delivered.
            if (state.Phase == StationProcessingPhase.Done && (state.Held || state.Transfer.Length != 0 || state.Smelt.Received != state.Smelt.Requested || product != state.Smelt.Received || picked != state.Smelt.Received || ore != state.Smelt.Loaded || fuel != state.Smelt.FuelLoaded || (state.Deliver && state.Delivered != state.Smelt.Received))) return false;
            bool hasTransfer = state.Transfer.Length != 0;
            // With no transfer id, every transfer field must be at its empty or zero default.
            if (!hasTransfer) return state.Chest.Length == 0 && state.TransferItem.Length == 0 && state.TransferUnits == 0 && state.NpcBefore == 0 && state.ChestBefore == 0;
            return Guid.TryParseExact(state.Transfer, "N", out _) && Text(state.Chest, MaximumReceipts) && Text(state.TransferItem, MaximumReceipts) && state.TransferUnits >= 1 && state.TransferUnits <= 1000 && state.NpcBefore >= 0 && state.ChestBefore >= 0;
        }
        /// <summary>
        /// Rejects NaN and both infinities, which ordinary range comparisons would not catch
        /// reliably.
        /// </summary>
        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
