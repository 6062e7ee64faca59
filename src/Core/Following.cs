/*
 * Carries the facts gathered before deciding whether a following companion is reclaimed, the
 * reasons that decision can give, and the facts that stand in the way of work while following. The
 * two structs are plain public fields filled by a caller.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What is known when a following companion may be reclaimed.</summary>
public struct FollowReclaimFacts
{
    public bool Enabled;
    public bool FollowMode;
    public bool CommandedByLocalPlayer;
    public bool HasOwner;
    public bool SessionKnown;
    public bool DedicatedServer;
    public bool InsideActiveArea;
    public bool BodyHeld;
    public bool Leased;
    public bool OpenWork;
    public bool PortalHeld;
    public bool CommanderAlive;
    public bool CommanderTeleporting;
    public bool CommanderAboard;
    public int PeerConnections;
    public float BodyY;
    public float CommanderY;
    public float DistanceToCommander;
    public float SecondsSinceLastReclaim;
}

/// <summary>Why a companion is or is not reclaimed.</summary>
public enum FollowReclaimReason
{
    /// <summary>
    /// Reclaim is zero, so a default FollowReclaimReason reads as a decision to reclaim.
    /// </summary>
    Reclaim,
    Disabled,
    NotFollow,
    NotOurCompanion,
    Owned,
    NoSession,
    OtherPlayers,
    InsideArea,
    Held,
    Interior,
    CommanderGone,
    CommanderBusy,
    Leased,
    OpenWork,
    PortalRule,
    BadDistance,
    Cooldown,
}

/// <summary>What stands in the way of work while following.</summary>
public struct FollowWorkFacts
{
    public bool VisibleThreat;
    public bool PerceptionLimited;
    public bool JournalLocked;
    public bool RequiresRecovery;
    public bool UnsafeEnvironment;
    public bool RequiresUnloading;
    public bool ConversationOpen;
    /// <summary>
    /// UnsafeReason is a string, so a default FollowWorkFacts carries null here rather than an
    /// empty text.
    /// </summary>
    public string UnsafeReason;
    public float RetrySecondsRemaining;
}
