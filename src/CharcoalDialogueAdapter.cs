/*
 * Sends dialogue commands to the CompanionCharcoal component on a companion body, with the local
 * player as actor. If the body or component is absent, each command returns a rejection with the
 * localized module-missing text, and Status returns that text directly.
 */
namespace Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Тонкий мост между диалогом и углежогом компаньона.
/// </summary>
internal static class CharcoalDialogueAdapter
{
    /// <summary>
    /// The implicit Unity bool check treats a destroyed body like null, so no component lookup runs
    /// on it.
    /// </summary>
    private static CompanionCharcoal Host(CompanionHumanoid body) => body ? body.GetComponent<CompanionCharcoal>() : null;
    internal static DialogueExecutionResult Order(CompanionHumanoid body, int amount)
        => Host(body)?.Order(Player.m_localPlayer, amount)
           ?? DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.coal.module_missing"));
    internal static DialogueExecutionResult Resume(CompanionHumanoid body)
        => Host(body)?.Resume(Player.m_localPlayer)
           ?? DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.coal.module_missing"));
    internal static DialogueExecutionResult Cancel(CompanionHumanoid body)
        => Host(body)?.Cancel(Player.m_localPlayer)
           ?? DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.coal.module_missing"));
    /// <summary>
    /// Returns null when there is no component or nothing is open, so callers can tell "nothing to
    /// cancel" apart from a real cancel result.
    /// </summary>
    internal static DialogueExecutionResult? CancelIfOpen(CompanionHumanoid body)
    {
        var charcoal = Host(body);
        return charcoal != null && charcoal.Open
            ? charcoal.Cancel(Player.m_localPlayer)
            : null;
    }
    internal static string Status(CompanionHumanoid body)
        => Host(body)?.StatusText() ?? EconomyLiveText.Get("eco.coal.module_missing");
}
