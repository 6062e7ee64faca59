using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One candidate the planner collected.</summary>
public readonly struct HarvestInPlaceCandidate
{
    /// <summary>Horizontal distance, metres.</summary>
    public readonly float Distance;

    /// <summary>Compass bearing of the candidate from the body, degrees.</summary>
    public readonly float BearingDegrees;

    /// <summary>The candidate's top height.</summary>
    public readonly float TopY;

    /// <summary>The body is standing on this candidate.</summary>
    public readonly bool StandingOn;

    /// <summary>It is a source the current order may chop.</summary>
    public readonly bool OrderSource;

    /// <summary>This character was refused on it.</summary>
    public readonly bool Refused;

    /// <summary>The predicted outcome class of striking it.</summary>
    public readonly HarvestInPlacePrediction Prediction;

    public HarvestInPlaceCandidate(float distance, float bearingDegrees, float topY,
        bool standingOn, bool orderSource, bool refused, HarvestInPlacePrediction prediction)
    {
        Distance = distance;
        BearingDegrees = bearingDegrees;
        TopY = topY;
        StandingOn = standingOn;
        OrderSource = orderSource;
        Refused = refused;
        Prediction = prediction;
    }
}

/// <summary>The pure decisions of when an order may be chopped where the body stands.</summary>
/// <remarks>
/// Nothing here touches the world; the host keeps the episode state between
/// frames. The windows and caps are invented bounds, not measurements.
/// </remarks>
public static class HarvestInPlaceRules
{
    /// <summary>Height of the chest above the feet, metres.</summary>
    public const float ChestHeight = 1.3f;

    /// <summary>Compass quarters used to tell how surrounded the body is.</summary>
    public const int Sectors = 4;

    /// <summary>Three or more sectors covered counts as being surrounded by logs.</summary>
    public const int SurroundedSectors = 3;

    /// <summary>A candidate this close on the flat counts as under the feet.</summary>
    public const float UnderFeetFlat = 0.35f;

    /// <summary>Close enough to the heading that only steering remains.</summary>
    public const float FacingDegrees = 20f;

    /// <summary>Long enough that steering is the explanation, not a transient.</summary>
    public const float FacingWaitSeconds = 1.5f;

    /// <summary>How long a transient refusal must last before it is believed.</summary>
    public const float RefusalConfirmSeconds = 0.6f;

    /// <summary>How long a character refusal must last before it is believed.</summary>
    public const float CharacterRefusalSeconds = 3f;

    /// <summary>
    /// Fell no more than this many logs one after another, re-reading the pile
    /// between each. Invented, not measured.
    /// </summary>
    public const int MaximumLogsPerEpisode = 8;

    /// <summary>
    /// More than this many refused logs means the pile is not resolving from
    /// here, so the episode ends. Invented, not measured.
    /// </summary>
    public const int MaximumRefusedPerEpisode = 6;

    /// <summary>Longest candidate list scanned, so a logpile cannot stall a frame.</summary>
    public const int MaximumCandidates = 8;

    /// <summary>
    /// How long one standing episode may last, so a pile that never thins
    /// cannot occupy a body indefinitely. Invented, not measured.
    /// </summary>
    public const float EpisodeSeconds = 90f;

    /// <summary>Rest after an episode times out before it may begin again. Invented, not measured.</summary>
    public const float CooldownSeconds = 20f;

    /// <summary>Time between scans of the candidates.</summary>
    public const float ScanSeconds = 1f;

    /// <summary>Below this speed the body is not walking.</summary>
    public const float StillSpeed = 0.15f;

    /// <summary>How long still before no walk will happen either.</summary>
    public const float WalkHeldSeconds = 3f;

    private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>A bearing folded into the 0..360 circle.</summary>
    public static float Normalize(float bearing)
    {
        if (!Fin(bearing))
        {
            return 0f;
        }
        // C# keeps the sign in %, so -90 stays -90 and is moved to 270.
        float n = bearing % 360f;
        return n < 0f ? n + 360f : n;
    }

    /// <summary>Which quarter of the compass a bearing falls into, 0..3.</summary>
    public static int SectorOf(float bearing)
        => Math.Min(Sectors - 1,
            (int)Math.Floor(Normalize(bearing) / (360f / Sectors)));

    /// <summary>Whether a finite, non-negative distance lies within a positive reach.</summary>
    public static bool WithinReach(float distance, float reach)
        => Fin(distance) && Fin(reach) && distance >= 0f && reach > 0f
           && distance <= reach;

