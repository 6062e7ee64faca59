// Stand-in for the game: TeleportWorld, a portal with a tag; portals with the same tag are linked.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    ZNetView m_nview;
    bool m_playerInside;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_tag, text); }

    ZDO Target()
    {
        ZDOID id = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
    }

    // As the game does: a portal whose partner is gone or tagged otherwise lets go of it, and an unpaired
    // portal pairs with another unpaired one of the same tag. A player stepping in comes out at the partner.
    void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO(), target = Target();
        if (target != null && target.GetString(ZDOVars.s_tag, "") != GetText()) { target.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None); target = null; }
        if (target == null)
        {
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            if (GetText() != "")
                foreach (var other in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                    if (other != this && other.m_nview != null && other.GetText() == GetText() && other.Target() == null)
                    {
                        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_nview.GetZDO().m_uid);
                        other.m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                        target = other.m_nview.GetZDO();
                        break;
                    }
        }
        var player = Player.m_localPlayer;
        bool inside = player != null && Vector3.Distance(player.transform.position, transform.position) < 0.75f;
        if (inside && !m_playerInside && target != null)
        {
            Quaternion rotation = target.GetRotation();
            player.transform.position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance;
            player.transform.rotation = rotation;
            inside = false;
        }
        m_playerInside = inside;
    }
}
