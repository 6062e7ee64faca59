/*
 * Maps each ActivityReason, sometimes refined by an ActivityCause, a task kind or a weather note,
 * to an ActivityText holding a key with Russian and English default wording. Headline, Next, Need,
 * Task and Weather are pure switch lookups with no shared state. ActivityStatusPresenter
 * translates their results through its delegate and joins them into one sentence. It treats an
 * ActivityText with an empty key as absent, and that is how Need, Task and Weather say there is
 * nothing to show. CodeOf gives a code for a reason that does not depend on wording, Clean
 * sanitizes outside text before it is voiced, and AllDefaults walks the same lookups to list their
 * texts.
 */
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Plain wording for what the companion is doing and why. The four parts
    // (headline, what happens next, what the player must do, weather note) are
    // exposed separately: the companion speaks only the brief headline and keeps
    // the longer text behind a detail action.
    public static class ActivityStatusTexts
    {
        /// <summary>
        /// Cause changes the result only for WaitingForCommand, Resting, PausedForDanger,
        /// NoShelterAvailable and StrikeObstructed; every other reason ignores it. The presenter
        /// calls this with status.Effective and status.Cause. It also calls it with (Stuck, None)
        /// to build the "Stuck: …" prefix. Example: Headline(Resting, RestSheltered) gives key
        /// "status.resting.shelter", while Headline(Resting, None) gives "status.resting".
        /// </summary>
        public static ActivityText Headline(ActivityReason reason, ActivityCause cause)
        {
            switch (reason)
            {
                case ActivityReason.Working:
                    return new ActivityText("status.working", "Выполняю поручение", "Working on the task");
                case ActivityReason.FollowingPlayer:
                    return new ActivityText("status.following", "Иду рядом с тобой", "Following you");
                case ActivityReason.WaitingForCommand:
                    // WaitSeated is the only cause checked here; None or any other cause gives the
                    // standing wording.
                    if (cause == ActivityCause.WaitSeated)
                        return new ActivityText("status.waiting_command.seat", "Сижу и жду твоей команды", "Sitting, waiting for your command");
                    return new ActivityText("status.waiting_command", "Жду твоей команды на месте", "Waiting here for your command");
                case ActivityReason.Guarding:
                    return new ActivityText("status.guarding", "Охраняю место", "Guarding this spot");
                case ActivityReason.Retreating:
                    return new ActivityText("status.retreating", "Отступаю по команде", "Retreating on your command");
                case ActivityReason.Resting:
                    // The two causes are checked in turn, and any other cause falls through to the
                    // generic safe-place text.
                    if (cause == ActivityCause.RestSeatedAtFire)
                        return new ActivityText("status.resting.fire", "Сижу у костра, отдыхаю…", "Sitting by the fire, resting…");
                    if (cause == ActivityCause.RestSheltered)
                        return new ActivityText("status.resting.shelter", "Отдыхаю в укрытии…", "Resting under cover…");
                    return new ActivityText("status.resting", "Отдыхаю в безопасном месте", "Resting in a safe place");
                case ActivityReason.RecoveringFromCold:
                    return new ActivityText("status.recovering_cold", "Мёрзну, иду к теплу", "Cold, heading for warmth");
                case ActivityReason.RecoveringFromWet:
                    return new ActivityText("status.recovering_wet", "Промок, ищу место обсохнуть", "Wet, looking for a place to dry off");
                case ActivityReason.RecoveringVitals:
                    return new ActivityText("status.recovering_vitals", "Восстанавливаю здоровье и силы", "Recovering health and stamina");
                case ActivityReason.PausedForDanger:
                    // VisibleThreat, None and any unlisted cause all reach the default branch and
                    // get the threat wording. That is why AllDefaults yields that key twice.
                    switch (cause)
                    {
                        case ActivityCause.Freezing:
                            return new ActivityText("status.paused_danger.freezing", "Поручение приостановлено: замерзаю", "Task paused: freezing");
                        case ActivityCause.Hazard:
                            return new ActivityText("status.paused_danger.hazard", "Поручение приостановлено: огонь, дым или яд", "Task paused: fire, smoke or poison");
                        case ActivityCause.WaterWithoutFooting:
                            return new ActivityText("status.paused_danger.water", "Поручение приостановлено: вода без опоры", "Task paused: deep water");
                        case ActivityCause.RecentDamage:
                            return new ActivityText("status.paused_danger.damage", "Поручение приостановлено: недавно получил урон", "Task paused: recently hurt");
                        default:
                            return new ActivityText("status.paused_danger.threat", "Поручение приостановлено: рядом видимая угроза", "Task paused: a visible threat is near");
                    }
                case ActivityReason.NoShelterAvailable:
                    // NoKnownShelter, None and any other cause share the default "no fire or
                    // shelter" text; only a blocked path and missing healing food get their own
                    // wording.
                    switch (cause)
                    {
                        case ActivityCause.ShelterPathBlocked:
                            return new ActivityText("status.no_shelter.path", "Путь к месту отдыха не пройден", "No walkable path to a resting place");
                        case ActivityCause.NoHealingFood:
                            return new ActivityText("status.no_shelter.food", "Здоровье не растёт: нет еды с восстановлением", "Health cannot recover: no healing food");
                        default:
                            return new ActivityText("status.no_shelter.none", "Нет известного костра или укрытия поблизости", "No known fire or shelter nearby");
                    }
                case ActivityReason.NoPathToTarget:
                    return new ActivityText("status.no_path", "Не могу дойти до цели: путь не найден", "Cannot reach the target: no path");
                case ActivityReason.NoToolOrToolBroken:
                    return new ActivityText("status.no_tool", "Нет подходящего исправного инструмента", "No suitable working tool");
                case ActivityReason.InventoryFullOrOverweight:
                    return new ActivityText("status.inventory_full", "Рюкзак полон или перегружен", "Pack is full or overweight");
                case ActivityReason.NothingFoundInCheckedArea:
                    return new ActivityText("status.nothing_found", "В проверенной зоне ничего не нашёл", "Found nothing in the checked area");
                case ActivityReason.TaskFinished:
                    return new ActivityText("status.finished", "Поручение выполнено", "Task finished");
                case ActivityReason.WaitingForPlayerAnswer:
                    return new ActivityText("status.waiting_answer", "Жду твоего ответа", "Waiting for your answer");
                case ActivityReason.ConversationOpen:
                    return new ActivityText("status.conversation", "Разговариваю с тобой", "Talking with you");
                case ActivityReason.CommanderAway:
                    return new ActivityText("status.commander_away", "Жду, пока ты вернёшься", "Waiting for you to come back");
                case ActivityReason.OwnershipLost:
                    return new ActivityText("status.ownership_lost", "Сейчас мной управляет другой игрок: подожди немного", "Another copy of the game controls me right now: wait until control comes back");
                case ActivityReason.ExecutorNotReady:
                    return new ActivityText("status.not_ready", "Жду безопасной загрузки состояния", "Waiting for a safe state load");
                // Besides being the headline for an effective Stuck reason, the presenter uses
                // this text as the prefix placed before the effective headline whenever
                // status.Reason is Stuck.
                case ActivityReason.Stuck:
                    return new ActivityText("status.stuck", "Застрял", "Stuck");
                case ActivityReason.StrikeObstructed:
                    // TerrainInLine gets the go-round wording. SolidInLine, None or any other
                    // cause gets the reposition wording.
                    if (cause == ActivityCause.TerrainInLine)
                        return new ActivityText("status.strike_blocked.terrain", "Источник найден, но удар перекрыт землёй: захожу с другой стороны", "Source found, but the ground blocks the strike: going round to another side");
                    return new ActivityText("status.strike_blocked.solid", "Источник найден, но удар не проходит: ищу другую позицию", "Source found, but the strike cannot land: looking for another stand point");
                // Reached by ActivityReason.Unknown and by any reason value without a case above,
                // including one cast from an int outside the enum.
                default:
                    return new ActivityText("status.unknown", "Причина бездействия не определена", "The reason for idling is not determined");
            }
        }

        // "No shelter" is not a stop when the companion may keep working: it goes
        // on with the task without full recovery.
        public static ActivityText Next(ActivityReason reason, ActivityCause cause, bool mayContinue)
        {
            // No case here reads cause; only mayContinue matters, and only for NoShelterAvailable.
            // When status.Reason is Stuck, the presenter passes Stuck here even if the effective
            // reason differs, so the stuck "next" line wins.
            switch (reason)
            {
                case ActivityReason.Working:
                    return new ActivityText("status.next.working", "Продолжу, пока не закончу или не появится помеха", "I will continue until done or something blocks me");
                case ActivityReason.FollowingPlayer:
                    return new ActivityText("status.next.following", "Остаюсь рядом; попутные дела по твоим настройкам", "Staying close; side tasks follow your settings");
                case ActivityReason.WaitingForCommand:
                    return new ActivityText("status.next.waiting_command", "Остаюсь здесь, самооборона разрешена", "I stay here and may defend myself");
                case ActivityReason.Guarding:
                    return new ActivityText("status.next.guarding", "Держу точку и защищаюсь при угрозе", "I hold the point and defend if threatened");
                case ActivityReason.Retreating:
                    return new ActivityText("status.next.retreating", "Дойду до заданной точки; атаки запрещены", "I will reach the set point; attacks are disabled");
                case ActivityReason.Resting:
                    return new ActivityText("status.next.resting", "Закончу, когда силы восстановятся или рост остановится", "I stop when stamina is back or recovery stops improving");
                case ActivityReason.RecoveringFromCold:
                case ActivityReason.RecoveringFromWet:
                    return new ActivityText("status.next.recovering_weather", "Если укрытия не найду за короткое время, продолжу работу, пока здоров", "If no shelter turns up soon I will continue while healthy");
                case ActivityReason.RecoveringVitals:
                    return new ActivityText("status.next.recovering_vitals", "Дойду до безопасного места отдыха и восстановлюсь", "I will reach a safe resting place and recover");
                case ActivityReason.PausedForDanger:
                    return new ActivityText("status.next.paused_danger", "Поручение и прогресс сохранены; вернусь, когда станет безопасно", "The task and progress are kept; I resume when it is safe");
                case ActivityReason.NoShelterAvailable:
                    // mayContinue comes from status.MayContinueTask in the presenter.
                    // Next(NoShelterAvailable, None, false) gives "status.next.no_shelter_wait";
                    // with true it gives "status.next.no_shelter_go".
                    if (!mayContinue)
                        return new ActivityText("status.next.no_shelter_wait", "Работать нельзя: здоровье или силы критичны; останусь на месте", "I cannot work: health or stamina is critical; I stay put");
                    return new ActivityText("status.next.no_shelter_go", "Продолжу работу без полного восстановления, пока здоровье не критично", "I will continue without full recovery while health is not critical");
                case ActivityReason.NoPathToTarget:
                    return new ActivityText("status.next.no_path", "Остановился; жду новую команду или другой маршрут", "I stopped and wait for a new command or another route");
                case ActivityReason.NoToolOrToolBroken:
                    return new ActivityText("status.next.no_tool", "Добыча остановлена, пока нет подходящего инструмента", "Harvesting is on hold until I have a suitable tool");
                case ActivityReason.InventoryFullOrOverweight:
                    return new ActivityText("status.next.inventory_full", "Новые предметы не беру, пока не освободится место и вес", "I take no new items until there is room and weight left");
                case ActivityReason.NothingFoundInCheckedArea:
                    return new ActivityText("status.next.nothing_found", "Осмотрена только загруженная область заданного радиуса; остальной мир не проверен", "Only the loaded area inside the set radius was checked; the rest of the world was not");
                case ActivityReason.TaskFinished:
                    return new ActivityText("status.next.finished", "Жду следующего поручения", "Waiting for the next task");
                case ActivityReason.WaitingForPlayerAnswer:
                    return new ActivityText("status.next.waiting_answer", "Без подтверждения ничего не трачу и не начинаю", "I spend and start nothing without confirmation");
                case ActivityReason.ConversationOpen:
                    return new ActivityText("status.next.conversation", "Поручение и его прогресс сохранены; продолжу после разговора", "The task and progress are kept; I continue after the talk");
                case ActivityReason.CommanderAway:
                    return new ActivityText("status.next.commander_away", "Поручение приостановлено; самооборона сохранена", "The task is paused; self-defense stays on");
                case ActivityReason.OwnershipLost:
                    return new ActivityText("status.next.ownership_lost", "Здесь я не действую", "I do not act on this instance");
                case ActivityReason.ExecutorNotReady:
                    return new ActivityText("status.next.not_ready", "Начну, когда имущество, навыки и память проверены", "I start once inventory, skills and memory are verified");
                case ActivityReason.Stuck:
                    return new ActivityText("status.next.stuck", "Сам не продвинусь; нужна помощь или новая команда", "I will not progress alone; help or a new command is needed");
                case ActivityReason.StrikeObstructed:
                    return new ActivityText("status.next.strike_blocked", "Обхожу источник по кругу и бью с позиции, где удар проходит; если ни одна не подойдёт, остановлюсь и скажу", "I walk round the source and strike from a stand point where the strike lands; if none works I stop and say so");
                // Unknown and unlisted reasons point the player to the last executor message. Full
                // appends that message only when includeDetail is true and Detail is non-empty.
                default:
                    return new ActivityText("status.next.unknown", "Покажу, что я сказал последним", "I can show the last executor message");
            }
        }

        // The player's move. Empty for reasons that only the companion can deal with.
        public static ActivityText Need(ActivityReason reason, ActivityCause cause)
        {
            switch (reason)
            {
                case ActivityReason.PausedForDanger:
                    if (cause == ActivityCause.Freezing)
                        return new ActivityText("status.need.freezing", "Разведи костёр под крышей рядом или дай защиту от холода", "Light a fire under a roof nearby or give me cold protection");
                    // Threat, hazard, water, recent damage and None are handled by the companion,
                    // so no request is made of the player.
                    return new ActivityText("", "", "");
                case ActivityReason.WaitingForCommand:
                    return new ActivityText("status.need.waiting_command", "Скажи «за мной» или дай поручение", "Say \"follow me\" or give a task");
                case ActivityReason.NoShelterAvailable:
                    // Only NoHealingFood asks for food. NoKnownShelter, ShelterPathBlocked and
                    // None all ask for a roofed fire or for the player to come over.
                    if (cause == ActivityCause.NoHealingFood)
                        return new ActivityText("status.need.no_shelter_food", "Дай мне еду, которая восстанавливает силы (нажми E на мне) или разреши есть самому", "Give me healing food (E) or allow auto-eating");
                    return new ActivityText("status.need.no_shelter", "Разведи костёр под крышей рядом или подойди ко мне", "Light a fire under a roof nearby or come to me");
                case ActivityReason.NoPathToTarget:
                    return new ActivityText("status.need.no_path", "Подойди ближе или дай другую команду", "Come closer or give another command");
                case ActivityReason.NoToolOrToolBroken:
                    return new ActivityText("status.need.no_tool", "Дай исправный топор или кирку нужного уровня (E)", "Give me a working axe or pickaxe of the needed tier (E)");
                case ActivityReason.InventoryFullOrOverweight:
                    return new ActivityText("status.need.inventory_full", "Забери вещи через E или освободи разрешённый сундук", "Take items via E or free an allowed chest");
                case ActivityReason.NothingFoundInCheckedArea:
                    return new ActivityText("status.need.nothing_found", "Укажи другую область или другой ресурс", "Choose another area or resource");
                case ActivityReason.TaskFinished:
                    return new ActivityText("status.need.finished", "Дай новое поручение", "Give a new task");
                case ActivityReason.WaitingForPlayerAnswer:
                    return new ActivityText("status.need.waiting_answer", "Подтверди или отмени план в окне разговора", "Confirm or cancel the plan in the talk window");
                case ActivityReason.CommanderAway:
                    return new ActivityText("status.need.commander_away", "Вернись ко мне", "Come back to me");
                case ActivityReason.Stuck:
                    return new ActivityText("status.need.stuck", "Дай новую команду или помоги устранить причину", "Give a new command or help remove the cause");
                default:
                    return new ActivityText("", "", "");
            }
        }

        // What a working companion is concretely about: collecting, scouting,
        // gathering, household work, building or a goal.
        public static ActivityText Task(ActivityTask task)
        {
            // The presenter appends this after ": " only when status.Reason is Working and
            // status.Task is not None. Example: Working with GoalLoop reads "Working on the task:
            // goal: gathering and delivering to the chest". None and unlisted values return an
            // empty key.
            switch (task)
            {
                case ActivityTask.Collect:
                    return new ActivityText("status.task.collect", "подбор предметов", "picking up items");
                case ActivityTask.Forage:
                    return new ActivityText("status.task.forage", "сбор и добыча ресурсов", "gathering resources");
                case ActivityTask.Economy:
                    return new ActivityText("status.task.economy", "хозяйственная работа", "household work");
                case ActivityTask.Build:
                    return new ActivityText("status.task.build", "строительство", "building");
                case ActivityTask.Scout:
                    return new ActivityText("status.task.scout", "разведка", "scouting");
                case ActivityTask.GoalLoop:
                    return new ActivityText("status.task.goalloop", "цель: добыча и доставка в сундук", "goal: gathering and delivering to the chest");
                default:
                    return new ActivityText("", "", "");
            }
        }

        // Cold or wetness the companion can still work with.
        public static ActivityText Weather(ActivityWeatherNote note)
        {
            // Cold and Wet are the only notes with text; any other note returns an empty key and
            // Full skips it. The defaults start lowercase because Full upper-cases the first
            // character of the translated note before appending it.
            switch (note)
            {
                case ActivityWeatherNote.Cold:
                    return new ActivityText("status.weather.cold", "холодно, но здоров: укрытие желательно, не обязательно", "cold but healthy: shelter is advised, not required");
                case ActivityWeatherNote.Wet:
                    return new ActivityText("status.weather.wet", "сыро, но здоров: обсохнуть желательно, не обязательно", "wet but healthy: drying off is advised, not required");
                default:
                    return new ActivityText("", "", "");
            }
        }

        /// <summary>
        /// Each code equals the first segment after "status." in that reason's Headline key. For
        /// example, PausedForDanger has code "paused_danger" and headline keys
        /// "status.paused_danger.*". The table is only read after initialization.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ActivityReason, string> Codes = new System.Collections.Generic.Dictionary<ActivityReason, string>
        {
            { ActivityReason.Unknown, "unknown" }, { ActivityReason.Working, "working" },
            { ActivityReason.FollowingPlayer, "following" }, { ActivityReason.WaitingForCommand, "waiting_command" },
            { ActivityReason.Guarding, "guarding" }, { ActivityReason.Retreating, "retreating" },
            { ActivityReason.Resting, "resting" }, { ActivityReason.RecoveringFromCold, "recovering_cold" },
            { ActivityReason.RecoveringFromWet, "recovering_wet" }, { ActivityReason.RecoveringVitals, "recovering_vitals" },
            { ActivityReason.PausedForDanger, "paused_danger" }, { ActivityReason.NoShelterAvailable, "no_shelter" },
            { ActivityReason.NoPathToTarget, "no_path" }, { ActivityReason.NoToolOrToolBroken, "no_tool" },
            { ActivityReason.InventoryFullOrOverweight, "inventory_full" }, { ActivityReason.NothingFoundInCheckedArea, "nothing_found" },
            { ActivityReason.TaskFinished, "finished" }, { ActivityReason.WaitingForPlayerAnswer, "waiting_answer" },
            { ActivityReason.ConversationOpen, "conversation" }, { ActivityReason.CommanderAway, "commander_away" },
            { ActivityReason.OwnershipLost, "ownership_lost" }, { ActivityReason.ExecutorNotReady, "not_ready" },
            { ActivityReason.Stuck, "stuck" }, { ActivityReason.StrikeObstructed, "strike_blocked" },
        };

        // The stable code of a reason, independent of any wording.
        public static string CodeOf(ActivityReason reason)
        {
            // A reason with no entry, such as a value cast from an out-of-range int, maps to
            // "unknown", the same code as ActivityReason.Unknown.
            string code;
            return Codes.TryGetValue(reason, out code) ? code : "unknown";
        }

        // Text that came from outside is never voiced as-is: it is cut down and
        // stripped of control characters.
        public static string Clean(string value)
        {
            // Null and empty input both give "".
            if (string.IsNullOrEmpty(value)) return "";
            // The capacity never exceeds 160, because the loop stops once 160 characters have been
            // kept.
            var builder = new StringBuilder(System.Math.Min(value.Length, 160));
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Newline, carriage return and tab are themselves control characters. Turning them
                // into spaces first keeps them as word breaks instead of letting the next check
                // drop them: "a\nb" becomes "a b".
                if (c == '\n' || c == '\r' || c == '\t') c = ' ';
                if (char.IsControl(c)) continue;
                builder.Append(c);
                // The limit counts characters kept, not characters read, and it applies before
                // trimming. Five leading spaces followed by 200 letters keep 160 characters, which
                // Trim cuts to 155.
                if (builder.Length >= 160) break;
            }
            return builder.ToString().Trim();
        }

        // Every string the status can show, in one list.
        public static System.Collections.Generic.IEnumerable<ActivityText> AllDefaults()
        {
            // Enum.GetValues covers every ActivityReason, including Unknown, each with cause None
            // and mayContinue true. The sequence is not deduplicated, and it includes empty-key
            // texts from Need and from the default branches.
            foreach (ActivityReason reason in System.Enum.GetValues(typeof(ActivityReason)))
            {
                yield return Headline(reason, ActivityCause.None);
                yield return Next(reason, ActivityCause.None, true);
                yield return Need(reason, ActivityCause.None);
            }
            // Cause variants that the None pass cannot reach. VisibleThreat repeats the threat
            // headline already yielded for None.
            foreach (ActivityCause cause in new[] { ActivityCause.VisibleThreat, ActivityCause.Freezing, ActivityCause.Hazard,
                                                    ActivityCause.WaterWithoutFooting, ActivityCause.RecentDamage })
                yield return Headline(ActivityReason.PausedForDanger, cause);
            // TerrainInLine adds the go-round headline; SolidInLine repeats the reposition
            // headline from the None pass.
            foreach (ActivityCause cause in new[] { ActivityCause.TerrainInLine, ActivityCause.SolidInLine })
                yield return Headline(ActivityReason.StrikeObstructed, cause);
            foreach (ActivityCause cause in new[] { ActivityCause.RestSeatedAtFire, ActivityCause.RestSheltered })
                yield return Headline(ActivityReason.Resting, cause);
            yield return Headline(ActivityReason.WaitingForCommand, ActivityCause.WaitSeated);
            // The freezing request is the only keyed Need text for PausedForDanger, so the None
            // pass above missed it.
            yield return Need(ActivityReason.PausedForDanger, ActivityCause.Freezing);
            // NoKnownShelter repeats the default headline, and it and ShelterPathBlocked both
            // repeat the fire request; only NoHealingFood adds new texts.
            foreach (ActivityCause cause in new[] { ActivityCause.NoKnownShelter, ActivityCause.ShelterPathBlocked, ActivityCause.NoHealingFood })
            {
                yield return Headline(ActivityReason.NoShelterAvailable, cause);
                yield return Need(ActivityReason.NoShelterAvailable, cause);
            }
            // The mayContinue false branch, which the first loop never takes because it always
            // passes true.
            yield return Next(ActivityReason.NoShelterAvailable, ActivityCause.None, false);
            // Every ActivityTask value, so None contributes an empty-key entry.
            foreach (ActivityTask task in System.Enum.GetValues(typeof(ActivityTask)))
                yield return Task(task);
            // Only the two notes that carry text are listed.
            yield return Weather(ActivityWeatherNote.Cold);
            yield return Weather(ActivityWeatherNote.Wet);
        }
    }
}
