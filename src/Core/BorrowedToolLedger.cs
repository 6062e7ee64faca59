#nullable enable
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// The bookkeeping for taking one tool out of a remembered chest for a hoeing job and putting the
/// very same stack back when the job is done.
///
/// <para>A state machine with host-time deadlines and no Unity dependency. The wiring aims the
/// chest, takes the tool and walks home; this class decides what happens next. The state that
/// matters while the tool is out is one short project line, so a host save carries an unfinished
/// borrow over.</para>
/// </summary>
public sealed class BorrowedToolLedger
{
    /// <summary>How long the companion may walk to the chest before the borrow is dropped.</summary>
    public const double WalkSeconds = 120;
    /// <summary>How long one take may wait for the world to answer, host clock.</summary>
    public const double TakeSeconds = 30;
    /// <summary>How long the companion may walk back with the tool before a return attempt counts as failed.</summary>
    public const double ReturnSeconds = 120;
    /// <summary>How many times a failed return may be retried before the tool is written off as kept.</summary>
    public const int MaximumReturnAttempts = 3;
    /// <summary>The format tag at the head of a stored project line.</summary>
    public const string CodecPrefix = "bt1";

    /// <summary>Where the tool is coming from. The companion persists this so a save keeps it.</summary>
    public string ChestKey { get; private set; } = "";
    /// <summary>The Valheim prefab of the tool, the only thing the give pass may take.</summary>
    public string Prefab { get; private set; } = "";
    /// <summary>The job the tool was taken for.</summary>
    public long Job { get; private set; }
    /// <summary>How many tools were taken out: the tool-fetch counter of the module.</summary>
    public int Fetches { get; private set; }
    /// <summary>How many were put back and confirmed gone: the equipment-returned counter.</summary>
    public int Returns { get; private set; }
    /// <summary>How many borrows ended because the companion could not take the tool out.</summary>
    public int Aborts { get; private set; }
    /// <summary>How many borrows were written off after the return attempts ran out.</summary>
    public int Kept { get; private set; }
    /// <summary>How many give passes have failed since the tool was taken out.</summary>
    public int ReturnAttempts { get; private set; }
    /// <summary>True when the borrow is tied to the job it was taken for.</summary>
    public bool JobBound { get; private set; }

    /// <summary>Where the borrow stands.</summary>
    public BorrowState State { get; private set; }
    /// <summary>
    /// Host time at which the current state began. Every state change that starts a new wait resets
    /// it, so each deadline counts from its own state, not from Begin.
    /// </summary>
    double since;

    /// <summary>True while the tool is out: in use or coming back.</summary>
    public bool ToolIsOut => State == BorrowState.Using || State == BorrowState.Returning;

    /// <summary>Starts walking to the chest. Only from idle; one borrow at a time.</summary>
    public bool Begin(string chestKey, string prefab, long job, double now, bool forJob = false)
    {
        // Text fields must be non-blank, at most 64 characters and free of '|' and NUL, because
        // Encode joins them with '|'. Job 0 is refused because Release uses 0 for "no job".
        if (State != BorrowState.Idle || !ValidText(chestKey) || !ValidText(prefab) || job <= 0 || !Finite(now)) return false;
        State = BorrowState.Walking; ChestKey = chestKey; Prefab = prefab; Job = job; since = now;
        ReturnAttempts = 0;
        // The binding waits until the take is confirmed, so JobBound only turns true once the tool
        // is really out.
        bindOnTake = forJob;
        return true;
    }

    /// <summary>The companion reached the chest: the take gate gets its one call now.</summary>
    public bool Arrived(double now)
    {
        if (State != BorrowState.Walking || !Finite(now)) return false;
        // TakeSeconds counts from arrival, not from the start of the walk.
        State = BorrowState.Taking; since = now; return true;
    }

