/*
 * Byte-sized speaker of a conversation line: player or companion.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ConversationSpeaker : byte
    {
        Player,
        Companion
    }
}
