// Stand-in for the game: DropTable, what a thing drops: items with weights, counts and a chance.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData { public GameObject m_item; public int m_stackMin; public int m_stackMax; public float m_weight; public bool m_dontScale; }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;
}
