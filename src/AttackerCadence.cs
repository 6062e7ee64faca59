using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The reader side of "when does the attacker act again?" (<see cref="PunishWindowRules"/>).
/// Two sources:
/// - the cooldown of the attacker's own weapons that count at the current distance;
/// - the native minimum attack interval on its MonsterAI and the time since its last attack.
/// A field that does not read fails quiet (null object, unknown type): a creature without a
/// MonsterAI contributes no minimum, and its weapon cooldown carries the window.
/// </summary>
internal static class AttackerCadence
{
    /// <summary>
    /// True when a living humanoid attacker has at least one weapon aimed at enemies that counts at
    /// this distance, with the time until the soonest of them is ready, the MonsterAI's minimum attack
    /// interval (possibly 0) and the time since its last attack (possibly 0). False otherwise.
    /// </summary>
    internal static bool TryRead(Character attacker, float distance, out float cooldownGap,
        out float minInterval, out float sinceEnd)
    {
        // All three outputs are 0 whenever false is returned.
        cooldownGap = minInterval = sinceEnd = 0f;
        if (!(attacker is Humanoid humanoid) || attacker.IsDead())
            return false;
        System.Collections.Generic.List<ItemDrop.ItemData> inventory = humanoid.GetInventory()?.GetAllItems();
        if (inventory == null)
            return false;
        float now = Time.time;
        // Sentinel value: it stays infinite only if no counted weapon reports a finite ready time.
        float gap = float.PositiveInfinity;
        int counted = 0;
        for (int i = 0; i < inventory.Count; i++)
        {
            ItemDrop.ItemData item = inventory[i];
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (item == null || shared == null || shared.m_attack == null || !item.IsWeapon())
                continue;
            // Only weapons aimed at enemies can be used against the companion.
            if (shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy)
                continue;
            if (!PunishWindowRules.WeaponCounts(shared.m_aiAttackRangeMin, distance))
                continue;
            float readyIn = PunishWindowRules.WeaponReadyIn(item.m_lastAttackTime, shared.m_aiAttackInterval, now);
            if (readyIn < gap)
                gap = readyIn;
            counted++;
        }
        // False when no weapon counts at this distance, or when none of them gives a finite ready
        // time.
        if (counted == 0 || float.IsInfinity(gap))
            return false;
        cooldownGap = gap;
        // An attacker without a MonsterAI keeps minInterval and sinceEnd at 0 but still returns
        // true. Its weapon cooldown carries the window.
        if (attacker.GetBaseAI() is MonsterAI ai)
        {
            float serialized = ai.m_minAttackInterval;
            float idle = attacker.GetTimeSinceLastAttack();
            // Non-finite or negative reads count as 0.
            minInterval = float.IsNaN(serialized) || float.IsInfinity(serialized) || serialized < 0f
                ? 0f : serialized;
            sinceEnd = float.IsNaN(idle) || float.IsInfinity(idle) || idle < 0f ? 0f : idle;
        }
        return true;
    }
}
