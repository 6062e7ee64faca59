using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the boss chain loop reads each tick. Plain data: no game object and no clock, so the mod's
    /// adapter fills it and the loop stays testable. <c>DistanceFromHome</c> has no value until one is known.</summary>
    public sealed class BossChainFacts
    {
        public bool CampaignOpen;
        public CampaignStatus CampaignStatus;
        public CampaignBlock CampaignBlock;
        public int CampaignDeaths;
        public bool DeathRecoveryActive;
        public bool HomeKnown;
        /// <summary>
        /// NaN compares false with any number, so a distance check against HomeNearMeters cannot
        /// pass before a real value is set.
        /// </summary>
        public float DistanceFromHome = float.NaN;
        public bool HomeWalkActive;
        public WorldFacts World = new WorldFacts();
        public string CampaignPlanId = "";
    }

    /// <summary>The operator's answers for one run: what to bring, and how far to push before the chain asks the operator
    /// again.</summary>
    public sealed class BossChainOptions
    {
        public bool PrepareGear;
        public bool PrepareExplore;
        public bool PrepareCamp;
        public bool PreparePortal;
        public bool GoHome;
        public bool PrepareTable;
        public bool ItemStands;
        public bool DungeonAltar;
        public bool PrepareFood = true;
        public bool PrepareMeads = true;
        public int MaxCampaignsPerBoss = 2;
        public int MaxDeathsPerBoss = 2;
        /// <summary>How many preparation walks may be chained per boss.</summary>
        public int MaxPrepPerBoss = 20;
        public float HomeNearMeters = 40f;
    }

    /// <summary>One thing the loop can do next, and what it wants.</summary>
    public sealed class BossChainJob
    {
        public BossChainJobKind Kind;
        public string BossId = "";
        public BossChainPrepKind Prep;
        public string Subject = "";
        public int Amount = 1;
    }

    /// <summary>What the mod should do about a tick: start a job, finish the one in hand, or nothing.</summary>
    public sealed class BossChainAction
    {
        public static readonly BossChainAction None = new BossChainAction();
        public BossChainActionKind Kind;
        public BossChainJob Job;
        public string Reason = "";
    }

    /// <summary>Pure decision state for the "run this boss" consent prompt: this owns when the question is open.
    /// One request per boss, answered inside a minute: an unanswered prompt must not turn a later plain sentence into
    /// a run request.</summary>
    public sealed class BossChainConsent
    {
        public const double WindowSeconds = 60.0;
        string target = "";
        double askedAt;

        /// <summary>
        /// Open means a non-empty target; Clear and a consumed reply both close it.
        /// </summary>
        public bool Open { get { return target.Length > 0; } }
        public string Target { get { return target; } }

        public void Ask(string bossId, double now)
        {
            // Asking again replaces the target and restarts the window; a null id leaves the
            // prompt closed.
            target = bossId ?? "";
            askedAt = now;
        }

        public void Clear()
        {
            target = "";
            askedAt = 0;
        }

        public bool TryConsume(string bossId, double now)
        {
            // Nothing was asked, or the prompt was already consumed or cleared.
            if (target.Length == 0)
                return false;
            // The window is inclusive. If the question was asked at 100, a reply at 160 still
            // counts and one at 160.5 does not. A time before askedAt also counts as outside, so a
            // clock that went back closes the prompt.
            var inWindow = now >= askedAt && now - askedAt <= WindowSeconds;
            var matches = string.Equals(target, bossId, StringComparison.Ordinal);
            // An expired prompt is cleared whatever boss the reply names, so it can never match a
            // later reply.
            if (!inWindow)
            {
                Clear();
                return false;
            }
            // A reply naming another boss inside the window leaves the prompt open for the right
            // one.
            if (!matches)
                return false;
            Clear();
            return true;
        }
    }

    /// <summary>What is shown for one run: the preparation list, and which step of it is ahead. Pure data so it can be
    /// tested without the game.</summary>
    public sealed class BossChainView
    {
        public BossChainRunState State;
        public BossChainPhase Phase;
        public BossChainStop Stop;
        public int Position;
        public int Total;
        public int Done;
        public string Target = "";
        public string Boss = "";
        public List<BossChainPrepKind> Prep = new List<BossChainPrepKind>();
    }

    /// <summary>The outcome of deciding which step to take next: the target step, a blocked step with its reason, and
    /// the steps still pending.</summary>
    public sealed class BossChainOrderDecision
    {
        public BossChainOrderKind Kind;
        public BossChainStep Target;
        public BossChainStep Blocked;
        public BossChainStop BlockedReason;
        /// <summary>
        /// Empty rather than null, so readers can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<BossChainStep> Pending = new BossChainStep[0];
    }

    /// <summary>One line for the chat: a consent request, a section that ran, or a stop the operator has to see.</summary>
    public sealed class BossChainEvent
    {
        public BossChainEventKind Kind;
        public BossChainStop Stop;
        public CampaignBlock Block;
        public string BossId = "";
        public BossChainPrepKind Prep;
        public string Subject = "";
        public int StationLevel;
        public int StationHave;
        public int Done;
        public int Total;
        public string Detail = "";
        public string Station = "";
        public string Next = "";
        public string Other = "";
    }
}
