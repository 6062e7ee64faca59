using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Engine-free acknowledgement decisions for durable selected gather/pull tasks.</summary>
public static class SelectedGatherStartRules
{
    /// <summary>The attached filter, saved token, requested command, follow state and
    /// untouched progress must all agree before a refused start is acknowledged.</summary>
    public static bool MatchesFollowAcknowledgement(TargetGatherFilter actual, long task, string prefab, int amount,
        float radius, long savedTask, long requestedTask, int confirmed, int remaining,
        bool follows, bool actualFollowMode, bool pickup, bool forage) =>
        actual != null && actual.Valid && task > 0 && actual.Task == task
        && savedTask == task && requestedTask == task && actual.Prefab == prefab && actual.Limit == amount
        && BitConverter.SingleToInt32Bits(actual.Radius) == BitConverter.SingleToInt32Bits(radius)
        && confirmed == 0 && remaining == amount && follows && actualFollowMode && !pickup && forage;
}
