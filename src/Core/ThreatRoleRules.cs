using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure classification of a hostile target by its prefab name, health and attack kind; no Unity object.
    public static class ThreatRoleRules
    {
        // The health line between ordinary and brute.
        public const float BruteHealth = 500f;

        /// <summary>
        /// Tokens are lower case because CleanName lowers the name. They match as substrings, so
        /// any name containing one counts.
        /// </summary>
        private static readonly string[] ShamanTokens = { "shaman", "mage", "witch", "cultist", "summoner", "kvastur" };
        private static readonly string[] ArcherTokens = { "archer", "ranged", "arbalest" };
        private static readonly string[] BruteTokens = { "brute", "troll", "golem", "lox", "abomination", "jotun", "seekerbrute" };

        private static bool Has(string lower, string[] tokens)
        {
            for (int i = 0; i < tokens.Length; i++)
                if (lower.IndexOf(tokens[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // The prefab name without the "(Clone)" suffix, trimmed and in lower case.
        public static string CleanName(string prefab)
        {
            string text = prefab ?? "";
            // Everything from "(Clone)" onward is dropped, not just the suffix.
            int clone = text.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) text = text.Substring(0, clone);
            return text.Trim().ToLowerInvariant();
        }

        // Name tokens first, then the attack record: a ranged attacker below the brute health counts
        // as archer, a health at or above it as brute.
        public static ThreatRole Classify(string prefab, float health, bool rangedAttacker, bool boss)
        {
            if (boss) return ThreatRole.Boss;
            string name = CleanName(prefab);
            // Order matters: a name with both a shaman and an archer token counts as Shaman.
            if (Has(name, ShamanTokens)) return ThreatRole.Shaman;
            // The !(>=) form makes a NaN health count as below the line, so a ranged attacker with
            // unknown health is an Archer.
            if (Has(name, ArcherTokens) || (rangedAttacker && !(health >= BruteHealth))) return ThreatRole.Archer;
            // A NaN health never makes a Brute by health alone.
            if (Has(name, BruteTokens) || health >= BruteHealth) return ThreatRole.Brute;
            return ThreatRole.Normal;
        }
    }

    // Target priority bonus against a group: archers first, then casters, then brutes. A lone
    // opponent gets no bonus.
    public static class TargetPriorityRules
    {
        public const float ArcherBonus = 3f;
        public const float ShamanBonus = 2.5f;
        public const float BruteBonus = 1f;
        public const float FullBonusDistance = 14f;

        // Full bonus within FullBonusDistance, fading to zero at twice that distance.
        public static float Bonus(ThreatRole role, int opponents, float distance)
        {
            // Fewer than two opponents give no bonus for any role.
            if (opponents < 2) return 0f;
            float bonus;
            switch (role)
            {
                case ThreatRole.Archer: bonus = ArcherBonus; break;
                case ThreatRole.Shaman: bonus = ShamanBonus; break;
                case ThreatRole.Brute: bonus = BruteBonus; break;
                default: bonus = 0f; break;
            }
            // Boss and Normal get no bonus.
            if (bonus <= 0f) return 0f;
            // An unknown or negative distance gets the full bonus.
            if (float.IsNaN(distance) || distance < 0f) return bonus;
            // For example, an archer at 21 m gets 3 * (1 - 7/14) = 1.5. From 28 m on, it gets 0.
            return distance <= FullBonusDistance
                ? bonus
                : bonus * Math.Max(0f, 1f - (distance - FullBonusDistance) / FullBonusDistance);
        }

        public static string Describe(ThreatRole role)
        {
            switch (role)
            {
                case ThreatRole.Archer: return "archer";
                case ThreatRole.Shaman: return "shaman/caster";
                case ThreatRole.Brute: return "brute";
                case ThreatRole.Boss: return "boss";
                default: return "ordinary";
            }
        }
    }
}
