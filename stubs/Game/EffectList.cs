// Stand-in for the game: EffectList, visual and sound effects; nothing is rendered, so creating them places nothing.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID originatorID = default) => new GameObject[0];
}
