using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The player-chosen combat stance, a thin policy layer above the companion's combat behaviour.
    // Self-defence stays on under every stance; the stance only shapes which fights the companion
    // starts or joins, whether it chases and which weapon it prefers.
    public static class CombatStanceRules
    {
        /// <summary>
        /// Must match the number of stance values for FromInt to accept them all.
        /// </summary>
        public const int Count = 6;
        public const float KeepDistanceMin = 5f;
        public const float KeepDistanceMax = 9f;

        public static CombatStance FromInt(int raw)
        {
            // Anything out of 0..Count-1 falls back to Balanced rather than failing.
            return raw >= 0 && raw < Count ? (CombatStance)raw : CombatStance.Balanced;
        }

        // Whether a first-aggression tactic may run given the stance. Passive, GuardCommander and
        // HoldFire never attack first; the other stances keep the player's choice.
        public static bool EffectiveAttackFirst(CombatStance stance, bool attackFirst)
        {
            // The player's attackFirst choice is ignored for these three stances.
            switch (stance)
            {
                case CombatStance.Passive:
                case CombatStance.GuardCommander:
                    return false;
                case CombatStance.HoldFire:
                    return false;
                default:
                    return attackFirst;
            }
        }

        // Whether the companion does not chase: GuardCommander never chases, every other stance keeps
        // the player's choice.
        public static bool EffectiveNoChase(CombatStance stance, bool noChase)
        {
            // The stance can only add the no-chase rule, never lift it.
            return stance == CombatStance.GuardCommander || noChase;
        }

        // Whether an enemy that threatens the commander counts as a commander foe for a companion
        // with this stance: every stance but Passive counts it.
        public static bool EffectiveAllyThreat(CombatStance stance, bool threatensCommander)
        {
            // Under Passive, a threat to the commander does not make the enemy a commander foe.
            return stance != CombatStance.Passive && threatensCommander;
        }

        // Whether the stance allows the companion to begin a fight on its own. Passive,
        // GuardCommander and HoldFire begin none.
        public static bool MayStartFight(CombatStance stance)
        {
            switch (stance)
            {
                case CombatStance.Passive:
                case CombatStance.GuardCommander:
                case CombatStance.HoldFire:
                    return false;
                default:
                    return true;
            }
        }

        // Whether the companion may enter a fight another character already runs: Passive never.
        public static bool MayJoinFight(CombatStance stance)
        {
            return stance != CombatStance.Passive;
        }

        // Self-defence stays on under every stance.
        public static bool KeepsSelfDefence(CombatStance stance)
        {
            // The stance is not read. Every value, including unknown ones, keeps self-defence on.
            return true;
        }

        public static bool PrefersRanged(CombatStance stance) { return stance == CombatStance.Ranged; }
        public static bool ForcesMelee(CombatStance stance) { return stance == CombatStance.Melee; }
        public static bool KeepsDistance(CombatStance stance) { return stance == CombatStance.Ranged; }

        // Whether a melee engagement is allowed under the stance/weapon situation.
        public static bool MeleeAllowed(CombatStance stance, bool rangedUsable)
        {
            // Melee is blocked only under Ranged while a ranged weapon is usable. Out of ammo,
            // Ranged falls back to melee.
            return stance != CombatStance.Ranged || !rangedUsable;
        }

        // Whether a ranged-fighting companion steps back: under Ranged, with a usable ranged weapon in
        // hand, not attacking, and the enemy closer than 5 m.
        public static bool ShouldStepBack(CombatStance stance, float enemyDistance,
                                          bool rangedWeaponInHand, bool canShoot, bool attacking)
        {
            // 5 m equals KeepDistanceMin. A NaN or negative distance never causes a step back.
            return KeepsDistance(stance) && rangedWeaponInHand && canShoot
                && !attacking && !float.IsNaN(enemyDistance)
                && enemyDistance >= 0f && enemyDistance < 5f;
        }

        // Key per stance.
        public static string Key(CombatStance stance)
        {
            // For example, GuardCommander gives "stance.guardcommander". Renaming a stance value
            // changes its key.
            return "stance." + stance.ToString().ToLowerInvariant();
        }

        public static string Russian(CombatStance stance)
        {
            switch (stance)
            {
                case CombatStance.Passive: return "пассивная: в драку не лезу и чужую не начинаю; защищаюсь только по обычному правилу самообороны";
                case CombatStance.Ranged: return "дальний бой: предпочитаю лук или арбалет с подходящими стрелами или болтами и держу дистанцию; врукопашную только без боеприпасов";
                case CombatStance.Melee: return "ближний бой: бьюсь оружием ближнего боя, даже когда у меня есть лук";
                case CombatStance.GuardCommander: return "прикрываю тебя: держусь рядом, сам бой не начинаю и далеко не преследую";
                case CombatStance.HoldFire: return "не открываю огонь: бой первым не начинаю, отвечаю только тем, кто напал на меня или на тебя";
                // Balanced and any unlisted value share this text.
                default: return "обычная: сам выбираю оружие и поведение по ситуации";
            }
        }

        public static string English(CombatStance stance)
        {
            switch (stance)
            {
                case CombatStance.Passive: return "passive: I do not start or join fights; I defend myself only by the usual self-defence rule";
                case CombatStance.Ranged: return "ranged: I prefer a bow or crossbow with matching arrows or bolts and keep my distance; melee only when I am out of ammunition";
                case CombatStance.Melee: return "melee: I fight with melee weapons even when I carry a bow";
                case CombatStance.GuardCommander: return "guarding you: I stay close, I do not start fights and I do not chase far";
                case CombatStance.HoldFire: return "holding fire: I never open a fight, I answer only those who attacked me or you";
                // Balanced and any unlisted value share this text.
                default: return "balanced: I choose weapon and behaviour by the situation";
            }
        }

        public static string SetRussian(CombatStance stance) => "Боевая стойка: " + Russian(stance) + ".";
        public static string SetEnglish(CombatStance stance) => "Combat stance: " + English(stance) + ".";
    }
}
