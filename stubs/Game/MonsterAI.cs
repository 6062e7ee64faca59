// Stand-in for the game: MonsterAI, a creature mind that hunts enemies and eats items it likes.
using System;
using System.Collections.Generic;
using System.Linq;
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

    ItemDrop m_consumeTarget;
    float m_consumeSearchTimer;
    readonly Collider[] m_found = new Collider[32];

    /// <summary>
    /// Only eating and hunting run here; the game's MonsterAI also drives sleeping, following a
    /// tamer and fleeing.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        UpdateConsumeItem(dt);
        UpdateHunt(dt);
        return true;
    }
    // The nearest enemy it sees becomes its target; it walks up to it and strikes with its weapon once in reach, as often as the weapon's AI attack interval lets it.
    void UpdateHunt(float dt)
    {
        if (!(m_character is Humanoid humanoid) || humanoid.IsDead()) return;
        if (m_targetCreature == null || m_targetCreature.IsDead() || !CanSeeTarget(m_targetCreature))
            m_targetCreature = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && IsEnemy(c) && CanSeeTarget(c) && Vector3.Distance(c.transform.position, transform.position) <= m_alertRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (m_targetCreature == null) return;
        m_alerted = true;
        var weapon = humanoid.GetCurrentWeapon();
        float reach = weapon != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        if (!MoveTo(dt, m_targetCreature.transform.position, reach * 0.8f, true)) return;
        LookTowards(m_targetCreature.transform.position - transform.position);
        if (!humanoid.InAttack() && humanoid.GetTimeSinceLastAttack() >= Mathf.Max(1f, m_minAttackInterval) && (weapon == null || Time.time - weapon.m_lastAttackTime >= weapon.m_shared.m_aiAttackInterval)) humanoid.StartAttack(m_targetCreature, false);
    }
    // A hungry creature looks about for an item it eats, walks to it and eats one.
    void UpdateConsumeItem(float dt)
    {
        if (m_consumeItems.Count == 0 || m_alerted || m_character == null) return;
        var tameable = GetComponent<Tameable>();
        if (tameable != null && !tameable.IsHungry()) { m_consumeTarget = null; return; }
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > 1f) { m_consumeSearchTimer = 0f; m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange); }
        if (m_consumeTarget == null || !MoveTo(dt, m_consumeTarget.transform.position, 0.5f, false)) return;
        var item = m_consumeTarget; m_consumeTarget = null;
        if (item.m_itemData.m_stack > 1) { item.SetStack(item.m_itemData.m_stack - 1); item.Save(); }
        else if (item.GetComponent<ZNetView>() != null) item.GetComponent<ZNetView>().Destroy(); else Destroy(item.gameObject);
        m_onConsumedItem?.Invoke(item);
    }
    ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null; float bestDistance = float.MaxValue;
        int n = Physics.OverlapSphereNonAlloc(transform.position, maxRange, m_found, LayerMask.GetMask("item"));
        for (int i = 0; i < n; i++)
        {
            var drop = m_found[i].GetComponentInParent<ItemDrop>();
            if (drop == null || !m_consumeItems.Exists(c => c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d < bestDistance) { best = drop; bestDistance = d; }
        }
        return best;
    }

    public StaticTarget GetStaticTarget() => m_targetStatic;
    public bool IsEventCreature() => m_eventCreature;
}
