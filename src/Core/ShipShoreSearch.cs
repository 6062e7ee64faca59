/*
 * Searches for the nearest climbable land point around a ship as a state machine that can pause
 * and resume. Begin fixes the origin and sea surface. The caller then calls Step once per tick
 * with a probe, and Advance runs stages until a read or cast budget runs out. Each candidate on
 * the rings gets a ground height read, a rigid body cast and a hull line cast. It then gets an
 * outward walk to the bank and a height profile back toward the ship, which
 * MovementWaterRules.BankClimbable judges. Each accepted point lowers best, and the search ends at
 * the first ring whose radius exceeds best.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
/// Bounded nearest-land query for a companion on a sailing ship. It samples
/// rings of candidate points around the ship and spreads the work over ticks
/// with per-tick budgets for height reads and physics casts.
public sealed class ShipShoreSearch
{
    public const int MaxReadsPerTick = 64;
    public const int MaxCastsPerTick = 4;
    public const int MaxChecks = 12;
    public const int Angles = 16;
    public const float SeaCutHeight = 30.3f;
    /// <summary>
    /// Sixteen steps of 22.5 degrees make a full 360 degree ring.
    /// </summary>
    public const float AngleStepDegrees = 22.5f;
    public const float BankStep = 0.5f;

    public static readonly float[] Radii =
        { 4f, 8f, 12f, 18f, 24f, 32f, 40f, 48f };

    private enum Stage : byte
    {
        Idle,
        Candidate,
        CandidateCast,
        Line,
        Bank,
        Profile,
        Done
    }

    /// <summary>
    /// Holds at most eight ground heights, sampled from the bank back toward the ship.
    /// </summary>
    private readonly float[] profile = new float[8];
    private Stage stage;
    private float meX;
    private float meZ;
    private float surface;
    private float best;
    private float px;
    private float pz;
    private float ph;
    private float length;
    private float dirX;
    private float dirZ;
    private float reach;
    private float bank;
    private int ring;
    private int angle;
    private int checks;
    private int profileCount;
    private int profileIndex;
    /// <summary>
    /// Starting at int.MinValue makes the first Step with any other tick id count as a new tick and
    /// refill both budgets.
    /// </summary>
    private int tick = int.MinValue;
    private int tickReads;
    private int tickCasts;

    public bool Running => stage != Stage.Idle && stage != Stage.Done;
    public bool Finished => stage == Stage.Done;
    public bool Found { get; private set; }
    public float PointX { get; private set; }
    public float PointY { get; private set; }
    public float PointZ { get; private set; }
    public float Distance => Found ? best : float.NaN;
    public int Checks => checks;
    public int TotalReads { get; private set; }
    public int TotalCasts { get; private set; }
    public int Ticks { get; private set; }
    public int MaxReadsInTick { get; private set; }
    public int MaxCastsInTick { get; private set; }

    public void Begin(float fromX, float fromZ, float seaSurface)
    {
        meX = fromX;
        meZ = fromZ;
        surface = seaSurface;
        best = float.MaxValue;
        ring = 0;
        angle = 0;
        checks = 0;
        Found = false;
        PointX = PointY = PointZ = 0f;
        TotalReads = TotalCasts = Ticks = MaxReadsInTick = MaxCastsInTick = 0;
        tick = int.MinValue;
        tickReads = tickCasts = 0;
        stage = Stage.Candidate;
    }

    public void Cancel()
    {
        // Cancel acts only while running, so a finished search keeps its Done stage. Found and the
        // point are left as they were.
        if (Running)
            stage = Stage.Idle;
    }

    public void Reset()
    {
        stage = Stage.Idle;
        Found = false;
        PointX = PointY = PointZ = 0f;
        best = float.MaxValue;
        checks = 0;
        TotalReads = TotalCasts = Ticks = MaxReadsInTick = MaxCastsInTick = 0;
        tick = int.MinValue;
        tickReads = tickCasts = 0;
    }

    public bool Step(
        IShoreProbe probe,
        int tickId,
        int maxReads = MaxReadsPerTick,
        int maxCasts = MaxCastsPerTick)
    {
        // Done keeps returning true, and Idle returns false without counting a tick.
        if (stage == Stage.Done)
            return true;
        if (stage == Stage.Idle)
            return false;
        // Budgets belong to a tick id, so a second Step with the same id continues with what is
        // left of that tick's reads and casts.
        if (tickId != tick)
        {
            tick = tickId;
            tickReads = tickCasts = 0;
            Ticks++;
        }
        // Advance returns false only when a budget is spent or the stage has no work, which ends
        // this tick's loop.
        while (Advance(probe, maxReads, maxCasts))
        {
        }
        if (tickReads > MaxReadsInTick)
            MaxReadsInTick = tickReads;
        if (tickCasts > MaxCastsInTick)
            MaxCastsInTick = tickCasts;
        return stage == Stage.Done;
    }

    private bool CanRead(int maxReads) => tickReads < maxReads;

    private bool CanCast(int maxCasts) => tickCasts < maxCasts;

    private void Read()
    {
        tickReads++;
        TotalReads++;
    }

    private void Cast()
    {
        tickCasts++;
        TotalCasts++;
    }

    private bool Advance(IShoreProbe probe, int maxReads, int maxCasts)
    {
        switch (stage)
        {
            case Stage.Candidate:
                if (!CanRead(maxReads))
                    return false;
                float r = Radii[ring];
                // The angle index is turned into radians, with sine for X and cosine for Z, so
                // index 0 points along +Z. For example, ring 0 with index 4 is 90 degrees, which
                // gives (meX+4, meZ).
                float a = angle * AngleStepDegrees * 0.017453292f;
                px = meX + (float)Math.Sin(a) * r;
                pz = meZ + (float)Math.Cos(a) * r;
                Read();
                if (!probe.SolidShoreHeight(px, pz, out float solidGround) ||
                    solidGround <= SeaCutHeight)
                {
                    NextCandidate();
                    return true;
                }
                ph = solidGround;
                stage = Stage.CandidateCast;
                return true;

            case Stage.CandidateCast:
                if (!CanCast(maxCasts))
                    return false;
                Cast();
                if (probe.OnRigidBody(px, pz, ph))
                {
                    NextCandidate();
                    return true;
                }
                float dx = px - meX;
                float dz = pz - meZ;
                float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                // A candidate that is not strictly closer than best is skipped. Once MaxChecks
                // candidates have passed this point, every later one still spends a read and a
                // cast here, but none can be accepted.
                if (!(dist < best) || checks >= MaxChecks)
                {
                    NextCandidate();
                    return true;
                }
                checks++;
                length = dist;
                // A candidate within half a meter is accepted without the line or bank checks.
                // This also keeps the division below away from a zero length.
                if (length <= BankStep)
                {
                    Accept();
                    return true;
                }
                dirX = dx / length;
                dirZ = dz / length;
                stage = Stage.Line;
                return true;

            case Stage.Line:
                if (!CanCast(maxCasts))
                    return false;
                Cast();
                if (probe.HullInLine(meX, meZ, px, pz, surface))
                {
                    NextCandidate();
                    return true;
                }
                reach = BankStep;
                bank = -1f;
                stage = Stage.Bank;
                return true;

            case Stage.Bank:
                // The walk goes in half meter steps and stops once reach passes length by more
                // than a quarter meter. For a length of 4.3, the last reach of 4.5 is still
                // sampled, clamped to 4.3.
                if (reach > length + BankStep * 0.5f)
                {
                    NextCandidate();
                    return true;
                }
                if (!CanRead(maxReads))
                    return false;
                float point = Math.Min(reach, length);
                Read();
                float depth;
                if (!probe.DepthAt(
                    meX + dirX * point,
                    meZ + dirZ * point,
                    out _,
                    out depth))
                {
                    NextCandidate();
                    return true;
                }
                // The first sample no deeper than 0.05 becomes the bank point that the profile
                // starts from.
                if (depth <= 0.05f)
                {
                    bank = point;
                    profileCount = 0;
                    profileIndex = 0;
                    stage = Stage.Profile;
                    return true;
                }
                reach += BankStep;
                return true;

            case Stage.Profile:
                // Samples step back toward the ship in half meter steps. A bank at 2.0 gives 2.0,
                // 1.5, 1.0 and 0.5, and then 0.0 falls below 0.25 and ends the profile.
                float sample = bank - profileIndex * BankStep;
                if (profileIndex >= profile.Length ||
                    sample < BankStep * 0.5f)
                {
                    FinishProfile();
                    return true;
                }
                if (!CanRead(maxReads))
                    return false;
                Read();
                float ground;
                if (!probe.DepthAt(
                    meX + dirX * sample,
                    meZ + dirZ * sample,
                    out ground,
                    out _))
                {
                    // A failed read ends the profile with the samples collected so far instead of
                    // rejecting the candidate.
                    FinishProfile();
                    return true;
                }
                profile[profileCount++] = ground;
                profileIndex++;
                return true;
        }
        return false;
    }

    private void FinishProfile()
    {
        if (MovementWaterRules.BankClimbable(
            profile,
            profileCount,
            surface - 0.05f))
        {
            Accept();
        }
        else
        {
            NextCandidate();
        }
    }

    private void Accept()
    {
        // The candidate's distance becomes the new bound, and PointY is the solid ground height
        // read in the Candidate stage.
        best = length;
        Found = true;
        PointX = px;
        PointY = ph;
        PointZ = pz;
        NextCandidate();
    }

    private void NextCandidate()
    {
        angle++;
        if (angle >= Angles)
        {
            angle = 0;
            ring++;
            // Rings end the search only between rings: the rest of the current ring is still
            // tried. For example, with best at 10 after the 8 m ring, the 12 m ring exceeds it and
            // the search finishes.
            if (ring >= Radii.Length || Radii[ring] > best)
            {
                stage = Stage.Done;
                return;
            }
        }
        stage = Stage.Candidate;
    }
}
}
