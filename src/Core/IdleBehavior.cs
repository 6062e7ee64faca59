using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The remembered half of the free-time feature: when it may next act, what it last did,
/// and how often something fires. Plain data; no Unity types.
/// </summary>
public sealed class IdleState
{
    public const double LineGapSeconds = 90.0;

    public const double FailPauseSeconds = 90.0;
    public const double SitCooldownSeconds = 120.0;
    public const double SitInterruptedCooldownSeconds = 30.0;
    public const double LookCooldownSeconds = 45.0;

    // A line just said is not said again while it is among the last few.
    public const int RecentLineCount = 4;

    /// <summary>
    /// The array's length sets the recent window, since every index wraps by recentLines.Length.
    /// </summary>
    readonly string[] recentLines = { "", "", "", "" };
    int recentNext;

    /// <summary>
    /// What a topic reported as of the last time it was said, and on which day.
    /// </summary>
    readonly Dictionary<string, int> toldDay = new Dictionary<string, int>(StringComparer.Ordinal);
    readonly Dictionary<string, int> toldMeasure = new Dictionary<string, int>(StringComparer.Ordinal);

    public double NextStartAt { get; private set; } = double.NegativeInfinity;
    public double SitAllowedAt { get; private set; } = double.NegativeInfinity;
    public double LookAllowedAt { get; private set; } = double.NegativeInfinity;
    public double ChatAllowedAt { get; private set; } = double.NegativeInfinity;
    public double WhyAllowedAt { get; private set; } = double.NegativeInfinity;
    public double LineAllowedAt { get; private set; } = double.NegativeInfinity;

    public IdleActivity Last { get; private set; } = IdleActivity.None;
    public IdleEnd LastEnd { get; private set; } = IdleEnd.None;
    public IdleInterrupt LastInterrupt { get; private set; } = IdleInterrupt.None;

    /// <summary>Counts that prove the feature ran.</summary>
    public int Started { get; private set; }
    public int Done { get; private set; }
    public int Interrupted { get; private set; }
    public int Failed { get; private set; }

    public void Reset()
    {
        NextStartAt = SitAllowedAt = LookAllowedAt = ChatAllowedAt = WhyAllowedAt = LineAllowedAt = double.NegativeInfinity;
        Last = IdleActivity.None;
        LastEnd = IdleEnd.None;
        LastInterrupt = IdleInterrupt.None;
        Started = Done = Interrupted = Failed = 0;
        for (var i = 0; i < recentLines.Length; i += 1) recentLines[i] = "";
        recentNext = 0;
        toldDay.Clear();
        toldMeasure.Clear();
    }

    /// <summary>The newest line, or empty before any.</summary>
    public string LastLine { get { return recentLines[(recentNext + recentLines.Length - 1) % recentLines.Length]; } }

    /// <summary>True if this translation key was said within the recent window.</summary>
    public bool SaidRecently(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        for (var i = 0; i < recentLines.Length; i += 1)
            if (string.Equals(recentLines[i], key, StringComparison.Ordinal)) return true;
        return false;
    }

    public void NoteLine(string key)
    {
        // Empty keys are not stored. Unfilled slots stay empty and can never match, because
        // SaidRecently rejects an empty key.
        if (string.IsNullOrEmpty(key)) return;
        // A ring buffer: the fifth line overwrites the oldest, so a line may return once four
        // others have been said since.
        recentLines[recentNext] = key;
        recentNext = (recentNext + 1) % recentLines.Length;
    }

    /// <summary>True if this topic was already said today with this measure or a higher one.</summary>
    public bool Told(string topic, int day, int measure)
    {
        int d;
        int m;
        // The record must be from this same day. A topic told yesterday, or told today with a
        // smaller measure, may be said again. Told at 5, a new measure of 7 returns false, while 5
        // or 3 returns true.
        return day >= 0 && !string.IsNullOrEmpty(topic) && toldDay.TryGetValue(topic, out d) && d == day
            && toldMeasure.TryGetValue(topic, out m) && m >= measure;
    }

    public void NoteTold(string topic, int day, int measure)
    {
        // A negative day or an empty topic is never recorded, matching Told, which never matches
        // them.
        if (day < 0 || string.IsNullOrEmpty(topic)) return;
        // The table is bounded: a new topic is not recorded once it is full.
        if (toldDay.Count >= 128 && !toldDay.ContainsKey(topic)) return;
        toldDay[topic] = day;
        toldMeasure[topic] = measure;
    }

    /// <summary>
    /// Move the next eligibility to at least `now + seconds`. Never moves it earlier, so a
    /// pause already in force stands. A non-finite `now` leaves it unchanged.
    /// </summary>
    public void DelayStart(double now, double seconds)
    {
        if (!Finite(now)) return;
        // The pause is at least one second, so 0 or a negative value still delays by 1 s.
        NextStartAt = Math.Max(NextStartAt, now + Math.Max(1.0, seconds));
    }

    public void NoteStarted(IdleActivity activity, double now)
    {
        Last = activity;
        Started += 1;
    }

