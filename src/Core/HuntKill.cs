/*
 * Declares hunt targeting and shooting types: reject reasons, risk classes, chase verdicts, drop
 * rows, a shot record with its outcome, and hold-fire modes. Every enum here is byte-backed with a
 * zero member.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a candidate creature may not be chosen as the hunt target.</summary>
    public enum HuntReject : byte
    {
        None = 0,
        Dead = 1,
        Player = 2,
        Tamed = 3,
        Boss = 4,
        NotWanted = 5,
        TooFar = 6,
        OutsideSense = 7,
        Dangerous = 8,
        InWater = 9,
        NotVisible = 10,
        LevelTooHigh = 11,
        OutsideLeash = 12,
        Blacklisted = 13,
        InvalidData = 14,
        Hostile = 15,
        OutsideReach = 16,
    }

    /// <summary>
    /// Values rise from Harmless to Forbidden, and Calm is a second name for Harmless at 0.
    /// </summary>
    public enum HuntRiskClass : byte
    {
        Harmless = 0,
        Cautious = 1,
        Dangerous = 2,
        Forbidden = 3,
        Calm = Harmless,
    }

    public enum HuntChaseVerdict : byte
    {
        Continue = 0,
        AbandonTime = 1,
        AbandonDistance = 2,
        AbandonLost = 3,
        AbandonOutpaced = 4,
    }

    /// <summary>
    /// A default row has a null item, Min, Max and Chance at 0, and every flag false.
    /// </summary>
    public struct HuntDropRow
    {
        public string Item;
        public int Min;
        public int Max;
        public float Chance;
        public bool LevelMultiplier;
        public bool OnePerPlayer;
        public bool DontScale;
        public bool LevelMultiplierNotAmount;
    }

    /// <summary>
    /// A zeroed shot has Number 0 and outcome Pending; At and AtSeconds are two separate double
    /// fields.
    /// </summary>
    public struct HuntShot
    {
        public int Number;
        public double At;
        public double AtSeconds;
        public float Distance;
        public float PreySpeed;
        public float Draw;
        public float HealthBefore;
        public HuntShotOutcome Outcome;
    }

    public enum HuntShotOutcome : byte
    {
        Pending = 0,
        Hit = 1,
        Miss = 2,
    }

    public enum HoldFireMode : byte
    {
        None = 0,
        DefendOnly = 1,
        Skip = 2,
    }
}
