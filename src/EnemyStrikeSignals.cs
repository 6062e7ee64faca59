/*
 * Two Harmony hooks on game methods, each applied by its own Install call. EnemyStrikeSignals adds
 * a postfix to Humanoid.OnAttackTrigger that stores the instance id and Time.time of each
 * non-companion trigger in a shared 16-slot ring, and TryLatest searches that ring for one id.
 * NativeStaminaPricing adds a prefix to Attack.GetAttackStamina so that, when a CompanionHumanoid
 * attacks, the result comes from TryAttackRaw; for any other attacker the game's own method runs.
 * TryBuildRaw prices a hammer's build action with the same slot-modifier, status-effect and skill
 * steps.
 */
namespace Altarex.Valheim.LivingCompanion;

using System;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

/// <summary>A ring of real hostile OnAttackTrigger instants, without changing any attack outcome.</summary>
internal static class EnemyStrikeSignals
{
    /// <summary>
    /// Once the ring is full, each new trigger overwrites the oldest slot, so only the 16 most
    /// recent triggers from all humanoids together can be found.
    /// </summary>
    private const int Capacity = 16;
    private static readonly int[] Ids = new int[Capacity];
    private static readonly float[] Times = new float[Capacity];
    /// <summary>
    /// head is the next slot to write, and filled counts the valid slots up to Capacity.
    /// </summary>
    private static int head;
    private static int filled;

    internal static bool Installed { get; private set; }
    internal static string Status { get; private set; } = "не установлен";

    internal static void Install(Harmony harmony)
    {
        var method = typeof(Humanoid).GetMethod(nameof(Humanoid.OnAttackTrigger),
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.DeclaredOnly);
        // Unless a public, parameterless, void instance method is declared on Humanoid, nothing is
        // patched, Installed stays false and Status explains why.
        if (method == null || method.ReturnType != typeof(void) || method.GetParameters().Length != 0)
        {
            Installed = false;
            Status = "сигнатура Humanoid.OnAttackTrigger изменилась: точное время удара недоступно, парирование отключено";
            return;
        }
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(EnemyStrikeSignals), nameof(Postfix)));
        Installed = true;
        Status = "наблюдение настоящего триггера атаки противника установлено";
    }

    private static void Postfix(Humanoid __instance)
    {
        // Companion bodies are skipped, so their own attacks never enter the ring.
        if (__instance == null || __instance is CompanionHumanoid)
            return;
        Ids[head] = __instance.GetInstanceID();
        Times[head] = Time.time;
        // With Capacity 16, head 15 wraps to 0, so the next write replaces slot 0.
        head = (head + 1) % Capacity;
        if (filled < Capacity) filled++;
    }

    internal static bool TryLatest(int id, out float time)
    {
        time = 0f;
        bool found = false;
        // Writes start at slot 0, so the first filled slots are exactly the valid ones. After a
        // wrap, array order is no longer time order, so the loop compares times instead of taking
        // the last match.
        for (int i = 0; i < filled; i++)
        {
            if (Ids[i] != id) continue;
            if (!found || Times[i] > time) { time = Times[i]; found = true; }
        }
        return found;
    }

    internal static void Clear()
    {
        // Only the counters are reset. Old entries stay in the arrays but are unreachable while
        // filled is 0.
        head = filled = 0;
    }
}

internal static class NativeStaminaPricing
{
    internal static float EncumberedDrain { get; private set; } = float.NaN;

    internal static bool ConfigureNativeTemplate(Player donor)
    {
        // A NaN, infinite or negative drain is rejected, and EncumberedDrain stays NaN until a
        // valid donor is given.
        if (donor == null || !StaminaQuoteRules.Finite(donor.m_encumberedStaminaDrain) ||
            donor.m_encumberedStaminaDrain < 0f)
            return false;
        EncumberedDrain = donor.m_encumberedStaminaDrain;
        return true;
    }

