/*
 * Immutable record for one sweep kind: a key, the Ru and En strings, a primary value, a location
 * list and a word list, all set once by the constructor.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class DungeonSweepKind
    {
        public readonly string Key;
        public readonly string Ru;
        public readonly string En;
        public readonly string Primary;
        public readonly string[] Locations;
        public readonly string[] Words;

        /// <summary>
        /// Because words is params, any trailing string arguments are collected into its array.
        /// </summary>
        public DungeonSweepKind(string key, string ru, string en,
            string primary, string[] locations, params string[] words)
        {
            Key = key;
            Ru = ru;
            En = en;
            Primary = primary;
            Locations = locations;
            Words = words;
        }
    }
}
