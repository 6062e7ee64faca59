using System;
namespace Altarex.Valheim.LivingCompanion.Core {
    /// Holds where the formation's forward points while the commander is standing still, so a slow turn
    /// swings through the movement rules instead of snapping the slot from one side to the other.
    public sealed class FormationTracker {
        public const float MotionSpeed = 0.8f;
        public const float RebaseDegrees = 55f;
        public const float RebaseSeconds = 1.2f;
        public const float SideHoldSeconds = 4f;
        /// <summary>
        /// Stays false until the first usable update, so the first update takes its heading
        /// directly.
        /// </summary>
        private bool valid;
        private bool left;
        private float headX, headZ;
        /// <summary>
        /// -1 means no divergence timer is running.
        /// </summary>
        private float differsSince = -1f;
        /// <summary>
        /// Far in the past, so the first side switch is not held back.
        /// </summary>
        private float sideChangedAt = -1000f;
        public bool Left { get { return left; } }
        public float HeadingX { get { return headX; } }
        public float HeadingZ { get { return headZ; } }
        public void Reset() {
            valid = false;
            differsSince = -1f;
            sideChangedAt = -1000f;
            left = false;
        }
        public void Update(float now, float facingX, float facingZ, float velX, float velZ) {
            float facingLength = (float)Math.Sqrt(facingX * facingX + facingZ * facingZ);
            // A zero facing leaves everything unchanged.
            if (facingLength < 0.0001f) {
                return;
            }
            facingX /= facingLength;
            facingZ /= facingLength;
            float speed = (float)Math.Sqrt(velX * velX + velZ * velZ);
            // At 0.8 m/s or more, the formation heading follows the velocity and any pending
            // rebase is dropped.
            if (speed >= MotionSpeed) {
                headX = velX / speed;
                headZ = velZ / speed;
                valid = true;
                differsSince = -1f;
                return;
            }
            if (!valid) {
                headX = facingX;
                headZ = facingZ;
                valid = true;
                differsSince = -1f;
                return;
            }
            float headingAngle = MovementHeadingRules.Angle(headX, headZ);
            float facingAngle = MovementHeadingRules.Angle(facingX, facingZ);
            // A facing within 55° of the held heading cancels the rebase timer.
            if (Math.Abs(MovementHeadingRules.Delta(headingAngle, facingAngle)) < RebaseDegrees) {
                differsSince = -1f;
                return;
            }
            if (differsSince < 0f) {
                differsSince = now;
            }
            // The facing must stay 55° or more away for a full 1.2 s before the formation forward
            // is replaced.
            if (now - differsSince >= RebaseSeconds) {
                headX = facingX;
                headZ = facingZ;
                differsSince = -1f;
            }
        }
        /// Swings the NPC to the other side of a standing commander when its own side is blocked and the
        /// other is clear. Held for a few seconds so it cannot flip back before the commander moves.
        public bool TrySwitchSide(float now, bool currentSideUnsafe, bool otherSideSafe) {
            // A switch needs the current side unsafe, the other side safe, and 4 s since the last
            // switch.
            if (!currentSideUnsafe || !otherSideSafe || now - sideChangedAt < SideHoldSeconds) {
                return false;
            }
            left = !left;
            sideChangedAt = now;
            return true;
        }
    }
}
