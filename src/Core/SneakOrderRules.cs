/*
 * Maps a spoken amount to one of three sneak levels and supplies fixed replies and level names for
 * each level, with keys built from the level's member name. It holds no state, so its methods can
 * be called in any order.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure, engine-free policy for the commander's command to sneak: the level an
    /// amount selects, the replies to the order and the level names.
    /// </summary>
    public static class SneakOrderRules
    {
        /// <summary>
        /// Replies for when sneaking is switched off in the settings; they are the same whatever
        /// level was asked for.
        /// </summary>
        public const string DisabledRussian = "Скрытный шаг выключен в настройках движения, поэтому приказ не принят.";
        public const string DisabledEnglish = "Sneaking is switched off in the movement settings, so the order is not accepted.";
        // Two or more is the always-sneak level, one the quiet level, anything else the neutral order.
        public static SneakOrder FromAmount(int amount)
        {
            // Example: 2 and 40 both give Sneak.
            if (amount >= 2) return SneakOrder.Sneak;
            // 1 gives Quiet; 0 and any negative amount fall through to None.
            return amount == 1 ? SneakOrder.Quiet : SneakOrder.None;
        }

        /// <summary>
        /// True for Quiet and for Sneak, meaning any order other than the neutral one.
        /// </summary>
        public static bool Told(SneakOrder order) { return order != SneakOrder.None; }

        /// <summary>
        /// Only Sneak means crouching all the time; by its reply text, Quiet crouches only in
        /// certain situations.
        /// </summary>
        public static bool Always(SneakOrder order) { return order == SneakOrder.Sneak; }
        /// <summary>
        /// Lowercased member name: Quiet gives sneak.set.quiet, and LevelKey below gives
        /// sneak.level.quiet.
        /// </summary>
        public static string Key(SneakOrder order) { return "sneak.set." + order.ToString().ToLowerInvariant(); }
        public static string LevelKey(SneakOrder order) { return "sneak.level." + order.ToString().ToLowerInvariant(); }

        public static string Russian(SneakOrder order)
        {
            // None and any value not listed take the default reply, which is normal pace.
            switch (order)
            {
                case SneakOrder.Quiet: return "Хорошо, иду тихо: пригибаюсь рядом со спящими врагами и когда крадёшься ты.";
                case SneakOrder.Sneak: return "Хорошо, крадусь: иду пригнувшись, пока не скажешь иначе. В бою и при опасности встаю в полный рост.";
                default: return "Хорошо, иду обычным шагом. Вплотную к спящему врагу всё равно пригнусь.";
            }
        }

        public static string English(SneakOrder order)
        {
            // As in Russian: None and any value not listed fall to the normal-pace reply.
            switch (order)
            {
                case SneakOrder.Quiet: return "All right, I move quietly: I crouch near sleeping enemies and whenever you crouch.";
                case SneakOrder.Sneak: return "All right, I sneak: I walk crouched until you tell me otherwise. In a fight or danger I stand up.";
                default: return "All right, I walk at a normal pace. I will still crouch right next to a sleeping enemy.";
            }
        }

        // The short level names.
        public static string LevelRussian(SneakOrder order)
        {
            // Short forms of the level names; the default covers None and any value not listed.
            switch (order)
            {
                case SneakOrder.Quiet: return "иду тихо (пригибаюсь рядом со спящими врагами)";
                case SneakOrder.Sneak: return "крадусь (иду пригнувшись)";
                default: return "обычный шаг";
            }
        }

        public static string LevelEnglish(SneakOrder order)
        {
            // English short forms, with the same default as the Russian ones.
            switch (order)
            {
                case SneakOrder.Quiet: return "moving quietly (crouching near sleeping enemies)";
                case SneakOrder.Sneak: return "sneaking (walking crouched)";
                default: return "normal pace";
            }
        }
    }
}
