namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class AtlasData
    {
        // The rows of this table are not in the source; the catalogue builds with it empty.
        private static AtlasItem[] Gear0() => System.Array.Empty<AtlasItem>();
    }
}
