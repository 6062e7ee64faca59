// Stand-in for the game: ZSyncTransform, shares an object's position over the network.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_characterParentSync;
}
