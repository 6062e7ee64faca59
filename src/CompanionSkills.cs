/*
 * Gives a companion NPC its own native Skills component, redirects that component's level reads
 * and raises through Harmony prefixes into a per-companion store, and saves the store as a journal
 * byte packet on the companion's ZDO. Skill definitions and the total cap are cloned once from a
 * donor player into static state, and each instance then attaches a Skills proxy whose private
 * skill dictionary it shares by reflection. Every raise first captures a session fence from the
 * live ZDO and must still match it before Raise applies native XP math, records a bounded witness,
 * bumps the revision and Flush writes and reads back the packet. A mismatch in identity, owner or
 * stored packet marks the instance Failed and keeps a copy of the original packet instead of
 * overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core.SkillProgression;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
    internal sealed class CompanionSkills {
        /// <summary>
        /// Lets the static prefixes find the companion behind a proxy Skills component; keys are
        /// held weakly, so an entry does not keep a destroyed component alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Skills, CompanionSkills> Proxies = new ConditionalWeakTable<Skills, CompanionSkills>();
        private static readonly FieldInfo DataField = typeof(Skills).GetField("m_skillData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        private static readonly MethodInfo RebalanceMethod = typeof(Skills).GetMethod("RebalanceSkills", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(Skills.SkillType) }, null);
        /// <summary>
        /// Filled only by ConfigureNativeTemplate; each constructor copies the values present at
        /// that moment into its proxy's m_skills list.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, Skills.SkillDef> Definitions = new Dictionary<Skills.SkillType, Skills.SkillDef>();
        internal static string TemplateReason { get; private set; } = "Actual donor skill definitions not configured";
        private static bool templateReady;
        private static bool nativeUseTotalCap;
        private static float nativeTotalCap;
        internal const string JournalKey = "lc_skills_v1";
        private readonly CompanionHumanoid body;
        private readonly ZNetView view;
        private readonly Dictionary<Skills.SkillType, Skills.Skill> progress;
        /// <summary>
        /// Operation ids already applied, used to skip repeats in RaiseVerifiedOperation; Raise
        /// drops the oldest once 512 are held, and Flush saves the list in the journal.
        /// </summary>
        private readonly List<string> verifiedOperations = new List<string>(512);
        private readonly Queue<SkillGainWitness> gainWitnesses = new Queue<SkillGainWitness>(16);
        private long witnessSequence;
        /// <summary>
        /// Returns a copy taken at call time, so later raises do not change a snapshot the caller
        /// holds.
        /// </summary>
        internal ReadOnlyCollection<SkillGainWitness> GainWitnesses { get { return Array.AsReadOnly(gainWitnesses.ToArray()); } }
        internal string LastReason { get; private set; } = "Skills not loaded";
        private bool loaded;
        private long world;
        private long revision;
        /// <summary>
        /// -1 matches no real revision, so Flush always writes when nothing has been saved in this
        /// session.
        /// </summary>
        private long flushedRevision = -1L;
        private long actorUser;
        private long loadedOwner;
        private uint actorObject;
        private string npc = "";
        /// <summary>
        /// The exact bytes this instance last saw in or wrote to the ZDO; every write compares the
        /// live packet against it to detect outside changes.
        /// </summary>
        private byte[] savedPacket;
        private byte[] retainedFailurePacket;
        internal Skills Proxy { get; }
        internal bool Failed { get; private set; }
        internal byte[] RetainedFailurePacket { get { return retainedFailurePacket == null ? null : (byte[])retainedFailurePacket.Clone(); } }
        internal CompanionRunSkillObservation RunObservation { get; }
        /// <summary>
        /// Starting at -1 lets the first fixed-time step pass the now &lt;= last check, because
        /// valid times are never negative.
        /// </summary>
        private double lastRunStep = -1.0, lastSwimStep = -1.0;
        private float runImprove, swimImprove;
        internal CompanionSkills(CompanionHumanoid body) {
            this.body = body;
            view = body.GetComponent<ZNetView>();
            RunObservation = new CompanionRunSkillObservation(body);
            // Throws before anything is attached if the private dictionary type or the
            // RebalanceSkills signature differ from what the reflection code below casts and
            // invokes.
            if (DataField?.FieldType != typeof(Dictionary<Skills.SkillType, Skills.Skill>) || RebalanceMethod == null || RebalanceMethod.ReturnType != typeof(void)) {
                throw new InvalidOperationException("Reviewed Skills data/rebalance signatures changed");
            }
            Proxy = body.gameObject.AddComponent<Skills>();
            Proxy.m_skills = Definitions.Values.ToList();
            Proxy.m_useSkillCap = nativeUseTotalCap;
            Proxy.m_totalSkillCap = nativeTotalCap;
            // progress is the proxy's own private dictionary, not a copy, so native Skills methods
            // called on Proxy see every change made here.
            progress = (Dictionary<Skills.SkillType, Skills.Skill>)DataField.GetValue(Proxy);
            Proxies.Add(Proxy, this);
        }

        /// <summary>
        /// Builds into a local dictionary and replaces the static definitions only after every
        /// entry passes, so a rejected donor leaves the previous template untouched. None and All
        /// entries are skipped, and more than 26 entries, a null entry, a duplicate, or a negative
        /// or non-finite step rejects the whole donor. Only definitions, icons, descriptions and
        /// the cap are copied, never the donor's levels.
        /// </summary>
        internal static bool ConfigureNativeTemplate(Player donor) {
            var template = donor?.GetComponent<Skills>();
            if (template == null || template.m_skills == null || template.m_skills.Count > 26 || !CompanionSkillRules.Finite(template.m_totalSkillCap) || template.m_totalSkillCap <= 0f) {
                TemplateReason = "Actual donor Skills definitions/cap unavailable"; return false;
            }
            var defs = new Dictionary<Skills.SkillType, Skills.SkillDef>();
            foreach (var def in template.m_skills) {
                if (def == null) { TemplateReason = "Missing actual donor skill definition"; return false; }
                if (def.m_skill != Skills.SkillType.None && def.m_skill != Skills.SkillType.All) {
                    if (!CompanionSkillRules.IsConcreteSkill((int)def.m_skill) || defs.ContainsKey(def.m_skill) || !CompanionSkillRules.Finite(def.m_increseStep) || def.m_increseStep < 0f) {
                        TemplateReason = "Unknown/duplicate/invalid actual donor skill definition"; return false;
                    }
                    defs.Add(def.m_skill, new Skills.SkillDef { m_skill = def.m_skill, m_increseStep = def.m_increseStep, m_icon = def.m_icon, m_description = def.m_description });
                }
            }
            if (defs.Count == 0) { TemplateReason = "Donor has no concrete skill definitions"; return false; }
            Definitions.Clear(); foreach (var pair in defs) Definitions.Add(pair.Key, pair.Value);
            nativeUseTotalCap = template.m_useSkillCap;
            nativeTotalCap = template.m_totalSkillCap;
            templateReady = true; TemplateReason = "Actual donor definitions/cap cloned without donor earned XP or Player reference";
            return true;
        }
        /// <summary>
        /// Both prefixes return true for any Skills not registered in Proxies, so the original
        /// methods still run for player skills.
        /// </summary>
        internal static void Install(Harmony harmony) {
            var read = typeof(Skills).GetMethod("GetSkillLevel", new[] { typeof(Skills.SkillType) });
            var raise = typeof(Skills).GetMethod("RaiseSkill", new[] { typeof(Skills.SkillType), typeof(float) });
            if (read == null || read.ReturnType != typeof(float) || raise == null || raise.ReturnType != typeof(void)) {
                throw new InvalidOperationException("Reviewed Skills level/raise signatures changed");
            }
            harmony.Patch(read, prefix: new HarmonyMethod(typeof(CompanionSkills), nameof(ReadLevelPrefix)));
            harmony.Patch(raise, prefix: new HarmonyMethod(typeof(CompanionSkills), nameof(RaisePrefix)));
            CompanionRunSkillObservation.Install(harmony);
        }
        /// <summary>
        /// Returning false skips the original GetSkillLevel, leaving __result as the companion's
        /// own value.
        /// </summary>
        private static bool ReadLevelPrefix(Skills __instance, Skills.SkillType skillType, ref float __result) {
            if (!Proxies.TryGetValue(__instance, out var proxy)) return true;
            __result = proxy.ReadLevel(skillType);
            return false;
        }
        private static bool RaisePrefix(Skills __instance, Skills.SkillType skillType, float factor) {
            if (!Proxies.TryGetValue(__instance, out var proxy)) return true;
            proxy.RaiseDirect(skillType, factor, SkillGainSource.DirectNative);
            return false;
        }
        /// <summary>
        /// The fence is captured before ModifyRaiseSkill and checked again after it, so a change of
        /// world, owner or last command while status effects adjust the multiplier cancels the
        /// raise.
        /// </summary>
        internal bool RaiseCharacter(Skills.SkillType type, float value = 1f, SkillGainSource source = SkillGainSource.CharacterNative) {
            if (!ActionReady()) return false;
            if (!CaptureFence(out var fence)) return false;
            if (!CompanionSkillRules.IsConcreteSkill((int)type) || !CompanionSkillRules.Finite(value) || value < 0f) return false;
            float status = 1f;
            body.GetSEMan().ModifyRaiseSkill(type, ref status);
            return SameFence(fence) && Raise(type, value, status, true, fence, source: source);
        }
        /// <summary>
        /// Uses a status multiplier of 1 with applyStatus false, so status effects do not scale
        /// direct raises; value validation is left to TryNativeFactor inside Raise.
        /// </summary>
        internal bool RaiseDirect(Skills.SkillType type, float value = 1f, SkillGainSource source = SkillGainSource.DirectNative) {
            if (!ActionReady()) return false;
            return CaptureFence(out var fence) && Raise(type, value, 1f, false, fence, source: source);
        }
        /// <summary>
        /// An id already in verifiedOperations grants no XP again and only returns the result of
        /// flushing the current state.
        /// </summary>
        internal bool RaiseVerifiedOperation(Skills.SkillType type, float value, string operationId) {
            if (!ActionReady()) return false;
            if (!CaptureFence(out var fence)) return false;
            if (!SkillJournal.OperationId(operationId) || !Definitions.ContainsKey(type)) return false;
            if (verifiedOperations.Contains(operationId)) return Flush(fence);
            float status = 1f; body.GetSEMan().ModifyRaiseSkill(type, ref status);
            return SameFence(fence) && Raise(type, value, status, true, fence, operationId, SkillGainSource.VerifiedModuleWork);
        }
        /// <summary>
        /// Checks with a preview on a copied SkillProgress before touching the live skill, so
        /// invalid progress or an exhausted revision fails without changing memory. A failure after
        /// the native Raise sets Failed and skips Flush, leaving the saved journal as it was.
        /// </summary>
        private bool Raise(Skills.SkillType type, float value, float status, bool applyStatus, SkillSessionFence fence, string operationId = null, SkillGainSource source = SkillGainSource.CharacterNative) {
            if (!SameFence(fence) || !Definitions.TryGetValue(type, out var definition) || !CompanionSkillRules.IsConcreteSkill((int)type)) return false;
            float rate = Game.m_skillGainRate;
            if (!CompanionSkillRules.TryNativeFactor(value, status, definition.m_increseStep, rate, applyStatus, out var factor, out float requested)) {
                LastReason = "Invalid native action/SE/world XP factor; no experience granted"; return false;
            }
            bool hadPrevious = progress.TryGetValue(type, out var previous);
            // Kept both to detect whether anything changed and as the before value in the witness.
            var previousProgress = hadPrevious ? new SkillProgress((int)type, previous.m_level, previous.m_accumulator) : new SkillProgress((int)type, 0f, 0f);
            if (!CompanionSkillRules.PreviewNativeRaise(previousProgress, definition.m_increseStep, factor, rate, out _)) { Failed = true; LastReason = "Actual skill progress/next XP invalid; original journal retained"; return false; }
            if (revision == long.MaxValue) { Failed = true; LastReason = "Skill revision exhausted; no new experience granted"; return false; }
            // A new skill entry is created only after the preview passed, so a rejected raise adds
            // no empty row.
            if (!hadPrevious) { previous = new Skills.Skill(definition); progress.Add(type, previous); }
            bool levelUp = previous.Raise(factor);
            // Calls the native private RebalanceSkills only on a level-up while the donor cap is
            // enabled.
            if (levelUp && nativeUseTotalCap) Rebalance(type);
            if (!ValidProgress()) { Failed = true; LastReason = "Native skill transition invalid; retained for review"; return false; }
            if (operationId != null) {
                if (verifiedOperations.Count >= 512) verifiedOperations.RemoveAt(0);
                verifiedOperations.Add(operationId);
            }
            // A verified operation counts as a change even with zero XP, so its id is still
            // persisted and later repeats are recognised.
            bool changed = operationId != null || previousProgress.Level != previous.m_level || previousProgress.Accumulator != previous.m_accumulator;
            bool saved = false;
            bool result = true;
            if (changed) {
                revision++;
                saved = Flush(fence);
                result = saved;
            } else {
                // An unchanged raise bumps no revision and writes nothing, yet still returns true.
                LastReason = previous.m_level >= 100f ? "Actual native level cap reached" : "Actual action had zero native XP; no scripted grant";
            }
            // A witness is queued for every raise that reaches this point, changed or not, keeping
            // the newest 16; the sequence stops growing at long.MaxValue.
            if (gainWitnesses.Count >= 16) gainWitnesses.Dequeue();
            if (witnessSequence < long.MaxValue) { witnessSequence++; }
            gainWitnesses.Enqueue(new SkillGainWitness(witnessSequence, Time.frameCount, source, previousProgress, new SkillProgress((int)type, previous.m_level, previous.m_accumulator), value, status, applyStatus, definition.m_increseStep, factor, rate, requested, levelUp, saved, revision, operationId ?? ""));
            return result;
        }
        /// <summary>
        /// Applies status-effect level modifiers to the stored level, then floors it; for example a
        /// stored 12.7 raised by an effect adding 3 gives 15.7 and returns 15.
        /// </summary>
        private float ReadLevel(Skills.SkillType type) {
            if (type == Skills.SkillType.None || !CompanionSkillRules.IsConcreteSkill((int)type) || !EnsureLoaded()) return 0f;
            float level = progress.TryGetValue(type, out var stored) ? stored.m_level : 0f;
            body.GetSEMan().ModifySkillLevel(type, ref level);
            if (!CompanionSkillRules.Finite(level)) { Failed = true; LastReason = "Actual SE skill level invalid"; return 0f; }
            return Mathf.Floor(level);
        }
        internal float GetFactor(Skills.SkillType type) => Proxy.GetSkillFactor(type);
        internal float GetRandomFactor(Skills.SkillType type) => Proxy.GetRandomSkillFactor(type);
        /// <summary>
        /// Rows are ordered by numeric skill type and use the unmodified stored level next to the
        /// floored status-adjusted level; the factor is level / 100 clamped to 0..1, so 150 gives
        /// 1. A ReadLevel failure or an invalid row stops the snapshot and returns the reason.
        /// </summary>
        internal bool TryGetLevels(out SkillLevelsSnapshot snapshot, out string reason) {
            snapshot = null; reason = "";
            if (!body.StateReady || !EnsureLoaded() || !ValidProgress()) { reason = LastReason; return false; }
            var rows = new List<SkillLevelView>(Definitions.Count);
            foreach (var pair in Definitions.OrderBy(p => (int)p.Key)) {
                bool has = progress.TryGetValue(pair.Key, out var sk); float level = ReadLevel(pair.Key);
                if (Failed) { reason = LastReason; return false; }
                var row = new SkillLevelView((int)pair.Key, has ? sk.m_level : 0f, level, Mathf.Clamp01(level / 100f), has ? sk.m_accumulator : 0f, has ? sk.GetLevelPercentage() : 0f, has);
                if (!row.Valid) { Failed = true; LastReason = reason = "Invalid native skill query; original journal retained"; return false; }
                rows.Add(row);
            }
            snapshot = new SkillLevelsSnapshot(world, npc, revision, nativeUseTotalCap, nativeTotalCap, Proxy.GetTotalSkill(), rows);
            return true;
        }
        /// <summary>
        /// Accumulates dt across calls and raises one point only once the total exceeds 1, then
        /// resets it; with dt 0.02 the fiftieth step totals 1.0, which is not enough, so a raise
        /// normally comes on the next qualifying step. Run needs horizontal speed squared above
        /// 0.01 while swim uses full 3D velocity, and a time not later than the last step rejects
        /// repeat calls within one fixed step.
        /// </summary>
        internal bool ObserveMovement(bool run, float dt) {
            if (!ActionReady() || !CompanionSkillRules.Finite(dt) || dt <= 0f || dt > 1f || !body.CanMove()) return false;
            Vector3 velocity = body.GetVelocity(); double now = Time.fixedTimeAsDouble;
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0 || !CompanionSkillRules.Finite(velocity.x) || !CompanionSkillRules.Finite(velocity.y) || !CompanionSkillRules.Finite(velocity.z)) return false;
            if (run) {
                if (!RunObservation.TryConsume(dt, lastRunStep)) return false;
                if (!body.IsRunning() || !body.IsOnGround() || body.IsSwimming() || velocity.x * velocity.x + velocity.z * velocity.z <= 0.01f || now <= lastRunStep) return false;
                lastRunStep = now; runImprove += dt; if (runImprove <= 1f) return true; runImprove = 0f;
                return RaiseCharacter(Skills.SkillType.Run, 1f, SkillGainSource.RunMovement);
            }
            if (!body.IsSwimming() || velocity.sqrMagnitude <= 0.01f || now <= lastSwimStep) return false;
            lastSwimStep = now; swimImprove += dt; if (swimImprove <= 1f) return true; swimImprove = 0f;
            return RaiseCharacter(Skills.SkillType.Swim, 1f, SkillGainSource.SwimMovement);
        }
        internal bool ReadyForControl => EnsureLoaded();
        private bool ActionReady() => body.enabled && body.gameObject.activeInHierarchy && body.StateReady && !body.PersistenceError && !body.Survival.Failed && !body.IsDead() && EnsureLoaded();
        /// <summary>
        /// Works only for the owning instance with no peer connections. The first success binds the
        /// world UID, lc_id and ZDO uid, and any later difference fails with the saved packet
        /// retained. Once loaded, a different ZDO owner or a stored packet differing from
        /// savedPacket means an outside write and fails, keeping that live packet.
        /// </summary>
        private bool CurrentIdentity() {
            if (Failed || !templateReady || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return false;
            var z = view.GetZDO(); var id = z.GetString("lc_id", ""); long worldUid = ZNet.instance.GetWorldUID();
            if (worldUid == 0 || !SkillJournal.Text(id, 64)) return false;
            if (world != 0 && (world != worldUid || npc != id || actorUser != z.m_uid.UserID || actorObject != z.m_uid.ID)) { RetainFailure("Skills identity changed; previous state and original packet retained", savedPacket); return false; }
            if (loaded && (loadedOwner != z.GetOwner() || !PacketEquals(z.GetByteArray(JournalKey, null), savedPacket))) { RetainFailure("Skill owner or saved packet changed outside tracked session; original retained", z.GetByteArray(JournalKey, null)); return false; }
            if (world == 0) { world = worldUid; npc = id; actorUser = z.m_uid.UserID; actorObject = z.m_uid.ID; }
            return true;
        }
        private bool CaptureFence(out SkillSessionFence fence) {
            fence = default(SkillSessionFence);
            if (!CurrentIdentity()) return false;
            var z = view.GetZDO();
            // lc_last_command is part of the fence, so a new command between capture and commit
            // makes SameFence reject the pending change.
            fence = new SkillSessionFence(world, npc, z.m_uid.UserID, z.m_uid.ID, z.GetOwner(), z.GetLong("lc_last_command", 0L));
            return fence.Valid;
        }
        /// <summary>
        /// Rebuilds a fence from the live ZDO and world and compares it with the captured one; a
        /// Failed instance never matches.
        /// </summary>
        private bool SameFence(SkillSessionFence fence) {
            if (Failed || !fence.Valid || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return false;
            var z = view.GetZDO();
            return fence.Same(new SkillSessionFence(ZNet.instance.GetWorldUID(), z.GetString("lc_id", ""), z.m_uid.UserID, z.m_uid.ID, z.GetOwner(), z.GetLong("lc_last_command", 0L)));
        }
        /// <summary>
        /// Two nulls are equal, and arrays longer than 65536 bytes are treated as unequal even if
        /// identical.
        /// </summary>
        private static bool PacketEquals(byte[] first, byte[] second) {
            if (first == null) return second == null;
            if (second == null || first.Length != second.Length || first.Length > 65536) return false;
            for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
            return true;
        }
        /// <summary>
        /// Only the first retained packet is kept, and packets over 65536 bytes are not copied;
        /// resetting flushedRevision forces a full comparison on any later flush.
        /// </summary>
        private void RetainFailure(string reason, byte[] original) {
            Failed = true; LastReason = reason; flushedRevision = -1L;
            if (retainedFailurePacket == null && original != null && original.Length <= 65536) retainedFailurePacket = (byte[])original.Clone();
        }
        /// <summary>
        /// Loads lazily on first use and afterwards only re-checks identity.
        /// </summary>
        private bool EnsureLoaded() => CurrentIdentity() && !Failed && (loaded || Load());
        /// <summary>
        /// Decodes against the bound world and id, rejects records whose skill has no donor
        /// definition, then re-checks fence and packet so memory is replaced only if the ZDO did
        /// not change during decoding. A missing packet leaves no journal, so progress is empty at
        /// revision 0 and flushedRevision stays -1, making the first flush write.
        /// </summary>
        internal bool Load() {
            if (!CaptureFence(out var fence)) return false;
            if (Failed) return false;
            var z = view.GetZDO(); var packet = z.GetByteArray(JournalKey, null);
            if (!CompanionSkillCodec.TryDecode(packet, world, npc, out var journal, out var reason)) { RetainFailure(reason, packet); return false; }
            if (journal != null && journal.Records.Any(r => !Definitions.ContainsKey((Skills.SkillType)r.Type))) { RetainFailure("Saved skill has no actual donor definition; original retained", packet); return false; }
            if (!SameFence(fence) || !PacketEquals(view.GetZDO().GetByteArray(JournalKey, null), packet)) { RetainFailure("Skill load fence changed; in-memory progress not applied", packet); return false; }
            progress.Clear(); if (journal != null) foreach (var r in journal.Records) progress.Add((Skills.SkillType)r.Type, new Skills.Skill(Definitions[(Skills.SkillType)r.Type]) { m_level = r.Level, m_accumulator = r.Accumulator });
            verifiedOperations.Clear(); if (journal != null) verifiedOperations.AddRange(journal.VerifiedOperations);
            revision = journal != null ? journal.Revision : 0L; runImprove = swimImprove = 0f; lastRunStep = lastSwimStep = -1.0; gainWitnesses.Clear(); witnessSequence = 0L; savedPacket = packet == null ? null : (byte[])packet.Clone(); flushedRevision = packet == null ? -1L : revision; loadedOwner = fence.OwnerId; loaded = true; LastReason = "Actual NPC skills loaded; no Player XP copied"; return true;
        }
        internal bool Flush() => EnsureLoaded() && CaptureFence(out var fence) && Flush(fence);
        /// <summary>
        /// Bumps the revision with no XP change so a modified skill table is written even though no
        /// raise occurred.
        /// </summary>
        internal bool PersistTableChange() {
            if (!ActionReady() || !CaptureFence(out var fence) || !ValidProgress()) { if (!Failed) LastReason = "Skill table not persisted: body not ready or table invalid"; return false; }
            if (revision == long.MaxValue) { Failed = true; LastReason = "Skill revision exhausted; table change not saved"; return false; }
            revision++; return Flush(fence);
        }
        /// <summary>
        /// Skips the write when this revision was already saved and the ZDO still holds
        /// savedPacket. Otherwise it checks fence and live packet before Set and again after
        /// reading back, so an outside change or a readback that differs from the written bytes
        /// fails without overwriting further.
        /// </summary>
        private bool Flush(SkillSessionFence fence) {
            if (!EnsureLoaded() || !ValidProgress()) return false;
            if (!SameFence(fence)) { RetainFailure("Skill mutation session changed before persistence; previous packet retained", savedPacket); return false; }
            if (revision == flushedRevision && PacketEquals(view.GetZDO().GetByteArray(JournalKey, null), savedPacket)) { LastReason = "Actual earned native XP persisted"; return true; }
            var packet = CompanionSkillCodec.Encode(new SkillJournal { WorldUid = world, NpcId = npc, Revision = revision, VerifiedOperations = verifiedOperations.ToArray(), Records = progress.Select(p => new SkillProgress((int)p.Key, p.Value.m_level, p.Value.m_accumulator)).ToArray() });
            var current = view.GetZDO().GetByteArray(JournalKey, null);
            if (!SameFence(fence) || !PacketEquals(current, savedPacket)) { RetainFailure("Skill session/primary packet changed before Set; primary untouched", current); return false; }
            // A clone is kept before Set so the readback comparison uses the bytes exactly as
            // encoded.
            var installed = (byte[])packet.Clone(); view.GetZDO().Set(JournalKey, packet);
            var readback = view.GetZDO().GetByteArray(JournalKey, null);
            if (!SameFence(fence) || !PacketEquals(installed, readback)) { RetainFailure("Native skill journal save scope/readback not acknowledged; no rollback across authority boundary", current); return false; }
            savedPacket = installed; flushedRevision = revision; LastReason = "Actual earned native XP persisted"; return true;
        }
        /// <summary>
        /// Accepts at most 24 entries, each with a definition for the same skill type as its key
        /// and valid level and accumulator.
        /// </summary>
        private bool ValidProgress() => progress.Count <= 24 && progress.All(p => p.Value.m_info != null && p.Value.m_info.m_skill == p.Key && new SkillProgress((int)p.Key, p.Value.m_level, p.Value.m_accumulator).Valid);
        /// <summary>
        /// Passes the raised skill to the native RebalanceSkills on the proxy through the
        /// MethodInfo checked in the constructor.
        /// </summary>
        private void Rebalance(Skills.SkillType raised) => RebalanceMethod.Invoke(Proxy, new object[] { raised });
    }
}
