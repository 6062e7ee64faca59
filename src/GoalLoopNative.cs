/*
 * Connects dialogue intents to a companion's goal-loop and long-trip components, and loads the
 * goal-loop translation defaults. Order checks for a home-trip phrase first, then a distance-trip
 * phrase, then a plain goal. It parses what remains into a goal request before fetching the
 * components it needs, and each missing piece ends in a localized rejection. Resume, Cancel and
 * Status forward to the goal-loop component with the local player. Register copies every goal-loop
 * text entry into the localization defaults.
 */
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class GoalLoopDialogueAdapter
{
    internal static Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult Order(
        CompanionHumanoid body,
        Altarex.Valheim.LivingCompanion.Core.DialogueIntent intent)
    {
        // The home form is tried first, with CompanionLongTrip.HomeSegmentCap passed in. On
        // success only its cargo part is parsed, and cycles is handed to OrderHome unchanged.
        if (Altarex.Valheim.LivingCompanion.Core.LongTripPhrase.TrySplitHome(
            intent,
            CompanionLongTrip.HomeSegmentCap,
            out Altarex.Valheim.LivingCompanion.Core.DialogueIntent cargo,
            out int cycles))
        {
            // Parsing happens before any component lookup, so an unparseable goal is reported as
            // such even on a body without the modules. A successful parse that still yields null
            // counts as a failure.
            if (!Altarex.Valheim.LivingCompanion.Core.GoalLoopRequest.TryFromIntent(cargo, out var carried)
                || carried == null)
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                    PluginText.T("misc.i_could_not_parse_the_goal_nothing_was_started"));
            var carryingGoals = body.GetComponent<CompanionGoalLoop>();
            if (carryingGoals is null)
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                    PluginText.T("misc.the_goal_module_is_unavailable"));
            // A home order needs both components, because OrderHome receives the goal loop
            // alongside the parsed request.
            var carryingLongTrips = body.GetComponent<CompanionLongTrip>();
            if (carryingLongTrips is null)
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                    PluginText.T("misc.the_far_trips_module_is_unavailable"));
            return carryingLongTrips.OrderHome(Player.m_localPlayer, carryingGoals, carried, cycles);
        }

        // Without a home form, a plain trip split yields a cargo intent and a travel value. When
        // the split fails, the original intent is parsed unchanged.
        bool split = Altarex.Valheim.LivingCompanion.Core.LongTripPhrase.TrySplit(
            intent,
            out Altarex.Valheim.LivingCompanion.Core.DialogueIntent cargoIntent,
            out float travel);
        if (split)
            intent = cargoIntent;
        if (!Altarex.Valheim.LivingCompanion.Core.GoalLoopRequest.TryFromIntent(intent, out var request) || request == null)
            return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                PluginText.T("misc.i_could_not_parse_the_goal_nothing_was_started"));
        var goals = body.GetComponent<CompanionGoalLoop>();
        if (goals is null)
            return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                PluginText.T("misc.the_goal_module_is_unavailable"));
        // An unsplit order goes straight to the goal loop with null for its last two arguments.
        // The long-trip component is only looked up, and only required, when the order came with a
        // travel value.
        if (!split)
            return goals.Accept(Player.m_localPlayer, request, null, null);

        var longTrips = body.GetComponent<CompanionLongTrip>();
        if (longTrips is null)
            return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(
                PluginText.T("misc.the_far_trips_module_is_unavailable"));
        return longTrips.Order(Player.m_localPlayer, goals, request, travel);
    }

    /// <summary>
    /// Returns null instead of a rejection when the goal-loop component is missing, so the caller
    /// decides what to report.
    /// </summary>
    internal static Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult? Resume(CompanionHumanoid body)
    {
        CompanionGoalLoop goals = body.GetComponent<CompanionGoalLoop>();
        return goals is null ? null : goals.Resume(Player.m_localPlayer);
    }

    internal static Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult? Cancel(CompanionHumanoid body)
    {
        CompanionGoalLoop goals = body.GetComponent<CompanionGoalLoop>();
        return goals is null ? null : goals.Cancel(Player.m_localPlayer);
    }

    /// <summary>
    /// Unlike Resume and Cancel, this never returns null: a missing module yields the localized
    /// unavailable text.
    /// </summary>
    internal static string Status(CompanionHumanoid body)
    {
        CompanionGoalLoop goals = body.GetComponent<CompanionGoalLoop>();
        return goals is null
            ? PluginText.T("misc.the_goal_module_is_unavailable")
            : goals.StatusText();
    }
}

internal static class GoalLoopTranslationDefaults
{
    /// <summary>
    /// Registers each entry's Key with its Ru and En texts in array order; an empty array registers
    /// nothing.
    /// </summary>
    internal static void Register()
    {
        Altarex.Valheim.LivingCompanion.Core.GoalLoopTexts.Entry[] entries =
            Altarex.Valheim.LivingCompanion.Core.GoalLoopTexts.All;
        for (int i = 0; i < entries.Length; i++)
        {
            Altarex.Valheim.LivingCompanion.Core.GoalLoopTexts.Entry entry = entries[i];
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
