/*
 * Registers Russian and English default text for the ping-follow keys. For most keys the words
 * come from PingFollowTexts; the two setting strings are written inline. A key that
 * PingFollowTexts does not know is skipped and gets no default.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Words a ping-following body speaks [1.6s57], registered as Russian and
    /// English defaults, plus the setting's own label and tip.
    /// </summary>
    internal static class PingTranslationDefaults
    {
        /// <summary>
        /// Only keys listed here are looked up and registered.
        /// </summary>
        private static readonly string[] Keys =
        {
            "ping.do.go",
            "ping.refuse.state",
            "ping.refuse.point",
            "ping.refuse.combat",
            "ping.refuse.sleeping",
            "ping.refuse.ward",
            "ping.refuse.water",
            "ping.refuse.far",
        };

        internal static void Register()
        {
            foreach (var key in Keys)
            {
                // When TryGet fails, the key is skipped without any default.
                if (PingFollowTexts.TryGet(key, out var ru, out var en))
                {
                    CompanionLocalization.RegisterDefaults(key, ru, en);
                }
            }

            // The setting's label and tip are written here directly instead of coming from
            // PingFollowTexts.
            CompanionLocalization.RegisterDefaults(
                "ui.ping.toggle",
                "Идти к метке на карте",
                "Walk to my map ping");
            // The 250 m in the tip is only text; nothing here enforces it.
            CompanionLocalization.RegisterDefaults(
                "ui.ping.tip",
                "Когда ты ставишь метку на карте, напарник идёт к ней и ждёт там. Бой, сон, глубокая вода, чужая защита и метка дальше 250 м — отказ словами.",
                "When you ping the map, your companion walks to the ping and waits there. A fight, sleep, deep water, a foreign ward or a ping beyond 250 m is refused in words.");
        }
    }
}
