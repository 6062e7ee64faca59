using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Trusted commanders: the immutable registry and its checksummed encoding.
// Pure logic with no Unity.
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// One commander's rights over one companion: who owns the companion, the capped list of
/// people who may give it orders, and the guest switch. A value: every change returns a
/// new registry with the version advanced.
/// </summary>
public sealed class CommanderRegistry
{
    /// <summary>
    /// The blob begins with this tag and Schema, and TryDecode refuses any other pair. A change of
    /// layout therefore needs a new Schema value.
    /// </summary>
    public const int Magic = 0x4C434D52;
    public const int Schema = 1;
    public const int MaximumTrusted = 8;
    public const int MaximumNameCharacters = 32;
    /// <summary>
    /// Upper bound on an encoded blob, checksum included. A full list stays well below it: 34
    /// header bytes + 8 × (8 id + 1 length prefix + at most 96 UTF-8 name bytes) + 32 checksum
    /// bytes = 906.
    /// </summary>
    public const int MaximumBytes = 1280;

    private readonly TrustedCommander[] trusted;

    public long Owner { get; }

    public long Version { get; }
    public long Generation { get; }
    public bool GuestAccess { get; }
    public IReadOnlyList<TrustedCommander> Trusted => trusted;

    /// <summary>
    /// The owner plays no part in this test, so a fresh ForOwner registry counts as default for any
    /// owner.
    /// </summary>
    public bool IsDefault => Version == 0 && Generation == 0 && trusted.Length == 0
        && !GuestAccess;

    private CommanderRegistry(
        long owner, long version, long generation, bool guestAccess,
        TrustedCommander[] list)
    {
        Owner = owner;
        Version = version;
        Generation = generation;
        GuestAccess = guestAccess;
        trusted = list;
    }

    public static CommanderRegistry ForOwner(long owner)
        => new(owner, 0, 0, false, Array.Empty<TrustedCommander>());

    /// <summary>
    /// The one place rights are decided. The owner is always on top; otherwise someone on
    /// the trusted list; otherwise a guest when guest access is on.
    /// </summary>
    public CommanderRole RoleOf(long playerId)
    {
        // With no owner, nobody gets a role, guests included, even when GuestAccess is on.
        if (playerId == 0 || Owner == 0) return CommanderRole.None;
        if (playerId == Owner) return CommanderRole.Owner;

        foreach (var entry in trusted)
            if (entry.PlayerId == playerId) return CommanderRole.Trusted;

        return GuestAccess ? CommanderRole.Guest : CommanderRole.None;
    }

    public bool TryGetTrusted(long playerId, out TrustedCommander entry)
    {
        foreach (var candidate in trusted)
        {
            if (candidate.PlayerId == playerId)
            {
                entry = candidate;
                return true;
            }
        }

        entry = default;
        return false;
    }

    public bool TryFindTrustedByName(string name, out TrustedCommander entry)
    {
        string wanted = NormalizeName(name);
        // A name that cleans to nothing never matches.
        if (wanted.Length > 0)
        {
            foreach (var candidate in trusted)
            {
                if (NormalizeName(candidate.Name) == wanted)
                {
                    entry = candidate;
                    return true;
                }
            }
        }

        entry = default;
        return false;
    }

    /// <summary>Only the owner may trust; the entry keeps the cleaned name.</summary>
    public RegistryChange Trust(long by, long playerId, string name)
    {
        // The owner check comes first, so a non-owner gets NotOwner whatever the other arguments
        // are. The other changes follow the same order.
        if (by == 0 || by != Owner) return new RegistryChange(RegistryStatus.NotOwner, this);
        if (playerId == 0) return new RegistryChange(RegistryStatus.InvalidPlayer, this);
        if (playerId == Owner) return new RegistryChange(RegistryStatus.SelfTarget, this);

        string clean = CleanName(name);
        if (clean.Length == 0) return new RegistryChange(RegistryStatus.InvalidName, this);
        if (TryGetTrusted(playerId, out _))
            return new RegistryChange(RegistryStatus.AlreadyTrusted, this);
        if (trusted.Length >= MaximumTrusted)
            return new RegistryChange(RegistryStatus.ListFull, this);
        // Checked just before Version + 1, so the increment can never wrap negative.
        if (Version == long.MaxValue)
            return new RegistryChange(RegistryStatus.VersionOverflow, this);

        var list = new TrustedCommander[trusted.Length + 1];
        Array.Copy(trusted, list, trusted.Length);
        list[trusted.Length] = new TrustedCommander(playerId, clean);
        // Generation is kept, so trust edits do not make a pending handover stale. Only
        // TransferOwnership advances it.
        return new RegistryChange(RegistryStatus.Ok,
            new CommanderRegistry(Owner, Version + 1, Generation, GuestAccess, list));
    }

