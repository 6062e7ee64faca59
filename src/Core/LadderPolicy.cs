/*
 * Holds ladder inputs. LadderCandidate gives one ladder's id, try count, ladder and target
 * positions, use distance and landing flag. LadderSituation gives the NPC's position, its goal and
 * the surrounding state flags. All positions are separate X, Y and Z floats.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct LadderCandidate
    {
        public int Id;
        public int Attempts;
        public float LadderX;
        public float LadderY;
        public float LadderZ;
        public float TargetX;
        public float TargetY;
        public float TargetZ;
        public float UseDistance;
        public bool LandingSafe;
    }

    public struct LadderSituation
    {
        public bool Enabled;
        public bool FollowMode;
        public bool Danger;
        public bool Busy;
        public bool CooldownActive;
        public float BlockedSeconds;
        public float NpcX;
        public float NpcY;
        public float NpcZ;
        public float GoalX;
        public float GoalY;
        public float GoalZ;
    }
}
