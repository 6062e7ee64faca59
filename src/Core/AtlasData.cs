/*
 * Holds a fixed data catalog as a static partial class: build and SHA-256 constants, item counts,
 * short aliases and factory helpers that keep table rows terse, and builders that assemble arrays
 * from chunk methods through Join. Catalog exposes Holder.Value. The builders rely on Join to
 * concatenate chunks in the order they are passed, so row order follows chunk order.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class AtlasData
    {
        public const string DumpBuild = "25730771";
        /// <summary>
        /// Each hash is a 64-character uppercase hex string, the length of a SHA-256 digest written
        /// in hex.
        /// </summary>
        public const string DumpAssemblySha256 = "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE";
        public const string ItemsSha256 = "12CAB49F3626AE5290FE84E550A9ED5D27C52485FAB5B1BB6E7DF2D413777A48";
        public const string RecipesSha256 = "773BC6E7CF48ED5A90B0AAAC7DC239B9E9C8680988B8EE9342F797E9FD105E90";
        public const string CreaturesSha256 = "A724008ABFEAB4F0441E2B83AC6B50A71E19543D97D5202A8B9A991726F25911";
        public const string SpawnsSha256 = "FB33B18F745949032DC6AEED4F863584491958D5CA3EC24EA4C0DB5F3B185C31";
        public const string LocationsSha256 = "5CE7CAC068A498029E34947F5510F42E25D0C74DE7764EEC8B4947D4DD5D528F";
        public const string LocationPartsSha256 = "DFA47F72F247CC3D9C8DA10069BAFF4B6B258C0379C8B2CF07D89D48B7B3EE56";
        public const string AltarsSha256 = "689650BF69ACE4AD171B73E2C22FEE9F891D46BE52A112452EBA07508407A90B";
        public const string BiomesSha256 = "B09AF10BBFB499AB0ADE91BA0D059364C19CF9D1DC4E08A098E857E6345A3CD8";
        public const string ItemSourcesSha256 = "65D1863B4AEF93ACBC4B0524ECC3A0A6C3BA90C032C181B1174CAD360AABCBA1";
        public const string EventsSha256 = "98FCA7273381D360BAC67C2C1A67B5E9857F514F374187F2B4A9560C89F7C8AA";

        /// <summary>
        /// These are compile-time literals with no link to the arrays built below, so adding or
        /// removing rows leaves them unchanged unless they are edited by hand.
        /// </summary>
        public const int WeaponCount = 172;
        public const int GearCount = 273;
        public const int MobItemCount = 389;
        public const int ConsumableCount = 121;
        public const int CreatureCount = 163;
        public const int SpawnCount = 103;

        /// <summary>
        /// Short private aliases keep the modifier columns of data rows narrow; as enum constants
        /// they are inlined at each use.
        /// </summary>
        private const AtlasModifier Nm = AtlasModifier.Normal;
        private const AtlasModifier Rs = AtlasModifier.Resistant;
        private const AtlasModifier Wk = AtlasModifier.Weak;
        private const AtlasModifier Im = AtlasModifier.Immune;
        private const AtlasModifier Ig = AtlasModifier.Ignore;
        private const AtlasModifier VR = AtlasModifier.VeryResistant;
        private const AtlasModifier VW = AtlasModifier.VeryWeak;
        private const AtlasModifier SR = AtlasModifier.SlightlyResistant;
        private const AtlasModifier SW = AtlasModifier.SlightlyWeak;

        /// <summary>
        /// Each read goes through Holder.Value; the getter builds nothing itself.
        /// </summary>
        public static AtlasCatalog Catalog => Holder.Value;

        /// <summary>
        /// The arguments are positional in the order generic, blunt, slash, pierce, chop, pickaxe,
        /// fire, frost, lightning, poison, spirit, so a row that swaps two values swaps the damage
        /// kinds silently.
        /// </summary>
        private static AtlasDamage D(float generic, float blunt, float slash, float pierce, float chop, float pickaxe,
            float fire, float frost, float lightning, float poison, float spirit) =>
            new AtlasDamage(generic, blunt, slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit);

        /// <summary>Short rows: D() is no damage, D(g) and D(g, b) leave the later kinds at zero.</summary>
        private static AtlasDamage D(float generic = 0f, float blunt = 0f) => D(generic, blunt, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>
        /// Pairs one damage kind with one modifier, usually written with the short aliases above.
        /// </summary>
        private static AtlasModPair M(AtlasDamageKind kind, AtlasModifier modifier) =>
            new AtlasModPair(kind, modifier);

        /// <summary>
        /// All sixteen values are forwarded positionally to the AtlasAttack constructor, so rows
        /// must keep this exact order.
        /// </summary>
        private static AtlasAttack A(string animation, AtlasAttackType type, float range, float angle, float stamina,
            float eitr, float health, float damageMultiplier, float forceMultiplier, int chainLevels, bool hitTerrain,
            string projectile, float projectileVelocity, int projectiles, int bursts, bool requiresReload) =>
            new AtlasAttack(animation, type, range, angle, stamina, eitr, health, damageMultiplier, forceMultiplier,
                chainLevels, hitTerrain, projectile, projectileVelocity, projectiles, bursts, requiresReload);

        /// <summary>
        /// The defaults let most rows name only the item: CI("X") gives slot Default, group "",
        /// groupIndex -1 and chance 1.
        /// </summary>
        private static AtlasCreatureItem CI(string item, AtlasLoadoutSlot slot = AtlasLoadoutSlot.Default, string group = "", int groupIndex = -1, float chance = 1f) =>
            new AtlasCreatureItem(item, slot, group, groupIndex, chance);

        /// <summary>
        /// Concatenates the parts in argument order into one new array; with no parts the result is
        /// empty, and a null part throws when its Length is read.
        /// </summary>
        private static T[] Join<T>(params T[][] parts)
        {
            // The first pass sums the lengths so the result is allocated once at its exact size.
            int count = 0;
            foreach (var p in parts) count += p.Length;
            var result = new T[count];
            // o is the write offset: with parts of length 3 and 2, the second part is copied
            // starting at index 3, giving 5 elements.
            int o = 0;
            foreach (var p in parts)
            {
                Array.Copy(p, 0, result, o, p.Length);
                o += p.Length;
            }
            return result;
        }

        /// <summary>
        /// Only one chunk exists, but routing it through Join keeps the same shape as the other
        /// builders and returns a fresh array.
        /// </summary>
        private static AtlasArmorSet[] BuildArmorSets()
        {
            return Join<AtlasArmorSet>(ArmorSets0());
        }

        private static AtlasArmorSet[] ArmorSets0()
        {
            // Each row gives a set name, then helmet, chest, legs and cape item names, then an int
            // that rises from 0 to 7 down the list. An empty string fills any position where a set
            // names no item.
            return new[]
            {
            new AtlasArmorSet("Rags", "", "ArmorRagsChest", "ArmorRagsLegs", "", 0),
            new AtlasArmorSet("Leather", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", 0),
            new AtlasArmorSet("TrollLeather", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide", 1),
            new AtlasArmorSet("Bronze", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "", 1),
            new AtlasArmorSet("Berserker", "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs", "", 1),
            new AtlasArmorSet("Iron", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "", 2),
            new AtlasArmorSet("Root", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "", 2),
            new AtlasArmorSet("Wolf", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf", 3),
            new AtlasArmorSet("Fenring", "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "", 3),
            new AtlasArmorSet("Padded", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen", 4),
            new AtlasArmorSet("Lox", "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs", "CapeLox", 4),
            new AtlasArmorSet("BerserkerUndead", "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs", "", 4),
            new AtlasArmorSet("Carapace", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "", 5),
            new AtlasArmorSet("Mage", "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather", 5),
            new AtlasArmorSet("MageAshlands", "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "", 6),
            new AtlasArmorSet("Flametal", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh", 6),
            new AtlasArmorSet("AshlandsMedium", "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "CapeAsksvin", 6),
            new AtlasArmorSet("DeepNorthHeavy", "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth", 7),
            new AtlasArmorSet("DeepNorthMedium", "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "CapeDeepNorth", 7),
            new AtlasArmorSet("DeepNorthMage", "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "CapeDeepNorthMage", 7)
            };
        }

        /// <summary>
        /// Follows the same single-chunk Join pattern as BuildArmorSets.
        /// </summary>
        private static AtlasBiomeInfo[] BuildBiomes()
        {
            return Join<AtlasBiomeInfo>(Biomes0());
        }

        private static AtlasBiomeInfo[] Biomes0()
        {
            // Each row pairs an AtlasBiome value with its display name and three flags passed
            // positionally to AtlasBiomeInfo.
            return new[]
            {
            new AtlasBiomeInfo(AtlasBiome.Meadows, "Meadows", false, false, true),
            new AtlasBiomeInfo(AtlasBiome.BlackForest, "Black forest", false, false, true),
            new AtlasBiomeInfo(AtlasBiome.Swamp, "Swamp", false, false, true),
            new AtlasBiomeInfo(AtlasBiome.Mountain, "Mountain", true, false, false),
            new AtlasBiomeInfo(AtlasBiome.Plains, "Plains", false, false, true),
            new AtlasBiomeInfo(AtlasBiome.Mistlands, "Mistlands", false, false, true),
            new AtlasBiomeInfo(AtlasBiome.AshLands, "Ashlands", false, false, false),
            new AtlasBiomeInfo(AtlasBiome.DeepNorth, "Deep north", true, true, false),
            new AtlasBiomeInfo(AtlasBiome.Ocean, "Ocean", false, false, true)
            };
        }

        /// <summary>
        /// The four chunks are joined in order, so all rows of Consumables0 come first and those of
        /// Consumables3 last.
        /// </summary>
        private static AtlasItem[] BuildConsumables()
        {
            return Join<AtlasItem>(Consumables0(), Consumables1(), Consumables2(), Consumables3());
        }
    }
}
