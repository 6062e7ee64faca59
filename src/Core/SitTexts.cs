/*
 * Holds the status and stand-up lines, each with a key, a Russian text and an English text.
 * StatusKey maps a sitting phase and posture to a key, and StandKey maps a stand reason to one.
 * Text then turns a key into the line in the chosen language by scanning the table.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Words of how the companion is doing, and of why she stood
    /// up, for the status column and the logs. No
    /// game font here: the same Cyrillic rule as the other texts.
    /// </summary>
    public static class SitTexts
    {
        public readonly struct Entry
        {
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
        /// Pick scans this array in order, so if a key were listed twice, only its first entry
        /// would be used.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("survival.sit.fire",
                "Сижу у костра, отдыхаю…", "Sitting by the fire, resting…"),
            new Entry("survival.sit.shelter",
                "Отдыхаю в укрытии…", "Resting under cover…"),
            new Entry("survival.sit.going",
                "Сажусь у костра…", "Sitting down by the fire…"),
            new Entry("survival.sit.facing",
                "Поворачиваюсь к огню, чтобы присесть…",
                "Turning to the fire to sit down…"),
            new Entry("survival.sit.rising", "Встаю…", "Standing up…"),
            new Entry("survival.sit.stand.rested",
                "Встаю: бодрость получена, отдых окончен",
                "Standing up: rested, the rest is over"),
            new Entry("survival.sit.stand.command",
                "Встаю по новой команде", "Standing up for a new command"),
            new Entry("survival.sit.stand.threat",
                "Встаю: рядом угроза", "Standing up: a threat is near"),
            new Entry("survival.sit.stand.weather",
                "Встаю: дождь или сырость мешают отдыху",
                "Standing up: rain or wetness spoils the rest"),
            new Entry("survival.sit.stand.other",
                "Встаю: условия отдыха пропали",
                "Standing up: the rest conditions are gone")
        };

        private static string Pick(string key, bool ru)
        {
            foreach (Entry e in All)
            {
                // Keys are compared as plain string equality. The ru flag chooses between the
                // Russian and English text of the matching entry.
                if (e.Key == key) return ru ? e.Ru : e.En;
            }
            // Any key missing from All comes back unchanged, so the caller shows the key itself.
            // The empty key from StatusKey matches no entry and therefore stays empty.
            return key;
        }

        public static string Text(string key, bool ru)
        {
            return Pick(key, ru);
        }

        /// <summary>
        /// Active phases always name their own line. Standing, and any phase not listed, shows only
        /// a posture line, and gives "" when the posture is None.
        /// </summary>
        public static string StatusKey(SitPhase phase, SitPosture posture)
        {
            switch (phase)
            {
                case SitPhase.Facing:
                    return "survival.sit.facing";
                case SitPhase.SittingDown:
                    return "survival.sit.going";
                case SitPhase.Rising:
                    return "survival.sit.rising";
                case SitPhase.Seated:
                    // While seated, every posture other than Sheltered reads as sitting by the
                    // fire, including None.
                    return posture == SitPosture.Sheltered
                        ? "survival.sit.shelter" : "survival.sit.fire";
                default:
                    // Sheltered is checked before SeatedAtFire. As Posture builds it, Sheltered
                    // occurs only while resting and not sitting.
                    return posture == SitPosture.Sheltered
                        ? "survival.sit.shelter"
                        : posture == SitPosture.SeatedAtFire
                            ? "survival.sit.fire" : "";
            }
        }

        /// <summary>
        /// Many reasons share one line. NoIntent and MoveDemand read as a new command, and Damage
        /// and Hazard read as a threat. Reasons not listed here, such as Water, Slope, NoHeat or
        /// Watchdog, fall to the general conditions-gone line.
        /// </summary>
        public static string StandKey(SitStandReason reason)
        {
            switch (reason)
            {
                case SitStandReason.Rested:
                    return "survival.sit.stand.rested";
                case SitStandReason.NoIntent:
                case SitStandReason.Command:
                case SitStandReason.MoveDemand:
                    return "survival.sit.stand.command";
                case SitStandReason.Polite:
                    return "survival.seat.polite";
                case SitStandReason.Threat:
                case SitStandReason.Damage:
                case SitStandReason.Hazard:
                    return "survival.sit.stand.threat";
                case SitStandReason.Weather:
                case SitStandReason.Cold:
                    return "survival.sit.stand.weather";
                default:
                    return "survival.sit.stand.other";
            }
        }
    }
}
