using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Personal gates over phase grants, keyed by phase kind + subject.
    /// Session only; a gap longer than <see cref="HoldWindowSeconds"/> (or a
    /// clock running backwards) resets a gate's memory, and at most
    /// <see cref="MaximumGates"/> gates are kept (least recently used goes).
    /// </summary>
    public sealed class CampaignReadinessRules : ICampaignReadinessRules
    {
        public const double HoldWindowSeconds = 90.0;
        public const int MaximumGates = 24;

        /// <summary>
        /// One gate per kind|subject key. LastAt starts at negative infinity, so a new entry always
        /// sees a gap over the hold window. Touch is the recency stamp used for eviction.
        /// </summary>
        private sealed class GateEntry
        {
            internal readonly ReadinessGate Gate = new ReadinessGate();
            internal double LastAt = double.NegativeInfinity;
            internal long Touch;
        }

        private readonly IReadinessKnowledge knowledge;
        private readonly Func<CampaignContext, ReadinessFacts> richFacts;
        private readonly Dictionary<string, GateEntry> gates = new Dictionary<string, GateEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Goes up on every lookup and Reset never rewinds it, so a later touch always compares
        /// higher than an earlier one.
        /// </summary>
        private long touch;

        public CampaignReadinessRules(IReadinessKnowledge knowledge, Func<CampaignContext, ReadinessFacts> richFacts = null)
        {
            this.knowledge = knowledge;
            this.richFacts = richFacts;
        }

        /// <summary>
        /// Live composition: readiness knowledge over the campaign knowledge
        /// and an optional boss catalogue.
        /// </summary>
        public static CampaignReadinessRules For(
            ICampaignKnowledge knowledge,
            Func<CampaignContext, ReadinessFacts> richFacts = null,
            IReadinessBossKnowledge bosses = null)
        {
            return new CampaignReadinessRules(knowledge == null ? null : new CampaignKnowledgeReadiness(knowledge, bosses), richFacts);
        }

        public ReadinessVerdict LastVerdict { get; private set; }

        /// <summary>Kinds that are held for the player (the rest stay open).</summary>
        public static bool IsGated(CampaignPhaseKind kind)
        {
            return kind == CampaignPhaseKind.SummonBoss || kind == CampaignPhaseKind.FightBoss
                || kind == CampaignPhaseKind.DungeonExpedition || kind == CampaignPhaseKind.HuntCreature
                || kind == CampaignPhaseKind.DefeatCreature || kind == CampaignPhaseKind.FindLocation
                || kind == CampaignPhaseKind.Explore || kind == CampaignPhaseKind.ChainItem;
        }

        public CampaignReadiness Evaluate(CampaignPhaseKind kind, string subject, CampaignContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Open kinds pass without creating a gate or changing LastVerdict.
            if (!IsGated(kind)) return CampaignReadiness.Pass();
            return EvaluateDetailed(kind, subject, context).ToCampaignReadiness();
        }

        /// <summary>
        /// Detailed verdict; optional needs refine the request. Gates are
        /// keyed by kind and subject only, so evaluations that differ only in
        /// their needs share one gate.
        /// </summary>
        public ReadinessVerdict EvaluateDetailed(CampaignPhaseKind kind, string subject, CampaignContext context,
            IEnumerable<CampaignNeed> needs = null)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // A null subject and an empty subject share one gate.
            subject = subject ?? "";
            ReadinessRequest request = ReadinessRequest.ForPhase(kind, subject, knowledge);
            request.ApplyNeeds(needs);
            // These are set after ApplyNeeds, so the context's biome, bootstrap and risk replace
            // any values the needs put in these fields.
            request.Biome = context.PhaseBiome ?? "";
            request.Bootstrap = context.Bootstrap;
            request.Risk = context.PhaseRisk;
            ReadinessFacts facts = SafeFacts(context);
            GateEntry entry = EntryFor(kind.ToString() + "|" + subject, facts.Now);
            ReadinessVerdict verdict = entry.Gate.Evaluate(facts, request, knowledge);
            // Stamped after evaluating, so the hold window runs from the latest evaluation, not
            // from the first.
            entry.LastAt = facts.Now;
            LastVerdict = verdict;
            return verdict;
        }

        private ReadinessFacts SafeFacts(CampaignContext context)
        {
            ReadinessFacts facts = null;
            if (richFacts != null)
            {
                // Any exception from the provider is swallowed, and the facts are then built from
                // the context.
                try { facts = richFacts(context); }
                catch (Exception) { facts = null; } // failing provider -> facts from the context
            }
            if (facts != null)
            {
                // Safety floor for richer providers: the campaign's own
                // deaths/night signal is authoritative unless an injected
                // provider knows better (max never weakens a fail-closed fact).
                facts.Now = context.NowSeconds;
                facts.DeathCount = Math.Max(facts.DeathCount, Math.Max(0, context.DeathCount));
                // The context level is clamped to 0-3 first. A provider value of 1 with a context
                // value of 5 gives 3. A context value of -2 leaves the provider's value.
                facts.SafetyLevel = Math.Max(facts.SafetyLevel, Math.Max(0, Math.Min(3, context.SafetyLevel)));
                if (float.IsNaN(facts.DayFraction))
                {
                    // NaN marks an unknown time of day. The fraction and the night flag are both
                    // taken from the context so that they agree.
                    facts.DayFraction = context.DayFraction;
                    facts.IsNight = context.IsNight;
                }
                if (facts.DefeatedKeys == null)
                {
                    facts.DefeatedKeys = new HashSet<string>(context.GlobalKeys, StringComparer.OrdinalIgnoreCase);
                }
                return facts;
            }
            return ReadinessFacts.FromContext(context, knowledge);
        }

        private GateEntry EntryFor(string key, double now)
        {
            GateEntry entry;
            if (!gates.TryGetValue(key, out entry))
            {
                if (gates.Count >= MaximumGates)
                {
                    // Linear scan over at most 24 entries. The lowest Touch is the least recently
                    // used entry.
                    string evict = gates.OrderBy(p => p.Value.Touch).First().Key;
                    gates.Remove(evict);
                }
                entry = new GateEntry();
                gates[key] = entry;
            }
            // A gap of exactly 90 seconds keeps the memory: with the last use at 100, a call at
            // 190 keeps it and one at 191 resets it.
            if (now - entry.LastAt > HoldWindowSeconds || now < entry.LastAt) entry.Gate.Reset();
            entry.Touch = ++touch;
            return entry;
        }

        /// <summary>Campaign reload / restart.</summary>
        public void Reset()
        {
            gates.Clear();
            LastVerdict = null;
        }
    }
}
