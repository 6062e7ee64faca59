using System;

namespace Altarex.Valheim.LivingCompanion.Core;

// Assembles the reply of an accepted language-module action: the model
// phrase (prefixed with the mandatory model tag) followed by the
// game-side execution result, which is what decides the outcome. Queries
// answer from the validated snapshot.
public static class LanguageReplyComposer
{
    // Transparency marker placed before every model phrase.
    public static string ModelTag => CoreText.Text(DialogueReplyTexts.ModelTag) + " ";

    /// <summary>
    /// Kinds without a snapshot field answer with an empty string.
    /// </summary>
    public static string Query(DialogueIntentKind kind, DialogueSnapshot facts)
    {
        switch (kind)
        {
            case DialogueIntentKind.Status:
                return CoreText.Format(DialogueReplyTexts.StatusNow, facts.Status);
            case DialogueIntentKind.WhyStopped:
                return facts.StopReason;
            case DialogueIntentKind.Needs:
                return facts.Needs;
            case DialogueIntentKind.Capabilities:
                return facts.Capabilities + facts.LanguageNote;
            case DialogueIntentKind.Memory:
                return facts.Memory;
            case DialogueIntentKind.Personality:
                return facts.Personality;
            case DialogueIntentKind.MapVisited:
                return facts.Visited;
            case DialogueIntentKind.MapDanger:
                return facts.Dangers;
            case DialogueIntentKind.MapResources:
                return facts.Resources;
            default:
                return "";
        }
    }

    public static string Action(string modelReply, DialogueExecutionResult result)
    {
        // A blank game message falls back to the generic accepted or rejected text.
        string outcome = string.IsNullOrWhiteSpace(result.Message)
            ? CoreText.Text(result.Success ? DialogueReplyTexts.CommandAccepted : DialogueReplyTexts.CommandRejected)
            : result.Message;

        // Only a successful command carries the model phrase. On failure, or with an empty phrase,
        // the game result stands alone, so model wording never sits beside a rejection.
        return !result.Success || string.IsNullOrWhiteSpace(modelReply) ? outcome : ModelTag + modelReply + " (" + outcome + ")";
    }
}
