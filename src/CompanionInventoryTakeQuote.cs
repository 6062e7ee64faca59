using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// One of the companion's items the player asked for, captured with its stack, durability bits
    /// and serialized bytes, and with the scope it was asked in (ZDO, world, owner, commander, last
    /// command). CompanionHumanoid.TakeQuoteCurrent compares all of them again before anything
    /// moves. A quote is used once.
    /// </summary>
    public sealed class CompanionInventoryTakeQuote
    {
        internal readonly CompanionHumanoid Body;
        internal readonly ItemDrop.ItemData Item;
        internal readonly int Quantity;
        internal readonly int DurabilityBits;
        internal readonly byte[] ItemBytes;
        internal readonly ZDO SourceZdo;
        internal readonly ZDOID SourceId;
        internal readonly long World;
        internal readonly long Owner;
        internal readonly long Commander;
        internal readonly long CommandNonce;
        internal bool Used;

        internal CompanionInventoryTakeQuote(CompanionHumanoid body, ItemDrop.ItemData item, ZDO zdo, byte[] itemBytes)
        {
            Body = body;
            Item = item;
            Quantity = item.m_stack;
            DurabilityBits = BitConverter.SingleToInt32Bits(item.m_durability);
            ItemBytes = itemBytes;
            SourceZdo = zdo;
            SourceId = zdo.m_uid;
            World = ZNet.instance.GetWorldUID();
            Owner = zdo.GetOwner();
            Commander = body.Commander;
            CommandNonce = zdo.GetLong("lc_last_command", 0L);
        }
    }
}
