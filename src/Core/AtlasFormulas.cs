using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The combat arithmetic the matchup and the playbook read: item values at a quality, level
    /// curves, skill ranges, stamina costs, and one hit resolved through guard, resistances and
    /// armour. Skills run 0..100.
    /// The code that calls these does not state the formulas; the following were chosen here:
    /// modifier multipliers (Resistant 0.5, VeryResistant 0.25, SlightlyResistant 0.75, Weak 1.5,
    /// VeryWeak 2, SlightlyWeak 1.25, Immune/Ignore 0); armour as damage² ÷ (damage + armour);
    /// +50% damage per creature level above 1 and health × level; player random factor from
    /// 0.25–0.40 at skill 0 to 0.85–1.0 at skill 100, monsters 0.75–1.0; a finisher doubles the hit;
    /// skill cuts stamina costs by up to a third; block power grows by half at skill 100; each extra
    /// player nearby makes a creature take 30% less and the player take 4% more; world level
    /// enters only as armour (the callers add it).
    /// </summary>
    public static class AtlasFormulas
    {
        public const float MonsterSkillFactorMin = 0.75f;
        public const float MonsterSkillFactorMax = 1f;
        public const float MonsterSkillFactorMean = (MonsterSkillFactorMin + MonsterSkillFactorMax) / 2f;

        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Share of a damage kind a modifier lets through.</summary>
        public static float ModifierMultiplier(AtlasModifier modifier) => modifier switch
        {
            AtlasModifier.Resistant => 0.5f,
            AtlasModifier.VeryResistant => 0.25f,
            AtlasModifier.SlightlyResistant => 0.75f,
            AtlasModifier.Weak => 1.5f,
            AtlasModifier.VeryWeak => 2f,
            AtlasModifier.SlightlyWeak => 1.25f,
            AtlasModifier.Immune => 0f,
            AtlasModifier.Ignore => 0f,
            _ => 1f
        };

        /// <summary>A worn piece's modifiers over the wearer's: a Normal kind takes the piece's, any other keeps the one letting less through.</summary>
        public static AtlasResist MergeResist(AtlasResist resist, AtlasModPair[] mods)
        {
            if (mods == null) return resist;
            foreach (var mod in mods)
            {
                var current = resist.Get(mod.Kind);
                if (current == AtlasModifier.Normal || ModifierMultiplier(mod.Modifier) < ModifierMultiplier(current))
                    resist = resist.With(mod.Kind, mod.Modifier);
            }
            return resist;
        }

        private static int Upgrades(int quality) => Math.Max(1, quality) - 1;

        public static float ArmorValue(AtlasItem piece, int quality, int worldLevel) => piece.Armor + piece.ArmorPerLevel * Upgrades(quality);

        public static float BlockPower(AtlasItem blocker, int quality, float blockingSkill) =>
            (blocker.BlockPower + blocker.BlockPowerPerLevel * Upgrades(quality)) * (1f + 0.5f * Skill01(blockingSkill));

        public static AtlasDamage WeaponDamage(AtlasItem item, int quality, int worldLevel) => item.Damage.Plus(item.DamagePerLevel, Upgrades(quality));

        /// <summary>Damage factor of a creature level (1 = no stars).</summary>
        public static float LevelDamageFactor(int level) => 1f + 0.5f * (Math.Max(1, level) - 1);

        public static float MaxHealthAtLevel(float health, int level, int worldLevel) => health * Math.Max(1, level);

        /// <summary>Damage multiplier on hits a creature takes with this many players near.</summary>
        public static float DifficultyDamageScaleEnemy(int playersNearby) => 1f / (1f + 0.3f * (Math.Max(1, playersNearby) - 1));

        /// <summary>Damage multiplier on hits a player takes with this many players near.</summary>
        public static float DifficultyDamageScalePlayer(int playersNearby) => 1f + 0.04f * (Math.Max(1, playersNearby) - 1);

        private static float Skill01(float skill) => Math.Clamp(skill, 0f, 100f) / 100f;

        /// <summary>The random factor range of the player's hits at a weapon skill.</summary>
        public static void PlayerDamageSkillRange(float skill, out float min, out float max, out float mean)
        {
            float s = Skill01(skill);
            min = 0.25f + 0.6f * s;
            max = 0.4f + 0.6f * s;
            mean = (min + max) / 2f;
        }

        public static float AttackStamina(float baseStamina, float skill, float equipModifier, float scale) =>
            Math.Max(0f, baseStamina * (1f - Skill01(skill) / 3f) * (1f + equipModifier) * scale);

        /// <summary>A dodge roll's cost: heavier gear (a negative movement modifier) costs more.</summary>
        public static float DodgeStamina(float usage, float skill, float movementModifier, float equipModifier, float scale = 1f) =>
            Math.Max(0f, usage * (1f - Skill01(skill) / 3f) * (1f - movementModifier) * (1f + equipModifier) * scale);

        /// <summary>One swing's packet: the weapon's damage × the power's multiplier × the random factor × the level factor, doubled for a finisher.</summary>
        public static AtlasDamage OutgoingHit(in AtlasDamage damage, float attackMultiplier, float randomFactor, int level, bool finisher) =>
            damage.Scale(attackMultiplier * randomFactor * LevelDamageFactor(level) * (finisher ? 2f : 1f));

        /// <summary>Accumulated stagger that staggers a character.</summary>
        public static float StaggerThreshold(float maxHealth, float staggerFactor) => maxHealth * staggerFactor;

        /// <summary>Whole hits to bring <paramref name="health"/> to 0; Infinity when a hit does nothing.</summary>
        public static float HitsToKill(float health, float damage) => damage > 0f ? (float)Math.Ceiling(health / damage) : float.PositiveInfinity;

        public static float HitsToFill(float threshold, float perHit) => HitsToKill(threshold, perHit);

        /// <summary>
        /// One hit on a defender: scaled by both factors, then the guard (a parry needs a timed-block
        /// bonus above 1, else it resolves as a block; no block power resolves unguarded) absorbs up
        /// to its power, the resistances (with the blocker's when guarding) apply per kind, and
        /// armour (the defender's plus <paramref name="extraArmor"/>) reduces what is left.
        /// </summary>
        public static AtlasHitResult ResolveHit(in AtlasDamage packet, float staggerSelf, in AtlasDefense defense, AtlasGuard guard,
            float damageFactor, float scale, float extraArmor)
        {
            var hit = packet.Scale(damageFactor * scale);
            var r = new AtlasHitResult { Raw = hit.ToCharacters };
            if (guard == AtlasGuard.Parry && defense.TimedBlockBonus <= 1f) guard = AtlasGuard.Block;
            if (defense.BlockPower <= 0f) guard = AtlasGuard.None;
            r.Guard = guard;
            r.Parried = guard == AtlasGuard.Parry;
            var resist = defense.Resist;
            float passed = 1f;
            if (guard != AtlasGuard.None)
            {
                r.BlockPowerUsed = defense.BlockPower * (r.Parried ? defense.TimedBlockBonus : 1f);
                r.Absorbed = Math.Min(r.BlockPowerUsed, r.Raw);
                r.GuardBroken = r.Raw > r.BlockPowerUsed;
                r.GuardStagger = r.Absorbed;
                float drain = r.Parried ? defense.PerfectBlockStaminaDrain : defense.BlockStaminaDrain;
                r.StaminaCost = Math.Max(0f, drain * (1f + defense.EquipBlockStaminaModifier));
                passed = r.Raw > 0f ? (r.Raw - r.Absorbed) / r.Raw : 0f;
                resist = MergeResist(resist, defense.BlockerMods);
            }
            var left = hit.Scale(passed);
            r.AfterGuard = left.ToCharacters;
            r.HitStagger = left.Stagger * staggerSelf;
            float afterResist = left.Generic;
            for (var kind = AtlasDamageKind.Blunt; kind <= AtlasDamageKind.Spirit; kind++)
                if (kind != AtlasDamageKind.Chop && kind != AtlasDamageKind.Pickaxe)
                    afterResist += left.Get(kind) * ModifierMultiplier(resist.Get(kind));
            r.AfterResist = afterResist;
            float armor = Math.Max(0f, defense.BodyArmor + extraArmor);
            r.Final = afterResist > 0f ? afterResist * afterResist / (afterResist + armor) : 0f;
            r.Negligible = r.Final < 1f;
            return r;
        }
    }
}
