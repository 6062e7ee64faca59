/*
 * Byte-sized name match; Unknown and NoMatch both alias None's zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CraftNameStatus : byte
    {
        None,
        Unique,
        Ambiguous,
        Unknown = None,
        NoMatch = None
    }
}
