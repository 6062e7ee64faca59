/*
 * Supplies default Russian and English texts for the companion's interface and replies, each under
 * a dotted key such as "economy.granted". Register first runs the skill and basic default
 * registrations, then hands every key below to CompanionLocalization.RegisterDefaults with the
 * Russian text second and the English text third. The part of the key before the dot groups
 * entries by feature: building, supply work and crafting, items, map, remote link, rules,
 * scouting, talk, tasks and general UI. Nothing here picks a language or reads a text back, and
 * the class keeps no state of its own.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Static and stateless; its only job is to feed key and text pairs to the localization
    /// registry when Register is called.
    /// </summary>
    internal static class UITranslationDefaults
    {
        /// <summary>
        /// Every call below passes a literal key and two literal texts, so nothing here can fail on
        /// input. A new entry needs a key that is not already used and both language texts written
        /// out in full.
        /// </summary>
        internal static void Register()
        {
            // The skill and basic registrations run before any of the entries below, so their keys
            // are registered first.
            SkillUiTranslationDefaults.Register();
            BasicUiTranslationDefaults.Register();
            // Building entries. In these calls the first string is the key, the second is the
            // Russian text and the third is the English text. Swapping the last two would show
            // each language the other's wording.
            CompanionLocalization.RegisterDefaults("build.cancel", "Отмени стройку, оставь готовые части", "Cancel building, keep existing pieces");
            CompanionLocalization.RegisterDefaults("build.confirm", "Подтверждаю план и расход материалов", "Confirm the plan and material use");
            CompanionLocalization.RegisterDefaults("build.fence", "Подготовь короткую ограду", "Plan a short fence");
            // The "2×2" uses a multiplication sign rather than the letter x. Both texts use the
            // same character, so a change of size has to be made in both strings.
            CompanionLocalization.RegisterDefaults("build.platform", "Подготовь настил 2×2", "Plan a 2×2 platform");
            CompanionLocalization.RegisterDefaults("build.resume", "Продолжи этот план", "Resume this plan");
            // Replies such as this one are full first-person sentences spoken by the companion,
            // unlike the imperative button texts above them, which are phrased as the player's
            // orders.
            CompanionLocalization.RegisterDefaults("build.resumed", "Продолжу с проверкой уже построенных частей.", "I will resume after checking the existing pieces.");
            // The economy entries start with short status words: accepted, blocked, cancelled,
            // completed, stopped, interrupted and running. They are single words or short phrases,
            // sized as labels rather than sentences.
            CompanionLocalization.RegisterDefaults("economy.accepted", "Принято", "Accepted");
            CompanionLocalization.RegisterDefaults("economy.autonomy_off", "Выключить самостоятельное хозяйство", "Disable autonomous supply work");
            CompanionLocalization.RegisterDefaults("economy.autonomy_on", "Включить хозяйство в выданных правах", "Enable supply work within granted rights");
            CompanionLocalization.RegisterDefaults("economy.autonomy_waiting", "Правило сохранено; сейчас начать работу нельзя.", "Rule saved; work cannot start now.");
            // The leading space is part of the text. For example, the number 3 placed in front of
            // it reads "3 batches". Trimming the space would run the word into the number.
            CompanionLocalization.RegisterDefaults("economy.batches", " партий", " batches");
            // The two languages are not word-for-word copies. Here the Russian asks for help while
            // the English says "Blocked", so each text has to be checked on its own when either is
            // edited.
            CompanionLocalization.RegisterDefaults("economy.blocked", "Нужна помощь", "Blocked");
            CompanionLocalization.RegisterDefaults("economy.cancel", "Отменить поручение", "Cancel task");
            CompanionLocalization.RegisterDefaults("economy.cancel_rejected", "Отмена недоступна до проверки незавершённой передачи.", "Cancellation is unavailable until the pending transfer is reconciled.");
            CompanionLocalization.RegisterDefaults("economy.cancelled", "Отменено", "Cancelled");
            CompanionLocalization.RegisterDefaults("economy.cancelled_result", "Поручение отменено. Уже переданные предметы остаются на своих местах.", "Task cancelled. Items already transferred remain where they are.");
            CompanionLocalization.RegisterDefaults("economy.completed", "Выполнено", "Completed");
            CompanionLocalization.RegisterDefaults("economy.craft_allowed", "Изготовление разрешено", "Crafting allowed");
            CompanionLocalization.RegisterDefaults("economy.craft_denied", "Изготовление не разрешено", "Crafting not allowed");
            CompanionLocalization.RegisterDefaults("economy.craft_grant", "Разрешить предмет", "Allow item");
            // This entry and "economy.craft_task" carry the same texts under separate keys, so
            // either one can be reworded without changing the other.
            CompanionLocalization.RegisterDefaults("economy.craft_one", "Изготовить", "Craft");
            CompanionLocalization.RegisterDefaults("economy.craft_permission_saved", "Право изготовления для выбранного предмета сохранено.", "Craft permission saved for the selected item.");
            CompanionLocalization.RegisterDefaults("economy.craft_revoke", "Отозвать право", "Revoke permission");
            CompanionLocalization.RegisterDefaults("economy.craft_task", "Изготовить", "Craft");
            CompanionLocalization.RegisterDefaults("economy.crafting", "Изготовление", "Crafting");
            CompanionLocalization.RegisterDefaults("economy.deposit", "Сложить", "Deposit");
            // The three "_right" entries (deposit, take, production) are lowercase single words in
            // both languages, written as fragments to sit inside a longer line rather than as
            // standalone labels.
            CompanionLocalization.RegisterDefaults("economy.deposit_right", "складывать", "deposit");
            // As with crafting, "economy.deposit" and "economy.deposit_task" have identical texts
            // but stay independent keys.
            CompanionLocalization.RegisterDefaults("economy.deposit_task", "Сложить", "Deposit");
            CompanionLocalization.RegisterDefaults("economy.failed", "Остановлено", "Stopped");
            CompanionLocalization.RegisterDefaults("economy.grant", "Разрешить", "Grant");
            CompanionLocalization.RegisterDefaults("economy.grant_options", "Выдаваемые права", "Grant options");
            CompanionLocalization.RegisterDefaults("economy.grant_rejected", "Права не выданы: сундук занят, закрыт или недоступен.", "Permission rejected: the container is busy, locked or inaccessible.");
            // The scope text names wood, stone and resin and a reserve of 1 of each, in both
            // languages. Those figures are plain text, so any change must be made to both strings
            // in the same way.
            CompanionLocalization.RegisterDefaults("economy.grant_scope", "«Разрешить» заменяет права на выбранные: древесина, камень, смола; запас 1 каждого материала.", "Grant replaces permissions with the selected rights for wood, stone and resin; reserve 1 of each material.");
            CompanionLocalization.RegisterDefaults("economy.granted", "Права для этого сундука сохранены.", "Permissions saved for this container.");
            CompanionLocalization.RegisterDefaults("economy.idle", "Нет текущего хозяйственного поручения.", "No active supply task.");
            CompanionLocalization.RegisterDefaults("economy.interrupted", "Прервано", "Interrupted");
            CompanionLocalization.RegisterDefaults("economy.material", "Материал", "Material");
            CompanionLocalization.RegisterDefaults("economy.no_access", "Доступ не выдан", "No access granted");
            // The 3 m distance is written into both texts separately and must match in each.
            CompanionLocalization.RegisterDefaults("economy.no_chest", "Подойди вместе со мной к сундуку, в пределах 3 м.", "Meet me within 3 m of a chest.");
            // This text tells the player that the chest list may be incomplete, showing only the
            // nearest observed chests.
            CompanionLocalization.RegisterDefaults("economy.partial_scan", "Обзор ограничен: показаны ближайшие наблюдаемые сундуки; полный список не подтверждён.", "Limited view: nearest observed chests shown; the full list is unconfirmed.");
            CompanionLocalization.RegisterDefaults("economy.permission_unchanged", "Право не изменено.", "Permission unchanged.");
            CompanionLocalization.RegisterDefaults("economy.production_right", "производство", "production");
            CompanionLocalization.RegisterDefaults("economy.quantity", "Кол-во", "Qty");
            // The range from 1 to 1000 appears in both languages and has to be kept identical in
            // each string.
            CompanionLocalization.RegisterDefaults("economy.quantity_range", "Введи целое количество от 1 до 1000.", "Enter a whole quantity from 1 to 1000.");
            CompanionLocalization.RegisterDefaults("economy.queue_accepted", "Поручение сохранено. Выполненное количество покажу после действий с настоящими предметами.", "Task saved. Confirmed quantities will follow actual item operations.");
            CompanionLocalization.RegisterDefaults("economy.queue_rejected", "Поручение не принято: проверь количество, права и доступность.", "Task rejected: check the quantity, permission and availability.");
            CompanionLocalization.RegisterDefaults("economy.queue_waiting", "Поручение сохранено, но сейчас начать нельзя. Его можно продолжить позже.", "Task saved, but it cannot start now. Resume it later.");
            CompanionLocalization.RegisterDefaults("economy.reconciling", "Проверяю сохранённую передачу. Новые операции пока недоступны.", "Reconciling a saved transfer. New operations are unavailable.");
            // The trailing space lets a following number stand apart. For example, "reserve "
            // followed by 1 reads "reserve 1", the same pattern as the reserve wording in
            // "economy.grant_scope".
            CompanionLocalization.RegisterDefaults("economy.reserve", "запас ", "reserve ");
            CompanionLocalization.RegisterDefaults("economy.resume", "Продолжить поручение", "Resume task");
            CompanionLocalization.RegisterDefaults("economy.resume_rejected", "Это поручение сейчас нельзя продолжить.", "This task cannot resume now.");
            CompanionLocalization.RegisterDefaults("economy.resume_waiting", "Поручение сохранено для продолжения; сейчас начать нельзя.", "Task retained for resumption; it cannot start now.");
            CompanionLocalization.RegisterDefaults("economy.resumed", "Продолжаю сохранённое поручение с подтверждённого этапа.", "Resuming the saved task from verified progress.");
            CompanionLocalization.RegisterDefaults("economy.revoke", "Отозвать", "Revoke");
            CompanionLocalization.RegisterDefaults("economy.revoke_rejected", "Доступ не изменён: проверь текущую передачу и состояние сундука.", "Access unchanged: check the current transfer and container state.");
            CompanionLocalization.RegisterDefaults("economy.revoked", "Доступ к этому сундуку отозван.", "Access to this container revoked.");
            CompanionLocalization.RegisterDefaults("economy.rights_unavailable", "Сохранённые права недоступны.", "Saved permissions are unavailable.");
            CompanionLocalization.RegisterDefaults("economy.rule_saved", "Правило самостоятельного хозяйства сохранено.", "Autonomous supply rule saved.");
            CompanionLocalization.RegisterDefaults("economy.rule_unchanged", "Правило не изменено.", "Rule unchanged.");
            CompanionLocalization.RegisterDefaults("economy.running", "Выполняется", "Running");
            CompanionLocalization.RegisterDefaults("economy.take", "Взять", "Take");
            CompanionLocalization.RegisterDefaults("economy.take_right", "брать", "take");
            // "economy.take" and "economy.take_task" repeat the same texts under two keys,
            // matching the craft and deposit pairs.
            CompanionLocalization.RegisterDefaults("economy.take_task", "Взять", "Take");
            CompanionLocalization.RegisterDefaults("economy.target_changed", "Сундук или доступ изменился. Поручение не добавлено.", "The container or access changed. No task was added.");
            CompanionLocalization.RegisterDefaults("economy.task_exists", "Сначала продолжи или отмени текущее поручение. Новое не добавлено.", "Resume or cancel the current task first. No new task was added.");
            // The English title, "Supplies and crafting", is broader than the one-word Russian
            // title. Keep that in mind when fitting either into a fixed-width header.
            CompanionLocalization.RegisterDefaults("economy.title", "Хозяйство", "Supplies and crafting");
            CompanionLocalization.RegisterDefaults("economy.unavailable", "Состояние хозяйства сейчас недоступно.", "Supply state is unavailable now.");

            // The item entries mix the companion's own first-person reports, such as eating and
            // receiving, with labels and commands for the inventory screen.
            CompanionLocalization.RegisterDefaults("items.ate", "Съел одну единицу своей еды.", "I ate one item from my own pack.");
            CompanionLocalization.RegisterDefaults("items.companion", "Вещи напарника", "Companion inventory");
            CompanionLocalization.RegisterDefaults("items.drop", "Выложи вещи", "Drop items");
            CompanionLocalization.RegisterDefaults("items.drop_accepted", "Выложу имущество настоящими предметами.", "I will drop my actual items.");
            // Like "items.quality", this label ends in a space. A value placed after it reads, for
            // example, "Durability 50".
            CompanionLocalization.RegisterDefaults("items.durability", "Прочность ", "Durability ");
            CompanionLocalization.RegisterDefaults("items.eat", "Поешь", "Eat");
            CompanionLocalization.RegisterDefaults("items.equip", "Экипируй", "Equip");
            CompanionLocalization.RegisterDefaults("items.equipped", "Надето", "Equipped");
            CompanionLocalization.RegisterDefaults("items.food", "Еда и снаряжение", "Food and equipment");
            CompanionLocalization.RegisterDefaults("items.give_one", "Передать одну единицу выбранного предмета", "Give one selected item");
            CompanionLocalization.RegisterDefaults("items.meet", "Для передачи вещей и расхода еды подойди ко мне.", "Meet me to transfer items or use food.");
            CompanionLocalization.RegisterDefaults("items.no_food", "Нет подходящей еды или ещё рано есть.", "No suitable food, or it is too early to eat.");
            CompanionLocalization.RegisterDefaults("items.quality", "Качество ", "Quality ");
            CompanionLocalization.RegisterDefaults("items.received", "Принял одну единицу. Она теперь в моём рюкзаке.", "I received one item. It is now in my pack.");
            CompanionLocalization.RegisterDefaults("items.select", "Выбери ячейку, чтобы посмотреть предмет.", "Select a slot to inspect an item.");
            CompanionLocalization.RegisterDefaults("items.transfer_failed", "Передать не удалось: предмет, место или доступ изменились.", "Transfer failed: the item, capacity or access changed.");
            // The weight unit begins with a space, so a number placed before it reads, for
            // example, "12 kg" rather than "12kg".
            CompanionLocalization.RegisterDefaults("items.weight_unit", " кг", " kg");
            // The middle dot "·" separates the two halves of the line in both languages. The same
            // separator appears in the remote texts and the remote footer.
            CompanionLocalization.RegisterDefaults("items.your_pack", "Твой рюкзак · выбери предмет", "Your pack · select an item");

            // Map entries. Most are requests the player makes, plus the companion's note that its
            // own visits are kept apart from knowledge the player shares.
            CompanionLocalization.RegisterDefaults("map.danger", "Покажи опасные места", "Show dangerous places");
            CompanionLocalization.RegisterDefaults("map.exchange", "Обменяемся картами", "Exchange maps");
            CompanionLocalization.RegisterDefaults("map.give", "Вот моя карта", "Here is my map");
            CompanionLocalization.RegisterDefaults("map.meet", "Обмен картой — отдельное действие при встрече.", "Map exchange is a separate action when we meet.");
            CompanionLocalization.RegisterDefaults("map.new", "Передай только новые открытия", "Share only new discoveries");
            CompanionLocalization.RegisterDefaults("map.provenance", "Свои посещения и переданные тобой сведения храню отдельно.", "I keep my own visits separate from the knowledge you share.");
            CompanionLocalization.RegisterDefaults("map.receive", "Передай мне свою карту", "Share your map with me");
            CompanionLocalization.RegisterDefaults("map.resources", "Покажи ресурсные места", "Show resource sites");
            CompanionLocalization.RegisterDefaults("map.title", "Наши открытия", "Our discoveries");
            CompanionLocalization.RegisterDefaults("map.visited", "Покажи, где ты был", "Show your travels");

            // Only two npc entries exist: the companion's display name and the talk prompt.
            CompanionLocalization.RegisterDefaults("npc.name", "Напарник", "Companion");
            CompanionLocalization.RegisterDefaults("npc.talk", "Поговорить", "Talk");

            // The F7 key name is written into this button text, and also into "remote.pointer" and
            // "ui.close_hint", in both languages. A new key binding means updating all of them.
            CompanionLocalization.RegisterDefaults("remote.button", "◇  Напарник · F7", "◇  Companion · F7");
            // The 70 m following distance is stated in both texts and must be kept equal in each.
            CompanionLocalization.RegisterDefaults("remote.follow_limit", "Для следования нужно быть в пределах 70 м. «Ко мне» задаёт обычный путь возврата.", "Following requires being within 70 m. 'Come to me' requests a normal return route.");
            // The Alt and F7 key names here are literal text in both languages, separated by the
            // same middle dot.
            CompanionLocalization.RegisterDefaults("remote.pointer", "Alt — курсор · F7 — открыть", "Alt: cursor · F7: open");
            CompanionLocalization.RegisterDefaults("remote.talk_near", "Разговор и новые права на сбор — рядом со мной. Здесь доступны команды и просмотр вещей.", "Talk and new gathering permissions require meeting me. Remote commands and inventory are available here.");
            CompanionLocalization.RegisterDefaults("remote.unloaded", "Напарник сейчас не загружен рядом с игроком.", "Your companion is outside the loaded area.");

            // The rules entries come in opposite pairs (autofood/no_autofood, chase/no_chase,
            // first/no_first), and each side of a pair is worded as its own complete command.
            CompanionLocalization.RegisterDefaults("rules.autofood", "Ешь сам, оставляя одну единицу в запасе", "Eat autonomously, keeping one in reserve");
            CompanionLocalization.RegisterDefaults("rules.chase", "Разрешить преследование видимой цели", "Allow chasing a visible target");
            // The "▾" at the end marks an expandable section. "tasks.build_details" ends the same
            // way, and both languages keep the mark.
            CompanionLocalization.RegisterDefaults("rules.economy_details", "Доступ к сундукам и изготовление ▾", "Chest access and crafting ▾");
            CompanionLocalization.RegisterDefaults("rules.failed", "Не удалось изменить правило.", "Could not change this rule.");
            CompanionLocalization.RegisterDefaults("rules.first", "Можешь нападать первым рядом", "You may attack first nearby");
            CompanionLocalization.RegisterDefaults("rules.guard", "Охраняй это место", "Guard this place");
            CompanionLocalization.RegisterDefaults("rules.home", "Дом и сопровождение", "Home and companionship");
            CompanionLocalization.RegisterDefaults("rules.no_autofood", "Не расходуй еду самостоятельно", "Do not eat autonomously");
            CompanionLocalization.RegisterDefaults("rules.no_chase", "Не уходи в погоню", "Do not chase far");
            CompanionLocalization.RegisterDefaults("rules.no_first", "Не нападай первым", "Do not attack first");
            CompanionLocalization.RegisterDefaults("rules.return_home", "Возвращайся домой", "Return home");
            CompanionLocalization.RegisterDefaults("rules.saved", "Правило сохранено.", "Rule saved.");
            CompanionLocalization.RegisterDefaults("rules.set_home", "Считай своё нынешнее место домом", "Make your current place home");
            CompanionLocalization.RegisterDefaults("rules.title", "Как действовать", "How to act");

            // Scouting entries. The start, cancel and resume commands all end in a return, and
            // "scout.resumed" is the companion's spoken reply.
            CompanionLocalization.RegisterDefaults("scout.cancel", "Отмени разведку и возвращайся", "Cancel scouting and return");
            CompanionLocalization.RegisterDefaults("scout.resume", "Продолжи возвращение", "Resume the return route");
            CompanionLocalization.RegisterDefaults("scout.resumed", "Продолжу возвращаться по сохранённому маршруту.", "I will return along the saved route.");
            CompanionLocalization.RegisterDefaults("scout.start", "Разведай сухой участок рядом и вернись", "Scout nearby dry land and return");
            CompanionLocalization.RegisterDefaults("scout.title", "Разведка", "Scouting");

            // Talk entries cover the reply expand and collapse controls, the canned questions and
            // commands, and the greeting shown when talk opens.
            CompanionLocalization.RegisterDefaults("talk.collapse", "Свернуть ответ", "Collapse reply");
            CompanionLocalization.RegisterDefaults("talk.current", "Чем занят?", "What are you doing?");
            CompanionLocalization.RegisterDefaults("talk.expand", "Прочитать полный ответ", "Read full reply");
            CompanionLocalization.RegisterDefaults("talk.follow", "Пойдём со мной", "Come with me");
            CompanionLocalization.RegisterDefaults("talk.greeting", "Я рядом. О чём поговорим?", "I'm here. What would you like to talk about?");
            CompanionLocalization.RegisterDefaults("talk.intro", "Спроси о состоянии или дай поручение.", "Ask about my state or give me a task.");
            CompanionLocalization.RegisterDefaults("talk.limits", "Пока понимаю знакомые вопросы и команды.", "I currently understand supported questions and commands.");
            CompanionLocalization.RegisterDefaults("talk.needs", "Что тебе нужно?", "What do you need?");
            // Labels such as "ASK ABOUT" and "YOU" are uppercase in the text itself in both
            // languages, as are several "ui." headings further down.
            CompanionLocalization.RegisterDefaults("talk.questions", "О ЧЁМ СПРОСИТЬ", "ASK ABOUT");
            CompanionLocalization.RegisterDefaults("talk.state", "Как ты?", "How are you?");
            // The same texts are registered again under "tasks.stay". The two keys can still be
            // changed separately.
            CompanionLocalization.RegisterDefaults("talk.wait", "Подожди здесь", "Wait here");
            CompanionLocalization.RegisterDefaults("talk.where", "Где ты был?", "Where have you been?");
            CompanionLocalization.RegisterDefaults("talk.you", "ТЫ", "YOU");

            // Task entries. Several of them state that results are checked against actual actions
            // in the world rather than taken on acceptance.
            CompanionLocalization.RegisterDefaults("tasks.accepted", "Команда принята. Результат проверяю по действиям в мире.", "Command accepted. The result will be verified by actual actions.");
            CompanionLocalization.RegisterDefaults("tasks.build", "План стройки", "Building plan");
            CompanionLocalization.RegisterDefaults("tasks.build_details", "Настил, ограда и разведка ▾", "Platform, fence and scouting ▾");
            CompanionLocalization.RegisterDefaults("tasks.cancel", "Отмени текущее поручение", "Cancel the current task");
            CompanionLocalization.RegisterDefaults("tasks.collect_local", "Подбери рядом", "Pick up nearby");
            CompanionLocalization.RegisterDefaults("tasks.combine", "По дороге можно совмещать", "Combine activities along the way");
            CompanionLocalization.RegisterDefaults("tasks.economy_status", "Хозяйство: ", "Household task: ");
            CompanionLocalization.RegisterDefaults("tasks.follow", "За мной", "Follow me");
            CompanionLocalization.RegisterDefaults("tasks.forage", "Собирать растения", "Gather wild plants");
            // The limit of 20 appears here and again in "tasks.new_quota", in both languages, so
            // all four strings move together.
            CompanionLocalization.RegisterDefaults("tasks.forage_local", "Собери до 20 растений", "Gather up to 20 wild items");
            CompanionLocalization.RegisterDefaults("tasks.grant_near", "Новые разрешения на сбор задаются при встрече.", "Meet in person to grant new gathering permissions.");
            CompanionLocalization.RegisterDefaults("tasks.guard", "Охраняй", "Guard here");
            CompanionLocalization.RegisterDefaults("tasks.leash", "Не отстаёт ради добычи. Полный рюкзак, опасность и твой уход прерывают попутный сбор.", "Stays close. A full pack, danger or your departure interrupts gathering.");
            CompanionLocalization.RegisterDefaults("tasks.local", "Работа на месте", "Local tasks");
            CompanionLocalization.RegisterDefaults("tasks.new_quota", "Новый сбор: ещё до 20 рядом со мной", "New gathering task: up to 20 more nearby");
            CompanionLocalization.RegisterDefaults("tasks.pending", "Незавершённую передачу нужно сверить. Новые расходы пока закрыты.", "An unfinished transfer needs reconciliation. New spending is suspended.");
            CompanionLocalization.RegisterDefaults("tasks.pickup", "Поднимать вещи", "Pick up items");
            CompanionLocalization.RegisterDefaults("tasks.reconcile", "Продолжи сверку передачи", "Resume transfer reconciliation");
            CompanionLocalization.RegisterDefaults("tasks.reconcile_accepted", "Продолжу сверку сохранённой операции.", "I will reconcile the saved operation.");
            CompanionLocalization.RegisterDefaults("tasks.rejected", "Команда сейчас недоступна.", "This command is unavailable now.");
            CompanionLocalization.RegisterDefaults("tasks.resume", "Продолжи прерванное поручение", "Resume the interrupted task");
            CompanionLocalization.RegisterDefaults("tasks.retreat", "Отступаем к моей позиции", "Retreat to my position");
            CompanionLocalization.RegisterDefaults("tasks.return", "Ко мне", "Come to me");
            CompanionLocalization.RegisterDefaults("tasks.stay", "Подожди", "Wait here");
            CompanionLocalization.RegisterDefaults("tasks.together", "Вместе в пути", "On the road together");

            // The "\n" escape puts a line break inside the text, so each language shows the Esc
            // and F7 hints on two lines.
            CompanionLocalization.RegisterDefaults("ui.close_hint", "Esc — закрыть\nF7 — команды на расстоянии", "Esc: close\nF7: remote commands");
            // This header and "ui.remote_header" carry the same version label in both languages. A
            // version change has to be made in all four strings.
            CompanionLocalization.RegisterDefaults("ui.header", "У КОСТРА  /  0.3.4", "BY THE FIRE  /  0.3.4");
            CompanionLocalization.RegisterDefaults("ui.health", "Здоровье", "Health");
            CompanionLocalization.RegisterDefaults("ui.items", "Вещи", "Inventory");
            CompanionLocalization.RegisterDefaults("ui.linked", "НА СВЯЗИ", "IN CONTACT");
            CompanionLocalization.RegisterDefaults("ui.map", "Карта", "Map");
            // "ui.linked", "ui.nearby", "ui.now" and "ui.pack" are all-caps status headings in
            // both languages.
            CompanionLocalization.RegisterDefaults("ui.nearby", "РЯДОМ С ТОБОЙ", "BY YOUR SIDE");
            CompanionLocalization.RegisterDefaults("ui.now", "СЕЙЧАС", "NOW");
            CompanionLocalization.RegisterDefaults("ui.pack", "РЮКЗАК", "PACK");
            CompanionLocalization.RegisterDefaults("ui.remote_footer", "КОМАНДЫ И ВЕЩИ · ПЕРЕДАЧА ПРЕДМЕТОВ РЯДОМ", "COMMANDS AND INVENTORY · TRANSFER ITEMS IN PERSON");
            CompanionLocalization.RegisterDefaults("ui.remote_header", "СВЯЗЬ С НАПАРНИКОМ  /  0.3.4", "COMPANION LINK  /  0.3.4");
            CompanionLocalization.RegisterDefaults("ui.rules", "Правила", "Rules");
            CompanionLocalization.RegisterDefaults("ui.say", "Сказать →", "Say →");
            CompanionLocalization.RegisterDefaults("ui.stamina", "Силы", "Stamina");
            CompanionLocalization.RegisterDefaults("ui.talk", "Разговор", "Talk");
            CompanionLocalization.RegisterDefaults("ui.tasks", "Поручения", "Tasks");
            // This is the long form of the unavailable notice. "ui.unavailable_short" just below
            // gives a brief version for tighter space.
            CompanionLocalization.RegisterDefaults("ui.unavailable", "Сейчас действие недоступно: расстояние, разрешение или состояние изменились.", "This action is unavailable: distance, permission or state changed.");
            CompanionLocalization.RegisterDefaults("ui.unavailable_short", "Сейчас недоступно.", "Unavailable now.");
            // Last entry. No further registration happens after it.
            CompanionLocalization.RegisterDefaults("ui.your_words", "ТВОИ СЛОВА", "YOUR WORDS");
        }
    }
}
