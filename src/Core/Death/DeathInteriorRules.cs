using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The decisions the interior recovery leg turns on, kept pure so the
    /// boundary, the door reach and the surface search can be tested on
    /// their own.
    /// </summary>
    public static class DeathInteriorRules
    {
        /// <summary>How long the walker holds still while a crossing settles.</summary>
        public const float SettleSeconds = 3f;

        /// <summary>Door trips tolerated before the leg is a hard failure.</summary>
        public const int MaximumRefusals = 4;

        /// <summary>Seconds without a known door before the world answers "not loaded".</summary>
        public const float NoDoorWaitSeconds = 6f;

        /// <summary>Whether the door has been missing long enough to count as absent.</summary>
        public static bool NoDoorConfirmed(float missingSeconds)
        {
            // An unknown (NaN) wait counts as confirmed absence.
            return float.IsNaN(missingSeconds) || missingSeconds >= NoDoorWaitSeconds;
        }

        /// <summary>Horizontal reach under which the commander stands close enough to cross.</summary>
        public const float CrossFlat = 1.9000001f;

        /// <summary>Height slack around the door's threshold within which a cross is taken.</summary>
        public const float CrossHeight = 3.4f;

        /// <summary>
        /// The leg's single decision, in one place: a required side-change while
        /// a crossing is still settling is a wait, never a refusal, and the door
        /// is only used from within reach and near its own threshold. Otherwise
        /// the walker must close the distance first.
        /// </summary>
        public static DeathInteriorLeg Decide(bool bodyInside, bool goalInside, bool settling,
            bool doorKnown, float flatToDoor, float heightToDoor)
        {
            // With no side change needed the door is irrelevant, even while a crossing is
            // settling.
            if (bodyInside == goalInside) return DeathInteriorLeg.Ordinary;
            // Settling is checked before the door, so a crossing in progress never reads as "no
            // door".
            if (settling) return DeathInteriorLeg.WaitCrossing;
            if (!doorKnown || float.IsNaN(flatToDoor) || float.IsNaN(heightToDoor))
                return DeathInteriorLeg.NoDoor;
            // Both limits must hold, and the height may lie above or below the threshold.
            if (flatToDoor <= CrossFlat && Math.Abs(heightToDoor) <= CrossHeight)
                return DeathInteriorLeg.Cross;
            return DeathInteriorLeg.WalkToDoor;
        }

        /// <summary>
        /// The nearest surface opening within reach of the grave, by horizontal
        /// distance.
        /// </summary>
        public static bool NearestEntrance(IReadOnlyList<(float X, float Y, float Z)> entrances,
            float graveX, float graveZ, out float x, out float y, out float z)
        {
            // On failure every output stays NaN.
            x = y = z = float.NaN;
            float best = float.MaxValue;
            if (entrances == null) return false;
            foreach (var e in entrances)
            {
                if (float.IsNaN(e.X) || float.IsNaN(e.Z) || ActiveWorldGeometry.IsInteriorLevel(e.Y))
                    continue;
                float d = DeathRecoveryPlanner.Distance(e.X, e.Z, graveX, graveZ);
                // Strict less-than keeps the first of equally near entrances.
                if (d <= DeathRecoveryPlanner.InteriorEntranceReach && d < best)
                {
                    best = d;
                    x = e.X;
                    y = e.Y;
                    z = e.Z;
                }
            }
            return best < float.MaxValue;
        }
    }
}
