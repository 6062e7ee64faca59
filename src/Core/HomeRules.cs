/*
 * Static checks decide whether the current place may be saved as home and whether a walk-home
 * order may start, and give a time limit that grows with distance. HomeWalkTracker then follows a
 * walk tick by tick and returns one outcome from each Step. Time spent paused or in danger is kept
 * out of both the overall timeout and the stall count. Step returns Walking until Start is called
 * and again after Clear, so Start must come first. HomeText maps verdicts and outcomes to phrase
 * keys and formats the keyed phrases through a caller-supplied translate delegate.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Правила сохранения домашней точки и команды «иди домой».
    /// </summary>
    public static class HomeRules
    {
        /// <summary>Дальше этого расстояния сам домой не иду.</summary>
        public const float WalkMeters = 60f;
        /// <summary>Дошел: до домашней точки по горизонтали не больше этого.</summary>
        public const float ArriveMeters = 3.5f;
        /// <summary>Допуск по высоте к домашней точке (вход дома, второй этаж).</summary>
        public const float ArriveHeightMeters = 4f;
        /// <summary>Прогресс в метрах: без него отсчёт застоя не сбрасывается.</summary>
        public const float ProgressMeters = 1.5f;
        /// <summary>
        /// Seconds of active time allowed without a new best distance before the walk is judged
        /// stuck.
        /// </summary>
        public const float StallSeconds = 25f;
        /// <summary>
        /// Time limit is base plus per-metre seconds, capped at the maximum: 40 m gives 30 + 80 =
        /// 110 s, and 105 m or more gives 240 s.
        /// </summary>
        public const float TimeoutBaseSeconds = 30f;
        public const float TimeoutPerMeterSeconds = 2f;
        public const float TimeoutMaxSeconds = 240f;
        /// <summary>Опасность дольше этого — честный отказ, а не вечное «подожду».</summary>
        public const float DangerSeconds = 3f;

        /// <summary>
        /// Shared guard that treats NaN and both infinities as invalid measurements.
        /// </summary>
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Другой уровень: подземелье или поверхность. Граница общая с
        /// правилами следования через портал.
        /// </summary>
        public static bool InInterior(float y) => PortalFollowRules.InInterior(y);

        /// <summary>
        /// Checks run in order and the first failure wins; a place that is both underground and in
        /// water reports Interior, and a non-finite height reports InvalidPlace.
        /// </summary>
        public static HomeSetVerdict CheckSetHome(bool finitePlace, float y, bool swimmingOrInWater, bool onShip)
        {
            if (!finitePlace || !Finite(y)) return HomeSetVerdict.InvalidPlace;
            if (InInterior(y)) return HomeSetVerdict.Interior;
            if (swimmingOrInWater) return HomeSetVerdict.Water;
            if (onShip) return HomeSetVerdict.Ship;
            return HomeSetVerdict.Ok;
        }

        /// <summary>
        /// A missing home is reported before damaged data, and damaged data before readiness, so a
        /// corrupt saved point is named even when control is not ready. A negative or non-finite
        /// distance counts as invalid.
        /// </summary>
        public static HomeOrderVerdict CheckReturnHome(bool controlReady, bool hasHome, bool homeFinite,
            float distance, float npcY, float homeY)
        {
            if (!hasHome) return HomeOrderVerdict.NoHome;
            if (!homeFinite || !Finite(homeY) || !Finite(distance) || distance < 0f) return HomeOrderVerdict.InvalidHome;
            if (!controlReady) return HomeOrderVerdict.NotReady;
            // Дом под землей, а спутник на поверхности — и наоборот:
            // пешком туда не дойти.
            if (Finite(npcY) && InInterior(npcY) != InInterior(homeY)) return HomeOrderVerdict.InteriorMismatch;
            // The level comparison above is skipped when npcY is not finite; exactly 60 m is still
            // within walking range.
            if (distance > WalkMeters) return HomeOrderVerdict.TooFar;
            return HomeOrderVerdict.Ok;
        }

        /// <summary>Проверка прибытия по горизонтали и высоте.</summary>
        public static bool Arrived(float horizontalMeters, float verticalMeters)
            => Finite(horizontalMeters) && Finite(verticalMeters)
               && horizontalMeters <= ArriveMeters && Math.Abs(verticalMeters) <= ArriveHeightMeters;

        /// <summary>
        /// A non-finite or negative start distance gets the full maximum instead of a computed
        /// limit.
        /// </summary>
        public static float TimeoutSeconds(float startDistance)
        {
            if (!Finite(startDistance) || startDistance < 0f) return TimeoutMaxSeconds;
            return Math.Min(TimeoutMaxSeconds, TimeoutBaseSeconds + TimeoutPerMeterSeconds * startDistance);
        }
    }

    /// <summary>
    /// Следит за ходьбой домой: прогресс считается по лучшей горизонтальной
    /// дистанции, а время на паузе и под опасностью в таймауты не идёт.
    /// </summary>
    public sealed class HomeWalkTracker
    {
        /// <summary>
        /// Set by Start and cleared by Clear; while false, Step does nothing.
        /// </summary>
        private bool started;
        /// <summary>
        /// Marks that lastAt holds a usable previous tick time for measuring dt.
        /// </summary>
        private bool haveLast;
        private double startAt;
        private double lastAt;
        /// <summary>
        /// Running sum, since Start, of seconds spent paused or in danger; it is subtracted from
        /// both the timeout and the stall windows.
        /// </summary>
        private double pausedTotal;
        /// <summary>
        /// Time of the last step that improved the best distance by more than ProgressMeters.
        /// </summary>
        private double bestAt;
        // Пауза и опасность — не застой: отсчёт, начатый на паузе или под
        // опасностью, не должен истекать в первый же тик после их конца.
        private double pausedAtBest;
        /// <summary>
        /// NaN whenever the last Step saw no danger; otherwise the time danger began.
        /// </summary>
        private double dangerSince;
        /// <summary>
        /// Smallest horizontal distance seen that counted as progress.
        /// </summary>
        private float best;
        /// <summary>
        /// Limit fixed at Start from the starting distance.
        /// </summary>
        private float timeout;

        public bool Started => started;
        /// <summary>
        /// Result of the last Step; reset to Walking by Start and Clear.
        /// </summary>
        public HomeWalkOutcome Last { get; private set; }

        /// <summary>
        /// A non-finite start distance makes best MaxValue, so the first finite reading counts as
        /// progress, and it also gives the maximum timeout.
        /// </summary>
        public void Start(double now, float distance)
        {
            started = true;
            haveLast = true;
            Last = HomeWalkOutcome.Walking;
            startAt = lastAt = bestAt = now;
            pausedTotal = 0;
            pausedAtBest = 0;
            dangerSince = double.NaN;
            best = float.IsNaN(distance) || float.IsInfinity(distance) ? float.MaxValue : distance;
            timeout = HomeRules.TimeoutSeconds(distance);
        }

        /// <summary>
        /// Only the flags are reset; the timing fields keep their values until the next Start
        /// overwrites them.
        /// </summary>
        public void Clear()
        {
            started = false;
            haveLast = false;
            Last = HomeWalkOutcome.Walking;
            dangerSince = double.NaN;
        }

        /// <summary>
        /// Checks run in a fixed priority: arrival beats danger, danger beats a blocked path, and
        /// progress is recorded before the timeout and stall checks, so a step that makes progress
        /// cannot also be reported stuck.
        /// </summary>
        public HomeWalkOutcome Step(double now, float horizontal, float vertical,
            bool pathBlocked, bool paused, bool danger)
        {
            if (!started) return HomeWalkOutcome.Walking;

            // A clock that runs backwards gives zero instead of a negative interval.
            double dt = haveLast ? Math.Max(0, now - lastAt) : 0;
            lastAt = now;
            haveLast = true;
            // The whole interval since the previous tick is charged by this tick's flags.
            if (paused || danger) pausedTotal += dt;
            // Any tick without danger restarts the danger clock, so only continuous danger leads
            // to the Danger outcome.
            if (!danger) dangerSince = double.NaN;
            else if (double.IsNaN(dangerSince)) dangerSince = now;

            float h = horizontal;
            // Arrival uses the raw readings; a NaN reading can never count as arrived.
            if (HomeRules.Arrived(h, vertical)) return Last = HomeWalkOutcome.Arrived;
            // Danger first seen at t = 10 returns Danger on a step at t = 13 or later.
            if (danger && now - dangerSince >= HomeRules.DangerSeconds) return Last = HomeWalkOutcome.Danger;
            if (pathBlocked) return Last = HomeWalkOutcome.NoPath;
            // A non-finite reading is treated as infinitely far, so it never counts as progress.
            if (float.IsNaN(h) || float.IsInfinity(h)) h = float.MaxValue;
            // Progress needs more than 1.5 m of gain: from best 40, a reading of 38.4 counts and
            // 38.6 does not. pausedAtBest snapshots the paused total so the stall window excludes
            // only pauses after this point.
            if (h < best - HomeRules.ProgressMeters) { best = h; bestAt = now; pausedAtBest = pausedTotal; }
            // Started at 0 with a 110 s limit and 20 s paused, the walk times out once now exceeds
            // 130.
            if (now - startAt - pausedTotal > timeout) return Last = HomeWalkOutcome.TimedOut;
            // Active seconds since the last progress, with later pauses removed, must exceed 25 to
            // report Stuck.
            if (now - bestAt - (pausedTotal - pausedAtBest) > HomeRules.StallSeconds) return Last = HomeWalkOutcome.Stuck;
            return Last = HomeWalkOutcome.Walking;
        }
    }

    /// <summary>Фразы о сохранении дома и дороге домой.</summary>
    public static class HomeText
    {
        /// <summary>Пары ключ-ru-en каталога фраз.</summary>
        public static System.Collections.Generic.IEnumerable<(string Key, string Ru, string En)> Entries() => Table;

        /// <summary>
        /// Linear search with ordinal equality; an unknown key returns that key with empty texts,
        /// leaving the delegate to decide what to show.
        /// </summary>
        private static (string Key, string Ru, string En) Find(string key)
        {
            foreach (var e in Table) if (e.Key == key) return e;
            return (key, "", "");
        }

        public static string Say(string key, Func<string, string, string, string> translate, params object[] args)
        {
            var e = Find(key);
            var text = translate(e.Key, e.Ru, e.En);
            if (args == null || args.Length == 0 || text.IndexOf('{') < 0) return text;
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>
        /// Verdicts other than Interior, Water and Ship map to the invalid-place phrase.
        /// </summary>
        public static string KeyFor(HomeSetVerdict verdict) => verdict switch
        {
            HomeSetVerdict.Interior => "home.set.interior",
            HomeSetVerdict.Water => "home.set.water",
            HomeSetVerdict.Ship => "home.set.ship",
            _ => "home.set.invalid"
        };

        /// <summary>
        /// InvalidHome and any unnamed value fall to the damaged-home phrase.
        /// </summary>
        public static string KeyFor(HomeOrderVerdict verdict) => verdict switch
        {
            HomeOrderVerdict.NoHome => "home.return.nohome",
            HomeOrderVerdict.TooFar => "home.return.far",
            HomeOrderVerdict.InteriorMismatch => "home.return.interior",
            HomeOrderVerdict.NotReady => "home.return.notready",
            HomeOrderVerdict.Ok => "home.return.ok",
            _ => "home.return.invalid"
        };

        /// <summary>
        /// Walking and any unlisted value give the plain walking status phrase.
        /// </summary>
        public static string KeyFor(HomeWalkOutcome outcome) => outcome switch
        {
            HomeWalkOutcome.Arrived => "home.arrived",
            HomeWalkOutcome.NoPath => "home.noway",
            HomeWalkOutcome.Stuck => "home.stuck",
            HomeWalkOutcome.TimedOut => "home.timeout",
            HomeWalkOutcome.Danger => "home.danger",
            _ => "home.walk.status"
        };

        // ключ, русская фраза, английская фраза
        private static readonly (string Key, string Ru, string En)[] Table = new[]
        {
            ("home.set.invalid",    "Домашнюю точку не удалось сохранить: моё место не подтверждено.", "I could not save the home point: my position is not confirmed."),
            ("home.set.interior",   "Дом в подземелье не назначаю: туда не вернуться пешком. Скажи это снаружи.", "I do not make a dungeon my home: there is no way back on foot. Say it outside."),
            ("home.set.water",      "В воде дом не назначаю. Выйди со мной на берег и скажи ещё раз.", "I do not make a home in the water. Come ashore with me and say it again."),
            ("home.set.ship",       "На корабле дом не назначаю: он уплывёт. Скажи это на твёрдой земле.", "I do not make a home on a ship: it sails away. Say it on solid ground."),
            ("home.return.nohome",  "Дома нет. Встань со мной там, где хочешь базу, и скажи «это наш дом».", "There is no home yet. Stand with me where you want the base and say \"this is our home\"."),
            ("home.return.invalid", "Сохранённая домашняя точка повреждена: назначь дом заново («это наш дом»).", "The saved home point is damaged: set the home again (\"this is our home\")."),
            ("home.return.far",     "Дом в {0} м от меня: дальше {1} м я сама не иду, пока мир не загружен вокруг. Пойдём вместе («за мной»), и у дома повтори команду.", "Home is {0} m away: I do not walk beyond {1} m on my own while the world around is not loaded. Let us go together (\"follow me\") and repeat the order near home."),
            ("home.return.interior","Дом и я на разных уровнях (подземелье и поверхность): пешком до дома не дойти.", "Home and I are on different levels (dungeon and surface): there is no way home on foot."),
            ("home.return.notready","Сейчас не могу принять приказ: состояние или рюкзак ещё не готовы, либо ты далеко. Попробуй чуть позже.", "I cannot take the order right now: my state or pack is not ready, or you are too far. Try again in a moment."),
            ("home.return.ok",      "Иду к сохранённой домашней точке обычным путём; о прибытии скажу сама.", "Walking to the saved home point the ordinary way; I will tell you when I am there."),
            ("home.walk.status",    "Иду домой", "Walking home"),
            ("home.arrived",        "Я дома. Остаюсь здесь и стою на посту.", "I am home. I stay here at my post."),
            ("home.noway",          "До дома пути нет: остаюсь на месте и жду. Проверь проход или назначь дом заново.", "There is no way home: I stay put and wait. Check the passage or set the home again."),
            ("home.stuck",          "Застрял по дороге домой: остаюсь на месте. Помоги пройти или позови меня к себе.", "I got stuck on the way home: I stay put. Help me past it or call me to you."),
            ("home.timeout",        "Дойти до дома за разумное время не вышло: остаюсь на месте и жду приказа.", "I could not reach home in a reasonable time: I stay put and wait for an order."),
            ("home.danger",         "По дороге домой стало опасно — готовлюсь отбиваться; скажи «иди домой» снова, когда будет тихо", "It got dangerous on the way home: I am getting ready to fight back; say \"go home\" again when it is quiet."),
        };
    }
}
