using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// A read of the registry slot and what it means. A damaged slot or one that belongs to
/// another owner is never emptied: its original bytes are retained and only the owner is
/// obeyed.
/// </summary>
public sealed class CommanderLoad
{
    public CommanderLoadStatus Status { get; }

    // The registry to actually obey.
    public CommanderRegistry Registry { get; }
    public string Reason { get; }

    public CommanderLoad(CommanderLoadStatus status, CommanderRegistry registry, string reason)
    {
        Status = status;
        Registry = registry;
        Reason = reason;
    }

    /// <summary>
    /// RestoredFromBackup, OwnerMismatch and Corrupt are not healthy, even though each still yields
    /// a registry to obey.
    /// </summary>
    public bool Healthy => Status == CommanderLoadStatus.Default
        || Status == CommanderLoadStatus.Loaded;
}

/// <summary>
/// Keeps the registry in a primary slot, with a backup of the last valid revision and a
/// quarantine slot for bytes that could not be read. The old bytes are copied aside before
/// a new registry is written.
/// </summary>
public static class CommanderStore
{
    public const string PrimaryKey = "lc_commanders_v1";
    public const string BackupKey = "lc_commanders_v1_bak";
    public const string QuarantineKey = "lc_commanders_v1_bad";

    public static CommanderLoad Load(ICommanderSlots slots, long savedOwner)
    {
        // Every failure path falls back to this owner-only registry. Load itself never writes a
        // slot.
        var fallback = CommanderRegistry.ForOwner(savedOwner);

        byte[]? primary = slots.Read(PrimaryKey);
        if (primary == null || primary.Length == 0)
            return new CommanderLoad(CommanderLoadStatus.Default, fallback, "");

        if (CommanderRegistry.TryDecode(primary, out var registry, out string error))
        {
            // A readable primary for another owner does not fall through to the backup; the
            // owner-only fallback is used instead.
            return registry!.Matches(savedOwner)
                ? new CommanderLoad(CommanderLoadStatus.Loaded, registry, "")
                : new CommanderLoad(CommanderLoadStatus.OwnerMismatch, fallback,
                    "Registry owner differs from the saved commander; list ignored, original bytes retained");
        }

        byte[]? backup = slots.Read(BackupKey);
        // The backup is used only when it decodes and belongs to the saved owner.
        if (backup != null && backup.Length > 0 &&
            CommanderRegistry.TryDecode(backup, out var previous, out _) &&
            previous!.Matches(savedOwner))
        {
            return new CommanderLoad(CommanderLoadStatus.RestoredFromBackup, previous,
                "Primary registry was damaged (" + error + "); previous valid revision restored");
        }

        return new CommanderLoad(CommanderLoadStatus.Corrupt, fallback,
            "Registry damaged and no valid backup (" + error + "); owner-only access, original bytes retained");
    }

    public static bool TrySave(ICommanderSlots slots, CommanderRegistry next, out string reason)
    {
        reason = "";

        byte[] encoded;
        try { encoded = next.Encode(); }
        catch (System.IO.InvalidDataException ex) { reason = ex.Message; return false; }

        byte[]? previous;
        try { previous = slots.Read(PrimaryKey); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason = "Registry read failed: " + ex.GetType().Name;
            return false;
        }

        // True for any non-empty previous bytes, whether or not they decode.
        bool damaged = previous != null && previous.Length > 0;
        CommanderRegistry? old = null;
        // Bytes of another owner count as unreadable. After a handover, the former owner's
        // registry therefore goes to quarantine, not backup.
        bool readable = damaged &&
            CommanderRegistry.TryDecode(previous!, out old, out _) &&
            old!.Owner == next.Owner;

        // Versions only move forward. Resaving the exact stored bytes succeeds without writing, so
        // a retry is harmless. Any other equal or older version is refused.
        if (readable && old!.Version >= next.Version)
        {
            if (SameBytes(previous!, encoded)) return true;
            reason = "Stale registry version " + next.Version + " (saved " + old.Version + ")";
            return false;
        }

        try
        {
            if (readable) slots.Write(BackupKey, previous!);
            else if (damaged) slots.Write(QuarantineKey, previous!);

            // The previous bytes are copied aside first; the new registry goes last.
            slots.Write(PrimaryKey, encoded);

            // The write counts only if reading it back gives the same bytes.
            byte[]? check = slots.Read(PrimaryKey);
            if (check != null && SameBytes(check, encoded)) return true;
            reason = "Registry write could not be acknowledged";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason = "Registry write failed: " + ex.GetType().Name;
        }

        try
        {
            // Only non-empty previous bytes are written back.
            if (previous != null && previous.Length > 0) slots.Write(PrimaryKey, previous);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Original bytes remain in the backup or quarantine slot; the caller is told.
            reason += "; rollback write failed: " + ex.GetType().Name;
        }

        return false;
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}

/// <summary>
/// The owner moves only after its new registry is acknowledged; if the owner slot then
/// refuses, the owner and the registry are put back.
/// </summary>
public static class CommanderHandover
{
    public static bool TryCommit(
        ICommanderSlots slots, ICommanderOwnerSlot owner,
        CommanderRegistry next, out string reason)
    {
        reason = "";
        // These are captured before TrySave, which replaces the primary and may overwrite the
        // backup.
        long previousOwner = owner.Read();
        byte[]? previousRegistry = slots.Read(CommanderStore.PrimaryKey);
        byte[]? previousBackup = slots.Read(CommanderStore.BackupKey);

        if (!CommanderStore.TrySave(slots, next, out reason)) return false;

        try
        {
            owner.Write(next.Owner);
            if (owner.Read() == next.Owner) return true;
            reason = "Commander write could not be acknowledged";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason = "Commander write failed: " + ex.GetType().Name;
        }

        // The owner and the registry go back; a failed rollback is added to the reason.
        try { owner.Write(previousOwner); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason += "; owner rollback failed: " + ex.GetType().Name;
        }

        try
        {
            slots.Write(CommanderStore.PrimaryKey,
                previousRegistry != null && previousRegistry.Length > 0
                    ? previousRegistry
                    : CommanderRegistry.ForOwner(previousOwner).Encode());
            // This restores the backup that TrySave may have overwritten. The quarantine slot is
            // left as it is.
            if (previousBackup != null && previousBackup.Length > 0)
                slots.Write(CommanderStore.BackupKey, previousBackup);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason += "; registry rollback failed: " + ex.GetType().Name;
        }

        return false;
    }
}
