/*
 * Pairs a text key with two wording variants, Ru and En, stored as given.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct ActivityText
    {
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }
        public ActivityText(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }
}
