// Stand-in for the game: ZSyncTransform, shares an object's position over the network: the owner writes its transform to the ZDO.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_characterParentSync;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    void FixedUpdate() => OwnerSync();
    void LateUpdate() => OwnerSync();
    void OwnerSync()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().SetPosition(transform.position);
        m_nview.GetZDO().SetRotation(transform.rotation);
    }
}
