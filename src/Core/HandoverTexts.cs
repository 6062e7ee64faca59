namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Text catalogue of the item hand-over, listed in <see cref="CoreRootCatalog"/>. Its lines are
    /// not in the source and no code reads one, so the catalogue is empty.
    /// </summary>
    public static class HandoverTexts
    {
        public static readonly CoreLine[] All = new CoreLine[0];
    }
}