    public RegistryChange Untrust(long by, long playerId)
    {
        if (by == 0 || by != Owner) return new RegistryChange(RegistryStatus.NotOwner, this);
        if (playerId == 0) return new RegistryChange(RegistryStatus.InvalidPlayer, this);
        if (!TryGetTrusted(playerId, out _)) return new RegistryChange(RegistryStatus.NotTrusted, this);
        if (Version == long.MaxValue)
            return new RegistryChange(RegistryStatus.VersionOverflow, this);

        var list = new List<TrustedCommander>(trusted.Length);
        foreach (var entry in trusted)
            if (entry.PlayerId != playerId) list.Add(entry);

        return new RegistryChange(RegistryStatus.Ok,
            new CommanderRegistry(Owner, Version + 1, Generation, GuestAccess, list.ToArray()));
    }

    public RegistryChange WithGuestAccess(long by, bool allowed)
    {
        if (by == 0 || by != Owner) return new RegistryChange(RegistryStatus.NotOwner, this);
        // Setting the current value again returns Unchanged with the same version, so there is
        // nothing new to save.
        if (GuestAccess == allowed) return new RegistryChange(RegistryStatus.Unchanged, this);
        if (Version == long.MaxValue)
            return new RegistryChange(RegistryStatus.VersionOverflow, this);

        return new RegistryChange(RegistryStatus.Ok,
            new CommanderRegistry(Owner, Version + 1, Generation, allowed, trusted));
    }

    /// <summary>
    /// Hands the companion to another player. Bound to the generation the command was made
    /// in, so an answer that crossed a newer change is refused; the new owner leaves the
    /// trusted list and the old owner joins it when there is room.
    /// </summary>
    public RegistryChange TransferOwnership(
        long by, long newOwner, string previousOwnerName, long expectedGeneration)
    {
        if (by == 0 || by != Owner) return new RegistryChange(RegistryStatus.NotOwner, this);
        if (newOwner == 0) return new RegistryChange(RegistryStatus.InvalidPlayer, this);
        if (newOwner == Owner) return new RegistryChange(RegistryStatus.SelfTarget, this);
        if (expectedGeneration != Generation)
            return new RegistryChange(RegistryStatus.StaleGeneration, this);
        if (Version == long.MaxValue || Generation == long.MaxValue)
            return new RegistryChange(RegistryStatus.VersionOverflow, this);

        // Dropping the new owner first frees a slot. Example: with eight trusted including the new
        // owner, seven remain and the old owner becomes the eighth.
        var kept = new List<TrustedCommander>(trusted.Length + 1);
        foreach (var entry in trusted)
            if (entry.PlayerId != newOwner) kept.Add(entry);

        string clean = CleanName(previousOwnerName);
        // If the list is full or the name cleans to nothing, the old owner is dropped and keeps no
        // rights.
        if (clean.Length > 0 && kept.Count < MaximumTrusted)
            kept.Add(new TrustedCommander(Owner, clean));

        return new RegistryChange(RegistryStatus.Ok,
            new CommanderRegistry(newOwner, Version + 1, Generation + 1, GuestAccess,
                kept.ToArray()));
    }

    /// <summary>
    /// A registry only governs the companion it was saved for; 0 matches nothing.
    /// </summary>
    public bool Matches(long savedOwner) => savedOwner != 0 && savedOwner == Owner;

    /// <summary>
    /// Trims spaces from both ends, turns control characters, lone surrogates and the
    /// replacement character into a space, collapses runs of whitespace into one space,
    /// keeps surrogate pairs whole, then caps the length.
    /// </summary>
    public static string CleanName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";

