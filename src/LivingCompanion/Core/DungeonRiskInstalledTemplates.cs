/*
 * Exposes one shared risk catalog, built with no locations, parts or enemies, and lookups that
 * pass straight to it.
 */
namespace LivingCompanion.Core
{
    public static partial class DungeonRiskInstalledTemplates
    {
        public const string AssemblySha256 = "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE";
        private static readonly DungeonRiskCatalog Catalog = new DungeonRiskCatalog(new DungeonRiskLocation[0], new DungeonRiskPart[0], new DungeonRiskEnemy[0]);
        public static DungeonRiskCatalog All {
            get {
                return Catalog;
            }
        }

        /// <summary>
        /// The result and the profile come entirely from the shared catalog's own TryGet.
        /// </summary>
        public static bool TryGet(string id, out DungeonRiskProfile profile) {
            return Catalog.TryGet(id, out profile);
        }
    }
}
