namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Роль в группе (число в <c>PlaybookEntry.PackRank</c>, текст роли отдаёт
    /// <c>CombatPlaybookTactics.Priority</c>).</summary>
    public static class CreatureRank
    {
        /// <summary>
        /// Plain ints, not an enum. Any value outside 0–5 is treated as harmless by Priority.
        /// </summary>
        public const int Harmless = 0, Regular = 1, Tank = 2, Fragile = 3, Shooter = 4, Support = 5;
    }

    /// <summary>Вид расходника перед боем.</summary>
    public enum PlaybookConsumableKind
    {
        FireResist, FrostResist, PoisonResist
    }
}
