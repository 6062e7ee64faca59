using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A resolved commander right: where the answer came from and whether it grants.</summary>
public readonly struct ActiveWorldRightState
{
    public ActiveWorldRightSource Source { get; }
    public bool Granted { get; }

    public ActiveWorldRightState(ActiveWorldRightSource source, bool granted)
    {
        Source = source;
        Granted = granted;
    }

    /// <summary>Granted, but not by an explicit choice of the current commander.</summary>
    public bool IsDefaultGrant => Granted && Source != ActiveWorldRightSource.Explicit;

    /// <summary>Operator-facing description of the state.</summary>
    public string Describe(bool rightDefault)
    {
        switch (Source)
        {
            case ActiveWorldRightSource.Explicit:
                return "GRANTED explicitly by the commander";
            case ActiveWorldRightSource.Withdrawn:
                return "WITHDRAWN explicitly by the commander (stays withdrawn until granted again)";
            case ActiveWorldRightSource.PreviousCommander:
                if (!Granted)
                    return "NOT granted: a previous commander withdrew it (or RightDefault=false); the new commander must choose";
                return "GRANTED BY DEFAULT (a previous commander's record is ignored; [ActiveWorld] RightDefault=true)";
            case ActiveWorldRightSource.Unreadable:
                return "NOT granted: the stored record is unreadable (fails closed, never a grant)";
            default:
                if (!Granted)
                    return "NOT granted (never chosen; " + (rightDefault ? "the companion has no commander" : "[ActiveWorld] RightDefault=false") + ")";
                return "GRANTED BY DEFAULT (never chosen; [ActiveWorld] RightDefault=true)";
        }
    }
}

/// <summary>
/// Turns a stored commander-right record into a visible state, so neither absence, the
/// host's configuration default, ownership change nor corrupt storage is rendered as a plain yes
/// or no. Pure: no reads, no time, no I/O.
/// </summary>
public static class ActiveWorldGrantCodec
{
    public const int Schema = 1;
    public const int FlagTrips = 0b001; // Trips / keep-loaded
    public const string SchemaKey = "lc_aw_schema";
    public const string FlagsKey = "lc_aw_flags";
    public const string AuthorKey = "lc_aw_author";
    public const string NoticeKey = "lc_aw_notice";

    /// <summary>Raw value reading: the old grant semantics, for tests/dump consumers.</summary>
    public static bool Decode(int schema, int flags, long author, long commander)
    {
        // Only the exact trips flag from the current, nonzero commander grants. A commander of 0
        // never matches.
        return schema == Schema && author != 0 && author == commander && flags == FlagTrips;
    }

    /// <summary>
    /// Produces only 0 or FlagTrips, the two flag values Resolve accepts as well-formed.
    /// </summary>
    public static int Encode(bool granted) => granted ? FlagTrips : 0;

    /// <summary>The one shape every absent-but-choosable grant has, so it can be told from corruption.</summary>
    public static bool IsAbsent(int schema, int flags, long author)
    {
        return schema == 0 && flags == 0 && author == 0;
    }

    /// <summary>Visible state of a record, given who is commander now and the host's default.</summary>
    public static ActiveWorldRightState Resolve(int schema, int flags, long author, long commander, bool rightDefault)
    {
        // A never-chosen record grants only by the host default, and only when a commander exists.
        if (IsAbsent(schema, flags, author))
            return new ActiveWorldRightState(ActiveWorldRightSource.NeverChosen, rightDefault && commander != 0);

        // A wrong schema, a zero author or any other flag bits make the record Unreadable, which
        // never grants, whatever rightDefault is.
        bool wellFormed = schema == Schema && author != 0 && (flags == 0 || flags == FlagTrips);
        if (!wellFormed)
            return new ActiveWorldRightState(ActiveWorldRightSource.Unreadable, false);

        // The commander's own record decides outright. The host default cannot override a
        // withdrawal.
        if (author == commander)
            return new ActiveWorldRightState(
                flags == FlagTrips ? ActiveWorldRightSource.Explicit : ActiveWorldRightSource.Withdrawn,
                flags == FlagTrips);

        // Another author's grant passes only with the default on and a nonzero commander. Example:
        // author 5 granted, commander 7, default off gives not granted.
        return new ActiveWorldRightState(
            flags == FlagTrips ? ActiveWorldRightSource.PreviousCommander : ActiveWorldRightSource.PreviousCommander,
            flags == FlagTrips && rightDefault && commander != 0);
    }
}

/// <summary>
/// Remembers which active-world notices were already spoken, so a release, a recall or
/// a successful negotiation never repeats a sentence the player has heard, while an unanswered
/// trip still gets the notice the first time. Pure except for the clock it is handed.
/// </summary>
public sealed class ActiveWorldNoticeTracker
{
    /// <summary>
    /// Pacing is global: at most one notice per 20 s across all keys.
    /// </summary>
    public const double MinGapSeconds = 20.0;
    /// <summary>
    /// Only the last 24 keys are remembered. A 25th overwrites the oldest, which may then be spoken
    /// again.
    /// </summary>
    public const int MaxKeys = 24;

    private readonly string[] keys = new string[MaxKeys];
    private int count;
    private int write;
    private double lastTold = double.NegativeInfinity;

    public void Reset()
    {
        Array.Clear(keys, 0, keys.Length);
        count = write = 0;
        lastTold = double.NegativeInfinity;
    }

    /// <summary>True when this exact notice has not been spoken yet and pacing allows it now.</summary>
    public bool ShouldTell(string taskKey, ActiveWorldReason reason, double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0) return false;
        // A rewind resets only the pacing; spoken keys stay remembered.
        if (now < lastTold) lastTold = double.NegativeInfinity; // clock rewind: stay deterministic

        // The same reason for a different task is a new key and may be spoken.
        string key = taskKey + "|" + (byte)reason;
        for (int i = 0; i < count; i++)
            if (keys[i] == key) return false;
        // A notice held back by pacing is not recorded, so a later call can still speak it.
        if (now - lastTold < MinGapSeconds) return false;

        keys[write] = key;
        write = (write + 1) % MaxKeys;
        if (count < MaxKeys) count++;
        lastTold = now;
        return true;
    }
}
