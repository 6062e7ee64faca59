using System;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The numbers of the bounded daily routine and the small checks built on them: the time-of-day
    /// windows, the margins for starting and continuing a goal, the distance limits, the walk/rest/work
    /// budgets and the limits of the work cycle.
    /// </summary>
    public static class DailyRoutineRules
    {
        // The night window of the day cycle: it opens at about 17:17 (daynight 0.72) and closes at 06:43
        // (0.28). Resting is allowed at night only; morning and evening are transition hours, when no
        // new goal may start.
        public const float NightStart = 0.72f;
        /// <summary>
        /// NightStart is larger than NightEnd, so the night wraps past midnight. Every night test
        /// is therefore an OR of two ranges, never an AND.
        /// </summary>
        public const float NightEnd = 0.28f;

        // The working window: a companion works part of the day, with the same kind of gap between
        // it and the rest window so neither starts during the morning or evening hour.
        public const float DayStart = 0.32f;
        public const float DayEnd = 0.65f;

        // A new goal must start at least StartMargin before its window closes; a rest that is already
        // running may continue from ContinueMargin before the night opens.
        public const float StartMargin = 0.03f;
        public const float ContinueMargin = 0.02f;

        // The home limits: the arrival distance, the furthest home that may still be used, and the
        // drift allowed while resting.
        public const float HomeArrivalMeters = 6f;
        public const float MaximumHomeTravelMeters = 60f;
        public const float RestDriftMeters = 40f;

        // Returning to the post after the night: arrival distance and the furthest post that may be
        // walked back to.
        public const float PostArrivalMeters = 3f;
        public const float MaximumPostTravelMeters = 120f;

        // Working at home: how near the commander must be to start and to continue a work cycle, and
        // the largest work radius.
        public const float CommanderStartMeters = 40f;
        /// <summary>
        /// The continue limit is wider than the start limit (70 against 40 m), so a cycle begun
        /// with the commander at 40 m is not ended by a small step beyond it.
        /// </summary>
        public const float CommanderContinueMeters = 70f;
        public const float WorkRadiusMeters = 32f;

        // The player-command grace: how long after the last player command the routine holds back.
        public const double PlayerCommandGraceSeconds = 90d;

        // How long an interrupted routine goal is not retried, a released goal's cooldown, the pause
        // after a failed approach, the pause after a refused work round, and the longest tick gap for
        // which the held signals are still treated as observed.
        public const double InterruptCooldownSeconds = 45d;
        public const double ReleaseCooldownSeconds = 60d;
        public const double GaveUpSuppressSeconds = 600d;
        public const double ArmRefusedSuppressSeconds = 300d;
        public const double StaleGapSeconds = 5d;

        // The budgets: rest until morning but never longer than this, a work cycle up to this, and a
        // pause between cycles.
        public const double MaximumRestSeconds = 3600d;
        public const double WorkCycleSeconds = 240d;
        public const double WorkCooldownSeconds = 90d;

        // The return after a work cycle is short: walk back toward the post for at most this long.
        public const double PostReturnSeconds = 150d;

        // The listener's walk budget for routine targets: three seconds per meter, never more than
        // this.
        public const double MaximumWalkSeconds = 180d;

        // The limit of work cycles per game day.
        public const int WorkCyclesPerDay = 2;

        // The routine's own stock target is never larger than this.
        public const int MaximumStockCap = 60;

        /// <summary>
        /// A fraction that decisions may trust: a real number inside the day cycle. NaN and infinite
        /// values are rejected here so a broken provider never drives a decision.
        /// </summary>
        public static bool ValidFraction(float value)
        {
            // A fraction of exactly 0 or exactly 1 is valid, and both fall in the night window.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
        }

        /// <summary>
        /// Whether the rest window may continue: from ContinueMargin before the night opens until the
        /// night ends.
        /// </summary>
        public static bool InRestContinue(float f)
        {
            // Rest continues from 0.70 (0.72 - 0.02, about 16:48) through 1, or from 0 up to but
            // not including 0.28. A rest already running keeps the last 0.02 before night opens,
            // which a new rest may not use.
            return DailyRoutineRules.ValidFraction(f)
                   && (f >= DailyRoutineRules.NightStart - DailyRoutineRules.ContinueMargin ||
                        f < DailyRoutineRules.NightEnd);
        }

        /// <summary>
        /// Whether a new rest goal may begin: from the start of the night until StartMargin before it
        /// ends, so a new task never starts during the morning transition hour.
        /// </summary>
        public static bool InRestStart(float f)
        {
            // A rest may start from 0.72 through 1, or below 0.25 (0.28 - 0.03, 06:00). Between
            // 0.25 and 0.28 a running rest continues, but no new one begins.
            return DailyRoutineRules.ValidFraction(f)
                   && (f >= DailyRoutineRules.NightStart ||
                        f < DailyRoutineRules.NightEnd - DailyRoutineRules.StartMargin);
        }

        /// <summary>
        /// Whether work may continue: the whole day window.
        /// </summary>
        public static bool InWorkContinue(float f)
        {
            return DailyRoutineRules.ValidFraction(f)
                   && f >= DailyRoutineRules.DayStart &&
                   f <= DailyRoutineRules.DayEnd;
        }

        /// <summary>
        /// Whether a new work cycle may begin: from the start of the day window until StartMargin
        /// before it ends, so no cycle starts during the evening transition hour.
        /// </summary>
        public static bool InWorkStart(float f)
        {
            return DailyRoutineRules.ValidFraction(f)
                   && f >= DailyRoutineRules.DayStart &&
                   f <= 0.62f;
        }

        /// <summary>
        /// Classifies the fraction of day: Unknown while time is unconfirmed, Night inside the night
        /// window, Morning and Evening for the hour after night and before day, Day otherwise.
        /// </summary>
        public static RoutineDayPhase ClassifyDay(float fraction, bool timeSkipping)
        {
            // A valid fraction still counts as Unknown while time is skipping, so no phase-based
            // decision runs during a skip.
            if (timeSkipping || !DailyRoutineRules.ValidFraction(fraction))
            {
                return RoutineDayPhase.Unknown;
            }

            // Night is tested first because its window wraps midnight. The checks below assume the
            // fraction lies in [0.28, 0.72).
            if (fraction >= DailyRoutineRules.NightStart || fraction < DailyRoutineRules.NightEnd)
            {
                return RoutineDayPhase.Night;
            }

            // Morning is [0.28, 0.32), about 06:43 to 07:41. Evening is (0.65, 0.72), about 15:36
            // to 17:17. Day includes 0.65 itself, matching InWorkContinue.
            if (fraction < DailyRoutineRules.DayStart)
            {
                return RoutineDayPhase.Morning;
            }

            if (fraction <= DailyRoutineRules.DayEnd)
            {
                return RoutineDayPhase.Day;
            }

            return RoutineDayPhase.Evening;
        }

        /// <summary>
        /// The walk budget for a routine target at the given distance: the interrupt cool-down plus
        /// three seconds per meter, never more than MaximumWalkSeconds; an invalid distance gets the
        /// cool-down alone.
        /// </summary>
        public static double WalkBudgetSeconds(float distance)
        {
            // Without this check a negative distance would give less than the 45 s cool-down and
            // an infinite one would reach the cap. NaN is tested by name because it fails every
            // comparison.
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
            {
                return DailyRoutineRules.InterruptCooldownSeconds;
            }

            // At 10 m the budget is 45 + 30 = 75 s, and at 0 m it is the 45 s cool-down alone.
            // From 45 m on, the sum reaches 180 and the cap holds.
            return Math.Min(
                DailyRoutineRules.MaximumWalkSeconds,
                DailyRoutineRules.InterruptCooldownSeconds + 3d * distance);
        }

        /// <summary>
        /// The routine's own stock target for a resource's carry limit: three rounds, at most
        /// MaximumStockCap; a resource without a limit carries nothing on the routine's behalf.
        /// </summary>
        public static int StockCapFor(int limit)
        {
            // A zero or negative limit means the resource has no carry limit, so the routine
            // stocks nothing for it.
            if (limit < 1)
            {
                return 0;
            }

            // A limit of 10 gives 30, and the cap of 60 is reached from a limit of 20.
            return Math.Min(DailyRoutineRules.MaximumStockCap, limit * 3);
        }

        /// <summary>
        /// The routine's food behaviour in the current inputs: the existing auto-eat rules run only
        /// when the permission is granted and edible food is known; it never invents its own eating
        /// behaviour.
        /// </summary>
        public static RoutineEatState Eat(in DailyRoutineInput i)
        {
            // The order matters: NoPermission and NoFood are reported only for a hungry companion,
            // and a missing permission is reported before missing food.
            if (!i.Hungry)
            {
                return RoutineEatState.NotNeeded;
            }

            if ((i.Permissions & RoutinePermissions.EatWhenHungry) == 0)
            {
                return RoutineEatState.NoPermission;
            }

            return i.HasEdibleFood ? RoutineEatState.UsesExistingRules : RoutineEatState.NoFood;
        }

        /// <summary>
        /// Whether the commander is within a limit: a finite, non-negative distance not above it.
        /// </summary>
        public static bool CommanderWithin(float commanderDistance, float limit)
        {
            return !float.IsNaN(commanderDistance) && !float.IsInfinity(commanderDistance) &&
                   commanderDistance >= 0f && commanderDistance <= limit;
        }

        /// <summary>
        /// Whether the home may be used: one is set and its distance is finite and not above the limit.
        /// </summary>
        public static bool HomeUsable(bool hasHome, float distance, float limit)
        {
            return hasHome && !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0f &&
                   distance <= limit;
        }

        /// <summary>
        /// Parses the permission codes of the authoring command: rest, work, eat individually; leave
        /// (rest and work, not eating) and all; anything else is unparsed.
        /// </summary>
        public static bool TryParseCode(string code, out RoutinePermissions permission)
        {
            // On failure the out value stays None, so a caller that ignores the result grants
            // nothing.
            permission = RoutinePermissions.None;
            // A string switch matches exactly and case-sensitively, so null and any other spelling
            // go to default.
            switch (code)
            {
                case "rest":
                    permission = RoutinePermissions.RestAtHome;
                    return true;
                case "work":
                    permission = RoutinePermissions.WorkNearHome;
                    return true;
                case "eat":
                    permission = RoutinePermissions.EatWhenHungry;
                    return true;
                // "leave" covers rest and work only, matching "do not leave without orders", which
                // leaves eating as it was.
                case "leave":
                    permission = RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome;
                    return true;
                case "all":
                    permission = RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome |
                                 RoutinePermissions.EatWhenHungry;
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// The persistence codec for the explicit, separate permissions: schema 1, a mask of 1 rest and
    /// 2 work, and the author's id - a mismatch yields no permission, never rest or work.
    /// </summary>
    public static class RoutinePermissionCodec
    {
        public const int Schema = 1;

        // The two storable bits; anything above them is not stored and not trusted.
        public const RoutinePermissions Storable = RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome;

        /// <summary>
        /// Decodes the parsed parts against the commander: a known schema, a non-zero author equal to
        /// the commander and a bit set without unknown bits; everything else is none.
        /// </summary>
        public static RoutinePermissions Decode(int schema, int mask, long author, long commander)
        {
            // Every check must pass, otherwise nothing is granted. Mask 3 decodes to rest and
            // work, while mask 0 or 4 decodes to none. A zero author is refused even when the
            // commander id is also zero.
            if (schema != RoutinePermissionCodec.Schema || author == 0L || author != commander || mask <= 0 ||
                (mask & ~(int)RoutinePermissionCodec.Storable) != 0)
            {
                return RoutinePermissions.None;
            }

            // The cast is reached only for a positive mask with no bits outside Storable, so the
            // result is a non-empty mix of rest and work.
            return (RoutinePermissions)mask;
        }

        /// <summary>
        /// The mask of a permission set: rest 1 and work 2, unknown bits dropped.
        /// </summary>
        public static int Encode(RoutinePermissions permissions)
        {
            // Rest, work and eat together encode to 3. Eat alone encodes to 0, which Decode reads
            // back as none.
            return (int)permissions & (int)RoutinePermissionCodec.Storable;
        }

        /// <summary>
        /// The permission set with one bit granted or withdrawn (the others unchanged).
        /// </summary>
        public static RoutinePermissions With(
            RoutinePermissions current,
            RoutinePermissions which,
            bool grant)
        {
            // Both branches mask with the storable bits, so the result is always a subset of
            // Storable. Granting EatWhenHungry adds nothing and only drops an eat bit already
            // present in current.
            return grant
                ? (current | which) & (RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome)
                : (RoutinePermissions)((int)current & ~(int)which & (int)RoutinePermissionCodec.Storable);
        }
    }

    /// <summary>
    /// The fixed Russian/English texts of the daily routine: key, Russian, English.
    /// </summary>
    public static class DailyRoutineTexts
    {
        public readonly struct Entry
        {
            public string Key { get; }

            /// <summary>
            /// The native Russian text (the master language of the interface).
            /// </summary>
            public string Ru { get; }

            /// <summary>
            /// The factual English translation.
            /// </summary>
            public string En { get; }

            public Entry(string key, string ru, string en)
            {
                this.Key = key;
                this.Ru = ru;
                this.En = en;
            }
        }

#pragma warning disable SA1201 // keep the declarations first, the logic below them
        /// <summary>
        /// The {0}/{1} placeholders must match the arguments that Line, Summary and the Format
        /// callers pass. A translation with other placeholders falls back to the Russian text in F,
        /// which must then format with those same arguments.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("routine.line.go_rest",
                "Иду домой отдыхать по распорядку (вечер или ночь, ты это разрешил); на дорогу отведено не больше {0} с",
                "Walking home to rest by my routine (evening or night, you allowed it); at most {0} s are set aside for the walk"),
            new Entry("routine.line.rest",
                "Отдыхаю дома по распорядку до утра; по команде или при опасности сразу встану",
                "Resting at home by my routine until morning; I stand up at once on a command or danger"),
            new Entry("routine.line.rest_nospot",
                "Жду ночь дома по распорядку: рядом нет подтверждённого костра с укрытием, поэтому настоящего отдыха нет",
                "Waiting out the night at home by my routine: there is no confirmed fire with shelter nearby, so there is no real rest"),
            new Entry("routine.line.post",
                "Утро: возвращаюсь на свой пост",
                "Morning: going back to my post"),
            new Entry("routine.line.go_work",
                "Иду к дому начать сбор по распорядку (день, ты это разрешил); на дорогу отведено не больше {0} с",
                "Walking home to start gathering by my routine (daytime, you allowed it); at most {0} s are set aside for the walk"),
            new Entry("routine.line.arm",
                "Начинаю сбор рядом с домом по распорядку: прежний ресурс, количество и радиус не больше {0} м; один круг",
                "Starting a gathering round near home by my routine: the same resource and count, radius at most {0} m; one round"),
            new Entry("routine.line.work",
                "Работаю рядом с домом по распорядку: прежний фильтр и квота; круг {0} из {1} за сегодня",
                "Working near home by my routine: the same filter and quota; round {0} of {1} today"),
            new Entry("routine.line.end_work",
                "Круг сбора по распорядку закончен: {0}; снова слежу за тобой или стою на посту",
                "The routine gathering round is over: {0}; I follow you again or hold my post"),
            new Entry("routine.line.paused",
                "Распорядок сейчас не действует: {0}",
                "My routine is not active right now: {0}"),
            new Entry("routine.line.eat_ok",
                "Нужна еда: ем только по существующим правилам автоеды (последнюю порцию и защищённую еду не трогаю), сам распорядок еду не тратит",
                "I need food: I eat only under the existing auto-eat rules (I keep the last portion and protected food); the routine itself uses no food"),
            new Entry("routine.line.eat_noperm",
                "Нужна еда, но без твоего разрешения еду сам не трачу",
                "I need food, but I do not use any food on my own without your permission"),
            new Entry("routine.line.eat_nofood",
                "Нужна еда, но съедобной еды в рюкзаке нет",
                "I need food, but there is nothing edible in my pack"),

            // Why
            new Entry("routine.why.nopermission", "нет твоего разрешения", "you have not allowed it"),
            new Entry("routine.why.notready", "моё состояние ещё не готово", "my state is not ready yet"),
            new Entry("routine.why.missionactive", "выполняю явное поручение", "I am carrying out an explicit task"),
            new Entry("routine.why.freshcommand", "ты только что дал команду", "you just gave a command"),
            new Entry("routine.why.visiblethreat", "рядом видна угроза", "a threat is visible nearby"),
            new Entry("routine.why.recentdamage", "недавно получил урон", "I was hurt recently"),
            new Entry("routine.why.unsafeenvironment", "окружение небезопасно", "the surroundings are unsafe"),
            new Entry("routine.why.needsrecovery", "сначала нужно восстановиться", "I need to recover first"),
            new Entry("routine.why.inwater", "я в воде", "I am in the water"),
            new Entry("routine.why.overloaded", "рюкзак перегружен", "my pack is overloaded"),
            new Entry("routine.why.inventorylocked", "журнал имущества занят", "the inventory journal is busy"),
            new Entry("routine.why.conversation", "идёт разговор", "we are talking"),
            new Entry("routine.why.perceptionlimited", "обзор вокруг неполон", "my view of the surroundings is incomplete"),
            new Entry("routine.why.timeunknown", "время суток не подтверждено", "the time of day is not confirmed"),
            new Entry("routine.why.transitionhours", "сейчас утро или вечер, нового дела не начинаю",
                "it is morning or evening, so I start nothing new"),
            new Entry("routine.why.nohome", "дом не назначен", "no home is set"),
            new Entry("routine.why.hometoofar", "дом слишком далеко", "home is too far"),
            new Entry("routine.why.commanderaway", "ты слишком далеко от дома", "you are too far from home"),
            new Entry("routine.why.commanderrequired", "работаю только пока ты рядом", "I work only while you are near"),
            new Entry("routine.why.cooldown", "пауза после прошлого дела", "a pause after the last activity"),
            new Entry("routine.why.gaveup", "прошлая попытка дойти не удалась, жду", "the last attempt to get there failed, so I wait"),
            new Entry("routine.why.pathblocked", "путь не пройден", "the path is blocked"),
            new Entry("routine.why.restbudget", "лимит времени отдыха исчерпан", "the rest time limit is spent"),
            new Entry("routine.why.postbudget", "лимит времени возвращения на пост исчерпан", "the time limit for returning to my post is spent"),
            new Entry("routine.why.workbudget", "лимит времени круга исчерпан", "the time limit of the round is spent"),
            new Entry("routine.why.windowclosed", "время суток для этого дела закончилось", "the time of day for it is over"),
            new Entry("routine.why.permissionrevoked", "разрешение снято", "the permission was withdrawn"),
            new Entry("routine.why.superseded", "твоя команда важнее", "your command comes first"),
            new Entry("routine.why.completed", "круг закончен", "the round is over"),
            new Entry("routine.why.nosavedfilter", "нет сохранённого целевого сбора для повтора", "there is no saved targeted gathering to repeat"),
            new Entry("routine.why.followforageconfigured",
                "уже настроен попутный сбор при сопровождении",
                "gathering while following is already set up"),
            new Entry("routine.why.savedmissionpending", "есть сохранённое поручение для «продолжай»", "there is a saved task to resume"),
            new Entry("routine.why.dailylimit", "дневной лимит кругов исчерпан", "today's limit of rounds is spent"),
            new Entry("routine.why.stockenough", "нужного запаса в рюкзаке уже достаточно", "I already carry enough of it"),
            new Entry("routine.why.armrefused", "исполнитель сбора не принял круг", "the gatherer did not accept the round"),
            new Entry("routine.why.stale", "наблюдение прерывалось", "my observation was interrupted"),
            new Entry("routine.why.invalidinput", "данные некорректны", "the data is invalid"),

            // Q status lines
            new Entry("routine.word.yes", "разрешено", "allowed"),
            new Entry("routine.word.no", "не разрешено", "not allowed"),
            new Entry("routine.sum.rest",
                "Отдых дома вечером и ночью: {0}.",
                "Resting at home in the evening and at night: {0}."),
            new Entry("routine.sum.work",
                "Самостоятельная работа рядом с домом днём: {0}.",
                "Working on my own near home by day: {0}."),
            new Entry("routine.sum.eat",
                "Еда при голоде: {0}.",
                "Eating when hungry: {0}."),
            new Entry("routine.sum.home_yes",
                "Дом назначен.",
                "A home is set."),
            new Entry("routine.sum.home_no",
                "Дом пока не назначен (скажи «это наш дом» на месте): без него отдых и работа дома невозможны.",
                "No home is set yet (say \"this is our home\" on the spot): without it neither resting nor working at home is possible."),
            new Entry("routine.sum.filter_yes",
                "Для повтора есть сохранённый целевой сбор: тот же ресурс и количество, радиус не больше {0} м.",
                "There is a saved targeted gathering to repeat: the same resource and count, radius at most {0} m."),
            new Entry("routine.sum.filter_no",
                "Сохранённого целевого сбора для повтора нет.",
                "There is no saved targeted gathering to repeat."),
            new Entry("routine.sum.cycles",
                "Кругов работы сегодня: {0} из {1}.",
                "Work rounds today: {0} of {1}."),
            new Entry("routine.sum.silence",
                "Без твоего разрешения ничего из этого сам не делаю; «не уходи без команды» отключает отдых и работу, «не ешь без команды» — еду.",
                "I do none of this on my own without your permission; \"do not leave without orders\" switches off resting and working, \"do not eat without orders\" switches off eating."),
            new Entry("routine.sum.hint",
                "Разрешить можно фразами «можешь отдыхать дома ночью», «можешь работать поблизости», «ешь сам когда голоден».",
                "You can allow it with \"you may rest at home at night\", \"you may work nearby\", \"eat on your own when hungry\"."),
            new Entry("routine.sum.state",
                "Сейчас: {0}.",
                "Right now: {0}."),
            new Entry("routine.sum.idle",
                "Сейчас распорядок ничего не делает.",
                "Right now the routine is doing nothing."),

            // Grant confirmations
            new Entry("routine.say.rest_on",
                "Хорошо: вечером и ночью, пока нет команды и опасности, буду идти к дому и отдыхать там, а утром вернусь к тебе или на пост. Только по этому разрешению; «не уходи без команды» его снимет.",
                "All right: in the evening and at night, while there is no command and no danger, I will walk home and rest there, and in the morning I will come back to you or to my post. Only on this permission; \"do not leave without orders\" withdraws it."),
            new Entry("routine.say.rest_off",
                "Хорошо: из-за наступления ночи без команды с места не ухожу.",
                "All right: I will not leave my place at nightfall without a command."),
            new Entry("routine.say.work_on",
                "Хорошо: днём, пока ты рядом с домом, буду повторять сохранённый целевой сбор возле дома: тот же ресурс и количество, радиус не больше {0} м, не больше {1} кругов в день. Другого сбора сам не начну.",
                "All right: by day, while you are near home, I will repeat the saved targeted gathering near home: the same resource and count, radius at most {0} m, at most {1} rounds a day. I will not start any other gathering on my own."),
            new Entry("routine.say.work_off",
                "Хорошо: сам работать не начинаю; круг, который уже идёт по распорядку, закончу возвратом к роли.",
                "All right: I will not start work on my own; a round that is already running by my routine ends with my return to my role."),
            new Entry("routine.say.eat_on",
                "Хорошо: когда нужна еда, поем сам по существующим правилам автоеды: последнюю порцию и защищённую еду не трогаю.",
                "All right: when I need food I will eat under the existing auto-eat rules: I keep the last portion and protected food."),
            new Entry("routine.say.eat_off",
                "Хорошо: еду без твоей команды не трачу.",
                "All right: I use no food without your command."),
            new Entry("routine.say.leave_off",
                "Хорошо: без команды никуда не ухожу: ни отдыхать домой, ни работать.",
                "All right: I go nowhere without a command, neither home to rest nor out to work."),
            new Entry("routine.say.all_off",
                "Распорядок отключён: без твоей команды отдыхать, работать и есть сам не буду.",
                "The routine is switched off: I will not rest, work or eat on my own without your command."),
            new Entry("routine.say.nohome",
                " Дома пока нет: скажи «это наш дом» на месте, до этого ничего не изменится.",
                " There is no home yet: say \"this is our home\" on the spot; until then nothing changes."),
            new Entry("routine.say.nofilter",
                " Сохранённого целевого сбора пока нет: сначала дай обычное поручение, например «собери 10 кремня».",
                " There is no saved targeted gathering yet: first give an ordinary order such as \"gather 10 flint\"."),
            new Entry("routine.say.refused",
                "Изменение разрешения не подтверждено сохранением; ничего не изменено.",
                "The permission change was not confirmed by a save; nothing was changed."),
            new Entry("routine.say.unavailable",
                "Менять разрешения можно рядом со мной, когда я исправен и журнал свободен; ничего не изменено.",
                "Permissions can be changed near me while I am in order and the journal is free; nothing was changed."),

            // Arming refusals
            new Entry("routine.arm.unavailable",
                "исполнитель сбора сейчас недоступен",
                "the gatherer is not available right now"),
            new Entry("routine.arm.nofilter",
                "нет сохранённого целевого сбора",
                "there is no saved targeted gathering"),
            new Entry("routine.arm.unsaved",
                "сохранение круга не подтверждено",
                "the save of the round was not confirmed"),
        };
#pragma warning restore SA1201

        private static System.Collections.Generic.Dictionary<string, Entry> Build()
        {
            System.Collections.Generic.Dictionary<string, Entry> map =
                new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);

            foreach (Entry e in DailyRoutineTexts.All)
            {
                // The indexer is used rather than Add, so a repeated key does not throw. The later
                // entry in All replaces the earlier one.
                map[e.Key] = e;
            }

            return map;
        }

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay below All. If it
        /// were declared above, Build would iterate a null array and the type would fail to
        /// initialize.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Entry> ByKey = Build();

        /// <summary>
        /// The routine.why.* key of a reason (one key per reason).
        /// </summary>
        public static string ReasonKey(RoutineReason reason)
        {
            // The key is the lower-cased enum name, so renaming a RoutineReason member detaches it
            // from its text. A value with no name yields its number and matches no entry. The
            // invariant lower-casing keeps the key the same under any culture.
            return "routine.why." + reason.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Whether a key is one of the texts above.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            return DailyRoutineTexts.ByKey.TryGetValue(key, out entry);
        }

        private static string T(string key, Func<string, string, string, string> translate)
        {
            if (!DailyRoutineTexts.ByKey.TryGetValue(key, out Entry e))
            {
                // An unknown key is returned as itself rather than throwing, so a missing text
                // shows up as its key in the status.
                return key;
            }

            // An empty translation falls back to the native Russian text (the master language).
            string translated = translate(e.Key, e.Ru, e.En);
            return string.IsNullOrEmpty(translated) ? e.Ru : translated;
        }

        private static string F(string key, Func<string, string, string, string> translate, params object[] args)
        {
            string template = DailyRoutineTexts.T(key, translate);
            try
            {
                // Invariant culture keeps numbers in one form whatever the game's locale. Extra
                // arguments are ignored, and too few for the placeholders raise FormatException,
                // which the fallback below catches.
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                // A malformed translation never crashes the daily check: the Russian master is shown.
                return string.Format(CultureInfo.InvariantCulture, DailyRoutineTexts.ByKey[key].Ru, args);
            }
        }

        /// <summary>
        /// The formatted text for a routine format key with its arguments (the Q status lines and the
        /// grant/refusal sentences of the authoring command).
        /// </summary>
        public static string Format(
            string key,
            Func<string, string, string, string> translate,
            params object[] args)
        {
            return DailyRoutineTexts.F(key, translate, args);
        }

        /// <summary>
        /// The Why answer for a reason in one language; an unknown reason reads as invalid input.
        /// </summary>
        public static string Reason(RoutineReason reason, Func<string, string, string, string> translate)
        {
            string key = DailyRoutineTexts.ReasonKey(reason);
            // A reason without a text, such as an unnamed enum value, reads as invalidinput
            // instead of showing a raw key.
            return DailyRoutineTexts.ByKey.ContainsKey(key)
                ? DailyRoutineTexts.T(key, translate)
                : DailyRoutineTexts.T("routine.why.invalidinput", translate);
        }

        private static string Seconds(float value)
        {
            // The value is rounded up, so a budget of 12.2 s reads 13 and never shows less than
            // the time granted. Negative values read 0.
            int rounded = (int)Math.Ceiling((double)value);
            return Math.Max(0, rounded).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One line of the Q status for a routine decision, in one language: what the companion does
        /// now, or what it does not do and why, plus the food line.
        /// </summary>
        public static string Line(
            in DailyRoutineDecision d,
            bool restSpotFound,
            int cycleToday,
            Func<string, string, string, string> translate)
        {
            // This starts empty, and the default branch may leave it empty, so the result can be
            // the food line alone or an empty string.
            string action = "";
            switch (d.Action)
            {
                case RoutineAction.GoHome:
                    // GoHome serves both trips: only the ToHomeForWork phase picks the work
                    // wording, and every other phase gets the rest wording.
                    action = DailyRoutineTexts.F(
                        d.Phase == RoutinePhase.ToHomeForWork
                            ? "routine.line.go_work"
                            : "routine.line.go_rest",
                        translate,
                        DailyRoutineTexts.Seconds(d.HoldSeconds));
                    break;
                case RoutineAction.Rest:
                    action = DailyRoutineTexts.T(
                        restSpotFound ? "routine.line.rest" : "routine.line.rest_nospot",
                        translate);
                    break;
                case RoutineAction.ReturnToPost:
                    action = DailyRoutineTexts.T("routine.line.post", translate);
                    break;
                case RoutineAction.ArmWork:
                    action = DailyRoutineTexts.F(
                        "routine.line.arm",
                        translate,
                        DailyRoutineRules.WorkRadiusMeters.ToString("0", CultureInfo.InvariantCulture));
                    break;
                case RoutineAction.Work:
                    // The round number is raised to at least 1, so a running round reads "round 1
                    // of 2" even when cycleToday is still 0 or negative.
                    action = DailyRoutineTexts.F(
                        "routine.line.work",
                        translate,
                        Math.Max(1, cycleToday),
                        DailyRoutineRules.WorkCyclesPerDay);
                    break;
                case RoutineAction.EndWork:
                    action = DailyRoutineTexts.F(
                        "routine.line.end_work",
                        translate,
                        DailyRoutineTexts.Reason(d.Reason, translate));
                    break;
                default:
                    // Nothing now: say what keeps it, except when there is no reason, no permission,
                    // transition hours, unknown time, an active mission, an unready state or a talk.
                    if (d.Reason != RoutineReason.NoPermission &&
                        d.Reason != RoutineReason.None &&
                        d.Reason != RoutineReason.TransitionHours &&
                        d.Reason != RoutineReason.TimeUnknown &&
                        d.Reason != RoutineReason.MissionActive &&
                        d.Reason != RoutineReason.NotReady &&
                        d.Reason != RoutineReason.Conversation)
                    {
                        action = DailyRoutineTexts.F(
                            "routine.line.paused",
                            translate,
                            DailyRoutineTexts.Reason(d.Reason, translate));
                    }

                    break;
            }

            // Only UsesExistingRules, NoPermission and NoFood produce a food line; NotNeeded and
            // any other value add nothing.
            string food = d.Eat == RoutineEatState.UsesExistingRules
                ? DailyRoutineTexts.T("routine.line.eat_ok", translate)
                : d.Eat == RoutineEatState.NoPermission
                    ? DailyRoutineTexts.T("routine.line.eat_noperm", translate)
                    : d.Eat == RoutineEatState.NoFood
                        ? DailyRoutineTexts.T("routine.line.eat_nofood", translate)
                        : "";

            if (action.Length > 0)
            {
                // The "; " separator is added only when both parts exist, so no separator is left
                // dangling.
                return food.Length > 0 ? action + "; " + food : action;
            }

            return food;
        }

        /// <summary>
        /// The summary for the Q status: the permissions, the home, and the filter and cycle counts
        /// while work is allowed, the current state, and the permission reminder while nothing is
        /// granted, rendered for one language.
        /// </summary>
        public static string Summary(in RoutineSummaryFacts f, Func<string, string, string, string> translate)
        {
            StringBuilder s = new StringBuilder();
            string yes = DailyRoutineTexts.T("routine.word.yes", translate);
            string no = DailyRoutineTexts.T("routine.word.no", translate);

            s.Append(DailyRoutineTexts.F(
                "routine.sum.rest",
                translate,
                (f.Permissions & RoutinePermissions.RestAtHome) != 0 ? yes : no)).Append(' ');
            s.Append(DailyRoutineTexts.F(
                "routine.sum.work",
                translate,
                (f.Permissions & RoutinePermissions.WorkNearHome) != 0 ? yes : no)).Append(' ');
            s.Append(DailyRoutineTexts.F(
                "routine.sum.eat",
                translate,
                (f.Permissions & RoutinePermissions.EatWhenHungry) != 0 ? yes : no)).Append(' ');

            s.Append(DailyRoutineTexts.T(f.HasHome ? "routine.sum.home_yes" : "routine.sum.home_no", translate)).Append(' ');

            // The filter and cycle lines appear only while work is allowed.
            if ((f.Permissions & RoutinePermissions.WorkNearHome) != 0)
            {
                s.Append(f.HasSavedWorkFilter
                    ? DailyRoutineTexts.F(
                        "routine.sum.filter_yes",
                        translate,
                        DailyRoutineRules.WorkRadiusMeters.ToString("0", CultureInfo.InvariantCulture))
                    : DailyRoutineTexts.T("routine.sum.filter_no", translate)).Append(' ');
                // Here the count is clamped at 0, while Line clamps the current round at 1.
                s.Append(DailyRoutineTexts.F(
                    "routine.sum.cycles",
                    translate,
                    Math.Max(0, f.WorkCyclesToday),
                    DailyRoutineRules.WorkCyclesPerDay)).Append(' ');
            }

            // A decision that is not fresh is not described; the idle text is shown instead, just
            // as when Line returns nothing.
            string line = f.DecisionFresh ? DailyRoutineTexts.Line(f.Decision, f.RestSpotFound, f.WorkCyclesToday, translate) : "";
            s.Append(line.Length > 0
                ? DailyRoutineTexts.F("routine.sum.state", translate, line)
                : DailyRoutineTexts.T("routine.sum.idle", translate)).Append(' ');

            // The hint appears only when no bit at all is set, eat included.
            if ((int)f.Permissions == 0)
            {
                s.Append(DailyRoutineTexts.T("routine.sum.hint", translate)).Append(' ');
            }

            // This is appended last with no trailing space, so the summary ends on the reminder.
            s.Append(DailyRoutineTexts.T("routine.sum.silence", translate));

            return s.ToString();
        }
    }
}
