#nullable enable
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Caps a chosen gait against the ground underfoot. The body-state ladder
    /// picks an INTENDED gait; this only lowers that intent to what the surface
    /// allows, and says which terrain cause lowered it. Pure and stateless.
    /// </summary>
    public static class TerrainGaitRules
    {
        /// <summary>Wade depth (m) past which an intended run eases to a jog.</summary>
        public const float WadeKnee = 0.4f;

        /// <summary>Wade depth (m) at which the gait eases to a walk.</summary>
        public const float WadeDeep = 1.0f;

        /// <summary>Uphill slope (deg) above which low stamina eases the gait to a walk.</summary>
        public const float FatigueUphillLow = 12f;

        /// <summary>Uphill slope (deg) above which middling stamina eases the gait to a jog.</summary>
        public const float FatigueUphillHigh = 20f;

        /// <summary>Uphill slope (deg) at or above which the gait eases to a jog outright.</summary>
        public const float SteepUphill = 28f;

        /// <summary>Slope (deg) at or above which the gait eases to a walk.</summary>
        public const float SlipperyDegrees = 33f;

        /// <summary>Surface slope (deg) at which descending stairs count as steep.</summary>
        public const float StairsSteepDegrees = 28f;

        /// <summary>Stamina fraction below which an uphill gait eases to a walk.</summary>
        public const float FatigueLowFraction = 0.4f;

        /// <summary>Stamina fraction below which a steeper uphill gait eases to a jog.</summary>
        public const float FatigueMidFraction = 0.6f;

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>The slower of two gaits.</summary>
        private static MovementGait Min(MovementGait a, MovementGait b)
        {
            return a > b ? b : a;
        }

        /// <summary>
        /// The gait the ground allows: the slower across every cause. A wanted
        /// sneak that is not urgent is kept and returned before any terrain cause
        /// is looked at; the comfort causes (narrow path, fatigue, platform) only
        /// apply when not urgent. reason out = the cause that lowered the gait,
        /// or Default when nothing lowered it.
        /// </summary>
        public static MovementGait Cap(in TerrainFacts f, MovementGait wanted, bool urgent, out GaitReason reason)
        {
            MovementGait gait = wanted;
            GaitReason cause = GaitReason.Default;
            // Lower only ever moves the gait down, relying on MovementGait values rising from
            // slowest to fastest. A tie keeps the earlier cause, so the order of the checks below
            // decides the reason: a Drop edge that also reads Steep reports Edge.
            void Lower(MovementGait to, GaitReason why)
            {
                if (to < gait) { gait = to; cause = why; }
            }

            // Set before the early return so the out parameter is assigned on every path.
            reason = GaitReason.Default;
            // A calm sneak skips every terrain cap, the Drop edge included. A wanted gait already
            // below Sneak stays as it is.
            if (f.SneakWanted && !urgent)
            {
                Lower(MovementGait.Sneak, GaitReason.Sneaking);
                reason = cause;
                return gait;
            }
            if (f.Surface == SurfaceKind.Drop)
            {
                Lower(MovementGait.Walk, GaitReason.Edge);
            }
            // Stairs are declared, never slope-derived: circular stair meshes read
            // near-vertical in sampled normals even walked level.
            // Urgent stairs are skipped unless descending: going DOWN, a body that
            // cannot brake runs into each step edge and launches over the end.
            if (f.Surface == SurfaceKind.Stairs)
            {
                // Abs makes the slope's sign irrelevant here, and Descending alone gives the
                // direction. Example: descending at 30 deg walks, descending at 20 deg jogs, and
                // an urgent climb is not capped.
                if (f.Descending && Finite(f.SlopeDegrees)
                    && Math.Abs(f.SlopeDegrees) >= StairsSteepDegrees)
                {
                    Lower(MovementGait.Walk, GaitReason.Stairs);
                }
                else if (!urgent || f.Descending)
                {
                    Lower(MovementGait.Jog, GaitReason.Stairs);
                }
            }
            if (f.Surface == SurfaceKind.Steep)
            {
                Lower(MovementGait.Walk, GaitReason.Slope);
            }
            // A non-finite depth puts no water cap on the gait. Example: 0.6 m eases to a jog and
            // 1.2 m to a walk.
            if (Finite(f.WadeDepth))
            {
                if (f.WadeDepth >= WadeDeep) { Lower(MovementGait.Walk, GaitReason.Water); }
                else if (f.WadeDepth >= WadeKnee) { Lower(MovementGait.Jog, GaitReason.Water); }
            }
            // Abs lets a steep descent count as well as a climb.
            if (f.Slippery || (Finite(f.SlopeDegrees)
                && Math.Abs(f.SlopeDegrees) >= SlipperyDegrees))
            {
                Lower(MovementGait.Walk, GaitReason.Slope);
            }
            if (!urgent)
            {
                // Widths under 1.1 m walk and widths from 1.1 up to 1.8 m jog. An infinite width
                // sets no cap.
                float pathWidth = f.PathWidth;
                // Narrow path: NaN width = unsampled = no cap.
                if (!float.IsNaN(pathWidth) && pathWidth < 1.1f)
                {
                    Lower(MovementGait.Walk, GaitReason.Narrow);
                }
                else if (!float.IsNaN(pathWidth) && pathWidth < 1.8f)
                {
                    Lower(MovementGait.Jog, GaitReason.Narrow);
                }
                // Fatigue: a steep uphill always eases to a jog; 12 deg+ with
                // under 40% stamina eases to a walk; 20 deg+ with under 60%
                // stamina eases to a jog.
                if (Finite(f.SlopeDegrees) && f.SlopeDegrees >= SteepUphill)
                {
                    Lower(MovementGait.Jog, GaitReason.Fatigue);
                }
                // The fatigue checks use the signed slope, so only an uphill grade counts.
                // MaxStamina > 0 keeps the division defined. Example: 30 of 100 stamina on 15 deg
                // walks, 50 of 100 on 22 deg jogs, and 50 of 100 on 15 deg is not capped.
                if (Finite(f.MaxStamina) && f.MaxStamina > 0f && Finite(f.Stamina)
                    && Finite(f.SlopeDegrees))
                {
                    float fraction = f.Stamina / f.MaxStamina;
                    if (f.SlopeDegrees >= FatigueUphillLow && fraction < FatigueLowFraction)
                    {
                        Lower(MovementGait.Walk, GaitReason.Fatigue);
                    }
                    else if (f.SlopeDegrees >= FatigueUphillHigh && fraction < FatigueMidFraction)
                    {
                        Lower(MovementGait.Jog, GaitReason.Fatigue);
                    }
                }
                // Platform: a nearby moving platform is approached at a walk.
                if (Finite(f.PlatformDistance) && f.PlatformDistance <= 4f
                    && Finite(f.PlatformSpeed) && f.PlatformSpeed >= 0.5f)
                {
                    // The 4 m and 0.5 m/s here match PlatformApproachRules.SlowDistance and
                    // MinPlatformSpeed.
                    Lower(MovementGait.Walk, GaitReason.Platform);
                }
            }
            reason = cause;
            return gait;
        }

        /// <summary>
        /// Cap a full decision and carry the cap's cause when it lowered the gait;
        /// an unlowered decision is returned as it was.
        /// </summary>
        public static GaitDecision Apply(GaitDecision decision, in TerrainFacts facts, bool urgent)
        {
            MovementGait gait = Cap(in facts, decision.Gait, urgent, out GaitReason reason);
            // Only the gait is compared. An unchanged gait keeps the decision's own reason, and a
            // lowered one takes the cap's reason.
            return gait == decision.Gait ? decision : new GaitDecision(gait, reason);
        }
    }
}
