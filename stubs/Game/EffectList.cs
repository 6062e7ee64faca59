// Stand-in for the game: EffectList, visual and sound effects; nothing is rendered, so creating them places nothing.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID originatorID = default) => new GameObject[0];
}
