using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// A tree kind with the seed and sapling names used to replant it. The constructor is internal, so
/// instances come only from this assembly.
/// </summary>
public sealed class ForestrySpecies
{
    public readonly TreeKind Kind;
    public readonly string Seed;
    public readonly string Sapling;

    internal ForestrySpecies(TreeKind kind, string seed, string sapling)
    {
        Kind = kind;
        Seed = seed;
        Sapling = sapling;
    }

    public override string ToString()
    {
        return Kind + " (" + Seed + " -> " + Sapling + ")";
    }
}

/// <summary>
/// Limits and timings for replanting. Distances are in metres and times in seconds.
/// </summary>
public static class ForestryBudget
{
    public const int DefaultSaplingsPerTree = 2;
    public const int MinimumSaplingsPerTree = 1;
    public const int MaximumSaplingsPerTree = 5;
    public const int DefaultSeedReserve = 5;
    public const int MaximumSeedReserve = 100;
    public const float DefaultPlantRadius = 40f;
    public const float MinimumPlantRadius = 10f;
    public const float MaximumPlantRadius = 80f;
    public const int MaximumTrees = 24;
    public const int MaximumSlots = 24;
    public const int MaximumDrops = 12;
    public const float MinimumTreeDistance = 2.0f;
    public const float BuildingClearance = 10f;
    /// <summary>Minimum spacing between new spots inside one planting.</summary>
    public const float SaplingSpacing = 2.5f;
    public const float SpotSearchMeters = 6.5f;
    public const float DuplicateTreeMeters = 1.5f;
    public const float SeedReachMeters = 8f;
    public const float CommanderStartMeters = 30f;
    public const float CommanderStopMeters = 45f;
    /// <summary>Height tolerance between the felled tree and the planting spot.</summary>
    public const float SiteHeightMeters = 50f;
    public const float PickStopMeters = 0.9f;
    public const float PickReachMeters = 1.8f;
    public const float PlantStopMeters = 1.3f;
    public const float PlantReachMeters = 2.2f;
    public const double TreeLifeSeconds = 2400.0;
    public const double RoundSeconds = 360.0;
    public const double StepSeconds = 30.0;
    public const double PlantPauseSeconds = 0.9;
    public const double GapSeconds = 1.0;
    public const double CheckSeconds = 1.0;
    /// <summary>Pause after a finished round.</summary>
    public const double DonePauseSeconds = 10.0;
    /// <summary>Pause after an interrupted round.</summary>
    public const double InterruptedPauseSeconds = 20.0;
    public const double FailedPauseSeconds = 120.0;
    public const int ProbesPerTick = 6;
    public const int SpotAttemptsPerSlot = 3;
    public const double BusySeconds = 3.0;
    public const double StaminaWaitSeconds = 25.0;

    /// <summary>
    /// Example: 0 becomes 1 and 9 becomes 5.
    /// </summary>
    public static int ClampPerTree(int value)
    {
        return Math.Max(MinimumSaplingsPerTree, Math.Min(MaximumSaplingsPerTree, value));
    }

    public static int ClampReserve(int value)
    {
        // Negative values become 0; values over 100 become 100.
        return Math.Max(0, Math.Min(MaximumSeedReserve, value));
    }

    public static float ClampRadius(float value)
    {
        // Math.Max and Math.Min pass NaN through, so it is filtered first. Infinity also falls
        // back to 40 rather than clamping to 80.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultPlantRadius;
        }

        return Math.Max(MinimumPlantRadius, Math.Min(MaximumPlantRadius, value));
    }
}

