/*
 * Declares a facts struct of worn and carried gear, mead counts and timings, night and health. It
 * also declares Flags enums for hazards, lacks and preparations, a single-action enum and a
 * verdict enum. The System import supplies the Flags attribute.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct BiomeGearFacts
    {
        public bool Known;
        public bool FrostGearWorn;
        public bool FrostGearInBag;
        public double FrostMeadActiveSeconds;
        public int FrostMeads;
        public double FrostMeadSeconds;
        public bool WispLightWorn;
        public bool WispLightInBag;
        public bool FireGearWorn;
        public bool FireGearInBag;
        public double FireMeadActiveSeconds;
        public int FireMeads;
        public double FireMeadSeconds;
        public bool HasPickaxe;
        public bool HasBlunt;
        public bool Night;
        public float HealthFraction;
        public double PlannedSeconds;
    }
    [Flags]
    public enum BiomeHazard
    {
        None = 0,
        Freezing = 1 << 0,
        Mist = 1 << 1,
        Lava = 1 << 2,
        Cliffs = 1 << 3,
        WolvesAtNight = 1 << 4,
        Drakes = 1 << 5,
        StoneGolems = 1 << 6,
        Seekers = 1 << 7,
        Charred = 1 << 8,
        BoilingSea = 1 << 9
    }
    /// <summary>
    /// Unknown is the highest of the eight bits used, with a value of 128.
    /// </summary>
    [Flags]
    public enum BiomeLack
    {
        None = 0,
        FrostProtection = 1 << 0,
        FrostCoverShort = 1 << 1,
        WispLight = 1 << 2,
        FireResistance = 1 << 3,
        FireCoverShort = 1 << 4,
        Night = 1 << 5,
        LowHealth = 1 << 6,
        Unknown = 1 << 7
    }
    /// <summary>
    /// Each BiomePrepAction member n above None matches the flag 1 &lt;&lt; (n - 1) here, because
    /// both enums list the five steps in the same order. For example, DrinkFireMead is 4 as an
    /// action and 8 as a flag.
    /// </summary>
    [Flags]
    public enum BiomePrep
    {
        None = 0,
        EquipFrostGear = 1 << 0,
        DrinkFrostMead = 1 << 1,
        EquipWispLight = 1 << 2,
        DrinkFireMead = 1 << 3,
        EquipFireGear = 1 << 4
    }
    public enum BiomePrepAction : byte
    {
        None,
        EquipFrostGear,
        DrinkFrostMead,
        EquipWispLight,
        DrinkFireMead,
        EquipFireGear
    }
    /// <summary>
    /// Ready is zero, so a default verdict reads as Ready.
    /// </summary>
    public enum BiomeVerdict : byte
    {
        Ready,
        PrepareSelf,
        Wait,
        Refuse
    }
}
