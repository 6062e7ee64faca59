/*
 * Maps a fixed set of repair sentences to intents through one static table, filled once by Build.
 * The table holds repair orders with a scope of "Tools", "Gear" or "All", a status question, and
 * RepairAllow and RepairForbid switches. Since only whole-line lookup is done, changed word order,
 * an extra word or a trailing courtesy word makes the lookup miss. TryParse never produces a
 * rejection: it either returns a stored intent or returns false.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Ремонт снаряжения по команде. Фразы русские и английские, всё строчными; запятые, точки с запятой и кавычки
    // отбрасываются, "пожалуйста"/"please"/"ты" в начале снимаются. Распознаётся только точная фраза из Build.
    // Парсер только читает строку и возвращает намерение.
    public static class RepairPhraseParser
    {
        /// <summary>
        /// The third argument carries the scope name. Amount is 0 for every repair intent in this
        /// table.
        /// </summary>
        private static DialogueIntent Order(string scope)
        {
            return new DialogueIntent(DialogueIntentKind.RepairOrder, 0, scope, null, 0f);
        }

        /// <summary>
        /// Keys are compared ordinally, so they must equal the tidied lower-case text exactly. The
        /// indexer lets a phrase repeated in a later list overwrite the earlier scope or kind.
        /// </summary>
        private static Dictionary<string, DialogueIntent> Build()
        {
            Dictionary<string, DialogueIntent> phrases = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);

            // Axe, pickaxe and general tool wording all map to the "Tools" scope.
            string[] tools = {
                "почини инструменты", "почини все инструменты", "почини все свои инструменты",
                "почини свои инструменты", "почини инструмент", "почини топор", "почини кирку",
                "почини топор и кирку", "отремонтируй инструменты", "отремонтируй свои инструменты",
                "починить инструменты",
                "почини свой инструмент", "почини свой топор", "почини мой топор", "починить топор",
                "почини свою кирку", "почини мою кирку", "починить кирку",
                "почини топорик", "починь топор", "отремонтируй топор", "отремонтируй кирку",
                "repair the axe", "repair the pickaxe", "fix the axe", "repair your tools", "repair tools",
                "fix your tools", "fix tools", "repair the tools", "repair your axe", "repair your pickaxe"
            };
            foreach (string phrase in tools)
            {
                phrases[phrase] = Order("Tools");
            }

            // Wording about equipment, weapons and armour maps to "Gear".
            string[] gear = {
                "почини снаряжение", "почини свое снаряжение", "почини оружие", "почини свое оружие",
                "почини броню", "почини свою броню", "почини лук", "почини щит", "почини шлем", "почини меч",
                "почини копье", "отремонтируй снаряжение", "отремонтируй свое снаряжение", "починить снаряжение",
                "repair your gear", "repair gear", "repair your equipment", "repair your weapons",
                "repair your weapon", "fix your gear", "fix gear"
            };
            foreach (string phrase in gear)
            {
                phrases[phrase] = Order("Gear");
            }

            // Sentences that name no particular kind of item map to "All".
            string[] all = {
                "почини все", "почини все свое", "почини вещи", "почини свои вещи", "почини все вещи",
                "отремонтируй все", "отремонтируй вещи",
                "repair everything", "repair all", "repair your things", "repair all your items",
                "fix everything"
            };
            foreach (string phrase in all)
            {
                phrases[phrase] = Order("All");
            }

            // Single words such as "износ" or "ремонт" also count as status questions, so a bare
            // "ремонт" asks about state rather than ordering a repair.
            string[] status = {
                "что с инструментами", "что со снаряжением", "что с твоим снаряжением", "что с твоими инструментами",
                "состояние инструментов", "состояние снаряжения", "в каком состоянии инструменты",
                "в каком состоянии снаряжение", "в каком состоянии твое снаряжение", "в каком состоянии твои инструменты",
                "износ", "прочность", "прочность инструментов", "прочность снаряжения", "нужен ремонт",
                "тебе нужен ремонт", "нужно ли чинить", "статус ремонта", "ремонт",
                "tool status", "gear status", "repair status", "do you need repairs", "do you need repair",
                "how is your gear", "how are your tools"
            };
            foreach (string phrase in status)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.RepairStatus, 0, "", null, 0f);
            }

            // These phrases switch repairing on its own on; they carry no scope.
            string[] allow = {
                "разрешаю чинить снаряжение", "разрешаю чинить инструменты", "разрешаю чинить",
                "разрешаю ремонт", "можешь чинить снаряжение", "можешь чинить инструменты", "можешь чинить",
                "чини снаряжение сам", "чини инструменты сам", "чини сам",
                "allow repairs", "you may repair your gear", "you can repair your gear", "you may repair",
                "repair on your own"
            };
            foreach (string phrase in allow)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.RepairAllow, 0, "", null, 0f);
            }

            // These phrases switch it off. "не чини" and "dont repair" only work because the
            // apostrophe and punctuation have already been removed.
            string[] forbid = {
                "запрещаю чинить снаряжение", "запрещаю чинить инструменты", "запрещаю чинить", "запрещаю ремонт",
                "не чини снаряжение", "не чини инструменты", "не чини сам", "не чини",
                "forbid repairs", "do not repair", "dont repair", "do not repair your gear", "dont repair your gear",
                "do not repair on your own"
            };
            foreach (string phrase in forbid)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.RepairForbid, 0, "", null, 0f);
            }

            return phrases;
        }

        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null)
            {
                return false;
            }
            // Punctuation goes first, so "repair 'tools'" becomes "repair tools" before lookup.
            string text = normalized.Replace(",", "").Replace(";", "").Replace("\"", "").Replace("«", "")
                .Replace("»", "").Replace("'", "");
            // Loops because one Replace pass turns three spaces into two.
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            text = text.Trim();
            // Each prefix is removed at most once, in this order. "пожалуйста ты почини топор"
            // becomes "почини топор" and matches, while "ты пожалуйста почини топор" keeps
            // "пожалуйста" and misses.
            if (text.StartsWith("пожалуйста ", StringComparison.Ordinal))
            {
                text = text.Substring("пожалуйста ".Length);
            }
            if (text.StartsWith("please ", StringComparison.Ordinal))
            {
                text = text.Substring("please ".Length);
            }
            if (text.StartsWith("ты ", StringComparison.Ordinal))
            {
                text = text.Substring("ты ".Length);
            }
            DialogueIntent intent;
            // Unlisted text returns false with result left at its default.
            if (!Phrases.TryGetValue(text, out intent))
            {
                return false;
            }
            result = DialogueParseResult.Parsed(intent);
            return true;
        }
    }
}
