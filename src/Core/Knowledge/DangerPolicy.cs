namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

// The thresholds that classify a creature by its health and attack damage.
public static class DangerPolicy
{
    public const float DeadlyDamage = 80f;
    public const float DeadlyHealth = 1200f;
    public const float HighDamage = 40f;
    public const float HighHealth = 400f;
    public const float ModerateDamage = 15f;
    public const float ModerateHealth = 100f;

    // A boss needs either 1500 health or 60 damage a swing to be deadly;
    // otherwise it is high.
    public const float BossDeadlyHealth = 1500f;
    public const float BossDeadlyDamage = 60f;

    public static DangerLevel Classify(
        float health, float maxAttackDamage, bool boss, int attackCount)
    {
        // Checked first, so a boss is never Unknown, Low or Harmless; with zero stats it is still
        // High.
        if (boss)
        {
            return health >= BossDeadlyHealth || maxAttackDamage >= BossDeadlyDamage
                ? DangerLevel.Deadly
                : DangerLevel.High;
        }

        // Unknown needs all three non-positive; health alone is enough to classify.
        if (health <= 0f && maxAttackDamage <= 0f && attackCount <= 0)
        {
            return DangerLevel.Unknown;
        }

        // A creature without known attacks is classified by health alone.
        if (maxAttackDamage <= 0f && attackCount <= 0)
        {
            // Only this path yields Harmless; with an attack the floor is Low.
            return health >= DeadlyHealth
                ? DangerLevel.Deadly
                : health >= HighHealth
                    ? DangerLevel.High
                    : health >= ModerateHealth
                        ? DangerLevel.Moderate
                        : DangerLevel.Harmless;
        }

        // Either stat alone lifts the level: 90 damage with 50 health is Deadly.
        if (maxAttackDamage >= DeadlyDamage || health >= DeadlyHealth)
        {
            return DangerLevel.Deadly;
        }
        if (maxAttackDamage >= HighDamage || health >= HighHealth)
        {
            return DangerLevel.High;
        }
        if (maxAttackDamage >= ModerateDamage || health >= ModerateHealth)
        {
            return DangerLevel.Moderate;
        }

        return DangerLevel.Low;
    }
}
