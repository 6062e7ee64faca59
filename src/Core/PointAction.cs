/*
 * Enumerates actions at a point: None at zero, then fifteen actions from Recall to Hunt, numbered
 * in declaration order.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PointAction
    {
        None,
        Recall,
        Attack,
        Gather,
        SitAtFire,
        DepositInChest,
        OpenDoor,
        StayAtPoint,
        BoardShip,
        CollectTombstone,
        GoToBed,
        CollectItem,
        UseStation,
        FollowPortal,
        CollectDrop,
        Hunt
    }
}
