/*
 * Describes what the Moder fight asks of the body each frame, and the tunable numbers it plays by.
 * ModerMove, ModerAbort and ModerAmmoVerdict name the chosen movement, a reason to give up and how
 * the ammunition stands. ModerCone, ModerOrder, ModerSelf, ModerStandSpot and ModerTickFacts
 * bundle one frame's danger cone, order, own state and world readings. ModerPolicy holds its
 * defaults in mutable public fields, and Valid folds a separate range check for each field into
 * one bool. Because of that, a single out-of-range edit turns the whole policy invalid.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the decision wanted from the body this frame.</summary>
    public enum ModerMove : byte
    {
        /// <summary>Words only, keep swinging.</summary>
        None = 0,
        /// <summary>Along the ground ring, off the beam.</summary>
        SideStep,
        OutFromUnder,
        /// <summary>Out of the cone without giving up the arrow.</summary>
        Flank,
        KeepAway,
        /// <summary>Carry the fight to a harasser, then the boss.</summary>
        HighGround,
        ToFire,
        StandAtFire,
    }

    /// <summary>
    /// None is 0, so a ModerOrder with a default Abort carries no abort reason.
    /// </summary>
    public enum ModerAbort : byte
    {
        None = 0,
        OutOfArrows,
        Freezing,
    }

    /// <summary>Ammo the body means to spend.</summary>
    public enum ModerAmmoVerdict : byte
    {
        /// <summary>
        /// Enough is 0, so a default verdict reads as enough. The values climb with the shortage up
        /// to Empty = 3.
        /// </summary>
        Enough = 0,
        Tight,
        Short,
        /// <summary>No ammunition of any kind.</summary>
        Empty,
    }

    /// <summary>
    /// Position and direction have only X and Z, so the cone lies flat on the ground plane with no
    /// height.
    /// </summary>
    public struct ModerCone
    {
        public bool Active;
        public BossAirAttack Kind;
        public float X;
        public float Z;
        public float DirX;
        public float DirZ;
        public float Range;
        public float HalfAngle;
        public float HalfWidth;
    }

    /// <summary>
    /// Cone is a struct field, so each order carries its own copy of the cone rather than a shared
    /// one.
    /// </summary>
    public struct ModerOrder
    {
        public bool Shaped;
        public bool AllowAttack;
        public bool HarasserTarget;
        public BossAirWeapon Weapon;
        public ModerMove Move;
        public CampaignPoint Target;
        public float Stop;
        public bool Run;
        public ModerAbort Abort;
        public string Why;
        public ModerCone Cone;
    }

    public struct ModerSelf
    {
        public bool InFrostBiome;
        public bool FrostProtected;
        public bool Freezing;
        public bool NearFire;
        public int FrostMeads;
        public int Ammo;
        public bool RefillOn;
        public int RefillLeft;
        public float ArrowDamage;
        public string AmmoName;
    }

    public struct ModerStandSpot
    {
        public CampaignPoint Point;
        public bool Usable;
    }

    public struct ModerTickFacts
    {
        public double Now;
        public BossFightOrder Order;
        public bool BossSeen;
        public bool BossTargetsNpc;
        public CampaignPoint Npc;
        public CampaignPoint Boss;
        public CampaignPoint Altar;
        public float BossDistance;
        public float BossHp;
        public float BossMaxHealth;
        public BossAirFacts Air;
        public ModerSelf Self;
        public float Hp;
        public float Sp;
        public bool HasBow;
        public bool HasMelee;
        public bool FireKnown;
        public bool AtFire;
        public CampaignPoint Fire;
        public int Harassers;
        public int HarasserAimedId;
        public float HarasserAimedDistance;
        public CampaignPoint HighGround;
    }

    /// <summary>
    /// The numbers the Moder fight rules play by: the breath and volley cones, dodging, where to
    /// stand, when to melee on the ground and when to give up. Distances in metres, angles in
    /// degrees, health and stamina as shares of the maximum (0..1), times in seconds.
    /// </summary>
    public sealed class ModerPolicy
    {
        // Breath and volley cones.
        public float BreathRange = 30f;
        public float BreathSweep = 20f;
        /// <summary>
        /// Valid lets BreathSpread be zero, but every other breath and volley number must be above
        /// zero.
        /// </summary>
        public float BreathSpread = 5f;
        public float BreathHalfWidth = 2f;
        public float VolleyRange = 40f;
        public float VolleyHalfAngle = 15f;
        public float VolleyHalfWidth = 4f;

        // Dodging out of a cone.
        public float DodgeMargin = 1f;
        public float MinSideStep = 3f;
        /// <summary>
        /// Valid requires MaxSideStep &gt;= MinSideStep. Raising MinSideStep to 12 while
        /// MaxSideStep stays at 10 makes the whole policy invalid.
        /// </summary>
        public float MaxSideStep = 10f;
        public float RollLength = 4f;
        public double DodgeHoldSeconds = 1.5;
        /// <summary>
        /// As a share, this must lie in 0..1 inclusive.
        /// </summary>
        public float DodgeRunStamina = 0.25f;

        // Arrows.
        public float HitRate = 0.5f;
        /// <summary>
        /// TightShare must be at least 1; the default is 1.5.
        /// </summary>
        public float TightShare = 1.5f;
        public int MinStartArrows = 50;
        public double NoArrowsNoMeleeSeconds = 30.0;
        public double NoArrowsAirSeconds = 60.0;

        // Flight and landing.
        public double DefaultGroundSeconds = 20.0;
        public float LandedAltitude = 3f;
        public float KeepAwayDistance = 15f;
        public float UnderRadius = 8f;
        public float OutFromUnderStep = 4f;

        // High ground to shoot from.
        public float StandRingNear = 10f;
        /// <summary>
        /// StandRingFar must be at least StandRingNear, and StandHeadings must be at least 1. With
        /// the defaults, the ring spans 10 to 20 m over 8 headings.
        /// </summary>
        public float StandRingFar = 20f;
        public int StandHeadings = 8;
        public float StandMinGain = 2f;
        public float StandWalkMax = 30f;
        public float StandAltarMax = 50f;
        public float StandBossMin = 12f;
        public float StandWalkCost = 0.1f;
        public float StandLullDistance = 20f;
        public float StandStamina = 0.4f;

        // Frost.
        public int MaxWarmUps = 3;
        public double FreezeGiveUpSeconds = 60.0;
        public double WarmHoldSeconds = 10.0;
        public double ColdBlameSeconds = 10.0;

        // Melee while he is on the ground.
        public float MeleeHealth = 0.6f;
        public float MeleeKeepHealth = 0.4f;
        public float MeleeStamina = 0.5f;
        public float MeleeKeepStamina = 0.25f;
        public double MeleeMinWindow = 5.0;
        public double TakeoffWarnSeconds = 2.0;
        public float MeleeWalkFrom = 4f;
        public float FlankDistance = 6f;
        public float FlankTolerance = 2f;
        /// <summary>
        /// FrontHalfAngle must be in (0, 180], so 180 passes and 181 fails.
        /// </summary>
        public float FrontHalfAngle = 60f;
        public float ClawRange = 6f;
        public float GroundBowMargin = 4f;

        // Harassers (other enemies on the companion).
        public float BossCloseDistance = 10f;
        public float HarasserReach = 8f;
        /// <summary>
        /// HarasserLeave must be at least HarasserReach. With reach at 8, a leave distance of 8 or
        /// more passes, but 7 fails.
        /// </summary>
        public float HarasserLeave = 12f;
        public double HarasserMaxSeconds = 20.0;
        public double HarasserCooldownSeconds = 30.0;
        public float HarasserCreditHealth = 0.5f;
        /// <summary>
        /// The credit count may be 0 but not negative.
        /// </summary>
        public int HarasserCredit = 2;

        /// <summary>Every number finite and in range; the fight refuses a policy that is not.</summary>
        public bool Valid =>
            Pos(BreathRange) && Pos(BreathSweep) && NonNeg(BreathSpread) && Pos(BreathHalfWidth)
            && Pos(VolleyRange) && Pos(VolleyHalfAngle) && Pos(VolleyHalfWidth)
            && NonNeg(DodgeMargin) && Pos(MinSideStep) && MaxSideStep >= MinSideStep && Pos(RollLength)
            && NonNeg(DodgeHoldSeconds) && Share(DodgeRunStamina)
            && Pos(HitRate) && HitRate <= 1f && TightShare >= 1f && MinStartArrows >= 0
            && NonNeg(NoArrowsNoMeleeSeconds) && NonNeg(NoArrowsAirSeconds)
            && Pos(DefaultGroundSeconds) && NonNeg(LandedAltitude) && Pos(KeepAwayDistance) && Pos(UnderRadius) && Pos(OutFromUnderStep)
            && Pos(StandRingNear) && StandRingFar >= StandRingNear && StandHeadings >= 1 && NonNeg(StandMinGain)
            && Pos(StandWalkMax) && Pos(StandAltarMax) && NonNeg(StandBossMin) && NonNeg(StandWalkCost)
            && NonNeg(StandLullDistance) && Share(StandStamina)
            && MaxWarmUps >= 0 && Pos(FreezeGiveUpSeconds) && NonNeg(WarmHoldSeconds) && NonNeg(ColdBlameSeconds)
            && Share(MeleeHealth) && Share(MeleeKeepHealth) && Share(MeleeStamina) && Share(MeleeKeepStamina)
            && NonNeg(MeleeMinWindow) && NonNeg(TakeoffWarnSeconds) && NonNeg(MeleeWalkFrom)
            && Pos(FlankDistance) && NonNeg(FlankTolerance) && Pos(FrontHalfAngle) && FrontHalfAngle <= 180f
            && Pos(ClawRange) && NonNeg(GroundBowMargin)
            && Pos(BossCloseDistance) && Pos(HarasserReach) && HarasserLeave >= HarasserReach
            && NonNeg(HarasserMaxSeconds) && NonNeg(HarasserCooldownSeconds) && Share(HarasserCreditHealth) && HarasserCredit >= 0;

        /// <summary>
        /// Ints and floats widen to double, so one helper covers every field. NaN and infinity are
        /// rejected before the sign test, because +infinity &gt; 0 would otherwise pass.
        /// </summary>
        private static bool Pos(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0;
        private static bool NonNeg(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0;
        /// <summary>
        /// Share is NonNeg with an upper bound of 1, so both 0 and 1 pass.
        /// </summary>
        private static bool Share(double v) => NonNeg(v) && v <= 1;
    }
}
