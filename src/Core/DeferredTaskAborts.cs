/*
 * Holds task cancellations by task id until an economy state has no pending journal. It then
 * cancels each one through EconomyRules.CancelChainTask and empties itself.
 */
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>Chain aborts that wait until no journal is pending. Bounded, insertion-ordered, and idempotent.</summary>
public sealed class DeferredTaskAborts
{
    private readonly List<KeyValuePair<string, string>> waiting = new List<KeyValuePair<string, string>>();
    public int Count { get { return waiting.Count; } }
    public void Remember(string taskId, string reason)
    {
        if (string.IsNullOrEmpty(taskId)) return;
        int existing = waiting.FindIndex(delegate (KeyValuePair<string, string> w) { return w.Key == taskId; });
        // If the id is remembered again, its reason is replaced but it keeps its original place in
        // the order.
        if (existing >= 0) { waiting[existing] = new KeyValuePair<string, string>(taskId, reason ?? ""); return; }
        while (waiting.Count >= EconomyState.MaximumTasks) waiting.RemoveAt(0);
        waiting.Add(new KeyValuePair<string, string>(taskId, reason ?? ""));
    }
    public int Apply(EconomyState state)
    {
        if (waiting.Count == 0 || state == null || state.Pending != null) return 0;
        int applied = 0;
        foreach (var entry in waiting)
            if (EconomyRules.CancelChainTask(state, entry.Key, entry.Value)) applied++;
        // The list is cleared even for cancels that returned false, so ids of missing or finished
        // tasks are not retried.
        waiting.Clear();
        return applied;
    }
}