    public void NoteEnded(IdleActivity activity, IdleEnd end, IdleInterrupt why, double now, double pauseSeconds)
    {
        // A non-finite clock records nothing, not even the counters.
        if (!Finite(now)) return;
        LastEnd = end;
        LastInterrupt = why;
        // The configured pause is held to 20..900 s, and NaN falls back to 90.
        var pause = IdleActivityRules.ClampPause(pauseSeconds);
        switch (end)
        {
            case IdleEnd.Done: Done += 1; break;
            case IdleEnd.Interrupted: Interrupted += 1; break;
            case IdleEnd.Failed:
            case IdleEnd.TimedOut:
                Failed += 1;
                // A failed or timed-out run pauses at least 90 s, even when a shorter pause was
                // configured.
                pause = Math.Max(pause, FailPauseSeconds);
                break;
        }
        // Uses Max so a longer pause already in force is never shortened.
        NextStartAt = Math.Max(NextStartAt, now + pause);

        var clean = end == IdleEnd.Done || end == IdleEnd.Interrupted;
        if (activity == IdleActivity.Sit)
            SitAllowedAt = Math.Max(SitAllowedAt, now + (end == IdleEnd.Interrupted ? SitInterruptedCooldownSeconds : SitCooldownSeconds));
        else if (activity == IdleActivity.Look)
            LookAllowedAt = Math.Max(LookAllowedAt, now + (clean ? LookCooldownSeconds : 90.0));
    }

    /// <summary>True when enough time passed since the last line and since the last why.</summary>
    public bool CanSayWhy(double now) { return Finite(now) && now >= WhyAllowedAt && now >= LineAllowedAt; }
    public bool CanChat(double now) { return Finite(now) && now >= ChatAllowedAt && now >= LineAllowedAt; }

    /// <summary>Record that an answer was just said. It also delays the next line of any kind
    /// by ninety seconds.</summary>
    public void NoteWhy(double now, double intervalSeconds)
    {
        if (!Finite(now)) return;
        // Held to 900..14400 s, with non-finite falling back to 900.
        WhyAllowedAt = now + IdleActivityRules.ClampWhyInterval(intervalSeconds);
        // The shared line gap: after a why, a chat also waits 90 s, and NoteChat does the same for
        // a why. For example, a why at 1000 s with a 600 s interval is raised to 900 s, so the
        // next why may come at 1900 s and any line at 1090 s.
        LineAllowedAt = now + LineGapSeconds;
    }

    public void NoteChat(double now, double intervalSeconds)
    {
        if (!Finite(now)) return;
        // Held to 600..7200 s, with non-finite falling back to 600.
        ChatAllowedAt = now + IdleActivityRules.ClampChatInterval(intervalSeconds);
        LineAllowedAt = now + LineGapSeconds;
    }

    static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
}

/// <summary>Rules for one decision tick. Plain values; no Unity types.</summary>
public static class IdleActivityRules
{
    public const float DefaultRadius = 14f;
    public const float MinimumRadius = 4f;
    public const float MaximumRadius = 30f;

    public const float DefaultChatChance = 0.20f;
    public const float DefaultChatIntervalMinutes = 10f;
    public const float MinimumChatIntervalMinutes = 10f;
    public const float MaximumChatIntervalMinutes = 120f;

    public const float DefaultWhyIntervalMinutes = 15f;
    public const float MinimumWhyIntervalMinutes = 15f;
    public const float MaximumWhyIntervalMinutes = 240f;

    public const float DefaultPauseSeconds = 90f;
    public const float MinimumPauseSeconds = 20f;
    public const float MaximumPauseSeconds = 900f;

    public const float DefaultQuietSeconds = 90f;
    public const float MinimumQuietSeconds = 30f;
    public const float MaximumQuietSeconds = 1800f;

    // How far from the home point a companion still counts as at home (meters).
    public const float HomeMeters = 40f;
    // Extra over the configured radius before the companion walks back.
    public const float RadiusSlackMeters = 3f;
    // How close the commander has to be for a chat (meters).
    public const float ChatMeters = 8f;
    // Stop short of them so they are not walked through.
    public const float ChatStopMeters = 2.3f;
    // Beyond this from the commander no idle runs, except for a follower holding position.
    public const float CommanderFarMeters = 50f;
    // A follower holding position needs the commander this close.
    public const float FollowNearMeters = 12f;
    // A why within this of the companion's position may answer "something here".
    public const float WhyMeters = 25f;

    // How long the commander has stood still before something small may happen.
    // Follow-hold waits longer.
    public const float ChatStillSeconds = 4f;
    public const float FollowStillSeconds = 10f;
    // More than this many meters from where the player stood when the quiet began, or a run
    // faster than CommanderMovingSpeed, means they came back.
    public const float CommanderMovedMeters = 3f;
    public const float CommanderMovingSpeed = 1.2f;
    // Below this a player has effectively stopped.
    public const float CommanderStillSpeed = 0.4f;
    // How fresh the chooser's answer has to be.
    public const double ChooserFreshSeconds = 180.0;

    // How long a sit or a look stands, in seconds.
    public const float SitMinimumSeconds = 30f;
    public const float SitMaximumSeconds = 90f;
    public const float LookMinimumSeconds = 4f;
    public const float LookMaximumSeconds = 9f;

    // How long a companion holds still once reached, for the speech to read.
    public const float ChatDwellSeconds = 3f;

