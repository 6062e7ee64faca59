/*
 * Watches one stair or ramp attempt for stalls and remembers headings that recently failed. Begin
 * arms it at a start position, and Stalled is then polled with each new position and heading. A
 * detected stall disarms the watch, counts it, starts a 6 s pause and bans that heading for 30 s,
 * which Paused and Banned report afterwards. End only disarms; Reset also clears the count, the
 * pause and every ban.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class DungeonStairWatch
    {
        public const float StallSeconds = 4;
        public const float StallMeters = 0.6f;
        public const float StallRiseMeters = 0.3f;
        public const float PauseSeconds = 6;
        public const float BanSeconds = 30;
        public const float BanCosine = 0.8f;
        public const float RegressMeters = 0.5f;

        bool armed;
        int wanted;
        float startX, startY, startZ;
        float bestRadius;
        float bestRise;
        float since;
        /// <summary>
        /// Starting at negative infinity keeps Paused false until the first stall.
        /// </summary>
        float pauseUntil = float.NegativeInfinity;
        /// <summary>
        /// Index of the next ring slot to fill; with 4 slots, a fifth ban overwrites the oldest.
        /// </summary>
        int banNext;
        public const int BanSlots = 4;
        readonly float[] banX = new float[BanSlots];
        readonly float[] banZ = new float[BanSlots];
        readonly float[] banUntil = new float[BanSlots];

        public DungeonStairWatch()
        {
            // Empty slots start expired, so Banned skips them.
            for (int i = 0; i < BanSlots; i++)
                banUntil[i] = float.NegativeInfinity;
        }

        public bool Armed { get { return armed; } }
        public int Stalls { get; private set; }
        public bool LastWasRegress { get; private set; }

        /// <summary>
        /// Non-finite input leaves the watch disarmed. The stall count, the pause and the bans all
        /// survive a new Begin.
        /// </summary>
        public void Begin(float now, float x, float y, float z, int wanted = 0)
        {
            if (!Finite(now) || !Finite(x) || !Finite(y) || !Finite(z))
            {
                armed = false;
                return;
            }
            armed = true;
            this.wanted = wanted > 0 ? 1 : wanted < 0 ? -1 : 0;
            startX = x; startY = y; startZ = z;
            bestRadius = 0;
            bestRise = 0;
            since = now;
        }

        public void End()
        {
            armed = false;
        }

        public bool Stalled(float now, float x, float y, float z,
            float headingX, float headingZ)
        {
            if (!armed || !Finite(now) || !Finite(x) || !Finite(y) || !Finite(z))
                return false;
            // When the clock goes backwards, the watch re-bases at the current position instead of
            // measuring against stale values.
            if (now < since)
            {
                startX = x; startY = y; startZ = z;
                bestRadius = 0; bestRise = 0;
                since = now;
                return false;
            }
            float dx = x - startX;
            float dz = z - startZ;
            float radius = (float)Math.Sqrt(dx * dx + dz * dz);
            // With a wanted direction, rise is signed so that moving the wanted way is positive;
            // with none, only going up counts.
            float rise = wanted != 0
                ? (y - startY) * wanted
                : y - startY;
            bool progressed = false;
            // Progress needs a new best at least 0.6 m farther flat or 0.3 m higher; smaller gains
            // don't restart the timer.
            if (radius >= bestRadius + StallMeters)
            {
                bestRadius = radius;
                progressed = true;
            }
            if (rise >= bestRise + StallRiseMeters)
            {
                bestRise = rise;
                progressed = true;
            }
            // Falling 0.5 m back from the best rise is a stall at once. Otherwise a stall needs 4
            // s without progress: progress at t=3 and no new best by t=7 stalls at t=7.
            bool regressed = wanted != 0 && bestRise - rise >= RegressMeters;
            if (!regressed && progressed)
            {
                since = now;
                return false;
            }
            if (!regressed && now - since < StallSeconds)
                return false;
            armed = false;
            Stalls++;
            LastWasRegress = regressed;
            pauseUntil = now + PauseSeconds;
            // A non-finite heading, or one shorter than 0.001, bans nothing but still counts as a
            // stall.
            float h = Finite(headingX) && Finite(headingZ)
                ? (float)Math.Sqrt(headingX * headingX + headingZ * headingZ)
                : 0;
            if (h > 0.001f)
            {
                banX[banNext] = headingX / h;
                banZ[banNext] = headingZ / h;
                banUntil[banNext] = now + BanSeconds;
                banNext = (banNext + 1) % BanSlots;
            }
            return true;
        }

        public bool Paused(float now)
        {
            return Finite(now) && now < pauseUntil;
        }

        /// <summary>
        /// Dividing only by the queried direction's length gives the true cosine, because stored
        /// bans are already unit vectors. The 0.8 limit matches directions within about 37 degrees
        /// of a live ban.
        /// </summary>
        public bool Banned(float now, float directionX, float directionZ)
        {
            if (!Finite(now) || !Finite(directionX) || !Finite(directionZ))
                return false;
            float h = (float)Math.Sqrt(directionX * directionX + directionZ * directionZ);
            if (h <= 0.001f)
                return false;
            for (int i = 0; i < BanSlots; i++)
            {
                if (now >= banUntil[i])
                    continue;
                float cos = (directionX * banX[i] + directionZ * banZ[i]) / h;
                if (cos >= BanCosine)
                    return true;
            }
            return false;
        }

        public void Reset()
        {
            armed = false;
            pauseUntil = float.NegativeInfinity;
            Stalls = 0;
            LastWasRegress = false;
            banNext = 0;
            for (int i = 0; i < BanSlots; i++)
                banUntil[i] = float.NegativeInfinity;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
