/*
 * Defines the death policy switches and the texts for task and biome codes. It also holds the
 * durable two-phase recorder that moves one death from a pending slot into the commander's ledger.
 * Begin stores a captured incident in the pending store and proves it with a byte-for-byte
 * read-back. Commit adds the drop facts to that pending copy, appends a Recorded clone to the
 * ledger through Update, and only then marks the pending copy Recorded. Update is a
 * read-modify-write that backs up and replaces undecodable ledger bytes. TryLoad reads the same
 * slot without repairing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Fixed policy switches for the death flow; Active names the current mode, and the Legacy
    /// values describe the player-assisted mode that ModeFor falls back to.
    /// </summary>
    public static class DeathModel
    {
        public const DeathMode Active = DeathMode.SoulReturn;
        public const DeathMode LegacyMode = DeathMode.PlayerAssisted;

        public const bool AutomaticRespawn = true;
        public const bool LegacyAutomaticRespawn = false;
        public const bool SuccessorInheritsItems = false;
        public const bool SuccessorInheritsDeathRecords = true;
        public const bool SuccessorInheritsSoul = true;
        public const bool RecoveryNeedsExplicitOrder = false;
        public const bool LegacyRecoveryNeedsExplicitOrder = true;
        public const bool RecoveryNeedsConfirmationWhenRisky = true;

        // The default chooses the successor path. A disabled automatic return falls back to the
        // player-assisted mode.
        public static DeathMode ModeFor(bool autoRespawn)
        {
            return autoRespawn ? DeathMode.SoulReturn : DeathMode.PlayerAssisted;
        }

        /// <summary>
        /// DelayedReturn, and any enum value not named here, is not selectable; Describe marks
        /// DelayedReturn as unavailable.
        /// </summary>
        public static bool IsSelectable(DeathMode mode)
        {
            return mode == DeathMode.Final || mode == DeathMode.PlayerAssisted || mode == DeathMode.SoulReturn;
        }

        public static string Describe(DeathMode mode)
        {
            // Any value outside the four named modes throws instead of getting a text.
            switch (mode)
            {
                case DeathMode.Final: return "final";
                case DeathMode.DelayedReturn: return "delayed-return (unavailable: no persistent actor survives the body)";
                case DeathMode.PlayerAssisted: return "final body, player-assisted recovery (legacy)";
                case DeathMode.SoulReturn: return "final body, soul record, automatic respawn, tombstone, self-run recovery";
                default: throw new ArgumentOutOfRangeException("mode");
            }
        }
    }

    // Lookup keys for the recorded task and biome codes. A missing key falls back to the
    // general death texts.
    public static class DeathNameTexts
    {
        /// <summary>
        /// TaskKey and BiomeKey build keys with these prefixes, which must match the keys listed in
        /// All.
        /// </summary>
        public const string TaskPrefix = "death.task.";
        public const string BiomePrefix = "death.biome.";

        /// <summary>
        /// Keys must be unique: Build uses Dictionary.Add, and a duplicate would throw inside the
        /// static initializer and leave the whole type unusable.
        /// </summary>
        public static readonly DeathTexts.Entry[] All = new DeathTexts.Entry[]
        {
            new DeathTexts.Entry("death.task.follow", "идти за тобой", "following you"),
            new DeathTexts.Entry("death.task.stay", "стоять на месте", "staying in place"),
            new DeathTexts.Entry("death.task.guard", "охранять место", "guarding the place"),
            new DeathTexts.Entry("death.task.collect", "подбирать вещи", "picking up items"),
            new DeathTexts.Entry("death.task.equip", "экипироваться", "equipping gear"),
            new DeathTexts.Entry("death.task.drop", "выкладывать вещи", "putting my items down"),
            new DeathTexts.Entry("death.task.forage", "добыча ресурсов", "gathering resources"),
            new DeathTexts.Entry("death.task.economy", "хозяйственное поручение", "a household task"),
            new DeathTexts.Entry("death.task.build", "стройка", "building"),
            new DeathTexts.Entry("death.task.scout", "разведка", "scouting"),
            new DeathTexts.Entry("death.task.retreat", "возвращаться к тебе", "coming back to you"),
            new DeathTexts.Entry("death.biome.meadows", "Луга", "Meadows"),
            new DeathTexts.Entry("death.biome.blackforest", "Чёрный лес", "Black Forest"),
            new DeathTexts.Entry("death.biome.swamp", "Болото", "Swamp"),
            new DeathTexts.Entry("death.biome.mountain", "Горы", "Mountains"),
            new DeathTexts.Entry("death.biome.plains", "Равнины", "Plains"),
            new DeathTexts.Entry("death.biome.mistlands", "Туманные земли", "Mistlands"),
            new DeathTexts.Entry("death.biome.ashlands", "Пепельные земли", "Ashlands"),
            new DeathTexts.Entry("death.biome.deepnorth", "Глубокий север", "Deep North"),
            new DeathTexts.Entry("death.biome.ocean", "Океан", "Ocean"),
            new DeathTexts.Entry("death.biome.none", "не определён", "not determined"),
        };

        static Dictionary<string, DeathTexts.Entry> Build()
        {
            var index = new Dictionary<string, DeathTexts.Entry>(StringComparer.Ordinal);
            foreach (var entry in All) index.Add(entry.Key, entry);
            return index;
        }
        /// <summary>
        /// Static initializers run in textual order, so this must stay below All; placed above it,
        /// Build would iterate a null array.
        /// </summary>
        static readonly Dictionary<string, DeathTexts.Entry> Index = Build();

        public static bool Has(string key) { return Index.ContainsKey(key); }
        /// <summary>
        /// Checks this table first and hands unknown keys to DeathTexts.Ru; a null key throws from
        /// the dictionary lookup.
        /// </summary>
        public static string Ru(string key)
        {
            DeathTexts.Entry e;
            return Index.TryGetValue(key, out e) ? e.Ru : DeathTexts.Ru(key);
        }
        public static string En(string key)
        {
            DeathTexts.Entry e;
            return Index.TryGetValue(key, out e) ? e.En : DeathTexts.En(key);
        }
        /// <summary>
        /// Normalizes the recorded code: " Follow " becomes "death.task.follow"; null or blank
        /// yields just the prefix, which has no entry and so falls back to DeathTexts.
        /// </summary>
        public static string TaskKey(string recorded)
        {
            return TaskPrefix + (recorded ?? "").Trim().ToLowerInvariant();
        }
        public static string BiomeKey(string recorded)
        {
            return BiomePrefix + (recorded ?? "").Trim().ToLowerInvariant();
        }
        /// <summary>
        /// Formats with the invariant culture and treats null args as none; if the placeholders do
        /// not fit the arguments, such as {1} with a single argument, the unformatted text is
        /// returned.
        /// </summary>
        public static string FormatRu(string key, params object[] args)
        {
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, Ru(key), args ?? System.Array.Empty<object>()); }
            catch (FormatException) { return Ru(key); }
        }
        public static string FormatEn(string key, params object[] args)
        {
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, En(key), args ?? System.Array.Empty<object>()); }
            catch (FormatException) { return En(key); }
        }
    }

    // Result of the durable-first death commit (BeginDeathRecord -> drop -> Commit).
    public sealed class DeathBeginResult
    {
        public DeathBeginStatus Status;
        public DeathIncident Incident;
        /// <summary>
        /// Held means a pending incident now exists, either freshly recorded or left from an
        /// earlier call; Incident is set in both cases.
        /// </summary>
        public bool Held { get { return Status == DeathBeginStatus.Recorded || Status == DeathBeginStatus.Existing; } }
        public string Reason = "";
    }

    public sealed class DeathCommitResult
    {
        public DeathCommitStatus Status;
        public bool Recorded { get { return Status == DeathCommitStatus.Recorded; } }
        public string Reason = "";
        // The previously committed ledger was damaged and is now a valid empty one - history
        // loss of already-archived incidents.
        public bool LedgerRecovered;
    }

    /// <summary>
    /// Two-phase death persistence: Begin stores a pending incident, Commit moves it into the
    /// commander's ledger, and Update and TryLoad handle reads and writes of that ledger.
    /// </summary>
    public static class DeathRecorder
    {
        // Captures an incident exactly once. Pending records use the shared codec, so one
        // readback proves the complete outage-spanning state before the process may continue.
        public static DeathBeginResult Begin(IDeathPendingStore pending, long world, long commander,
            Func<DeathIncident> capture)
        {
            if (pending == null) throw new ArgumentNullException("pending");
            if (capture == null) throw new ArgumentNullException("capture");
            byte[] existing;
            // A failing read is reported as Corrupt instead of thrown, and capture is not called.
            try { existing = pending.Read(); }
            catch (Exception ex) { return new DeathBeginResult { Status = DeathBeginStatus.Corrupt, Reason = "unreadable: " + ex.GetType().Name }; }
            if (existing != null)
            {
                DeathIncident old;
                string oldReason;
                // A decodable pending incident for this world and commander is returned as it is,
                // so a repeated death event captures nothing new while that pending copy remains.
                if (DeathIncidentCodec.TryDecode(existing, world, commander, out old, out oldReason))
                    return new DeathBeginResult { Status = DeathBeginStatus.Existing, Incident = old };
                // Undecodable pending data is left in place and reported as Corrupt; nothing new
                // is written over it.
                return new DeathBeginResult { Status = DeathBeginStatus.Corrupt, Reason = oldReason };
            }
            DeathIncident incident;
            byte[] bytes;
            try
            {
                incident = capture();
                // The capture result is stamped with the caller's world and commander and gets a
                // fresh id if its own is invalid; a null result or an encode failure lands in the
                // catch as CaptureFailed.
                incident.WorldUid = world;
                incident.Commander = commander;
                if (!DeathIncident.ValidId(incident.Id)) incident.Id = DeathIncident.NewId();
                bytes = DeathIncidentCodec.Encode(incident);
            }
            catch (Exception ex)
            {
                return new DeathBeginResult { Status = DeathBeginStatus.CaptureFailed, Reason = ex.GetType().Name + ": " + ex.Message };
            }
            try
            {
                pending.Write(bytes);
                var readBack = pending.Read();
                // The write counts only if an immediate read returns byte-identical data; any
                // difference is WriteFailed.
                if (readBack == null || !readBack.AsSpan().SequenceEqual(bytes.AsSpan()))
                    return new DeathBeginResult { Status = DeathBeginStatus.WriteFailed, Reason = "read-back differs" };
            }
            catch (Exception ex)
            {
                return new DeathBeginResult { Status = DeathBeginStatus.WriteFailed, Reason = ex.GetType().Name };
            }
            return new DeathBeginResult { Status = DeathBeginStatus.Recorded, Incident = incident };
        }

        // The outage-spanning second phase: drops are already on the ground, the commander's
        // relationship gets the archive entry first, and only then is the pending copy
        // updated. The incident is marked Recorded before the final pending rewrite, and
        // ledger writes are idempotent. A failed ledger write stays Pending for the next attempt.
        public static DeathCommitResult Commit(IDeathPendingStore pending, IDeathLedgerStore ledgerStore,
            DeathIncident incident, DeathDropFacts drop)
        {
            if (pending == null || ledgerStore == null || incident == null) throw new ArgumentNullException();
            // Drop facts are copied only while the incident is before ItemsDropped, so a retried
            // Commit keeps the coordinates from the first call.
            if (incident.Phase < DeathPhase.ItemsDropped)
            {
                incident.Phase = DeathPhase.ItemsDropped;
                incident.DropX = drop.X; incident.DropY = drop.Y; incident.DropZ = drop.Z;
                incident.DropRadius = drop.Radius; incident.DroppedStacks = drop.Stacks;
                incident.DropWorldTicks = drop.WorldTicks;
            }
            string pendingReason;
            // The pending copy is made durable before the ledger is touched; if that fails,
            // nothing else changes.
            if (!WritePending(pending, incident, out pendingReason))
                return new DeathCommitResult { Status = DeathCommitStatus.PendingWriteFailed, Reason = pendingReason };
            // The pending copy already holds the drop facts, so an unavailable ledger leaves a
            // state that a later Commit can resume.
            if (!ledgerStore.Available)
                return new DeathCommitResult { Status = DeathCommitStatus.LedgerUnavailable, Reason = "commander character data unavailable" };
            string ledgerReason;
            bool recovered;
            if (!Update(ledgerStore, incident.WorldUid, incident.Commander, ledger =>
            {
                // The ledger receives a clone already marked Recorded; the caller's incident is
                // marked only after Update succeeds.
                var entry = DeathLedger.Clone(incident);
                entry.Phase = DeathPhase.Recorded;
                // Any result from Add other than Rejected counts as success.
                return ledger.Add(entry) != DeathLedgerChange.Rejected;
            }, out ledgerReason, out recovered))
                return new DeathCommitResult { Status = DeathCommitStatus.LedgerWriteFailed, Reason = ledgerReason, LedgerRecovered = recovered };
            incident.Phase = DeathPhase.Recorded;
            string ignored;
            // The outcome of this rewrite is ignored: the ledger already holds the entry, so the
            // commit reports Recorded even if the pending copy stays at ItemsDropped.
            WritePending(pending, incident, out ignored);
            return new DeathCommitResult { Status = DeathCommitStatus.Recorded, LedgerRecovered = recovered };
        }

        // Serialized read-modify-write of the commander's relationship slot: the mutation sees
        // the complete current ledger and the result becomes durable before this returns.
        // Damaged existing data is preserved as backup and replaced by a valid empty ledger.
        public static bool Update(IDeathLedgerStore store, long world, long commander,
            Func<DeathLedger, bool> mutate, out string reason, out bool recoveredDamaged)
        {
            reason = "";
            recoveredDamaged = false;
            if (store == null || mutate == null) { reason = "arguments"; return false; }
            if (!store.Available) { reason = "ledger unavailable"; return false; }
            DeathLedger ledger;
            try
            {
                var existing = store.Read();
                // No stored bytes means no history yet, so an empty ledger for this world and
                // commander is used.
                if (existing == null)
                {
                    ledger = new DeathLedger(world, commander);
                }
                else
                {
                    DeathLedger decoded;
                    string decodeReason;
                    if (DeathLedgerCodec.TryDecode(existing, world, commander, out decoded, out decodeReason))
                    {
                        ledger = decoded;
                    }
                    else
                    {
                        // The damaged bytes are copied to backup on a best-effort basis; a failing
                        // backup does not stop the reset to an empty ledger.
                        try { store.WriteBackup(existing); } catch (Exception) { }
                        ledger = new DeathLedger(world, commander);
                        recoveredDamaged = true;
                    }
                }
            }
            catch (Exception ex) { reason = "ledger unreadable: " + ex.GetType().Name; return false; }
            try
            {
                // A mutation that returns false aborts before anything is written.
                if (!mutate(ledger)) { reason = "rejected"; return false; }
                byte[] bytes;
                while (true)
                {
                    // Encode throws InvalidDataException when the ledger exceeds the size cap; the
                    // filter then drops the oldest incident and retries, and once TrimOldest
                    // returns false the exception reaches the outer catch as a write failure.
                    try { bytes = DeathLedgerCodec.Encode(ledger); break; }
                    catch (InvalidDataException) when (ledger.TrimOldest()) { }
                }
                store.Write(bytes);
                // Success requires a byte-identical read-back of what was just written.
                var verify = store.Read();
                if (verify == null || !verify.AsSpan().SequenceEqual(bytes.AsSpan())) { reason = "ledger read-back differs"; return false; }
                return true;
            }
            catch (Exception ex) { reason = "ledger write failed: " + ex.GetType().Name; return false; }
        }

        // Read-only access to the same committed slot. Unlike Update, a damaged state is reported
        // without being overwritten.
        public static bool TryLoad(IDeathLedgerStore store, long world, long commander,
            out DeathLedger ledger, out string reason)
        {
            ledger = null;
            reason = "";
            if (store == null || !store.Available) { reason = "ledger unavailable"; return false; }
            try
            {
                var existing = store.Read();
                // An empty slot is a valid empty ledger; a decode failure returns the codec's
                // reason and leaves the stored bytes unchanged.
                if (existing == null) { ledger = new DeathLedger(world, commander); return true; }
                return DeathLedgerCodec.TryDecode(existing, world, commander, out ledger, out reason);
            }
            catch (Exception ex) { reason = ex.GetType().Name; return false; }
        }

        /// <summary>
        /// Encodes, writes and reads back the pending incident; a mismatch or any exception yields
        /// false with a short reason instead of throwing.
        /// </summary>
        static bool WritePending(IDeathPendingStore pending, DeathIncident incident, out string reason)
        {
            reason = "";
            try
            {
                var bytes = DeathIncidentCodec.Encode(incident);
                pending.Write(bytes);
                var readBack = pending.Read();
                if (readBack == null || !readBack.AsSpan().SequenceEqual(bytes.AsSpan()))
                {
                    reason = "pending read-back differs";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { reason = ex.GetType().Name; return false; }
        }
    }
}
