// Stand-in for the game: SpawnArea, a spawner that makes creatures around it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; public int m_minLevel = 1; public int m_maxLevel = 1; }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
}