    internal static void Install(Harmony harmony)
    {
        var method = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.GetAttackStamina), Type.EmptyTypes);
        var character = AccessTools.Field(typeof(Attack), "m_character");
        var weapon = AccessTools.Field(typeof(Attack), "m_weapon");
        // The private fields are checked because Harmony passes them into OwnAttackRaw by their
        // triple-underscore parameter names.
        if (method == null || method.IsStatic || method.ReturnType != typeof(float) ||
            character?.FieldType != typeof(Humanoid) || weapon?.FieldType != typeof(ItemDrop.ItemData))
            throw new InvalidOperationException("Native stamina quote Attack ABI changed.");
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(NativeStaminaPricing), nameof(OwnAttackRaw)));
    }

    private static bool OwnAttackRaw(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon,
        ref float __result)
    {
        // Returning true lets the original method run for every non-companion attacker.
        if (___m_character is not CompanionHumanoid body)
            return true;
        // When pricing fails, the companion gets positive infinity instead of a finite cost.
        // Returning false skips the original method.
        __result = TryAttackRaw(body, __instance, ___m_weapon, out var raw) ? raw.Value : float.PositiveInfinity;
        return false;
    }

    internal static bool TryAttackRaw(CompanionHumanoid body, Attack? action, ItemDrop.ItemData? weapon,
        out RawStaminaCost raw)
    {
        raw = default;
        if (body == null || action == null || weapon?.m_shared == null || !body.SkillStateReady ||
            !body.StaminaPricingReady || !StaminaQuoteRules.Finite(action.m_attackStamina) || action.m_attackStamina < 0f)
            return false;
        // A zero base cost returns early, before any skill or equipment lookups.
        if (action.m_attackStamina == 0f)
            return StaminaQuoteRules.TryRaw(0f, out raw);
        float skill = body.GetSkillFactor(weapon.m_shared.m_skillType);
        float slot = action.m_isHomeItem ? body.GetEquipmentHomeItemModifier() : body.GetEquipmentAttackStaminaModifier();
        if (!StaminaQuoteRules.Finite(skill) || skill < 0f || skill > 1f || !StaminaQuoteRules.Finite(slot) ||
            !StaminaQuoteRules.Finite(action.m_staminaReturnPerMissingHP))
            return false;
        // Example: a base cost of 10 with a slot modifier of -0.2 gives 10 × 0.8 = 8 before status
        // effects.
        float nativeBeforeEffects = action.m_attackStamina * (1f + slot);
        if (!StaminaQuoteRules.Finite(nativeBeforeEffects))
            return false;
        // The same variable is passed as the base value and as the ref result, so status effects
        // adjust it in place.
        body.GetSEMan().ModifyAttackStaminaUsage(nativeBeforeEffects, ref nativeBeforeEffects, true);
        float missingHealth = 0f;
        // Missing health is read only when stamina is returned per missing HP; otherwise it stays
        // 0.
        if (action.m_staminaReturnPerMissingHP > 0f)
        {
            float health = body.GetHealth();
            float maxHealth = body.GetMaxHealth();
            if (!StaminaQuoteRules.Finite(health) || !StaminaQuoteRules.Finite(maxHealth) || health < 0f || maxHealth <= 0f)
                return false;
            missingHealth = maxHealth - health;
        }
        // Readiness is checked again after the status-effect and health reads, so a quote is
        // returned only if the body is still ready at the end.
        return body.SkillStateReady && StaminaQuoteRules.TryAttackAfterStatus(nativeBeforeEffects, skill, missingHealth,
            action.m_staminaReturnPerMissingHP, out raw);
    }

    internal static bool TryBuildRaw(CompanionHumanoid body, ItemDrop.ItemData? hammer, out RawStaminaCost raw)
    {
        raw = default;
        var attack = hammer?.m_shared?.m_attack;
        var pieces = hammer?.m_shared?.m_buildPieces;
        if (body == null || !body.SkillStateReady || !body.StaminaPricingReady || attack == null || pieces == null ||
            !StaminaQuoteRules.Finite(attack.m_attackStamina) || attack.m_attackStamina < 0f)
            return false;
        // Building always uses the home-item modifier, while attacks choose between modifiers by
        // m_isHomeItem.
        float slot = body.GetEquipmentHomeItemModifier();
        if (!StaminaQuoteRules.Finite(slot))
            return false;
        float nativeBeforeEffects = attack.m_attackStamina * (1f + slot);
        if (!StaminaQuoteRules.Finite(nativeBeforeEffects))
            return false;
        body.GetSEMan().ModifyHomeItemStaminaUsage(nativeBeforeEffects, ref nativeBeforeEffects, true);
        // Pieces with no skill get a factor of 0 and skip the range check.
        bool hasSkill = pieces.m_skill != Skills.SkillType.None;
        float skill = hasSkill ? body.GetSkillFactor(pieces.m_skill) : 0f;
        if (hasSkill && (!StaminaQuoteRules.Finite(skill) || skill < 0f || skill > 1f))
            return false;
        return body.SkillStateReady &&
            StaminaQuoteRules.TryBuildAfterStatus(nativeBeforeEffects, hasSkill, skill, out raw);
    }
}