        // The cap counts UTF-16 units, so a surrogate pair uses two. Example: "  Bob\t\tthe  Brave
        // " becomes "Bob the Brave".
        var result = new StringBuilder(System.Math.Min(name.Length, MaximumNameCharacters));
        bool pendingSpace = false;
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];

            // A surrogate pair is one character: keep it together or not at all, and never on
            // a cut.
            if (char.IsHighSurrogate(ch) && i + 1 < name.Length
                && char.IsLowSurrogate(name[i + 1]))
            {
                bool glue = pendingSpace && result.Length > 0;
                // The pair needs two units, or three with the pending space. If they do not fit,
                // the name ends here rather than splitting the pair.
                if (result.Length + (glue ? 3 : 2) > MaximumNameCharacters) break;
                if (glue) result.Append(' ');
                pendingSpace = false;
                result.Append(ch).Append(name[i + 1]);
                i++;
                continue;
            }

            // A lone surrogate, a control character or the replacement character counts as a space.
            if (char.IsSurrogate(ch) || char.IsControl(ch) || ch == '\uFFFD')
            {
                pendingSpace = true;
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                pendingSpace = true;
                continue;
            }

            // A space is emitted only before a following visible character, so leading and
            // trailing whitespace never reach the result.
            if (pendingSpace && result.Length > 0)
            {
                // A space is added only if a character can follow it. At 31 units, a space plus a
                // character would exceed 32, so the name stops.
                if (result.Length + 1 >= MaximumNameCharacters) break;
                result.Append(' ');
            }
            pendingSpace = false;

            if (result.Length >= MaximumNameCharacters) break;
            result.Append(ch);
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// The comparison key for a name: cleaned, lowercased, and with "ё" folded into "е".
    /// </summary>
    public static string NormalizeName(string? name)
        => CleanName(name).ToLowerInvariant().Replace('ё', 'е');

    private static bool ValidShape(CommanderRegistry r)
    {
        // These are the rules Trust and TransferOwnership keep: a real owner, non-negative
        // counters, at most eight entries, unique ids other than the owner, and names already in
        // cleaned form.
        if (r.Owner == 0 || r.Version < 0 || r.Generation < 0 || r.trusted.Length > MaximumTrusted)
            return false;

        var seen = new HashSet<long>();
        foreach (var entry in r.trusted)
        {
            if (entry.PlayerId == 0 || entry.PlayerId == r.Owner || !seen.Add(entry.PlayerId))
                return false;
            // Re-cleaning catches a hand-edited name carrying control characters or a space run.
            if (entry.Name.Length == 0 || CleanName(entry.Name) != entry.Name) return false;
        }

        return true;
    }

    public byte[] Encode()
    {
        // Encode refuses anything ValidShape rejects, so what it writes passes the same checks
        // when read back.
        if (!ValidShape(this))
            throw new InvalidDataException("Invalid commander registry");

        using var ms = new MemoryStream();
        byte[] body;
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            bw.Write(Magic);
            bw.Write(Schema);
            bw.Write(Owner);
            bw.Write(Version);
            bw.Write(Generation);
            bw.Write(GuestAccess);
            // The count fits in one byte because ValidShape caps it at eight.
            bw.Write((byte)trusted.Length);
            foreach (var entry in trusted)
            {
                bw.Write(entry.PlayerId);
                // BinaryWriter writes the name as a length-prefixed UTF-8 string, which
                // BinaryReader.ReadString reads back.
                bw.Write(entry.Name);
            }
        }

        body = ms.ToArray();
        using (var sha = SHA256.Create())
            ms.Write(sha.ComputeHash(body), 0, MaximumNameCharacters);

        if (ms.Length > MaximumBytes)
            throw new InvalidDataException("Commander registry too large");

        return ms.ToArray();
    }
    public static bool TryDecode(byte[] blob, out CommanderRegistry registry, out string error)
    {
        registry = null!;
        error = "";

        // Each failure below becomes false with the exception message. Only the exception types
        // named in the catch are handled; any other exception reaches the caller.
        try
        {
            // The size is bounded before hashing. A blob long enough for the checksum but short of
            // a full header fails later with EndOfStreamException and is reported as false.
            if (blob == null || blob.Length < 56 || blob.Length > MaximumBytes)
                throw new InvalidDataException("Invalid commander registry size");

            using (var sha = SHA256.Create())
            {
                // The checksum covers everything except the last 32 bytes, which hold it.
                byte[] computed = sha.ComputeHash(blob, 0, blob.Length - MaximumNameCharacters);
                int difference = 0;
                for (int i = 0; i < MaximumNameCharacters; i++)
                    difference |= computed[i] ^ blob[blob.Length - MaximumNameCharacters + i];
                if (difference != 0)
                    throw new InvalidDataException("Commander registry checksum mismatch");
            }

            using var ms = new MemoryStream(blob, 0, blob.Length - MaximumNameCharacters, false);
            using var br = new BinaryReader(ms, Encoding.UTF8);

            if (br.ReadInt32() != Magic || br.ReadInt32() != Schema)
                throw new InvalidDataException("Unknown commander registry schema");

            long owner = br.ReadInt64();
            long version = br.ReadInt64();
            long generation = br.ReadInt64();
            bool guest = br.ReadBoolean();
            // The count is read as an unsigned byte, so it is 0 to 255 before the cap.
            int trustedCount = br.ReadByte();
            if (trustedCount > MaximumTrusted)
                throw new InvalidDataException("Too many trusted commanders");

            var list = new TrustedCommander[trustedCount];
            for (int i = 0; i < trustedCount; i++)
            {
                long id = br.ReadInt64();
                // Invalid UTF-8 decodes to U+FFFD, which CleanName turns into a space, so
                // ValidShape then rejects the name.
                string name = br.ReadString();
                list[i] = new TrustedCommander(id, name);
            }

            // The body must end exactly where the checksum starts. Extra bytes are refused even
            // when the checksum is valid.
            if (ms.Position != ms.Length)
                throw new InvalidDataException("Trailing commander registry bytes");

            var decoded = new CommanderRegistry(owner, version, generation, guest, list);
            if (!ValidShape(decoded))
                throw new InvalidDataException("Commander registry contains an impossible value");

            registry = decoded;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException
            || ex is ArgumentException || ex is FormatException || ex is IOException)
        {
            error = ex.Message;
            return false;
        }
    }
}
