/*
 * Keeps a bounded memory for one companion in one world, holding facts, per-player relationships
 * and a window of replay ids. Record checks the world, repeated ids and the persistent-rule limit,
 * makes room under the per-category and total caps, then appends the fact and raises Revision.
 * AdmitGameEvent turns a verified game event into a fact, sorts repeats into already recorded or
 * rejected, and raises the player's trust for some kinds of event. Restore loads saved lists after
 * checking the same limits, and Relevant reads facts back by category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion.Core;
public sealed class CompanionMemoryJournal
{
    public const int MaximumFacts = 256;
    public const int MaximumPersistentRules = 32;
    public const int MaximumRelationships = 32;
    public const int MaximumReplayIds = 512;
    public const int MaximumOperationIdCharacters = 64;
    public long WorldUid { get; }
    public string NpcId { get; }
    public CompanionPersonality Personality { get; }
    public long Revision { get; private set; }
    public IReadOnlyList<MemoryFact> Facts => facts.AsReadOnly();
    public IReadOnlyList<MemoryRelationship> Relationships => relationships.AsReadOnly();
    /// <summary>
    /// Holds the ids of admitted facts in admission order. The ids stay after their facts are
    /// evicted, so a repeated operation id is still refused, and they are trimmed from the front
    /// past MaximumReplayIds.
    /// </summary>
    internal IReadOnlyList<string> ReplayIds => replayIds;
    private readonly List<MemoryFact> facts = new();
    private readonly List<MemoryRelationship> relationships = new();
    private readonly List<string> replayIds = new();
    public CompanionMemoryJournal(long worldUid, string npcId, CompanionPersonality? personality = null)
    {
        // The NPC id must pass the same text check as an operation id, up to 64 characters. A zero
        // world UID is refused because every fact is matched against it.
        MemoryFact.ValidateText(npcId, MaximumOperationIdCharacters, false);
        if (worldUid == 0) throw new ArgumentException("Memory needs a world UID");
        WorldUid = worldUid;
        NpcId = npcId;
        Personality = personality ?? CompanionPersonality.ForIdentity(worldUid, npcId);
    }
    public bool Record(MemoryFact fact)
    {
        if (fact is null || fact.WorldUid != WorldUid)
            throw new ArgumentException("Memory belongs to another world");
        // Checking replayIds catches an id whose fact was already evicted, so a replayed operation
        // is not admitted twice.
        if (replayIds.Contains(fact.Id) || facts.Any(f => f.Id == fact.Id))
            return false;
        if (fact.IsPersistentRule)
        {
            if (facts.Count(f => f.IsPersistentRule) >= MaximumPersistentRules)
                return false;
        }
        if (Revision == long.MaxValue) throw new InvalidOperationException("Memory revision exhausted");
        // The per-category cap is 24 for state, accepted-task and route-failure facts, 80 for
        // visited places and 64 otherwise. Reaching it drops the first, oldest fact of that
        // category, so the 25th route failure pushes out the earliest one.
        var sameCap = fact.Category == MemoryCategory.StateObserved ? 24 : fact.Category == MemoryCategory.TaskAccepted ? 24 : fact.Category == MemoryCategory.PlaceVisited ? 80 : fact.Category == MemoryCategory.RouteFailure ? 24 : 64;
        if (!fact.IsPersistentRule && facts.Count(f => f.Category == fact.Category) >= sameCap)
        {
            var index = facts.FindIndex(f => f.Category == fact.Category);
            facts.RemoveAt(index);
        }
        // When all 256 slots are taken, eviction prefers the oldest state observation, then the
        // oldest accepted task, then the oldest fact that is not a persistent rule. With none of
        // these, the fact is refused.
        if (facts.Count >= MaximumFacts)
        {
            var eviction = facts.FindIndex(f => f.Category == MemoryCategory.StateObserved);
            if (eviction < 0) eviction = facts.FindIndex(f => f.Category == MemoryCategory.TaskAccepted);
            if (eviction < 0) eviction = facts.FindIndex(f => !f.IsPersistentRule);
            if (eviction < 0) return false;
            facts.RemoveAt(eviction);
        }
        facts.Add(fact);
        replayIds.Add(fact.Id);
        // Replay ids form a window of the newest 512 admissions.
        if (replayIds.Count > MaximumReplayIds) replayIds.RemoveAt(0);
        // Revision rises exactly once for each admitted fact.
        Revision++;
        return true;
    }
    public bool RecordGameEvent(string operationId, MemoryGameEvent kind, long playerId, string verifiedDescription, long utcTicks)
        => AdmitGameEvent(operationId, kind, playerId, verifiedDescription, utcTicks) == MemoryEventAdmission.Added;

    public MemoryEventAdmission AdmitGameEvent(string operationId, MemoryGameEvent kind, long playerId, string verifiedDescription, long utcTicks)
    {
        if (!Enum.IsDefined(typeof(MemoryGameEvent), kind) || playerId == 0)
            throw new ArgumentException("Invalid verified event");
        var category = kind switch
        {
            MemoryGameEvent.RouteBlocked => MemoryCategory.RouteFailure,
            MemoryGameEvent.WorkCompleted => MemoryCategory.WorkConfirmed,
            MemoryGameEvent.CommandAccepted => MemoryCategory.TaskAccepted,
            _ => MemoryCategory.PlaceVisited
        };
        // The player id serves as the related object label of a verified event.
        var fact = new MemoryFact(operationId, WorldUid, category, MemorySource.VerifiedGameResult, verifiedDescription, utcTicks, 0L, 1f, playerId.ToString(CultureInfo.InvariantCulture), false, 0f, 0f);
        // A fact still held under the same id is compared field by field. Identical content
        // reports AlreadyRecorded, while different content under a reused id is Rejected.
        var existing = facts.FirstOrDefault(f => f.Id == operationId);
        if (existing is not null)
        {
            if (existing.Category != category || existing.Source != MemorySource.VerifiedGameResult || existing.RelatedObject != fact.RelatedObject || existing.Value != verifiedDescription)
                return MemoryEventAdmission.Rejected;
            return MemoryEventAdmission.AlreadyRecorded;
        }
        // An id seen before whose fact has since been evicted still counts as already recorded.
        if (replayIds.Contains(operationId)) return MemoryEventAdmission.AlreadyRecorded;
        if (!Record(fact)) return MemoryEventAdmission.Rejected;
        if (kind is MemoryGameEvent.CommandAccepted or MemoryGameEvent.AllyProtected)
        {
            var relationship = relationships.FirstOrDefault(r => r.PlayerId == playerId);
            if (relationship is null)
            {
                // Once 32 players are tracked, the earliest-added one is dropped. A new player
                // starts at trust 0.5.
                if (relationships.Count >= MaximumRelationships) relationships.RemoveAt(0);
                relationship = new MemoryRelationship(playerId, 0.5f, 0, utcTicks);
                relationships.Add(relationship);
            }
            // Trust grows by 0.015 for each accepted command and 0.025 for each ally protection,
            // capped at 0.85. Starting from 0.5, the 14th protection reaches the cap (0.5 + 14 ×
            // 0.025).
            relationship.Trust = Math.Min(0.85f, relationship.Trust + (kind == MemoryGameEvent.CommandAccepted ? 0.015f : 0.025f));
            relationship.VerifiedInteractions = Math.Min(1000000, relationship.VerifiedInteractions + 1);
            // Max keeps an older event that arrives out of order from moving the timestamp back.
            relationship.LastEventUtcTicks = Math.Max(relationship.LastEventUtcTicks, utcTicks);
        }
        return MemoryEventAdmission.Added;
    }
    /// <summary>
    /// Facts current at utcTicks come first, then the newest observations. The count is clamped to
    /// 0..16, so a maximum of 50 returns at most 16.
    /// </summary>
    public IEnumerable<MemoryFact> Relevant(MemoryCategory category, long utcTicks, int maximum = 8)
        => facts.Where(f => f.Category == category).OrderByDescending(f => f.IsCurrent(utcTicks)).ThenByDescending(f => f.ObservedUtcTicks).Take(Math.Max(0, Math.Min(16, maximum)));
    internal void Restore(long revision, IList<MemoryFact> loadedFacts, IList<MemoryRelationship> loadedRelationships, IList<string> loadedReplayIds)
    {
        // Revision must be at least each list's count, since every admission adds one replay id
        // and at most one fact while raising Revision by one. The lists are appended rather than
        // replaced, so these limits hold only for a journal that is still empty.
        if (revision < 0 || loadedFacts.Count > MaximumFacts || loadedFacts.Count(f => f.IsPersistentRule) > MaximumPersistentRules || loadedRelationships.Count > MaximumRelationships || loadedReplayIds.Count > MaximumReplayIds || loadedFacts.Any(f => f.WorldUid != WorldUid) || loadedFacts.Select(f => f.Id).Distinct().Count() != loadedFacts.Count || loadedRelationships.Select(r => r.PlayerId).Distinct().Count() != loadedRelationships.Count || loadedReplayIds.Distinct().Count() != loadedReplayIds.Count || revision < loadedReplayIds.Count || revision < loadedFacts.Count)
            throw new ArgumentException("Invalid restored memory journal");
        facts.AddRange(loadedFacts);
        relationships.AddRange(loadedRelationships);
        replayIds.AddRange(loadedReplayIds);
        Revision = revision;
    }
}
