/*
 * Keeps a per-world, per-NPC trade journal and checks it: requests, prepared inventory changes,
 * receipts and a bounded history of past receipts. TradeExecutionRules holds pure predicates over
 * requests, authority snapshots, errands, spending rights and prepared plans. TradeExecutionCodec
 * writes a TradeState as a binary body followed by its SHA-256 hash. Load checks length, hash,
 * schema header, framing and the expected world and NPC, then runs the same Validate that Encode
 * runs before writing. Validate ties the parts together, so only states it accepts can be written
 * or read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable record of a completed operation, kept as the current Receipt and in the state's
    /// History.
    /// </summary>
    public sealed class TradeReceipt
    {
        public string Operation { get; }
        public string RequestId { get; }
        public string Item { get; }
        public string Currency { get; }
        public TradeAction Action { get; }
        public int Units { get; }
        public int Coins { get; }
        public long Author { get; }
        public string Trader { get; }
        /// <summary>
        /// Takes request id, trader, item, action and author from the request, and operation,
        /// currency, units and coins from the prepared plan.
        /// </summary>
        internal TradeReceipt(TradeRequest r, TradePrepared p) : this(p.Operation, r.Id, r.Trader, r.Item, p.Currency, r.Action, p.Units, p.Coins, r.Author) { }
        internal TradeReceipt(string operation, string requestId, string trader, string item, string currency,
            TradeAction action, int units, int coins, long author)
        {
            Operation = operation; RequestId = requestId; Trader = trader; Item = item; Currency = currency;
            Action = action; Units = units; Coins = coins; Author = author;
        }
    }

    /// <summary>
    /// A planned trade: units and coins moved, item and coin counts before and after, and
    /// before/after inventory snapshots that PlanValid checks.
    /// </summary>
    public sealed class TradePrepared
    {
        private readonly byte[] before;
        private readonly byte[] after;
        public string Operation { get; }
        public string RequestId { get; }
        public string Currency { get; }
        public int Units { get; }
        public int Coins { get; }
        public int ItemBefore { get; }
        public int ItemAfter { get; }
        public int CoinsBefore { get; }
        public int CoinsAfter { get; }
        /// <summary>
        /// Each read returns a fresh copy, so callers cannot change the stored snapshot; every
        /// access allocates.
        /// </summary>
        public byte[] Before => (byte[])before.Clone();
        public byte[] After => (byte[])after.Clone();
        public TradePrepared(string operation, string requestId, string currency, int units, int coins,
            int itemBefore, int itemAfter, int coinsBefore, int coinsAfter, byte[] before, byte[] after)
        {
            Operation = operation ?? ""; RequestId = requestId ?? ""; Currency = currency ?? "";
            Units = units; Coins = coins; ItemBefore = itemBefore; ItemAfter = itemAfter;
            CoinsBefore = coinsBefore; CoinsAfter = coinsAfter;
            // A null snapshot becomes an empty array, which PlanValid then rejects because it
            // requires a length of at least 1.
            this.before = before == null ? Array.Empty<byte>() : (byte[])before.Clone();
            this.after = after == null ? Array.Empty<byte>() : (byte[])after.Clone();
        }
    }

    /// <summary>
    /// Null strings become empty, so RequestValid rejects them through Id, Trader or Identifier
    /// instead of throwing.
    /// </summary>
    public sealed class TradeRequest
    {
        public string Id { get; }
        public long Author { get; }
        public long Owner { get; }
        public long CommandRevision { get; }
        public long AcceptedUtcTicks { get; }
        public TradeAction Action { get; }
        public string Trader { get; }
        public string Item { get; }
        public int Amount { get; }
        public int Reserve { get; }
        public int CoinLimit { get; }
        public TradeRequest(string id, long author, long owner, long commandRevision, long acceptedUtcTicks,
            TradeAction action, string trader, string item, int amount, int reserve, int coinLimit)
        {
            Id = id ?? ""; Author = author; Owner = owner; CommandRevision = commandRevision;
            AcceptedUtcTicks = acceptedUtcTicks; Action = action; Trader = trader ?? ""; Item = item ?? "";
            Amount = amount; Reserve = reserve; CoinLimit = coinLimit;
        }
    }

    /// <summary>
    /// Checked by ErrandAllows against the authority snapshot and the request.
    /// </summary>
    public sealed class TradeErrand
    {
        public string Id { get; }
        public long Author { get; }
        public long AcceptedUtcTicks { get; }
        public int CoinCeiling { get; }
        public TradeErrand(string id, long author, long acceptedUtcTicks, int coinCeiling)
        {
            Id = id ?? ""; Author = author; AcceptedUtcTicks = acceptedUtcTicks; CoinCeiling = coinCeiling;
        }
    }

    /// <summary>
    /// Snapshot of world, NPC, player and session flags that AuthorityAllowed compares with a
    /// TradeState.
    /// </summary>
    public readonly struct TradeAuthority
    {
        public readonly long World;
        public readonly long Commander;
        public readonly long LocalPlayer;
        public readonly long Owner;
        public readonly long CommandRevision;
        public readonly long NowUtcTicks;
        public readonly string Npc;
        public readonly bool Enabled;
        public readonly bool Singleplayer;
        public readonly bool IsOwner;
        public readonly bool Alive;
        public readonly bool Ready;
        public readonly bool LocalControl;
        public TradeAuthority(long world, string npc, long commander, long localPlayer, long owner,
            long commandRevision, long nowUtcTicks, bool enabled, bool singleplayer, bool isOwner,
            bool alive, bool ready, bool localControl)
        {
            World = world; Npc = npc ?? ""; Commander = commander; LocalPlayer = localPlayer;
            Owner = owner; CommandRevision = commandRevision; NowUtcTicks = nowUtcTicks; Enabled = enabled;
            Singleplayer = singleplayer; IsOwner = isOwner; Alive = alive; Ready = ready; LocalControl = localControl;
        }
    }

    /// <summary>
    /// Mutable journal for one world and NPC; its setters are internal, and its consistency is
    /// enforced only by TradeExecutionCodec.Validate.
    /// </summary>
    public sealed class TradeState
    {
        private readonly List<TradeReceipt> history = new List<TradeReceipt>();
        public long World { get; }
        public string Npc { get; }
        public long RightAuthor { get; internal set; }
        public bool Allowed { get; internal set; }
        public int CoinLimit { get; internal set; }
        public int Spent { get; internal set; }
        public TradePhase Phase { get; internal set; }
        public TradeStop Stop { get; internal set; }
        public TradeRequest Request { get; internal set; }
        public TradePrepared Pending { get; internal set; }
        public TradeReceipt Receipt { get; internal set; }
        public IReadOnlyList<TradeReceipt> History => history.AsReadOnly();
        internal void AddReceipt(TradeReceipt receipt) => history.Add(receipt);
        /// <summary>
        /// Does nothing when History is empty.
        /// </summary>
        internal void RemoveLastReceipt() { if (history.Count > 0) history.RemoveAt(history.Count - 1); }
        /// <summary>
        /// True only while a request exists and the phase is Approaching.
        /// </summary>
        public bool Active => Request != null && Phase == TradePhase.Approaching;
        /// <summary>
        /// True while a plan is pending or the trade is in Conflict.
        /// </summary>
        public bool InventoryHeld => Pending != null || Phase == TradePhase.Conflict;
        public TradeState(long world, string npc) { World = world; Npc = npc ?? ""; }
    }

    public readonly struct TradeMarket
    {
        public readonly bool Loaded;
        public readonly bool MatchingTrader;
        public readonly bool ZoneLoaded;
        public readonly bool InRange;
        public readonly bool Visible;
        public readonly bool Access;
        /// <summary>
        /// Usable ignores range and visibility, so a market can be usable but still unable to
        /// transact.
        /// </summary>
        public bool Usable => Loaded && MatchingTrader && ZoneLoaded && Access;
        /// <summary>
        /// Adds InRange and Visible on top of Usable; all six flags must be true.
        /// </summary>
        public bool CanTransact => Usable && InRange && Visible;
        public TradeMarket(bool loaded, bool matchingTrader, bool zoneLoaded, bool inRange, bool visible, bool access)
        {
            Loaded = loaded; MatchingTrader = matchingTrader; ZoneLoaded = zoneLoaded;
            InRange = inRange; Visible = visible; Access = access;
        }
    }

    public static class TradeExecutionRules
    {
        public const int MaximumAmount = 100;
        public const int MaximumUnits = 1000;
        public const int MaximumCoins = 100000;
        public const int MaximumInventoryBytes = 262144;
        public const long ApproachTicks = 3L * TimeSpan.TicksPerMinute; // 3 minutes
        public const long ErrandTicks = 24L * TimeSpan.TicksPerHour;      // 24 hours

        /// <summary>
        /// Accepts 1–128 characters: an ASCII letter, then letters, digits or underscores. For
        /// example, "Coins_2" passes and "2Coins" fails. \A and \z anchor the whole string, so a
        /// trailing newline also fails.
        /// </summary>
        public static bool Identifier(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 128 &&
            System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[A-Za-z][A-Za-z0-9_]*\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Exact, case-sensitive match against three fixed names; any other value fails.
        /// </summary>
        public static bool Trader(string value) =>
            value == "Haldor" || value == "Hildir" || value == "BogWitch";

        /// <summary>
        /// Requires exactly 32 characters that parse as a GUID in the hyphen-free "N" format.
        /// </summary>
        public static bool Id(string value) =>
            value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out _);

        public static bool RequestValid(TradeRequest r)
        {
            // A Buy must have Reserve 0; Reserve applies only to Sell. Amount, Reserve and
            // CoinLimit are bounded by the class constants.
            return r != null && Id(r.Id) && r.Author != 0 && r.Owner != 0 && r.CommandRevision >= 0 &&
                r.AcceptedUtcTicks > 0 && r.AcceptedUtcTicks <= DateTime.MaxValue.Ticks &&
                (r.Action == TradeAction.Buy || r.Action == TradeAction.Sell) &&
                Trader(r.Trader) && Identifier(r.Item) && r.Amount >= 1 && r.Amount <= MaximumAmount &&
                r.Reserve >= 0 && r.Reserve <= MaximumUnits && (r.Action != TradeAction.Buy || r.Reserve == 0) &&
                r.CoinLimit >= 1 && r.CoinLimit <= MaximumCoins;
        }

        public static bool AuthorityAllowed(TradeState s, TradeAuthority a, bool requireLocal = false)
        {
            // requireLocal adds the LocalControl check. The commander must be the local player,
            // and the world and NPC must equal the state's, with a non-empty NPC.
            return a.Enabled && a.Singleplayer && a.IsOwner && a.Owner != 0 && a.Alive && a.Ready &&
                (!requireLocal || a.LocalControl) && a.World != 0 && a.World == s.World && a.Npc == s.Npc &&
                s.Npc.Length > 0 && a.Commander != 0 && a.LocalPlayer == a.Commander;
        }

        public static bool ErrandAllows(TradeErrand e, TradeAuthority a, TradeRequest r)
        {
            // The errand author must be both the commander and the request author. Its acceptance
            // time may not be in the future and may be at most 24 hours old: accepted at T, it
            // passes at exactly T+24h and fails one tick later. The request's coin limit must fit
            // under the ceiling.
            return e != null && Id(e.Id) && e.Author != 0 && e.Author == a.Commander && e.Author == r.Author &&
                e.AcceptedUtcTicks > 0 && e.AcceptedUtcTicks <= a.NowUtcTicks && a.NowUtcTicks - e.AcceptedUtcTicks <= ErrandTicks &&
                e.CoinCeiling >= 1 && e.CoinCeiling <= MaximumCoins && r.CoinLimit <= e.CoinCeiling;
        }

        public static bool RightAllows(TradeState s, TradeRequest r)
        {
            // The right must belong to the request's author, and the request's coin limit may not
            // exceed the state's.
            return s.Allowed && s.RightAuthor == r.Author && s.CoinLimit >= 1 && s.CoinLimit <= MaximumCoins &&
                s.Spent >= 0 && s.Spent <= s.CoinLimit && r.CoinLimit <= s.CoinLimit;
        }

        public static bool PlanValid(TradeRequest r, TradePrepared p)
        {
            // Checks shared by both actions: matching request id, a currency different from the
            // item, bounded units and coins, non-negative counts, and non-empty bounded snapshots
            // that must differ. Each p.Before or p.After read here clones the array.
            if (p == null || !Id(p.Operation) || p.RequestId != r.Id || !Identifier(p.Currency) || p.Currency == r.Item ||
                p.Units <= 0 || p.Units > MaximumUnits || p.Coins <= 0 || p.Coins > r.CoinLimit ||
                p.ItemBefore < 0 || p.ItemAfter < 0 || p.CoinsBefore < 0 || p.CoinsAfter < 0 ||
                p.Before.Length == 0 || p.Before.Length > MaximumInventoryBytes ||
                p.After.Length == 0 || p.After.Length > MaximumInventoryBytes || Same(p.Before, p.After)) return false;
            // Any non-Buy action is checked as a sale. Units must equal Amount, the item count
            // must drop by Units without going below Reserve, and coins must rise by Coins. With
            // Amount 5 and Reserve 2, ItemBefore 10 gives ItemAfter 5, which passes.
            if (r.Action != TradeAction.Buy)
                return p.Units == r.Amount && (long)p.ItemBefore - p.ItemAfter == p.Units &&
                    p.ItemAfter >= r.Reserve && p.CoinsAfter - (long)p.CoinsBefore == p.Coins;
            // For a Buy, items rise by Units and coins fall by Coins. Units may be any multiple of
            // Amount: with Amount 5, Units 15 passes and Units 12 fails. The long casts keep the
            // differences from overflowing int.
            return (long)p.ItemAfter - p.ItemBefore == p.Units && (long)p.CoinsBefore - p.CoinsAfter == p.Coins &&
                p.Units >= r.Amount && p.Units % r.Amount == 0;
        }

        public static bool BudgetAllows(TradeState s, TradeRequest r, TradePrepared p)
        {
            // Only a Buy counts against Spent. With Spent 900 and CoinLimit 1000, a 150-coin buy
            // gives 1050 and is refused, while a sale of the same size passes.
            return p.Coins <= r.CoinLimit && p.Coins <= s.CoinLimit &&
                (r.Action != TradeAction.Buy || (long)s.Spent + p.Coins <= s.CoinLimit);
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // A null on either side counts as different, so two nulls are not Same.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    public static class TradeExecutionCodec
    {
        public const string Key = "lc_trade_v1";
        /// <summary>
        /// Upper bound on the encoded body plus its 32-byte hash; both Encode and Load enforce it.
        /// </summary>
        public const int MaximumBytes = 540672;
        private const int Magic = 0x3152544C;
        /// <summary>
        /// UTF-8 with no BOM that throws on invalid bytes, so a malformed string fails Load instead
        /// of being silently replaced.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(TradeState state)
        {
            // Runs first so an inconsistent state is never written.
            Validate(state);
            using var bodyMs = new MemoryStream();
            // leaveOpen keeps bodyMs usable after the writer is disposed; disposal at the block's
            // end flushes everything before ToArray.
            using (var w = new BinaryWriter(bodyMs, Utf8, true))
            {
                // Header constant and schema version 1, both checked by Load before any other
                // field is read.
                w.Write(Magic); w.Write(1);
                w.Write(state.World); w.Write(state.Npc);
                w.Write(state.RightAuthor); w.Write(state.Allowed); w.Write(state.CoinLimit); w.Write(state.Spent);
                w.Write((int)state.Phase); w.Write((int)state.Stop);
                // Each optional part has a one-byte presence flag ahead of it; Load reads the
                // flags in this same order.
                w.Write(state.Request != null);
                if (state.Request != null) Request(w, state.Request);
                w.Write(state.Pending != null);
                if (state.Pending != null) Prepared(w, state.Pending);
                w.Write(state.Receipt != null);
                if (state.Receipt != null) Receipt(w, state.Receipt);
                // Writes the count first; Load refuses counts above 32.
                w.Write(state.History.Count);
                foreach (var receipt in state.History) Receipt(w, receipt);
            }
            var body = bodyMs.ToArray();
            // The 32 is the SHA-256 length appended below.
            if (body.Length + 32 > MaximumBytes) throw new InvalidDataException("Trade journal exceeds its bound");
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(body);
            // The layout is the body immediately followed by its hash, which is how Load splits
            // it.
            var output = new byte[body.Length + hash.Length];
            Buffer.BlockCopy(body, 0, output, 0, body.Length);
            Buffer.BlockCopy(hash, 0, output, body.Length, hash.Length);
            return output;
        }

        public static TradeState Load(byte[] bytes, long world, string npc)
        {
            // No stored bytes means a new, empty journal. It is still validated, so world 0 or an
            // empty NPC throws here.
            if (bytes == null)
            {
                var fresh = new TradeState(world, npc);
                Validate(fresh);
                return fresh;
            }
            // Sizes under 64 bytes or over MaximumBytes are rejected before hashing; the last 32
            // bytes are taken as the stored hash.
            if (bytes.Length < 64 || bytes.Length > MaximumBytes) throw new InvalidDataException("Trade journal length is invalid");
            var body = new byte[bytes.Length - 32];
            var expected = new byte[32];
            Buffer.BlockCopy(bytes, 0, body, 0, body.Length);
            Buffer.BlockCopy(bytes, body.Length, expected, 0, 32);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // A hash mismatch throws before any field is parsed.
            if (!TradeExecutionRules.Same(sha.ComputeHash(body), expected)) throw new InvalidDataException("Trade journal checksum mismatch");
            using var ms = new MemoryStream(body, false);
            using var r = new BinaryReader(ms, Utf8);
            if (r.ReadInt32() != Magic || r.ReadInt32() != 1) throw new InvalidDataException("Trade journal schema is unknown");
            // Constructor arguments and then initializer assignments run left to right, which
            // matches the order Encode wrote the fields.
            var state = new TradeState(r.ReadInt64(), Text(r, 128))
            {
                RightAuthor = r.ReadInt64(), Allowed = Bool(r), CoinLimit = r.ReadInt32(), Spent = r.ReadInt32(),
                Phase = (TradePhase)r.ReadInt32(), Stop = (TradeStop)r.ReadInt32()
            };
            if (Bool(r)) state.Request = Request(r);
            if (Bool(r)) state.Pending = Prepared(r);
            if (Bool(r)) state.Receipt = Receipt(r);
            int count = r.ReadInt32();
            // The history count is bounded before the loop, so a corrupt count cannot drive a long
            // read.
            if (count < 0 || count > 32) throw new InvalidDataException("Trade history bound");
            for (int i = 0; i < count; i++) state.AddReceipt(Receipt(r));
            // Leftover bytes, or a journal for a different world or NPC than requested, are
            // rejected.
            if (ms.Position != ms.Length || state.World != world || state.Npc != npc)
                throw new InvalidDataException("Trade journal identity or framing mismatch");
            Validate(state);
            return state;
        }

        private static void Validate(TradeState s)
        {
            // Range checks on the scalar fields. An Allowed right needs a nonzero author and
            // limit, and the enum values must fall within 0–6 for phase and 0–13 for stop.
            if (s == null || s.World == 0 || string.IsNullOrEmpty(s.Npc) || s.Npc.Length > 128 ||
                s.Npc.IndexOf('\0') >= 0 || s.CoinLimit < 0 || s.CoinLimit > TradeExecutionRules.MaximumCoins ||
                s.Spent < 0 || s.Spent > s.CoinLimit ||
                (s.Allowed && (s.RightAuthor == 0 || s.CoinLimit == 0)) || (int)s.Phase < 0 || (int)s.Phase > 6 || (int)s.Stop < 0 || (int)s.Stop > 13)
                throw new InvalidDataException("Invalid trade state");
            // Because && binds tighter than ||, this fails on an invalid request, or on a missing
            // request when the phase is not Idle or Cancelled or a plan or receipt still exists.
            if (s.Request != null && !TradeExecutionRules.RequestValid(s.Request) || s.Request == null && ((s.Phase != TradePhase.Idle && s.Phase != TradePhase.Cancelled) || s.Pending != null || s.Receipt != null))
                throw new InvalidDataException("Invalid trade request");
            // A pending plan needs a valid request, a Prepared or Conflict phase and no receipt. A
            // Prepared phase needs a pending plan.
            if (s.Pending != null && (s.Request == null || !TradeExecutionRules.PlanValid(s.Request, s.Pending) ||
                (s.Phase != TradePhase.Prepared && s.Phase != TradePhase.Conflict) || s.Receipt != null) ||
                s.Phase == TradePhase.Prepared && s.Pending == null)
                throw new InvalidDataException("Invalid trade pending operation");
            // A receipt must belong to the current request, stay within its coin limit, and exist
            // only in the Completed or Cancelled phase with no pending plan.
            if (s.Receipt != null && (s.Request == null || s.Receipt.RequestId != s.Request.Id ||
                !TradeExecutionRules.Id(s.Receipt.Operation) || !TradeExecutionRules.Identifier(s.Receipt.Currency) ||
                s.Receipt.Currency == s.Receipt.Item || s.Receipt.Units < 1 || s.Receipt.Units > TradeExecutionRules.MaximumUnits ||
                s.Receipt.Coins < 1 || s.Receipt.Coins > s.Request.CoinLimit || s.Pending != null ||
                (s.Phase != TradePhase.Completed && s.Phase != TradePhase.Cancelled)))
                throw new InvalidDataException("Invalid trade receipt");
            if (s.Phase == TradePhase.Completed && s.Receipt == null) throw new InvalidDataException("Completed trade has no receipt");
            // History holds at most 32 valid receipts with distinct operations and request ids. A
            // pending operation may not already appear there, and the current receipt must appear
            // in it field for field.
            if (s.History.Count > 32 || s.History.Any(p => !ReceiptValid(p)) || s.History.Select(p => p.Operation).Distinct(StringComparer.Ordinal).Count() != s.History.Count ||
                s.History.Select(p => p.RequestId).Distinct(StringComparer.Ordinal).Count() != s.History.Count ||
                s.Pending != null && s.History.Any(p => p.Operation == s.Pending.Operation) ||
                s.Receipt != null && !s.History.Any(p => SameReceipt(p, s.Receipt)))
                throw new InvalidDataException("Trade history conflict");
        }

        /// <summary>
        /// Coins are bounded here only by the global maximum, because a history entry has no
        /// request to compare with.
        /// </summary>
        private static bool ReceiptValid(TradeReceipt r)
        {
            return TradeExecutionRules.Id(r.Operation) && TradeExecutionRules.Id(r.RequestId) &&
                TradeExecutionRules.Trader(r.Trader) && TradeExecutionRules.Identifier(r.Item) &&
                TradeExecutionRules.Identifier(r.Currency) && r.Currency != r.Item &&
                (r.Action == TradeAction.Buy || r.Action == TradeAction.Sell) &&
                r.Units >= 1 && r.Units <= TradeExecutionRules.MaximumUnits && r.Coins >= 1 &&
                r.Coins <= TradeExecutionRules.MaximumCoins && r.Author != 0;
        }

        private static bool SameReceipt(TradeReceipt a, TradeReceipt b)
        {
            return a.Operation == b.Operation && a.RequestId == b.RequestId && a.Trader == b.Trader &&
                a.Item == b.Item && a.Currency == b.Currency && a.Action == b.Action &&
                a.Units == b.Units && a.Coins == b.Coins && a.Author == b.Author;
        }

        private static void Receipt(BinaryWriter w, TradeReceipt r)
        {
            w.Write(r.Operation); w.Write(r.RequestId); w.Write(r.Trader); w.Write(r.Item); w.Write(r.Currency);
            w.Write((int)r.Action); w.Write(r.Units); w.Write(r.Coins); w.Write(r.Author);
        }
        /// <summary>
        /// Reads fields in the order the writer above emits them; operation and request id are
        /// capped at 32 characters.
        /// </summary>
        private static TradeReceipt Receipt(BinaryReader r) => new TradeReceipt(Text(r, 32), Text(r, 32),
            Text(r, 128), Text(r, 128), Text(r, 128), (TradeAction)r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt64());
        private static void Request(BinaryWriter w, TradeRequest r)
        {
            w.Write(r.Id); w.Write(r.Author); w.Write(r.Owner); w.Write(r.CommandRevision); w.Write(r.AcceptedUtcTicks);
            w.Write((int)r.Action); w.Write(r.Trader); w.Write(r.Item); w.Write(r.Amount); w.Write(r.Reserve); w.Write(r.CoinLimit);
        }
        /// <summary>
        /// Mirrors the request writer's field order; the id is capped at 32 characters and trader
        /// and item at 128.
        /// </summary>
        private static TradeRequest Request(BinaryReader r) => new TradeRequest(Text(r, 32), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(),
            (TradeAction)r.ReadInt32(), Text(r, 128), Text(r, 128), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        private static void Prepared(BinaryWriter w, TradePrepared p)
        {
            w.Write(p.Operation); w.Write(p.RequestId); w.Write(p.Currency); w.Write(p.Units); w.Write(p.Coins);
            w.Write(p.ItemBefore); w.Write(p.ItemAfter); w.Write(p.CoinsBefore); w.Write(p.CoinsAfter);
            Bytes(w, p.Before); Bytes(w, p.After);
        }
        /// <summary>
        /// Mirrors the prepared-plan writer, including the two length-prefixed snapshots at the
        /// end.
        /// </summary>
        private static TradePrepared Prepared(BinaryReader r) => new TradePrepared(Text(r, 32), Text(r, 32), Text(r, 128),
            r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), Bytes(r), Bytes(r));
        /// <summary>
        /// Writes a length prefix followed by the raw bytes; the reader below relies on that
        /// prefix.
        /// </summary>
        private static void Bytes(BinaryWriter w, byte[] bytes) { w.Write(bytes.Length); w.Write(bytes); }
        private static byte[] Bytes(BinaryReader r)
        {
            int n = r.ReadInt32();
            // The length must be at least 1, within MaximumInventoryBytes, and no more than the
            // bytes left in the stream, so a corrupt prefix cannot request an oversized read.
            if (n < 1 || n > TradeExecutionRules.MaximumInventoryBytes || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException();
            var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b;
        }
        private static string Text(BinaryReader r, int max)
        {
            // BinaryReader reads a length-prefixed UTF-8 string. The result is then refused if it
            // is longer than max characters or contains a NUL.
            string value = r.ReadString();
            if (value.Length > max || value.IndexOf('\0') >= 0) throw new InvalidDataException();
            return value;
        }
        private static bool Bool(BinaryReader r)
        {
            byte v = r.ReadByte();
            // Only 0 or 1 are accepted, so any other byte value fails as corruption.
            if (v > 1) throw new InvalidDataException();
            return v == 1;
        }
    }
}
