/*
 * Keeps expiring bed leases keyed by bed id so only one holder at a time may use a bed. A holder
 * renews by calling TryAcquire again; another holder gets the bed only once the lease has expired.
 * The table holds at most 32 beds and prunes expired leases only when a new bed would not fit.
 */
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

public sealed class BedLeaseTable {
    public const int Capacity = 32;
    public const double DefaultSeconds = 45d;
    readonly System.Collections.Generic.Dictionary<int, (long holder, double expires)> leases = new System.Collections.Generic.Dictionary<int, (long holder, double expires)>();
    public int Count => leases.Count;
    public bool HeldByOther(int bed, long holder, double now) => leases.TryGetValue(bed, out var l) && l.holder != holder && now < l.expires;
    public bool TryAcquire(int bed, long holder, double now, double seconds = DefaultSeconds) {
        // A zero holder, a NaN time or a non-positive length never gets a lease.
        if (holder == 0 || double.IsNaN(now) || double.IsNaN(seconds) || seconds <= 0d) return false;
        if (leases.TryGetValue(bed, out var l) && l.holder != holder && now < l.expires) return false;
        if (!leases.ContainsKey(bed) && leases.Count >= Capacity) {
            Prune(now);
            if (leases.Count >= Capacity) return false;
        }
        // Lease length is capped at one hour.
        leases[bed] = (holder, now + System.Math.Min(seconds, 60d * 60d));
        return true;
    }
    public void Release(int bed, long holder) { if (leases.TryGetValue(bed, out var l) && l.holder == holder) leases.Remove(bed); }
    public void ReleaseAll(long holder) {
        var remove = new System.Collections.Generic.List<int>();
        foreach (var pair in leases) if (pair.Value.holder == holder) remove.Add(pair.Key);
        foreach (var bed in remove) leases.Remove(bed);
    }
    public void Prune(double now) { var remove = new System.Collections.Generic.List<int>(); foreach (var pair in leases) if (now >= pair.Value.expires) remove.Add(pair.Key); foreach (var bed in remove) leases.Remove(bed); }
}
