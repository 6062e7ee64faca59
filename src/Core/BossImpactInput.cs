namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the impact rules are told about one boss attack: its shape and distance, the seconds
    /// until it triggers and where that time came from, how sure it is, whether the wind-up is
    /// still pending, whether the hit can be dodged, and for a projectile its speed, angle and
    /// bursts (or the summon it launches), for an area the damaging spawn it leaves behind.
    /// </summary>
    public struct BossImpactInput
    {
        public BossAttackShape Shape;
        public BossImpactSource Source;
        public float Distance;
        public float TriggerIn;
        public float Uncertainty;
        public bool Pending;
        public bool Dodgeable;
        public bool Summon;
        public float ProjectileSpeed;
        public float LaunchAngle;
        public int Bursts;
        public float BurstInterval;
        public float SpawnDelay;
        public bool SpawnHurts;
        public float SpawnDuration;
        public float SpawnHitInterval;
    }
}
