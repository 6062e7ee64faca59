/*
 * Holds the fixed numbers and the pure geometry for leading a wild animal into a pen. PenLureJob
 * steps through LurePhase and sends each instruction to its caller as a LureAction, reading the
 * world from a LureView. Every position test is made against the pen's wall plane through
 * PenShape.Plane, where negative means inside, and against its sideways offset through
 * PenShape.Lateral. Target points come from PenShape.Point, whose first argument is that plane
 * offset: negative values fall inside the pen and positive ones in front of the gate. PenLureRules
 * keeps no state, so PenLureJob can call it freely on every step.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Ended is the only phase for which PenLureJob.Active is false.
    /// </summary>
    public enum LurePhase : byte { Create, OpenGate, Provoke, Lead, Exit, Close, WaitPlayer, Ended }

    /// <summary>
    /// An instruction to the caller: X and Z give the point to walk to, face or press; Stop is the
    /// arrival distance for a walk; End carries the reason, and PenLureJob fills it only in End
    /// actions.
    /// </summary>
    public readonly struct LureAction
    {
        public LureActionKind Kind { get; }
        public LurePhase Phase { get; }
        public float X { get; }
        public float Z { get; }
        public float Stop { get; }
        public bool Run { get; }
        public LureEnd End { get; }
        public LureAction(LureActionKind kind, LurePhase phase, float x = 0, float z = 0, float stop = 0, bool run = false, LureEnd end = LureEnd.None)
        {
            Kind = kind; Phase = phase; X = x; Z = z; Stop = stop; Run = run; End = end;
        }
        public override string ToString()
        {
            // For example "Walk/Lead", or "End/Ended/Timeout" when a reason is set.
            return Kind + "/" + Phase + (End != LureEnd.None ? "/" + End : "");
        }
    }

    /// <summary>What the avatar sees of itself, the animal and the pen at
    /// one step of the lure.</summary>
    public sealed class LureView
    {
        public double Now;
        public float X, Z;
        public bool AnimalPresent, AnimalDead, AnimalTamed;
        public float AnimalX, AnimalZ;
        public bool AnimalTargetsMe;
        public bool AnimalInAttack;
        public int OtherHostiles;
        public bool Unsafe, GateOpen, PenClosed;
        /// <summary>
        /// Defaults to full health when the caller never sets it.
        /// </summary>
        public float HealthFraction = 1f;
    }

    /// <summary>
    /// Numbers for the corral lure, one place.
    /// </summary>
    public static class PenLureRules
    {
        /// <summary>
        /// Each of these is compared against differences of LureView.Now, so it is in the same
        /// units as that clock.
        /// </summary>
        public const double TotalSeconds = 240.0;       // the whole job, hard
        public const double ProvokeSeconds = 15.0;      // no recorded attack within this → refuse
        public const double AggroLostSeconds = 4.0;     // lock dropped this long across Lead → one re-provoke
        public const double GateWaitSeconds = 2.5;      // least time between two gate presses
        public const double PlayerCloseSeconds = 90.0;  // in the pen and nobody ever closed → refuse
        public const double ExitSeconds = 20.0;         // the animal did not follow → one recycle
        public const double SideStepSeconds = 4.0;      // a sidestep that did not happen in this → forward
        public const int MaximumRetries = 1;
        public const int MaximumCycles = 3;
        public const int MaximumGateUses = 2;

        /// <summary>The refusal reasons.</summary>
        public enum Refusal : byte { None, NoPen, NotWild, TooFar, Danger }

        public const float StageDistance = 4f;
        public const float OutsideStand = 1.8f;
        public const float WaitOutside = 4f;
        /// <summary>Depth past the wall plane that counts as through the gate.</summary>
        public const float EnterMargin = 1.5f;
        /// <summary>
        /// OutMargin is how far past the plane the avatar must be to count as on the outside face;
        /// DeepMargin keeps the deep point clear of the back wall.
        /// </summary>
        public const float OutMargin = 0.6f, DeepMargin = 1.2f;
        /// <summary>
        /// Below this gap to the animal the lead runs, so the avatar stays ahead of it.
        /// </summary>
        public const float KeepMin = 3.5f;
        public const float ArriveTolerance = 1f;
        public const float MaximumLureDistance = 60f;
        public const float GateReach = 2.8f;
        public const float AxisTolerance = 0.8f;
        public const float CloseProvoke = 3.0f;
        public const float DashLead = 2.5f;

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// AlertRange less EnterMargin, held to the range 3 to 10. AlertRange 8 gives 6.5 and 20
        /// gives 10; a null species or a non-finite range gives 4.5.
        /// </summary>
        public static float ProvokeStand(HusbandrySpecies species)
        {
            return species != null && Finite(species.AlertRange)
                ? Math.Max(3f, Math.Min(10f, species.AlertRange - EnterMargin))
                : 4.5f;
        }

        /// <summary>
        /// Half of ViewRange, held to the range 6 to 12. ViewRange 16 gives 8 and 40 gives 12; a
        /// null species or a non-finite range gives 10.
        /// </summary>
        public static float KeepMax(HusbandrySpecies species)
        {
            return species != null && Finite(species.ViewRange)
                ? Math.Max(6f, Math.Min(12f, species.ViewRange * 0.5f))
                : 10f;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure is returned, so a dead animal with
        /// no pen found reports NotWild rather than NoPen.
        /// </summary>
        public static Refusal CanLure(HusbandrySpecies species, in AnimalReading animal,
            in PenShape pen, bool penFound, float healthFraction)
        {
            if (species == null || !species.NeedsPen || animal.Tamed || animal.Dead || animal.Young)
            {
                return Refusal.NotWild;
            }
            if (!penFound || !pen.Valid)
            {
                return Refusal.NoPen;
            }
            if (HoldFireLease.InDanger(healthFraction))
            {
                return Refusal.Danger;
            }
            if (TamingRules.Distance(animal.X, animal.Z, pen.GateX, pen.GateZ) > MaximumLureDistance)
            {
                return Refusal.TooFar;
            }
            return Refusal.None;
        }

        /// <summary>(x,z) relative to the wall plane: negative = inside.</summary>
        public static bool Inside(in PenShape pen, float x, float z, float margin)
        {
            // When the margin is positive, a point between -margin and +margin counts as neither
            // Inside nor Outside. With a margin of 0, only a point exactly on the plane passes
            // both tests.
            return pen.Plane(x, z) <= -margin;
        }
        public static bool Outside(in PenShape pen, float x, float z, float margin)
        {
            return pen.Plane(x, z) >= margin;
        }

        /// <summary>
        /// Closing is allowed only when the avatar is at least 0.6 outside and within 2.8 of the
        /// gate, and the animal is at least 1.5 inside.
        /// </summary>
        public static bool MayClose(in PenShape pen, float x, float z,
            float animalX, float animalZ)
        {
            return Outside(in pen, x, z, OutMargin)
                && TamingRules.Distance(x, z, pen.GateX, pen.GateZ) <= GateReach
                && Inside(in pen, animalX, animalZ, EnterMargin);
        }

        public static void Deep(in PenShape pen, out float x, out float z)
        {
            // Depth less 1.2 into the pen, but never less than 1: depth 5 gives -3.8, and depth 2
            // gives -1.
            pen.Point(-Math.Max(1f, pen.Depth - DeepMargin), 0f, out x, out z);
        }

        public static void Stage(in PenShape pen, out float x, out float z)
        {
            // Stage and WaitPoint both sit 4 units out along the gate axis; GateStand sits 1.8
            // out.
            pen.Point(4f, 0f, out x, out z);
        }
        public static void GateStand(in PenShape pen, out float x, out float z)
        {
            pen.Point(OutsideStand, 0f, out x, out z);
        }
        public static void WaitPoint(in PenShape pen, out float x, out float z)
        {
            pen.Point(4f, 0f, out x, out z);
        }
        public static void LeadTarget(in PenShape pen, float x, float z,
            out float tx, out float tz)
        {
            // The avatar heads for the stage until it is inside the pen, or within 0.8 of the axis
            // and at most 5 out, or within 1 of the stage; after that it heads for the deep point.
            // At plane 10 and lateral 3 it goes to the stage; at plane 4 and lateral 0.5 it goes
            // deep.
            float plane = pen.Plane(x, z);
            float lat = pen.Lateral(x, z);
            Stage(in pen, out float sx, out float sz);
            bool inLateralBand = Math.Abs(lat) <= AxisTolerance && plane <= 5f;

            // Inside the pen, on the axis in front of the gate, or already at
            // the stage: lead on toward the deep point.
            if (plane <= 0f || inLateralBand || TamingRules.Distance(x, z, sx, sz) <= 1f)
            {
                Deep(in pen, out tx, out tz);
                return;
            }
            tx = sx;
            tz = sz;
        }

        public enum Pace : byte { Wait, Walk, Run }

        /// <summary>
        /// A non-finite distance waits. Under 3.5 the avatar runs to keep ahead, beyond keepMax it
        /// waits for the animal to catch up, and in between it walks. With keepMax 10, a distance
        /// of 7 walks.
        /// </summary>
        public static Pace LeadPace(float distanceToAnimal, float keepMax)
        {
            if (!Finite(distanceToAnimal)) { return Pace.Wait; }
            if (distanceToAnimal < KeepMin) { return Pace.Run; }
            if (distanceToAnimal > keepMax) { return Pace.Wait; }
            return Pace.Walk;
        }

        public static bool MayDash(in PenShape pen, float x, float z, float animalX, float animalZ)
        {
            // A dash is allowed only when the avatar is at least 2.5 closer to the gate than the
            // animal: 3 against 6 passes, 4 against 6 does not.
            float avatarGate = TamingRules.Distance(x, z, pen.GateX, pen.GateZ);
            float animalGate = TamingRules.Distance(animalX, animalZ, pen.GateX, pen.GateZ);
            return avatarGate + DashLead <= animalGate;
        }

        /// <summary>A point just inside the wall, toward the wall on the far
        /// side of the animal's present lateral position.</summary>
        public static void SidePoint(in PenShape pen, float x, float z,
            float animalX, float animalZ, out float sx, out float sz)
        {
            float avatarLat = pen.Lateral(x, z);
            float animalLat = pen.Lateral(animalX, animalZ);
            // The sign is opposite to the animal's side. An animal level with the avatar or beyond
            // it on the positive side sends the avatar to the negative side, and that side is
            // limited by pen.Right.
            int pick = animalLat >= avatarLat ? -1 : 1;           // the other wall
            float limit = pick > 0 ? pen.Left : pen.Right;
            // The sideways offset is the wall room less 0.8, capped at 3 and at least 0.6. Left
            // 2.5 gives 1.7, and Left 1 gives 0.6.
            float side = pick * Math.Max(OutMargin, Math.Min(limit - AxisTolerance, 3f));
            // The point lies 1.5 inside the plane, or half the depth for a shallow pen: depth 2.5
            // gives 1.25.
            pen.Point(-Math.Min(EnterMargin, pen.Depth * 0.5f), side, out sx, out sz);
        }
    }

}
