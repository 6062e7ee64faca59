/*
 * The host that portal following reads and drives: clock, mode, danger, commander and NPC state,
 * and transit timing. It also offers portal resolution, world blocks, path, survival and exit
 * checks, blocking items, walking, holding, and a commit and end pair for one crossing. A narrower
 * route probe repeats the path and exit-loaded checks.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IPortalFollowHost
    {
        float Time { get; }
        bool Executor { get; }
        bool FollowMode { get; }
        long CommandToken { get; }
        bool Danger { get; }
        bool CommanderPresent { get; }
        bool CommanderAlive { get; }
        PortalPoint CommanderPosition { get; }
        bool CommanderTeleporting { get; }
        PortalPoint NpcPosition { get; }
        float ApproachSpeed { get; }
        bool PathBlocked { get; }
        bool TransitInProgress { get; }
        float SecondsSinceLastTransit { get; }
        long NewEventId();
        PortalResolved ResolvePortal(PortalPoint departure);
        void WorldBlocks(PortalKind kind, PortalPoint departure, out bool portalsBlocked, out bool bossBlocked);
        bool HavePath(PortalPoint target);
        bool NpcSurvivesJump(PortalPoint exit);
        bool ExitLoaded(PortalPoint exit);
        bool FindBlockingItem(bool allowAllItems, out string item);
        bool Walk(float dt, PortalPoint entry);
        void Hold();
        /// <summary>
        /// Commit and Ended take the crossing by in reference, which the host cannot reassign.
        /// </summary>
        bool Commit(in PortalCrossing crossing);
        void Ended(in PortalCrossing crossing, PortalFollowVerdict verdict, bool crossed);
    }

    public interface IPortalRouteProbe
    {
        bool PathExists(PortalPoint target);
        bool ExitLoaded(PortalPoint exit);
    }
}
