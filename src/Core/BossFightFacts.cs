namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One tick of a boss fight as the director reads it: the clock; the companion's health,
    /// stamina, food and state; the boss's health, distance, attack, target, speed and sight; the
    /// commander; meads, bow and retreat; hazards, clouds and poison; summons and adds; the rest
    /// fire; and the ranged volley's band. Ratios are shares of the maximum; distances in metres.
    /// </summary>
    public struct BossFightFacts
    {
        public double Now;
        public double BossSeenAgo;
        public int FoodUnits;
        public int OtherEnemies;
        public int SummonCount;
        public int HealMeads;
        public bool CanEat;
        public bool NpcDead;
        public bool AttackBusy;
        public bool BossSeen;
        public bool BossInAttack;
        public bool BossTargetsNpc;
        public bool BossTargetsCommander;
        public bool BossSpeedKnown;
        public bool NpcBehindBoss;
        public bool CommanderPresent;
        public bool CommanderInDanger;
        public bool CommanderAttacked;
        public bool BowReady;
        public bool RetreatBlocked;
        public bool RetreatAtEdge;
        public bool HazardNear;
        public bool MeleeFirst;
        public bool SummonsBoxedIn;
        public bool DietWants;
        public bool RestFire;
        public bool AtRestFire;
        public bool RestUnavailable;
        public bool RestThreatened;
        public bool RestBuild;
        public bool RestRunning;
        public bool BossVisible;
        public bool CloudActive;
        public bool NpcSwimming;
        public bool BossSwimming;
        public bool ClearingAdds;
        public bool VolleyPathBlocked;
        public bool FightThrough;
        public float Hp;
        public float Sp;
        public float MaxHealth;
        public float WorstHit;
        public float BossHp;
        public float BossDistance;
        public float BossSpeed;
        public float CommanderDistance;
        public float CommanderHp;
        public float CommanderBossDistance;
        public float DistanceFromAltar;
        public float Standoff;
        public float SummonNearest;
        public float IdleSeconds;
        public float PermitIdleSeconds;
        public float BossRangedMin;
        public float BossRangedMax;
        public float CloudDistance;
        public float CloudRadius;
        public float CloudBossDistance;
        public float DotLeft;
        public float BossMeleeReach;
        public float RestWalkBandMeters;
        public float BossVolleyBurst;
        public float BossVolleyInterval;
    }
}
