/*
 * Decides, once per call, what a companion on a trip away from home does next, returning a
 * decision with an action, reason, urgency, block, retry flag and text id with arguments. Decide
 * runs Core, which tries its checks in a fixed order (death, repeated deaths, a stopped campaign,
 * no path home, threats, weather, food, committed movement, reasons to leave, the periodic report)
 * and returns the first decision that fires, then lets AttachReport add a progress report to a
 * quiet decision. All memory between calls lives in the GuardianState passed in, which the helpers
 * read and change in place. Mode and ModeReason in that state select which later checks can apply.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// Decides what the companion does on a trip away from home: death handling, safety, weather, food,
/// committed movement (returning, depositing, resting, waiting for morning), leaving for home, and the
/// periodic report. Every decision carries its reason, an urgency, a block and the text to say.
/// Pure given (input, state, policy); the state is updated in place.
/// </summary>
public static class GuardianRules
{
    /// <summary>
    /// Entry point. Null input or state throws; a null policy falls back to a new default
    /// GuardianPolicy for this call only. Core must run before AttachReport, because the report
    /// check reads the mode that Core has just set.
    /// </summary>
    public static GuardianDecision Decide(GuardianInput i, GuardianState s, GuardianPolicy? policy = null)
    {
        if (i == null)
        {
            throw new ArgumentNullException(nameof(i));
        }

        if (s == null)
        {
            throw new ArgumentNullException(nameof(s));
        }

        var p = policy ?? new GuardianPolicy();
        var d = Core(i, s, p);
        AttachReport(d, i, s, p);
        return d;
    }

    /// <summary>
    /// Adds a periodic report to a decision that is not itself a report, a death hand-off or a
    /// question, and has urgency below 2. It skips the Out mode because Core's last step already
    /// reports there; it also skips Stopped and AtHome. So the added report only rides on
    /// Returning, Depositing, Resting, NightWaiting and Sheltering decisions.
    /// </summary>
    private static void AttachReport(GuardianDecision d, GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        if (d.Action == GuardianAction.Report || d.Action == GuardianAction.HandToDeath
            || d.Action == GuardianAction.AskPlayer || d.Urgency >= 2)
        {
            return;
        }

        // No report during the first 30 seconds of a trip, so a report does not fire as soon as
        // the trip starts.
        if (s.Mode == GuardianMode.Out || s.Mode == GuardianMode.Stopped || s.Mode == GuardianMode.AtHome
            || i.TripSeconds < 30)
        {
            return;
        }

        // The interval depends on whether the commander is near. Both this method and Core's
        // report step stamp LastReportAt, so a report from either path resets the shared clock.
        var every = i.CommanderNear ? p.ReportSeconds : p.ReportAwaySeconds;
        if (i.Now - s.LastReportAt < every)
        {
            return;
        }

        s.LastReportAt = i.Now;
        s.Reports++;
        ReportParts(i, out var rid, out var rargs);
        d.ReportId = rid;
        d.ReportArgs = rargs;
    }

    /// <summary>
    /// Ordered checks. Each one either returns a decision or falls through to the next. Moving a
    /// check changes what wins when several apply at once; for example, a threat outranks a storm,
    /// and a storm outranks eating.
    /// </summary>
    private static GuardianDecision Core(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // The first call of a trip starts the trip clock at Now.
        if (double.IsNaN(s.OutSince))
        {
            s.OutSince = i.Now;
        }

        // If the clock has moved backwards (Now before WindowStart), the window restarts at Now
        // instead of growing a negative age.
        if (double.IsNaN(s.WindowStart) || i.Now < s.WindowStart)
        {
            s.WindowStart = i.Now;
        }

        // When the loop window runs out, the return and deposit counts restart.
        // ProgressAtLastReturn -1 means any progress of 0 or more counts as progress. SameReason
        // and LastReason are not cleared here.
        if (i.Now - s.WindowStart > p.LoopWindowSeconds)
        {
            // An old window does not count against the new one.
            s.WindowStart = i.Now;
            s.Returns = 0;
            s.Deposits = 0;
            s.ProgressAtLastReturn = -1;
        }

        // Dead: the death recovery mission takes over.
        if (i.Dead)
        {
            // Death checks come before every other check, even a stopped campaign. The Dead reason
            // stored here is what lets the stopped branch below resume once the body is alive
            // again.
            s.Mode = GuardianMode.Stopped;
            s.ModeReason = GuardianReason.Dead;
            s.ModeSince = i.Now;
            return Make(GuardianAction.HandToDeath, GuardianReason.Dead, 3, CampaignBlock.Dead, true,
                "the body is dead: the death recovery mission takes over", "guard.dead");
        }

        // Repeated deaths end the campaign until a human decides.
        if (i.DeathCount >= p.DeathsBeforeAsk)
        {
            // Checked on every call, so a stopped or dead-recovered campaign still asks again
            // while the death count stays at or above the limit.
            s.Mode = GuardianMode.Stopped;
            s.ModeReason = GuardianReason.RepeatedDeaths;
            s.ModeSince = i.Now;
            return Make(GuardianAction.AskPlayer, GuardianReason.RepeatedDeaths, 3, CampaignBlock.RepeatedDeath,
                false, $"died {i.DeathCount} times in this campaign", "ready.ask.deaths", i.DeathCount);
        }

        // A stopped campaign carries on only when its own reason is gone — never just because time passed.
        if (s.Mode == GuardianMode.Stopped)
        {
            // Only the Dead stop clears itself. The mode returns to Out and the trip clock
            // restarts, then this same call falls through to the remaining checks instead of
            // returning.
            if (s.ModeReason == GuardianReason.Dead)
            {
                // The body is alive again: the campaign picks up where it stood.
                s.Mode = GuardianMode.Out;
                s.ModeReason = GuardianReason.None;
                s.OutSince = i.Now;
            }
            else
            {
                // Every other stop keeps asking the player on each call, with text that matches
                // its stored reason; the mode stays Stopped.
                if (s.ModeReason == GuardianReason.RepeatedDeaths)
                {
                    return Make(GuardianAction.AskPlayer, GuardianReason.RepeatedDeaths, 3, CampaignBlock.RepeatedDeath,
                        false, $"died {i.DeathCount} times in this campaign", "ready.ask.deaths", i.DeathCount);
                }

                if (s.ModeReason == GuardianReason.DepositRefused)
                {
                    return Make(GuardianAction.AskPlayer, GuardianReason.DepositRefused, 2, CampaignBlock.NeedHelp,
                        false, "the home chest refused the loot", "ready.ask.chest");
                }

                if (s.ModeReason == GuardianReason.NoPath)
                {
                    return NoPath(i);
                }

                // AskHome stores Loop as the reason, so a missing home point is told apart from a
                // real loop here by reading HomeKnown again.
                if (!i.HomeKnown)
                {
                    return Make(GuardianAction.AskPlayer, GuardianReason.Loop, 2, CampaignBlock.NeedHelp,
                        false, "no home point to go back to", "ready.ask.home");
                }

                return Make(GuardianAction.AskPlayer, GuardianReason.Loop, 2, CampaignBlock.NoProgress,
                    false, $"turned back {s.Returns} times without progress", "guard.askstop", s.Returns,
                    ReadinessTexts.Get("guard.why.loop"));
            }
        }

        // No way home: stop and ask instead of retrying the same walk.
        if (i.HomeUnreachable)
        {
            // An unreachable home stops the campaign with NoPath, so later calls land in the
            // stopped branch and repeat the question instead of retrying the walk.
            s.Mode = GuardianMode.Stopped;
            s.ModeReason = GuardianReason.NoPath;
            s.ModeSince = i.Now;
            return NoPath(i);
        }

        // Safety before everything else while a threat is near.
        if (i.ThreatNear)
        {
            // Threatened can return null (no retreat and nothing to eat); the other checks then
            // still run.
            var thr = Threatened(i, s, p);
            if (thr != null)
            {
                return thr;
            }
        }

        // Cold and storms come next.
        var weather = Weather(i, s, p);

        // Weather returns null when neither cold nor storm applies, or when a storm meets
        // committed movement.
        if (weather != null)
        {
            return weather;
        }

        // Food can start a meal, go home after the no-food grace time, or go home while the
        // running food still covers the walk.
        var feed = Food(i, s, p);
        if (feed != null)
        {
            return feed;
        }

        // Committed movement completes before anything new is decided.
        var latched = Latched(i, s, p);
        // Latched only does something for Returning, AtHome, Depositing, Resting and NightWaiting;
        // for every other mode it returns null.
        if (latched != null)
        {
            return latched;
        }

        // Leave acts only in Out mode. It may switch to Resting, Depositing, NightWaiting or
        // Returning.
        var leave = Leave(i, s, p);
        if (leave != null)
        {
            return leave;
        }

        // Nothing is wrong: the periodic report still fires on its own clock.
        var every = i.CommanderNear ? p.ReportSeconds : p.ReportAwaySeconds;
        // The report fires only in Out mode after 30 trip seconds, once the interval for the
        // commander's distance has passed; otherwise the decision is Keep.
        if (i.Now - s.LastReportAt >= every && s.Mode == GuardianMode.Out && i.TripSeconds >= 30)
        {
            s.LastReportAt = i.Now;
            s.Reports++;
            return Report(i);
        }

        return GuardianDecision.Keep();
    }

    /// <summary>
    /// A threat is near. Retreat when health is at the retreat line (unless a heal can be eaten above the
    /// critical line), when the next expected hit could be fatal, when gear is broken, or when outnumbered
    /// under 60 % health; otherwise eat when hurt and a heal is ready.
    /// </summary>
    private static GuardianDecision? Threatened(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Eating is an option only below HealEatBelow with healing food carried, eating allowed
        // both by the world and right now, and the eat cooldown and any refusal pause over.
        var canEat = i.HealthRatio < p.HealEatBelow
            && i.HealingFoodCarried && i.EatingPermitted && i.CanEatNow && EatReady(i, s, p);

        // No observed hit gives no estimate.
        var hit = i.ExpectedHit > 0 ? i.ExpectedHit : 0f;
        // Outnumbered means three or more enemies, or two or more whose expected hits, times 1.5,
        // reach the current health. Example: 2 enemies, max health 100, ratio 0.5, hit 20 gives
        // 20*2*1.5 = 60 >= 50, so crowd is true.
        var crowd = i.Enemies >= 3 ||
                    (i.Enemies >= 2 && i.MaxHealth > 0 && hit * i.Enemies * 1.5f >= i.HealthRatio * i.MaxHealth);
        // Broken armor counts only while an activity is set; a broken weapon always counts.
        var gearGone = i.WeaponBroken || (i.ArmorBroken && i.Activity != ReadinessActivity.None);
        var retreatHurt = i.HealthRatio <= p.RetreatHealthWithThreat;
        // Fatal means current health is at most 1.25 hits. Example: max 100, ratio 0.2, hit 20
        // gives 20 <= 25, so the next hit counts as fatal. With no observed hit this is always
        // false.
        var oneMoreHitFatal =
            i.MaxHealth > 0 && hit > 0 && i.HealthRatio * i.MaxHealth <= hit * 1.25f;

        // Being at the retreat line forces a retreat unless a heal can be eaten while health is
        // still above the critical line. A fatal next hit, broken gear, or a crowd below 60 %
        // health retreats regardless.
        if ((retreatHurt && !(canEat && i.HealthRatio > p.CriticalHealth)) || oneMoreHitFatal || gearGone
            || (crowd && i.HealthRatio < 0.6f))
        {
            // Broken gear names the reason first. A crowd above the retreat line is Outnumbered.
            // Anything else, including a fatal next hit, is LowHealth.
            var r = gearGone ? GuardianReason.GearBroken : crowd && !retreatHurt ? GuardianReason.Outnumbered
                : GuardianReason.LowHealth;
            // Urgency 3 at or below the critical line or when the next hit is fatal, otherwise 2.
            return Make(GuardianAction.Retreat, r,
                i.HealthRatio <= p.CriticalHealth || oneMoreHitFatal ? 3 : 2, CampaignBlock.Unsafe, true,
                $"threat near: {ReasonText(r)}, health {Pct(i.HealthRatio)}", "guard.retreat",
                PctInt(i.HealthRatio));
        }

        if (canEat)
        {
            return EatDecision(i, s, p, GuardianReason.LowHealth);
        }

        return null;
    }

    private static GuardianDecision? Weather(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Cold is either the freezing flag or a warmth need. Storms inside a dungeon are ignored.
        var cold = i.Freezing || i.Need == SurvivalNeed.SeekWarmth;
        var storm = i.Weather == CampaignWeather.Storm && !i.InDungeon;

        if (!cold && !storm)
        {
            // With the weather gone, a shelter ends by itself: the mode goes back to Out and a
            // resume is returned.
            if (s.Mode == GuardianMode.Sheltering)
            {
                s.Mode = GuardianMode.Out;
                s.ModeReason = GuardianReason.None;
                return Resume(i, s, GuardianReason.Resumed);
            }

            return null;
        }

        // A storm does not interrupt committed movement; freezing does.
        if (!cold && (s.Mode == GuardianMode.Returning || s.Mode == GuardianMode.AtHome
            || s.Mode == GuardianMode.Depositing || s.Mode == GuardianMode.NightWaiting))
        {
            return null;
        }

        // home means already within arrival range; khoHome means within the shelter-return range.
        // Both need a known home and a known distance.
        var home = i.HomeKnown && !float.IsNaN(i.DistanceFromHome)
            && i.DistanceFromHome <= p.ArrivalMeters;
        var khoHome = i.HomeKnown && !float.IsNaN(i.DistanceFromHome)
            && i.DistanceFromHome <= p.ShelterReturnMaxMeters;

        // A storm with home close enough: go home instead of sheltering in the open.
        if (storm && !cold && khoHome && !home && s.Mode == GuardianMode.Out)
        {
            return GoHome(i, s, p, GuardianReason.Storm, CampaignBlock.Weather, "guard.why.storm");
        }

        // The mode and ModeSince are set only on entry, so ModeSince keeps the time sheltering
        // began across repeated calls.
        if (s.Mode != GuardianMode.Sheltering)
        {
            s.Mode = GuardianMode.Sheltering;
            s.ModeReason = cold ? GuardianReason.Freezing : GuardianReason.Storm;
            s.ModeSince = i.Now;
        }

        // Urgency 3 only for cold with health under half; a storm stays at 2.
        return Make(GuardianAction.Sheltering, cold ? GuardianReason.Freezing : GuardianReason.Storm,
            cold && i.HealthRatio < 0.5f ? 3 : 2, CampaignBlock.Weather, true,
            cold ? "freezing: shelter and warmth first" : "a storm: shelter until it passes", "guard.shelter");
    }

    private static GuardianDecision? Food(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // foodRunning is true only when a running food will end within EatRefreshSeconds; a NaN
        // time-left never counts.
        var foodRunning = i.ActiveFoods > 0 && !float.IsNaN(i.ActiveFoodSecondsLeft)
            && i.ActiveFoodSecondsLeft <= p.EatRefreshSeconds;
        // ActiveFoods -1 (not read) also counts as no food running.
        var noFoodRunning = i.ActiveFoods <= 0;

        // Eat when no food is running or the running food is about to end.
        if (i.FoodUnits > 0 && i.EatingPermitted && i.CanEatNow
            && i.Activity != ReadinessActivity.None && (noFoodRunning || foodRunning) && EatReady(i, s, p))
        {
            // The reason tells an ending running food (FoodActiveEnds) apart from no food running
            // at all (FoodOut).
            return EatDecision(i, s, p, foodRunning ? GuardianReason.FoodActiveEnds : GuardianReason.FoodOut);
        }

        // Out of food with nothing running starts a grace timer on the first such call and keeps
        // it through later calls.
        if (noFoodRunning && i.FoodUnits <= 0)
        {
            if (double.IsNaN(s.NoFoodSince))
            {
                s.NoFoodSince = i.Now;
            }

            // After the grace time, go home; not while already Returning or AtHome, not without a
            // home, and not with no activity.
            if (i.Now - s.NoFoodSince >= p.FoodGraceSeconds
                && i.Activity != ReadinessActivity.None
                && s.Mode != GuardianMode.Returning && s.Mode != GuardianMode.AtHome && i.HomeKnown)
            {
                return GoHome(i, s, p, GuardianReason.FoodOut, CampaignBlock.NotReady, "guard.why.nofood");
            }

            return null;
        }

        // Reached only when food is running or carried, so the grace timer restarts from zero the
        // next time both run out.
        s.NoFoodSince = double.NaN;

        // Nothing left to eat: head home while the running food still covers the walk.
        if (i.FoodUnits <= 0 && i.ActiveFoods > 0 && !float.IsNaN(i.ActiveFoodSecondsLeft) && i.HomeKnown
            && !float.IsNaN(i.DistanceFromHome) && NeedsFood(i.Activity)
            && s.Mode == GuardianMode.Out
            && i.ActiveFoodSecondsLeft <= WalkSeconds(i, p) * p.HomeMargin + p.FoodMarginSeconds)
        {
            return GoHome(i, s, p, GuardianReason.FoodShort, CampaignBlock.NotReady, "guard.why.nofood");
        }

        return null;
    }

    private static bool NeedsFood(ReadinessActivity a) => a != ReadinessActivity.None;

    /// <summary>
    /// Both the cooldown since the last eat and any refusal pause must be over.
    /// </summary>
    private static bool EatReady(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        return i.Now - s.LastEatAt >= p.EatCooldownSeconds && i.Now >= s.EatPausedUntil;
    }

    private static GuardianDecision EatDecision(GuardianInput i, GuardianState s, GuardianPolicy p, GuardianReason reason)
    {
        // A recent attempt that did not raise the active food count counts as a refusal; too many
        // refusals pause eating for a while.
        if (s.ActiveFoodsAtEat >= 0 && i.ActiveFoods <= s.ActiveFoodsAtEat
            && !(i.Now - s.LastEatAt > 120))
        {
            s.EatRefusals++;
            if (s.EatRefusals >= p.MaxEatRefusals)
            {
                s.EatPausedUntil = i.Now + p.EatRefusalPauseSeconds;
            }
        }
        else if (s.ActiveFoodsAtEat >= 0 && i.ActiveFoods > s.ActiveFoodsAtEat)
        {
            // Any rise in active foods since the last eat clears the refusal count.
            s.EatRefusals = 0;
        }

        // The count recorded here is the baseline for the next call's refusal check.
        s.ActiveFoodsAtEat = i.ActiveFoods;
        s.LastEatAt = i.Now;
        s.Eats++;
        return Make(GuardianAction.Eat, reason, i.HealthRatio < p.CriticalHealth ? 3 : 1, CampaignBlock.None, true,
            "eat through the automatic food rules", "guard.eat");
    }

    /// <summary>
    /// A committed movement (returning, depositing, resting, waiting for morning) continues until it is
    /// done or its reason is gone.
    /// </summary>
    private static GuardianDecision? Latched(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Each case either keeps the committed action, finishes it by changing the mode, or ends
        // it when its reason is gone.
        switch (s.Mode)
        {
            case GuardianMode.Returning:
                // Losing the home point while returning stops the campaign and asks for one.
                if (!i.HomeKnown)
                {
                    return AskHome(i, s);
                }

                // Arrival turns Returning into AtHome; an unknown distance keeps the walk going.
                if (!float.IsNaN(i.DistanceFromHome) && i.DistanceFromHome <= p.ArrivalMeters)
                {
                    s.Mode = GuardianMode.AtHome;
                    s.ModeSince = i.Now;
                    return AtHome(i, s, GuardianReason.Arrived);
                }

                // Keeps going home under the stored reason; the block is taken from that reason
                // through BlockOf.
                return Make(GuardianAction.GoHome, s.ModeReason, 1, BlockOf(s.ModeReason),
                    true, $"still on the way home: {ReasonText(s.ModeReason)}", "guard.home", WhyText(s.ModeReason, i));

            // While the mode stays AtHome, every call that reaches here returns Continue with
            // AtHome set and changes no state.
            case GuardianMode.AtHome:
                // Sitting at home is a state, not an action: continue.
                return new GuardianDecision
                {
                    Action = GuardianAction.Continue,
                    Reason = GuardianReason.Arrived,
                    AtHome = true,
                    Detail = "at home",
                };

            case GuardianMode.Depositing:
                // A chest refusal stops the campaign with DepositRefused, which the stopped branch
                // in Core keeps asking about.
                if (i.DepositRefused)
                {
                    s.Mode = GuardianMode.Stopped;
                    s.ModeReason = GuardianReason.DepositRefused;
                    s.ModeSince = i.Now;
                    return Make(GuardianAction.AskPlayer, GuardianReason.DepositRefused, 2, CampaignBlock.NeedHelp,
                        false, "the home chest refused the loot", "ready.ask.chest");
                }

                // Enough free slots and a light enough pack end depositing and resume the trip.
                if (i.FreeSlots >= p.ResumeFreeSlots && i.WeightRatio <= p.ResumeWeight)
                {
                    s.Mode = GuardianMode.Out;
                    s.ModeReason = GuardianReason.None;
                    return Resume(i, s, GuardianReason.Resumed);
                }

                // Both branches return Deposit; only the detail text differs between standing at
                // the chest and walking to it.
                if (!float.IsNaN(i.DistanceFromHome) && i.DistanceFromHome <= p.ArrivalMeters)
                {
                    return Make(GuardianAction.Deposit, GuardianReason.PackFull, 1, CampaignBlock.None, true,
                        "unloading at the home chest", "guard.deposit", WhyText(GuardianReason.PackFull, i));
                }

                // Still on the way to the chest.
                return Make(GuardianAction.Deposit, GuardianReason.PackFull, 1, CampaignBlock.None, true,
                    "on the way to the home chest", "guard.deposit", WhyText(GuardianReason.PackFull, i));

            case GuardianMode.Resting:
                // Resting ends only when health and stamina both reach their resume lines.
                if (i.HealthRatio >= p.ResumeHealth && i.StaminaRatio >= p.ResumeStamina)
                {
                    s.Mode = GuardianMode.Out;
                    s.ModeReason = GuardianReason.None;
                    return Resume(i, s, GuardianReason.Resumed);
                }

                // Night or dusk can turn a rest into waiting at home or walking home.
                var timeRest = TimeAdvice(i, s, p);
                if (timeRest != null)
                {
                    return timeRest;
                }

                return Make(GuardianAction.Rest, GuardianReason.NeedRest, 1, CampaignBlock.NotReady, true,
                    $"resting until health {Pct(p.ResumeHealth)} and stamina {Pct(p.ResumeStamina)}", "");

            case GuardianMode.NightWaiting:
                // Waiting at home for day: out only when it is genuinely morning.
                if (!float.IsNaN(i.DayFraction) && i.DayFraction >= p.MorningFraction
                    && i.DayFraction < 0.52000004f && !i.IsNight)
                {
                    s.Mode = GuardianMode.Out;
                    s.ModeReason = GuardianReason.None;
                    return Resume(i, s, GuardianReason.Resumed);
                }

                return Make(GuardianAction.NightWait, GuardianReason.Night, 1, CampaignBlock.Night, true,
                    "waiting for morning", "guard.sleep");
        }

        return null;
    }

    private static GuardianDecision? Leave(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Reasons to leave are checked only while Out, so committed movement is never replaced
        // here.
        if (s.Mode != GuardianMode.Out)
        {
            return null;
        }

        // Recover before doing anything else.
        if (i.Need == SurvivalNeed.Recover || i.HealthRatio < p.LowHealth || i.StaminaRatio < 0.2f)
        {
            // With no food running and none to eat, low health goes home instead of resting in place.
            var khoAny = i.ActiveFoods > 0 || (i.FoodUnits > 0 && i.EatingPermitted);

            // Low health with no food goes home. Any other recover case, including low stamina
            // alone, rests in place.
            if (i.HealthRatio < p.LowHealth && !khoAny && i.HomeKnown)
            {
                return GoHome(i, s, p, GuardianReason.LowHealth, CampaignBlock.NotReady, "guard.why.lowhp",
                    PctInt(i.HealthRatio));
            }

            s.Mode = GuardianMode.Resting;
            s.ModeReason = GuardianReason.NeedRest;
            s.ModeSince = i.Now;
            return Make(GuardianAction.Rest, GuardianReason.NeedRest, 1, CampaignBlock.NotReady, true,
                $"health {Pct(i.HealthRatio)}, stamina {Pct(i.StaminaRatio)}: recover first", "");
        }

        // Broken armor goes home when the activity needs gear.
        if (i.ArmorBroken && NeedsGear(i.Activity) && i.HomeKnown)
        {
            return GoHome(i, s, p, GuardianReason.GearBroken, CampaignBlock.NotReady, "guard.why.armor");
        }

        // A broken weapon goes home for a new one.
        if (i.WeaponBroken && i.HomeKnown)
        {
            return GoHome(i, s, p, GuardianReason.GearBroken, CampaignBlock.NotReady, "guard.why.armor");
        }

        if (i.ToolRequired && i.ToolBroken && i.HomeKnown)
        {
            return GoHome(i, s, p, GuardianReason.ToolBroken, CampaignBlock.MissingTool, "guard.why.tool");
        }

        // Ranged work with no arrows and no melee fallback goes home.
        if (i.RangedNeeded && i.Arrows <= 0 && !i.HasMeleeFallback && i.HomeKnown)
        {
            return GoHome(i, s, p, GuardianReason.NoAmmo, CampaignBlock.NotReady, "guard.why.noammo");
        }

        // Room for the loot, or go home to put it away.
        if (i.FreeSlots <= p.DepositFreeSlots || i.WeightRatio >= p.DepositWeight || i.Overloaded
            || i.Need == SurvivalNeed.UnloadInventory)
        {
            // Depositing needs a known home and chest and no refusal. Without a chest it falls
            // back to GoHome; without a home nothing happens here.
            if (i.HomeKnown && i.HomeChestKnown && !i.DepositRefused)
            {
                // The loop check runs before committing, so a deposit that would be one return too
                // many stops and asks instead.
                if (LoopExceeded(i, s, p))
                {
                    return Loop(i, s, p);
                }

                s.Mode = GuardianMode.Depositing;
                s.ModeReason = GuardianReason.PackFull;
                s.ModeSince = i.Now;
                // A deposit counts as a return and records progress, like GoHome, but does not
                // touch SameReason.
                s.Deposits++;
                s.Returns++;
                s.ProgressAtLastReturn = i.Progress;
                return Make(GuardianAction.Deposit, GuardianReason.PackFull, 1, CampaignBlock.None, true,
                    "pack full: unload at the home chest and come back", "guard.deposit",
                    WhyText(i.Overloaded ? GuardianReason.Overloaded : GuardianReason.PackFull, i));
            }

            if (i.HomeKnown)
            {
                return GoHome(i, s, p, i.Overloaded ? GuardianReason.Overloaded : GuardianReason.PackFull,
                    CampaignBlock.NotReady, "guard.why.overload");
            }
        }

        // Night and dusk.
        var time = TimeAdvice(i, s, p);
        if (time != null)
        {
            return time;
        }

        // Trip time blown far past the plan: come home with what is there.
        if (i.PlannedSeconds > 0 && i.TripSeconds > i.PlannedSeconds * p.TripTimeFactor && i.HomeKnown)
        {
            return GoHome(i, s, p, GuardianReason.TripTime, CampaignBlock.BudgetTime, "guard.why.time");
        }

        return null;
    }

    /// <summary>
    /// Night and dusk: when home is close enough, wait at home for morning or go home before it gets dark.
    /// </summary>
    private static GuardianDecision? TimeAdvice(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // No advice inside a dungeon, with an unknown day fraction, or with no activity.
        if (i.InDungeon || float.IsNaN(i.DayFraction) || !NeedsDaylight(i.Activity))
        {
            return null;
        }

        // A missing or under-60 s day length is treated as 1800 s.
        var day = float.IsNaN(i.DayLengthSeconds) || i.DayLengthSeconds < 60 ? 1800f : i.DayLengthSeconds;
        // Seconds until the day fraction reaches 0.72, never negative. Example: fraction 0.62 in
        // an 1800 s day gives 0.10*1800 = 180 s; past 0.72 it is 0.
        var untilMorning = System.Math.Max(0f, (0.72f - i.DayFraction) * day);
        // Walk time home, padded by HomeMargin, plus 120 s. Example: 100 m at speed 4 with margin
        // 1.5 gives 25*1.5+120 = 157.5 s, so 180 s left does not trigger yet.
        var walk = WalkSeconds(i, p) * p.HomeMargin + 120f;
        var night = DailyRoutineRules.ClassifyDay(i.DayFraction, false) == RoutineDayPhase.Night || i.IsNight;

        // Acts only with a known home and distance, when it is night or the walk no longer fits
        // before the 0.72 mark, and home lies within NightReturnMaxMeters.
        if (!i.HomeKnown || float.IsNaN(i.DistanceFromHome) || !(night || untilMorning <= walk)
            || i.DistanceFromHome > p.NightReturnMaxMeters)
        {
            return null;
        }

        // Already home means waiting for morning; further away means going home, as Night or Dusk.
        if (i.DistanceFromHome <= p.ArrivalMeters)
        {
            s.Mode = GuardianMode.NightWaiting;
            s.ModeReason = GuardianReason.Night;
            s.ModeSince = i.Now;
            return Make(GuardianAction.NightWait, GuardianReason.Night, 1, CampaignBlock.Night, true,
                "night: wait for morning at home", "guard.sleep");
        }

        return GoHome(i, s, p, night ? GuardianReason.Night : GuardianReason.Dusk, CampaignBlock.Night,
            "guard.why.dusk");
    }

    private static bool NeedsGear(ReadinessActivity a) => a != ReadinessActivity.None;

    private static bool NeedsDaylight(ReadinessActivity a) => a != ReadinessActivity.None;

    /// <summary>
    /// Seconds to walk home at the policy's walk speed; 0 when the distance is unknown.
    /// </summary>
    private static float WalkSeconds(GuardianInput i, GuardianPolicy p)
    {
        // The speed is floored at 0.5 so a zero or negative speed cannot divide by zero. A NaN or
        // negative distance gives 0, so callers then get only their fixed margins.
        return !float.IsNaN(i.DistanceFromHome) && i.DistanceFromHome >= 0
            ? i.DistanceFromHome / System.Math.Max(0.5f, p.WalkSpeed)
            : 0f;
    }

    private static bool LoopExceeded(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Too many returns without progress, or the same reason too many times, is a loop.
        return s.Returns >= p.MaxReturnsInWindow && i.Progress <= s.ProgressAtLastReturn
               || s.SameReason >= p.MaxSameReason;
    }

    private static GuardianDecision Loop(GuardianInput i, GuardianState s, GuardianPolicy p)
    {
        // Stops with Loop. Core's stopped branch then asks on every call, with this same text
        // while home is known.
        s.Mode = GuardianMode.Stopped;
        s.ModeReason = GuardianReason.Loop;
        s.ModeSince = i.Now;
        return Make(GuardianAction.AskPlayer, GuardianReason.Loop, 2, CampaignBlock.NoProgress, false,
            $"turned back {s.Returns} times without progress", "guard.askstop", s.Returns,
            ReadinessTexts.Get("guard.why.loop"));
    }

    private static GuardianDecision GoHome(GuardianInput i, GuardianState s, GuardianPolicy p,
        GuardianReason reason, CampaignBlock block, string whyId, params object[] whyArgs)
    {
        if (!i.HomeKnown)
        {
            return AskHome(i, s);
        }

        // Consecutive GoHome calls with the same reason raise SameReason; a different reason
        // resets it to 1. Example with MaxSameReason 3: the fourth call in a row with the same
        // reason stops as a loop.
        s.SameReason = reason == s.LastReason ? s.SameReason + 1 : 1;
        s.LastReason = reason;

        // The loop check runs before Returns is increased, so the return that would go past the
        // limit is never started.
        if (s.Returns >= p.MaxReturnsInWindow && i.Progress <= s.ProgressAtLastReturn
            || s.SameReason > p.MaxSameReason)
        {
            return Loop(i, s, p);
        }

        s.Mode = GuardianMode.Returning;
        s.ModeReason = reason;
        s.ModeSince = i.Now;
        s.Returns++;
        s.ProgressAtLastReturn = i.Progress;

        // Low health and broken gear go home at urgency 2; every other reason at 1.
        return Make(GuardianAction.GoHome, reason, reason == GuardianReason.LowHealth
                                                   || reason == GuardianReason.GearBroken
                ? 2
                : 1, block, true,
            $"go home: {ReasonText(reason)}", "guard.home", ReadinessTexts.Get(whyId, whyArgs));
    }

    private static GuardianDecision NoPath(GuardianInput i)
    {
        // The distance goes into the text rounded to whole meters in invariant culture, or "?"
        // when unknown.
        return Make(GuardianAction.AskPlayer, GuardianReason.NoPath, 2, CampaignBlock.NeedHelp, false,
            "cannot find the way home", "ready.ask.path",
            float.IsNaN(i.DistanceFromHome) ? "?" : ((int)System.Math.Round(i.DistanceFromHome)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static GuardianDecision AskHome(GuardianInput i, GuardianState s)
    {
        // A missing home is stored as Loop, which Core's stopped branch tells apart by HomeKnown.
        s.Mode = GuardianMode.Stopped;
        s.ModeReason = GuardianReason.Loop;
        s.ModeSince = i.Now;
        return Make(GuardianAction.AskPlayer, GuardianReason.Loop, 2, CampaignBlock.NeedHelp, false,
            "no home point to go back to", "ready.ask.home");
    }

    private static GuardianDecision AtHome(GuardianInput i, GuardianState s, GuardianReason reason)
    {
        return new GuardianDecision
        {
            Action = GuardianAction.Continue,
            Reason = reason,
            AtHome = true,
            Detail = "arrived at home",
        };
    }

    private static GuardianDecision Resume(GuardianInput i, GuardianState s, GuardianReason reason)
    {
        return new GuardianDecision
        {
            Action = GuardianAction.Continue,
            Reason = reason,
            Resumed = true,
            Detail = "the reason is gone: ready to go on",
        };
    }

    private static void ReportParts(GuardianInput i, out string id, out object[] args)
    {
        // The progress number follows the progress text when there is one.
        var done = i.ProgressText.Length > 0
            ? i.ProgressText + " " + i.Progress.ToString(CultureInfo.InvariantCulture)
            : i.Progress.ToString(CultureInfo.InvariantCulture);
        var work = ReadinessTexts.Get(ReadinessTexts.ActivityId(i.Activity));
        // Math.Round rounds halves to even: 150 s is 2.5 minutes and reports 2, while 210 s
        // reports 4.
        var minutes = (int)System.Math.Round(i.TripSeconds / 60.0);

        id = i.CommanderNear ? "guard.report.line" : "guard.report.away";

        // Away from the commander the report carries only work and progress. Near, it adds minutes
        // and health, and food units when food is carried or running.
        if (!i.CommanderNear && id == "guard.report.away")
        {
            args = new object[] { work, done };
        }
        else if (i.FoodUnits <= 0 && i.ActiveFoods <= 0)
        {
            id = "guard.report.nofood";
            args = new object[] { work, done, minutes.ToString(CultureInfo.InvariantCulture), PctInt(i.HealthRatio) };
        }
        else
        {
            args = new object[]
            {
                work, done, minutes.ToString(CultureInfo.InvariantCulture), PctInt(i.HealthRatio),
                i.FoodUnits.ToString(CultureInfo.InvariantCulture),
            };
        }
    }

    private static GuardianDecision Report(GuardianInput i)
    {
        ReportParts(i, out var id, out var args);
        return Make(GuardianAction.Report, GuardianReason.Periodic, 0, CampaignBlock.None, true,
            "periodic progress report", id, args);
    }

    private static GuardianDecision Make(GuardianAction action, GuardianReason reason, int urgency,
        CampaignBlock block, bool retryable, string detail, string textId, params object[] args)
    {
        // A null args array becomes empty, so TextArgs is never null.
        return new GuardianDecision
        {
            Action = action,
            Reason = reason,
            Urgency = urgency,
            Block = block,
            Retryable = retryable,
            Detail = detail,
            TextId = textId,
            TextArgs = args ?? System.Array.Empty<object>(),
        };
    }

    private static CampaignBlock BlockOf(GuardianReason reason)
    {
        // Used for the latched walk home. Reasons with no own block, such as LowHealth, GearBroken
        // or FoodShort, fall to NotReady.
        switch (reason)
        {
            case GuardianReason.Dusk:
            case GuardianReason.Night:
                return CampaignBlock.Night;
            case GuardianReason.Storm:
            case GuardianReason.Freezing:
                return CampaignBlock.Weather;
            case GuardianReason.TripTime:
                return CampaignBlock.BudgetTime;
            case GuardianReason.ToolBroken:
                return CampaignBlock.MissingTool;
            case GuardianReason.Loop:
                return CampaignBlock.NoProgress;
            case GuardianReason.RepeatedDeaths:
                return CampaignBlock.RepeatedDeath;
            case GuardianReason.Dead:
                return CampaignBlock.Dead;
            default:
                return CampaignBlock.NotReady;
        }
    }

    private static string WhyText(GuardianReason reason, GuardianInput i)
    {
        switch (reason)
        {
            case GuardianReason.LowHealth: return ReadinessTexts.Get("guard.why.lowhp", PctInt(i.HealthRatio));
            case GuardianReason.FoodOut:
            case GuardianReason.FoodShort: return ReadinessTexts.Get("guard.why.nofood");
            case GuardianReason.NoAmmo: return ReadinessTexts.Get("guard.why.noammo");
            case GuardianReason.ToolBroken: return ReadinessTexts.Get("guard.why.tool");
            case GuardianReason.Overloaded: return ReadinessTexts.Get("guard.why.full");
            case GuardianReason.PackFull: return ReadinessTexts.Get("guard.why.overload");
            case GuardianReason.Dusk:
            case GuardianReason.Night: return ReadinessTexts.Get("guard.why.dusk");
            case GuardianReason.Storm: return ReadinessTexts.Get("guard.why.storm");
            case GuardianReason.TripTime: return ReadinessTexts.Get("guard.why.time");
            case GuardianReason.GearBroken: return ReadinessTexts.Get("guard.why.armor");
            case GuardianReason.Freezing: return ReadinessTexts.Get("guard.why.cold");
            default: return ReadinessTexts.Get("guard.why.loop");
        }
    }

    private static string ReasonText(GuardianReason reason)
    {
        // The enum name in lower case, for example GearBroken becomes "gearbroken".
        return reason.ToString().ToLowerInvariant();
    }

    private static string Pct(float v)
    {
        // A ratio as a whole percent: 0.456 gives "46%".
        return ((int)System.Math.Round(v * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    private static object PctInt(float v)
    {
        // Same rounding as Pct, with no percent sign, as a string inside an object for text
        // arguments.
        return ((int)System.Math.Round(v * 100f)).ToString(CultureInfo.InvariantCulture);
    }
}