/// <summary>
/// Counters and the pause kept across forestry rounds.
/// </summary>
public sealed class ForestryState
{
    /// <summary>No new round may begin before this instant.</summary>
    public double PauseUntil;
    /// <summary>Rounds once started.</summary>
    public int Started;
    /// <summary>Rounds that finished the planned work.</summary>
    public int Done;
    /// <summary>Rounds that were interrupted.</summary>
    public int Interrupted;
    /// <summary>Rounds that ended in any other way.</summary>
    public int Failed;
    /// <summary>Saplings planted over the lifetime.</summary>
    public int Planted;
    /// <summary>Saplings picked up over the lifetime.</summary>
    public int PickedUp;
    /// <summary>
    /// These hold only the most recent round's end and interrupt.
    /// </summary>
    public ForestryEnd LastEnd;
    public ForestryInterrupt LastInterrupt;

    public void NoteStarted()
    {
        Started++;
    }

    /// <summary>
    /// Records the end of a round and sets the pause before the next one:
    /// short after a finished round, longer after an interruption and
    /// longest after any other end.
    /// </summary>
    public void NoteEnded(
        ForestryEnd end,
        ForestryInterrupt why,
        int planted,
        int picked,
        double now)
    {
        LastEnd = end;
        LastInterrupt = why;
        // Negative counts are ignored, so the lifetime totals never decrease.
        Planted += Math.Max(0, planted);
        PickedUp += Math.Max(0, picked);
        // Any end other than Done or Interrupted, including None, counts as failed and gets the
        // longest pause.
        double pause = ForestryBudget.FailedPauseSeconds;
        switch (end)
        {
            case ForestryEnd.Done:
                Done++;
                pause = ForestryBudget.DonePauseSeconds;
                break;
            case ForestryEnd.Interrupted:
                Interrupted++;
                pause = ForestryBudget.InterruptedPauseSeconds;
                break;
            default:
                Failed++;
                break;
        }

        // With a non-finite clock the counters still update, but the earlier PauseUntil stays in
        // place.
        if (ForestryRules.Finite(now))
        {
            PauseUntil = now + pause;
        }
    }
}

/// <summary>
/// One felled tree and the saplings planted for it.
/// </summary>
public sealed class ForestryTree
{
    public TreeKind Kind;
    /// <summary>Position of the stump.</summary>
    public float X;
    /// <summary>
    /// Kept with the stump, but Point uses only X and Z.
    /// </summary>
    public float Y;
    public float Z;
    /// <summary>Time of the fell in seconds.</summary>
    public double FelledAt;
    /// <summary>Saplings confirmed planted into this tree's budget.</summary>
    public int Planted;
    public string Prefab = "";

    public ForestryPoint Point
    {
        get { return new ForestryPoint(X, Z); }
    }
}

