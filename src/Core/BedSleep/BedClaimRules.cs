namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System.Text;

// Pure decisions about a bed's owner id, so they can be tested outside Unity.
// A bed's owner is a single long, so the id a companion uses for "this is
// mine" has to be unique and has to survive a world reload.
public static class BedClaimRules {
    // Fixed so the id is the same in every world and on every peer; only
    // uniqueness and stability matter.
    public const long OwnerMask = 5495308835588623440L;
    public const int MaximumNameLength = 24;
    public const string FallbackName = "Напарник";

    // A second body of the same living companion must claim for the same
    // person, so this is a pure function of the commander's id.  The two extra
    // steps below keep the result from ever being zero or the commander's own id.
    public static long NpcOwnerId(long commanderPlayerId) {
        // XOR with a fixed mask is one-to-one, so different commanders get different ids. The
        // result is zero only when the commander id equals the mask.
        var id = commanderPlayerId ^ OwnerMask;
        if (id == 0 || id == commanderPlayerId) id = OwnerMask ^ 1;
        // Reached only when the commander id itself equals the first replacement.
        if (id == commanderPlayerId) id = OwnerMask ^ 2;
        return id;
    }

    public static bool IsNpcOwner(long bedOwner, long commanderPlayerId) {
        // A free bed (owner 0) never counts as a companion's.
        return bedOwner != 0 && bedOwner == NpcOwnerId(commanderPlayerId);
    }

    // What a companion should do about a bed he is standing at.
    public static BedClaimDecision Decide(long owner, long npcOwnerId, bool claimEnabled, bool bedValid) {
        // The order sets the answer: an invalid bed or id comes before ownership, and an owned bed
        // is reported even when claiming is off.
        if (!bedValid) return BedClaimDecision.Invalid;
        if (npcOwnerId == 0) return BedClaimDecision.Invalid;
        if (owner == npcOwnerId) return BedClaimDecision.AlreadyMine;
        if (owner != 0) return BedClaimDecision.TakenByOther;
        if (!claimEnabled) return BedClaimDecision.Disabled;
        return BedClaimDecision.Claim;
    }

    // The name written on the bed tooltip.  Bed names are rendered as text,
    // so control characters and anything that could be read as a tag are
    // dropped, and an empty name falls back to something that reads better than
    // a blank tooltip.
    public static string BedName(string npcName) {
        var source = npcName ?? "";
        var chars = new StringBuilder(MaximumNameLength);
        foreach (var c in source) {
            // The cap counts kept characters. Trimming afterwards can shorten the name further,
            // and a blank or all-tag name gets the fallback.
            if (chars.Length >= MaximumNameLength) break;
            if (char.IsControl(c) || c == '<' || c == '>') continue;
            chars.Append(c);
        }
        var text = chars.ToString().Trim();
        return text.Length == 0 ? FallbackName : text;
    }
}
