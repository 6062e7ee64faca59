/*
 * Checks a transfer of items between two inventories without touching any game state. ItemPolicy
 * validates the amount and refuses quest items and whole equipped stacks. WeightFits checks the
 * weight limit, and UnitsConserved verifies the counts afterwards. A room model then decides
 * whether the items fit. Capacity counts free slots times maxStack plus the headroom of mergeable
 * partial stacks. Plan tops up those stacks in list order and then opens new stacks, and IsExact
 * re-checks that plan.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Чистые проверки обмена предметом между рюкзаками.</summary>
public static class InventoryGiveRules
{
    // Предел веса, который несёт компаньон.
    public const float NpcCarryLimit = 300f;

    /// <summary>
    /// The amount must lie in 1..stack, so amount 5 of a stack of 3 fails, as does any amount from
    /// an empty stack.
    /// </summary>
    public static bool AmountValid(int amount, int stack)
        => stack >= 1 && amount >= 1 && amount <= stack;

    /// <summary>
    /// Checks run in a fixed order: an invalid amount is reported before the quest flag, and the
    /// quest flag before the equipped check.
    /// </summary>
    public static GiveReason ItemPolicy(bool questItem, bool equipped, int amount, int stack)
    {
        if (!AmountValid(amount, stack)) return GiveReason.AmountInvalid;
        if (questItem) return GiveReason.QuestItem;
        // An equipped item may hand over part of its stack but not all of it; amount 2 of 5
        // passes, 5 of 5 is refused.
        if (equipped && amount == stack) return GiveReason.EquippedWholeStack;
        return GiveReason.None;
    }

    /// <summary>
    /// Any NaN, infinite or negative weight, or a limit of zero or less, is refused. Reaching the
    /// limit exactly fits, so 290 + 10 against 300 is true.
    /// </summary>
    public static bool WeightFits(float currentTotal, float incoming, float limit)
    {
        if (float.IsNaN(currentTotal) || float.IsInfinity(currentTotal) || currentTotal < 0f) return false;
        if (float.IsNaN(incoming) || float.IsInfinity(incoming) || incoming < 0f) return false;
        if (float.IsNaN(limit) || float.IsInfinity(limit) || limit <= 0f) return false;
        return currentTotal + incoming <= limit;
    }

    /// <summary>
    /// Both sides must change by exactly amount. For example, giver 10→7 and receiver 0→3 with
    /// amount 3 is true, while a giver going below zero is false.
    /// </summary>
    public static bool UnitsConserved(long giverBefore, long receiverBefore,
        long giverAfter, long receiverAfter, int amount)
        => amount >= 1
           && giverBefore - amount == giverAfter
           && receiverBefore + amount == receiverAfter
           && giverAfter >= 0;

    /// <summary>
    /// The key comes from the lower-cased enum name, so QuestItem gives "give.reason.questitem".
    /// </summary>
    public static string Key(GiveReason reason) => "give.reason." + reason.ToString().ToLowerInvariant();
}

public readonly struct RoomStack
{
    public readonly int Stack;
    public readonly int MaxStack;
    public readonly RoomStackKind Kind;

    public RoomStack(int stack, int maxStack, RoomStackKind kind)
    { Stack = stack; MaxStack = maxStack; Kind = kind; }
}

public sealed class RoomPlan
{
    public readonly int[] Fill;
    public readonly int[] NewStacks;
    public RoomPlan(int[] fill, int[] newStacks) { Fill = fill; NewStacks = newStacks; }

    /// <summary>
    /// Total units the plan adds, counting top-ups and new stacks together.
    /// </summary>
    public long Units
    {
        get
        {
            long total = 0;
            foreach (var value in Fill) total += value;
            foreach (var value in NewStacks) total += value;
            return total;
        }
    }
}

/// <summary>Модель вместимости рюкзака. Новые единицы получают только
/// объединяемые неполные стеки и свободные ячейки.</summary>
public static class InventoryRoomRules
{
    public const int MaxSlots = 256;
    public const int MaxStackLimit = 65535;

    /// <summary>
    /// Returns -1 for any invalid input, including a per-stack value out of range. For example, 4
    /// slots, maxStack 50, and stacks [mergeable 30/50, other 10/50] give (4−2)·50 + 20 = 120.
    /// Non-mergeable stacks occupy a slot but add no room.
    /// </summary>
    public static long Capacity(int slots, int maxStack, IReadOnlyList<RoomStack>? stacks)
    {
        if (stacks == null || slots < 1 || slots > MaxSlots || stacks.Count > slots
            || maxStack < 1 || maxStack > MaxStackLimit)
        {
            return -1;
        }

        var capacity = (long)(slots - stacks.Count) * maxStack;
        for (var i = 0; i < stacks.Count; i++)
        {
            var item = stacks[i];
            if (item.MaxStack < 1 || item.MaxStack > MaxStackLimit || item.Stack < 1 || item.Stack > item.MaxStack)
                return -1;
            if (item.Kind == RoomStackKind.Mergeable)
                capacity += item.MaxStack - item.Stack;
        }
        return capacity;
    }

    public static bool Fits(int slots, int maxStack, IReadOnlyList<RoomStack>? stacks, int amount)
        => amount >= 1 && Capacity(slots, maxStack, stacks) >= amount;

    public static RoomPlan? Plan(int slots, int maxStack, IReadOnlyList<RoomStack> stacks, int amount)
    {
        // Fits also rejects a null list through Capacity's -1, so stacks is non-null past this
        // line.
        if (!Fits(slots, maxStack, stacks, amount)) return null;

        var fill = new int[stacks.Count];
        var remaining = amount;
        // Partial mergeable stacks are topped up in list order before any new stack is opened.
        // With the stacks above and amount 70, the first stack gets 20, leaving 50.
        for (var i = 0; i < stacks.Count && remaining > 0; i++)
        {
            var item = stacks[i];
            if (item.Kind != RoomStackKind.Mergeable || item.Stack >= item.MaxStack) continue;
            var added = Math.Min(item.MaxStack - item.Stack, remaining);
            fill[i] = added;
            remaining -= added;
        }

        var extra = new List<int>();
        // Leftover units go into new stacks of at most maxStack each, so 120 leftover with
        // maxStack 50 gives [50, 50, 20].
        while (remaining > 0)
        {
            var value = Math.Min(maxStack, remaining);
            extra.Add(value);
            remaining -= value;
        }

        var result = new RoomPlan(fill, extra.ToArray());
        // The finished plan is validated again, and any mismatch returns null instead of a plan.
        return IsExact(slots, maxStack, stacks, amount, result) ? result : null;
    }

    public static bool IsExact(int slots, int maxStack, IReadOnlyList<RoomStack>? stacks, int amount, RoomPlan? plan)
    {
        // Capacity is used here only to validate the inputs; a plan of the wrong length for the
        // stack list is rejected outright.
        if (plan == null || stacks == null || amount < 1 || Capacity(slots, maxStack, stacks) < 0
            || plan.Fill == null || plan.NewStacks == null || plan.Fill.Length != stacks.Count)
        {
            return false;
        }

        long added = 0;
        for (var i = 0; i < stacks.Count; i++)
        {
            var value = plan.Fill[i];
            if (value < 0) return false;
            if (value == 0) continue;
            var item = stacks[i];
            // A top-up may only go into a mergeable stack and must not push it past its own
            // MaxStack; the sum is widened to long before comparing.
            if (item.Kind != RoomStackKind.Mergeable || (long)item.Stack + value > item.MaxStack) return false;
            added += value;
        }

        // New stacks cannot outnumber the empty slots, and each must hold 1..maxStack units.
        if (plan.NewStacks.Length > slots - stacks.Count) return false;
        foreach (var value in plan.NewStacks)
        {
            if (value < 1 || value > maxStack) return false;
            added += value;
        }
        // The plan is exact only if top-ups and new stacks add up to amount, with nothing lost or
        // extra.
        return added == amount;
    }
}
