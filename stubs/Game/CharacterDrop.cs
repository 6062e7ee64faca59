// Stand-in for the game: CharacterDrop, what a creature drops when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1; public int m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer; public bool m_levelMultiplier = true; public bool m_levelMultiplierNotAmount; public bool m_dontScale; }

    public List<Drop> m_drops = new List<Drop>();

    // Each drop by its chance, its amount (times the level where it says so) laid where the body fell.
    public void OnDeath()
    {
        var character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            var table = new DropTable { m_drops = { new DropTable.DropData { m_item = drop.m_prefab, m_stackMin = amount, m_stackMax = amount, m_weight = 1f } } };
            table.DropAround(transform.position, 0.5f);
        }
    }
}
