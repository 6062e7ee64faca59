using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The short/full/detail triple of one status, with localized auxiliary glue.
    // The caller passes a translate delegate (key, ru, en) so this stays free of
    // the mod's localization assets and remains testable without Unity.
    public static class ActivityStatusPresenter
    {
        /// <summary>
        /// The delegate gets the key plus both built-in wordings, so it can fall back to them when
        /// the key has no translation.
        /// </summary>
        public delegate string Translate(string key, string ru, string en);

        public const int MaximumBrief = 110;

        static string L(Translate translate, ActivityText text)
        {
            // An empty key means there is nothing to say: the result is "" and translate is not
            // called.
            return text.Key.Length == 0 ? "" : translate(text.Key, text.Ru, text.En);
        }

        public static string Headline(ActivityStatus status, Translate translate)
        {
            // The text comes from Effective, while the Stuck and Working checks read Reason. For
            // Stuck this gives, for example, "Stuck: Cannot reach the target: no path".
            string text = L(translate, ActivityStatusTexts.Headline(status.Effective, status.Cause));
            // A stuck venture keeps its detailed "why" — the reason line only names it.
            if (status.Reason == ActivityReason.Stuck)
                return L(translate, ActivityStatusTexts.Headline(ActivityReason.Stuck, ActivityCause.None)) + ": " + text;
            // While working, name the kind too: "Выполняю поручение: добыча и доставка в сундук".
            if (status.Reason == ActivityReason.Working && status.Task != ActivityTask.None)
                text += ": " + L(translate, ActivityStatusTexts.Task(status.Task));
            return text;
        }

        // One short sentence for the companion to say out loud.
        public static string Brief(ActivityStatus status, Translate translate)
        {
            string text = Headline(status, translate);
            // The result never exceeds MaximumBrief. A 150-character headline becomes 107
            // characters plus "…", 108 in all.
            return text.Length > MaximumBrief ? text.Substring(0, MaximumBrief - 3) + "…" : text;
        }

        // The headline, what the companion said last, what happens next, what the player
        // must do, the weather note. Every part after the headline is optional.
        public static string Full(ActivityStatus status, Translate translate, bool includeDetail = true)
        {
            ActivityReason reason = status.Effective;
            var builder = new StringBuilder(Headline(status, translate)).Append('.');
            if (includeDetail && status.Detail.Length > 0)
                builder.Append(' ').Append(translate("status.glue.detail", "Что я сказал последним", "Last executor message")).Append(": ").Append(status.Detail);
            // A detail that already ends with a full stop gets no second one.
            if (builder[builder.Length - 1] != '.')
                builder.Append('.');
            // When Reason is Stuck, the "next" line speaks for being stuck, not for Effective.
            string next = L(translate, ActivityStatusTexts.Next(status.Reason == ActivityReason.Stuck ? ActivityReason.Stuck : reason, status.Cause, status.MayContinueTask));
            if (next.Length > 0)
                builder.Append(' ').Append(translate("status.glue.next", "Дальше", "Next")).Append(": ").Append(next).Append('.');
            string need = L(translate, ActivityStatusTexts.Need(reason, status.Cause));
            // The stuck request is used only when Effective has no request of its own.
            if (need.Length == 0 && status.Reason == ActivityReason.Stuck)
                need = L(translate, ActivityStatusTexts.Need(ActivityReason.Stuck, ActivityCause.None));
            if (need.Length > 0)
                builder.Append(' ').Append(translate("status.glue.need", "Нужно от тебя", "I need from you")).Append(": ").Append(need).Append('.');
            string weather = L(translate, ActivityStatusTexts.Weather(status.Weather));
            if (weather.Length > 0)
                builder.Append(' ').Append(char.ToUpperInvariant(weather[0])).Append(weather.Substring(1)).Append('.');
            // The note is left out while working or following, since those already imply the task
            // goes on.
            if (status.TaskPreserved && reason != ActivityReason.Working && reason != ActivityReason.FollowingPlayer)
                builder.Append(' ').Append(translate("status.glue.kept", "Поручение и его прогресс сохранены.", "The task and its progress are kept."));
            return builder.ToString();
        }

        // The auxiliary glue blocks, for the locale file and the dump.
        public static System.Collections.Generic.IEnumerable<ActivityText> GlueDefaults()
        {
            // These keys and texts must match the literals in Full, or the locale file and the
            // spoken text drift apart.
            yield return new ActivityText("status.glue.detail", "Что я сказал последним", "Last executor message");
            yield return new ActivityText("status.glue.next", "Дальше", "Next");
            yield return new ActivityText("status.glue.need", "Нужно от тебя", "I need from you");
            yield return new ActivityText("status.glue.kept", "Поручение и его прогресс сохранены.", "The task and its progress are kept.");
        }
    }
}
