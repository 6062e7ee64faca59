/*
 * Produces the text of a quick command: the raw phrase, a display form, or the phrase filled with
 * an amount.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class UiQuickPhrases
{
    internal static string Phrase(UiQuickCommand command) => command.Phrase;

    internal static string Shown(UiQuickCommand command)
    {
        // For commands with an amount, the "{0}" slot is shown as "N"; a phrase such as "bring {0}
        // wood" would display as "bring N wood".
        return command.HasAmount ? Phrase(command).Replace("{0}", "N") : Phrase(command);
    }

    /// <summary>
    /// Filling in the amount is left to UiQuickCommand.Compose.
    /// </summary>
    internal static string Compose(UiQuickCommand command, int amount) => command.Compose(amount);
}
