/*
 * Enumerates learning controls; None is the zero default, the others reject or forget suggestions.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    public enum LearningControl
    {
        None,
        RejectSuggestion,
        ForgetSuggestion,
        ForgetAll
    }
}
