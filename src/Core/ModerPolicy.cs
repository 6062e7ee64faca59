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
    /// None is 0, so a zeroed abort stops nothing.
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
        /// Enough is 0, so a zeroed verdict reports enough ammunition.
        /// </summary>
        Enough = 0,
        Tight,
        Short,
        /// <summary>No ammunition of any kind.</summary>
        Empty,
    }

    /// <summary>
    /// The cone holds no height: its origin and direction lie on the X–Z plane only.
    /// </summary>
    public struct ModerCone
    {
        /// <summary>
        /// A zeroed cone is inactive.
        /// </summary>
        public bool Active;
        public BossAirAttack Kind;
        public float X;
        public float Z;
        public float DirX;
        public float DirZ;
        public float Range;
        /// <summary>
        /// HalfAngle and HalfWidth are both carried. This struct does not say which of the two a
        /// given Kind uses.
        /// </summary>
        public float HalfAngle;
        public float HalfWidth;
    }

    /// <summary>
    /// In a zeroed order Why is null, Shaped is false and Move is None.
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
        /// <summary>
        /// This is a string, so it can be null.
        /// </summary>
        public string Why;
        public ModerCone Cone;
    }

    /// <summary>
    /// A zeroed self reads as not freezing, with no meads and no ammunition.
    /// </summary>
    public struct ModerSelf
    {
        public bool InFrostBiome;
        public bool FrostProtected;
        public bool Freezing;
        public bool NearFire;
        public int FrostMeads;
        public int Ammo;
        public bool RefillOn;
        /// <summary>
        /// Counted only while RefillOn is true.
        /// </summary>
        public int RefillLeft;
        public float ArrowDamage;
        public string AmmoName;
    }

    public struct ModerStandSpot
    {
        public CampaignPoint Point;
        public bool Usable;
    }

    /// <summary>
    /// A zeroed tick has BossSeen false and no bow or melee.
    /// </summary>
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
        /// <summary>
        /// BossHp over BossMaxHealth gives the share left: 750 of 3000 is 0.25. BossMaxHealth must
        /// be above zero before dividing.
        /// </summary>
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
        /// <summary>
        /// The number of harassers. HarasserAimedId and its distance describe the one aimed at.
        /// </summary>
        public int Harassers;
        public int HarasserAimedId;
        public float HarasserAimedDistance;
        public CampaignPoint HighGround;
    }
}