    /// <summary>
    /// One candidate an arm could order right now: an order source, not
    /// refused by this character, and within reach.
    /// </summary>
    public static bool Usable(in HarvestInPlaceCandidate c, float reach)
        => c.OrderSource && !c.Refused && WithinReach(c.Distance, reach);

    /// <summary>Count of usable candidates.</summary>
    public static int UsableCount(IReadOnlyList<HarvestInPlaceCandidate> candidates, float reach)
    {
        int n = 0;
        if (candidates == null)
        {
            return 0;
        }
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            if (Usable(c, reach)) n++;
        }
        return n;
    }

    /// <summary>Distinct sectors covered by candidates within reach.</summary>
    public static int SectorsCovered(IReadOnlyList<HarvestInPlaceCandidate> candidates, float reach)
    {
        if (candidates == null)
        {
            return 0;
        }
        int mask = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            // Sector coverage counts every candidate within reach, including refused ones and
            // non-order sources. Any log around the body blocks it.
            if (!WithinReach(candidates[i].Distance, reach)
                || !Fin(candidates[i].BearingDegrees))
            {
                continue;
            }
            // A bit mask counts each sector once, however many candidates fall into it.
            mask |= 1 << SectorOf(candidates[i].BearingDegrees);
        }
        int n = 0;
        for (int s = 0; s < Sectors; s++)
        {
            if ((mask & (1 << s)) != 0) n++;
        }
        return n;
    }

    /// <summary>Any candidate already under the feet.</summary>
    public static bool StandingOnLog(IReadOnlyList<HarvestInPlaceCandidate> candidates)
    {
        if (candidates == null)
        {
            return false;
        }
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].StandingOn)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Standing on a log, or logs on three or more sides - one place to say both.</summary>
    public static bool BlockedByLogs(bool standingOnLog, int sectorsCovered)
        => standingOnLog || sectorsCovered >= SurroundedSectors;

    /// <summary>
    /// Whether the episode may begin: enabled, axe work, not cooling down, a
    /// usable candidate and a trigger; a blocked-by-logs trigger also needs
    /// <paramref name="blockedByLogs"/>.
    /// </summary>
    public static bool ShouldEnter(HarvestInPlaceTrigger trigger, bool enabled, bool axeWork,
        bool blockedByLogs, int usable, bool coolingDown)
    {
        if (!enabled || !axeWork || coolingDown || usable <= 0
            || trigger == HarvestInPlaceTrigger.None)
        {
            return false;
        }
        // Only the blocked-by-logs trigger also needs blockedByLogs. Every other trigger enters on
        // its own.
        return trigger != HarvestInPlaceTrigger.BlockedByLogs || blockedByLogs;
    }

    /// <summary>
    /// The usable candidate worth ordering: lowest prediction class, then the
    /// nearest, then one already under the feet. Null-safe; -1 for none.
    /// </summary>
    public static int Pick(IReadOnlyList<HarvestInPlaceCandidate> candidates, float reach)
    {
        int best = -1;
        if (candidates == null)
        {
            return best;
        }
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            if (!Usable(c, reach))
            {
                continue;
            }
            // The first usable candidate seeds the choice. A later one replaces it only when
            // strictly better, so a full tie keeps the earlier index.
            if (best < 0)
            {
                best = i;
                continue;
            }
            var cur = candidates[best];
            if (Better(c, cur))
            {
                best = i;
            }
        }
        return best;
    }

    private static bool Better(in HarvestInPlaceCandidate a, in HarvestInPlaceCandidate b)
    {
        if (a.Prediction != b.Prediction)
        {
            // Lower enum values are preferred, so the declaration order of
            // HarvestInPlacePrediction is part of this rule.
            return (int)a.Prediction < (int)b.Prediction;
        }
        // Distances within 0.05 m count as equal and fall through to the standing-on test.
        if (Math.Abs(a.Distance - b.Distance) > 0.05f)
        {
            return a.Distance < b.Distance;
        }
        if (a.StandingOn != b.StandingOn)
        {
            return a.StandingOn;
        }
        return false;
    }

    /// <summary>True when the candidate's top lies below the body's chest.</summary>
    public static bool BelowChest(float topY, float feetY)
        => Fin(topY) && Fin(feetY) && topY < feetY + ChestHeight;

    /// <summary>
    /// Which attack to order: the primary unless a secondary exists, reaches,
    /// and either the primary cannot reach or the target lies below the chest.
    /// </summary>
    public static HarvestSwingKind Swing(bool secondaryExists, bool primaryReaches,
        bool secondaryReaches, bool belowChest, out HarvestInPlaceSwingWhy why)
    {
        if (!secondaryExists)
        {
            why = HarvestInPlaceSwingWhy.SecondaryUnavailable;
            return HarvestSwingKind.Primary;
        }
        // A secondary that cannot reach is never ordered, whatever the primary can do.
        if (!secondaryReaches)
        {
            why = HarvestInPlaceSwingWhy.Default;
            return HarvestSwingKind.Primary;
        }
        if (!primaryReaches)
        {
            why = HarvestInPlaceSwingWhy.PrimaryCannotReach;
            return HarvestSwingKind.Secondary;
        }
        // Below the chest, the secondary is preferred only once both attacks are known to reach.
        if (belowChest)
        {
            why = HarvestInPlaceSwingWhy.BelowChest;
            return HarvestSwingKind.Secondary;
        }
        why = HarvestInPlaceSwingWhy.Default;
        return HarvestSwingKind.Primary;
    }

    /// <summary>
    /// Whether the body faces the candidate well enough to strike: it lies
    /// under the feet, within <see cref="FacingDegrees"/> of the heading, or
    /// turning has been waited on long enough.
    /// </summary>
    public static bool Facing(float angleDegrees, float flatDistance, float waitedSeconds)
        => (Fin(flatDistance) && flatDistance >= 0f && flatDistance < UnderFeetFlat)
           || (Fin(angleDegrees) && angleDegrees <= FacingDegrees)
           || (Fin(waitedSeconds) && waitedSeconds >= FacingWaitSeconds);

    /// <summary>
    /// Whether a refusal is believed: a transient one after a short
    /// confirmation, a character one after a longer window.
    /// </summary>
    public static bool RefusalConfirmed(float deniedSeconds, bool character)
        => Fin(deniedSeconds)
           && deniedSeconds >= (character ? CharacterRefusalSeconds : RefusalConfirmSeconds);

    /// <summary>
    /// Where the episode goes after a log's removal is re-read: on while there
    /// is a usable log to fell; over once a limit is reached or nothing usable
    /// is left, futile when nothing was ever swung.
    /// </summary>
    public static HarvestInPlaceStep Next(int freed, int strikes, int usable,
        float elapsedSeconds, int refused)
    {
        // Either a felled log or a landed strike counts as having swung.
        bool swung = freed > 0 || strikes > 0;
        // Limits are checked before the usable count, so a reached limit ends the episode even
        // with logs left. A non-finite elapsed time also ends it.
        if (freed >= MaximumLogsPerEpisode || !Fin(elapsedSeconds)
            || elapsedSeconds >= EpisodeSeconds || refused >= MaximumRefusedPerEpisode)
        {
            return swung ? HarvestInPlaceStep.LimitReached : HarvestInPlaceStep.Futile;
        }
        if (usable <= 0)
        {
            // Nothing usable left after some work sends the body walking again. With no work at
            // all, the episode is futile.
            return swung ? HarvestInPlaceStep.WalkAgain : HarvestInPlaceStep.Futile;
        }
        return HarvestInPlaceStep.Strike;
    }

    /// <summary>Whether the rest after a timed-out episode is still running.</summary>
    public static bool CoolingDown(float now, float until)
        => Fin(now) && Fin(until) && now < until;

    /// <summary>Whether a source block is a structural exclusion - persistent, not adaptive.</summary>
    public static bool BlockExcludes(HarvestBlockReason reason)
        => reason == HarvestBlockReason.Futile || reason == HarvestBlockReason.Unusable;

    /// <summary>
    /// Accumulate stillness into the held clock. Non-finite or non-positive
    /// elapsed time, a bad distance, and a mover all restart it; one step adds
    /// at most 0.2 seconds.
    /// </summary>
    public static float StillClock(float clock, float movedMetres, float dt)
    {
        if (!Fin(dt) || dt <= 0f || !Fin(movedMetres) || movedMetres < 0f)
        {
            return 0f;
        }
        // One step adds at most 0.2 s, so a long frame cannot jump the clock past WalkHeldSeconds.
        float step = Math.Min(dt, 0.2f);
        // Speed uses the full dt. Example: 0.01 m in 0.1 s is 0.1 m/s, which counts as still.
        bool still = movedMetres / dt < StillSpeed;
        // Any movement restarts the clock, and so does a negative or non-finite clock.
        return !still ? 0f : (Fin(clock) && clock > 0f ? clock : 0f) + step;
    }

    /// <summary>Whether the body has stood still long enough that no walk will happen.</summary>
    public static bool WalkHeld(float stillSeconds)
        => Fin(stillSeconds) && stillSeconds >= WalkHeldSeconds;
}
