/*
 * Declares byte- and ushort-backed enums for attacks, biomes, damage, factions, items, skills and
 * modifiers, plus two structs for hit results and defense and a static class of constants. The
 * System import supplies the Flags attribute used by the two bit-set enums.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// None is member 3, not 0, so a default AtlasAttackType is Horizontal, not None.
    /// </summary>
    public enum AtlasAttackType : byte
    {
        Horizontal, Vertical, Projectile, None, Area, TriggerProjectile
    }
    public enum AtlasBiome : byte
    {
        Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands,
        DeepNorth, Ocean
    }
    /// <summary>
    /// Each flag is one shifted left by the matching AtlasBiome position, so a biome's bit is 1
    /// &lt;&lt; (int)biome. Mountain is 3 in AtlasBiome and 8 here; Ocean is 8 there and 256 here.
    /// Nine of the ushort's sixteen bits are used.
    /// </summary>
    [Flags]
    public enum AtlasBiomeSet : ushort
    {
        None = 0,
        Meadows = 1 << 0,
        BlackForest = 1 << 1,
        Swamp = 1 << 2,
        Mountain = 1 << 3,
        Plains = 1 << 4,
        Mistlands = 1 << 5,
        AshLands = 1 << 6,
        DeepNorth = 1 << 7,
        Ocean = 1 << 8
    }
    public enum AtlasDamageKind : byte
    {
        Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit
    }
    /// <summary>
    /// BlockerMods is an array, so copying this struct copies only the reference, and both copies
    /// share the same array elements.
    /// </summary>
    public struct AtlasDefense
    {
        public float BodyArmor;
        public AtlasResist Resist;
        public float MaxHealth;
        public float StaggerFactor;
        public float StaggerBar;
        public float BlockPower;
        public float TimedBlockBonus;
        public AtlasModPair[] BlockerMods;
        public float BlockStaminaDrain;
        public float PerfectBlockStaminaDrain;
        public float PerfectBlockStaminaRegen;
        public float EquipBlockStaminaModifier;
        public float Stamina;
    }
    public enum AtlasFaction : byte
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters,
        SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, DeepNorth,
        PlayerSpawned, TrainingDummy
    }
    public enum AtlasGuard : byte
    {
        None, Block, Parry
    }
    public struct AtlasHitResult
    {
        public AtlasGuard Guard;
        public bool Parried;
        public bool GuardBroken;
        public float Raw;
        public float BlockPowerUsed;
        public float Absorbed;
        public float StaminaCost;
        public float GuardStagger;
        public float AfterGuard;
        public float AfterResist;
        public float Final;
        public float HitStagger;
        public bool Negligible;
    }
    public enum AtlasItemType : byte
    {
        OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Torch, Tool,
        Shield, Helmet, Chest, Legs, Shoulder, Utility, Trinket, Ammo,
        AmmoNonEquipable, Consumable
    }
    public enum AtlasLoadoutSlot : byte
    {
        Default, RandomWeapon, RandomArmor, RandomShield, Set, RandomItem
    }
    public enum AtlasModifier : byte
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak,
        SlightlyResistant, SlightlyWeak
    }
    /// <summary>
    /// This enum uses three bits of a byte, so Craft | Trade is 5 and the full set is 7.
    /// </summary>
    [Flags]
    public enum AtlasObtain : byte
    {
        None = 0,
        Craft = 1 << 0,
        Loot = 1 << 1,
        Trade = 1 << 2
    }
    public enum AtlasSkill : byte
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows,
        Crossbows, Unarmed, Pickaxes, ElementalMagic, BloodMagic, Farming, Crafting
    }
    /// <summary>
    /// These are compile-time constants, so their values are copied into every assembly that reads
    /// them. A change takes effect there only after that code is rebuilt.
    /// </summary>
    public static class AtlasSource
    {
        public const string GameVersion = "1.0.17";
        public const int GameBuild = 25730771;
        public const string AssemblySha256 = "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE";
    }
}
