/*
 * Maps the states of an overboard episode to localisation keys and to Russian and English player
 * lines. Five static tables of (enum value, key, ru, en) rows hold the lines, and each lookup
 * scans one table in order and returns either the key or the result of a caller-supplied translate
 * delegate given (key, ru, en). Lookups for the swim to a boat try the boat tables first. They
 * then fall back to the deck tables or to ShipPassengerText refusal lines, after BoardEndSlot
 * folds ends that have no boat wording into Timeout. A value with no row and no fallback yields an
 * empty string, and Entries lists every table row.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Player-facing lines for a passenger that fell overboard, and the keys
    /// that uniquely identify each entry.
    /// </summary>
    public static class ShipOverboardText
    {
        /// <summary>
        /// Deck statuses during a fall from the ship, at most one row per status. Lookups stop at
        /// the first matching row, so a second row for the same status would never be read.
        /// </summary>
        private static readonly (OverboardStatus Status, string Key, string Ru, string En)[] Statuses =
        {
            (OverboardStatus.Swim, "ship.over.status.swim",
                "Упал за борт: плыву к кораблю, чтобы забраться обратно",
                "Fell overboard: swimming back to the ship to climb aboard"),
            (OverboardStatus.Climb, "ship.over.status.climb",
                "Упираюсь в борт и прыгаю, чтобы вылезти на палубу",
                "Pushing against the hull and jumping to get onto the deck"),
            (OverboardStatus.Shore, "ship.over.status.shore",
                "К кораблю не пробиться: плыву к ближайшему берегу",
                "I cannot reach the ship: swimming to the nearest shore"),
            (OverboardStatus.Recovered, "ship.over.status.recovered",
                "Вернулся на палубу сам",
                "I climbed back onto the deck myself"),
            (OverboardStatus.Assist, "ship.over.status.assist",
                "Подтягиваюсь на борт из последних сил: это мой собственный приём, не стандартный прыжок игры",
                "Pulling myself aboard with a burst of effort: this is my own move, not the game's stock jump"),
        };

        /// <summary>
        /// Final outcomes of a fall from the ship. OverboardEnd values with no row here, such as
        /// CommanderGone and Danger, make EndKey and EndText return an empty string.
        /// </summary>
        private static readonly (OverboardEnd End, string Key, string Ru, string En)[] Ends =
        {
            (OverboardEnd.Recovered, "ship.over.end.recovered",
                "Упал за борт, но сам вернулся на палубу",
                "I fell overboard but climbed back onto the deck on my own"),
            (OverboardEnd.ShipTooFast, "ship.over.end.fast",
                "Упал за борт, а корабль идёт слишком быстро, чтобы догнать его вплавь: плыву к берегу и пойду за тобой по суше",
                "I fell overboard and the ship is too fast to catch by swimming: I swim to the shore and follow by land"),
            (OverboardEnd.ShipTooFar, "ship.over.end.far",
                "Упал за борт, корабль уже слишком далеко: плыву к берегу и жду тебя там",
                "I fell overboard and the ship is too far away: I swim to the shore and wait for you there"),
            (OverboardEnd.NoBoardingPoint, "ship.over.end.nopoint",
                "Упал за борт и не вижу, где можно влезть на корабль: борт слишком высокий, плыву к берегу",
                "I fell overboard and see no place to climb onto the ship: the side is too high, I swim to the shore"),
            (OverboardEnd.TiredOut, "ship.over.end.tired",
                "Упал за борт, но сил доплыть до корабля и запрыгнуть не хватит: плыву к ближайшему берегу",
                "I fell overboard but I lack the stamina to swim to the ship and jump: I swim to the nearest shore"),
            (OverboardEnd.ClimbFailed, "ship.over.end.climbfailed",
                "Упал за борт, прыгал на борт, но не вылез: плыву к берегу, телепорта вместо этого не делаю",
                "I fell overboard and jumped at the hull but could not climb out: I swim to the shore and do not teleport instead"),
            (OverboardEnd.Timeout, "ship.over.end.timeout",
                "Упал за борт и не успел вернуться на корабль за отведённое время: плыву к берегу",
                "I fell overboard and could not get back to the ship in the allowed time: I swim to the shore"),
            (OverboardEnd.ShoreReached, "ship.over.end.shorereached",
                "Выбрался на берег: иду за тобой по суше",
                "I got ashore: I follow you by land"),
            (OverboardEnd.ShoreFailed, "ship.over.end.shorefailed",
                "Берег рядом не нашёл или не доплыл до него: остаюсь в воде, нужна помощь",
                "I found no shore nearby or did not reach it: I stay in the water and need help"),
        };

        // The trip to a small boat: reported instead of the deck statuses,
        // which are worded for a ship's hull.
        private static readonly (OverboardStatus Status, string Key, string Ru, string En)[] BoardStatuses =
        {
            (OverboardStatus.Swim, "ship.over.board.swim",
                "Плыву к лодке: по берегу до неё не дойти, доплыву и заберусь на борт",
                "Swimming to the boat: it cannot be reached on foot, I swim over and climb aboard"),
            (OverboardStatus.Climb, "ship.over.board.climb",
                "Забираюсь на борт: упираюсь в борт лодки и прыгаю",
                "Climbing aboard: pushing against the boat's side and jumping"),
            (OverboardStatus.Recovered, "ship.over.board.done",
                "Забрался на борт: доплыл до лодки и залез сам",
                "I am aboard: I swam to the boat and climbed on by myself"),
        };

        /// <summary>
        /// Only three refusal verdicts have boat-specific lines. BoardRefusalText routes
        /// ShipTooFast, NoDeckPoint and TooHigh to the ship refusal wording, and BoardRefusalKey
        /// gives an empty string for them.
        /// </summary>
        private static readonly (BoardSwimVerdict Verdict, string Key, string Ru, string En)[] BoardRefusals =
        {
            (BoardSwimVerdict.Danger, "ship.over.board.hostile",
                "В воде рядом опасная тварь: к лодке вплавь не поплыву, жду на берегу",
                "A hostile creature is in the water nearby: I do not swim to the boat, I wait ashore"),
            (BoardSwimVerdict.TooFar, "ship.over.board.far",
                "До лодки вплавь больше 25 метров: слишком далеко, не поплыву, иду за тобой по суше",
                "The boat is more than 25 metres away by water: too far, I do not swim, I follow by land"),
            (BoardSwimVerdict.TooTired, "ship.over.board.tired",
                "Сил доплыть до лодки и залезть на борт не хватит: не поплыву, жду на берегу",
                "I lack the stamina to swim to the boat and climb aboard: I do not swim, I wait ashore"),
        };

        /// <summary>
        /// Boat-trip endings. BoardEndKey and BoardEndText consult these only after BoardEndSlot,
        /// so ShipTooFast, ShipTooFar, NoBoardingPoint and CommanderGone all land on the Timeout
        /// row here.
        /// </summary>
        private static readonly (OverboardEnd End, string Key, string Ru, string En)[] BoardEnds =
        {
            (OverboardEnd.ClimbFailed, "ship.over.board.end.climbfailed",
                "Доплыл до лодки, но на борт не залез: плыву обратно к берегу, телепорта вместо этого не делаю",
                "I reached the boat but could not climb aboard: I swim back to the shore and do not teleport instead"),
            (OverboardEnd.TiredOut, "ship.over.board.end.tired",
                "Сил доплыть до лодки и залезть на борт не хватило: плыву обратно к берегу",
                "I ran short of stamina to swim to the boat and climb aboard: I swim back to the shore"),
            (OverboardEnd.Danger, "ship.over.board.end.danger",
                "Рядом опасность: отменяю заплыв к лодке и возвращаюсь на берег",
                "Danger nearby: I cancel the swim to the boat and go back to the shore"),
            (OverboardEnd.Timeout, "ship.over.board.end.failed",
                "К лодке вплавь не вышло добраться: возвращаюсь на берег и иду за тобой по суше",
                "I could not reach the boat by swimming: I go back to the shore and follow by land"),
        };

        /// <summary>
        /// Linear scan of Statuses that returns the first matching key, or an empty string when the
        /// status has no row.
        /// </summary>
        public static string StatusKey(OverboardStatus status)
        {
            foreach (var c in Statuses)
            {
                if (c.Status == status) return c.Key;
            }
            return "";
        }

        public static string EndKey(OverboardEnd end)
        {
            foreach (var c in Ends)
            {
                if (c.End == end) return c.Key;
            }
            return "";
        }

        /// <summary>
        /// The translate delegate receives the key with both fallback lines, and its return value
        /// is passed back unchanged. When no row matches, the delegate is not called and the result
        /// is empty.
        /// </summary>
        public static string StatusText(OverboardStatus status, Func<string, string, string, string> translate)
        {
            foreach (var c in Statuses)
            {
                if (c.Status == status) return translate(c.Key, c.Ru, c.En);
            }
            return "";
        }

        public static string EndText(OverboardEnd end, Func<string, string, string, string> translate)
        {
            foreach (var c in Ends)
            {
                if (c.End == end) return translate(c.Key, c.Ru, c.En);
            }
            return "";
        }

        /// <summary>
        /// Looks only in BoardStatuses with no fallback, so Shore and Assist give an empty key here
        /// even though BoardStatusText still produces a line for them.
        /// </summary>
        public static string BoardStatusKey(OverboardStatus status)
        {
            foreach (var c in BoardStatuses)
            {
                if (c.Status == status) return c.Key;
            }
            return "";
        }

        /// <summary>
        /// Boat rows come first; any status without one, for example Shore or Assist, is worded by
        /// the deck table through StatusText.
        /// </summary>
        public static string BoardStatusText(OverboardStatus status, Func<string, string, string, string> translate)
        {
            foreach (var c in BoardStatuses)
            {
                if (c.Status == status) return translate(c.Key, c.Ru, c.En);
            }
            return StatusText(status, translate);
        }

        public static string BoardRefusalKey(BoardSwimVerdict verdict)
        {
            foreach (var c in BoardRefusals)
            {
                if (c.Verdict == verdict) return c.Key;
            }
            return "";
        }

        public static string BoardRefusalText(BoardSwimVerdict verdict, Func<string, string, string, string> translate)
        {
            foreach (var c in BoardRefusals)
            {
                if (c.Verdict == verdict) return translate(c.Key, c.Ru, c.En);
            }
            // A verdict missing from BoardRefusals is mapped onto the ShipBoardVerdict of the same
            // name, so the boat trip reuses the ship refusal line. Any other unmatched verdict
            // returns an empty string.
            switch (verdict)
            {
                case BoardSwimVerdict.ShipTooFast: return ShipPassengerText.RefusalText(ShipBoardVerdict.ShipTooFast, translate);
                case BoardSwimVerdict.NoDeckPoint: return ShipPassengerText.RefusalText(ShipBoardVerdict.NoDeckPoint, translate);
                case BoardSwimVerdict.TooHigh: return ShipPassengerText.RefusalText(ShipBoardVerdict.TooHigh, translate);
                default: return "";
            }
        }

        public static string BoardEndKey(OverboardEnd end)
        {
            // Normalising first makes BoardEndKey and BoardEndText settle on the same row. For
            // example, ShipTooFar becomes Timeout and yields "ship.over.board.end.failed".
            end = BoardEndSlot(end);
            foreach (var c in BoardEnds)
            {
                if (c.End == end) return c.Key;
            }
            // Ends that are not in BoardEnds after normalising fall back in one of two ways.
            // Recovered uses the boat status key "ship.over.board.done", and anything else uses
            // the deck key, so ShoreReached gives "ship.over.end.shorereached".
            return end == OverboardEnd.Recovered ? BoardStatusKey(OverboardStatus.Recovered) : EndKey(end);
        }

        public static string BoardEndText(OverboardEnd end, Func<string, string, string, string> translate)
        {
            end = BoardEndSlot(end);
            foreach (var c in BoardEnds)
            {
                if (c.End == end) return translate(c.Key, c.Ru, c.En);
            }
            // Mirrors the key fallback in BoardEndKey, so the text always comes from the same row
            // whose key BoardEndKey reports.
            return end == OverboardEnd.Recovered
                ? BoardStatusText(OverboardStatus.Recovered, translate)
                : EndText(end, translate);
        }

        /// <summary>
        /// The swim to a boat has no lines of its own for a ship that is too
        /// fast, too far or offers no point, nor for a commander that is gone:
        /// those all read as the trip having failed.
        /// </summary>
        private static OverboardEnd BoardEndSlot(OverboardEnd end)
        {
            // CommanderGone is folded into Timeout on its own here, and the switch below folds the
            // three ship-related ends the same way. Every other end, Recovered included, passes
            // through unchanged.
            if (end == OverboardEnd.CommanderGone)
            {
                return OverboardEnd.Timeout;
            }
            switch (end)
            {
                case OverboardEnd.ShipTooFast:
                case OverboardEnd.ShipTooFar:
                case OverboardEnd.NoBoardingPoint:
                    return OverboardEnd.Timeout;
                default:
                    return end;
            }
        }

        /// <summary>
        /// Translates the current overboard action into the status that is reported. Both hull-push
        /// actions read as Climb, SwimToShore as Shore and AssistClimb as Assist, and every other
        /// action falls to Swim. This method never yields Recovered, which callers must set
        /// separately.
        /// </summary>
        public static OverboardStatus StatusOf(OverboardAction action)
        {
            switch (action)
            {
                case OverboardAction.PushHull:
                case OverboardAction.PushJump: return OverboardStatus.Climb;
                case OverboardAction.SwimToShore: return OverboardStatus.Shore;
                case OverboardAction.AssistClimb: return OverboardStatus.Assist;
                default: return OverboardStatus.Swim;
            }
        }

        /// <summary>(key, ru, en) for everything this class can produce.</summary>
        public static IEnumerable<(string Key, string Ru, string En)> Entries()
        {
            // Yields rows in table order: Statuses, Ends, BoardStatuses, BoardRefusals, BoardEnds,
            // for 24 rows in all. The ship refusal lines reached through
            // ShipPassengerText.RefusalText are not part of this sequence.
            foreach (var s in Statuses) yield return (s.Key, s.Ru, s.En);
            foreach (var e in Ends) yield return (e.Key, e.Ru, e.En);
            foreach (var s in BoardStatuses) yield return (s.Key, s.Ru, s.En);
            foreach (var r in BoardRefusals) yield return (r.Key, r.Ru, r.En);
            foreach (var e in BoardEnds) yield return (e.Key, e.Ru, e.En);
        }
    }
}
