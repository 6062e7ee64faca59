using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The done message of a collect pass.</summary>
public static class CollectReport
{
    /// <summary>Reason the pass uses when a deposit has no chest to take the
    /// goods.</summary>
    public const string NoChestReason = "no permitted chest";
    /// <summary>Reason the pass uses when no permitted chest in reach takes the
    /// collected goods.</summary>
    public const string NoChestTakesReason = "no permitted chest takes it";

    /// <summary>Composes the message.</summary>
    public static string Compose(CollectEnd end,
        IReadOnlyDictionary<string, int> got, IReadOnlyDictionary<string, int> deposited,
        IReadOnlyDictionary<string, int> kept, IReadOnlyDictionary<string, int> lying,
        int skipped, string? depositReason, string eggsNote,
        Func<string, object[], string> t, Func<IReadOnlyDictionary<string, int>, string> summary)
    {
        // A cancelled pass has no message at all.
        if (end == CollectEnd.Cancelled) return "";
        var line = "";
        // Timeout and Full get a prefix, with its own trailing space.
        if (end == CollectEnd.Timeout) line = t("husb.collect.end.timeout", Array.Empty<object>()) + " ";
        else if (end == CollectEnd.Full) line = t("husb.collect.end.full", Array.Empty<object>()) + " ";
        line += got.Count == 0
            ? t("husb.collect.done.none", Array.Empty<object>())
            : t("husb.collect.done", new object[] { summary(got) });
        if (deposited.Count > 0) line += t("husb.collect.deposited", new object[] { summary(deposited) });
        // The no-chest note is added only when something was kept, and only for the two reason
        // strings above.
        if (kept.Count > 0) line += t("husb.collect.kept", new object[] { summary(kept) })
            + (depositReason == NoChestReason || depositReason == NoChestTakesReason ? t("husb.collect.nochest", Array.Empty<object>()) : "");
        if (lying.Count > 0) line += t("husb.collect.lying", new object[] { summary(lying) });
        if (skipped > 0) line += t("husb.collect.skipped", new object[] { skipped });
        // Parts are joined with no separator, so each translated string must carry its own
        // spacing; eggsNote is appended as given.
        return line + eggsNote;
    }
}
