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

    // Between m_dropMin and m_dropMax picks by weight (each one once with m_oneOfEach), each a stack of its size; nothing past the drop chance.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        for (int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); amount > 0 && pool.Count > 0; amount--)
        {
            float total = 0f;
            foreach (var d in pool) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            var pick = pool[pool.Count - 1];
            foreach (var d in pool) { if (roll <= d.m_weight) { pick = d; break; } roll -= d.m_weight; }
            for (int n = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1); n > 0; n--) list.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
        }
        return list;
    }

    // The drop list spawned as items in the world around point, each where it comes to rest on the ground.
    public void DropAround(Vector3 point, float spread)
    {
        foreach (var item in GetDropList())
        {
            if (item == null) continue;
            Vector3 at = point + UnityEngine.Random.insideUnitSphere * spread;
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            UnityEngine.Object.Instantiate(item, at, Quaternion.identity);
        }
    }
}
