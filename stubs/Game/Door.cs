// Stand-in for the game: Door, a door that may need a key.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveKey(Humanoid player, bool message = true) => m_keyItem == null || player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name);
}
