using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Supplies readiness boss kits from the chain gear data: the open gear tier,
    /// the armor and weapon values at that tier, the boss's attacks and its
    /// plannable resist meads.
    /// </summary>
    public sealed class BossChainReadiness : IReadinessBossKnowledge
    {
        /// <summary>
        /// One shared instance; the class keeps no state.
        /// </summary>
        public static readonly BossChainReadiness Instance = new BossChainReadiness();

        /// <summary>
        /// Multiplier from the open tier's chest-plus-legs armor to the reachable
        /// armor.
        /// </summary>
        public const float ReachableArmorFactor = 1.5f;

        /// <summary>
        /// Weapon value used when no gear tier yields one.
        /// </summary>
        public const float StarterWeapon = 20f;

        /// <summary>
        /// Reachable armor before any gear tier is open.
        /// </summary>
        public const float StarterArmor = 12f;

        public bool TryGetBossKit(string id, ICollection<string> keys, out ReadinessBossKit kit)
        {
            // kit is always assigned, even when false is returned.
            kit = new ReadinessBossKit();
            BossChainStep boss = BossChainData.Find(id);
            if (boss == null)
            {
                return false;
            }

            int open = OpenTier(boss, keys);
            kit.Id = boss.Prefab;
            kit.Health = boss.Health;
            kit.OpenTier = open;

            // Armor: the open tier's chest plus legs; the reachable armor scales
            // it, or uses the starter value before any tier is open.
            kit.KitArmor = open > 0 ? ArmorOf(BossChainGearSlot.Chest, open, boss) + ArmorOf(BossChainGearSlot.Legs, open, boss) : 0f;
            kit.ReachableArmor = open > 0 ? kit.KitArmor * ReachableArmorFactor : StarterArmor;

            // Weapons: at the open tier, and at the boss's minimum gear tier
            // when that is lower.
            kit.KitWeapon = WeaponOf(open, boss);
            // When MinGearTier or open is 0 or less, the loop in WeaponOf does not run and
            // StarterWeapon comes back.
            kit.FloorWeapon = WeaponOf(Math.Min(boss.Prep.MinGearTier, open), boss);

            foreach (BossChainAttack attack in boss.Prep.AttackList)
            {
                ReadinessBossAttack pattern = new ReadinessBossAttack { Name = attack.Name, IntervalSeconds = attack.IntervalSeconds };
                for (int i = 0; i < pattern.Damage.Length && i < BossChainGear.DamageTypes.Length; i++)
                {
                    // Copies by damage-type name, since the two arrays may order types
                    // differently. Every chain damage type must also appear in
                    // ReadinessBossSurvival.DamageTypes.
                    pattern.Damage[Array.IndexOf(ReadinessBossSurvival.DamageTypes, BossChainGear.DamageTypes[i])] = attack.DamageOf(i);
                }

                kit.Attacks.Add(pattern);
            }

            foreach (string mead in boss.Prep.ResistMeads)
            {
                // Meads that are not plannable, and meads of other kinds, are left out. The map is
                // keyed by mead name.
                if (!BossChainProgression.Plannable(mead, boss))
                {
                    continue;
                }

                BossMeadKind kind = BossMeadRules.KindOf(mead);
                if (kind == BossMeadKind.PoisonResist)
                {
                    kit.ResistMeads[mead] = "poison";
                }
                else if (kind == BossMeadKind.FrostResist)
                {
                    kit.ResistMeads[mead] = "frost";
                }
                else if (kind == BossMeadKind.FireResist)
                {
                    kit.ResistMeads[mead] = "fire";
                }
            }

            return true;
        }

        /// <summary>
        /// Deepest gear tier (up to 5) whose gate boss comes before the given boss
        /// and is recorded in <paramref name="keys"/>, stopping at the first tier
        /// that fails.
        /// </summary>
        public static int OpenTier(BossChainStep boss, ICollection<string> keys)
        {
            // Tiers open in sequence, so a failing tier 2 keeps tier 3 closed. Null keys skip the
            // defeat check, leaving only chain order as the limit. Example: tiers 1–3 gated before
            // the boss and recorded, tier 4 not, gives 3.
            int open = 0;
            for (int tier = 1; tier <= 5; tier++)
            {
                BossChainStep gate = BossChainData.Find(BossChainGear.GateOf(tier));
                if (gate == null || gate.Order >= boss.Order || (keys != null && !keys.Contains(gate.DefeatKey)))
                {
                    break;
                }

                open = tier;
            }

            return open;
        }

        private static float ArmorOf(BossChainGearSlot slot, int tier, BossChainStep boss)
        {
            // A tier with no piece for the slot falls back to the next lower tier; the result is 0
            // when no tier has one.
            for (int ti = tier; ti >= 1; ti--)
            {
                BossChainGearPiece piece = BossChainGear.Best(slot, ti, boss);
                if (piece != null)
                {
                    return piece.Armor;
                }
            }

            return 0f;
        }

        private static float WeaponOf(int tier, BossChainStep boss)
        {
            for (int ti = tier; ti >= 1; ti--)
            {
                BossChainGearPiece best = BossChainGear.Best(BossChainGearSlot.Weapon, ti, boss);
                if (best == null)
                {
                    continue;
                }

                // The floor is 67% of the best weapon's value against this boss. Example: a best
                // of 30 gives a floor of 20.1, so a candidate worth 25 qualifies and one worth 18
                // does not.
                float floor = BossChainGear.WeaponValue(best, boss) * 0.67f;
                float floorDamage = float.PositiveInfinity;
                foreach (BossChainGearPiece candidate in BossChainGear.For(BossChainGearSlot.Weapon, ti))
                {
                    if (BossChainGear.WeaponValue(candidate, boss) + 1e-3f < floor)
                    {
                        continue;
                    }

                    // Raw damage, not weighted by the boss's multipliers; the smallest qualifying
                    // sum wins.
                    float damage = 0f;
                    for (int i = 0; i < BossChainGear.DamageTypes.Length; i++)
                    {
                        damage += candidate.DamageOf(i);
                    }

                    floorDamage = Math.Min(floorDamage, damage);
                }

                if (!float.IsInfinity(floorDamage))
                {
                    return floorDamage;
                }

                // When no candidate qualifies, the starter value comes back without trying lower
                // tiers.
                return StarterWeapon;
            }

            return StarterWeapon;
        }
    }
}
