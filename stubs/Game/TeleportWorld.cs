// Stand-in for the game: TeleportWorld, a portal with a tag; portals with the same tag are linked.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
}
