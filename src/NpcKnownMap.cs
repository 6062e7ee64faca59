/*
 * Adapts a CompanionMap to IFindKnownMap by forwarding each known-position query unchanged to
 * IsKnownAt.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using Altarex.Valheim.LivingCompanion.Core;

    internal sealed class NpcKnownMap : IFindKnownMap
    {
        private readonly CompanionMap map;

        internal NpcKnownMap(CompanionMap map)
        {
            this.map = map;
        }

        public bool IsKnown(float x, float z)
        {
            return this.map.IsKnownAt(x, z);
        }
    }
}