    /// <summary>The result of the one gated take. A refusal drops the borrow.</summary>
    public bool Took(bool confirmed, double now)
    {
        if (State != BorrowState.Taking || !Finite(now)) return false;
        // A refused take counts as an abort. The call itself was accepted, so it still returns
        // true.
        if (!confirmed) { Abort(); return true; }
        // Fetches counts confirmed takes only, never attempts.
        State = BorrowState.Using; Fetches++; since = now;
        JobBound = bindOnTake;
        bindOnTake = false;
        return true;
    }

    /// <summary>
    /// Binds a borrow the companion made for the job it had to stop to serve. The job the tool was
    /// taken for dies with that stop; the wiring names the new job at the moment it resumes.
    /// </summary>
    public bool Adopt(long job)
    {
        // Only an unbound borrow that is in use can be adopted, and only by a different, valid
        // job. This keeps a bound borrow from being moved to another job.
        if (State != BorrowState.Using || JobBound || job <= 0 || job == Job) return false;
        Job = job; JobBound = true; return true;
    }

    /// <summary>An emergency stopped the companion while the chest was in reach: nothing left its pack.</summary>
    public bool Interrupt()
    {
        // Only before the take. Once the tool is out, an abort would forget which chest it must go
        // back to.
        if (State != BorrowState.Walking && State != BorrowState.Taking) return false;
        Abort(); return true;
    }

    /// <summary>True when the job the tool belonged to is over and the companion has to walk it back.</summary>
    public bool NeedsReturn(long currentJob, bool jobActive)
        => State == BorrowState.Using && JobBound && (!jobActive || currentJob != Job);

    /// <summary>Starts walking the tool back to the chest it came from.</summary>
    public bool BeginReturn(double now)
    {
        // The return can only start from Using, so there is never a return while the tool is still
        // in the chest.
        if (State != BorrowState.Using || !Finite(now)) return false;
        State = BorrowState.Returning; since = now; return true;
    }

    /// <summary>
    /// The result of one give pass. On success the borrow ends. On failure the attempt counts;
    /// after three the tool is written off so the companion is never locked to a chest.
    /// </summary>
    public bool ReturnResult(bool confirmed, double now)
    {
        if (State != BorrowState.Returning || !Finite(now)) return false;
        if (confirmed) { Returns++; Release(); return true; }
        ReturnAttempts++;
        // Attempts go 1, 2, 3. The third failure counts one Kept and frees the companion from the
        // chest.
        if (ReturnAttempts >= MaximumReturnAttempts) { Kept++; Release(); return true; }
        // A failed pass goes back to Using with a fresh clock, so the return has to be started
        // again with BeginReturn.
        State = BorrowState.Using; since = now;
        return true;
    }

    /// <summary>The tool broke while it was in the pack: it ends there, lost for good.</summary>
    public bool Broke()
    {
        // A broken tool counts as neither returned, kept nor aborted. The borrow simply ends.
        if (State != BorrowState.Using && State != BorrowState.Returning) return false;
        Release(); return true;
    }

    /// <summary>Decides the borrow's next step from the current job state and the host clock.</summary>
    public BorrowAction Next(long currentJob, bool jobActive, double now)
    {
        // A non-finite clock changes nothing and asks for nothing.
        if (!Finite(now)) return BorrowAction.None;
        switch (State)
        {
            case BorrowState.Walking:
                // The deadline is strict: at exactly 120 seconds the walk goes on. A job switch or
                // an inactive job drops the walk at once.
                if (!jobActive || currentJob != Job || now - since > WalkSeconds) { Abort(); return BorrowAction.GiveUp; }
                return BorrowAction.GoToChest;
            case BorrowState.Taking:
                if (!jobActive || currentJob != Job || now - since > TakeSeconds) { Abort(); return BorrowAction.GiveUp; }
                return BorrowAction.TakeNow;
            // Using has no deadline. An unbound borrow stays at UseTool until Adopt binds it to a
            // job.
            case BorrowState.Using:
                return NeedsReturn(currentJob, jobActive) ? BorrowAction.ReturnNow : BorrowAction.UseTool;
            case BorrowState.Returning:
                // A return that runs out of time counts as one failed give pass, the same as an
                // unconfirmed one.
                if (now - since > ReturnSeconds)
                {
                    ReturnResult(false, now);
                    // If attempts remain the state is back to Using. If this was the last attempt,
                    // the borrow was written off and is idle.
                    return State != BorrowState.Idle ? BorrowAction.ReturnNow : BorrowAction.GiveUp;
                }
                return BorrowAction.ReturnNow;
            default:
                return BorrowAction.None;
        }
    }

