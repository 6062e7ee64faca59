/*
 * Tracks the single staging chest a companion may build for goals, decides what to do about it,
 * and persists it. StagingRegistry holds at most one StagingChest per world and NPC and moves it
 * through Planned, Placed and Ready to Gone or Retired; its methods return false instead of
 * throwing when the current state does not allow a step. StagingRules.Decide maps facts about the
 * entry, a permitted container in range, consent, materials and the commander into one action or
 * block reason. StagingRegistryCodec writes the registry as a bounded binary body followed by a
 * SHA-256 digest, and reads it back only after digest, layout, entry rules and requested identity
 * all check out.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class StagingChest
    {
        public const string DefaultPurpose = "goalloop.staging";
        public string Purpose = DefaultPurpose;
        public string GoalId = "";
        public string ChestKey = "";
        public string Resource = "";
        public float X, Y, Z;
        /// <summary>
        /// Ticks are 100-nanosecond units, since Fresh divides their difference by 10,000,000 to
        /// get seconds; ValidEntry requires ObservedTicks not earlier than PlacedTicks.
        /// </summary>
        public long PlacedTicks;
        public long ObservedTicks;
        public StagingState State;
        /// <summary>
        /// Uses counts successful Use calls and is capped at 100,000 by both Use and ValidEntry.
        /// </summary>
        public int Uses;
        public StagingChest Copy() => (StagingChest)MemberwiseClone();
    }

    public sealed class StagingRegistry
    {
        public long World;
        public string Npc = "";
        public StagingChest Entry;
        /// <summary>
        /// Gone and Retired entries stay stored but are no longer live, so TryPlan may replace
        /// them.
        /// </summary>
        public bool HasLiveEntry => Entry != null && Entry.State != StagingState.Gone && Entry.State != StagingState.Retired;

        // Two-phase plan: reserves the single entry. The caller places/build and marks it.
        public bool TryPlan(string goalId, string resource, float x, float y, float z, long nowTicks, out string reason)
        {
            reason = "";
            // Any live entry blocks a new plan, whichever goal it belongs to.
            if (HasLiveEntry) { reason = "entry exists"; return false; }
            if (!GoalLoopRules.ValidId(goalId) || !GoalLoopRules.SupportedResource(resource)
                || !GoalLoopRules.FinitePoint(x, y, z) || nowTicks <= 0) { reason = "invalid"; return false; }
            // The entry starts Planned with an empty ChestKey, which ValidEntry requires for that
            // state.
            Entry = new StagingChest { GoalId = goalId, Resource = resource, X = x, Y = y, Z = z,
                PlacedTicks = nowTicks, ObservedTicks = nowTicks, State = StagingState.Planned };
            return true;
        }

        public bool MarkPlaced(string chestKey, long nowTicks)
        {
            // A placed chest needs a nonempty id:hash key, since ValidEntry demands one in every
            // state except Planned.
            if (Entry == null || Entry.State != StagingState.Planned
                || !GoalLoopRules.ValidKey(chestKey, false)) return false;
            Entry.ChestKey = chestKey; Entry.State = StagingState.Placed;
            Entry.ObservedTicks = nowTicks; return true;
        }
        public bool MarkReady(long nowTicks)
        {
            if (Entry == null || Entry.State != StagingState.Placed) return false;
            Entry.State = StagingState.Ready; Entry.ObservedTicks = nowTicks; return true;
        }
        public void Observe(bool present, bool areaLoaded, long nowTicks)
        {
            // Planned entries have no chest to observe yet. Presence only refreshes ObservedTicks;
            // absence marks Gone only for a Ready entry in a loaded area, so a Placed entry that
            // vanishes keeps its state.
            if (Entry == null || Entry.State == StagingState.Gone || Entry.State == StagingState.Retired
                || Entry.State == StagingState.Planned) return;
            if (present) Entry.ObservedTicks = nowTicks;
            else if (areaLoaded && Entry.State == StagingState.Ready) Entry.State = StagingState.Gone;
            // Unloaded is unknown. Never mark gone without area authority.
        }
        public bool Abandon()
        {
            // Only a Planned entry, which has no chest behind it, is removed outright.
            if (Entry == null || Entry.State != StagingState.Planned) return false;
            Entry = null; return true;
        }
        public bool Retire()
        {
            // Retires a Placed, Ready or Gone entry; a Planned one is dropped through Abandon or
            // ReleaseUnfinished instead.
            if (Entry == null || Entry.State == StagingState.Retired || Entry.State == StagingState.Planned) return false;
            Entry.State = StagingState.Retired; return true;
        }
        // Release only unfinished infrastructure. A Ready chest remains until confirmed gone.
        public bool ReleaseUnfinished()
        {
            // A Planned entry is removed and a Placed one retired; Ready, Gone and Retired entries
            // stay unchanged and the call returns false.
            if (Entry == null) return false;
            if (Entry.State == StagingState.Planned) { Entry = null; return true; }
            if (Entry.State == StagingState.Placed) { Entry.State = StagingState.Retired; return true; }
            return false;
        }
        public bool Use(string goalId)
        {
            if (Entry == null || Entry.State != StagingState.Ready
                || !GoalLoopRules.ValidId(goalId) || Entry.Uses >= 100000) return false;
            // Rebinds a Ready chest to the given goal, overwriting GoalId, so later goals can
            // reuse it.
            Entry.GoalId = goalId; Entry.Uses++; return true;
        }
        /// <summary>
        /// Fresh means observed no more than 600 seconds, 6,000,000,000 ticks, ago; a clock earlier
        /// than ObservedTicks counts as not fresh.
        /// </summary>
        public bool Fresh(long nowTicks) => Entry != null && nowTicks >= Entry.ObservedTicks
            && (nowTicks - Entry.ObservedTicks) / 10000000d <= 600d;

        /// <summary>
        /// The entry is copied too, so the clone can change without touching this registry.
        /// </summary>
        public StagingRegistry Copy() => new StagingRegistry
        { World = World, Npc = Npc, Entry = Entry?.Copy() };
    }

    public readonly struct StagingDecision
    {
        public StagingDecisionKind Kind { get; }
        public GoalBlock Block { get; }
        public StagingDecision(StagingDecisionKind kind, GoalBlock block) { Kind = kind; Block = block; }
        /// <summary>
        /// Of pairs a kind with no block; Stop always pairs the Blocked kind with a reason.
        /// </summary>
        public static StagingDecision Of(StagingDecisionKind kind) => new StagingDecision(kind, GoalBlock.None);
        public static StagingDecision Stop(GoalBlock block) => new StagingDecision(StagingDecisionKind.Blocked, block);
    }

    public static class StagingRules
    {
        public static StagingDecision Decide(in StagingFacts f)
        {
            // Precedence: a permitted container in range wins outright, then the registered
            // entry's state, then the conditions for placing a new chest.
            if (f.PermittedInRange) return StagingDecision.Of(StagingDecisionKind.UsePermitted);
            if (f.HasEntry)
            {
                switch (f.EntryState)
                {
                    // A present Ready chest without a valid grant is re-registered only with
                    // consent; one farther than 25 units, or at a NaN distance, blocks. An absent
                    // Ready chest in an unloaded area is Unverified; in a loaded area it falls
                    // through to placement.
                    case StagingState.Ready:
                        if (f.EntryPresent)
                        {
                            if (!f.EntryGrantOk) return f.Consent ? StagingDecision.Of(StagingDecisionKind.RegisterGrant)
                                : StagingDecision.Stop(GoalBlock.NeedContainer);
                            if (f.EntryDistance > 25f
                                || float.IsNaN(f.EntryDistance))
                                return StagingDecision.Stop(GoalBlock.NeedContainer);
                            return StagingDecision.Of(StagingDecisionKind.UseRegistered);
                        }
                        if (!f.EntryAreaLoaded) return StagingDecision.Stop(GoalBlock.Unverified);
                        break;
                    case StagingState.Placed:
                        // A standing Placed chest still needs a grant, so the outcome turns on
                        // consent; while absent in a loaded area its build is awaited.
                        if (f.EntryPresent)
                            return f.Consent ? StagingDecision.Of(StagingDecisionKind.RegisterGrant)
                                : StagingDecision.Stop(GoalBlock.NeedContainer);
                        if (!f.EntryAreaLoaded) return StagingDecision.Stop(GoalBlock.Unverified);
                        return StagingDecision.Of(StagingDecisionKind.WaitBuilding);
                    // A planned entry exists; never duplicate it.
                    case StagingState.Planned: return StagingDecision.Of(StagingDecisionKind.WaitBuilding);
                }
                // Missing or released entries fall through to placement consideration.
            }
            // The first failing condition decides: consent, no earlier placement for this goal,
            // building readiness, a known positive material need that is met along with a usable
            // tool, and finally the commander nearby.
            if (!f.Consent) return StagingDecision.Stop(GoalBlock.NeedContainer);
            if (f.PlacedForThisGoal) return StagingDecision.Stop(GoalBlock.StagingFailed);
            if (!f.BuildingReady) return StagingDecision.Stop(GoalBlock.StagingFailed);
            if (!f.MaterialsKnown || f.MaterialNeed < 1 || f.MaterialHave < f.MaterialNeed || !f.ToolOk)
                return StagingDecision.Stop(GoalBlock.StagingMaterials);
            if (!f.CommanderNear) return StagingDecision.Of(StagingDecisionKind.NeedCommander);
            return StagingDecision.Of(StagingDecisionKind.PlaceNew);
        }
    }

    public static class StagingRegistryCodec
    {
        public const string Key = "lc_goalstage_v1";
        public const int Magic = 0x4753544C;
        public const int Version = 1;
        /// <summary>
        /// MaximumBytes bounds the whole record including the 32-byte digest; Encode checks its
        /// body against it and TryDecode rejects lengths outside MinimumBytes to MaximumBytes
        /// before hashing.
        /// </summary>
        public const int MaximumBytes = 384;
        public const int DigestBytes = 32;
        public const int MinimumBytes = 40;

        public static byte[] Encode(StagingRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // Validating before writing keeps Encode from producing a record that TryDecode would
            // reject as a bad entry.
            if (registry.World == 0 || registry.Npc == null || registry.Npc.Length == 0
                || registry.Npc.Length > 64 || (registry.Entry != null && !ValidEntry(registry.Entry)))
                throw new InvalidDataException("Invalid staging registry");
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed, and disposal
                // flushes the writer, so the digest lands after the last body byte.
                using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // Layout: Int32 magic, Int32 version, Int64 world, length-prefixed UTF-8 NPC
                    // name, a presence flag, then the entry's four strings, three floats, two
                    // Int64 tick values, the state as one byte and the Int32 use count.
                    w.Write(Magic); w.Write(Version); w.Write(registry.World); w.Write(registry.Npc);
                    w.Write(registry.Entry != null);
                    if (registry.Entry != null)
                    {
                        var e = registry.Entry;
                        w.Write(e.Purpose); w.Write(e.GoalId); w.Write(e.ChestKey); w.Write(e.Resource);
                        w.Write(e.X); w.Write(e.Y); w.Write(e.Z); w.Write(e.PlacedTicks); w.Write(e.ObservedTicks);
                        w.Write((byte)e.State); w.Write(e.Uses);
                    }
                }
                byte[] body = stream.ToArray();
                if (body.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Staging registry too large");
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] digest = sha.ComputeHash(body);
                    // The stream position is still at the body's end, so the digest is appended
                    // after it.
                    stream.Write(digest, 0, digest.Length);
                }
                return stream.ToArray();
            }
        }

        public static bool ValidEntry(StagingChest e)
        {
            // Besides field ranges, a Planned entry must have an empty ChestKey and every other
            // state a nonempty one.
            return e != null && e.Purpose == StagingChest.DefaultPurpose && GoalLoopRules.ValidId(e.GoalId)
                && GoalLoopRules.ValidKey(e.ChestKey, true) && GoalLoopRules.SupportedResource(e.Resource)
                && GoalLoopRules.FinitePoint(e.X, e.Y, e.Z) && Enum.IsDefined(typeof(StagingState), e.State)
                && e.PlacedTicks > 0 && e.ObservedTicks >= e.PlacedTicks && e.Uses >= 0
                && e.Uses <= 100000
                && (e.State == StagingState.Planned ? e.ChestKey.Length == 0 : e.ChestKey.Length > 0);
        }

        public static bool TryDecode(byte[] bytes, long world, string npc, out StagingRegistry registry, out string reason)
        {
            registry = null; reason = "";
            // Null input means nothing is stored yet, so decoding succeeds with an empty registry
            // for the requested identity.
            if (bytes == null) { registry = new StagingRegistry { World = world, Npc = npc }; return true; }
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) { reason = "size"; return false; }
            // Truncated or malformed bodies raise exceptions such as EndOfStreamException; the
            // listed types become a false result whose reason is the exception type name.
            try
            {
                int bodyLength = bytes.Length - DigestBytes;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] expected = sha.ComputeHash(bytes, 0, bodyLength);
                    int diff = 0;
                    // Differences are OR-ed over all 32 digest bytes, so the comparison does not
                    // stop at the first mismatch.
                    for (int i = 0; i < DigestBytes; i++) diff |= expected[i] ^ bytes[bodyLength + i];
                    if (diff != 0) { reason = "checksum"; return false; }
                }
                using (var body = new MemoryStream(bytes, 0, bodyLength, false))
                using (var r = new BinaryReader(body, Encoding.UTF8))
                {
                    // Fields are read in exactly the order Encode writes them.
                    if (r.ReadInt32() != Magic) { reason = "magic"; return false; }
                    if (r.ReadInt32() != Version) { reason = "schema"; return false; }
                    var result = new StagingRegistry { World = r.ReadInt64(), Npc = r.ReadString() };
                    if (result.Npc.Length > 64) { reason = "npc"; return false; }
                    if (r.ReadBoolean())
                    {
                        var e = new StagingChest
                        {
                            Purpose = r.ReadString(), GoalId = r.ReadString(), ChestKey = r.ReadString(),
                            Resource = r.ReadString(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                            PlacedTicks = r.ReadInt64(), ObservedTicks = r.ReadInt64(),
                            State = (StagingState)r.ReadByte(), Uses = r.ReadInt32()
                        };
                        // The state byte is cast without checks, so ValidEntry's defined-value
                        // test is what rejects unknown states.
                        if (!ValidEntry(e)) { reason = "entry"; return false; }
                        result.Entry = e;
                    }
                    // Any unread bytes before the digest mean the record was not written by this
                    // layout.
                    if (body.Position != bodyLength) { reason = "trailing data"; return false; }
                    // A record for another world or NPC is rejected even when otherwise intact.
                    if (result.World != world || result.Npc != npc) { reason = "identity"; return false; }
                    registry = result; return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException
                || ex is InvalidDataException || ex is FormatException) { reason = ex.GetType().Name; return false; }
        }
    }
}
