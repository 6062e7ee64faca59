/*
 * Holds a persisted role, optional anchor and home positions, and the current mission with its
 * token. The Has flags say whether each coordinate triple is meaningful.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct RoleRecord {
        public RoleKind Role; public bool HasAnchor; public float AnchorX, AnchorY, AnchorZ; public bool HasHome; public float HomeX, HomeY, HomeZ; public MissionKind Mission; public long MissionToken;
        public bool HasRole { get { return Role != RoleKind.None; } }
        public bool HasMission { get { return Mission != MissionKind.None; } }
        public static RoleRecord Empty { get { return new RoleRecord(){Role=RoleKind.None, Mission=MissionKind.None}; } }
    }
}
