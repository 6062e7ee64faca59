using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// A player's item offered to the companion, captured with the scope it was offered in: the
    /// companion's ZDO, world, owner, commander and last command. The give runs only while that
    /// scope still holds (CompanionHumanoid.GiveScopeCurrent) and the item is unchanged
    /// (GiveItemQuote.Current). A quote is used once.
    /// </summary>
    public sealed class CompanionInventoryGiveQuote
    {
        internal readonly CompanionHumanoid Body;
        internal readonly Player Player;
        internal readonly long PlayerId;
        internal readonly GiveItemQuote Item;
        internal readonly int Quantity;
        internal readonly string SharedName;
        internal readonly ZDO NpcZdo;
        internal readonly ZDOID NpcId;
        internal readonly long World;
        internal readonly long Owner;
        internal readonly long Commander;
        internal readonly long CommandNonce;
        internal bool Used;

        internal CompanionInventoryGiveQuote(CompanionHumanoid body, Player player, ItemDrop.ItemData item, ZDO zdo)
        {
            Body = body;
            Player = player;
            PlayerId = player.GetPlayerID();
            Item = new GiveItemQuote(item);
            Quantity = item.m_stack;
            SharedName = item.m_shared.m_name;
            NpcZdo = zdo;
            NpcId = zdo.m_uid;
            World = ZNet.instance.GetWorldUID();
            Owner = zdo.GetOwner();
            Commander = body.Commander;
            CommandNonce = zdo.GetLong("lc_last_command", 0L);
        }
    }
}
