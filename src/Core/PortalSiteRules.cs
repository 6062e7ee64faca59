using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where a portal may go: rings of candidate spots around an anchor, the pick among
    /// them once the world has inspected each, and what blocked them when none passed.</summary>
    public static class PortalSiteRules
    {
        /// <summary>Ring radii around the base's portals (the hub), inside its 14 m search.</summary>
        public static readonly float[] HubRings = { 3f, 5f, 7f, 9f, 11f, 13f };
        /// <summary>Ring radii around the companion, inside its 5 m search.</summary>
        public static readonly float[] HereRings = { 2f, 3.5f, 5f };
        /// <summary>Portals standing within this of home belong to the hub.</summary>
        public const float HubMeters = 30f;
        /// <summary>A new portal keeps this much room from a standing one.</summary>
        public const float PortalSpacing = 2.5f;

        /// <summary>The hub's centre: the middle of the portals standing within HubMeters of
        /// home, or home itself when none does.</summary>
        public static PortalPoint Hub(PortalPoint home, IReadOnlyList<PortalPoint> standing)
        {
            float x = 0f, y = 0f, z = 0f; int n = 0;
            if (standing != null)
                foreach (PortalPoint p in standing)
                {
                    if (!p.Finite || PortalPoint.Distance(p, home) > HubMeters) continue;
                    x += p.X; y += p.Y; z += p.Z; n++;
                }
            return n == 0 ? home : new PortalPoint(x / n, y / n, z / n);
        }

        /// <summary>Count spots on each ring, nearest ring first; each faces away from the anchor.</summary>
        public static List<PortalSiteCandidate> Ring(PortalPoint anchor, IReadOnlyList<float> rings, int count)
        {
            var result = new List<PortalSiteCandidate>();
            if (rings == null || count <= 0 || !anchor.Finite) return result;
            foreach (float radius in rings)
                for (int i = 0; i < count; i++)
                {
                    float yaw = 360f * i / count;
                    double rad = yaw * Math.PI / 180.0;
                    result.Add(new PortalSiteCandidate
                    {
                        X = anchor.X + (float)(Math.Sin(rad) * radius),
                        Y = anchor.Y,
                        Z = anchor.Z + (float)(Math.Cos(rad) * radius),
                        Yaw = yaw,
                        NearestPortal = float.PositiveInfinity
                    });
                }
            return result;
        }

        /// <summary>The index of the spot to build on, or -1: usable, with room from standing
        /// portals, within openMeters of the anchor; at the hub a roofed spot beats an open one;
        /// then the nearest to the anchor, the earlier on ties.</summary>
        public static int Pick(IReadOnlyList<PortalSiteCandidate> candidates, PortalPoint anchor, float openMeters, bool hub)
        {
            int best = -1; float bestDistance = 0f; bool bestRoofed = false;
            if (candidates == null) return -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                PortalSiteCandidate c = candidates[i];
                if (!c.Usable || c.NearestPortal < PortalSpacing) continue;
                float distance = Flat(c, anchor);
                if (!(distance <= openMeters)) continue;
                bool roofed = hub && c.Roofed;
                if (best < 0 || (roofed && !bestRoofed) || (roofed == bestRoofed && distance < bestDistance))
                {
                    best = i; bestDistance = distance; bestRoofed = roofed;
                }
            }
            return best;
        }

        /// <summary>Why no spot passed, when one cause held for every spot that had ground and
        /// room: NoBuildZone, Ward, Water or NoWorkbench; NoSite otherwise.</summary>
        public static PortalBuildRefusal Blocker(IReadOnlyList<PortalSiteCandidate> candidates)
        {
            bool any = false, noBuild = true, ward = true, water = true, bench = true;
            if (candidates != null)
                foreach (PortalSiteCandidate c in candidates)
                {
                    if (!c.Level || !c.Clear) continue;
                    any = true;
                    noBuild &= !c.Buildable; ward &= !c.WardOk; water &= !c.Dry; bench &= !c.WorkbenchInRange;
                }
            if (!any) return PortalBuildRefusal.NoSite;
            if (noBuild) return PortalBuildRefusal.NoBuildZone;
            if (ward) return PortalBuildRefusal.Ward;
            if (water) return PortalBuildRefusal.Water;
            if (bench) return PortalBuildRefusal.NoWorkbench;
            return PortalBuildRefusal.NoSite;
        }

        private static float Flat(PortalSiteCandidate c, PortalPoint p)
        {
            float dx = c.X - p.X, dz = c.Z - p.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
