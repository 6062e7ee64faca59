using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Tracks how long a companion has been unable to make ground toward the commander. Any
    /// progress of at least <see cref="ProgressMeters"/> restarts the count. Losing the wish to
    /// follow, or a bad number, ends the episode.
    /// </summary>
    public sealed class CatchUpTracker
    {
        public const float ProgressMeters = 1f;

        float best;
        /// <summary>
        /// Below zero means no episode is open; the next usable Observe opens one and returns 0.
        /// </summary>
        float since = -1f;

        public void Reset()
        {
            since = -1f;
        }

        /// <summary>Returns the seconds the current episode has run without progress.</summary>
        public float Observe(float now, bool wantsToFollow, float distance)
        {
            // NaN time or distance, or no wish to follow, closes the episode, so a bad reading
            // never adds stuck time.
            if (float.IsNaN(now) || float.IsNaN(distance) || float.IsInfinity(distance) || !wantsToFollow)
            {
                since = -1f;
                return 0f;
            }
            // Progress is measured against the distance when the episode opened, not the last
            // tick: from 20 m the count restarts only below 19 m, so drifting back and forth never
            // resets it.
            if (since < 0f || distance < best - ProgressMeters)
            {
                since = now;
                best = distance;
                return 0f;
            }
            // Max keeps a clock that steps backwards from reporting negative seconds.
            return Math.Max(0f, now - since);
        }
    }

    public static class CatchUpRules
    {
        public const float StuckSeconds = 15f;
        public const float CooldownSeconds = 60f;
        public const float MinDistance = 12f;
        /// <summary>The far-follow leash's own distance: beyond it the leash takes over.</summary>
        public const float MaxDistance = 70f;
        /// <summary>
        /// A height above this is read as an interior, where catch-up never runs.
        /// </summary>
        public const float InteriorMinimumY = 3000f;
        public const int Candidates = 16;

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>The "should this episode blink now" question. It is pure, so it can be
        /// tested without a scene. The host supplies the facts and then calls
        /// <see cref="LandingOk"/> on whatever the landing search produced; this bit never walks
        /// terrain.</summary>
        public static CatchUpReason Evaluate(in CatchUpFacts f)
        {
            // The gates run in this order and the first that fails is the reason reported, so each
            // reason names the earliest refusal.
            if (!f.Enabled) return CatchUpReason.Disabled;
            if (!f.FollowMode) return CatchUpReason.NotFollow;
            if (!f.Executor) return CatchUpReason.NotExecutor;
            if (!f.NpcAlive) return CatchUpReason.Dead;
            if (!f.CommanderPresent) return CatchUpReason.NoCommander;
            if (!f.CommanderAlive) return CatchUpReason.CommanderDead;
            if (f.CommanderTeleporting) return CatchUpReason.CommanderTeleporting;
            if (f.Danger) return CatchUpReason.Danger;
            if (f.OnShip) return CatchUpReason.Ship;
            if (!Finite(f.NpcY) || !Finite(f.CommanderY) || f.NpcY > InteriorMinimumY || f.CommanderY > InteriorMinimumY)
                return CatchUpReason.Interior;
            if (f.Swimming) return CatchUpReason.Swimming;
            if (!Finite(f.DistanceToCommander) || !Finite(f.StuckSeconds) || !Finite(f.SecondsSinceLastCatchUp))
                return CatchUpReason.NotStuckLong;   // NaN moved/time never starts anything
            if (f.DistanceToCommander < MinDistance) return CatchUpReason.TooClose;
            if (f.DistanceToCommander > MaxDistance) return CatchUpReason.TooFar;
            // A visible commander stops the blink before stuck time is even looked at.
            if (f.CommanderVisible) return CatchUpReason.SeesCommander;
            if (f.StuckSeconds < StuckSeconds) return CatchUpReason.NotStuckLong;
            if (f.SecondsSinceLastCatchUp < CooldownSeconds) return CatchUpReason.Cooldown;
            // Area and landing-point facts come last, after every cheaper rule has agreed.
            if (!f.InActiveArea) return CatchUpReason.Unloaded;
            if (!f.SafePointFound) return CatchUpReason.NoSafePoint;
            return CatchUpReason.Go;
        }

        /// <summary>Deterministic landing candidates around the commander's heading, in landing
        /// order. The first eight directions are at 2.5 m, then the same eight at 3.5 m. Host
        /// tests and the Unity search share them, so both sides inspect spots in the same order.
        /// The caller checks the result against <see cref="LandingOk"/>.</summary>
        public static void LandingOffset(int index, float headingX, float headingZ, out float dx, out float dz)
        {
            float[] degrees =
            {
                150f, -150f, 120f, -120f, 180f, 90f, -90f, 60f,
            };
            // The double modulo maps any index, negative ones too, into 0..15: -1 gives 15 and 17
            // gives 1.
            int i = ((index % Candidates) + Candidates) % Candidates;
            float radius = (i < 8) ? 2.5f : 3.5f;
            float degrees_ = degrees[i % 8];
            float len = (float)Math.Sqrt(headingX * headingX + headingZ * headingZ);
            // A zero heading falls back to +Z as forward.
            float unitX = len > 0.0001f ? headingX / len : 0f;
            float unitZ = len > 0.0001f ? headingZ / len : 1f;
            double rad = degrees_ * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            // The unit heading turned by the angle and scaled by the radius. With heading (0,1),
            // index 0 (150°) gives dx = -1.25 and dz ≈ -2.17: behind the commander and to one
            // side.
            dx = (float)(unitX * cos - unitZ * sin) * radius;
            dz = (float)(unitX * sin + unitZ * cos) * radius;
        }

        /// <summary>The pure half of the landing decision, after the host found a candidate:
        /// free room, a landing within 1 m of the commander's height, safe footing, and no more
        /// than a film of liquid.</summary>
        public static bool LandingOk(bool supported, float heightAboveCommander, float dropAround, float liquidDepth,
            float slopeDegrees, bool hazard, bool roomFree)
        {
            // The height test is on the absolute value, so 1 m below passes as well as 1 m above;
            // the 5 cm liquid cap applies on top of PointSafe.
            return roomFree
                && Finite(heightAboveCommander) && Math.Abs(heightAboveCommander) <= 1f
                && MovementTerrainRules.PointSafe(supported, dropAround, liquidDepth, slopeDegrees, hazard, false)
                && liquidDepth <= 0.05f;
        }
    }

    /// <summary>Holds catch-up for a companion the world refused at a portal, so it is not
    /// carried to the commander past a portal it may not use.
    ///
    /// Hold when the world refused the companion's own click, when the cargo rule either does
    /// not apply or still blocks, when the companion is near the departure, and when the
    /// commander is already closer to the exit than to the departure.</summary>
    public static class CatchUpPortalHold
    {
        /// <summary>On the near side of the portal the companion would waste the world's doorway.</summary>
        public const float NearDepartureMeters = 50f;

        /// <summary>
        /// All four must hold. Because of the negated comparisons, a NaN companion or commander
        /// distance keeps the hold rather than releasing it.
        /// </summary>
        public static bool Holds(bool refusedByGameRule, bool cargoRule, bool cargoStillBlocks,
            float npcToDepartureMeters, float commanderToDepartureMeters, float commanderToExitMeters)
            => refusedByGameRule
            && ((!cargoRule) || cargoStillBlocks)
            && !(npcToDepartureMeters > NearDepartureMeters)
            && !(commanderToExitMeters >= commanderToDepartureMeters);
    }

    /// <summary>A companion still trailing far behind should start closing the gap outdoors.
    /// This is asked only while the commander is outdoors, neither one is aboard, and the
    /// companion is not swimming.</summary>
    public static class FarFollowRules
    {
        /// <summary>At and inside this gap the companion is simply following.</summary>
        public const float LeashMeters = 70f;

        /// <summary>Same deny list the teleport rule applies to the commander.</summary>
        public static bool Go(bool setting, float metres, float maxMetres, bool followMode, bool commanderDead,
            bool commanderTeleporting, bool commanderAboard, bool npcAboard, bool npcSwimming, float commanderY)
            => setting && followMode
            && !commanderDead && !commanderTeleporting
            && !commanderAboard && !npcAboard && !npcSwimming
            && metres > LeashMeters && metres <= maxMetres
            && commanderY <= CatchUpRules.InteriorMinimumY;
    }
}
