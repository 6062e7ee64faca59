/*
 * Records the deaths of watched creatures so the hunt logic can claim them later. Watch adds a
 * callback to the creature's m_onDeath. When it fires, Store saves the prefab name, defeat global
 * key, center point, time and last attacker, keyed by instance ID. Callers take a record by ID, by
 * a set of IDs or by prefab, and each take removes it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class HuntDeathWatch
{
    internal struct Record
    {
        internal int Id;
        internal string Prefab;
        internal string DefeatKey;
        internal Vector3 Point;
        internal float At;
        internal ZDOID LastAttacker;
    }
    private static readonly Dictionary<int, Record> deaths = new Dictionary<int, Record>();
    private static readonly HashSet<int> watched = new HashSet<int>();
    private static FieldInfo lastHitField;
    private static bool lastHitFieldRead;
    private const int Capacity = 64;
    private const float KeepSeconds = 600f;
    /// <summary>
    /// The reflection lookup runs only once. A missing field, or any failure, yields ZDOID.None.
    /// </summary>
    private static ZDOID LastAttackerOf(Character creature)
    {
        try
        {
            if (!lastHitFieldRead)
            {
                lastHitFieldRead = true;
                lastHitField = typeof(Character).GetField("m_lastHit",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            return lastHitField?.GetValue(creature) is HitData hit ? hit.m_attacker : ZDOID.None;
        }
        catch (Exception)
        {
                return ZDOID.None;
        }
    }
    internal static void Watch(Character creature)
    {
        if (creature == null || creature.IsDead()) return;
        // Add fails for an ID already watched, so a creature gets only one death callback.
        if (!watched.Add(creature.GetInstanceID())) return;
        // Past 256 watched IDs the whole set is emptied, so those IDs can be added again.
        if (watched.Count > 256) watched.Clear();
        int id = creature.GetInstanceID();
        // The ID is captured now, so Store can still key the record and unwatch it after the
        // creature object is gone.
        creature.m_onDeath = (Action)Delegate.Combine(creature.m_onDeath, new Action(() => Store(creature, id)));
    }
    private static void Store(Character creature, int id)
    {
        try
        {
            if (creature == null) return;
            // At capacity, a forced prune removes records older than 30 s. If every record is
            // newer, the dictionary still grows beyond 64.
            if (deaths.Count >= Capacity) Prune(Time.time, force: true);
            deaths[id] = new Record
            {
                Id = id,
                Prefab = Utils.GetPrefabName(creature.gameObject),
                DefeatKey = creature.m_defeatSetGlobalKey ?? "",
                Point = creature.GetCenterPoint(),
                At = Time.time,
                LastAttacker = LastAttackerOf(creature)
            };
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs even when storing throws, so a dead creature never stays in the watched set.
            watched.Remove(id);
        }
    }
    internal static bool TryTake(int id, out Record record)
    {
        if (deaths.TryGetValue(id, out record))
        {
            deaths.Remove(id);
            return true;
        }
        return false;
    }
    /// <summary>
    /// IDs are collected first and removed afterwards, because the dictionary cannot change while
    /// it is enumerated. The exceptId entry is skipped, and results are appended to the output.
    /// </summary>
    internal static void TakeAmong(HashSet<int> ids, int exceptId, List<Record> output)
    {
        if (deaths.Count == 0 || ids.Count == 0) return;
        List<int> taken = null;
        foreach (var pair in deaths)
        {
            if (pair.Key == exceptId || !ids.Contains(pair.Key)) continue;
            (taken ?? (taken = new List<int>())).Add(pair.Key);
        }
        if (taken is null) return;
        foreach (int id in taken)
        {
            output.Add(deaths[id]);
            deaths.Remove(id);
        }
    }
    /// <summary>
    /// Takes the oldest matching record, compared without regard to case. For example, with records
    /// at 100 s and 140 s, the one at 100 s is taken.
    /// </summary>
    internal static bool TryTakePrefab(string prefab, out Record record)
    {
        record = default(Record);
        int found = 0;
        float best = float.MaxValue;
        bool any = false;
        foreach (var pair in deaths)
        {
            if (!string.Equals(pair.Value.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) continue;
            if (pair.Value.At < best) { best = pair.Value.At; found = pair.Key; any = true; }
        }
        if (!any) return false;
        record = deaths[found];
        deaths.Remove(found);
        return true;
    }
    internal static void Prune(float now, bool force = false)
    {
        List<int> expired = null;
        foreach (var pair in deaths)
        {
            // Worked example at now = 700: a record at 50 expires (650 > 600), and when forced,
            // one at 660 also expires (40 > 30).
            if ((force && now - pair.Value.At > 30f) || now - pair.Value.At > KeepSeconds)
            {
                (expired ?? (expired = new List<int>())).Add(pair.Key);
            }
        }
        if (expired is null) return;
        foreach (int id in expired) deaths.Remove(id);
    }
    internal static void Clear()
    {
        deaths.Clear();
        watched.Clear();
    }
    internal static int Pending => deaths.Count;
}
