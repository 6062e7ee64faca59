/*
 * Holds each user-facing line of the building controller as a key with its Russian and English
 * text, and lets callers fetch a line by key or fill its numbered placeholders.
 * BuildingLiveTranslationDefaults reads the same rows and registers each one through
 * CompanionLocalization.RegisterDefaults. A new row here therefore becomes a registered default as
 * well as a lookup entry. Keys share the "bld." prefix followed by a group such as journal, plan,
 * title, summary, preview, status, reason, error or material.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Localisable text and the built-in Russian/English fallbacks of the building controller.</summary>
    internal static class BuildingLiveText
    {
        /// <summary>
        /// Each tuple is key, Russian text, English text in that order.
        /// BuildingLiveTranslationDefaults passes Item1, Item2 and Item3 as key, Russian and
        /// English, so swapping columns would register the wrong language. Placeholder numbers must
        /// match across both columns: "bld.preview.all_standing" uses {0} twice so one count fills
        /// both sides, "bld.reason.part_missing" repeats {1} as the total, and
        /// "bld.preview.partly_standing" takes three values. "bld.reason.debit_postponed" and
        /// "bld.reason.no_repeat" start with "; " and read as tails added to another reason.
        /// "bld.reason.missing_prefix" is a bare word.
        /// </summary>
        internal static readonly LiveTextTable Table = new LiveTextTable(new[]
        {
            ("bld.journal.stopped", "Стройка остановлена: исходный журнал сохранён", "Building is stopped: the original journal is kept"),
            ("bld.plan.none", "Согласованного строительного плана нет", "There is no agreed building plan"),
            ("bld.title.platform", "Деревянный настил", "Wooden platform"),
            ("bld.title.chest", "Временный деревянный сундук", "Temporary wooden chest"),
            ("bld.title.fence", "Короткая ограда", "Short fence"),
            ("bld.summary.existing", "(уже стояло {0})", "(already stood: {0})"),
            ("bld.summary.preview", "Это preview: размещение начнётся только после отдельного подтверждения через E.", "This is a preview: placing starts only after a separate confirmation through E."),
            ("bld.summary.reason", "Причина: {0}", "Reason: {0}"),
            ("bld.journal.damaged", "Журнал стройки повреждён: {0}", "The building journal is damaged: {0}"),
            ("bld.journal.save_failed", "Строительный журнал не сохранён: {0}", "The building journal was not saved: {0}"),
            ("bld.memory.pending", "Подтверждённый результат стройки ещё не сохранён в памяти; журнал оставлен для повторной доставки", "The confirmed building result is not saved in memory yet; the journal is kept for redelivery"),
            ("bld.preview.unresolved", "Неполная отменённая операция сохранена для ручной сверки; новый preview не заменяет журнал", "An incomplete cancelled operation is saved for manual reconciliation; a new preview does not replace the journal"),
            ("bld.preview.plan_exists", "Сначала отмени или продолжи существующий строительный план", "First cancel or resume the existing building plan"),
            ("bld.preview.no_position", "Preview недоступен: текущая позиция или направление не определены", "The preview is unavailable: the current position or direction is not determined"),
            ("bld.preview.continue_same", "Достраиваю прежний план на том же месте.", "Finishing the previous plan at the same place."),
            ("bld.preview.continue_moved", "Прежнее место для достройки не подошло, подбираю новое.", "The previous place for finishing did not fit, I am choosing a new one."),
            ("bld.error.no_prefab", "Prefab отсутствует", "The prefab is missing"),
            ("bld.error.wood_cost", "Нужен подтверждённый расход обычного дерева", "A confirmed cost of ordinary wood is needed"),
            ("bld.preview.authority_lost", "Осмотр остановлен: владелец, команда или право изменились; новый preview не сохранён", "The inspection stopped: the owner, command or right changed; the new preview was not saved"),
            ("bld.preview.all_standing", "Весь шаблон уже стоит ({0}/{0}): строить нечего, подтверждение лишь повторно проверит части и опору.", "The whole template already stands ({0}/{0}): nothing to build, the confirmation will only recheck the parts and the support."),
            ("bld.preview.partly_standing", "Уже стоит {0} из {1} частей: достраиваю только недостающие ({2}).", "{0} of {1} parts already stand: I build only the missing ones ({2})."),
            ("bld.reason.standing_lost", "Ранее найденная часть больше не подтверждается ({0}); нужен новый осмотр", "A previously found part is no longer confirmed ({0}); a new inspection is needed"),
            ("bld.reason.cheated", "Стройка с ресурсами, помеченными игрой как cheated, не поддерживается", "Building with resources the game marked as cheated is not supported"),
            ("bld.reason.no_materials", "Не хватает материалов NPC: {0} {1}", "Missing NPC materials: {0} {1}"),
            ("bld.reason.missing_prefix", "Не хватает", "Missing"),
            ("bld.reason.no_hammer", "Нужен собственный исправный молоток", "I need my own working hammer"),
            ("bld.status.saving_result", "Сохраняю подтверждённый результат в память до следующей строительной операции", "Saving the confirmed result to memory before the next building operation"),
            ("bld.reason.time_limit", "Лимит стройки десять минут достигнут; прогресс сохранён", "The ten-minute building limit is reached; progress is saved"),
            ("bld.status.reverify", "Сверяю уже стоящие части перед продолжением", "Checking the parts already standing before continuing"),
            ("bld.status.checking_part", "Подхожу и проверяю часть {0}", "Walking up to check part {0}"),
            ("bld.status.reconcile_walk", "Подхожу для физической сверки неполной операции", "Walking up to physically reconcile the incomplete operation"),
            ("bld.reason.part_lost", "Подтверждённая часть отсутствует; повторное строительство требует отдельного нового плана", "A confirmed part is missing; building it again needs a separate new plan"),
            ("bld.status.support_wait", "Ожидаю физическую проверку опоры", "Waiting for the physical support check"),
            ("bld.status.walking_part", "Подхожу к разрешённой части {0}", "Walking up to the permitted part {0}"),
            ("bld.reason.unfinished_operation", "Незавершённая операция требует сверки; списание и создание не повторяются", "An unfinished operation needs reconciliation; the debit and the creation are not repeated"),
            ("bld.reason.hammer_hand", "Собственный молоток должен быть в правой руке", "My own hammer must be in the right hand"),
            ("bld.status.state_not_saved", "Состояние не сохранено; материалы не списаны, часть остаётся в плане", "The state was not saved; the materials were not debited, the part stays in the plan"),
            ("bld.reason.debit_unconfirmed", "Списание не подтверждено сохранённым инвентарём; часть не создавалась", "The debit is not confirmed by the saved inventory; the part was not created"),
            ("bld.reason.operation_stopped", "Операция остановлена: {0}", "The operation was stopped: {0}"),
            ("bld.status.incomplete_saved", "Неполная операция сохранена; ожидаю подтверждения доставки проверенного результата в память", "The incomplete operation is saved; waiting for the verified result to be delivered to memory"),
            ("bld.status.reconcile_only", "Подхожу только для сверки уже начатой операции", "Walking up only to reconcile the operation already started"),
            ("bld.status.reconcile_journal", "Сверяю журнал; новые части не начинаются", "Reconciling the journal; no new parts are started"),
            ("bld.reason.reconcile_failed", "Сверка не завершена: {0}", "The reconciliation did not finish: {0}"),
            ("bld.reason.paid_missing", "Ранее оплаченная и записанная установка отсутствует; повтор/возврат не выполняются", "A previously paid and recorded placement is missing; no repeat or refund is made"),
            ("bld.reason.existing_unconfirmed", "Существующая часть не подтверждена перед восстановлением списания", "The existing part is not confirmed before restoring the debit"),
            ("bld.reason.debit_postponed", "; восстановленное списание отложено до безопасной работы", "; the restored debit is postponed until safe work"),
            ("bld.reason.hammer_hand_debit", "Для сверки списания собственный молоток должен быть в правой руке", "To reconcile the debit my own hammer must be in the right hand"),
            ("bld.reason.debit_not_saved", "Не удалось сохранить восстановленное списание", "Could not save the restored debit"),
            ("bld.reason.debit_maybe", "Материалы могли быть списаны, но подтверждённой части нет. Повторное создание и возврат запрещены до ручной сверки", "The materials may have been debited, but there is no confirmed part. Re-creating and refunding are forbidden until manual reconciliation"),
            ("bld.error.hammer_missing", "Молоток отсутствует в правой руке; материалы не списаны", "The hammer is not in the right hand; the materials were not debited"),
            ("bld.error.state_changed", "Текущее состояние изменилось после списания; новая часть не создаётся", "The current state changed after the debit; no new part is created"),
            ("bld.error.wood_only", "Разрешено только обычное дерево; редкие/модовые материалы не расходуются", "Only ordinary wood is allowed; rare or modded materials are not spent"),
            ("bld.error.not_inspected", "Материалы не осмотрены", "The materials were not inspected"),
            ("bld.material.spent", "Материалы плана списаны.", "The plan's materials are spent."),
            ("bld.material.left", "Осталось: {0}", "Left: {0}"),
            ("bld.material.recheck", "Материалы требуют повторного осмотра", "The materials need to be inspected again"),
            ("bld.material.wood", "Древесина", "Wood"),
            ("bld.reason.part_ambiguous", "Часть {0} неоднозначна: {1}; автоматические действия остановлены", "Part {0} is ambiguous: {1}; automatic actions are stopped"),
            ("bld.reason.part_missing", "Часть {0} из {1} не найдена или без опоры ({2}); физически стоит {3}/{1}. Сама не перестраиваю: отмени план и подготовь новый на этом месте, стоящие части будут учтены без повторной траты", "Part {0} of {1} is missing or has no support ({2}); physically {3}/{1} stand. I do not rebuild it myself: cancel the plan and prepare a new one at this place, the standing parts will be counted without spending again"),
            ("bld.preview.replace_stopped", "Осмотр замены остановлен: владелец или команда изменились", "The replacement inspection stopped: the owner or command changed"),
            ("bld.reason.physical_missing", "Физическая часть отсутствует или не соответствует плану", "The physical part is missing or does not match the plan"),
            ("bld.reason.part_mismatch", "Существующая часть не соответствует prefab/позе/создателю плана", "The existing part does not match the plan's prefab, pose or creator"),
            ("bld.reason.part_destroyed", "Часть уничтожена или её опору нельзя проверить владельцем", "The part is destroyed or its support cannot be checked by the owner"),
            ("bld.reason.support_unconfirmed", "Игра не подтвердила, что опора держит; стройка остановлена", "The game did not confirm that the support holds; building is stopped"),
            ("bld.reason.cancelled", "Отменено; существующие части остаются, разбор не разрешён", "Cancelled; existing parts stay, demolition is not allowed"),
            ("bld.reason.cancelled_unresolved", "Отменено, но неполная операция сохранена для ручной сверки. Новый preview не заменяет её журнал", "Cancelled, but the incomplete operation is saved for manual reconciliation. A new preview does not replace its journal"),
            ("bld.reason.cancel_reconcile", "Отменённая операция требует ручной сверки: {0}", "The cancelled operation needs manual reconciliation: {0}"),
            ("bld.reason.no_repeat", "; ранее оплаченная установка не повторяется и не возвращается автоматически", "; the previously paid placement is not repeated or refunded automatically"),
            ("bld.status.sight_walk", "Подхожу к месту, откуда видна часть {0}", "Walking to a spot from where part {0} is visible"),
        });

        /// <summary>
        /// Returns the table's text for the key without filling placeholders, so it suits rows that
        /// have no {n} slots.
        /// </summary>
        internal static string Get(string key) => Table.Get(key);

        /// <summary>
        /// Hands the arguments to the table for the row's numbered slots, and their order follows
        /// the numbers. For "bld.reason.no_materials" the first argument fills {0} and the second
        /// fills {1}.
        /// </summary>
        internal static string Format(string key, params object[] args) => Table.Format(key, args);
    }
}
