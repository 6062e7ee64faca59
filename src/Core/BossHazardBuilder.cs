using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Builds a boss's hazard profile from his attack rows and escorts. His cloud is the attack
    /// that fires a projectile carrying the most poison; his heavy melee the melee attacks that
    /// deal at least HeavyHit; his summons, when he has escorts to bring, the attacks that fire
    /// a projectile and deal nothing themselves (a boss without escorts spawns hazards, not adds). HeavyHit was chosen here.
    /// </summary>
    public static class BossHazardBuilder
    {
        public const float HeavyHit = 60f;

        /// <summary>The damage factor of a game damage modifier (Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak).</summary>
        public static float Multiplier(byte modifier)
        {
            switch ((AtlasModifier)modifier)
            {
                case AtlasModifier.Resistant: return 0.5f;
                case AtlasModifier.Weak: return 1.5f;
                case AtlasModifier.Immune: return 0f;
                case AtlasModifier.Ignore: return 0f;
                case AtlasModifier.VeryResistant: return 0.25f;
                case AtlasModifier.VeryWeak: return 2f;
                case AtlasModifier.SlightlyResistant: return 0.75f;
                case AtlasModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }

        public static BossHazardProfile Build(string prefab, bool canSwim, float[] factors, List<BossHazardAttack> attacks,
            List<BossEscortKind> escorts, float cloudRadius, float cloudSeconds)
        {
            var profile = new BossHazardProfile
            {
                Prefab = prefab ?? "",
                CanSwim = canSwim,
                Attacks = attacks != null ? attacks.ToArray() : new BossHazardAttack[0],
                Escorts = escorts != null ? escorts.ToArray() : new BossEscortKind[0],
            };
            if (factors != null && factors.Length == 8) profile.Factors = factors;
            float cloudPoison = 0f;
            foreach (BossHazardAttack attack in profile.Attacks)
            {
                bool fires = !string.IsNullOrEmpty(attack.Projectile);
                if (fires && attack.PoisonPart > cloudPoison)
                {
                    cloudPoison = attack.PoisonPart;
                    profile.HasCloud = true;
                    profile.CloudItem = attack.Item ?? "";
                    profile.CloudAnimation = attack.Animation ?? "";
                    profile.CloudProjectile = attack.Projectile;
                }
                if (attack.IsMelee && attack.ToCharacters >= HeavyHit)
                {
                    profile.HasHeavyMelee = true;
                    profile.HeavyReach = System.Math.Max(profile.HeavyReach, attack.AttackRange);
                }
                if (fires && !(attack.ToCharacters > 0f) && profile.Escorts.Length > 0)
                {
                    profile.HasSummon = true;
                    profile.SummonRange = System.Math.Max(profile.SummonRange, System.Math.Max(attack.AiRange, attack.AttackRange));
                }
            }
            if (profile.HasCloud)
            {
                profile.CloudRadius = System.Math.Max(0f, cloudRadius);
                profile.CloudSeconds = System.Math.Max(0f, cloudSeconds);
            }
            return profile;
        }
    }
}
