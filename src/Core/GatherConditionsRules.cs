using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The four conditions the yield may be discounted by.</summary>
    public readonly struct GatherConditions
    {
        public readonly bool IsNight;
        public readonly bool IsWet;
        public readonly bool IsStorm;
        public readonly bool IsCold;

        public GatherConditions(bool isNight, bool isWet, bool isStorm, bool isCold)
        {
            IsNight = isNight;
            IsWet = isWet;
            IsStorm = isStorm;
            IsCold = isCold;
        }

        public static GatherConditions Fair => new GatherConditions(false, false, false, false);
    }

    /// <summary>One danger location: the centre, its radius, and how bad it is.</summary>
    public readonly struct GatherDangerZone
    {
        public readonly double X;
        public readonly double Z;
        public readonly double Radius;
        /// <summary>1 to 3, from minor to lethal. Other severities are ignored rather than guessed.</summary>
        public readonly int Severity;

        public GatherDangerZone(double x, double z, double radius, int severity)
        {
            X = x;
            Z = z;
            Radius = radius;
            Severity = severity;
        }

        /// <summary>
        /// Zones with a non-finite centre, a radius outside (0, 200], or a severity outside 1–3 are
        /// skipped by Danger.
        /// </summary>
        public bool Valid => !double.IsNaN(X) && !double.IsInfinity(X) && !double.IsNaN(Z) && !double.IsInfinity(Z)
            && Radius > 0 && Radius <= 200 && Severity >= 1 && Severity <= 3;
    }

    /// <summary>The danger verdict for one candidate node. Pure, so tests can pin it.</summary>
    public readonly struct GatherDangerVerdict
    {
        /// <summary>True when a serious zone lies at the node or on the way to it.</summary>
        public readonly bool Excluded;
        /// <summary>0 when excluded. Otherwise the discount (×0.8 / ×0.6 per minor zone) applied to this node.</summary>
        public readonly double Multiplier;
        public readonly int ZoneIndex;
        /// <summary>Closest distance from the node to a zone edge. ∞ when clear.</summary>
        public readonly double EdgeMetres;

        public GatherDangerVerdict(bool excluded, double multiplier, int zoneIndex, double edgeMetres)
        {
            Excluded = excluded;
            Multiplier = multiplier;
            ZoneIndex = zoneIndex;
            EdgeMetres = edgeMetres;
        }

        public static GatherDangerVerdict Clear => new GatherDangerVerdict(false, 1.0, -1, double.PositiveInfinity);
    }

    /// <summary>
    /// Environment scoring and danger zones for Gather/Best. Kept apart from <see cref="GatherBestRules"/>
    /// because both are pure, tightly testable, and have nothing to do with respawn or pack pressure.
    ///
    /// Conditions discount what a source yields. Danger discounts sources near minor zones and excludes
    /// sources at or behind serious ones.
    /// </summary>
    public static class GatherConditionsRules
    {
        public const double NightFactor = 0.55;
        /// <summary>Wet weather for pickables; other sources get 0.95.</summary>
        public const double WetFactor = 0.9;
        public const double StormFactor = 0.5;
        public const double ColdFactor = 0.85;

        /// <summary>Clearance of a node from a zone edge inside which the pack still counts as near the danger.</summary>
        public const double DangerMarginMetres = 6;
        public const int MaximumZones = 64;

        public static double Multiplier(GatherItemKind kind, SourceYieldClass cls, GatherConditions c)
        {
            double m = 1.0;
            bool pickable = cls == SourceYieldClass.Pickable;

            // At night pickable food and fibre fall to 0.55, other pickables to 0.75, and
            // non-pickables take the 0.85 cold value.
            if (c.IsNight) m *= pickable && (kind == GatherItemKind.Food || kind == GatherItemKind.Fiber) ? NightFactor
                : pickable ? 0.75 : ColdFactor;

            // Storm replaces wet rather than stacking with it.
            if (c.IsStorm) m *= StormFactor;
            else if (c.IsWet) m *= pickable ? WetFactor : 0.95;

            if (c.IsCold) m *= pickable ? ColdFactor : 0.95;

            // The floor of 0.05 keeps a source from dropping to zero. Example: a pickable fibre at
            // night in a storm and cold gives 0.55 × 0.5 × 0.85 ≈ 0.234.
            return Math.Max(0.05, m);
        }

        /// <summary>
        /// How close the node, and the way from the pack to it, lies to danger. A zone the pack already stands in
        /// only discounts; a zone near the node discounts by 0.8 and one crossed on the way by 0.6, unless it is
        /// serious, which excludes the node.
        /// </summary>
        public static GatherDangerVerdict Danger(double npcX, double npcZ, double x, double z, IReadOnlyList<GatherDangerZone> zones)
        {
            if (zones == null || zones.Count == 0) return GatherDangerVerdict.Clear;
            bool lethal = false;
            double m = 1.0;
            int ownerIndex = -1;
            double edge = double.PositiveInfinity;

            // Only the first 64 zones are considered; later ones are ignored.
            int count = Math.Min(zones.Count, MaximumZones);
            for (int i = 0; i < count; i++)
            {
                var z0 = zones[i];
                if (!z0.Valid) continue;
                double dx = x - z0.X, dz = z - z0.Z;
                // Distance from the node to the zone edge, negative when the node is inside the
                // zone.
                double destination = Math.Sqrt(dx * dx + dz * dz) - z0.Radius;
                bool destinationInside = destination <= DangerMarginMetres;
                // The crossing test uses the bare radius, while the node test adds the 6 m margin.
                bool crossingInside = SourceYieldRules.LateralToSegment(npcX, npcZ, x, z, z0.X, z0.Z, out _) < z0.Radius;
                // The nearest edge is tracked before the other tests, so it also covers a zone the
                // pack is standing in.
                if (destination < edge) { edge = destination; ownerIndex = i; }
                // A zone the pack already stands in only discounts by 0.8, whatever its severity,
                // and never excludes.
                if (Math.Sqrt((npcX - z0.X) * (npcX - z0.X) + (npcZ - z0.Z) * (npcZ - z0.Z)) <= z0.Radius)
                {
                    m *= 0.8;
                    continue;
                }
                // The node test runs before the crossing test, so a zone that is both near and
                // crossed counts once, at 0.8.
                if (destinationInside)
                {
                    // Severity 2 or 3 excludes the node. Minor zones multiply, so two minor zones
                    // crossed on the way give 0.6 × 0.6 = 0.36.
                    if (z0.Severity >= 2) lethal = true;
                    else m *= 0.8;
                }
                else if (crossingInside)
                {
                    if (z0.Severity >= 2) lethal = true;
                    else m *= 0.6;
                }
            }

            // The edge is clamped at 0 when the node is inside a zone, and stays infinite when no
            // zone was valid.
            double edgeMetres = double.IsInfinity(edge) ? double.PositiveInfinity : Math.Max(0, edge);
            return new GatherDangerVerdict(lethal, lethal ? 0.0 : m, ownerIndex, edgeMetres);
        }
    }
}
