using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The standing-feed round cadence: a normal round at a fixed
/// interval, and after rounds that fed nobody a backoff that doubles
/// (10 -> 20 -> 40 min); a success resets the clock. The diagnostic is
/// offered only for a changed reason. Pure cadence math, no Valheim types.</summary>
public sealed class StandingFeedPacer
{
    /// <summary>Period between normal rounds.</summary>
    public const double IntervalSeconds = 120;

    /// <summary>First backoff; doubles per consecutive failure.</summary>
    public const double FirstBackoffSeconds = 600;

    /// <summary>Backoff ceiling.</summary>
    public const double MaximumBackoffSeconds = 2400;

    /// <summary>Reason: no failure to report.</summary>
    public const int ReasonNone = 0;

    /// <summary>Reason: no animal is reachable.</summary>
    public const int ReasonNothingReachable = 1;

    /// <summary>Reason: no food.</summary>
    public const int ReasonNoFood = 2;

    /// <summary>Reason: round ceiling hit before anyone was fed.</summary>
    public const int ReasonTimeout = 3;

    /// <summary>Reason: the feed was refused.</summary>
    public const int ReasonRefused = 4;

    /// <summary>Base of the reason codes for rounds run by a non-hand
    /// body.</summary>
    public const int ReasonLegacyBase = 100;

    /// <summary>
    /// said holds the last reason reported, so a repeated reason stays quiet.
    /// </summary>
    private int failures, said;

    /// <summary>Consecutive failures.</summary>
    public int Failures => failures;

    /// <summary>Minimum seconds before the next round.</summary>
    public double NextDelaySeconds => failures <= 0 ? IntervalSeconds
        : Math.Min(MaximumBackoffSeconds, FirstBackoffSeconds * Math.Pow(2, Math.Min(failures - 1, 30)));

    /// <summary>Clears back to a fresh state.</summary>
    public void Reset() { failures = 0; said = 0; }

    /// <summary>Records a finished round; a round with reason 0 never adds a
    /// strike. Returns whether the player deserves the round's diagnostic
    /// words.</summary>
    public bool NoteRound(int fedUnits, int failureReason)
    {
        // Any fed unit clears the strikes and the remembered reason.
        if (fedUnits > 0) { Reset(); return true; }
        // Reason 0 neither adds a strike nor changes the remembered reason.
        if (failureReason == ReasonNone) return true;
        // Capped at 30 to match the exponent cap. Delays: 1 strike gives 600 s, 2 give 1200 s, 3
        // or more give 2400 s.
        if (failures < 30) failures++;
        // said starts at 0, so the first failure after a reset always reports.
        var changed = failureReason != said;
        said = failureReason;
        return changed;
    }

    /// <summary>Maps a hand round's end and skips to a reason: refusal beats
    /// reachability, reachability beats no food; a player abort or a round
    /// that fed someone is no failure.</summary>
    public static int HandReason(HandFeedEnd end, int done, IEnumerable<HandFeedSkip>? skips)
    {
        // A feed or a player abort outranks everything; an explicit end reason outranks the skips.
        if (done > 0 || end == HandFeedEnd.Cancelled) return ReasonNone;
        if (end == HandFeedEnd.NothingReachable) return ReasonNothingReachable;
        if (end == HandFeedEnd.NoFood) return ReasonNoFood;
        if (end == HandFeedEnd.Timeout) return ReasonTimeout;
        var refused = false;
        var unreachable = false;
        var hungry = false;
        if (skips != null)
            foreach (var skip in skips)
            {
                if (skip == HandFeedSkip.Refused) refused = true;
                else if (skip == HandFeedSkip.Unreachable || skip == HandFeedSkip.Stalled) unreachable = true;
                else if (skip == HandFeedSkip.NoFood) hungry = true;
            }
        if (refused) return ReasonRefused;
        if (unreachable) return ReasonNothingReachable;
        if (hungry) return ReasonNoFood;
        // A round without a failing end or a telling skip adds no strike.
        return ReasonNone;
    }
}
