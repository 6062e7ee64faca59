/*
 * Tracks, per target id, whether a walkable path to a forage target has been proven. firstFailure
 * holds when failures began and verdict holds settled results. A full path clears any pending
 * timer and records Reachable. Failures stay Pending until PathPendingSeconds have passed since
 * the first one and then settle as Blocked. A Blocked verdict sticks until Forget, Clear, a
 * capacity wipe or a later full path.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;

public sealed class ForagingReachabilityTracker
{
    public const int Capacity=48;
    readonly Dictionary<int,float> firstFailure=new Dictionary<int,float>();
    readonly Dictionary<int,bool> verdict=new Dictionary<int,bool>();
    public ForageReach Observe(int id,bool fullPath,float now)
    {
        if(fullPath)
        {
            firstFailure.Remove(id);Remember(id,true);return ForageReach.Reachable;
        }
        bool known;
        // Checked after the full-path case, so a later successful path still overrides an earlier
        // Blocked verdict.
        if(verdict.TryGetValue(id,out known) && !known) return ForageReach.Blocked;
        float first;
        if(!firstFailure.TryGetValue(id,out first))
        {
            Bound();firstFailure[id]=now;return ForageReach.Pending;
        }
        // With a first failure at 10 s, a failure at 17.9 s stays Pending and one at 18 s settles
        // Blocked.
        if(now-first>=ForagingTargetPerception.PathPendingSeconds)
        {
            firstFailure.Remove(id);Remember(id,false);return ForageReach.Blocked;
        }
        return ForageReach.Pending;
    }
    public bool TryGetKnown(int id,out ForageReach reach)
    {
        reach=ForageReach.Pending;
        bool certain;
        if(!verdict.TryGetValue(id,out certain)) return false;
        reach=certain?ForageReach.Reachable:ForageReach.Blocked;return true;
    }
    public void Forget(int id){firstFailure.Remove(id);verdict.Remove(id);}
    public void Clear(){firstFailure.Clear();verdict.Clear();}
    /// <summary>
    /// Bound may wipe both maps just before this verdict is written, so the verdict just written
    /// can be the only entry left.
    /// </summary>
    void Remember(int id,bool ok){Bound();verdict[id]=ok;}
    void Bound()
    {
        // Not an eviction: once the two maps hold 48 entries together, both are emptied, so all
        // pending timers restart and all verdicts are lost.
        if(firstFailure.Count+verdict.Count>=Capacity){firstFailure.Clear();verdict.Clear();}
    }
}
