// Stand-in for the game: CookingStation, a cooking rack or oven with slots that cook items over fire.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public Transform[] m_fireCheckPoints = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
}
