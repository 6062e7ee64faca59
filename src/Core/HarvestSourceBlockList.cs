using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Identity of one harvest source for repeated-failure blocking.
/// </summary>
public readonly struct HarvestSourceKey : IEquatable<HarvestSourceKey>
{
    /// <summary>The user that reported the source.</summary>
    public readonly long User;

    /// <summary>The network object identifier inside that user's scope.</summary>
    public readonly uint Id;

    /// <summary>Creates an immutable source identity.</summary>
    public HarvestSourceKey(long user, uint id)
    {
        User = user;
        Id = id;
    }

    /// <summary>Zero means no verified handle; it is never meaningful as an exclusion.</summary>
    public bool Valid => User != 0 || Id != 0;

    /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
    public bool Equals(HarvestSourceKey other) => User == other.User && Id == other.Id;

    /// <inheritdoc cref="object.Equals(object?)" />
    public override bool Equals(object? obj) => obj is HarvestSourceKey key && Equals(key);

    /// <inheritdoc cref="object.GetHashCode()" />
    public override int GetHashCode() => unchecked((int)(User * 397L) ^ (int)Id);

    /// <inheritdoc cref="object.ToString()" />
    public override string ToString() => User + ":" + Id;
}

/// <summary>
/// Bounded, non-spatial blocking of harvest sources that keep failing.
/// </summary>
public sealed class HarvestSourceBlockList
{
    /// <summary>How many identities may be held at once.</summary>
    public const int Capacity = 24;

    /// <summary>Base closed duration after one verified failed request.</summary>
    public const float BaseSeconds = 60f;

    /// <summary>Maximum duration after repeated failures of one identity.</summary>
    public const float MaximumSeconds = 300f;

    /// <summary>
    /// Blocks accepted for one binding before the binding counts as exhausted;
    /// also the most strikes counted for one identity.
    /// </summary>
    public const int TotalBudget = 16;

    /// <summary>
    /// Together, these identify the binding. A change to any one of them clears every strike.
    /// </summary>
    private long task;
    private long owner;
    private long command;
    private bool bound;

    /// <summary>Tracks whether the task or authorized owner changed.</summary>
    /// <param name="taskToken">Positive token from HarvestPursuit.</param>
    /// <param name="ownerId">Owning character network identifier.</param>
    /// <param name="commandNonce">The verifier's latest Harvest command nonce.</param>
    /// <returns><c>true</c> when an older binding was cleared.</returns>
    public bool Bind(long taskToken, long ownerId, long commandNonce)
    {
        // The same task, owner and command keep all strikes.
        if (bound && task == taskToken && owner == ownerId && command == commandNonce)
        {
            return false;
        }
        // Read before Clear, which resets bound to false.
        bool cleared = bound;
        Clear();
        task = taskToken;
        owner = ownerId;
        command = commandNonce;
        bound = true;
        return cleared;
    }

    /// <summary>Drops all state for no task, another identity, or native completion/restart.</summary>
    public void Clear()
    {
        entries.Clear();
        TotalBlocks = 0;
        bound = false;
        task = owner = command = 0;
    }

    /// <summary>Pure deterministic `60 * 2^(n - 1)` capped at five minutes.</summary>
    /// <param name="strikes">Number of sustained verified failures for one source.</param>
    /// <returns>60, 120, 240, then 300 seconds.</returns>
    public static float DurationFor(int strikes)
    {
        // Strikes below one are treated as one.
        if (strikes < 1) strikes = 1;
        float duration = BaseSeconds;
        // Doubling stops once the cap is reached. Example: 3 strikes give 240 s; 4 would give 480
        // and are capped at 300.
        for (int i = 1; i < strikes && duration < MaximumSeconds; i++)
        {
            duration *= 2f;
        }
        return Math.Min(duration, MaximumSeconds);
    }

    /// <summary>Adds one strike and returns its exact elapsed-time eligibility window.</summary>
    /// <param name="key">Verified source identity.</param>
    /// <param name="reason">The failure that earned this exclusion.</param>
    /// <param name="now">Monotonic seconds from a tick.</param>
    /// <returns>The applied duration, or zero for invalid input.</returns>
    public float Block(HarvestSourceKey key, HarvestBlockReason reason, float now)
    {
        if (!key.Valid || reason == HarvestBlockReason.None
            || float.IsNaN(now) || float.IsInfinity(now))
        {
            // Invalid input returns zero and adds nothing to TotalBlocks.
            return 0;
        }
        // Purge removes expired entries only when the list is full.
        Purge(now);
        Entry? entry;
        if (!entries.TryGetValue(key, out entry))
        {
            // If the list is still full after the purge, the entry with the earliest end is
            // evicted, even if it is still active.
            if (entries.Count >= Capacity) EvictEarliest();
            entry = new Entry();
            entries.Add(key, entry);
        }
        // Strikes are capped at TotalBudget. The duration already reaches its cap at 4 strikes.
        entry.Strikes = Math.Min(entry.Strikes + 1, TotalBudget);
        // The reason is overwritten by the latest failure.
        entry.Reason = reason;
        float duration = DurationFor(entry.Strikes);
        // The end time is set afresh from now, not added to the remaining time.
        entry.Until = now + duration;
        // Saturates rather than overflowing.
        if (TotalBlocks < int.MaxValue) TotalBlocks++;
        return duration;
    }

