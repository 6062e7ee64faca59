/*
 * Arbitrates which player may command the companion. Decide runs each command through input
 * checks, role policy, version ordering and a chain of timing rules, and stores accepted commands
 * in the Last* and Owner* properties. A non-owner change that would interrupt a protected task is
 * parked as one Pending override, which an owner claims through TryTakePending or which lapses at
 * its expiry tick. Recent changes of commander go into a four-slot history that limits how often
 * control may switch hands. Encode and TryDecode round-trip the whole state as a fixed binary
 * layout followed by a SHA-256 digest of it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of Decide. Accepted is true only for the Accepted verdict, so Duplicate and
    /// NeedsOwnerConfirmation both read as not accepted.
    /// </summary>
    public readonly struct CommandDecision
    {
        public CommandVerdict Verdict { get; }
        public bool Accepted { get { return Verdict == CommandVerdict.Accepted; } }

        public CommandDecision(CommandVerdict verdict) { Verdict = verdict; }
    }

    /// <summary>
    /// A parked non-owner command. Exists depends only on Player, so the default value means none;
    /// Decide rejects player 0, so any override it creates exists.
    /// </summary>
    public readonly struct PendingOverride
    {
        public long Player { get; }
        public int Mode { get; }
        public long Version { get; }
        public long ExpiresTicks { get; }
        public bool Exists { get { return Player != 0; } }

        public PendingOverride(long player, int mode, long version, long expiresTicks)
        {
            Player = player;
            Mode = mode;
            Version = version;
            ExpiresTicks = expiresTicks;
        }
    }

    /// Replicated, bounded and time-driven command ownership. Durations are passed
    /// in as monotonic ticks by the caller; the core never reads a clock.
    public sealed class CommandArbiter
    {
        /// <summary>
        /// Leading value of every encoded blob; TryDecode rejects a blob whose first four bytes
        /// hold anything else.
        /// </summary>
        public const int Magic = 0x4C434152;
        public const int Schema = 1;
        public const int SwitchHistory = 4;
        /// <summary>
        /// Upper bound TryDecode applies to blob length. The layout encodes to 142 bytes: 110 bytes
        /// of fields plus the 32-byte digest.
        /// </summary>
        public const int MaximumBytes = 192;
        public const double OwnerHoldSeconds = 60d;
        public const double MinSwitchSeconds = 5d;
        public const double SwitchWindowSeconds = 60d;
        public const double OverrideLifetimeSeconds = 30d;
        /// <summary>
        /// Equals SwitchHistory, so the window check trips only when all four stored switches lie
        /// within the last 60 seconds.
        /// </summary>
        public const int MaximumSwitchesPerWindow = 4;
        // Must match System.TimeSpan.TicksPerSecond (100 ns ticks), the clock the
        // runtime passes in. All duration constants are declared in seconds and
        // only scaled here, so the two clocks cannot disagree by even one tick.
        private const long TicksPerSecond = 10000000L;

        /// <summary>
        /// Tick stamps of past commander changes, oldest first; only the first switchCount entries
        /// are meaningful.
        /// </summary>
        private readonly long[] switches = new long[SwitchHistory];
        private int switchCount;

        public long LastVersion { get; private set; }
        public long LastPlayer { get; private set; }
        public CommanderRole LastRole { get; private set; }
        public long LastAtTicks { get; private set; }
        /// <summary>
        /// -1 marks no recorded mode; Decide rejects negative modes, so a real mode never equals
        /// it.
        /// </summary>
        public int LastMode { get; private set; } = -1;
        /// <summary>
        /// Decide reads zero here as no owner hold in force.
        /// </summary>
        public long OwnerAtTicks { get; private set; }
        public int OwnerMode { get; private set; } = -1;
        public PendingOverride Pending { get; private set; }

        /// <summary>
        /// Judges one command at nowTicks against stored state and records it only when accepting a
        /// non-Talk command. currentMode is the mode now running; protectedTaskActive decides
        /// whether a non-owner change must wait for the owner.
        /// </summary>
        public CommandDecision Decide(
            CommanderRole role,
            long player,
            CommandClass commandClass,
            int mode,
            long version,
            long nowTicks,
            bool protectedTaskActive,
            int currentMode)
        {
            // Bad input is refused before any state is read or changed.
            if (player == 0 || version <= 0 || nowTicks < 0 || mode < 0)
            {
                return new CommandDecision(CommandVerdict.InvalidInput);
            }
            if (!CommanderPolicy.Allows(role, commandClass))
            {
                return new CommandDecision(CommandVerdict.Forbidden);
            }
            // Talk is accepted without a version check and without recording, so it consumes no
            // version and never counts as a change of commander.
            if (commandClass == CommandClass.Talk)
            {
                return new CommandDecision(CommandVerdict.Accepted);
            }
            // Recorded versions must strictly increase; a repeat or older version is Stale.
            // RaiseVersion can also push LastVersion up.
            if (version <= LastVersion)
            {
                return new CommandDecision(CommandVerdict.Stale);
            }

            // 30 s at 10,000,000 ticks per second gives 300,000,000 ticks.
            var expiry = (long)(OverrideLifetimeSeconds * TicksPerSecond);
            // An expired override is dropped before the role branches, so a later protected-task
            // command can park a fresh one.
            if (Pending.Exists && nowTicks > Pending.ExpiresTicks)
            {
                Pending = default;
            }

            // Owners skip the duplicate, protection, hold and flip-flop checks; their command
            // restarts the owner hold and discards any parked override.
            if (role == CommanderRole.Owner)
            {
                Record(role, player, mode, version, nowTicks);
                OwnerAtTicks = nowTicks;
                OwnerMode = mode;
                Pending = default;
                return new CommandDecision(CommandVerdict.Accepted);
            }

            if (mode == currentMode)
            {
                return new CommandDecision(CommandVerdict.Duplicate);
            }
            // The request replaces any existing override and is not recorded, so its version stays
            // unconsumed.
            if (protectedTaskActive)
            {
                Pending = new PendingOverride(player, mode, version, nowTicks + expiry);
                return new CommandDecision(CommandVerdict.NeedsOwnerConfirmation);
            }
            // Example: owner command at 1,000,000,000, other player at 1,400,000,000; the gap of
            // 400,000,000 is under the 600,000,000-tick hold, so a mode other than OwnerMode gets
            // OwnerPriority. The nowTicks >= OwnerAtTicks test keeps a backward clock from
            // yielding a negative gap.
            var controlHold = (long)(OwnerHoldSeconds * TicksPerSecond);
            if (OwnerAtTicks > 0 && nowTicks >= OwnerAtTicks && nowTicks - OwnerAtTicks < controlHold &&
                mode != OwnerMode)
            {
                return new CommandDecision(CommandVerdict.OwnerPriority);
            }
            // The first recorded command (LastPlayer zero) can never be a flip-flop.
            var differentCommander = LastPlayer != 0 && LastPlayer != player;
            if (differentCommander && nowTicks >= LastAtTicks &&
                nowTicks - LastAtTicks < (long)(MinSwitchSeconds * TicksPerSecond))
            {
                return new CommandDecision(CommandVerdict.FlipFlop);
            }
            // Four changes already inside the 60 s window means this one would be the fifth.
            if (differentCommander && SwitchesInWindow(nowTicks) >= MaximumSwitchesPerWindow)
            {
                return new CommandDecision(CommandVerdict.FlipFlop);
            }

            Record(role, player, mode, version, nowTicks);
            return new CommandDecision(CommandVerdict.Accepted);
        }

        /// <summary>
        /// Hands the parked override to an owner once: success clears Pending, and so does finding
        /// it expired or receiving a negative time. nowTicks equal to ExpiresTicks still succeeds.
        /// </summary>
        public bool TryTakePending(CommanderRole role, long nowTicks, out PendingOverride held)
        {
            held = default;
            if (role != CommanderRole.Owner || !Pending.Exists)
            {
                return false;
            }
            if (nowTicks < 0 || nowTicks > Pending.ExpiresTicks)
            {
                Pending = default;
                return false;
            }
            held = Pending;
            Pending = default;
            return true;
        }

        public void ClearPending() { Pending = default; }
        /// <summary>
        /// Only moves LastVersion forward, making later commands with versions up to this value
        /// Stale.
        /// </summary>
        public void RaiseVersion(long version) { if (version > LastVersion) LastVersion = version; }

        /// <summary>
        /// Counts stamps with 0 &lt;= nowTicks - stamp &lt; 60 s; stamps ahead of nowTicks are not
        /// counted.
        /// </summary>
        private int SwitchesInWindow(long nowTicks)
        {
            var count = 0;
            var window = (long)(SwitchWindowSeconds * TicksPerSecond);
            for (var i = 0; i < switchCount; i++)
            {
                if (nowTicks >= switches[i] && nowTicks - switches[i] < window)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A stamp is added only when the player differs from the last recorded one; when all four
        /// slots are full the oldest is shifted out.
        /// </summary>
        private void Record(
            CommanderRole role,
            long player,
            int mode,
            long version,
            long nowTicks)
        {
            if (LastPlayer != 0 && LastPlayer != player)
            {
                if (switchCount < SwitchHistory)
                {
                    switches[switchCount++] = nowTicks;
                }
                else
                {
                    Array.Copy(switches, 1, switches, 0, SwitchHistory - 1);
                    switches[SwitchHistory - 1] = nowTicks;
                }
            }
            LastVersion = version;
            LastPlayer = player;
            LastRole = role;
            LastMode = mode;
            LastAtTicks = nowTicks;
        }

        /// <summary>
        /// Field order must mirror TryDecode exactly. The writer leaves the stream open so the
        /// digest can be appended after disposal flushes it.
        /// </summary>
        public byte[] Encode()
        {
            using (var mem = new MemoryStream())
            {
                byte[] body;
                using (var w = new BinaryWriter(mem, Encoding.UTF8, true))
                {
                    w.Write(Magic);
                    w.Write(Schema);
                    w.Write(LastVersion);
                    w.Write(LastPlayer);
                    w.Write((byte)LastRole);
                    w.Write(LastMode);
                    w.Write(LastAtTicks);
                    w.Write(OwnerAtTicks);
                    w.Write(OwnerMode);
                    w.Write((byte)switchCount);
                    // Unused slots are written as zero, which TryDecode requires, so each state
                    // has a single encoding.
                    for (var i = 0; i < SwitchHistory; i++) w.Write(i < switchCount ? switches[i] : 0L);
                    w.Write(Pending.Player);
                    w.Write(Pending.Mode);
                    w.Write(Pending.Version);
                    w.Write(Pending.ExpiresTicks);
                }
                body = mem.ToArray();
                using (var sha = SHA256.Create()) mem.Write(sha.ComputeHash(body), 0, 32);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// On any failed check arbiter stays null and error holds the exception message; only the
        /// listed exception types are caught.
        /// </summary>
        public static bool TryDecode(byte[] blob, out CommandArbiter arbiter, out string error)
        {
            arbiter = null;
            error = "";
            try
            {
                // 40 is the 32-byte digest plus the two four-byte header ints.
                if (blob == null || blob.Length < 40 || blob.Length > MaximumBytes)
                {
                    throw new InvalidDataException("Invalid arbiter size");
                }
                using (var sha = SHA256.Create())
                {
                    var computed = sha.ComputeHash(blob, 0, blob.Length - 32);
                    var differences = 0;
                    // All 32 byte differences are accumulated before testing rather than stopping
                    // at the first mismatch.
                    for (var i = 0; i < 32; i++) differences |= computed[i] ^ blob[blob.Length - 32 + i];
                    if (differences != 0)
                    {
                        throw new InvalidDataException("Arbiter checksum mismatch");
                    }
                }
                // Reads only the body. A body shorter than the layout raises EndOfStreamException,
                // caught below.
                using (var mem = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var r = new BinaryReader(mem, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic || r.ReadInt32() != Schema)
                    {
                        throw new InvalidDataException("Unknown arbiter schema");
                    }
                    var a = new CommandArbiter
                    {
                        LastVersion = r.ReadInt64(), LastPlayer = r.ReadInt64(),
                        LastRole = (CommanderRole)r.ReadByte(), LastMode = r.ReadInt32(),
                        LastAtTicks = r.ReadInt64(), OwnerAtTicks = r.ReadInt64(),
                        OwnerMode = r.ReadInt32(),
                    };
                    var count = r.ReadByte();
                    if (count > SwitchHistory)
                    {
                        throw new InvalidDataException("Too many switch records");
                    }
                    for (var i = 0; i < SwitchHistory; i++)
                    {
                        var value = r.ReadInt64();
                        if (i < count)
                        {
                            a.switches[i] = value;
                        }
                        else if (value != 0)
                        {
                            throw new InvalidDataException("Unused switch slot not empty");
                        }
                    }
                    a.switchCount = count;
                    var pendingPlayer = r.ReadInt64();
                    var pendingMode = r.ReadInt32();
                    var pendingVersion = r.ReadInt64();
                    var pendingExpires = r.ReadInt64();
                    a.Pending = new PendingOverride(pendingPlayer, pendingMode, pendingVersion, pendingExpires);
                    if (mem.Position != mem.Length)
                    {
                        throw new InvalidDataException("Trailing arbiter bytes");
                    }
                    // Pending must be all zero when its player is zero and have some nonzero field
                    // when its player is set; a negative version or time or an undefined role byte
                    // is also refused.
                    if (a.LastVersion < 0 || a.LastAtTicks < 0 || a.OwnerAtTicks < 0 ||
                        !Enum.IsDefined(typeof(CommanderRole), a.LastRole) ||
                        ((pendingPlayer == 0) != (pendingMode == 0 && pendingVersion == 0 && pendingExpires == 0)))
                    {
                        throw new InvalidDataException("Arbiter contains an impossible value");
                    }
                    arbiter = a;
                    return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException ||
                ex is ArgumentException || ex is FormatException || ex is IOException)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
