/*
 * Holds the player-facing texts of autonomous trips in three static tables of Russian and English
 * defaults, and builds their lookup keys either from fixed strings or from lower-cased enum names.
 * Entries walks all three tables so a language file can be filled. Default, WhyDefault and
 * SayDefault give the built-in text for a key or reason. Status is the main consumer: it picks a
 * status template by phase, fills in the translated reason, the distance and the time, and passes
 * every text through the caller's translate callback together with both defaults. Every lookup is
 * a linear scan over a small array that is never written after initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Player-facing texts of autonomous trips: the status lines, the reasons behind them and the chat notices the
    /// companion speaks when it refuses to walk far on its own. Every text carries its Russian and English default.
    /// </summary>
    public static class ActiveWorldTexts
    {
        /// <summary>The single word that joins a refusal with the suggestion to walk together.</summary>
        public const string Together = "aw.together";

        /// <summary>
        /// Status line keys, one per phase that Status can print. Each one needs an entry in Fixed,
        /// or Status throws when it reaches that phase.
        /// </summary>
        public const string StatusStartingKey = "aw.status.starting";
        public const string StatusActiveKey = "aw.status.active";
        public const string StatusDegradedKey = "aw.status.degraded";
        public const string StatusReturningKey = "aw.status.returning";
        public const string StatusCooldownKey = "aw.status.cooldown";
        public const string StatusOffKey = "aw.status.off";
        public const string StatusIdleKey = "aw.status.idle";
        /// <summary>
        /// Keys of the long walk progress notices. Their templates in Fixed take numbers or a
        /// reason text as {0} and {1}.
        /// </summary>
        public const string TripArrivedKey = "aw.trip.arrived";
        public const string TripBlockedKey = "aw.trip.blocked";
        public const string TripPausedKey = "aw.trip.paused";
        public const string TripWalkKey = "aw.trip.walk";
        public const string TripWarmKey = "aw.trip.warm";
        /// <summary>
        /// Keys of the replies to granting or withdrawing the autonomy right. The GrantOnKey
        /// template expects the allowed distance in metres as {0}.
        /// </summary>
        public const string GrantOnKey = "aw.grant.on";
        public const string GrantOffKey = "aw.grant.off";
        public const string GrantRefusedKey = "aw.grant.refused";

        /// <summary>
        /// Builds the key of a reason's explanation from the lower-cased enum name, so
        /// ActiveWorldReason.KillSwitch becomes "aw.why.killswitch". Renaming an enum member
        /// changes its key and leaves any translation stored under the old key unused.
        /// </summary>
        public static string WhyKey(ActiveWorldReason reason) => "aw.why." + reason.ToString().ToLowerInvariant();
        /// <summary>The key of the notice the companion speaks in chat when autonomy cannot run for this reason.</summary>
        public static string SayKey(ActiveWorldReason reason) => "aw.say." + reason.ToString().ToLowerInvariant();

        /// <summary>Every text this module owns.</summary>
        public static IEnumerable<Entry> Entries()
        {
            // Fixed entries come first, then one entry per explanation and one per spoken notice,
            // with keys built by WhyKey and SayKey. The sequence is lazy, so the Why and Say
            // entries are created anew on every enumeration.
            foreach (Entry entry in Fixed)
            {
                yield return entry;
            }
            foreach ((ActiveWorldReason reason, string ru, string en) in Why)
            {
                yield return new Entry(WhyKey(reason), ru, en);
            }
            foreach ((ActiveWorldReason reason, string ru, string en) in Say)
            {
                yield return new Entry(SayKey(reason), ru, en);
            }
        }

        /// <summary>One player-facing string with its Russian source and its English translation.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Key is what the translate callback receives; Ru and En are the built-in defaults
            /// handed along with it.
            /// </summary>
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Built like WhyKey from the lower-cased member name, so a pause member named Night would
        /// give "aw.pause.night", one of the literal keys in Fixed. These texts therefore resolve
        /// through Default, not through a table of their own.
        /// </summary>
        public static string PauseKey(TravelPause pause) => "aw.pause." + pause.ToString().ToLowerInvariant();
        public static string BlockKey(TravelBlock block) => "aw.block." + block.ToString().ToLowerInvariant();

        /// <summary>The mod default for a text of this module, so the status printed on a machine without the language file is
        /// already readable instead of a raw key.</summary>
        public static string Default(string key, bool russian)
        {
            // Searches only Fixed, so explanation and notice keys get an empty string here;
            // WhyDefault and SayDefault cover those. An unknown key also yields an empty string
            // rather than an exception.
            foreach (Entry entry in Fixed)
            {
                if (entry.Key == key)
                {
                    return russian ? entry.Ru : entry.En;
                }
            }
            return "";
        }

        /// <summary>Whether this reason is worth speaking in chat at all; everything else stays silent.</summary>
        public static bool HasSay(ActiveWorldReason reason)
        {
            // A reason is spoken only if it has a row in Say. Adding a row there is enough to make
            // it both speakable and part of Entries.
            foreach ((ActiveWorldReason entry, _, _) in Say)
            {
                if (entry == reason)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The exact set of reasons whose notice is spoken.</summary>
        public static bool IsNoticeReason(ActiveWorldReason reason) => HasSay(reason);

        /// <summary>The mod default of the chat notice for a reason, for the same reason as <see cref="Default"/>.</summary>
        public static string SayDefault(ActiveWorldReason reason, bool russian)
        {
            // Returns an empty string when the reason has no row in Say, which is exactly when
            // HasSay is false.
            foreach ((ActiveWorldReason entry, string ru, string en) in Say)
            {
                if (entry == reason)
                {
                    return russian ? ru : en;
                }
            }
            return "";
        }

        /// <summary>The mod default of the explanation of a reason, for the same reason as <see cref="Default"/>.</summary>
        public static string WhyDefault(ActiveWorldReason reason, bool russian)
        {
            // Returns an empty string when the reason has no row in Why. Status passes this result
            // straight to translate as the default.
            foreach ((ActiveWorldReason entry, string ru, string en) in Why)
            {
                if (entry == reason)
                {
                    return russian ? ru : en;
                }
            }
            return "";
        }

        /// <summary>The status line of autonomy for a phase, translated through <paramref name="translate"/>
        /// (key, Russian default, English default).</summary>
        public static string Status(ActiveWorldPhase phase, ActiveWorldReason reason, int zones, float distance, double secondsLeft,
                                    Func<string, string, string, string> translate)
        {
            // The callback receives the key plus both defaults, so it can pick a language or fall
            // back without asking this class again.
            if (translate == null)
            {
                throw new ArgumentNullException(nameof(translate));
            }
            // The translated explanation is computed for every phase, even though Idle, Starting
            // and Active never show it.
            string why = translate(WhyKey(reason), WhyDefault(reason, true), WhyDefault(reason, false));
            // Remaining time is shown in whole minutes, rounded up and floored at zero. For
            // example, 61 seconds gives 61/60 ≈ 1.02, which rounds up to 2; a negative value gives
            // 0.
            double minutes = Math.Ceiling(Math.Max(0d, secondsLeft) / 60d);
            switch (phase)
            {
                // Idle and Starting pass no arguments, so their templates and any translations of
                // them must have no placeholders.
                case ActiveWorldPhase.Idle:
                    return Text(StatusIdleKey);
                case ActiveWorldPhase.Starting:
                    return Text(StatusStartingKey);
                case ActiveWorldPhase.Active:
                    // Active shows the zone count as {0}, the distance in whole metres as {1} and
                    // the minutes above as {2}. A NaN or infinite distance is shown as 0, and D
                    // rounds to the nearest metre, so 12.6 prints as 13.
                    return Text(StatusActiveKey, zones, D(Finite(distance) ? distance : 0f), D(minutes));
                case ActiveWorldPhase.Degraded:
                    // Degraded shows only the reason. Returning puts the distance first as {0} and
                    // the reason second as {1}.
                    return Text(StatusDegradedKey, why);
                case ActiveWorldPhase.Returning:
                    return Text(StatusReturningKey, D(Finite(distance) ? distance : 0f), why);
                case ActiveWorldPhase.Cooldown:
                    // Cooldown shows seconds rather than minutes. For example, 4.2 seconds left
                    // rounds up to 5, and a negative value shows as 0.
                    return Text(StatusCooldownKey, why, D(Math.Ceiling(Math.Max(0d, secondsLeft))));
                default:
                    // Any other phase value, including one not handled above, falls back to the
                    // unavailable line with the reason.
                    return Text(StatusOffKey, why);
            }

            // Whole-number formatting in the invariant culture, so no decimals or group separators
            // appear, whatever the player's locale.
            string D(double value) => value.ToString("0", CultureInfo.InvariantCulture);

            string Text(string key, params object[] args)
            {
                // Find reads Fixed rather than the translation, so the defaults handed to
                // translate always come from this file.
                Entry entry = Find(key);
                // Translation happens before formatting, so a translated template must use the
                // same placeholders as the default.
                string text = translate(entry.Key, entry.Ru, entry.En);
                try
                {
                    // A translation that uses more placeholders than there are arguments, such as
                    // {3} in the Active line, or that has a malformed brace, throws
                    // FormatException here.
                    return string.Format(CultureInfo.InvariantCulture, text, args);
                }
                catch (FormatException)
                {
                    // The fallback is the stored English default, returned as it is without the
                    // arguments filled in.
                    return entry.En;
                }
            }

            Entry Find(string key)
            {
                // Status only asks for its own status keys, and all of them are in Fixed. Removing
                // one of those entries makes its phase throw here.
                foreach (Entry entry in Fixed)
                {
                    if (entry.Key == key)
                    {
                        return entry;
                    }
                }
                // The message names the missing key, so the phase that failed can be traced.
                throw new InvalidOperationException("missing text " + key);
            }
        }

        /// <summary>
        /// Guards distances before they are printed. NaN and both positive and negative infinity
        /// count as not finite.
        /// </summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // The explanation of every reason, shown inside the status lines.
        private static readonly (ActiveWorldReason Reason, string Ru, string En)[] Why =
        {
            (ActiveWorldReason.None, "причина не указана", "no reason given"),
            (ActiveWorldReason.Ok, "всё в порядке", "all is well"),
            (ActiveWorldReason.ConfigDisabled, "автономные выходы выключены в настройках мода", "autonomous trips are switched off in the mod settings"),
            (ActiveWorldReason.KillSwitch, "выход остановлен командой lc_activeworld off", "trips were stopped by lc_activeworld off"),
            (ActiveWorldReason.Faulted, "случилась ошибка, выходы остановлены до сброса", "an error happened, trips are stopped until reset"),
            (ActiveWorldReason.Unsupported, "эта версия игры не проверена для автономных выходов", "this game version is not verified for autonomous trips"),
            (ActiveWorldReason.NotHost, "это не одиночная игра и не твой мир-хозяин", "this is not a singleplayer world or a world you host"),
            (ActiveWorldReason.NetworkGame, "подключены другие игроки", "other players are connected"),
            (ActiveWorldReason.NoPermission, "автономные выходы не разрешены (право снято или не выдано)", "autonomous trips are not allowed (the right is withdrawn or not granted)"),
            (ActiveWorldReason.PlayerAbsent, "тебя нет в мире", "you are not in the world"),
            (ActiveWorldReason.PlayerDead, "ты погиб", "you died"),
            (ActiveWorldReason.PlayerTeleported, "ты телепортировался", "you teleported"),
            (ActiveWorldReason.NotCommander, "ты не мой командир", "you are not my commander"),
            (ActiveWorldReason.NoTask, "сейчас нет поручения", "there is no task right now"),
            (ActiveWorldReason.TaskNotAllowed, "это поручение не требует дальнего выхода", "this task does not need a far trip"),
            (ActiveWorldReason.DebugTripsDisabled, "отладочные выходы выключены в настройках", "debug trips are switched off in the settings"),
            (ActiveWorldReason.TaskNotOwned, "поручение дал не мой командир", "the task was not given by my commander"),
            (ActiveWorldReason.TaskNotFar, "цель рядом, особая загрузка не нужна", "the target is near, no extra loading is needed"),
            (ActiveWorldReason.TaskEnded, "поручение закончено", "the task is finished"),
            (ActiveWorldReason.TaskTimeLimit, "вышло время одного выхода", "the time limit of one trip is over"),
            (ActiveWorldReason.NpcDead, "я погиб", "I died"),
            (ActiveWorldReason.NpcNotExecutor, "мной сейчас управляет не этот экземпляр игры", "this game instance is not controlling me right now"),
            (ActiveWorldReason.NpcOrphaned, "связь с моим телом потеряна", "I lost contact with my body"),
            (ActiveWorldReason.TooFar, "я ушёл слишком далеко от тебя", "I went too far from you"),
            (ActiveWorldReason.CombatOverload, "слишком опасно: много врагов или мало здоровья", "too dangerous: many enemies or low health"),
            (ActiveWorldReason.Recalled, "ты позвал меня обратно", "you called me back"),
            (ActiveWorldReason.LowFps, "игра слишком медленная", "the game is too slow"),
            (ActiveWorldReason.CriticalFps, "игра почти встала", "the game is nearly stalled"),
            (ActiveWorldReason.PatchTooSlow, "загрузка местности вокруг меня слишком дорога", "loading the area around me is too costly"),
            (ActiveWorldReason.ObjectBudget, "вокруг меня слишком много объектов", "there are too many objects around me"),
            (ActiveWorldReason.PerfLevel, "бюджет времени NPC превышен", "the NPC time budget is exceeded"),
            (ActiveWorldReason.Starting, "готовлюсь", "getting ready"),
            (ActiveWorldReason.Cooldown, "пауза после прошлого выхода", "a pause after the last trip"),
            (ActiveWorldReason.ReleaseLoop, "выходы несколько раз подряд обрывались", "trips were cut short several times in a row"),
            (ActiveWorldReason.ReturnTimeout, "дорога назад заняла слишком много времени", "the way back took too long"),
            (ActiveWorldReason.ReturnArrived, "я вернулся к тебе", "I am back with you"),
            (ActiveWorldReason.NoSlot, "другой напарник уже держит автономный выход", "another companion already holds an autonomous trip")
        };

        // Every spoken notice of autonomy, with its mod default in both languages.
        private static readonly (ActiveWorldReason Reason, string Ru, string En)[] Say =
        {
            (ActiveWorldReason.ConfigDisabled,
                "Дальний выход без тебя выключен в настройках мода, поэтому один я не уйду за пределы загруженной местности. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Far trips without you are switched off in the mod settings ([ActiveWorld] Enabled=false), so I will not leave the loaded area alone. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.NoPermission,
                "Один далеко я не пойду: автономные выходы мне запрещены (право снято или не выдано). Включи в Правах «Уходить далеко самому по поручению» (или скажи «можешь уходить далеко сам»), либо пойдём вместе: буду идти за тобой и собирать по пути.",
                "I will not go far alone: autonomous trips are not allowed for me (the right is withdrawn or not granted). Turn on \"Go far on its own for a task\" in the Rights tab (or say \"you may go far on your own\"), or let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.KillSwitch,
                "Автономные выходы остановлены командой lc_activeworld off. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Autonomous trips were stopped by lc_activeworld off. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.Faulted,
                "Автономные выходы остановлены из-за ошибки (подробности в журнале мода), пока их не сбросят. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Autonomous trips are stopped because of an error (details are in the mod log) until they are reset. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.Unsupported,
                "Эта версия игры не проверена для автономных выходов, поэтому за пределы загруженной местности один не пойду. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "This game version is not verified for autonomous trips, so I will not leave the loaded area alone. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.NotHost,
                "Автономные выходы работают только в одиночной игре или в мире, который ты сам ведёшь. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Autonomous trips work only in a singleplayer world or one you host. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.NetworkGame,
                "В сетевой игре с другими игроками автономные выходы выключены. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Autonomous trips are off while other players are connected. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.LowFps,
                "Игра сейчас слишком медленная для автономного выхода, поэтому далеко не ухожу. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "The game is too slow right now for an autonomous trip, so I stay close. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.PerfLevel,
                "Бюджет времени NPC сейчас превышен, поэтому далеко не ухожу. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "The NPC time budget is exceeded right now, so I stay close. Let us go together: I will follow you and gather on the way."),
            (ActiveWorldReason.DebugTripsDisabled,
                "Отладочные выходы выключены в настройках мода ([ActiveWorld] AllowDebugTrips=false).",
                "Debug trips are switched off in the mod settings ([ActiveWorld] AllowDebugTrips=false)."),
            (ActiveWorldReason.TaskNotOwned,
                "Это поручение дал не мой командир, поэтому далеко по нему один не пойду. Пусть поручение даст мой командир, или пойдём вместе.",
                "This task was not given by my commander, so I will not go far alone for it. Let my commander give it, or let us go together."),
            (ActiveWorldReason.TaskNotAllowed,
                "Это поручение не требует дальнего выхода, я остаюсь рядом с тобой.",
                "This task does not need a far trip, I stay near you."),
            (ActiveWorldReason.Cooldown,
                "Прошлый автономный выход только что закончился: подожди немного или пойдём вместе.",
                "The last autonomous trip has just ended: wait a little or let us go together."),
            (ActiveWorldReason.NoSlot,
                "Другой напарник сейчас уже ушёл автономно, а одновременно разрешено ограниченное число выходов. Подожди его возвращения или пойдём вместе.",
                "Another companion is already out on an autonomous trip and only a limited number of trips are allowed at a time. Wait for it to return or let us go together."),
            (ActiveWorldReason.ReleaseLoop,
                "Автономные выходы несколько раз подряд обрывались, поэтому на время приостановлены. Пойдём вместе: буду идти за тобой и собирать по пути.",
                "Autonomous trips were cut short several times in a row, so they are paused for a while. Let us go together: I will follow you and gather on the way.")
        };

        /// <summary>
        /// Texts addressed by literal keys: the status and trip templates with their numbered
        /// placeholders, the pause and block reasons reached through PauseKey and BlockKey, the
        /// grant replies and the Together sentence. Default and Status search only this table, so
        /// any key used with them must be here. Placeholder counts must match what Status passes,
        /// such as three for StatusActiveKey.
        /// </summary>
        private static readonly Entry[] Fixed =
        {
            new Entry(StatusIdleKey, "Автономные выходы готовы, но сейчас не нужны", "Autonomous trips are ready but not needed right now"),
            new Entry(StatusOffKey, "Автономные выходы недоступны: {0}", "Autonomous trips are unavailable: {0}"),
            new Entry(StatusStartingKey, "Готовлю загрузку местности вокруг себя для автономного выхода", "Preparing to load the area around me for an autonomous trip"),
            new Entry(StatusActiveKey, "Автономный выход: местность вокруг меня загружена (зон: {0}), до тебя {1} м, осталось не больше {2} мин", "Autonomous trip: the area around me is loaded (zones: {0}), {1} m from you, at most {2} min left"),
            new Entry(StatusDegradedKey, "Автономный выход приостановлен, стою на месте: {0}", "Autonomous trip paused, I hold my position: {0}"),
            new Entry(StatusReturningKey, "Возвращаюсь к тебе, до тебя {0} м: {1}", "Coming back to you, {0} m away: {1}"),
            new Entry(StatusCooldownKey, "Автономный выход закончен ({0}); новый возможен через {1} с", "The autonomous trip is over ({0}); a new one is possible in {1} s"),
            new Entry(Together, "Пойдём вместе: буду идти за тобой и собирать по пути.", "Let us go together: I will follow you and gather on the way."),
            new Entry(TripWalkKey, "Иду к цели отрезками, осталось {0} м, отрезок {1} из пути", "Walking to the target in segments, {0} m left, segment {1}"),
            new Entry(TripWarmKey, "Жду, пока загрузится путь на следующем отрезке ({0} с)", "Waiting for the path of the next segment to load ({0} s)"),
            new Entry(TripPausedKey, "Дальний путь приостановлен: {0}", "The long walk is paused: {0}"),
            new Entry(TripBlockedKey, "Дальний путь не удался: {0}. Остаюсь на месте и жду твоего решения.", "The long walk failed: {0}. I stay here and wait for your decision."),
            new Entry(TripArrivedKey, "Дошёл до цели дальнего пути", "I reached the target of the long walk"),
            new Entry("aw.pause.night", "ночь, жду рассвета", "night, waiting for dawn"),
            new Entry("aw.pause.storm", "буря или сильный дождь", "a storm or heavy rain"),
            new Entry("aw.pause.combat", "рядом бой или угроза", "a fight or a threat is near"),
            new Entry("aw.pause.keepaliveoff", "автономный выход сейчас не активен", "the autonomous trip is not active right now"),
            new Entry("aw.pause.overloaded", "рюкзак перегружен", "my pack is overloaded"),
            new Entry("aw.pause.lowfps", "игра слишком медленная", "the game is too slow"),
            new Entry("aw.pause.notloaded", "следующий участок ещё не загрузился", "the next stretch is not loaded yet"),
            new Entry("aw.pause.freezing", "мёрзну: сначала согреюсь у огня или в укрытии", "I am freezing: I warm up at a fire or in a shelter first"),
            new Entry("aw.pause.threatahead", "на пути опасный зверь, которого я обхожу; жду, пока он уйдёт", "a dangerous creature I walk round is in the way; waiting for it to move"),
            new Entry("aw.block.nosegment", "не нашёл безопасного отрезка (вода, обрыв или незагруженная земля)", "no safe segment found (water, a cliff or unloaded ground)"),
            new Entry("aw.block.toomanyreplans", "слишком много неудачных попыток обойти препятствие", "too many failed attempts to get around an obstacle"),
            new Entry("aw.block.timeout", "отрезок пути не пройден за отведённое время", "the segment was not finished in the allotted time"),
            new Entry("aw.block.unloaded", "цель лежит в незагруженной местности", "the target lies in unloaded terrain"),
            new Entry("aw.block.toofar", "цель слишком далеко от тебя для автономного выхода", "the target is too far from you for an autonomous trip"),
            new Entry("aw.block.disabled", "автономные выходы сейчас недоступны", "autonomous trips are not available right now"),
            new Entry("aw.block.invalidinput", "координаты пути некорректны", "the route coordinates are invalid"),
            new Entry("aw.block.biomeunready", "путь ведёт в биом, к которому я не готов (мороз без защиты, туман без светильника или жар без огненного вина)", "the way leads into a biome I am not equipped for (frost without protection, mist without a wisplight or heat without fire barley wine)"),
            new Entry("aw.block.threatahead", "на пути опасный зверь, которого я обхожу", "a dangerous creature I walk round is in the way"),
            new Entry(GrantOnKey, "Хорошо: автономные выходы разрешены. Уйду далеко один только по твоему поручению, в пределах {0} м от тебя, и вернусь.", "Done: autonomous trips are allowed. I will go far alone only for your task, within {0} m of you, and come back."),
            new Entry(GrantOffKey, "Понял: автономные выходы запрещены. Далеко один не пойду.", "Understood: autonomous trips are forbidden. I will not go far alone."),
            new Entry(GrantRefusedKey, "Не удалось изменить право на автономные выходы: нужен твой командирский доступ рядом со мной.", "Could not change the autonomous trips right: I need your commander access next to me.")
        };
    }
}
