/*
 * Guards one fishing catch at a time through a write-ahead sequence. TryPrepare records an intent,
 * and ConfirmIntentDurable accepts proof that this intent was saved. TryTakeCatchPermit re-checks
 * live conditions and hands out one catch permit. RecordInventory accepts proof that inventory
 * grew by exactly the planned units, and ConfirmCommitDurable then appends a committed row and
 * issues a receipt once that state is saved too. Each acknowledgement is tied to the current
 * Revision and to the SHA-256 digest that Capture computes, so each save must come from a snapshot
 * taken after the step it acknowledges. Stop freezes a pending catch in TerminalHold, and Restore
 * rebuilds a guard from a checked snapshot, placing any pending catch in that hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FishingReceiptGuard
    {
        /// <summary>
        /// Caps committed receipts per guard, and is also the upper bound for the attempt number
        /// that Identity parses from a scope's Attempt token.
        /// </summary>
        public const int ReceiptLimit = 32;
        readonly string world, actor, run, fish, item;
        readonly int maximumUnits, maximumReceipts;
        /// <summary>
        /// Committed rows in commit order; Duplicate scans them, and Capture and Restore pass each
        /// row through Copy.
        /// </summary>
        readonly List<FishingCatchCommitted> committed = new List<FishingCatchCommitted>();
        /// <summary>
        /// At most one catch in flight, set by TryPrepare and cleared only when
        /// ConfirmCommitDurable succeeds.
        /// </summary>
        FishingCatchPending pending;
        /// <summary>
        /// Set only by Restore when a pending catch is reloaded and cleared on commit; it blocks
        /// TryTakeCatchPermit and lets RecordInventory accept proof without a consumed permit.
        /// </summary>
        bool restoredUncertain;
        /// <summary>
        /// Bumped by TryPrepare, RecordInventory, ConfirmCommitDurable and Stop;
        /// ConfirmIntentDurable and TryTakeCatchPermit change Stage without bumping it. The first
        /// three refuse to run once it reaches long.MaxValue, while Stop just stops increasing it.
        /// </summary>
        public long Revision { get; private set; }
        public FishingCatchGuardStage Stage { get; private set; }
        public FishingCatchGuardStop StopReason { get; private set; }
        public int PendingCount => pending == null ? 0 : 1;
        public int ReceiptCount => committed.Count;
        public bool RequiresHold => pending != null;
        public FishingReceiptGuard(string world, string actor, string run, string expectedFish, string expectedItem, int maximumUnits, int maximumReceipts = ReceiptLimit)
        {
            // Identity keys go through Key with per-field length limits, units per catch must be 1
            // to 100000, and maximumReceipts must be 1 to ReceiptLimit; anything else throws.
            if (!Key(world, 64) || !Key(actor, 64) || !Key(run, 64) || !Key(expectedFish, 96) || !Key(expectedItem, 96) || maximumUnits < 1 || maximumUnits > 100000 || maximumReceipts < 1 || maximumReceipts > ReceiptLimit) throw new ArgumentException("Invalid fishing receipt guard identity or source bounds");
            this.world = world; this.actor = actor; this.run = run; this.fish = expectedFish; this.item = expectedItem; this.maximumUnits = maximumUnits; this.maximumReceipts = maximumReceipts;
        }
        public bool TryPrepare(FishingCatchProvenance proof, string receiptId, int units, long inventoryBefore)
        {
            // Refused unless the guard is Idle with no stop reason and no pending catch, a receipt
            // slot is free, the provenance is live and matches this guard, and the receipt id,
            // attempt, float id and fish id are unused. The inventoryBefore bound keeps Before
            // plus units from overflowing long.
            if (pending != null || Stage != FishingCatchGuardStage.Idle || StopReason != FishingCatchGuardStop.None || committed.Count >= maximumReceipts || !Live(proof) || !Identity(proof.Scope) || !Key(receiptId, 96) || units < 1 || units > maximumUnits || inventoryBefore < 0 || inventoryBefore > long.MaxValue - units || Duplicate(proof.Scope, receiptId) || Revision == long.MaxValue) return false;
            // After starts equal to Before and is replaced by RecordInventory.
            // ConfirmIntentDurable only succeeds with an acknowledgement whose revision and digest
            // match a Capture of this state.
            pending = new FishingCatchPending { Scope = proof.Scope, ReceiptId = receiptId, Units = units, Before = inventoryBefore, After = inventoryBefore }; Stage = FishingCatchGuardStage.IntentPending; Revision++; return true;
        }
        public bool ConfirmIntentDurable(FishingCatchDurableAck ack)
        {
            if (Stage != FishingCatchGuardStage.IntentPending || pending == null || !Ack(ack)) return false;
            // Stage changes without a Revision bump, so a later Capture has the same Revision but
            // a different digest.
            Stage = FishingCatchGuardStage.CatchPermitted; return true;
        }
        public bool TryTakeCatchPermit(FishingCatchProvenance fresh)
        {
            // Only one permit per pending catch and none for a restored catch. A scope that
            // differs from the prepared one is refused without stopping the guard.
            if (Stage != FishingCatchGuardStage.CatchPermitted || pending == null || restoredUncertain || pending.PermitConsumed) return false;
            if (!fresh.Scope.Same(pending.Scope)) return false;
            // A failed live check stops the guard, and the reason comes from the first failing
            // condition in this order. Failures not named here (invalid scope, unregistered float,
            // catch mismatch) report IdentityMismatch. For example, with driver and owner fine but
            // a threat seen and daylight lost, the reason is ThreatSeen.
            if (!Live(fresh)) { Stop(!fresh.DriverEnabled ? FishingCatchGuardStop.DriverDisabled : !fresh.OwnerConfirmed || !fresh.NativeOwnerIsActor ? FishingCatchGuardStop.ActorOrOwnerLost : !fresh.ThreatFree ? FishingCatchGuardStop.ThreatSeen : !fresh.DaylightConfirmed ? FishingCatchGuardStop.DaylightChanged : !fresh.InventoryUnlocked ? FishingCatchGuardStop.InventoryChanged : FishingCatchGuardStop.IdentityMismatch); return false; }
            pending.PermitConsumed = true; Stage = FishingCatchGuardStage.AwaitingInventory; return true;
        }
        public bool RecordInventory(FishingCatchInventoryProof proof)
        {
            // The proof must echo the pending scope, receipt, units and Before, show After -
            // Before == Units, and confirm the fish destroyed and the tagged receipt matched.
            // Because && binds tighter than ||, the tail rejects when the permit was not consumed
            // and the catch was not restored, or when Stage is neither AwaitingInventory nor
            // TerminalHold. A held catch can therefore still record inventory, but only once.
            if (pending == null || pending.InventoryObserved || (!pending.Scope.Same(proof.Scope) || proof.ReceiptId != pending.ReceiptId || proof.Units != pending.Units || proof.Before != pending.Before || !Delta(proof.Before, proof.After, proof.Units) || !proof.NativeFishDestroyed || !proof.ActualTaggedReceiptMatches || Revision == long.MaxValue || (!pending.PermitConsumed && !restoredUncertain || (Stage != FishingCatchGuardStage.AwaitingInventory && Stage != FishingCatchGuardStage.TerminalHold)))) return false;
            pending.After = proof.After; pending.InventoryObserved = true; Stage = FishingCatchGuardStage.CommitPending; Revision++; return true;
        }
        public bool ConfirmCommitDurable(FishingCatchDurableAck ack, out FishingInventoryReceipt receipt)
        {
            receipt = null;
            // The commit acknowledgement must match the current Revision and a Capture digest that
            // now includes the observed After; Duplicate and capacity are checked again before
            // appending.
            if (pending == null || !pending.InventoryObserved || !Delta(pending.Before, pending.After, pending.Units) || (Stage != FishingCatchGuardStage.CommitPending && Stage != FishingCatchGuardStage.TerminalHold || (!Ack(ack) || committed.Count >= maximumReceipts || Duplicate(pending.Scope, pending.ReceiptId) || Revision == long.MaxValue))) return false;
            var p = pending; committed.Add(new FishingCatchCommitted { Scope = p.Scope, ReceiptId = p.ReceiptId, Units = p.Units, Before = p.Before, After = p.After });
            receipt = new FishingInventoryReceipt { ReceiptId = p.ReceiptId, RunId = run, World = world, Actor = actor, AttemptToken = p.Scope.Attempt, Item = p.Scope.Item, Units = p.Units, InventoryBefore = p.Before, InventoryAfter = p.After, ActualInventoryConfirmed = true, DurablyRecorded = true };
            // Returns to Idle and clears the restored flag but leaves StopReason untouched, so
            // after a commit from TerminalHold, TryPrepare keeps refusing new catches.
            pending = null; restoredUncertain = false; Stage = FishingCatchGuardStage.Idle; Revision++; return true;
        }
        public void Stop(FishingCatchGuardStop reason)
        {
            // None and values outside the enum are ignored, so they never clear an existing stop.
            if (reason == FishingCatchGuardStop.None || !Enum.IsDefined(typeof(FishingCatchGuardStop), reason)) return;
            // A later Stop overwrites the reason. Without a pending catch only StopReason changes
            // and Stage stays as it was.
            StopReason = reason; if (pending != null) Stage = FishingCatchGuardStage.TerminalHold; if (Revision < long.MaxValue) Revision++;
        }
        public FishingReceiptGuardSnapshot Capture()
        {
            // The Digest is computed over the finished snapshot and does not cover the Digest
            // field itself.
            var c = new List<FishingCatchCommitted>(); foreach (var r in committed) c.Add(r.Copy());
            var s = new FishingReceiptGuardSnapshot { World = world, Actor = actor, Run = run, Fish = fish, Item = item, MaximumUnits = maximumUnits, MaximumReceipts = maximumReceipts, Revision = Revision, Stage = Stage, Stop = StopReason, Pending = pending?.Copy(), Committed = c.AsReadOnly() }; s.Digest = Digest(s); return s;
        }
        public static FishingReceiptGuard Restore(FishingReceiptGuardSnapshot source, string world, string actor, string run, string expectedFish, string expectedItem, int maximumUnits, int maximumReceipts = ReceiptLimit)
        {
            if (source == null) return null;
            var rows = source.Committed; int n = rows == null ? -1 : rows.Count;
            // Rejects a snapshot whose schema, identity, bounds or enum values differ from what
            // the caller expects, whose Revision cannot advance, or whose stored digest does not
            // recompute to the same 64-character value.
            if (source.Schema != 1 || source.World != world || source.Actor != actor || source.Run != run || source.Fish != expectedFish || source.Item != expectedItem || source.MaximumUnits != maximumUnits || source.MaximumReceipts != maximumReceipts || source.Revision < 0 || source.Revision == long.MaxValue || !Enum.IsDefined(typeof(FishingCatchGuardStage), source.Stage) || !Enum.IsDefined(typeof(FishingCatchGuardStop), source.Stop) || rows == null || n < 0 || n > maximumReceipts || source.Digest == null || source.Digest.Length != 64 || source.Digest != Digest(source)) return null;
            FishingReceiptGuard g;
            try { g = new FishingReceiptGuard(world, actor, run, expectedFish, expectedItem, maximumUnits, maximumReceipts); }
            catch (ArgumentException) { return null; }
            for (int i = 0; i < n; i++)
            {
                // Rows are checked through the new guard's Identity and Duplicate, so each row is
                // compared with the rows accepted before it, and repeats inside the snapshot are
                // rejected.
                var r = rows[i]; if (r == null || !g.Identity(r.Scope) || !Key(r.ReceiptId, 96) || r.Units < 1 || r.Units > maximumUnits || !Delta(r.Before, r.After, r.Units) || g.Duplicate(r.Scope, r.ReceiptId)) return null;
                g.committed.Add(r.Copy());
            }
            var p = source.Pending;
            if (p == null) { if (source.Stage != FishingCatchGuardStage.Idle) return null; }
            else
            {
                // Pending flags must fit the saved stage. IntentPending and CatchPermitted allow
                // neither a consumed permit nor an observation, AwaitingInventory needs a permit
                // without an observation, and CommitPending needs an observation. An unobserved
                // After must still equal Before, and the pending catch needs a free receipt slot.
                if (source.Stage == FishingCatchGuardStage.Idle || !g.Identity(p.Scope) || !Key(p.ReceiptId, 96) || p.Units < 1 || p.Units > maximumUnits || p.Before < 0 || p.Before > long.MaxValue - p.Units || g.Duplicate(p.Scope, p.ReceiptId) || n >= maximumReceipts || (p.InventoryObserved && !Delta(p.Before, p.After, p.Units)) || (!p.InventoryObserved && p.After != p.Before) || (source.Stage == FishingCatchGuardStage.CommitPending && !p.InventoryObserved) || ((source.Stage == FishingCatchGuardStage.IntentPending || source.Stage == FishingCatchGuardStage.CatchPermitted) && (p.PermitConsumed || p.InventoryObserved)) || (source.Stage == FishingCatchGuardStage.AwaitingInventory && (!p.PermitConsumed || p.InventoryObserved))) return null;
                g.pending = p.Copy(); g.restoredUncertain = true;
            }
            // The saved stage is not resumed: a pending catch always lands in TerminalHold with
            // RestoredUncertain, and without one the saved stop reason carries over. A snapshot
            // saved in AwaitingInventory comes back held, and only RecordInventory followed by
            // ConfirmCommitDurable can finish it.
            g.Revision = source.Revision; g.Stage = p == null ? FishingCatchGuardStage.Idle : FishingCatchGuardStage.TerminalHold; g.StopReason = p == null ? source.Stop : FishingCatchGuardStop.RestoredUncertain; return g;
        }
        /// <summary>
        /// An acknowledgement counts only if it reports an exact readback for this world, actor and
        /// run at the current Revision and carries the digest Capture would produce right now.
        /// </summary>
        bool Ack(FishingCatchDurableAck ack) { return ack.ExactSavedReadback && ack.World == world && ack.Actor == actor && ack.Run == run && ack.Revision == Revision && ack.Digest == Capture().Digest; }
        bool Identity(FishingCatchScope s)
        {
            // The attempt token must be the run id, a slash, then a number.
            if (!s.Valid || s.World != world || s.Actor != actor || s.Run != run || s.Fish != fish || s.Item != item || !s.Attempt.StartsWith(run + "/", StringComparison.Ordinal)) return false;
            string suffix = s.Attempt.Substring(run.Length + 1); int attempt;
            // NumberStyles.None and the round-trip comparison demand plain canonical digits from 1
            // to ReceiptLimit. With run "r1", "r1/3" passes, while "r1/03", "r1/+3" and "r1/33"
            // fail.
            return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out attempt) && attempt >= 1 && attempt <= ReceiptLimit && suffix == attempt.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A catch counts as a repeat if any committed row shares its receipt id, attempt token,
        /// float id or fish id.
        /// </summary>
        bool Duplicate(FishingCatchScope s, string receipt) { foreach (var r in committed) if (r.ReceiptId == receipt || r.Scope.Attempt == s.Attempt || r.Scope.FloatId == s.FloatId || r.Scope.FishId == s.FishId) return true; return false; }
        static bool Live(FishingCatchProvenance p) { return p.Scope.Valid && p.DriverEnabled && p.OwnerConfirmed && p.RegisteredOwnFloat && p.NativeOwnerIsActor && p.NativeGetCatchMatches && p.ThreatFree && p.DaylightConfirmed && p.InventoryUnlocked; }
        /// <summary>
        /// Exact growth only: before 10, after 13, units 3 passes, while an after of 12 or 14
        /// fails.
        /// </summary>
        static bool Delta(long before, long after, int units) { return before >= 0 && after >= before && units > 0 && after - before == units; }
        /// <summary>
        /// Requires a non-empty string within the limit, with no control, surrogate or format
        /// characters and no leading or trailing white space. Rejecting surrogates also rejects
        /// every character outside the Basic Multilingual Plane.
        /// </summary>
        internal static bool Key(string value, int maximum) { if (string.IsNullOrEmpty(value) || value.Length > maximum) return false; foreach (var c in value) if (char.IsControl(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format) return false; return !char.IsWhiteSpace(value[0]) && !char.IsWhiteSpace(value[value.Length - 1]); }
        struct DigestState
        {
            public StringBuilder B;
        }
        /// <summary>
        /// Builds canonical text with strings as length:text and numbers as value; and hashes it
        /// with SHA-256 into 64 uppercase hex characters. Changing the field order or adding a
        /// field changes every digest, so previously saved snapshots would fail Restore.
        /// </summary>
        public static string Digest(FishingReceiptGuardSnapshot snapshot)
        {
            if (snapshot == null) return "";
            var rows = snapshot.Committed; int n = rows == null ? -1 : rows.Count;
            // An empty result marks a snapshot that cannot be digested (null rows, more than
            // ReceiptLimit rows, or a missing or overlong string). It never equals a 64-character
            // stored digest.
            if (rows == null || n < 0 || n > ReceiptLimit) return "";
            var state = new DigestState { B = new StringBuilder(2048) };
            Separate(snapshot.Schema, ref state);
            if (!Add(snapshot.World, 64, ref state) || !Add(snapshot.Actor, 64, ref state) || !Add(snapshot.Run, 64, ref state) || !Add(snapshot.Fish, 96, ref state) || !Add(snapshot.Item, 96, ref state)) return "";
            Separate(snapshot.MaximumUnits, ref state); Separate(snapshot.MaximumReceipts, ref state); Separate(snapshot.Revision, ref state); Separate((int)snapshot.Stage, ref state); Separate((int)snapshot.Stop, ref state);
            // The presence marker before the optional pending block keeps snapshots with and
            // without one from producing the same text.
            Separate(snapshot.Pending == null ? 0 : 1, ref state);
            if (snapshot.Pending != null) { var p = snapshot.Pending; if (!Add(p.Scope, ref state) || !Add(p.ReceiptId, 96, ref state)) return ""; Separate(p.Units, ref state); Separate(p.Before, ref state); Separate(p.After, ref state); Separate(p.PermitConsumed ? 1 : 0, ref state); Separate(p.InventoryObserved ? 1 : 0, ref state); }
            Separate(n, ref state);
            for (int i = 0; i < n; i++) { var r = rows[i]; if (r == null || !Add(r.Scope, ref state) || !Add(r.ReceiptId, 96, ref state)) return ""; Separate(r.Units, ref state); Separate(r.Before, ref state); Separate(r.After, ref state); }
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(state.B.ToString()))).Replace("-", "");
        }
        static bool Add(string text, int max, ref DigestState state)
        {
            if (text == null || text.Length > max) return false;
            // The length prefix keeps adjacent strings unambiguous: "ab" then "c" gives 2:ab1:c,
            // unlike "a" then "bc", which gives 1:a2:bc.
            state.B.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
            return true;
        }
        static void Separate(long value, ref DigestState state)
        {
            state.B.Append(value.ToString(CultureInfo.InvariantCulture)).Append(';');
        }
        static bool Add(FishingCatchScope s, ref DigestState state) { return Add(s.World, 64, ref state) && Add(s.Actor, 64, ref state) && Add(s.Run, 64, ref state) && Add(s.Attempt, 96, ref state) && Add(s.Fish, 96, ref state) && Add(s.Item, 96, ref state) && Add(s.FloatId, 128, ref state) && Add(s.FishId, 128, ref state); }
    }
}
