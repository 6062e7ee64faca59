/*
 * Builds the one-line work status shown for a companion from a StatusLineFacts snapshot and a text
 * lookup t. Compose first picks an activity phrase, a tone and a short code: sleep, the running
 * autonomous session via Own, or the current activity reason. When the companion is idle under
 * autonomous work, it appends why no job started, from Why, which tries StockBlocker's stock,
 * chest, tool and daily-limit messages before per-reason texts and Generic. Both parts pass
 * through Clean and are cut to fixed lengths before being joined.
 */
using System;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core {
    public static class WorkStatusLine {
        /// <summary>
        /// MaximumLength caps the whole line, while MaximumActivity caps the activity part only
        /// when a reason follows it, leaving room for the separator and the reason.
        /// </summary>
        public const int MaximumLength = 96;
        public const int MaximumActivity = 60;

        /// <summary>
        /// Returns StatusLine.None for a null snapshot, a null lookup, a dead companion, or when
        /// both parts are empty after Clean. The code starts as the activity code and becomes
        /// "idle:" plus the reason code only if a non-empty reason is added.
        /// </summary>
        public static StatusLine Compose(StatusLineFacts f, Func<string, string, string, string> t) {
            if (f == null || t == null || f.Dead) return StatusLine.None;

            var tone = StatusTone.Normal;
            string activity, code;
            // Sleeping wins over an active session, and a session only counts when its kind is not
            // None.
            if (f.Sleeping) {
                activity = WorkAdvisorTexts.T("workadv.act.sleep", t);
                code = "sleep";
            } else if (f.SessionActive && f.SessionKind != AutoWorkKind.None) {
                activity = Own(f, t);
                code = "own:" + f.SessionKind.ToString().ToLowerInvariant();
            } else {
                // Stuck overrides the reason's own code. While working, a non-empty executor name
                // is preferred; otherwise the activity text is used, falling back to the executor
                // when the activity is empty.
                code = f.Stuck? "stuck" : ActivityStatusTexts.CodeOf(f.Reason);
                activity = f.Reason == ActivityReason.Working && f.Executor.Length > 0
                    ? f.Executor : (f.Activity.Length > 0 ? f.Activity : f.Executor);

                // Only a finite, non-negative commander distance replaces the activity, rounded to
                // whole metres, so 12.6 shows as 13; NaN or infinity keep the plain activity.
                if (f.Reason == ActivityReason.CommanderAway && !float.IsNaN(f.CommanderDistance)
                    && !float.IsInfinity(f.CommanderDistance) && f.CommanderDistance >= 0f)
                    activity = WorkAdvisorTexts.Format("workadv.act.away", t,
                        new object[] { (int)Math.Round((double)f.CommanderDistance) });

                // Tone comes from the reason only in this branch, so sleep and session lines start
                // Normal and only the idle reason can raise them.
                tone = ToneOf(f.Reason, f.Stuck);
            }

            var reason = "";
            // The idle reason is added only when autonomous work is on, the role is idle, nothing
            // is running or stuck, a decision exists, and the companion is waiting, guarding,
            // following or in an unknown state.
            if (f.AutoEnabled && f.RoleIdle && !f.SessionActive && !f.Sleeping && !f.Stuck && f.HaveDecision
                && (f.Reason == ActivityReason.WaitingForCommand || f.Reason == ActivityReason.Guarding
                    || f.Reason == ActivityReason.FollowingPlayer || f.Reason == ActivityReason.Unknown)) {
                reason = Why(f, t, out var reasonTone, out var reasonCode);
                if (reason.Length > 0) {
                    // The tone that compares higher is kept, so the reason can raise the
                    // activity's tone but never lower it.
                    if (reasonTone > tone) tone = reasonTone;
                    code = "idle:" + reasonCode;
                }
            }

            activity = Clean(activity);
            reason = Clean(reason);
            if (activity.Length == 0 && reason.Length == 0) return StatusLine.None;

            // Example: a 70-character activity followed by a reason is cut to 59 characters plus
            // an ellipsis, exactly 60; with no reason the activity may use all 96.
            var limit = reason.Length == 0 ? MaximumLength : MaximumActivity;
            if (activity.Length > limit) activity = activity.Substring(0, limit - 1) + "…";
            var text = reason.Length == 0 ? activity : activity.Length == 0
                ? reason : activity + " - " + reason;
            // The joined line, separator and reason included, is capped again at 96 by the same
            // rule of keeping one character fewer and adding an ellipsis.
            if (text.Length > MaximumLength) text = text.Substring(0, MaximumLength - 1) + "…";
            return new StatusLine(text, tone, code);
        }

        /// <summary>
        /// Stuck is always a Problem regardless of the reason, and reasons not listed below are
        /// Normal.
        /// </summary>
        private static StatusTone ToneOf(ActivityReason reason, bool stuck) {
            if (stuck) return StatusTone.Problem;
            switch (reason) {
                case ActivityReason.NoShelterAvailable:
                case ActivityReason.NoPathToTarget:
                case ActivityReason.NoToolOrToolBroken:
                case ActivityReason.InventoryFullOrOverweight:
                case ActivityReason.NothingFoundInCheckedArea:
                case ActivityReason.OwnershipLost:
                case ActivityReason.ExecutorNotReady:
                    return StatusTone.Problem;
                case ActivityReason.Retreating:
                case ActivityReason.RecoveringFromCold:
                case ActivityReason.RecoveringFromWet:
                case ActivityReason.RecoveringVitals:
                case ActivityReason.PausedForDanger:
                case ActivityReason.WaitingForPlayerAnswer:
                case ActivityReason.CommanderAway:
                case ActivityReason.StrikeObstructed:
                    return StatusTone.Notice;
                default: return StatusTone.Normal;
            }
        }

        /// <summary>
        /// Produces the phrase for the running autonomous job kind. Counts and stock figures appear
        /// only when facts are both known and full, while vitals and home distance need only known
        /// facts. Every case falls back to the plain phrase for the job name.
        /// </summary>
        private static string Own(StatusLineFacts f, Func<string, string, string, string> t) {
            var kind = f.SessionKind;
            var what = AutonomousWorkTexts.What(kind, t);
            var exact = f.FactsKnown;
            var full = f.FactsKnown && f.FactsFull;
            var a = f.Facts;

            switch (kind) {
                case AutoWorkKind.GatherWood:
                    return full && a.WoodTarget > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.stock", t, what, a.WoodStock, a.WoodTarget)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.GatherStone:
                    return full && a.StoneTarget > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.stock", t, what, a.StoneStock, a.StoneTarget)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.Fish:
                    return full && a.FishTarget > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.stock", t, what, a.FishStock, a.FishTarget)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.Deposit: {
                    // Negative pack counts are clamped to zero and the sum is taken as a long, so
                    // large counts cannot overflow int; for example, wood 5, stone -2 and fish 3
                    // give 8.
                    var total = Math.Max(0L, (long)a.PackWood) + Math.Max(0, a.PackStone) + Math.Max(0, a.PackFish);
                    return full && total > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.units", t, what, total)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                }
                case AutoWorkKind.Refuel:
                    // Empty fires are reported before low ones, so a low count shows only when no
                    // fire is empty.
                    if (full && a.FireEmpty > 0)
                        return WorkAdvisorTexts.Format("workadv.act.own.fires.out", t, what, a.FireEmpty);
                    if (full && a.FireLow > 0)
                        return WorkAdvisorTexts.Format("workadv.act.own.fires.low", t, what, a.FireLow);
                    return WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.TendSmelter:
                    // Ore need is reported before coal, and coal shows its stock clamped at zero
                    // against its target.
                    if (full && a.TendNeed != UpkeepNeed.None && a.TendUnits > 0)
                        return WorkAdvisorTexts.Format("workadv.act.own.ore", t, what, a.TendUnits);
                    if (full && a.CoalNeed != UpkeepNeed.None && a.CoalUnits > 0)
                        return WorkAdvisorTexts.Format("workadv.act.own.coal", t, what,
                            Math.Max(0, a.CoalStock), a.CoalTarget);
                    return WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.Collect:
                    return full && a.CollectUnits > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.units", t, what, a.CollectUnits)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.RepairBase:
                    return full && a.RepairPieces > 0
                        ? WorkAdvisorTexts.Format("workadv.act.own.pieces", t, what, a.RepairPieces)
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.Rest:
                    return exact && Finite(a.HealthFraction) && Finite(a.StaminaFraction)
                        ? WorkAdvisorTexts.Format("workadv.act.own.vitals", t, what,
                            Percent(a.HealthFraction), Percent(a.StaminaFraction))
                        : WorkAdvisorTexts.Format("workadv.act.own", t, what);
                case AutoWorkKind.ReturnHome:
                    // When another job is queued after reaching home, the label names that job
                    // instead of the plain return phrase, and the distance is added only when it
                    // is finite and non-negative.
                    var returning = f.SessionThen != AutoWorkKind.None
                        ? WorkAdvisorTexts.Format("workadv.act.homefor", t, AutonomousWorkTexts.What(f.SessionThen, t))
                        : what;
                    return exact && Finite(a.DistanceToHome) && a.DistanceToHome >= 0f
                        ? WorkAdvisorTexts.Format("workadv.act.own.dist", t, returning,
                            (int)Math.Round((double)a.DistanceToHome))
                        : WorkAdvisorTexts.Format("workadv.act.own", t, returning);
                default:
                    return WorkAdvisorTexts.Format("workadv.act.own", t, what);
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Percent rounds fraction times 100 and clamps it to 0..999, so 0.456 shows 46 and 12.0
        /// shows 999.
        /// </summary>
        private static int Percent(float fraction) { return (int)Math.Max(0.0, Math.Min(999.0, Math.Round((double)(fraction * 100f)))); }
        /// <summary>
        /// Seconds rounds up and clamps to 0..86400, one day, while NaN or infinity give 0, so 12.1
        /// shows 13 and -5 shows 0.
        /// </summary>
        private static int Seconds(float value) {
            return Finite(value) ? (int)Math.Max(0.0, Math.Min(24.0 * 60 * 60, Math.Ceiling((double)value))) : 0;
        }
        /// <summary>
        /// Low needs a positive target, a readable stock, and a stock under the chooser's start
        /// threshold for that target.
        /// </summary>
        private static bool Low(int target, int stock, bool known) {
            return target > 0 && known && stock < AutonomousWorkChooser.StartThreshold(target);
        }
        private static string ItemName(string item, Func<string, string, string, string> t) {
            return WorkAdvisorTexts.T("workadv.item." + item, t);
        }
        private static bool IsStockReason(AutoWorkReason reason) {
            return reason == AutoWorkReason.StockEnough || reason == AutoWorkReason.NothingToDo
                || reason == AutoWorkReason.NoChest || reason == AutoWorkReason.NoTool
                || reason == AutoWorkReason.StockUnknown || reason == AutoWorkReason.DailyLimit;
        }

        /// <summary>
        /// Looks at wood, then stone, and returns the first blocker found, or an empty string when
        /// none applies; the tone is always Notice. An unreadable stock is reported for any item
        /// with a positive target before its level is checked. The chest rule applies only when a
        /// home exists, and the daily limit only when MaxJobsPerDay is positive.
        /// </summary>
        private static string StockBlocker(in AutoWorkFacts a, Func<string, string, string, string> t,
            out StatusTone tone, out string code) {
            tone = StatusTone.Notice;
            code = "";
            for (var item = 0; item < 2; item++) {
                var key = item == 0 ? "wood" : "stone";
                var target = item == 0 ? a.WoodTarget : a.StoneTarget;
                // A negative stock is both shown and compared as zero.
                var stock = Math.Max(0, item == 0 ? a.WoodStock : a.StoneStock);
                var readable = item == 0 ? a.WoodStockKnown : a.StoneStockKnown;
                var chest = item == 0 ? a.WoodChest : a.StoneChest;
                var tool = item == 0 ? a.WoodTool : a.StoneTool;
                if (target <= 0) continue;
                if (!readable) {
                    code = "stockunknown";
                    return WorkAdvisorTexts.Format("workadv.line.unreadable", t, ItemName(key, t), stock, target);
                }
                if (!Low(target, stock, true)) continue;
                if (a.HasHome && !chest) {
                    code = "nochest";
                    return WorkAdvisorTexts.Format("workadv.line.nochest", t, ItemName(key, t), stock, target);
                }
                if (!tool) {
                    code = "notool";
                    return WorkAdvisorTexts.Format("workadv.line.notool", t, ItemName(key, t), stock, target);
                }
                if (a.MaxJobsPerDay > 0 && a.JobsToday >= a.MaxJobsPerDay) {
                    code = "dailylimit";
                    return WorkAdvisorTexts.Format("workadv.line.daily", t, a.JobsToday, a.MaxJobsPerDay);
                }
            }
            return "";
        }

        /// <summary>
        /// Explains why autonomous work did not start. A pending decision kind short-circuits to a
        /// next-job line with Normal tone. Otherwise, for stock-related reasons with full facts,
        /// specific blockers take precedence over the reason's own text. The code starts as the
        /// lowercase reason name and is replaced only by those blockers and by Disabled.
        /// </summary>
        private static string Why(StatusLineFacts f, Func<string, string, string, string> t,
            out StatusTone tone, out string code) {
            tone = StatusTone.Normal;
            var reason = f.DecisionReason;
            code = reason.ToString().ToLowerInvariant();
            if (f.DecisionKind != AutoWorkKind.None)
                return WorkAdvisorTexts.Format("workadv.line.next", t, AutonomousWorkTexts.What(f.DecisionKind, t));

            var a = f.Facts;
            var exact = f.FactsKnown;
            var full = f.FactsKnown && f.FactsFull;

            if (full && IsStockReason(reason)) {
                var blocker = StockBlocker(in a, t, out var blockerTone, out var blockerCode);
                if (blocker.Length > 0) { tone = blockerTone; code = blockerCode; return blocker; }
                // Collectable items with no chest are reported only when collect facts are known
                // and the Economy right is held.
                if (a.CollectKnown && a.CollectUnits > 0 && a.CollectTargets > 0 && !a.CollectChest
                    && (a.Rights & AutoWorkRights.Economy) != 0) {
                    tone = StatusTone.Notice; code = "collectnochest";
                    return WorkAdvisorTexts.Format("workadv.line.collectnochest", t, a.CollectUnits);
                }
                // Every bit of the repair right must be held, and the hammer must be missing both
                // in hand and from a chest.
                var repairRight = AutonomousWorkChooser.RightFor(AutoWorkKind.RepairBase);
                if (a.RepairKnown && (a.Rights & repairRight) == repairRight && a.RepairPieces > 0
                    && !a.RepairHammer && !a.RepairHammerChest) {
                    tone = StatusTone.Notice; code = "repairnohammer";
                    return WorkAdvisorTexts.Format("workadv.line.repairnohammer", t, a.RepairPieces);
                }
            }

            // Disabled and None return an empty reason, so Compose leaves the activity line and
            // its code unchanged.
            switch (reason) {
                case AutoWorkReason.Disabled:
                    code = "disabled";
                    return "";
                case AutoWorkReason.None:
                    return "";
                case AutoWorkReason.NoRights:
                    tone = StatusTone.Notice;
                    return WorkAdvisorTexts.T("workadv.line.norights", t);
                case AutoWorkReason.NotIdleYet:
                    // Shows idle time against the chooser's clamped requirement only when both
                    // values are usable, otherwise the generic reason.
                    return Finite(f.IdleSeconds) && exact && a.RequiredIdleSeconds > 0f
                        ? WorkAdvisorTexts.Format("workadv.line.notidle", t,
                            Seconds(f.IdleSeconds), Seconds(AutonomousWorkChooser.ClampIdle(a.RequiredIdleSeconds)))
                        : Generic(reason, t);
                case AutoWorkReason.FreshCommand:
                    // The wait is measured against a fixed 90 seconds: 30.4 seconds since the
                    // command shows 31 elapsed and 60 left, and Seconds clamps the remainder to
                    // zero once 90 seconds have passed.
                    return Finite(f.SecondsSinceCommand) && f.SecondsSinceCommand >= 0f
                        ? WorkAdvisorTexts.Format("workadv.line.fresh", t, Seconds(f.SecondsSinceCommand),
                            Seconds(90f - f.SecondsSinceCommand))
                        : Generic(reason, t);
                case AutoWorkReason.Cooldown:
                    return f.CooldownLeft > 0f
                        ? WorkAdvisorTexts.Format("workadv.line.cooldown", t, Seconds(f.CooldownLeft))
                        : Generic(reason, t);
                case AutoWorkReason.StockUnknown:
                case AutoWorkReason.NoChest:
                case AutoWorkReason.NoTool:
                    tone = StatusTone.Notice;
                    return Generic(reason, t);
                case AutoWorkReason.NoFuelStock:
                    tone = StatusTone.Notice;
                    // The shortfall count is shown only with full facts and a positive count, and
                    // the tone stays Notice either way.
                    return full && a.FireShort > 0
                        ? WorkAdvisorTexts.Format("workadv.line.nofuel", t, a.FireShort)
                        : Generic(reason, t);
                case AutoWorkReason.NoSupply:
                    tone = StatusTone.Notice;
                    return WorkAdvisorTexts.T("workadv.line.nosupply", t);
                case AutoWorkReason.NoHammer:
                    tone = StatusTone.Notice;
                    return full && a.RepairPieces > 0
                        ? WorkAdvisorTexts.Format("workadv.line.repairnohammer", t, a.RepairPieces)
                        : Generic(reason, t);
                case AutoWorkReason.NoBuildStation:
                    tone = StatusTone.Notice;
                    return full && a.RepairNoStation > 0
                        ? WorkAdvisorTexts.Format("workadv.line.repairnostation", t, a.RepairNoStation)
                        : Generic(reason, t);
                case AutoWorkReason.StockEnough:
                case AutoWorkReason.NothingToDo:
                    // Wood and stone figures are shown only when at least one target is set and
                    // both stocks are readable.
                    return full && (a.WoodTarget > 0 || a.StoneTarget > 0)
                        && a.WoodStockKnown && a.StoneStockKnown
                        ? WorkAdvisorTexts.Format("workadv.line.enough", t,
                            Math.Max(0, a.WoodStock), a.WoodTarget,
                            Math.Max(0, a.StoneStock), a.StoneTarget)
                        : Generic(reason, t);
                case AutoWorkReason.DailyLimit:
                    tone = StatusTone.Notice;
                    return exact && a.MaxJobsPerDay > 0
                        ? WorkAdvisorTexts.Format("workadv.line.daily", t, a.JobsToday, a.MaxJobsPerDay)
                        : Generic(reason, t);
                case AutoWorkReason.HomeTooFar:
                    return exact && Finite(a.DistanceToHome)
                        ? WorkAdvisorTexts.Format("workadv.line.hometoofar", t,
                            (int)Math.Round((double)a.DistanceToHome), MaximumActivity)
                        : Generic(reason, t);
                case AutoWorkReason.CommanderAway:
                    return exact && Finite(a.CommanderDistanceToHome)
                        ? WorkAdvisorTexts.Format("workadv.line.commanderaway", t,
                            (int)Math.Round((double)a.CommanderDistanceToHome), 40)
                        : Generic(reason, t);
                case AutoWorkReason.Unwell:
                    tone = StatusTone.Notice;
                    return exact && Finite(a.HealthFraction)
                        ? WorkAdvisorTexts.Format("workadv.line.unwell", t,
                            Percent(a.HealthFraction), Percent(0.4f))
                        : Generic(reason, t);
                case AutoWorkReason.NotFed:
                    tone = StatusTone.Notice;
                    return WorkAdvisorTexts.T("workadv.line.notfed", t);
                case AutoWorkReason.NotDaylight:
                    return WorkAdvisorTexts.T("workadv.line.daylight", t);
                case AutoWorkReason.NoHome:
                    tone = StatusTone.Notice;
                    return WorkAdvisorTexts.T("workadv.line.nohome", t);
                case AutoWorkReason.FoodShort:
                case AutoWorkReason.NoStation:
                case AutoWorkReason.NoRod:
                case AutoWorkReason.NoBait:
                    tone = StatusTone.Notice;
                    return Generic(reason, t);
                default:
                    return Generic(reason, t);
            }
        }

        /// <summary>
        /// Returns an empty string when the reason has no text entry under its key, so Compose
        /// drops the reason part rather than showing a missing text.
        /// </summary>
        public static string Generic(AutoWorkReason reason, Func<string, string, string, string> t) {
            AutonomousWorkTexts.Entry entry;
            if (!AutonomousWorkTexts.TryGet(AutonomousWorkTexts.ReasonKey(reason), out entry)) return "";
            return AutonomousWorkTexts.Reason(reason, t);
        }

        /// <summary>
        /// Makes text single-line and free of markup characters: brackets and braces become
        /// parentheses, "&lt;", "&gt;" and "$" are dropped, and any run of whitespace or control
        /// characters becomes one space. A gap is recorded only after some text and written only
        /// before the next kept character, so leading and trailing gaps vanish; "  a\n\n{b} "
        /// becomes "a (b)". Output stops at 240 characters, and null or empty input gives an empty
        /// string.
        /// </summary>
        public static string Clean(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            var result = new StringBuilder(Math.Min(text.Length, 240));
            var gap = false;
            foreach (var raw in text) {
                char character = raw;
                if (character == '[' || character == '{') character = '(';
                else if (character == ']' || character == '}') character = ')';
                else if (character == '<' || character == '>' || character == '$') continue;
                if (char.IsControl(character) || char.IsWhiteSpace(character)) { gap = result.Length > 0; continue; }
                if (gap) { result.Append(' '); gap = false; }
                result.Append(character);
                if (result.Length >= 240) break;
            }
            return result.ToString().Trim();
        }
    }
}
