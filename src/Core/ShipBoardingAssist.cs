/*
 * Decides whether an NPC near a ship may be helped aboard, and produces the per-frame velocity
 * that guides it there, using only plain floats. Evaluate gates an assist on distance, rise and
 * stamina, and StaminaCost gives the price charged for it. Guide is then called each frame with
 * the current target offset until it reports Done. All offsets run from the NPC to the target, so
 * dy is positive when the target is above.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Pure rules for helping an NPC climb aboard a ship. No game types: unit testable.</summary>
    public static class ShipBoardingAssist
    {
        /// <summary>Stock jump attempts allowed before an assist starts.</summary>
        public const int StockJumpsBeforeAssist = 2;
        public const int MaxAssists = 2;
        public const float AssistIntervalSeconds = 2f;
        /// <summary>How long one assist guides the NPC.</summary>
        public const float AssistGuideSeconds = 1.3f;
        public const float AssistReachMeters = 3f;
        public const float AssistMaxRise = 4f;
        /// <summary>An assist costs this many jumps' worth of stamina.</summary>
        public const float AssistStaminaFactor = 2f;
        /// <summary>Upward speed while rising.</summary>
        public const float RiseSpeed = 6f;
        /// <summary>Rising goes on until the NPC is this far above the target.</summary>
        public const float EdgeClearance = 0.45f;
        /// <summary>Horizontal speed while rising.</summary>
        public const float HugSpeed = 1.2f;
        /// <summary>Horizontal speed once above the target.</summary>
        public const float OverSpeed = 3f;
        /// <summary>Horizontal distance at which the guide is done.</summary>
        public const float DoneDistance = 0.4f;

        public static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>Decision for one assist attempt.</summary>
        public static AssistVerdict Evaluate(float dx, float dy, float dz, float stamina, float jumpStamina)
        {
            // The checks run in a fixed order, so the first one that fails names the verdict.
            // Example: dx=2, dz=2 gives about 2.83 m, which passes the 3 m reach; with jumpStamina
            // 10 the NPC then needs at least 20 stamina to be Ready.
            if (!Finite(dx) || !Finite(dy) || !Finite(dz) || !Finite(stamina) ||
                !Finite(jumpStamina) || jumpStamina < 0f)
            {
                return AssistVerdict.NotFinite;
            }
            float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
            if (horizontal > AssistReachMeters)
            {
                return AssistVerdict.TooFar;
            }
            if (dy > AssistMaxRise)
            {
                return AssistVerdict.TooHigh;
            }
            if (stamina < jumpStamina * AssistStaminaFactor)
            {
                return AssistVerdict.TooTired;
            }
            return AssistVerdict.Ready;
        }

        /// <summary>Stamina one assist costs; NaN for an invalid jump cost.</summary>
        public static float StaminaCost(float jumpStamina)
        {
            return Finite(jumpStamina) && jumpStamina >= 0f ? jumpStamina * AssistStaminaFactor : float.NaN;
        }

        /// <summary>One guide frame toward (dx,dy,dz) relative to the NPC. While the NPC is not yet
        /// <see cref="EdgeClearance"/> above the target it rises with a slow horizontal drift; after that it moves
        /// horizontally toward the target until it is within <see cref="DoneDistance"/>.</summary>
        public static AssistVelocity Guide(float dx, float dy, float dz)
        {
            AssistVelocity v = new AssistVelocity();
            if (!Finite(dx) || !Finite(dy) || !Finite(dz))
            {
                // Invalid input stops the assist at once.
                v.Done = true;
                return v;
            }

            float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
            // Below 0.0001 m the direction is zero, which avoids dividing by a near-zero length;
            // the speed formulas then give almost no horizontal motion anyway.
            float ux = horizontal > 0.0001f ? dx / horizontal : 0f;
            float uz = horizontal > 0.0001f ? dz / horizontal : 0f;
            float speed;

            // The rise phase lasts while dy > -0.45, that is, until the NPC is 0.45 m above the
            // target. For example, dy=0.2 still rises, while dy=-0.5 moves over.
            if (dy + EdgeClearance > 0f)
            {
                // Still below the target: rise while drifting toward it.
                v.Rising = true;
                v.Y = RiseSpeed;
                // The drift covers the remaining distance in 0.25 s at most and is capped at 1.2.
                // At 0.1 m away it gives 0.4, so the NPC slows as it nears the target while
                // climbing.
                speed = Math.Min(HugSpeed, horizontal / 0.25f);
                v.X = ux * speed;
                v.Z = uz * speed;
                return v;
            }

            // Done is only reachable after the rise phase, so an NPC that is close horizontally
            // but still too low keeps rising.
            if (horizontal <= DoneDistance)
            {
                v.Done = true;
                return v;
            }

            speed = Math.Min(OverSpeed, horizontal / 0.25f);
            v.X = ux * speed;
            v.Z = uz * speed;
            v.Y = 0f;
            return v;
        }
    }
}