    /// <summary>
    /// Only reached before the tool leaves the chest, from Took, Interrupt or the walking and
    /// taking deadlines.
    /// </summary>
    void Abort() { Aborts++; Release(); }

    void Release()
    {
        // The counters and the since field survive the release. Only the borrow itself is cleared.
        State = BorrowState.Idle;
        ChestKey = ""; Prefab = "";
        Job = 0; ReturnAttempts = 0;
        JobBound = false;
        bindOnTake = false;
    }

    /// <summary>The project line for the save. Nothing is persisted while the tool is home: the wiring writes empty.</summary>
    public string Encode()
    {
        // Walking and taking are never saved. After a reload such a borrow is simply gone, and
        // nothing was out.
        if (!ToolIsOut) return "";
        // The field order is prefix, state, chest, prefab, job, attempts, bound. None of the text
        // fields can contain '|', so the split in TryDecode gets exactly seven parts back.
        return CodecPrefix + "|" + ((int)State).ToString(CultureInfo.InvariantCulture) + "|" + ChestKey + "|" + Prefab + "|"
            + Job.ToString(CultureInfo.InvariantCulture) + "|" + ReturnAttempts.ToString(CultureInfo.InvariantCulture) + "|" + (JobBound ? "1" : "0");
    }

    /// <summary>
    /// Loads a stored borrow as one that is out and in use, on a fresh deadline. Anything in an
    /// unknown format is refused and leaves the ledger as it was.
    /// </summary>
    public bool TryDecode(string? text, double now)
    {
        // A well-formed line is at most about 170 characters: two fields of 64, a 19-digit job and
        // small numbers. Anything over 200 cannot be one of ours.
        if (string.IsNullOrEmpty(text) || text!.Length > 200) return false;
        var parts = text.Split('|');
        if (parts.Length != 7 || parts[0] != CodecPrefix || (parts[6] != "0" && parts[6] != "1")) return false;
        // NumberStyles.None rejects signs, spaces and separators. Only the two states Encode
        // writes are accepted.
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int state) || (state != (int)BorrowState.Using && state != (int)BorrowState.Returning)) return false;
        if (!ValidText(parts[2]) || !ValidText(parts[3])) return false;
        if (!long.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out long job) || job <= 0) return false;
        // A stored attempt count at or above the limit would already have been written off, so it
        // is rejected.
        if (!int.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out int attempts) || attempts < 0 || attempts >= MaximumReturnAttempts) return false;
        if (!Finite(now)) return false;
        // A stored Returning borrow reloads as Using, with its deadline restarted from now. Next
        // then asks for the return again if the job is over.
        State = BorrowState.Using; ChestKey = parts[2]; Prefab = parts[3];
        Job = job; ReturnAttempts = attempts; JobBound = parts[6] == "1"; since = now;
        return true;
    }

    /// <summary>
    /// Shared by Begin and TryDecode, so anything stored can also be encoded back unchanged.
    /// </summary>
    static bool ValidText(string? text) => !string.IsNullOrWhiteSpace(text) && text!.Length <= 64
        && text.IndexOf('|') < 0 && text.IndexOf('\0') < 0;

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Never saved, because it only matters while walking or taking, and those states are never
    /// encoded.
    /// </summary>
    bool bindOnTake;
}
