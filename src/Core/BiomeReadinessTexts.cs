using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The lines the companion uses to explain a biome readiness verdict.  Every line is a key
    /// with two fallback texts; the translator decides which one the player reads.</summary>
    public static class BiomeReadinessTexts
    {
        /// <summary>
        /// Each key needs a row in Table, because Find gives an unknown key empty fallback texts
        /// instead of failing.
        /// </summary>
        public const string RefuseKey = "biome.refuse";
        public const string WaitNightKey = "biome.wait.night";
        public const string WaitHealthKey = "biome.wait.health";
        public const string ShortKey = "biome.short";
        public const string FollowWarnKey = "biome.warn.follow";
        public const string EquipKey = "biome.prep.equip";
        public const string DrinkFrostKey = "biome.prep.drink.frost";
        public const string DrinkFireKey = "biome.prep.drink.fire";
        public const string AvoidKey = "biome.avoid";
        public const string InsideKey = "biome.inside";
        public const string LackFrostKey = "biome.lack.frost";
        public const string LackWispKey = "biome.lack.wisp";
        public const string LackFireKey = "biome.lack.fire";
        public const string LackUnknownKey = "biome.lack.unknown";

        // (key,fr,en): the fallback texts handed to the translator.

        static readonly (string key, string fr, string en)[] Table = new[]
        {
            (RefuseKey,      "Не пойду в {0}: {1}.",
                             "I will not go into the {0}: {1}."),
            (WaitNightKey,   "В {0} ночью не пойду: там сейчас опаснее всего. Подожду рассвета.",
                             "I will not go into the {0} at night: it is at its most dangerous now. I wait for dawn."),
            (WaitHealthKey,  "В {0} пойду, когда подлечусь: здоровья меньше половины.",
                             "I will go into the {0} once I have healed: my health is under half."),
            (ShortKey,       "В {0} иду ненадолго: защиты хватит примерно на {1} мин, потом вернусь.",
                             "Going into the {0} for a short while only: my protection lasts about {1} min, then I come back."),
            (FollowWarnKey,  "Ты идёшь в {0}, а {1}. Иду за тобой, но долго там не выдержу.",
                             "You are heading into the {0}, but {1}. I follow you, but I will not last long there."),
            (EquipKey,       "Надеваю {0} перед тем, как идти в {1}.",
                             "Putting on {0} before going into the {1}."),
            (DrinkFrostKey,  "Пью морозоустойчивую медовуху на границе: {0}.",
                             "Drinking a frost resistance mead at the border: {0}."),
            (DrinkFireKey,   "Пью огненное ячменное вино на границе: {0}.",
                             "Drinking the fire barley wine at the border: {0}."),
            (AvoidKey,       "Обхожу стороной: {0}.",
                             "Walking round: {0}."),
            (InsideKey,      "Я в биоме «{0}» без защиты: дальше не иду, сначала согреюсь.",
                             "I am in the {0} without protection: I go no further and warm up first."),
            (LackFrostKey,   "у меня нет защиты от мороза — замёрзну. Нужен плащ из волчьей или лосиной шкуры, волчий нагрудник или морозоустойчивая медовуха",
                             "I have no frost protection and would freeze. I need a wolf or lox cape, a wolf chest piece or frost resistance mead"),
            (LackWispKey,    "у меня нет светильника-виспа: в тумане не видно обрывов и искателей",
                             "I have no wisplight: in the mist I cannot see the cliffs and the seekers"),
            (LackFireKey,    "у меня нет защиты от огня: нужно огненное ячменное вино, лава и обугленные там не прощают",
                             "I have no fire resistance: I need the fire barley wine, the lava and the charred do not forgive"),
            (LackUnknownKey, "не могу проверить своё снаряжение",
                             "I cannot check my own gear"),
            // The biome names the lines interpolate; keys as NameKey(biome) builds them.
            ("biome.name.mountain",  "Горы",             "Mountains"),
            ("biome.name.deepnorth", "Глубокий север",   "Deep North"),
            ("biome.name.mistlands", "Туманные земли",   "Mistlands"),
            ("biome.name.ashlands",  "Пепельные земли",  "Ashlands"),
        };

        /// <summary>
        /// Returns the table array itself, not a copy.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<(string key, string fr, string en)> All()
        {
            return Table;
        }

        /// <summary>
        /// This is a linear scan in which the first row with the key wins. An unknown key comes
        /// back paired with two empty fallback texts.
        /// </summary>
        public static (string key, string fr, string en) Find(string key)
        {
            foreach (var entry in Table)
                if (entry.key == key) return entry;
            return (key, "", "");
        }

        /// <summary>The resource key of a biome's name.</summary>
        public static string NameKey(SurvivalBiome biome)
        {
            // The key is the enum member's name lowercased with the invariant culture, so it is
            // the same on every system locale. A member named DeepNorth gives
            // "biome.name.deepnorth", which must match a row in Table.
            return "biome.name." + biome.ToString().ToLowerInvariant();
        }

        /// <summary>Resolve a key to its text through the translator and fill in the arguments.
        /// Without arguments, or for a text with no placeholder, the translated text is returned
        /// as it is.</summary>
        public static string Say(string key, Func<string, string, string, string> translate, params object[] args)
        {
            if (translate == null) throw new ArgumentNullException(nameof(translate));
            var (_, fr, en) = Find(key);
            string text = translate(key, fr, en);
            // Formatting runs only when there are arguments and a brace to fill. A line with no
            // placeholders may therefore contain any characters.
            if (args == null || args.Length == 0 || text.IndexOf('{') < 0) return text;
            try
            {
                // The invariant culture keeps numbers such as the minute count from taking the
                // player's locale separators.
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text; // a translation that dropped its placeholder still reads
            }
        }

        /// <summary>The biome's name in the player's language.</summary>
        public static string Name(SurvivalBiome biome, Func<string, string, string, string> translate)
        {
            return Say(NameKey(biome), translate);
        }

        /// <summary>The missing protection as a sentence: unknown gear first, then frost, the
        /// wisp light and fire; "" when nothing is missing.</summary>
        public static string LackText(BiomeLack lack, Func<string, string, string, string> translate)
        {
            // Only one missing protection is ever named, in this order of priority. With frost and
            // wisp both missing, only the frost line is said. Flags with no line of their own,
            // such as LowHealth, give "".
            if ((lack & BiomeLack.Unknown) != 0) return Say(LackUnknownKey, translate);
            if ((lack & BiomeLack.FrostProtection) != 0) return Say(LackFrostKey, translate);
            if ((lack & BiomeLack.WispLight) != 0) return Say(LackWispKey, translate);
            if ((lack & BiomeLack.FireResistance) != 0) return Say(LackFireKey, translate);
            return "";
        }

        /// <summary>What the companion says about a readiness verdict; "" where the verdict needs
        /// no explaining.</summary>
        public static string Explain(in BiomeReadiness r, Func<string, string, string, string> translate)
        {
            // The name is resolved before the verdict is checked, even for verdicts that end up
            // saying nothing.
            string biome = Name(r.Biome, translate);
            switch (r.Verdict)
            {
                case BiomeVerdict.Wait:
                    // A wait caused by low health gets the health line. Every other wait is read
                    // as the night wait.
                    return (r.Lack & BiomeLack.LowHealth) != 0
                        ? Say(WaitHealthKey, translate, biome)
                        : Say(WaitNightKey, translate, biome);
                case BiomeVerdict.Refuse:
                    // The lack sentence fills the {1} slot of the refusal, after the biome name in
                    // {0}.
                    return Say(RefuseKey, translate, biome, LackText(r.Lack, translate));
            }
            // Any other verdict only speaks of a short trip.
            if (!r.ShortTrip) return "";
            // Two minutes of cover are held back, and the count is never under one minute. Cover
            // of 600 s gives (600 − 120) / 60 = 8 min. Cover of 150 s, or a non-finite cover,
            // gives 1 min.
            double mins = Math.Max(1, Math.Floor((BiomeReadinessRules.Finite(r.CoverSeconds) ? r.CoverSeconds - 120.0 : 0.0) / 60.0));
            return Say(ShortKey, translate, biome, mins.ToString("0", CultureInfo.InvariantCulture));
        }
    }
}
