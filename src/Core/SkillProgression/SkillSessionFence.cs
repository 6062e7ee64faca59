/*
 * Identifies one skill session by world, NPC, acting user and object, owner and accepted command,
 * so two fences can be compared for a match.
 */
namespace Altarex.Valheim.LivingCompanion.Core.SkillProgression
{
    public readonly struct SkillSessionFence
    {
        public readonly long WorldUid; public readonly long ActorUserId; public readonly long OwnerId; public readonly long AcceptedCommand;
        public readonly uint ActorObjectId; public readonly string NpcId;
        public SkillSessionFence(long worldUid,string npcId,long actorUserId,uint actorObjectId,long ownerId,long acceptedCommand){WorldUid=worldUid;NpcId=npcId;ActorUserId=actorUserId;ActorObjectId=actorObjectId;OwnerId=ownerId;AcceptedCommand=acceptedCommand;}
        /// <summary>
        /// Every id must be non-zero; AcceptedCommand may be zero but not negative.
        /// </summary>
        public bool Valid => WorldUid!=0 && SkillJournal.Text(NpcId,64) && ActorUserId!=0 && ActorObjectId!=0 && OwnerId!=0 && AcceptedCommand>=0;
        /// <summary>
        /// Requires both fences to be valid, so two identical invalid fences are never Same.
        /// </summary>
        public bool Same(SkillSessionFence other)=>Valid&&other.Valid&&WorldUid==other.WorldUid&&NpcId==other.NpcId&&ActorUserId==other.ActorUserId&&ActorObjectId==other.ActorObjectId&&OwnerId==other.OwnerId&&AcceptedCommand==other.AcceptedCommand;
    }
}
