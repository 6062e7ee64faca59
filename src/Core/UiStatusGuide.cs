using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Карта сообщений состояния: причина приходит английским кодом,
    // а здесь рассказ о причине и решение выражены ключами локализации. Хвост
    // после двоеточия считается деталью и не влияет на совпадение кода.
    public static class UiStatusGuide
    {
        public const string KeyPrefix = "ui.guide.";

        public static readonly string[] Codes = new[]
        {
            "working", "following", "waiting_command", "guarding", "retreating", "resting",
            "recovering_cold", "recovering_wet", "recovering_vitals", "paused_danger", "no_shelter",
            "no_path", "no_tool", "inventory_full", "nothing_found", "finished", "waiting_answer",
            "conversation", "commander_away", "ownership_lost", "not_ready", "stuck", "strike_blocked",
        };

        public static string Normalize(string? code)
        {
            // Trimmed and lower-cased first, so " Stuck " and "STUCK" map to "stuck".
            string value = (code ?? "").Trim().ToLowerInvariant();
            int colon = value.IndexOf(':');
            // colon > 0: a string that starts with ':' keeps the colon, is not in Codes, and
            // becomes "unknown".
            if (colon > 0)
            {
                value = value.Substring(0, colon);
            }
            if (value.Length == 0 || value == "none")
            {
                return "unknown";
            }
            // Anything unlisted becomes "unknown", so KeyFor always yields the prefix plus a
            // listed code or "unknown".
            return Array.IndexOf(Codes, value) >= 0 ? value : "unknown";
        }

        public static string KeyFor(string? code) { return KeyPrefix + Normalize(code); }

        public static bool IsKnown(string? code) { return Normalize(code) != "unknown"; }
    }
}
