// Stand-in for the game: Bed, a bed: where its owner sleeps and respawns.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<long, string>("SetOwner", RPC_SetOwner); }
    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    // The bed's owner and the owner's name live in its ZDO.
    void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }
}
