// Stand-in for the game: TombStone, a grave holding a dead character's items and its owner.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    // The grave goes once it is empty and nobody has it open.
    void Update()
    {
        var container = GetComponent<Container>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && container != null && !container.IsInUse() && container.GetInventory().NrOfItems() <= 0) m_nview.Destroy();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
    }
}
