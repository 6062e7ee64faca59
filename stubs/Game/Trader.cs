// Stand-in for the game: Trader, a merchant and the items it sells.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 100; public string m_requiredGlobalKey = ""; public string m_buyKey = ""; public string m_incrementKey = ""; public int m_incrementAmount; public GameObject m_levelUpEffect; public EffectList m_buyPlayerEffects = new EffectList(); }

    public List<TradeItem> m_items = new List<TradeItem>();
}
