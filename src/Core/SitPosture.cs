/*
 * Enumerates postures None, Sitting and Lying, stored as a byte.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum SitPosture : byte { None, Sitting, Lying }
}
