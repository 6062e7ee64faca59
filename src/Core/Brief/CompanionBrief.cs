/*
 * Builds a capped, advice-only snapshot of what a companion NPC may mention to one player, drawn
 * from three optional sources: the memory journal, the learning book, and observed pickable places
 * with respawn forecasts. Build first classifies each source as Available, Unavailable or
 * IdentityMismatch, and fills a section only when it is Available. Each section filters, sorts
 * deterministically, counts every eligible entry, then keeps at most eight. The resulting
 * CompanionBrief stores read-only copies together with eligible counts, so callers can report how
 * many entries were omitted. CompanionBriefText holds a rendered form limited to 24 lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Learning;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Core.Respawn;

namespace Altarex.Valheim.LivingCompanion.Core.Brief
{
    public static class CompanionBriefBuilder
    {
        /// <summary>
        /// Per-section caps; entries past these counts are still included in the eligible totals,
        /// so they show up as omitted.
        /// </summary>
        public const int MaximumRecentFacts = 8, MaximumPreferences = 8, MaximumRespawns = 8;
        /// <summary>
        /// At DateTime's 100 ns per tick, 6,000,000,000 ticks is 600 seconds, so "recent" means the
        /// last ten minutes of UTC time.
        /// </summary>
        public const long RecentWindowTicks = 6000000000L;

        public static CompanionBrief Build(CompanionBriefRequest request)
        {
            if (request==null) throw new ArgumentNullException(nameof(request));
            var recent = new List<BriefRecentFact>(); var prefs = new List<BriefPreference>(); var respawns = new List<BriefRespawnItem>();
            int recentEligible=0,preferenceEligible=0,respawnEligible=0;
            var journal = JournalState(request); var learning = LearningState(request); var respawn = RespawnState(request);
            if (journal==BriefAvailability.Available)
            {
                // Clamps the window start at 1 rather than going negative; for example, now =
                // 10,000,000,000 gives since = 4,000,000,000.
                long since=request.NowUtcTicks>RecentWindowTicks?request.NowUtcTicks-RecentWindowTicks:1;
                // A fact qualifies only if it belongs to this world, is a verified game result of
                // a supported category, lies inside [since, now] (so future-dated facts are
                // dropped), and has clean text of at most 384 chars. Ordering is newest first,
                // with ordinal Id as the tie-break, so equal timestamps give a stable order.
                var eligible=request.Journal.Facts.Where(f=>f!=null && f.WorldUid==request.WorldUid && f.Source==MemorySource.VerifiedGameResult && SupportedEvent(f.Category) && f.ObservedUtcTicks>=since && f.ObservedUtcTicks<=request.NowUtcTicks && SafeText(f.Value,384)).OrderByDescending(f=>f.ObservedUtcTicks).ThenBy(f=>f.Id,StringComparer.Ordinal).ToArray();
                // The eligible count is taken before the Take, so RecentOmitted = eligible −
                // shown.
                recentEligible=eligible.Length; foreach(var fact in eligible.Take(MaximumRecentFacts)) recent.Add(new BriefRecentFact(fact,request.NowUtcTicks));
            }
            if (learning==BriefAvailability.Available)
            {
                // Preferences dated after the current world time are excluded, and each one's
                // confidence is recomputed at NowWorldTicks before sorting. Ordering is
                // suggestions first, then higher effective confidence, newer, topic, and ordinal
                // key.
                var eligible=request.Learning.Preferences.Where(p=>LearningRules.ValidPreference(p)&&p.LastTicks<=request.NowWorldTicks&&SafeText(p.Reason,192)).Select(p=>new BriefPreference(p,request.NowWorldTicks)).OrderByDescending(p=>p.IsSuggestion).ThenByDescending(p=>p.Confidence).ThenByDescending(p=>p.LastWorldTicks).ThenBy(p=>p.Topic).ThenBy(p=>p.Key,StringComparer.Ordinal).ToArray();
                preferenceEligible=eligible.Length; prefs.AddRange(eligible.Take(MaximumPreferences));
            }
            if (respawn==BriefAvailability.Available)
            {
                // Places are cloned before sorting, so the forecasts and brief items are built
                // from copies rather than the book's instances.
                var places=request.Places.Places.Where(p=>p!=null&&p.Valid&&SupportedPickable(p.Kind)).Select(p=>p.Clone()).OrderByDescending(p=>p.LastObservedTicks).ThenBy(p=>p.Id).ToArray();
                respawnEligible=places.Length;
                // Only the first eight places (most recently observed, then lowest Id) are passed
                // to RespawnPlanner.Forecast.
                foreach(var place in places.Take(MaximumRespawns))
                {
                    var forecast=RespawnPlanner.Forecast(request.RespawnCatalog,request.WorldUid,place,request.NowWorldTicks);
                    respawns.Add(new BriefRespawnItem(forecast,place,request.NowWorldTicks));
                }
            }
            return new CompanionBrief(request,journal,learning,respawn,recent,recentEligible,prefs,preferenceEligible,respawns,respawnEligible);
        }
        /// <summary>
        /// The null check runs before the identity check, and a journal holding more than 256 facts
        /// makes the whole section Unavailable rather than truncated.
        /// </summary>
        private static BriefAvailability JournalState(CompanionBriefRequest r){ if(r.Journal==null) return BriefAvailability.Unavailable; if(r.Journal.WorldUid!=r.WorldUid||r.Journal.NpcId!=r.NpcId) return BriefAvailability.IdentityMismatch; if(r.Journal.Facts.Count>256) return BriefAvailability.Unavailable; return BriefAvailability.Available; }
        /// <summary>
        /// Unlike the journal, the learning book must also match PlayerId; a book with more than 64
        /// entries is treated as Unavailable.
        /// </summary>
        private static BriefAvailability LearningState(CompanionBriefRequest r){ if(r.Learning==null) return BriefAvailability.Unavailable; if(r.Learning.WorldUid!=r.WorldUid||r.Learning.NpcId!=r.NpcId||r.Learning.PlayerId!=r.PlayerId) return BriefAvailability.IdentityMismatch; if(r.Learning.Count>64) return BriefAvailability.Unavailable; return BriefAvailability.Available; }
        private static BriefAvailability RespawnState(CompanionBriefRequest r)
        {
            // A world mismatch is reported before any other check, so it wins even when the
            // catalog is missing or the book is oversized.
            if(r.Places!=null&&r.Places.WorldUid!=r.WorldUid) return BriefAvailability.IdentityMismatch;
            if(r.Places==null||r.Places.Count>512||r.RespawnCatalog==null||!r.RespawnCatalog.Available) return BriefAvailability.Unavailable;
            // A single null, invalid or duplicate-Id place disables the whole respawn section
            // instead of being skipped.
            var ids=new HashSet<int>(); foreach(var place in r.Places.Places){ if(place==null||!place.Valid||!ids.Add(place.Id)) return BriefAvailability.Unavailable; }
            return BriefAvailability.Available;
        }
        private static bool SupportedEvent(MemoryCategory c)=>c==MemoryCategory.TaskAccepted||c==MemoryCategory.WorkConfirmed||c==MemoryCategory.RouteFailure||c==MemoryCategory.SocialEvent;
        private static bool SupportedPickable(ObservedPlaceKind k)=>k==ObservedPlaceKind.BerryBush||k==ObservedPlaceKind.Plant||k==ObservedPlaceKind.Flint;
        /// <summary>
        /// Accepts only non-blank text within the length limit, counted in UTF-16 units, with no
        /// control characters, no U+2028 or U+2029 separators, and no unpaired surrogates.
        /// </summary>
        private static bool SafeText(string value,int maximum)
        {
            if(string.IsNullOrWhiteSpace(value)||value.Length>maximum)return false;
            for(int i=0;i<value.Length;i++){ char c=value[i]; if(char.IsControl(c)||c==0x2028||c==0x2029)return false; if(char.IsHighSurrogate(c)){ if(++i>=value.Length||!char.IsLowSurrogate(value[i]))return false; } else if(char.IsLowSurrogate(c))return false; }
            return true;
        }
    }

    /// <summary>
    /// Immutable inputs for Build; the four data sources are optional, and a null source yields an
    /// Unavailable section.
    /// </summary>
    public sealed class CompanionBriefRequest
    {
        public long WorldUid { get; } public string NpcId { get; } public long PlayerId { get; } public long NowUtcTicks { get; } public long NowWorldTicks { get; }
        public CompanionMemoryJournal Journal { get; } public LearningBook Learning { get; } public ObservedPlaceBook Places { get; } public RespawnPlannerCatalog RespawnCatalog { get; }
        public CompanionBriefRequest(long worldUid,string npcId,long playerId,long nowUtcTicks,long nowWorldTicks,CompanionMemoryJournal journal=null,LearningBook learning=null,ObservedPlaceBook places=null,RespawnPlannerCatalog respawnCatalog=null)
        {
            MemoryFact.ValidateText(npcId,64,false);
            // Rejects zero world or player ids, UTC ticks outside (0, DateTime.MaxValue.Ticks],
            // world time that LearningRules refuses, and line or paragraph separators in the NPC
            // id.
            if(worldUid==0||playerId==0||nowUtcTicks<=0||nowUtcTicks>DateTime.MaxValue.Ticks||!LearningRules.ValidTime(nowWorldTicks)||npcId.IndexOf('\u2028')>=0||npcId.IndexOf('\u2029')>=0) throw new ArgumentException("Invalid brief identity or clocks");
            WorldUid=worldUid;NpcId=npcId;PlayerId=playerId;NowUtcTicks=nowUtcTicks;NowWorldTicks=nowWorldTicks;Journal=journal;Learning=learning;Places=places;RespawnCatalog=respawnCatalog;
        }
    }

    /// <summary>
    /// Proof is fixed to VerifiedGameResult because Build only admits facts with that source.
    /// </summary>
    public sealed class BriefRecentFact
    {
        public string Id { get; } public MemoryCategory Category { get; } public BriefProof Proof=>BriefProof.VerifiedGameResult;
        public string Value { get; } public long ObservedUtcTicks { get; } public long AgeUtcTicks { get; } public float Confidence { get; }
        /// <summary>
        /// The age is never negative here, since Build drops facts observed after NowUtcTicks.
        /// </summary>
        internal BriefRecentFact(MemoryFact fact,long nowUtcTicks){Id=fact.Id;Category=fact.Category;Value=fact.Value;ObservedUtcTicks=fact.ObservedUtcTicks;AgeUtcTicks=nowUtcTicks-fact.ObservedUtcTicks;Confidence=fact.Confidence;}
    }

    public sealed class BriefPreference
    {
        public LearningTopic Topic { get; } public string Key { get; } public int Value { get; } public string Reason { get; }
        public LearningEvidence Evidence { get; } public bool Corrected { get; } public int Confidence { get; } public int Samples { get; } public long LastWorldTicks { get; } public long AgeWorldTicks { get; }
        public bool IsSuggestion { get; }
        public BriefProof Proof=>Corrected ? BriefProof.PlayerCorrection : BriefProof.ObservedPlayerBehaviour;
        public bool GrantsPermission=>false;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, IsSuggestion needs confidence ≥ 30 and either
        /// a topic other than PlaceChoice/ResourceChoice or a non-zero Value. For example, a
        /// PlaceChoice at 50 confidence with Value 0 is not a suggestion.
        /// </summary>
        internal BriefPreference(LearningPreference p,long now){Topic=p.Topic;Key=p.Key;Value=p.Value;Reason=p.Reason;Evidence=p.Evidence;Corrected=p.Corrected;Samples=p.Samples;LastWorldTicks=p.LastTicks;AgeWorldTicks=now-p.LastTicks;Confidence=LearningRules.EffectiveConfidence(p,now);IsSuggestion=Confidence>=30&&(Topic!=LearningTopic.PlaceChoice&&Topic!=LearningTopic.ResourceChoice||Value!=0);}
    }

    public sealed class BriefRespawnItem
    {
        public RespawnForecast Forecast { get; } public ObservedPlaceSource Source { get; } public ObservedPlaceCondition Condition { get; }
        public BriefProof Proof { get; } public long? AgeWorldTicks { get; }
        public bool WorldMemoryOnly=>true;
        public bool GrantsPermission=>false;
        internal BriefRespawnItem(RespawnForecast forecast,ObservedPlace place,long now)
        {
            // The age is null when the place was observed after now; Proof below relies on that
            // null.
            Forecast=forecast;Source=place.Source;Condition=place.Condition;AgeWorldTicks=place.LastObservedTicks<=now?new long?(now-place.LastObservedTicks):new long?();
            // Chosen in order: a player-given place is a PlayerReport, and a future-dated one is a
            // CoreProjection. Waiting or EstimatedReady with a forecast source is a
            // GameDataEstimate, and NonRenewable with a source is a GameDataFact. Directly
            // observed states are DirectObservation, and anything else falls back to
            // CoreProjection, so Waiting with a null source ends as CoreProjection.
            Proof=place.Source==ObservedPlaceSource.GivenByPlayer?BriefProof.PlayerReport:
                (!AgeWorldTicks.HasValue?BriefProof.CoreProjection:
                    ((forecast.State==RespawnForecastState.Waiting||forecast.State==RespawnForecastState.EstimatedReady)&&forecast.Source!=null?BriefProof.GameDataEstimate:
                     (forecast.State==RespawnForecastState.NonRenewable&&forecast.Source!=null?BriefProof.GameDataFact:
                      ((forecast.State==RespawnForecastState.ObservedReady||forecast.State==RespawnForecastState.NeedsRecheck||forecast.State==RespawnForecastState.Gone||forecast.State==RespawnForecastState.LowConfidence)?BriefProof.DirectObservation:BriefProof.CoreProjection))));
        }
    }

    /// <summary>
    /// Flags are constants marking the brief as advice that grants no permission and proves no
    /// native execution.
    /// </summary>
    public sealed class CompanionBrief
    {
        public long WorldUid { get; } public string NpcId { get; } public long PlayerId { get; } public long NowUtcTicks { get; } public long NowWorldTicks { get; }
        public BriefProof CapabilityProof=>BriefProof.CoreProjection;
        public bool IsAdviceOnly=>true; public bool GrantsPermission=>false; public bool NativeExecutionProven=>false; public bool RespawnWorldMemoryOnly=>true;
        public BriefAvailability JournalAvailability { get; } public BriefAvailability LearningAvailability { get; } public BriefAvailability RespawnAvailability { get; }
        /// <summary>
        /// Omitted counts are derived; for example, 11 eligible recent facts with 8 shown gives
        /// RecentOmitted = 3.
        /// </summary>
        public IReadOnlyList<BriefRecentFact> RecentFacts { get; } public int RecentEligible { get; } public int RecentOmitted=>RecentEligible-RecentFacts.Count;
        public IReadOnlyList<BriefPreference> Preferences { get; } public int PreferenceEligible { get; } public int PreferenceOmitted=>PreferenceEligible-Preferences.Count;
        public IReadOnlyList<BriefRespawnItem> Respawns { get; } public int RespawnEligible { get; } public int RespawnOmitted=>RespawnEligible-Respawns.Count;
        internal CompanionBrief(CompanionBriefRequest r,BriefAvailability journal,BriefAvailability learning,BriefAvailability respawn,List<BriefRecentFact> recent,int recentEligible,List<BriefPreference> prefs,int preferenceEligible,List<BriefRespawnItem> respawns,int respawnEligible)
        {
            WorldUid=r.WorldUid;NpcId=r.NpcId;PlayerId=r.PlayerId;NowUtcTicks=r.NowUtcTicks;NowWorldTicks=r.NowWorldTicks;
            // ToArray copies the builder's lists, so the read-only views cannot change afterwards.
            JournalAvailability=journal;LearningAvailability=learning;RespawnAvailability=respawn;RecentFacts=Array.AsReadOnly(recent.ToArray());RecentEligible=recentEligible;
            Preferences=Array.AsReadOnly(prefs.ToArray());PreferenceEligible=preferenceEligible;Respawns=Array.AsReadOnly(respawns.ToArray());RespawnEligible=respawnEligible;
        }
    }

    /// <summary>
    /// Lines are joined with "\n" for Text, and the counts mirror what a renderer included and left
    /// out.
    /// </summary>
    public sealed class CompanionBriefText
    {
        public IReadOnlyList<string> Lines { get; } public string Text=>string.Join("\n",Lines); public IReadOnlyList<string> IncludedRecentFactIds { get; }
        public int RecentFactsShown { get; } public int PreferencesShown { get; } public int RespawnsShown { get; } public int RecentFactsOmitted { get; } public int PreferencesOmitted { get; } public int RespawnsOmitted { get; }
        public bool IsAdviceOnly=>true;public bool GrantsPermission=>false;public bool NativeExecutionProven=>false;public bool RequiresPlainTextRendering=>true;
        internal CompanionBriefText(List<string> lines,List<string> recentIds,int recentShown,int preferenceShown,int respawnShown,int recentOmitted,int preferenceOmitted,int respawnOmitted)
        { if(lines.Count>24)throw new InvalidOperationException("Brief text line budget exceeded"); Lines=new List<string>(lines).AsReadOnly();IncludedRecentFactIds=new List<string>(recentIds).AsReadOnly();RecentFactsShown=recentShown;PreferencesShown=preferenceShown;RespawnsShown=respawnShown;RecentFactsOmitted=recentOmitted;PreferencesOmitted=preferenceOmitted;RespawnsOmitted=respawnOmitted; }
    }
}