/// <summary>A horizontal position used for range checks.</summary>
public readonly struct ForestryPoint
{
    public readonly float X;
    public readonly float Z;

    public ForestryPoint(float x, float z)
    {
        X = x;
        Z = z;
    }

    /// <summary>
    /// Horizontal distance only; height is ignored. Example: (0,0) to (3,4) gives 5.
    /// </summary>
    public float Flat(ForestryPoint other)
    {
        float dx = X - other.X;
        float dz = Z - other.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public override string ToString()
    {
        // One decimal in invariant culture, e.g. "12.3,-4.0". A culture using a decimal comma
        // would clash with the separator between the coordinates.
        return X.ToString("0.0", CultureInfo.InvariantCulture) + "," + Z.ToString("0.0", CultureInfo.InvariantCulture);
    }
}

/// <summary>Saplings of one species assigned to a tree.</summary>
public sealed class ForestryAllocation
{
    public readonly int Tree;
    public readonly int Count;
    public readonly ForestrySpecies Species;

    public ForestryAllocation(int tree, ForestrySpecies species, int count)
    {
        Tree = tree;
        Species = species;
        Count = count;
    }
}

public readonly struct ForestryPlacement
{
    public readonly float TreeX;
    public readonly float TreeZ;
    public readonly float SpotX;
    public readonly float SpotZ;

    public ForestryPlacement(float treeX, float treeZ, float spotX, float spotZ)
    {
        TreeX = treeX;
        TreeZ = treeZ;
        SpotX = spotX;
        SpotZ = spotZ;
    }

    public ForestryPoint Tree
    {
        get { return new ForestryPoint(TreeX, TreeZ); }
    }

    public ForestryPoint Spot
    {
        get { return new ForestryPoint(SpotX, SpotZ); }
    }
}

/// <summary>
/// The live state of one round. Step reports which end the round took.
/// </summary>
public sealed class ForestrySession
{
    public bool Active { get; private set; }

    public double StartedAt { get; private set; }

    public ForestryPhase Phase { get; private set; }

    public ForestryEnd End { get; private set; }

    public ForestryInterrupt Interrupt { get; private set; }

    /// <summary>
    /// Resets the end and interrupt from the previous round. Calling it while active restarts the
    /// clock.
    /// </summary>
    public void Begin(double now, ForestryPhase phase)
    {
        Active = true;
        StartedAt = now;
        Phase = phase;
        End = ForestryEnd.None;
        Interrupt = ForestryInterrupt.None;
    }

    public void SetPhase(ForestryPhase phase)
    {
        // Phase changes are ignored once the round is inactive.
        if (Active)
        {
            Phase = phase;
        }
    }

    /// <summary>Ends the round; no given end counts as done.</summary>
    public void Finish(ForestryEnd end)
    {
        // Finish and Abort do nothing once inactive, so the first recorded end wins.
        if (!Active)
        {
            return;
        }

        Active = false;
        End = end == ForestryEnd.None ? ForestryEnd.Done : end;
    }

    public void Abort(ForestryInterrupt why)
    {
        if (!Active)
        {
            return;
        }

        Active = false;
        End = ForestryEnd.Interrupted;
        Interrupt = why;
    }

    /// <summary>Returns the round to idle and drops the result.</summary>
    public void Clear()
    {
        // StartedAt and Phase are left as they were.
        Active = false;
        End = ForestryEnd.None;
        Interrupt = ForestryInterrupt.None;
    }

    /// <summary>
    /// Checks one frame: the interrupts first, then the round timeout.
    /// </summary>
    public ForestryEnd Step(in ForestryProgress p)
    {
        // An inactive session keeps returning its stored end until Clear or Begin.
        if (!Active)
        {
            return End;
        }

        // The first matching condition wins, so this order sets the priority, from Disabled down
        // to Gap.
        ForestryInterrupt why = ForestryInterrupt.None;
        if (!p.Enabled)
        {
            why = ForestryInterrupt.Disabled;
        }
        else if (p.Danger)
        {
            why = ForestryInterrupt.Danger;
        }
        else if (p.Conversation)
        {
            why = ForestryInterrupt.Conversation;
        }
        else if (p.NewCommand || p.OrderOpen)
        {
            why = ForestryInterrupt.Order;
        }
        else if (p.ChooserJob)
        {
            why = ForestryInterrupt.ChooserJob;
        }
        else if (p.Held)
        {
            why = ForestryInterrupt.Held;
        }
        else if (p.RoleChanged)
        {
            why = ForestryInterrupt.RoleChanged;
        }
        else if (p.Night)
        {
            why = ForestryInterrupt.Night;
        }
        else if (p.CommanderFar)
        {
            why = ForestryInterrupt.CommanderFar;
        }
        else if (p.CommanderMoved)
        {
            why = ForestryInterrupt.CommanderMoved;
        }
        else if (p.Gap)
        {
            why = ForestryInterrupt.Gap;
        }

        if (why != ForestryInterrupt.None)
        {
            Abort(why);
            return End;
        }

        // A non-finite clock ends the round as TimedOut. Example: started at 100, a now of 461
        // gives 361 > 360 and times out; 460 does not.
        if (!ForestryRules.Finite(p.Now) || p.Now - StartedAt > ForestryBudget.RoundSeconds)
        {
            Finish(ForestryEnd.TimedOut);
            return End;
        }

        // None means the round is still running.
        return ForestryEnd.None;
    }
}