    /// <summary>Exact elapsed-time eligibility query; the expiring tick is already usable.</summary>
    public bool IsBlocked(HarvestSourceKey key, float now)
        => entries.TryGetValue(key, out var entry) && now < entry.Until;

    /// <summary>Why a still-blocked identity was excluded, or <c>None</c>. For attribution only.</summary>
    public bool TryGetReason(HarvestSourceKey key, float now, out HarvestBlockReason reason)
    {
        reason = HarvestBlockReason.None;
        // The end time itself already counts as expired, the same boundary as IsBlocked.
        if (!entries.TryGetValue(key, out var entry) || now >= entry.Until)
        {
            return false;
        }
        reason = entry.Reason;
        return true;
    }

    /// <summary>Number of unexpired exclusions.</summary>
    public int ActiveCount(float now)
    {
        int active = 0;
        // Expired entries stay in the dictionary but are not counted here.
        foreach (var value in entries.Values)
        {
            if (now < value.Until) active++;
        }
        return active;
    }

    /// <summary>Unexpired exclusions of one reason, for the quiet summary line.</summary>
    public int ActiveCount(float now, HarvestBlockReason reason)
    {
        int active = 0;
        foreach (var value in entries.Values)
        {
            if (now < value.Until && value.Reason == reason) active++;
        }
        return active;
    }

    /// <summary>Strikes ever accepted for the current binding.</summary>
    public int TotalBlocks { get; private set; }

    /// <summary>True once the binding has accepted <see cref="TotalBudget"/> blocks.</summary>
    public bool BudgetExhausted => TotalBlocks >= TotalBudget;

    /// <summary>
    /// Earliest remaining wait among currently blocked identities.
    /// False means no identity is still blocked.
    /// </summary>
    public bool TryEarliestExpiry(float now, out float seconds)
    {
        seconds = 0f;
        bool any = false;
        float earliest = float.PositiveInfinity;
        foreach (var value in entries.Values)
        {
            // Only still-active entries are considered, and a strictly earlier end replaces the
            // current one.
            if (now >= value.Until || value.Until >= earliest) continue;
            earliest = value.Until;
            any = true;
        }
        if (any) seconds = earliest - now;
        return any;
    }

    private void Purge(float now)
    {
        List<HarvestSourceKey>? stale = null;
        foreach (var item in entries)
        {
            // Expired entries are dropped only when the list is at capacity. Until then their
            // strikes are remembered, so a source that fails again resumes its longer duration.
            if (now >= item.Value.Until && entries.Count >= Capacity)
            {
                (stale ?? (stale = new List<HarvestSourceKey>())).Add(item.Key);
            }
        }
        if (stale != null)
        {
            foreach (var key in stale) entries.Remove(key);
        }
    }

    private void EvictEarliest()
    {
        bool any = false;
        HarvestSourceKey oldest = default;
        float until = float.PositiveInfinity;
        foreach (var item in entries)
        {
            // Among equal end times, the first one met is evicted.
            if (item.Value.Until >= until) continue;
            until = item.Value.Until;
            oldest = item.Key;
            any = true;
        }
        if (any) entries.Remove(oldest);
    }

    /// <summary>
    /// Human line for the periodic diagnostic: active exclusions counted per
    /// reason; the last two reasons appear only when present.
    /// </summary>
    public string Describe(float now)
    {
        int noPath = ActiveCount(now, HarvestBlockReason.NoPath);
        int stalled = ActiveCount(now, HarvestBlockReason.ApproachStalled);
        int denied = ActiveCount(now, HarvestBlockReason.SwingDenied);
        int unusable = ActiveCount(now, HarvestBlockReason.Unusable);
        int futile = ActiveCount(now, HarvestBlockReason.Futile);
        // The first three counts always appear, even at zero.
        return "нет пути " + noPath + ", нет продвижения " + stalled
            + ", удар не разрешён " + denied
            + (unusable > 0 ? ", цель не подтверждается " + unusable : "")
            + (futile > 0 ? ", удары не снижают HP " + futile : "");
    }

    /// <summary>
    /// Entry is a class, so changes made through TryGetValue are stored without writing the entry
    /// back.
    /// </summary>
    private sealed class Entry
    {
        public HarvestBlockReason Reason;
        public int Strikes;
        public float Until;
    }

    private readonly Dictionary<HarvestSourceKey, Entry> entries = new Dictionary<HarvestSourceKey, Entry>(Capacity);
}
