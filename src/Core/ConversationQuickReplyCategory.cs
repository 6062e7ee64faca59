/*
 * Byte-sized quick-reply category; State is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ConversationQuickReplyCategory : byte
    {
        State,
        Needs,
        Memory,
        Map,
        Movement,
        Rules,
        Work
    }
}
