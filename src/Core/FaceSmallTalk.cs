using System;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Простейшие разговорные случаи — приветствие, благодарность, прощание, похвала, извинение, согласие.
    // Они не относятся к управлению напарником, поэтому парсер намерений их штатно отклонял, и без
    // модели речи напарник не «узнавал» даже привет (ревью replay 5: «привет напарник» не опознано).
    // Теперь их распознаёт само игровое чувство — как реакцию «тут ли ты», — а язык разбирает модель
    // речи: её определительный этап отдаёт такие реплики сюда, а ответ составляется по здешнему опыту.
    // Отрывки и встречи между людьми в обширную речь не превращаем: чем длиннее реплика, тем меньше
    // в ней привычного мирного набора (правило, выведенное из ревью replay-03).
    public static class FaceSmallTalk
    {
        /// <summary>
        /// Every entry must already be in folded form (lowercase, single spaces, е rather than ё,
        /// no punctuation), because Classify compares it ordinally with the folded phrase. An entry
        /// in any other form can never match.
        /// </summary>
        private static readonly string[] Greetings =
        {
            "привет", "приветик", "привет напарник", "привет друг", "всем привет",
            "здравствуй", "здравствуйте", "здорово", "добрый день", "доброе утро", "добрый вечер",
            "приветствую", "салют", "хай", "ку", "эй", "эй напарник",
            "hi", "hello", "hey"
        };

        private static readonly string[] Thanks =
        {
            "спасибо", "спасибо тебе", "спасибо большое", "благодарю", "спасибо напарник",
            "спс", "пасиб", "thanks", "thank you"
        };

        // Похвала — без нее реакция на «молодец» съедалась дежурной репликой или бормотанием (ревью 5).
        private static readonly string[] Praise =
        {
            "молодец", "ты молодец", "умница", "ты лучший", "ты крут", "ты крутой",
            "красава", "красавчик", "супер", "класс", "круто", "отлично", "отлично сработано",
            "хорошая работа", "отличная работа", "так держать", "good job", "well done", "nice"
        };

        private static readonly string[] Acks =
        {
            "ок", "окей", "ладно", "хорошо", "понял", "понятно", "принято", "ясно",
            "угу", "ага", "ok", "okay", "got it"
        };

        private static readonly string[] Farewells =
        {
            "пока", "пока пока", "до встречи", "до свидания", "увидимся", "бывай", "до скорого",
            "bye", "see you"
        };

        private static readonly string[] Apologies =
        {
            "извини", "прости", "сорри", "извиняюсь", "прости пожалуйста", "извини пожалуйста", "sorry"
        };

        // Осаднение: «не понимаю, что делать дальше?» — чистое непонимание, на него нужен ответ помощью
        // по здешним возможностям, а не отступление (ревью replay-03).
        private static readonly string[] Confused =
        {
            "не понимаю", "не понял", "я не понял", "что", "чего", "а", "хм", "помощь", "help",
            "и что дальше", "что дальше", "что теперь"
        };

        // «Ты тут?» — чистый окрик без действия; без него обычный диалог оставлял напарника молчаком
        // (качество ревью 5: 6 из 7). Отвечает само чувство: узнало и назвалось тремя словами.
        private static readonly string[] Here =
        {
            "ты тут", "ты здесь", "ты меня слышишь", "слышишь", "слышишь меня", "ау", "алло"
        };

        // Реплики-ответы по видам случая. Текст — словарь диалога (идёт на русском и английском языке).
        // Индексы соответствуют массивам выше: приветствие, благодарность, похвала, согласие,
        // прощание, извинение, осаднение, окрик.
        private static readonly CoreLine[][] Answers = DialogueReplyTexts.SmallTalk;

        /// <summary>
        /// This counter is shared by all kinds, so the variant picked for one kind depends on how
        /// many replies of any kind came before it.
        /// </summary>
        private static int turn;

        // Ответ-реплика, если фраза — чистое разговорное устройство; null, если речь не про нас
        // (тогда фразу обрабатывают определители намерений и модель речи).
        public static string Reply(string phrase)
        {
            int kind = Classify(phrase);
            if (kind < 0)
            {
                return null;
            }

            // Pools follow Classify's group order. An empty pool would make the modulo below
            // divide by zero.
            CoreLine[] pool = Answers[kind];
            // Masking clears the sign bit once turn overflows: int.MinValue masks to 0, so the
            // index never goes negative. With a pool of 3, turn 5 picks index 2.
            return CoreText.Text(pool[(turn++ & int.MaxValue) % pool.Length]);
        }

        // Вид случая: 0 приветствие, 1 благодарность, 2 похвала, 3 согласие, 4 прощание, 5 извинение,
        // 6 осаднение, 7 окрик; -1 — фраза не разговорное устройство.
        public static int Classify(string phrase)
        {
            string folded = Fold(phrase);
            // Null, blank or punctuation-only input folds to empty. Anything over 40 folded
            // characters is never small talk.
            if (folded.Length == 0 || folded.Length > 40)
            {
                return -1;
            }

            // This order fixes the kind numbers and must match DialogueReplyTexts.SmallTalk. A
            // phrase listed in two groups goes to the earlier one.
            string[][] groups = { Greetings, Thanks, Praise, Acks, Farewells, Apologies, Confused, Here };
            for (int g = 0; g < groups.Length; g++)
            {
                foreach (string word in groups[g])
                {
                    // The whole phrase has to match, so "привет напарник как дела" does not match
                    // "привет".
                    if (string.Equals(word, folded, StringComparison.Ordinal))
                    {
                        return g;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Only a space or a hyphen separates words. Other punctuation is dropped without a gap, so
        /// "Пока-пока!" gives "пока пока" but "привет,друг" gives "приветдруг".
        /// </summary>
        private static string Fold(string phrase)
        {
            var builder = new StringBuilder();
            bool separator = false;
            string text = (phrase ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                // This runs after lowercasing, so Ё already arrives here as ё.
                char ch = text[i] == 'ё' ? 'е' : text[i];
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                    separator = false;
                }
                else if (ch == ' ' || ch == '-')
                {
                    // A run of separators collapses into one space, and the result never starts
                    // with one.
                    if (!separator && builder.Length > 0)
                    {
                        builder.Append(' ');
                    }

                    separator = true;
                }
            }

            // This removes the space left by a trailing separator, as in "привет -".
            return builder.ToString().Trim();
        }
    }
}
