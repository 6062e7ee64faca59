namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Produces the Work Advisor status line for a companion; owns only UI formatting.
/// </summary>
internal static class WorkAdvisorHover
{
    /// <summary>Tone-coloured status text, or "" when silent.</summary>
    internal static string LineFor(CompanionHumanoid body)
    {
        // Any exception yields "", so hover text never fails.
        try
        {
            if (body == null || !WorkAdvisorSettings.Enabled) return "";
            var ai = body.GetComponent<CompanionAI>();
            if (ai == null) return "";
            var line = ai.CurrentStatusLine;
            if (line.Empty) return "";
            // Problem and Notice each get their own colour; any other tone uses the neutral
            // default.
            string color = line.Tone == Core.StatusTone.Problem ? "#ffb347"
                : line.Tone == Core.StatusTone.Notice ? "#ffe9a8" : "#d8d2c0";
            return "<color=" + color + ">" + line.Text + "</color>";
        }
        catch (System.Exception) { return ""; }
    }

    /// <summary>Plain one-liner for the tether HUD; falls back to the existing status text.</summary>
    internal static string HudFor(CompanionHumanoid body)
    {
        try
        {
            var ai = body != null && WorkAdvisorSettings.Enabled ? body.GetComponent<CompanionAI>() : null;
            var line = ai != null ? ai.CurrentStatusLine : Core.StatusLine.None;
            if (!line.Empty) return line.Text;
        }
        catch (System.Exception) { }
        // Reached when the advisor is off, there is no body or AI, the line is empty, or lookup
        // throws.
        return CompanionStatusReporter.HoverFor(body);
    }
}
