/*
 * Reads a character's current attack from Humanoid's private m_currentAttack field via reflection,
 * and returns null for anything that is not a Humanoid.
 */
using System.Reflection;

namespace Altarex.Valheim.LivingCompanion
{
    // Reads a humanoid's current attack through its private field.
    internal static class ObservedNativeAttack
    {
        private static readonly FieldInfo Current = typeof(Humanoid).GetField("m_currentAttack",
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Attack Read(Character target)
        {
            var humanoid = target as Humanoid;
            // Returns null when the field was not found or its type is not Attack.
            return humanoid != null && Current?.FieldType == typeof(Attack) ? Current.GetValue(humanoid) as Attack : null;
        }
    }
}
