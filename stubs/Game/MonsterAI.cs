// Stand-in for the game: MonsterAI, a creature mind that hunts enemies and eats items it likes.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_minAttackInterval;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public Action<ItemDrop> m_onConsumedItem;
    public bool m_eventCreature;
    StaticTarget m_targetStatic;

    public StaticTarget GetStaticTarget() => m_targetStatic;
    public bool IsEventCreature() => m_eventCreature;
}
