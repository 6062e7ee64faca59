// Stand-in for the game: CharacterDrop, what a creature drops when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1; public int m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer; public bool m_levelMultiplier = true; public bool m_levelMultiplierNotAmount; public bool m_dontScale; }

    public List<Drop> m_drops = new List<Drop>();
}
