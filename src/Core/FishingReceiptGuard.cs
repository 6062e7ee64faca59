/*
 * Holds the data that a receipt ledger for caught fish works with. A scope names one catch by
 * world, actor, run, attempt, fish, item, float id and fish id. An acknowledgment records a
 * committed clearing. There are types for a reserved pending catch and for committed receipts, and
 * a snapshot carries them all together with limits, stage, revision and digest. These types only
 * hold values; the scope's Valid check delegates each part to FishingReceiptGuard.Key.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Identity of exactly one accepted catch.</summary>
public struct FishingCatchScope
{
    public FishingCatchScope(string world, string actor, string run, string attempt, string fish, string item,
        string floatId, string fishId)
    {
        // Null arguments are stored as empty strings, so a freshly built scope holds no null
        // parts.
        World = world ?? ""; Actor = actor ?? ""; Run = run ?? ""; Attempt = attempt ?? ""; Fish = fish ?? "";
        Item = item ?? ""; FloatId = floatId ?? ""; FishId = fishId ?? "";
    }
    public string World { get; set; }
    public string Actor { get; set; }
    public string Run { get; set; }
    public string Attempt { get; set; }
    public string Fish { get; set; }
    public string Item { get; set; }
    public string FloatId { get; set; }
    public string FishId { get; set; }

    /// <summary>
    /// Key checks each part against its own bound: 64 for world, actor and run, 96 for attempt,
    /// fish and item, and 128 for the float and fish ids. If any one part fails, the whole scope is
    /// invalid.
    /// </summary>
    public bool Valid => FishingReceiptGuard.Key(World, 64) && FishingReceiptGuard.Key(Actor, 64) &&
        FishingReceiptGuard.Key(Run, 64) && FishingReceiptGuard.Key(Attempt, 96) &&
        FishingReceiptGuard.Key(Fish, 96) && FishingReceiptGuard.Key(Item, 96) &&
        FishingReceiptGuard.Key(FloatId, 128) && FishingReceiptGuard.Key(FishId, 128);

    /// <summary>
    /// Compares all eight parts with ordinal string equality. A scope built with a null part
    /// therefore equals one built with an empty part, since the constructor turned the null into
    /// "".
    /// </summary>
    public bool Same(FishingCatchScope b) =>
        World == b.World && Actor == b.Actor && Run == b.Run && Attempt == b.Attempt &&
        Fish == b.Fish && Item == b.Item && FloatId == b.FloatId && FishId == b.FishId;
}

/// <summary>Adapter proof that the caught-clearing was committed, including exact save/readback
/// when required.</summary>
public readonly struct FishingCatchDurableAck
{
    public FishingCatchDurableAck(string world, string actor, string run, long revision, string digest,
        bool exactSavedReadback)
    {
        // Null strings become empty; the revision and the readback flag are stored exactly as
        // given.
        World = world ?? ""; Actor = actor ?? ""; Run = run ?? ""; Revision = revision; Digest = digest ?? "";
        ExactSavedReadback = exactSavedReadback;
    }
    public string World { get; }
    public string Actor { get; }
    public string Run { get; }
    public long Revision { get; }
    public string Digest { get; }
    public bool ExactSavedReadback { get; }
}

/// <summary>One pre-reserved catch.</summary>
public sealed class FishingCatchPending
{
    public FishingCatchScope Scope { get; set; }
    public string ReceiptId { get; set; } = "";
    public int Units { get; set; }
    public long Before { get; set; }
    public long After { get; set; }
    public bool PermitConsumed { get; set; }
    public bool InventoryObserved { get; set; }
    /// <summary>
    /// MemberwiseClone copies each field, and Scope is a struct, so the copy holds its own scope
    /// value rather than a shared reference.
    /// </summary>
    internal FishingCatchPending Copy() => (FishingCatchPending)MemberwiseClone();
}

/// <summary>A committed receipt.</summary>
public sealed class FishingCatchCommitted
{
    public FishingCatchScope Scope { get; set; }
    public string ReceiptId { get; set; } = "";
    public int Units { get; set; }
    public long Before { get; set; }
    public long After { get; set; }
    internal FishingCatchCommitted Copy() => (FishingCatchCommitted)MemberwiseClone();
}

/// <summary>Schema-1 protected receipt ledger.</summary>
public sealed class FishingReceiptGuardSnapshot
{
    public int Schema { get; set; } = 1;
    public string World { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Run { get; set; } = "";
    public int MaximumUnits { get; set; }
    public int MaximumReceipts { get; set; }
    public long Revision { get; set; }
    public string Fish { get; set; } = "";
    public string Item { get; set; } = "";
    public FishingCatchGuardStage Stage { get; set; }
    public FishingCatchGuardStop Stop { get; set; }
    public FishingCatchPending? Pending { get; set; }
    public IReadOnlyList<FishingCatchCommitted> Committed { get; set; } = [];
    public string Digest { get; set; } = "";
}
