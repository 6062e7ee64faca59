// Stand-in for the game: Fermenter, turns a mead base into mead over time (its content kept as the base's name hash).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 4; }

    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;
    int m_delayedTapItem;
    float m_tapTimer = -1f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_outputPoint == null) m_outputPoint = transform;
        if (m_roofCheckPoint == null) m_roofCheckPoint = transform;
    }
    int Content() => m_nview.GetZDO().GetInt(ZDOVars.s_content, 0);
    double StartTime() => m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L) / (double)TimeSpan.TicksPerSecond;
    /// <summary>
    /// Cover is not checked in this stub, unlike the game, where an exposed barrel does not
    /// ferment.
    /// </summary>
    bool Ready() => Content() != 0 && ZNet.instance.GetTimeSeconds() - StartTime() >= m_fermentationDuration;
    ItemConversion GetConversion(int from) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == from) return c; return null; }

    /// <summary>
    /// A fixed name in this stub, unlike the game, which shows the barrel's own name.
    /// </summary>
    public string GetHoverName() => "Fermenter";
    public string GetHoverText() => Content() == 0 ? "Fermenter (empty)" : Ready() ? "Fermenter (ready)" : "Fermenter (fermenting)";
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !Ready()) return false;
        // As the game: the barrel empties at once and pours its drinks a moment later.
        m_delayedTapItem = Content();
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        m_tapTimer = m_tapDelay;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Content() != 0 || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name.GetStableHashCode()) == null) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab.name.GetStableHashCode());
        m_nview.GetZDO().Set(ZDOVars.s_startTime, (long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond));
        return true;
    }

    void Update()
    {
        if (m_tapTimer < 0f || (m_tapTimer -= Time.deltaTime) > 0f) return;
        m_tapTimer = -1f;
        DelayedTap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DelayedTap()
    {
        var conversion = GetConversion(m_delayedTapItem);
        if (conversion == null || conversion.m_to == null) return;
        for (int i = 0; i < conversion.m_producedItems; i++) Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation);
    }
}
