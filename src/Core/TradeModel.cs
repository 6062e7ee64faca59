/*
 * Declares the vocabulary of trading: commands and phrases, goal and quote checks, deal outcomes
 * and phases, and a trip that TradeTripPhase orders as TakeFromChest, WalkOut, Deal, WalkHome and
 * Done. Status-style enums put their success member first, so an unset field already reads as
 * Ready, Started, Known or Idle. Some enums are byte-backed and some use the default int. All
 * values are implicit, so member order fixes the numbers.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum TradeAction
    {
        Buy,
        Sell,
    }

    /// <summary>
    /// Invalid is 0, so a default command kind is Invalid.
    /// </summary>
    public enum TradeCommandKind
    {
        Invalid,
        Allow,
        Revoke,
        Buy,
        Sell,
        Status,
        Cancel,
        Resume,
    }

    public enum TradeGoalStatus : byte
    {
        Ready,
        AlreadyHave,
        UnknownItem,
        NotSold,
        Locked,
        UnknownPlace,
        NeedsFarTravel,
        NotEnoughCoins,
        Invalid,
    }

    public enum TradeOutcome
    {
        None,
        Approach,
        Completed,
        Paused,
        RolledBack,
        Held,
        Recovered,
        Rejected,
    }

    public enum TradePhase
    {
        Idle,
        Approaching,
        Paused,
        Prepared,
        Completed,
        Cancelled,
        Conflict,
    }

    public enum TradePhraseKind : byte
    {
        None,
        Buy,
        AllowSell,
        ForbidSell,
        WhereTrader,
        HildirQuest,
        Advice,
        Coins,
    }

    public enum TradeQuoteStatus
    {
        Ready,
        UnknownOffer,
        Locked,
        InsufficientCurrency,
        Invalid,
        CurrencyUnknown,
        SellUnsupported,
    }

    public enum TradeStop
    {
        None,
        Disabled,
        Authority,
        Right,
        Budget,
        TraderUnavailable,
        Offer,
        Inventory,
        Save,
        Receipt,
        Conflict,
        Interrupted,
        Expired,
        Busy,
    }

    public enum TradeTripDeal : byte
    {
        Unknown,
        Running,
        Held,
        Completed,
        Stopped,
    }

    public enum TradeTripMove : byte
    {
        Idle,
        Yield,
        Hold,
        Walk,
    }

    public enum TradeTripPhase : byte
    {
        None,
        TakeFromChest,
        WalkOut,
        Deal,
        WalkHome,
        Done,
        Paused,
        Cancelled,
        Failed,
    }

    /// <summary>
    /// Started is 0, so a default TradeTripStart reads as Started, not as a refusal.
    /// </summary>
    public enum TradeTripStart : byte
    {
        Started,
        NotReady,
        NeedsGrant,
        UnknownPlace,
        LimitTooSmall,
        TooBig,
        Invalid,
    }

    /// <summary>
    /// TradeTripStop and TradeStop name overlapping causes with different numbering. Interrupted is
    /// 1 here but 11 in TradeStop, so a numeric cast does not map one onto the other.
    /// </summary>
    public enum TradeTripStop : byte
    {
        None,
        Interrupted,
        Dead,
        Right,
        Budget,
        SellForbidden,
        Trader,
        Offer,
        Chest,
        FarTrip,
        Conflict,
        Coins,
        Goods,
        Expired,
        Busy,
        Cancelled,
    }

    public enum TradeTripTravel : byte
    {
        Refused,
        Prepare,
        Go,
    }

    public enum TradeWorth : byte
    {
        Unknown,
        Useful,
        Situational,
        Cosmetic,
    }

    /// <summary>
    /// Known is 0, the default reach.
    /// </summary>
    public enum TraderReach : byte
    {
        Known,
        UnknownPlace,
        NeedsFarTravel,
        NotInWorld,
    }
}
