/*
 * Holds the thresholds and per-kind tables for companion remarks and turns a CompanionRemark into
 * spoken text through CompanionTalkTexts. CooldownSeconds, Priority, Major and IsEvent are
 * independent switch lookups on CompanionRemarkKind. Text picks a talk key from the remark's kind,
 * detail and subkind; for a defeated boss it searches BossChainData.Steps for that boss and for
 * the next one in order.
 */
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The conditions spelled out: cooldowns, priorities, and how a remark becomes
    // text. The MonoBehaviour owns the clock reads and the speech object.
    public static class CompanionRemarkRules
    {
        // Hurt below 35% health, recovered again above 60%.
        public const float HurtBelow = 0.35f;
        public const float RecoverAbove = 0.6f;
        public const int AmmoLowAt = 5;
        public const int AmmoRearm = 15;
        public const int PendingCapacity = 4;
        public const int BaselineCapacity = 512;
        public const double StateTtlSeconds = 20.0;
        public const double EventTtlSeconds = 300.0;

        /// <summary>
        /// Returns seconds per kind. AmmoLow reuses EventTtlSeconds, which is 300; BossDefeated is
        /// 0; every kind without a case, such as None, gets 600.
        /// </summary>
        public static double CooldownSeconds(CompanionRemarkKind kind)
        {
            switch (kind)
            {
                case CompanionRemarkKind.LowHealth: return 90.0;
                case CompanionRemarkKind.AmmoLow: return CompanionRemarkRules.EventTtlSeconds;
                case CompanionRemarkKind.AmmoOut: return 180.0;
                case CompanionRemarkKind.BossDefeated: return 0.0;
                case CompanionRemarkKind.NightFalling: return 900.0;
                // Each dungeon found is reported on its own.
                case CompanionRemarkKind.DungeonFound: return 30.0;
                default: return 600.0;
            }
        }

        /// <summary>
        /// Ranks kinds from 0 for LowHealth to 5, which every unlisted kind shares, NightFalling
        /// included.
        /// </summary>
        public static int Priority(CompanionRemarkKind kind)
        {
            switch (kind)
            {
                case CompanionRemarkKind.LowHealth: return 0;
                case CompanionRemarkKind.AmmoOut: return 1;
                case CompanionRemarkKind.BossDefeated: return 2;
                case CompanionRemarkKind.AmmoLow: return 3;
                case CompanionRemarkKind.DungeonFound: return 4;
                default: return 5;
            }
        }

        /// <summary>
        /// These three kinds hold exactly the Priority values 0, 1 and 2.
        /// </summary>
        public static bool Major(CompanionRemarkKind kind)
        {
            return kind == CompanionRemarkKind.LowHealth || kind == CompanionRemarkKind.AmmoOut
                || kind == CompanionRemarkKind.BossDefeated;
        }

        // A fact about the world rather than a lasting state.
        public static bool IsEvent(CompanionRemarkKind kind)
        {
            return kind == CompanionRemarkKind.BossDefeated || kind == CompanionRemarkKind.DungeonFound;
        }

        /// <summary>
        /// russian only affects the boss names taken from BossChainStep; all other wording goes
        /// through t. Unlisted kinds and a boss detail that matches no step both return "".
        /// </summary>
        public static string Text(CompanionRemark remark, TalkTranslate t, bool russian = true)
        {
            switch (remark.Kind)
            {
                case CompanionRemarkKind.LowHealth:
                    return CompanionTalkTexts.Text(t, "talk.remark.lowhealth", remark.Number);
                case CompanionRemarkKind.AmmoLow:
                    // Only a Detail of exactly "bolts" (case-sensitive) picks the bolt wording; ""
                    // or any other value picks arrows.
                    return CompanionTalkTexts.Text(t,
                        remark.Detail == "bolts" ? "talk.remark.ammolow.bolts" : "talk.remark.ammolow.arrows",
                        remark.Number);
                case CompanionRemarkKind.AmmoOut:
                    return CompanionTalkTexts.Text(t,
                        remark.Detail == "bolts" ? "talk.remark.ammoout.bolts" : "talk.remark.ammoout.arrows");
                case CompanionRemarkKind.NightFalling:
                    return CompanionTalkTexts.Text(t, "talk.remark.night");
                case CompanionRemarkKind.DungeonFound:
                {
                    // Crypt and Cave have their own keys; None and any other subkind use the
                    // generic dungeon key. Number and Compass are passed as arguments to the text.
                    string key = remark.Subkind == MapMarkerSubkind.Crypt ? "talk.remark.crypt"
                        : remark.Subkind == MapMarkerSubkind.Cave ? "talk.remark.cave"
                        : "talk.remark.dungeon";
                    return CompanionTalkTexts.Text(t, key, remark.Number, remark.Compass);
                }
                case CompanionRemarkKind.BossDefeated:
                {
                    // The defeated boss by name, then the next boss in the chain, if any.
                    BossChainStep step = null;
                    // Takes the first step whose DefeatKey equals Detail, ignoring case.
                    foreach (BossChainStep candidate in BossChainData.Steps)
                        if (string.Equals(candidate.DefeatKey, remark.Detail,
                            System.StringComparison.OrdinalIgnoreCase)) { step = candidate; break; }
                    if (step == null) return "";
                    string reported = CompanionTalkTexts.Text(t, "talk.remark.boss",
                        CompanionTalkAnswers.BossName(step, russian));
                    BossChainStep next = null;
                    // Finds the smallest Order greater than the defeated step's, whatever the list
                    // order. With orders 1, 2 and 3 and step 1 defeated, next is step 2. If the
                    // defeated step has the highest Order, next stays null and the "last boss"
                    // sentence is appended.
                    foreach (BossChainStep candidate in BossChainData.Steps)
                        if (candidate.Order > step.Order && (next == null || candidate.Order < next.Order))
                            next = candidate;
                    return reported + (next != null
                        ? CompanionTalkTexts.Text(t, "talk.remark.boss.next",
                            CompanionTalkAnswers.BossName(next, russian))
                        : CompanionTalkTexts.Text(t, "talk.remark.boss.last"));
                }
                default:
                    return "";
            }
        }
    }
}