    // How long a companion may spend walking before the run is given up, so a blocked
    // path cannot freeze the companion.
    public const double WalkBudgetSeconds = 45.0;
    // A chat spot is close, so the walk to it gets a shorter budget.
    public const double ChatWalkBudgetSeconds = 15.0;
    // How long the run waits after arrival to see the companion actually seated before it
    // gives up.
    public const double SettleBudgetSeconds = 8.0;

    // Headroom over local arrival distance.
    public const double GapSeconds = 0.75;

    // The weights a free step picks by.
    public const double WeightSit = 40.0;
    public const double WeightLook = 45.0;
    // A sit in the later part of the day, so an evening rest is the usual end.
    public const double EveningSitFactor = 1.6;
    public const double RepeatFactorSit = 0.20;
    public const double RepeatFactorLook = 0.30;

    // Looking at things, by what it can find reachable.
    public const double WeightStation = 30.0;
    public const double WeightChest = 20.0;
    public const double WeightFire = 25.0;
    public const double WeightGarden = 25.0;
    // A burning fire draws the companion more.
    public const double BurningFireFactor = 1.5;

    public static float ClampRadius(float v)
    {
        // Held to 4..30 m, with non-finite falling back to 14.
        return float.IsNaN(v) || float.IsInfinity(v) ? DefaultRadius : Math.Max(MinimumRadius, Math.Min(MaximumRadius, v));
    }

    public static float ClampChatChance(float v)
    {
        // Held to 0..1, so 0 never chats and 1 always chats when possible.
        return float.IsNaN(v) || float.IsInfinity(v) ? DefaultChatChance : Math.Max(0f, Math.Min(1f, v));
    }

    public static double ClampPause(double seconds)
    {
        return double.IsNaN(seconds) || double.IsInfinity(seconds) ? DefaultPauseSeconds : Math.Max(MinimumPauseSeconds, Math.Min(MaximumPauseSeconds, seconds));
    }

    public static float ClampQuiet(float seconds)
    {
        return float.IsNaN(seconds) || float.IsInfinity(seconds) ? DefaultQuietSeconds : Math.Max(MinimumQuietSeconds, Math.Min(MaximumQuietSeconds, seconds));
    }

    /// <summary>Chat interval, in seconds: between ten minutes and two hours. Non-finite
    /// falls back to the default.</summary>
    public static double ClampChatInterval(double seconds)
    {
        return double.IsNaN(seconds) || double.IsInfinity(seconds) ? DefaultChatIntervalMinutes * 60 : Math.Max(10 * 60.0, Math.Min(120 * 60.0, seconds));
    }

    /// <summary>Why interval, in seconds: fifteen minutes to four hours. Non-finite falls
    /// back to the default.</summary>
    public static double ClampWhyInterval(double seconds)
    {
        return double.IsNaN(seconds) || double.IsInfinity(seconds) ? DefaultWhyIntervalMinutes * 60 : Math.Max(15 * 60.0, Math.Min(240 * 60.0, seconds));
    }

