/*
 * Recognizes orders that allow or forbid gear upgrades, in Russian and English, and optionally
 * which piece of gear they concern. The noun table feeds an alternation that is built into four
 * anchored regular expressions at type load. TryParse cleans the text, tries the allow patterns
 * before the forbid patterns, and turns a match into a RepairAllow or RepairForbid intent whose
 * resource is the prefix plus the target's enum name. TryRead reverses that step, reading the
 * target back out of such an intent. Questions, overlong text and timed-out matches give false.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Recognises the permission ON and permission OFF orders for the gear
    /// upgrade, optionally naming the piece of gear.
    /// </summary>
    public static class GearUpgradePhraseParser
    {
        /// <summary>
        /// Marks a resource string as carrying an upgrade target; TryRead accepts only resources
        /// that start with it.
        /// </summary>
        public const string ResourcePrefix = "upgrade|";

        /// <summary>
        /// An optional possessive or quantifier word before the noun, with its trailing space.
        /// "все" is both an owner word and a noun, so "улучшай все" and "улучшай все снаряжение"
        /// both match.
        /// </summary>
        const string OwnerRu = @"(?:(?:свое|свой|свою|свои|твое|твой|твою|твои|надетое|надетый|надетую|надетые|все|всю|весь) )?";
        const string OwnerEn = @"(?:(?:your|the|all your|all of your) )?";
        /// <summary>
        /// An optional trailing word saying the companion acts alone, with its leading space. It
        /// can follow the noun or come straight after the verb.
        /// </summary>
        const string Self = @"(?: (?:сам|сама|самостоятельно|yourself|on your own))?";
        /// <summary>
        /// Sorts the nouns longest first, with ordinal order breaking ties, so the alternation
        /// tries "weapons" before "weapon" and the pattern text is the same on every run.
        /// Regex.Escape keeps a noun from being read as pattern syntax.
        /// </summary>
        static string Alternatives()
        {
            var items = new List<string>(Nouns.Keys);
            items.Sort(delegate(string a, string b)
            {
                return b.Length == a.Length ? string.CompareOrdinal(a, b) : b.Length.CompareTo(a.Length);
            });
            for (int i = 0; i < items.Count; i++) items[i] = Regex.Escape(items[i]);
            return string.Join("|", items);
        }
        /// <summary>
        /// Must stay declared above NounAlternatives. Static fields initialize in text order, and
        /// Alternatives reads this table, which would still be null if it were declared later.
        /// </summary>
        static readonly Dictionary<string, GearUpgradeTarget> Nouns =
            new Dictionary<string, GearUpgradeTarget>(StringComparer.Ordinal)
        {
            { "снаряжение", GearUpgradeTarget.Gear }, { "снаряжения", GearUpgradeTarget.Gear },
            { "экипировку", GearUpgradeTarget.Gear }, { "экипировка", GearUpgradeTarget.Gear },
            { "экипировки", GearUpgradeTarget.Gear }, { "вещи", GearUpgradeTarget.Gear },
            { "снарягу", GearUpgradeTarget.Gear }, { "амуницию", GearUpgradeTarget.Gear },
            { "обмундирование", GearUpgradeTarget.Gear }, { "шмот", GearUpgradeTarget.Gear },
            { "все", GearUpgradeTarget.Gear }, { "надетое", GearUpgradeTarget.Gear },
            { "gear", GearUpgradeTarget.Gear }, { "equipment", GearUpgradeTarget.Gear }, { "things", GearUpgradeTarget.Gear }, { "everything", GearUpgradeTarget.Gear },
            { "оружие", GearUpgradeTarget.Weapon }, { "weapon", GearUpgradeTarget.Weapon }, { "weapons", GearUpgradeTarget.Weapon },
            { "броню", GearUpgradeTarget.Armor }, { "броня", GearUpgradeTarget.Armor },
            { "доспехи", GearUpgradeTarget.Armor }, { "доспех", GearUpgradeTarget.Armor },
            { "armor", GearUpgradeTarget.Armor }, { "armour", GearUpgradeTarget.Armor },
            { "меч", GearUpgradeTarget.Sword }, { "мечи", GearUpgradeTarget.Sword }, { "клинок", GearUpgradeTarget.Sword }, { "sword", GearUpgradeTarget.Sword },
            { "топор", GearUpgradeTarget.Axe }, { "секиру", GearUpgradeTarget.Axe }, { "axe", GearUpgradeTarget.Axe },
            { "дубину", GearUpgradeTarget.Club }, { "дубинку", GearUpgradeTarget.Club },
            { "булаву", GearUpgradeTarget.Club }, { "палицу", GearUpgradeTarget.Club },
            { "club", GearUpgradeTarget.Club }, { "mace", GearUpgradeTarget.Club },
            { "копье", GearUpgradeTarget.Spear }, { "spear", GearUpgradeTarget.Spear },
            { "нож", GearUpgradeTarget.Knife }, { "кинжал", GearUpgradeTarget.Knife }, { "knife", GearUpgradeTarget.Knife }, { "dagger", GearUpgradeTarget.Knife },
            { "лук", GearUpgradeTarget.Bow }, { "bow", GearUpgradeTarget.Bow },
            { "арбалет", GearUpgradeTarget.Crossbow }, { "crossbow", GearUpgradeTarget.Crossbow },
            { "алебарду", GearUpgradeTarget.Polearm }, { "атгейр", GearUpgradeTarget.Polearm }, { "polearm", GearUpgradeTarget.Polearm }, { "atgeir", GearUpgradeTarget.Polearm },
            { "щит", GearUpgradeTarget.Shield }, { "shield", GearUpgradeTarget.Shield },
            { "шлем", GearUpgradeTarget.Helmet }, { "helmet", GearUpgradeTarget.Helmet },
            { "нагрудник", GearUpgradeTarget.Chest }, { "кирасу", GearUpgradeTarget.Chest },
            { "кольчугу", GearUpgradeTarget.Chest }, { "chest armor", GearUpgradeTarget.Chest }, { "chestplate", GearUpgradeTarget.Chest },
            { "поножи", GearUpgradeTarget.Legs }, { "штаны", GearUpgradeTarget.Legs },
            { "leggings", GearUpgradeTarget.Legs }, { "leg armor", GearUpgradeTarget.Legs },
            { "плащ", GearUpgradeTarget.Cape }, { "накидку", GearUpgradeTarget.Cape }, { "cape", GearUpgradeTarget.Cape }, { "cloak", GearUpgradeTarget.Cape }
        };
        static readonly string NounAlternatives = Alternatives();

        /// <summary>
        /// Caps matching time; a match that runs past it throws RegexMatchTimeoutException, which
        /// TryParse turns into false.
        /// </summary>
        static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Example: "я разрешаю тебе улучшать свое оружие сам" matches as "я ", "разрешаю", "тебе
        /// ", "улучшать", owner "свое ", noun "оружие", then " сам". The bare "улучшай" also
        /// matches, with no noun.
        /// </summary>
        static readonly Regex AllowRu = new Regex(
            @"\A(?:я )?(?:(?:разрешаю|можешь|можно|даю (?:тебе )?право|даю добро) (?:тебе )?(?:самому |сам )?(?:улучшать|прокачивать|апгрейдить)|улучшай)(?: " + OwnerRu + "(?<noun>" + NounAlternatives + "))?" + Self + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Forbid forms, such as "не улучшай броню" or "хватит прокачивать оружие".
        /// </summary>
        static readonly Regex ForbidRu = new Regex(
            @"\A(?:я )?(?:запрещаю (?:тебе )?(?:улучшать|прокачивать)|не (?:улучшай|прокачивай)|не надо (?:улучшать|прокачивать)|нельзя (?:улучшать|прокачивать)|хватит (?:улучшать|прокачивать)|больше не (?:улучшай|прокачивай))(?: " + OwnerRu + "(?<noun>" + NounAlternatives + "))?" + Self + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Two branches share the group name "noun": "you can upgrade your sword" fills it in the
        /// first branch, and "allow armor upgrades" fills it in the second.
        /// </summary>
        static readonly Regex AllowEn = new Regex(
            @"\A(?:(?:you may|you can|i allow you to|feel free to) upgrade(?: " + OwnerEn + "(?<noun>" + NounAlternatives + "))?" + Self + @"|allow (?:(?<noun>" + NounAlternatives + @") )?upgrades)\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// "upgrad(?:e|ing)" covers both "dont upgrade" and "stop upgrading"; "forbid gear
        /// upgrades" uses the second branch.
        /// </summary>
        static readonly Regex ForbidEn = new Regex(
            @"\A(?:(?:do not|dont|never|stop) upgrad(?:e|ing)(?: " + OwnerEn + "(?<noun>" + NounAlternatives + "))?" + Self + @"|forbid (?:(?<noun>" + NounAlternatives + @") )?upgrades)\z",
            RegexOptions.CultureInvariant, Limit);

        public static bool TryParse(string normalized, string raw, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // Text over 160 characters is refused before any regex runs.
            if (normalized == null || normalized.Length > 160) return false;
            // A raw text ending in "?", ignoring trailing whitespace, counts as a question rather
            // than an order and yields false. A null raw skips this check.
            if (raw != null && raw.TrimEnd().EndsWith("?", StringComparison.Ordinal)) return false;
            // Same punctuation, spacing and hedge stripping as the sibling parsers; 11, 7 and 3
            // are the hedge lengths with their space.
            string t = normalized.Replace(",", "").Replace(";", "").Replace("\"", "")
                                 .Replace("«", "").Replace("»", "").Replace("'", "");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            t = t.Trim();
            if (t.StartsWith("пожалуйста ", StringComparison.Ordinal)) t = t.Substring(11);
            if (t.StartsWith("please ", StringComparison.Ordinal)) t = t.Substring(7);
            if (t.StartsWith("ты ", StringComparison.Ordinal)) t = t.Substring(3);
            bool allow; Match match;
            try {
                // Tried in the order Russian allow, English allow, Russian forbid, English forbid;
                // the first success sets match and allow.
                if ((match = AllowRu.Match(t)).Success || (match = AllowEn.Match(t)).Success)
                    allow = true;
                else if ((match = ForbidRu.Match(t)).Success || (match = ForbidEn.Match(t)).Success)
                    allow = false;
                else return false;
            } catch (RegexMatchTimeoutException) { return false; }
            // With no noun the target stays Gear, so "stop upgrading" concerns all gear.
            GearUpgradeTarget target = GearUpgradeTarget.Gear; Group noun = match.Groups["noun"];
            // The captured text is looked up in the same table the alternation was built from to
            // get its target; a failed lookup rejects the phrase.
            if (noun.Success && !Nouns.TryGetValue(noun.Value, out target)) return false;
            // Example: "allow sword upgrades" gives RepairAllow with resource "upgrade|Sword".
            result = DialogueParseResult.Parsed(new DialogueIntent(
                allow ? DialogueIntentKind.RepairAllow : DialogueIntentKind.RepairForbid, 0,
                ResourcePrefix + target.ToString(), null, 0f, false));
            return true;
        }
        public static bool TryRead(DialogueIntent intent, out GearUpgradeTarget target)
        {
            // Every early return leaves target as Gear.
            target = GearUpgradeTarget.Gear;
            if (intent.Kind != DialogueIntentKind.RepairAllow
                && intent.Kind != DialogueIntentKind.RepairForbid) return false;
            // A null resource is read as empty and then fails the prefix check.
            string value = intent.Resource ?? "";
            if (!value.StartsWith(ResourcePrefix, StringComparison.Ordinal)) return false;
            // Parses the name case-sensitively. IsDefined rejects numbers with no named member,
            // and the digit test rejects numeric text such as "upgrade|2" even when 2 is a defined
            // value. For "upgrade|" alone the parse fails first, so the character after the prefix
            // is never indexed.
            return Enum.TryParse(value.Substring(ResourcePrefix.Length), false, out target)
                && Enum.IsDefined(typeof(GearUpgradeTarget), target)
                && !char.IsDigit(value[ResourcePrefix.Length]);
        }
    }
}
