using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The leg of a recovery trip to a grave inside an interior (a dungeon): walk to the surface
    /// entrance, cross its door, then walk to the grave on the interior level. Pure: the caller
    /// hands in the body's position, whether it stands inside, the world clock and, while
    /// crossing, what the door answered.
    /// </summary>
    public sealed class InteriorGraveTrip
    {
        /// <summary>Flat distance at which the entrance is reached and the door is tried.</summary>
        public const float EntranceReachMeters = 4f;

        /// <summary>Flat distance at which the grave is reached.</summary>
        public const float GraveReachMeters = 2.5f;

        /// <summary>World seconds the crossing may take before the leg fails.</summary>
        public const double CrossSeconds = 90d;

        private readonly float entranceX, entranceY, entranceZ;
        private readonly float graveX, graveY, graveZ;
        private double crossStarted = double.NaN;
        private double doorMissingSince = double.NaN;
        private int refusals;

        public InteriorGraveTrip(float entranceX, float entranceY, float entranceZ,
            float graveX, float graveY, float graveZ)
        {
            this.entranceX = entranceX; this.entranceY = entranceY; this.entranceZ = entranceZ;
            this.graveX = graveX; this.graveY = graveY; this.graveZ = graveZ;
        }

        public InteriorLeg Leg { get; private set; } = InteriorLeg.ToEntrance;

        /// <summary>
        /// One step. Inside an interior the grave is walked to (back to the entrance if the body
        /// comes out again); at the entrance the door is crossed; a door refused
        /// <see cref="DeathInteriorRules.MaximumRefusals"/> times, missing for
        /// <see cref="DeathInteriorRules.NoDoorWaitSeconds"/>, or a crossing that outlasts
        /// <see cref="CrossSeconds"/> fails the leg.
        /// </summary>
        public InteriorStep Step(float x, float y, float z, bool inside, double world, GraveDoorState? door)
        {
            if (Leg == InteriorLeg.Failed || Leg == InteriorLeg.AtGrave) return Make(Leg, "");
            if (float.IsNaN(entranceX) || float.IsNaN(graveX) || float.IsNaN(x) || float.IsNaN(z))
                return Fail("no position");
            if (inside || door == GraveDoorState.Inside)
            {
                Leg = InteriorLeg.ToGrave;
                crossStarted = doorMissingSince = double.NaN;
                if (DeathRecoveryPlanner.Distance(x, z, graveX, graveZ) <= GraveReachMeters)
                    Leg = InteriorLeg.AtGrave;
                return Make(Leg, "");
            }
            if (Leg == InteriorLeg.ToGrave) Leg = InteriorLeg.ToEntrance;
            if (Leg == InteriorLeg.ToEntrance)
            {
                if (DeathRecoveryPlanner.Distance(x, z, entranceX, entranceZ) > EntranceReachMeters)
                    return Make(Leg, "");
                Leg = InteriorLeg.Cross;
                crossStarted = world;
            }
            if (world - crossStarted > CrossSeconds) return Fail("the crossing took too long");
            switch (door)
            {
                case GraveDoorState.Refused:
                    doorMissingSince = double.NaN;
                    if (++refusals >= DeathInteriorRules.MaximumRefusals) return Fail("the door refused the crossing");
                    break;
                case GraveDoorState.NoDoor:
                    if (double.IsNaN(doorMissingSince)) doorMissingSince = world;
                    if (DeathInteriorRules.NoDoorConfirmed((float)(world - doorMissingSince)))
                        return Fail("no door at the entrance");
                    break;
                case null:
                    break;
                default:
                    doorMissingSince = double.NaN;
                    break;
            }
            return Make(Leg, "");
        }

        private InteriorStep Fail(string reason)
        {
            Leg = InteriorLeg.Failed;
            return Make(Leg, reason);
        }

        private InteriorStep Make(InteriorLeg leg, string reason)
        {
            bool toGrave = leg == InteriorLeg.ToGrave || leg == InteriorLeg.AtGrave;
            return new InteriorStep
            {
                Leg = leg,
                TargetX = toGrave ? graveX : entranceX,
                TargetY = toGrave ? graveY : entranceY,
                TargetZ = toGrave ? graveZ : entranceZ,
                Walk = leg == InteriorLeg.ToEntrance || leg == InteriorLeg.ToGrave,
                CrossDoor = leg == InteriorLeg.Cross,
                Reason = reason ?? "",
            };
        }
    }
}
