using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>Russian and English defaults for the player-facing role-return lines.</summary>
internal static class RoleReturnTranslationDefaults
{
    /// <summary>
    /// Keys are the lookup names; a lookup under an old name no longer finds these defaults after a
    /// rename.
    /// </summary>
    internal static void Register()
    {
        CompanionLocalization.RegisterDefaults("role.follow", "следовать за командиром", "follow the commander");
        CompanionLocalization.RegisterDefaults("role.stay", "стоять на посту", "stay at the post");
        CompanionLocalization.RegisterDefaults("role.guard", "охранять место", "guard the place");
        CompanionLocalization.RegisterDefaults("role.none", "нет", "none");
        CompanionLocalization.RegisterDefaults("role.mission.collect", "подбор вещей", "collecting items");
        CompanionLocalization.RegisterDefaults("role.mission.forage", "сбор", "gathering");
        CompanionLocalization.RegisterDefaults("role.mission.harvest", "добыча", "harvesting");
        CompanionLocalization.RegisterDefaults("role.mission.survey", "осмотр", "survey");
        CompanionLocalization.RegisterDefaults("role.mission.scout", "разведка", "scouting");
        CompanionLocalization.RegisterDefaults("role.mission.economy", "хозяйственное поручение", "storage task");
        CompanionLocalization.RegisterDefaults("role.mission.craft", "изготовление", "crafting");
        CompanionLocalization.RegisterDefaults("role.mission.build", "стройка", "building");
        CompanionLocalization.RegisterDefaults("role.mission.death", "возврат за вещами", "belongings recovery");
        CompanionLocalization.RegisterDefaults("role.outcome.completed", "завершено", "finished");
        CompanionLocalization.RegisterDefaults("role.outcome.nothing", "ничего не найдено в проверенной области", "nothing found in the checked area");
        CompanionLocalization.RegisterDefaults("role.outcome.refused", "отказано", "refused");
        CompanionLocalization.RegisterDefaults("role.outcome.blocked", "заблокировано", "blocked");
        CompanionLocalization.RegisterDefaults("role.outcome.cancelled", "отменено", "cancelled");
        CompanionLocalization.RegisterDefaults("role.fallback.commander", "командир недоступен", "the commander is unavailable");
        CompanionLocalization.RegisterDefaults("role.fallback.post", "пост прежней роли недоступен", "the post of my earlier role is unavailable");
        CompanionLocalization.RegisterDefaults("role.fallback.write", "возврат к роли не подтверждён сохранением", "the return to my role was not confirmed by a save");
        CompanionLocalization.RegisterDefaults("role.fallback.norole", "прежняя роль не сохранена", "no earlier role was saved");
        // Both language variants are formatted with one argument list, so each must keep
        // placeholders {0} to {2}.
        CompanionLocalization.RegisterDefaults("role.return.fallback", "Поручение ({0}): {1}. Вернуться к роли не могу: {2}. Стою на месте и жду команды.",
            "Task ({0}): {1}. I cannot go back to my role: {2}. Standing here and waiting for orders.");
        CompanionLocalization.RegisterDefaults("role.return.kept", "Поручение ({0}): {1}. Вернулся к роли: {2}. Сохранённый прогресс не потерян: «продолжай» возобновит его.",
            "Task ({0}): {1}. Back to my role: {2}. Saved progress is kept: say 'continue' to resume it.");
        CompanionLocalization.RegisterDefaults("role.return.done", "Поручение ({0}): {1}. Вернулся к роли: {2}.", "Task ({0}): {1}. Back to my role: {2}.");
        CompanionLocalization.RegisterDefaults("role.note.back", "вернулся к роли: {0}", "back to my role: {0}");
        // Starts with "; " so it reads as a continuation appended to a preceding note, not a line
        // of its own.
        CompanionLocalization.RegisterDefaults("role.note.fallback", "; роль недоступна ({0}), стою на месте", "; role unavailable ({0}), standing here");
        CompanionLocalization.RegisterDefaults("role.walk", "Возвращаюсь на свой пост после поручения", "Walking back to my post after the task");
        // Also starts with "; ", so it continues another line rather than standing alone.
        CompanionLocalization.RegisterDefaults("role.walk.failed", "; вернуться на пост не удалось, жду команды", "; I could not get back to my post, waiting for orders");
    }
}

/// <summary>Registers the Russian and English defaults of every daily routine text.</summary>
internal static class RoutineTranslationDefaults
{
    internal static void Register()
    {
        // Each entry registers its key with both the Russian and English text; nothing else is
        // added.
        foreach (DailyRoutineTexts.Entry entry in DailyRoutineTexts.All) CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
    }
}
