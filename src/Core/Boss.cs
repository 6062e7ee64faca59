/*
 * Declares byte-backed enums for abort causes, air attacks, air phases, weapons, attack shapes and
 * block actions. It also declares structs for air facts, one attack row and a block decision, and
 * has no methods.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BossAbortCause : byte
    {
        None,
        Dead,
        OutOfFood,
        TooCostly,
        CommanderDanger,
        TooManyEnemies,
        Hazard,
        NoProgress,
        Exhausted,
        Survival,
        Outmatched
    }
    public enum BossAirAttack : byte
    {
        None,
        Breath,
        Volley,
        Melee,
        Taunt,
        Other
    }
    public struct BossAirFacts
    {
        public bool Known;
        public bool Flying;
        public float Altitude;
        public float FacingX;
        public float FacingZ;
        public BossAirAttack Attack;
        public float AttackRange;
        public float AttackAngle;
        public float AttackRayWidth;
    }
    public enum BossAirPhase : byte
    {
        Unknown,
        Airborne,
        Grounded
    }
    public enum BossAirWeapon : byte
    {
        Any,
        Ranged,
        Melee
    }
    /// <summary>
    /// Shots is an int while the other numbers are floats. A default row has zero damage, ranges
    /// and shots, and Projectile false.
    /// </summary>
    public struct BossAttackRow
    {
        public float Damage;
        public float Multiplier;
        public bool Projectile;
        public float AttackRange;
        public float AiRange;
        public float AiInterval;
        public float AiRangeMin;
        public int Shots;
    }
    public enum BossAttackShape : byte
    {
        None,
        Melee,
        Area,
        Projectile
    }
    /// <summary>
    /// Legacy is member zero, so a default or unset block action reads as Legacy, not Wait.
    /// </summary>
    public enum BossBlockAction : byte
    {
        Legacy,
        Wait,
        Hold,
        Release,
        Abandon
    }
    /// <summary>
    /// Weak and Why are strings that default to null, while the float timings and amounts default
    /// to zero.
    /// </summary>
    public struct BossBlockDecision
    {
        public BossBlockAction Action;
        public float RaiseIn;
        public float HoldFor;
        public float Lead;
        public bool Timed;
        public bool Partial;
        public string Weak;
        public float StaminaNeeded;
        public float DamageThrough;
        public string Why;
    }
}