    /// <summary>
    /// Reasons from the chooser under which the companion counts as free for idle activity.
    /// </summary>
    public static bool ChooserSaysIdle(AutoWorkReason reason)
    {
        switch (reason)
        {
            case AutoWorkReason.Disabled:
            case AutoWorkReason.NoRights:
            case AutoWorkReason.TimeUnknown:
            case AutoWorkReason.NotDaylight:
            case AutoWorkReason.NoHome:
            case AutoWorkReason.HomeTooFar:
            case AutoWorkReason.CommanderAway:
            case AutoWorkReason.NotFed:
            case AutoWorkReason.StockUnknown:
            case AutoWorkReason.StockEnough:
            case AutoWorkReason.NoChest:
            case AutoWorkReason.NoTool:
            case AutoWorkReason.DailyLimit:
            case AutoWorkReason.Cooldown:
            case AutoWorkReason.NothingToDo:
            case AutoWorkReason.FoodShort:
            case AutoWorkReason.NoStation:
            case AutoWorkReason.NoRod:
            case AutoWorkReason.NoBait:
            case AutoWorkReason.NoWater:
            case AutoWorkReason.LowStamina:
            case AutoWorkReason.Overweight:
            case AutoWorkReason.NoFuelStock:
            case AutoWorkReason.NoSupply:
            case AutoWorkReason.NoWoodForCoal:
            case AutoWorkReason.NoKiln:
            case AutoWorkReason.NoHammer:
            case AutoWorkReason.NoBuildStation:
            case AutoWorkReason.KeepStockNoInput:
            case AutoWorkReason.KeepStockNoStation:
            case AutoWorkReason.KeepStockNoRecipe:
            case AutoWorkReason.KeepStockNoCookRight:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reasons the player may be told about: a tool to make, a chest to build, a day's limit
    /// met, food or supplies to find, a station to build.
    /// </summary>
    public static bool SayableReason(AutoWorkReason reason)
    {
        switch (reason)
        {
            case AutoWorkReason.NotDaylight:
            case AutoWorkReason.StockEnough:
            case AutoWorkReason.NoChest:
            case AutoWorkReason.NoTool:
            case AutoWorkReason.DailyLimit:
            case AutoWorkReason.NothingToDo:
            case AutoWorkReason.FoodShort:
            case AutoWorkReason.NoStation:
            case AutoWorkReason.NoRod:
            case AutoWorkReason.NoBait:
            case AutoWorkReason.NoWater:
            case AutoWorkReason.Overweight:
            case AutoWorkReason.NoFuelStock:
            case AutoWorkReason.NoSupply:
            case AutoWorkReason.NoWoodForCoal:
            case AutoWorkReason.NoKiln:
            case AutoWorkReason.NoHammer:
            case AutoWorkReason.NoBuildStation:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Prefabs a sit at a hearth is worth: the fire pit and its relatives. Matched on the
    /// name so a modded hearth of the same family counts.
    /// </summary>
    public static bool IsSittingFire(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return false;
        var n = prefabName.ToLowerInvariant();
        return n.Contains("fire_pit") || n.Contains("firepit") || n.Contains("bonfire")
            || n.Contains("hearth") || n.Contains("campfire") || n.Contains("brazierfloor");
    }

    /// <summary>True when the companion has a role, its home is known and it is within
    /// reach of it. Non-finite is never home.</summary>
    public static bool AtHome(IdleRole role, bool hasHome, float distanceToHome)
    {
        // A negative or NaN distance is never home.
        return role != IdleRole.None && hasHome && Finite(distanceToHome) && distanceToHome >= 0f
            && distanceToHome <= HomeMeters;
    }

    /// <summary>
    /// What the companion may do in the quiet, derived from what its role already means.
    /// Aboard and anything else map to None.
    /// </summary>
    public static IdleRole RoleOf(bool stay, bool following, bool holdingFollowPosition, bool aboard)
    {
        // Aboard wins over stay and follow.
        if (aboard) return IdleRole.None;
        if (stay) return IdleRole.Post;
        if (following && holdingFollowPosition) return IdleRole.FollowHold;
        return IdleRole.None;
    }

    /// <summary>
    /// True during the rest-continue band of the day. An unknown day fraction and an active
    /// time skip both count as bedtime.
    /// </summary>
    public static bool Bedtime(float dayFraction, bool timeSkipping)
    {
        // Unknown time blocks idle through the gate rather than letting it run.
        return timeSkipping || !DailyRoutineRules.ValidFraction(dayFraction)
            || DailyRoutineRules.InRestContinue(dayFraction);
    }

    /// <summary>True from 60% of the day on, outside the rest band: a sit here is an evening
    /// rest. False on an unknown fraction.</summary>
    public static bool Evening(float dayFraction)
    {
        return DailyRoutineRules.ValidFraction(dayFraction) && dayFraction >= 0.6f
            && !DailyRoutineRules.InRestContinue(dayFraction);
    }

    /// <summary>True within the configured radius, with a little slack so a companion at
    /// the edge is not arguing with the boundary.</summary>
    public static bool WithinRadius(float distance, float radius)
    {
        // Allows radius plus 3 m. A radius of 14 allows 17 m, and a configured 50 is first held to
        // 30, allowing 33 m.
        return Finite(distance) && distance >= 0f && distance <= ClampRadius(radius) + RadiusSlackMeters;
    }

    /// <summary>True when the commander is standing still. Unknown speed is not still.</summary>
    public static bool CommanderStill(float speed)
    {
        // Still is below 0.4 and moving is above 1.2, so speeds in between are neither. This band
        // keeps a slow shuffle from both starting and killing a run.
        return Finite(speed) && speed >= 0f && speed < CommanderStillSpeed;
    }

    /// <summary>True once the commander is judged to be back on the move: faster than a
    /// walk, or further from the spot they stood in when the quiet began than a slow
    /// drift would put them. Unknown speed and an unknown displacement both count as moving.</summary>
    public static bool CommanderMoving(float speed, float movedMeters)
    {
        // Exactly 1.2 m/s or exactly 3 m is not yet moving.
        return !Finite(speed) || speed > CommanderMovingSpeed
            || !Finite(movedMeters) || movedMeters > CommanderMovedMeters;
    }

    /// <summary>
    /// The whole idle gate. Follow-hold needs the commander not merely near but still; the
    /// other roles only need them near.
    /// </summary>
    public static IdleBlock Gate(in IdleFacts f, IdleState state)
    {
        // Checked in this order, and the first failing reason is the one reported.
        if (!f.Enabled) return IdleBlock.Disabled;
        if (!Finite(f.Now) || !f.Ready) return IdleBlock.NotReady;
        if (f.Role == IdleRole.None) return IdleBlock.NoRole;
        if (f.Danger) return IdleBlock.Danger;
        if (f.Conversation) return IdleBlock.Conversation;
        if (f.Held) return IdleBlock.Held;
        if (f.OrderOpen) return IdleBlock.Order;
        // Work comes first, and an answer from the chooser has to be recent and say free.
        if (f.ChooserWorks) return IdleBlock.ChooserWorks;
        // The negated comparisons make a NaN age fail as well, so an unknown age counts as unsure
        // rather than fresh. ChooserOff skips the whole freshness test.
        if (!f.ChooserOff && (!(f.ChooserAgeSeconds >= 0) || !(f.ChooserAgeSeconds <= ChooserFreshSeconds)
            || !ChooserSaysIdle(f.ChooserReason))) return IdleBlock.ChooserUnsure;
        if (Bedtime(f.DayFraction, f.TimeSkipping)) return IdleBlock.Bedtime;
        if (f.Raining) return IdleBlock.Weather;
        if (!AtHome(f.Role, f.HasHome, f.DistanceToHome)) return IdleBlock.NotAtHome;
        if (f.Role == IdleRole.FollowHold)
        {
            // A follow-hold needs the commander within 12 m, while other roles allow 50 m.
            if (!Finite(f.CommanderMeters) || f.CommanderMeters > FollowNearMeters) return IdleBlock.CommanderFar;
            // Written negated so a NaN still-time blocks as moving instead of passing.
            if (!(f.CommanderStillSeconds >= FollowStillSeconds)) return IdleBlock.CommanderMoving;
        }
        else if (!Finite(f.CommanderMeters) || f.CommanderMeters > CommanderFarMeters)
        {
            return IdleBlock.CommanderFar;
        }
        // A NaN quiet time fails this test. The required quiet is clamped to 30..1800 s, with NaN
        // falling back to 90.
        if (!(f.QuietSeconds >= ClampQuiet(f.RequiredQuietSeconds))) return IdleBlock.NotQuiet;
        // A null state skips only the pause check. Choose and the weights still return nothing
        // without a state.
        if (state != null && f.Now < state.NextStartAt) return IdleBlock.Pause;
        return IdleBlock.None;
    }

    /// <summary>True when a chat may be triggered now: the commander is close, still and
    /// not busy, and the chat cooldown has lapsed. The chance roll is the caller's.</summary>
    public static bool ChatPossible(in IdleFacts f, IdleState state)
    {
        // A NaN still-time or distance fails here, so no chat happens.
        return f.Role != IdleRole.None && Finite(f.CommanderMeters) && f.CommanderMeters <= ChatMeters
            && f.CommanderStillSeconds >= ChatStillSeconds && !f.PlayerBusy && state != null && state.CanChat(f.Now);
    }

    /// <summary>
    /// The weight a sit gets in the free step's roll, 0 when it cannot happen now: it needs
    /// a seat or a fire, and its cooldown lapsed.
    /// </summary>
    public static double SitWeight(in IdleFacts f, IdleState state)
    {
        if ((!f.SeatAvailable && !f.FireAvailable) || state == null || f.Now < state.SitAllowedAt) return 0.0;
        var w = WeightSit;
        if (Evening(f.DayFraction)) w *= EveningSitFactor;
        // A repeat is much rarer than a first, but never impossible.
        if (state.Last == IdleActivity.Sit) w *= RepeatFactorSit;
        return w;
    }

    /// <summary>
    /// The weight a look gets, 0 when its cooldown has not lapsed or nothing is reachable.
    /// </summary>
    public static double LookWeight(in IdleFacts f, IdleState state)
    {
        if (!f.LookAvailable || state == null || f.Now < state.LookAllowedAt) return 0.0;
        var w = 45.0;
        if (state.Last == IdleActivity.Look) w *= RepeatFactorLook;
        return w;
    }

    /// <summary>
    /// Decide the free step given the gate has opened. `roll` carries the rolls already
    /// taken by the caller, so this stays pure. A chat comes first when possible, else a
    /// sit or a look by weight.
    /// </summary>
    public static IdleChoice Choose(in IdleFacts f, IdleState state, in IdleRoll roll, float chatChance)
    {
        if (state == null) return IdleChoice.None;
        // A chat is decided before the weights, so a successful chat roll preempts a sit or look
        // whatever their cooldowns.
        if (ChatPossible(in f, state) && roll.Chat < ClampChatChance(chatChance))
            return new IdleChoice(IdleActivity.Chat, IdleSitPlace.Seat, ChatDwellSeconds);

        var sit = SitWeight(in f, state);
        var look = LookWeight(in f, state);
        var total = sit + look;
        if (!(total > 0.0)) return IdleChoice.None;
        // Weighted pick between sit and look. With both at base weight, sit is 40 and look 45, so
        // total is 85 and a pick below 40/85, about 0.47, sits. In the evening sit is 64, so the
        // threshold rises to 64/109, about 0.59. Right after a sit it drops to 8, giving 8/53,
        // about 0.15.
        if (roll.Pick * total < sit)
            return new IdleChoice(IdleActivity.Sit, f.SeatAvailable ? IdleSitPlace.Seat : IdleSitPlace.Fire,
                (float)(SitMinimumSeconds + roll.Length * (SitMaximumSeconds - SitMinimumSeconds)));
        // Length is 4 s plus the roll times 5 s, so a roll of 0.5 looks 6.5 s.
        return new IdleChoice(IdleActivity.Look, IdleSitPlace.Seat, (float)(LookMinimumSeconds + roll.Length * (LookMaximumSeconds - LookMinimumSeconds)));
    }

    /// <summary>
    /// Pick one of the available look kinds by its weight and a 0..1 roll, returning its index
    /// 0..3 in the fixed order station, chest, fire, garden, or -1 when nothing is available.
    /// A burning fire weighs more.
    /// </summary>
    public static int PickLookKind(bool station, bool chest, bool fire, bool garden, bool fireBurning, double roll)
    {
        double wStation = station ? WeightStation : 0.0;
        double wChest = chest ? WeightChest : 0.0;
        // With all four kinds available and a burning fire, the weights are 30, 20, 37.5 and 25,
        // for a total of 112.5. A roll of 0.5 gives v = 56.25, which falls between 50 and 87.5 and
        // picks the fire.
        double wBurning = fire ? WeightFire * (fireBurning ? BurningFireFactor : 1.0) : 0.0;
        double wGarden = garden ? WeightGarden : 0.0;
        var total = wStation + wChest + wBurning + wGarden;
        if (!(total > 0.0)) return -1;
        // Clamps the roll so v stays in 0..total. A NaN or negative roll becomes 0. A roll of 1 or
        // more becomes just under 1, so v stays below total and always lands in a kind that is
        // available. A kind with weight 0 has an empty band and can never be returned.
        var v = (double.IsNaN(roll) || roll < 0.0 ? 0.0 : roll >= 1.0 ? 0.999999 : roll) * total;
        if (v < wStation) return 0;
        if (v < wStation + wChest) return 1;
        if (v < wStation + wChest + wBurning) return 2;
        return 3;
    }

    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
}

/// <summary>
/// The run, as plain state. The companion holds one of these between frames and steps it
/// every frame; this class only tracks where the run is and for how long.
/// </summary>
public sealed class IdleSession
{
    /// <summary>True from Begin until the run ends.</summary>
    public bool Active { get; private set; }
    /// <summary>Sit, Look or Chat while running; None otherwise.</summary>
    public IdleActivity Kind { get; private set; }
    /// <summary>What a sit has in hand: the seat or a fire.</summary>
    public IdleSitPlace Place { get; private set; }
    /// <summary>Walking, Settling or Dwelling.</summary>
    public IdlePhase Phase { get; private set; }

    public double StartedAt { get; private set; }
    /// <summary>NaN after Begin until the companion arrives.</summary>
    public double ArrivedAt { get; private set; }
    /// <summary>The dwell clock. A sit starts it once seated; other kinds at arrival.</summary>
    public double DwellStartedAt { get; private set; }
    public float DwellSeconds { get; private set; }
    /// <summary>How long the companion may spend walking, per activity.</summary>
    public double WalkBudget { get; private set; }
    public IdleInterrupt Interrupt { get; private set; }

    /// <summary>True once the walk is over.</summary>
    public bool SettleStarted { get { return Phase != IdlePhase.Walking; } }

    /// <summary>
    /// The triggering frame: the caller has already checked Gate and chosen the activity.
    /// </summary>
    public void Begin(IdleChoice choice, double now)
    {
        // A None choice leaves the session inactive, and Step then returns None.
        Active = choice.Activity != IdleActivity.None;
        Kind = choice.Activity;
        Place = choice.Place;
        Phase = IdlePhase.Walking;
        StartedAt = now;
        ArrivedAt = DwellStartedAt = double.NaN;
        // A negative length becomes 0.
        DwellSeconds = Math.Max(0f, choice.Seconds);
        Interrupt = IdleInterrupt.None;
        // A chat walks at most 15 s, and a sit or look at most 45 s.
        WalkBudget = choice.Activity == IdleActivity.Chat
            ? IdleActivityRules.ChatWalkBudgetSeconds
            : IdleActivityRules.WalkBudgetSeconds;
    }

    /// <summary>Drops the run without scoring it.</summary>
    public void Clear()
    {
        // Returns no IdleEnd, so no NoteEnded follows and no pause or cooldown is set. Place and
        // the times are left as they were.
        Active = false;
        Kind = IdleActivity.None;
        Phase = IdlePhase.Walking;
        Interrupt = IdleInterrupt.None;
    }

    /// <summary>The caller could not carry out the run: it ends as Failed.</summary>
    public IdleEnd Fail()
    {
        if (!Active) return IdleEnd.None;
        return Close(IdleEnd.Failed);
    }

    /// <summary>The run ends early because an interrupt fired.</summary>
    public IdleEnd Abort(IdleInterrupt why)
    {
        if (!Active) return IdleEnd.None;
        return Close(IdleEnd.Interrupted, why);
    }

    IdleEnd Close(IdleEnd end, IdleInterrupt why = IdleInterrupt.None)
    {
        // Only marks the run over. Scoring, pauses and cooldowns are up to the caller through
        // IdleState.NoteEnded.
        Active = false;
        Interrupt = why;
        return end;
    }

    /// <summary>
    /// What kills a run, read in this order:
    /// Disabled, Danger, Conversation, Order, ChooserJob, Bedtime, Weather, RoleChanged, Held, Gap;
    /// then TooFar, CommanderMoved, and for a chat CommanderGone, PlayerBusy.
    /// </summary>
    public static IdleInterrupt InterruptionOf(in IdleProgress p, IdleActivity kind)
    {
        if (!p.Enabled) return IdleInterrupt.Disabled;
        if (p.Danger) return IdleInterrupt.Danger;
        if (p.Conversation) return IdleInterrupt.Conversation;
        // A command from the player, or the companion's command prompt open.
        if (p.NewCommand || p.OrderOpen) return IdleInterrupt.Order;
        if (p.ChooserJob) return IdleInterrupt.ChooserJob;
        if (p.Bedtime) return IdleInterrupt.Bedtime;
        if (p.Raining) return IdleInterrupt.Weather;
        if (p.RoleChanged) return IdleInterrupt.RoleChanged;
        if (p.Held) return IdleInterrupt.Held;
        if (p.Gap) return IdleInterrupt.Gap;
        if (p.TooFar) return IdleInterrupt.TooFar;
        if (p.CommanderMoved) return IdleInterrupt.CommanderMoved;
        if (kind == IdleActivity.Chat)
        {
            if (p.CommanderGone) return IdleInterrupt.CommanderGone;
            if (p.PlayerBusy) return IdleInterrupt.PlayerBusy;
        }
        return IdleInterrupt.None;
    }

    /// <summary>
    /// One decision tick while Active. Walking: a stall fails, arrival starts a settle for a
    /// sit or the dwell otherwise, and running over the walk budget times out. Settling:
    /// seated starts the dwell, else Failed after the settle budget. Dwelling: a sit that
    /// stood up or a dwell that ran its time ends Done.
    /// </summary>
    public IdleEnd Step(in IdleProgress p)
    {
        if (!Active) return IdleEnd.None;

        // A NaN or backwards clock ends the run as a Gap interrupt before anything else is read.
        var since = p.Now - StartedAt;
        // A clock that went backwards ends the run.
        if (double.IsNaN(since) || since < 0.0) return Close(IdleEnd.Interrupted, IdleInterrupt.Gap);

        // Interrupts are read before any phase progress. An arrival on the same frame as danger,
        // or as any other interrupt, still ends the run Interrupted.
        var interrupt = InterruptionOf(in p, Kind);
        if (interrupt != IdleInterrupt.None) return Close(IdleEnd.Interrupted, interrupt);

        switch (Phase)
        {
            case IdlePhase.Walking:
                // A stall is checked before arrival, and arrival before the budget. An arrival on
                // the frame the budget runs out still counts as arrived.
                if (p.Stalled) return Close(IdleEnd.Failed);
                if (p.Arrived)
                {
                    ArrivedAt = p.Now;
                    if (Kind == IdleActivity.Sit) { Phase = IdlePhase.Settling; return IdleEnd.None; }
                    Phase = IdlePhase.Dwelling;
                    DwellStartedAt = p.Now;
                    return IdleEnd.None;
                }
                // The budget runs from StartedAt, not from the last progress. A chat begun at 100
                // s times out on the first step after 115 s.
                if (since > WalkBudget) return Close(IdleEnd.TimedOut);
                return IdleEnd.None;
            case IdlePhase.Settling:
                if (p.Seated) { Phase = IdlePhase.Dwelling; DwellStartedAt = p.Now; return IdleEnd.None; }
                // The settle budget runs from arrival. A sit that arrives at 140 s fails on the
                // first step after 148 s if it is still not seated.
                if (p.Now - ArrivedAt > IdleActivityRules.SettleBudgetSeconds) return Close(IdleEnd.Failed);
                return IdleEnd.None;
        }

        // A sit that stood up ends Done, however early in its dwell.
        if (Kind == IdleActivity.Sit && p.StoodUp) return Close(IdleEnd.Done);
        // A dwell of 0 ends on the first Dwelling step after the one that set DwellStartedAt.
        if (p.Now - DwellStartedAt >= DwellSeconds) return Close(IdleEnd.Done);
        return IdleEnd.None;
    }
}

/// <summary>
/// Maps a biome name to the biome a look states, for speech.
/// </summary>
public static class IdleBiomes
{
    /// <summary>The enum member for a name, or Unknown. Case-insensitive exact match.</summary>
    public static IdleBiome Of(string name)
    {
        if (string.IsNullOrEmpty(name)) return IdleBiome.Unknown;
        // An exact name match, ignoring case only. Unknown is skipped.
        foreach (IdleBiome b in Enum.GetValues(typeof(IdleBiome)))
            if (b != IdleBiome.Unknown && string.Equals(b.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return b;
        return IdleBiome.Unknown;
    }
}

/// <summary>
/// What the companion did today, for the day's line. Plain data. Counts and amounts cap
/// rather than count on, so no number in a line can overflow.
/// </summary>
public sealed class IdleDeedLog
{
    public const int DeedCount = 13;
    const int Cap = 99999;

    /// <summary>How many times a job was done today, 0 for a different day.</summary>
    public int Times(int today, IdleDeed deed) { return today == day && Valid(deed) ? times[(int)deed] : 0; }
    /// <summary>Today's total for a job, 0 for a different day.</summary>
    public int Amount(int today, IdleDeed deed) { return today == day && Valid(deed) ? amounts[(int)deed] : 0; }
    /// <summary>
    /// Starts at 1 to skip None at index 0. A stale day counts 0.
    /// </summary>
    public int Distinct(int today) { var n = 0; for (var i = 1; i < DeedCount; i += 1) if (today == day && times[i] > 0) n += 1; return n; }
    /// <summary>The most recently done job today. False before the first of the day and
    /// on a stale day.</summary>
    public bool TryNewest(int today, out IdleDeed deed) { deed = IdleDeed.None; if (today != day) return false; var seq = 0; for (var i = 1; i < DeedCount; i += 1) if (times[i] > 0 && this.seq[i] > seq) { seq = this.seq[i]; deed = (IdleDeed)i; } return deed != IdleDeed.None; }

    /// <summary>The day's jobs in deed order, for the day's line and the scan.
    /// "nothing yet" before the first of the day.</summary>
    public string Summary(int today)
    {
        var sb = new StringBuilder();
        for (var i = 1; i < DeedCount; i += 1)
        {
            // A stale day yields "nothing yet".
            if (today != day || times[i] <= 0) continue;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(((IdleDeed)i).ToString().ToLowerInvariant()).Append(' ')
              .Append(times[i].ToString(CultureInfo.InvariantCulture)).Append('x');
            // An entry reads as the lowercased deed name, the count and "x", then "/" and the
            // amount when it is above 0, as in "3x/12".
            if (amounts[i] > 0) sb.Append('/').Append(amounts[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.Length == 0 ? "nothing yet" : sb.ToString();
    }

    readonly int[] times = new int[DeedCount];
    readonly int[] amounts = new int[DeedCount];
    readonly int[] totals = new int[DeedCount];
    readonly int[] seq = new int[DeedCount];
    readonly bool[] haveTotal = new bool[DeedCount];
    /// <summary>
    /// Add and NoteTotal reject a negative day, so int.MinValue never matches a real one.
    /// </summary>
    int day = int.MinValue;
    int clock;

    /// <summary>The day the counts are of, or int.MinValue before any.</summary>
    public int Day { get { return day; } }

    /// <summary>Forget everything.</summary>
    public void Clear()
    {
        Array.Clear(times, 0, DeedCount);
        Array.Clear(amounts, 0, DeedCount);
        Array.Clear(totals, 0, DeedCount);
        Array.Clear(seq, 0, DeedCount);
        Array.Clear(haveTotal, 0, DeedCount);
        day = int.MinValue;
        clock = 0;
    }

    static bool Valid(IdleDeed deed) { return deed > IdleDeed.None && deed < (IdleDeed)DeedCount; }

    /// <summary>Forget yesterday's counts at the first job of a new day. Standing totals
    /// are kept.</summary>
    void Roll(int today) { if (today == day) return; Array.Clear(times, 0, DeedCount); Array.Clear(amounts, 0, DeedCount); Array.Clear(seq, 0, DeedCount); day = today; }

    /// <summary>One job done, with the amount it brought in. Negative amounts count as 0.</summary>
    public void Add(int today, IdleDeed deed, int amount)
    {
        if (today < 0 || !Valid(deed)) return;
        Roll(today);
        var i = (int)deed;
        times[i] = Math.Min(Cap, times[i] + 1);
        // Sums in long so a large amount cannot overflow before the 99999 cap.
        amounts[i] = (int)Math.Min(99999L, (long)amounts[i] + (long)Math.Max(0, amount));
        // The clock orders deeds by recency for TryNewest. Yesterday's seq values are cleared when
        // the day rolls.
        seq[i] = ++clock;
    }

    /// <summary>A standing total seen somewhere. Only the growth counts, so a pile that
    /// keeps being seen does not keep being claimed.</summary>
    public void NoteTotal(int today, IdleDeed deed, int total)
    {
        if (today < 0 || !Valid(deed)) return;
        Roll(today);
        var i = (int)deed;
        // The first sighting only sets the baseline and claims nothing.
        if (!haveTotal[i]) { haveTotal[i] = true; totals[i] = total; return; }
        // Only growth is claimed. With a baseline of 40, seeing 55 adds one time and 15 to the
        // amount.
        if (total > totals[i]) { times[i] = Math.Min(Cap, times[i] + 1); amounts[i] = (int)Math.Min(99999L, (long)amounts[i] + (long)(total - totals[i])); seq[i] = ++clock; }
        // The baseline also follows a drop. After a fall to 50, a later 60 claims 10.
        totals[i] = total;
    }
}

// What the companion sees around it when choosing a chat line.
public struct IdleChatContext
{
    public int Day;
    public IdleTexts.DayPart Part;
    public bool RainOutside;
    public bool Cold;
    public bool UnderRoof;
    public IdleBiome Biome;
    public IdleWarn Warnings;
    /// <summary>What was done this day, or null.</summary>
    public IdleDeedLog Deeds;

    /// <summary>The context on one line, for the log.</summary>
    public string Describe()
    {
        return "part=" + Part + " rain=" + RainOutside + " roof=" + UnderRoof
            + " cold=" + Cold + " biome=" + Biome + " warn=" + Warnings
            + " deeds=" + (Deeds != null ? Deeds.Summary(Day) : "n/a");
    }
}

public readonly struct IdleChatCandidate
{
    public string Key { get; }
    /// <summary>The topic being reported, and how big it was when told. Empty for lines
    /// that have nothing to compare against.</summary>
    public string Topic { get; }
    public int Measure { get; }
    public int Amount { get; }
    public double Weight { get; }

    /// <summary>
    /// The default empty topic is ignored by both Told and NoteTold.
    /// </summary>
    public IdleChatCandidate(string key, double weight, string topic = "", int measure = 0, int amount = 0)
    {
        Key = key;
        Weight = weight;
        Topic = topic;
        Measure = measure;
        Amount = amount;
    }
}
