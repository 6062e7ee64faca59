/*
 * Runs the lc_why console command, which reports what the player's nearest companion is doing and
 * which base problems its work advisor has recorded. Run parses the argument and stops with a
 * single message on a bad mode, a disabled advisor, no local player, no companion within range or
 * no AI. Otherwise an optional rescan runs first and Report builds the text. Report takes the
 * current time as a parameter and returns plain lines, so it can be called apart from the console.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Один конец и в игре, и в консольном прогоне: собрать короткий отчёт о том, что делает ближайший
    /// свой компаньон, почему не делает ещё больше, и каждая проблема базы из этого не скрывается, а
    /// расписана — что, с какого тайминга, как часто, ещё есть или уже исправлено, и что с этим сделать.
    /// </summary>
    internal static class WhyConsole
    {
        /// <summary>
        /// The ConsoleCommand object is not stored, and each call hands the arguments to Run.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "lc_why",
                "lc_why [rescan] - what the companion nearest to you is doing now, why it is not doing more, "
                + "and the base problems it found (what, since when, how often, still happening or fixed) "
                + "with what to do about each; rescan looks again at once. Read only",
                args => Run(args));
        }

        /// <summary>
        /// Returns the closest character whose Commander is the local player's ID, or null when
        /// none is closer than 60 metres.
        /// </summary>
        private static CompanionHumanoid Nearest(Player local)
        {
            CompanionHumanoid best = null;
            // The 60 m limit is the starting best distance and the test is strict, so a companion
            // at exactly 60 m is skipped. With companions at 12 m and 40 m, 12 m wins. When two
            // are at the same distance, the first one found is kept.
            float bestDistance = 60f;
            foreach (Character character in Character.GetAllCharacters())
            {
                CompanionHumanoid companion = character as CompanionHumanoid;
                if (companion == null || companion.Commander != local.GetPlayerID()) continue;
                float d = Vector3.Distance(companion.transform.position, local.transform.position);
                if (d < bestDistance) { best = companion; bestDistance = d; }
            }
            return best;
        }

        /// <summary>Разбор аргументов, общий для игры и теста, чтобы неверная команда всегда получала
        /// одну и ту же подсказку, а не отчёт и не молчание.</summary>
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is the command name itself, so with no argument the mode is "status". The
            // value is lower-cased, so "RESCAN" also works, and any arguments after the first are
            // ignored.
            string mode = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            // The usage check runs before the other checks, so a bad argument always gets this
            // hint, even when the advisor is switched off.
            if (mode != "status" && mode != "rescan") { args.Context.AddString("Usage: lc_why [rescan]"); return; }
            if (!WorkAdvisorSettings.Enabled)
            {
                args.Context.AddString(WorkAdvisorTexts.T("workadv.ui.off", CompanionLocalization.Text));
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No player."); return; }
            CompanionHumanoid body = Nearest(player);
            if (body == null) { args.Context.AddString("No companion of yours within 60 m."); return; }
            CompanionAI ai = body.GetComponent<CompanionAI>();
            if (ai == null) { args.Context.AddString("This companion has no AI component."); return; }
            // A rescan runs before the report is built, so the report already includes that scan's
            // findings.
            if (mode == "rescan") ai.AdvisorScanNow();
            foreach (string line in Report(body, ai, Time.timeAsDouble))
                args.Context.AddString(line);
        }

        /// <summary>
        /// Builds the report lines for the given companion at time now. The header always appears;
        /// a note is added when auto-work is off; and if the advisor has never scanned, only a wait
        /// line follows.
        /// </summary>
        internal static List<string> Report(CompanionHumanoid body, CompanionAI ai, double now)
        {
            Func<string, string, string, string> text = CompanionLocalization.Text;
            List<string> lines = new List<string>();
            StatusLine status = ai.CurrentStatusLine;
            // An empty status line is shown as "-" so the header is never left blank.
            lines.Add(body.GetHoverName() + ": " + WorkAdvisorTexts.Format(
                "workadv.cmd.header", text, status.Empty ? "-" : status.Text));
            if (!AutoWorkSettings.Enabled)
                lines.Add("  " + WorkAdvisorTexts.T("workadv.ui.autooff", text));
            // Returns before WorkAdvisorView.Build is called, so no problem list is produced until
            // at least one scan exists.
            if (ai.Advisor.Scans == 0)
            {
                lines.Add("  " + WorkAdvisorTexts.T("workadv.ui.wait", text));
                return lines;
            }
            List<WorkProblemLine> problems = WorkAdvisorView.Build(
                ai.Advisor.Snapshot(), now, text, 99, 99);
            // Splits the problems into active and fixed counts. Example: two active and one fixed
            // give the "active" line with 2, two blocks of three lines each, then the "fixed" line
            // with 1.
            int active = 0; int fixedCount = 0;
            foreach (WorkProblemLine p in problems) { if (p.Active) active++; else fixedCount++; }
            if (active == 0)
                lines.Add("  " + WorkAdvisorTexts.T("workadv.cmd.none", text));
            else
                lines.Add("  " + WorkAdvisorTexts.Format("workadv.cmd.active", text, active));
            // Each active problem takes three lines: what it is, its fix, and its meta line.
            foreach (WorkProblemLine p in problems)
            {
                if (!p.Active) continue;
                lines.Add("  - " + p.What);
                lines.Add("      " + WorkAdvisorTexts.T("workadv.cmd.fix", text) + ": " + p.Fix);
                lines.Add("      " + p.Meta);
            }
            // Fixed problems come after all active ones and show only what happened and the meta
            // line, without a fix.
            if (fixedCount > 0)
            {
                lines.Add("  " + WorkAdvisorTexts.Format("workadv.cmd.fixed", text, fixedCount));
                foreach (WorkProblemLine p in problems)
                {
                    if (p.Active) continue;
                    lines.Add("  - " + p.What);
                    lines.Add("      " + p.Meta);
                }
            }
            return lines;
        }
    }
}
