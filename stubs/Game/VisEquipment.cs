// Stand-in for the game: VisEquipment, which items a body shows; kept as names and hashes, nothing is drawn.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public int m_beardItem;
    public int m_hairItem;

    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHairItem(int hash) => m_hairItem = hash;

    // The right hand holds a copy of the item's "attach" model (a rod's line point, say); the body has no bones, so it hangs on the body.
    string m_rightItem = "";
    GameObject m_rightItemInstance;
    public void SetRightItem(string name)
    {
        if (name == m_rightItem) return;
        m_rightItem = name;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        var attach = name.Length > 0 ? ObjectDB.instance.GetItemPrefab(name)?.transform.Find("attach") : null;
        m_rightItemInstance = attach != null ? Instantiate(attach.gameObject, transform) : null;
    }
}
