using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// A station the hero has standing out in the world, as a plain fact: which
/// station it is, where, its range, its level and what is grafted onto it.
/// </summary>
public sealed class StationStanding
{
    /// <summary>Which functional station it is.</summary>
    public string StationId = "";

    /// <summary>The position, so the companion can compare it with where it is.</summary>
    public float X;
    public float Y;
    public float Z;

    /// <summary>The station's own build range.</summary>
    public float BuildRange;

    /// <summary>The prefab of the piece that was looked at.</summary>
    public string Prefab = "";

    /// <summary>The instance, so two standings of one prefab can be told apart.</summary>
    public string ObjectId = "";

    /// <summary>The prefab names of the pieces a hero has grafted onto this station.</summary>
    public List<string> Extensions = [];

    /// <summary>Level 1 is the station itself.</summary>
    public int Level = 1;

    /// <summary>
    /// Only X and Z are checked, since distance ignores height; level may be 0 to 64.
    /// </summary>
    public bool Valid => this.StationId.Length > 0 && this.Prefab.Length > 0
        && this.Level is >= 0 and <= 64
        && !float.IsNaN(this.X) && !float.IsNaN(this.Z) && !float.IsInfinity(this.X) && !float.IsInfinity(this.Z);

    /// <summary>
    /// Horizontal distance only: from (0, 0) to X 3, Z 4 is 5 whatever Y is.
    /// </summary>
    public float DistanceTo(float x, float z)
    {
        var dx = this.X - x;
        var dz = this.Z - z;
        return (float)Math.Sqrt((dx * dx) + (dz * dz));
    }
}
