/*
 * Holds the saved progress of one companion's camp job: owner identity, stage and pause reason,
 * anchor, gathering and build counters, tick stamps and a short list of places to avoid. The codec
 * checks IsStructurallyValid before writing and again after reading, so values outside its ranges
 * are neither stored nor loaded. Copy yields an independent instance including the avoid list.
 * SameAs compares every field and the avoid entries in order. CampStateLoad carries a load status,
 * state and reason.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
public sealed class CampState
{
    public const int Schema = 1;
    public const int MaximumAvoid = 4;
    public const int MaximumCounter = 1000000;
    public const int MaximumItem = 48;
    public const int MaximumNpc = 64;

    public long World, Commander;
    public string Npc = "";
    public CampStage Stage;
    public CampPause Pause;
    public bool Maintenance, AllowWalls = true;
    public CampParts Wanted;

    public float AnchorX, AnchorY, AnchorZ;

    public int PlaceId;
    public int PhasesDone;
    public byte PhaseKind;

    public string GatherItem = "";
    public int GatherTarget, GatherPortions;
    public double GatherSeconds;

    public long StartedTicks, ProgressTicks;
    public int Blocks, Resites, RepairAttempts;
    public int RepairPlaceId;
    public long NextKeepTicks;

    public List<CampDanger> Avoid = new List<CampDanger>();

    /// <summary>
    /// Only these four stages count as active; Paused is reported through Resumable instead.
    /// </summary>
    public bool Active { get { return Stage == CampStage.Planning || Stage == CampStage.Gathering || Stage == CampStage.Building || Stage == CampStage.WalkToCamp; } }
    public bool Resumable { get { return Stage == CampStage.Paused; } }

    /// <summary>
    /// The parts come from Wanted, and AllowWalls is applied afterwards, replacing any value
    /// FromParts set.
    /// </summary>
    public CampOptions Options()
    {
        var options = CampOptions.FromParts(Wanted);
        options.AllowWalls = AllowWalls;
        return options;
    }

    /// <summary>
    /// MemberwiseClone would share the Avoid list, so it is replaced with a new list of new
    /// entries. Editing the copy's avoid list then leaves this instance untouched.
    /// </summary>
    public CampState Copy()
    {
        var copy = (CampState)MemberwiseClone();
        copy.Avoid = new List<CampDanger>();
        foreach (var item in Avoid) copy.Avoid.Add(new CampDanger(item.X, item.Z, item.Radius));
        return copy;
    }

    /// <summary>
    /// Floats and GatherSeconds are compared with Equals, so two NaNs count as equal. Avoid entries
    /// must match in the same order, and a null argument gives false.
    /// </summary>
    public bool SameAs(CampState o)
    {
        if (o == null || World != o.World || Commander != o.Commander || Npc != o.Npc || Stage != o.Stage
            || Pause != o.Pause || Maintenance != o.Maintenance || Wanted != o.Wanted || AllowWalls != o.AllowWalls
            || !AnchorX.Equals(o.AnchorX) || !AnchorY.Equals(o.AnchorY) || !AnchorZ.Equals(o.AnchorZ)
            || PlaceId != o.PlaceId || PhasesDone != o.PhasesDone || PhaseKind != o.PhaseKind || GatherItem != o.GatherItem
            || GatherTarget != o.GatherTarget || GatherPortions != o.GatherPortions || !GatherSeconds.Equals(o.GatherSeconds)
            || StartedTicks != o.StartedTicks || ProgressTicks != o.ProgressTicks || Blocks != o.Blocks || Resites != o.Resites
            || RepairAttempts != o.RepairAttempts || RepairPlaceId != o.RepairPlaceId || NextKeepTicks != o.NextKeepTicks || Avoid.Count != o.Avoid.Count) return false;
        for (int i = 0; i < Avoid.Count; i++) if (!Avoid[i].X.Equals(o.Avoid[i].X) || !Avoid[i].Z.Equals(o.Avoid[i].Z) || !Avoid[i].Radius.Equals(o.Avoid[i].Radius)) return false;
        return true;
    }

    /// <summary>
    /// A place within 1 m of an existing entry on both axes (a square test) is ignored, and that
    /// entry's radius is not updated. Otherwise it is appended, and the oldest entries are dropped
    /// until four remain.
    /// </summary>
    public void AvoidHere(float x, float z, float radius = 12f)
    {
        foreach (var existing in Avoid) if (Math.Abs(existing.X - x) < 1f && Math.Abs(existing.Z - z) < 1f) return;
        Avoid.Add(new CampDanger(x, z, radius));
        while (Avoid.Count > MaximumAvoid) Avoid.RemoveAt(0);
    }

    /// <summary>
    /// why names only the first failing check and stays empty when all pass. Stage must be Paused
    /// exactly when Pause is not None. A Gathering job needs an item and a nonzero target, and an
    /// active job needs some Wanted parts. Identity ids of zero are rejected, and avoid radii must
    /// lie within 1–200.
    /// </summary>
    public bool IsStructurallyValid(out string why)
    {
        why = "";
        if (World == 0 || Commander == 0 || Npc == null || Npc.Length == 0 || Npc.Length > MaximumNpc) why = "identity";
        else if (!Enum.IsDefined(typeof(CampStage), Stage) || !Enum.IsDefined(typeof(CampPause), Pause)) why = "enum";
        else if (PhaseKind > 9) why = "phase";
        else if (((Stage == CampStage.Paused) != (Pause != CampPause.None))) why = "pause";
        else if (!Finite(AnchorX) || !Finite(AnchorY) || !Finite(AnchorZ)
            || Math.Abs(AnchorX) > 15000f
            || Math.Abs(AnchorZ) > 15000f
            || AnchorY < -1000f || AnchorY > 5000f) why = "anchor";
        else if (Bad(PlaceId) || Bad(PhasesDone) || Bad(GatherTarget) || Bad(GatherPortions)
            || Bad(Blocks) || Bad(Resites) || Bad(RepairAttempts) || Bad(RepairPlaceId)) why = "counter";
        else if (GatherItem == null || GatherItem.Length > MaximumItem || ((Stage == CampStage.Gathering && (GatherItem.Length == 0 || GatherTarget == 0)))) why = "gather";
        else if (double.IsNaN(GatherSeconds) || double.IsInfinity(GatherSeconds) || GatherSeconds < 0 || GatherSeconds > 1e9) why = "clock";
        else if (StartedTicks < 0 || ProgressTicks < 0 || NextKeepTicks < 0) why = "ticks";
        else if (Active && Wanted == CampParts.None) why = "wanted";
        else if (Avoid.Count > MaximumAvoid) why = "avoid";
        else
        {
            foreach (var d in Avoid) if (!(Finite(d.X) && Finite(d.Z) && Finite(d.Radius) && d.Radius >= 1 && d.Radius <= 200 && Math.Abs(d.X) <= 15000f && Math.Abs(d.Z) <= 15000f)) { why = "avoid"; break; }
        }
        return why.Length == 0;
    }

    /// <summary>
    /// Counters must lie within 0–1,000,000.
    /// </summary>
    static bool Bad(int value) { return value < 0 || value > MaximumCounter; }
    static bool Finite(float value) { return !(float.IsNaN(value) || float.IsInfinity(value)); }
}

/// <summary>
/// Usable is true only for Ok; the codec gives a null State for every other status.
/// </summary>
public sealed class CampStateLoad
{
    public CampLoadStatus Status { get; private set; }
    public CampState State { get; private set; }
    public string Reason { get; private set; }
    public CampStateLoad(CampLoadStatus status, CampState state, string reason) { Status = status; State = state; Reason = reason; }
    public bool Usable { get { return Status == CampLoadStatus.Ok; } }
}
}
