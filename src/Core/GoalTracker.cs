/*
 * Tracks one remembered goal. Start records how many goal items are already carried. Update asks
 * the resolver for a plan against the goal raised by that baseline, then moves the phase between
 * Running, Stalled, Blocked and Done and rebuilds a Russian or English status line. Progress means
 * a new lowest remaining count; if none arrives within StallSeconds, the phase becomes Stalled.
 * Encode and TryDecode round-trip the goal, baseline, best remaining count and phase.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Состояние одной запомненной пользователем цели.
/// </summary>
public sealed class GoalTracker
{
    public const double DefaultStallSeconds = 900d;

    public GoalRequest Goal { get; private set; } = new GoalRequest();
    public GoalTrackPhase Phase { get; private set; }
    /// <summary>Штук цели в пути (рюкзак + экипировка) в минуту, когда цель запомнена.</summary>
    public int Baseline { get; private set; }
    /// <summary>Лучший достигнутый остаток (меньше — всегда продвижение).</summary>
    public int BestRemaining { get; private set; } = int.MaxValue;
    public double LastProgressAt { get; private set; }
    /// <summary>
    /// Timeout in seconds, 15 minutes by default, after which Update reports a stall. It is not
    /// written by Encode, so a decoded tracker starts with the default again.
    /// </summary>
    public double StallSeconds = 15 * 60;
    public string Line { get; private set; } = "";
    public GoalPlan? Last { get; private set; }
    /// <summary>
    /// Cleared on each new best remaining count, so the caller can report the next stall once
    /// through MarkStallReported.
    /// </summary>
    public bool StallReported { get; private set; }

    public static GoalTracker Start(GoalRequest goal, GoalWorld world, double now)
    {
        if (goal is null) throw new ArgumentNullException(nameof(goal));
        var tracker = new GoalTracker { Goal = goal, Phase = GoalTrackPhase.Running, LastProgressAt = now };
        // Only item goals get a baseline: the count in the pack plus one if the item is equipped.
        // With a null world it stays 0.
        if (goal.Kind == GoalKind.Item && world is not null)
            tracker.Baseline = world.InPack(goal.Id)
                + (world.Equipped.Contains(goal.Id) ? 1 : 0);
        return tracker;
    }

    /// <summary>Цель для подсчёта: для предмета к заказанному количеству прибавляется то, что уже было в пути,
    /// когда цель запомнили.</summary>
    public GoalRequest Effective()
    {
        // Example: Amount 5 with Baseline 3 resolves toward 8 carried, so items held before the
        // goal was set do not count as progress. The sum is capped at 10000.
        if (Goal.Kind != GoalKind.Item || Baseline <= 0) return Goal;
        return GoalRequest.ForItem(Goal.Id, Math.Min(10000, Goal.Amount + Baseline));
    }

    /// <summary>Актуализировать фазу и строку по факту мира.</summary>
    public GoalTrackPhase Update(GoalResolver resolver, GoalWorld world, double now, Func<string, string> name, bool english = false)
    {
        // Cancelled, Done and Idle return unchanged without asking the resolver. A Blocked goal is
        // resolved again on each call.
        if (Phase is GoalTrackPhase.Cancelled or GoalTrackPhase.Done or GoalTrackPhase.Idle) return Phase;
        var plan = resolver.Resolve(Effective(), world);
        Last = plan;
        if (plan.Status == GoalStatus.Reached)
        {
            Phase = GoalTrackPhase.Done;
            Line = english
                ? "Done: " + GoalTexts.GoalName(Goal, name, true) + " - by the actual items and pieces."
                : "Готово: " + GoalTexts.GoalName(Goal, name, false) + " — по фактическим предметам и постройкам.";
            return Phase;
        }
        if (plan.Status is GoalStatus.Blocked or GoalStatus.Invalid)
        {
            Phase = GoalTrackPhase.Blocked;
            Line = GoalTexts.Refusal(plan, name, english);
            return Phase;
        }
        var remaining = plan.Remaining;
        // Only a strictly smaller remaining count is progress. Since BestRemaining starts at
        // int.MaxValue, the first solvable plan always counts.
        if (remaining < BestRemaining)
        {
            BestRemaining = remaining;
            LastProgressAt = now;
            StallReported = false;
            if (Phase != GoalTrackPhase.Running) Phase = GoalTrackPhase.Running;
        }
        else if (now - LastProgressAt > StallSeconds)
        {
            // Example: with last progress at 100 s and now at 1100 s, 1000 > 900, so the phase
            // becomes Stalled and the line reads 16 minutes.
            Phase = GoalTrackPhase.Stalled;
            // DepositHome steps are skipped so the line names the first real obstacle. With no
            // such step, that clause is left out.
            var wall = plan.Steps.FirstOrDefault(s => s.Kind != GoalStepKind.DepositHome);
            var stuckMin = ((int)((now - LastProgressAt) / 60.0)).ToString(CultureInfo.InvariantCulture);
            Line = english
                ? "Already " + stuckMin + " min without progress towards " + GoalTexts.GoalName(Goal, name, true)
                    + (wall is null ? "" : ": stuck on the step \"" + GoalTexts.Action(wall, name, true) + "\"") + "."
                : "Уже " + stuckMin + " мин без продвижения к " + GoalTexts.GoalName(Goal, name, false)
                    + (wall is null ? "" : ": застрял на шаге «" + GoalTexts.Action(wall, name, false) + "»") + ".";
            return Phase;
        }
        else if (Phase is GoalTrackPhase.Stalled or GoalTrackPhase.Blocked)
        {
            // A Blocked phase from an earlier plan, or Stalled after StallSeconds was raised, goes
            // back to Running while the timeout has not passed.
            Phase = GoalTrackPhase.Running;
        }
        // The status line shows the pack count of the first non-deposit step's item. Without such
        // a step, a summary of the whole plan is shown.
        var target = plan.Steps.FirstOrDefault(s => s.Kind != GoalStepKind.DepositHome);
        Line = target is null
            ? GoalTexts.Summary(plan, name, english)
            : GoalTexts.StatusLine(plan, target, world.InPack(target.Item), name, english);
        return Phase;
    }

    public void MarkStallReported() => StallReported = true;

    public void Cancel(bool english = false)
    {
        Phase = GoalTrackPhase.Cancelled;
        Line = english
            ? "The task " + GoalTexts.GoalName(Goal, static s => s, true) + " is cancelled."
            : "Задача " + GoalTexts.GoalName(Goal, static s => s, false) + " отменена.";
    }

    /// <summary>Сериализация для сохранения: поля через «|», ведомость в стабильном ordinal-порядке.</summary>
    public string Encode()
    {
        var goal = Goal;
        var bill = string.Join(",", goal.Bill.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // Field order matches what TryDecode reads: 11 fields, with an unset BestRemaining written
        // as -1.
        return string.Join('|', "gt1", ((int)goal.Kind).ToString(CultureInfo.InvariantCulture), goal.Id,
            goal.Amount.ToString(CultureInfo.InvariantCulture), goal.Level.ToString(CultureInfo.InvariantCulture),
            goal.Station + "@" + goal.StationLevel.ToString(CultureInfo.InvariantCulture),
            goal.SiteTrees.ToString(CultureInfo.InvariantCulture), bill, Baseline.ToString(CultureInfo.InvariantCulture),
            (BestRemaining == int.MaxValue ? -1 : BestRemaining).ToString(CultureInfo.InvariantCulture), ((int)Phase).ToString(CultureInfo.InvariantCulture));
    }

    public static bool TryDecode(string text, double now, out GoalTracker? tracker)
    {
        tracker = null;
        if (string.IsNullOrEmpty(text) || text.Length > 2048) return false;
        var parts = text.Split('|');
        if (parts.Length != 11 || parts[0] != "gt1") return false;
        if (!byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var kindRaw) || !Enum.IsDefined(typeof(GoalKind), kindRaw)) return false;
        // Numbers use NumberStyles.None, so signs and spaces fail. Only the best-remaining field
        // allows a sign, for the -1 that Encode writes.
        if (!Int(parts[3], out var amount) || !Int(parts[4], out var level) || !Int(parts[6], out var siteTrees)
            || !Int(parts[8], out var baselineTmp) || !int.TryParse(parts[9], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var bestRemaining)
            || !byte.TryParse(parts[10], NumberStyles.None, CultureInfo.InvariantCulture, out var phaseRaw) || !Enum.IsDefined(typeof(GoalTrackPhase), phaseRaw)) return false;
        // Splitting at the last '@' separates station from level, so a station name may itself
        // contain '@'.
        var station = parts[5].LastIndexOf('@');
        if (station < 0 || !Int(parts[5][(station + 1)..], out var stationLevel)) return false;
        var goal = new GoalRequest
        {
            Kind = (GoalKind)kindRaw, Id = parts[2], Amount = amount, Level = level,
            Station = parts[5][..station], StationLevel = stationLevel, SiteTrees = siteTrees,
        };
        if (parts[7].Length > 0)
        {
            foreach (var row in parts[7].Split(','))
            {
                // Splitting at the last colon lets keys contain colons, while an empty key fails.
                // A repeated key keeps the later count.
                var colon = row.LastIndexOf(':');
                if (colon <= 0 || !Int(row[(colon + 1)..], out var count)) return false;
                goal.Bill[row[..colon]] = count;
            }
        }
        if (!goal.Valid) return false;
        // LastProgressAt is set to the caller's time, so a restored goal gets a full stall window.
        tracker = new GoalTracker { Goal = goal, Baseline = baselineTmp, BestRemaining = bestRemaining < 0 ? int.MaxValue : bestRemaining, LastProgressAt = now, Phase = (GoalTrackPhase)phaseRaw };
        // Застой не переживает перезапуск: отсчёт начинается заново.
        if (tracker.Phase == GoalTrackPhase.Stalled) tracker.Phase = GoalTrackPhase.Running;
        return true;
    }

    private static bool Int(string text, out int value) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
