/*
 * Plain data shapes for an exit reachability check: solid blocks with height ranges, a start spot,
 * path points and the answer with its verdict, steps and way.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class ExitSolid
    {
        /// <summary>
        /// Starts at -1 until set.
        /// </summary>
        public int Index = -1;
        public ArchRole Role;
        public string Prefab = "";
        public int X0;
        public int Z0;
        public int X1;
        public int Z1;
        public float Y0;
        public float Y1;
        public bool Standing;
        public bool Passable;
    }

    public readonly struct ExitSpot
    {
        public readonly float Xq, Zq;
        /// <summary>Height of the feet above the build site's level, metres.</summary>
        public readonly float FeetMetres;
        public readonly bool Marooned;
        /// <summary>
        /// This constructor always leaves Marooned false.
        /// </summary>
        public ExitSpot(float xq, float zq, float feetMetres) { Xq = xq; Zq = zq; FeetMetres = feetMetres; Marooned = false; }
        public ExitSpot(float xq, float zq, float feetMetres, bool marooned) { Xq = xq; Zq = zq; FeetMetres = feetMetres; Marooned = marooned; }
        /// <summary>
        /// Only the three coordinates are checked; NaN or infinity in any of them makes the spot
        /// invalid.
        /// </summary>
        public bool Valid => !float.IsNaN(Xq) && !float.IsNaN(Zq) && !float.IsNaN(FeetMetres)
            && !float.IsInfinity(Xq) && !float.IsInfinity(Zq) && !float.IsInfinity(FeetMetres);
    }

    public readonly struct ExitPoint
    {
        public readonly float Xq, Zq;
        public ExitPoint(float xq, float zq) { Xq = xq; Zq = zq; }
    }

    public sealed class ExitAnswer
    {
        public ExitVerdict Verdict;
        public int Steps;
        public int Region;
        public readonly List<ExitPoint> Way = new List<ExitPoint>();
        /// <summary>
        /// Removal and Blocker start at -1 until set.
        /// </summary>
        public int Removal = -1;
        public int Blocker = -1;
        public string Why = "";
    }
}
