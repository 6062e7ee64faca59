using System;
using System.Collections.Generic;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The "What is wrong" card at the top of the notes tab: the work advisor's open problems with
    /// how to fix each, then the recently fixed ones. It is the window's form of lc_why.
    /// </summary>
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private readonly List<WorkProblemLine> whyLines = new List<WorkProblemLine>();
        /// <summary>A state line shown instead of problems (advisor off, not scanned yet), or "".</summary>
        private string whyState = "";
        private string whyAutoOff = "";

        private void RefreshWhyUi(CompanionHumanoid body)
        {
            Func<string, string, string, string> text = CompanionLocalization.Text;
            whyLines.Clear();
            whyState = "";
            whyAutoOff = AutoWorkSettings.Enabled ? "" : WorkAdvisorTexts.T("workadv.ui.autooff", text);
            if (!WorkAdvisorSettings.Enabled)
            {
                whyState = WorkAdvisorTexts.T("workadv.ui.off", text);
                return;
            }
            CompanionAI ai = body != null ? body.GetComponent<CompanionAI>() : null;
            // Before the first scan there is nothing to report, which is not the same as no problems.
            if (ai == null || ai.Advisor.Scans == 0)
            {
                whyState = WorkAdvisorTexts.T("workadv.ui.wait", text);
                return;
            }
            try
            {
                whyLines.AddRange(WorkAdvisorView.Build(ai.Advisor.Snapshot(), Time.timeAsDouble, text,
                    WorkAdvisorView.MaximumActive, WorkAdvisorView.MaximumFixed));
                if (whyLines.Count == 0) whyState = WorkAdvisorTexts.T("workadv.ui.none", text);
            }
            catch (Exception e)
            {
                whyLines.Clear();
                whyState = WorkAdvisorTexts.T("workadv.ui.wait", text);
                Logger.LogWarning("Why card not built: " + e.GetType().Name);
            }
        }

        private void DrawWhyCard(DialogueWindowTheme theme)
        {
            Func<string, string, string, string> text = CompanionLocalization.Text;
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(WorkAdvisorTexts.T("workadv.ui.title", text), theme.Heading);
            GUILayout.Label(WorkAdvisorTexts.T("workadv.ui.intro", text), theme.Muted);
            if (whyAutoOff.Length > 0) GUILayout.Label(whyAutoOff, theme.Hint);
            if (whyState.Length > 0) GUILayout.Label(whyState, theme.Hint);
            bool fixedHeading = false;
            // Open problems come first (the view orders them so), each with its fix; fixed ones
            // follow under their own heading without a fix line.
            foreach (WorkProblemLine line in whyLines)
            {
                if (!line.Active && !fixedHeading)
                {
                    GUILayout.Label(WorkAdvisorTexts.T("workadv.ui.fixed", text), theme.Section);
                    fixedHeading = true;
                }
                GUILayout.Label(new GUIContent("• " + line.What, line.Meta), line.Active ? theme.Body : theme.Muted);
                if (line.Active && line.Fix.Length > 0) GUILayout.Label(line.Fix, theme.Hint);
            }
            GUILayout.EndVertical();
        }
    }
}
