/*
 * Registers fallback Russian and English status lines for companion station crafting, all under
 * keys beginning "station.craft.". The first four describe progress: checking, walking, working
 * and confirmed. The rest name stop reasons.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal static class StationCraftRuntimeTranslationDefaults
    {
        internal static void Register()
        {
            CompanionLocalization.RegisterDefaults("station.craft.wait", "Проверяю изготовление", "Checking crafting");
            CompanionLocalization.RegisterDefaults("station.craft.walk", "Иду к подходящей станции", "Walking to a suitable station");
            CompanionLocalization.RegisterDefaults("station.craft.working", "Изготавливаю из материалов в рюкзаке", "Crafting from materials in my backpack");
            CompanionLocalization.RegisterDefaults("station.craft.done", "Изготовление подтверждено", "Crafting confirmed");
            // Tells the player that new work stays paused while saved items are checked.
            CompanionLocalization.RegisterDefaults("station.craft.held", "Проверяю сохранение предметов; новая работа приостановлена", "Checking saved items; new work is paused");
            CompanionLocalization.RegisterDefaults("station.craft.authority", "Изготовление больше не разрешено командиром", "Crafting is no longer authorized by the commander");
            // A single message covers three shortfalls: materials, inventory space and carry
            // weight.
            CompanionLocalization.RegisterDefaults("station.craft.materials", "Не хватает материалов, места или допустимого переносимого веса", "Materials, space or carrying capacity are insufficient");
            CompanionLocalization.RegisterDefaults("station.craft.unsafe", "Изготовление прервано из-за опасности или необходимости восстановиться", "Crafting stopped because of danger or a need to recover");
            CompanionLocalization.RegisterDefaults("station.craft.budget", "Подход или изготовление заняли слишком много времени", "Approaching or crafting took too long");
            // States that the items are untouched and that the player must resume the task to
            // retry.
            CompanionLocalization.RegisterDefaults("station.craft.retry", "Изготовление не подтверждено, предметы на месте. Возобнови поручение, чтобы повторить", "Crafting was not confirmed and the items are untouched. Resume the task to try again");
            // Points the player to station level, roof, fire and access as the conditions to
            // check.
            CompanionLocalization.RegisterDefaults("station.craft.unavailable", "Рецепт или подходящая станция недоступны; проверь уровень, крышу, огонь и доступ", "The recipe or a suitable station is unavailable; check its level, roof, fire and access");
        }
    }
}
