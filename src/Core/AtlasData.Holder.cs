using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class AtlasData
    {
        /// <summary>
        /// The catalogue is built once from all tables, on first use of <see cref="Catalog"/>.
        /// </summary>
        private static readonly Lazy<AtlasCatalog> Holder = new Lazy<AtlasCatalog>(() => new AtlasCatalog(
            BuildWeapons(), BuildGear(), BuildMobItems(), BuildConsumables(),
            BuildCreatures(), BuildSpawns(), BuildArmorSets(), BuildBiomes()));
    }
}
