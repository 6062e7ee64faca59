using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The eleven-kind damage packet: every field is a positive amount of that kind.
    /// </summary>
    public readonly struct AtlasDamage
    {
        public readonly float Generic;
        public readonly float Blunt;
        public readonly float Slash;
        public readonly float Pierce;
        public readonly float Chop;
        public readonly float Pickaxe;
        public readonly float Fire;
        public readonly float Frost;
        public readonly float Lightning;
        public readonly float Poison;
        public readonly float Spirit;

        public AtlasDamage(float generic, float blunt, float slash, float pierce, float chop, float pickaxe, float fire, float frost, float lightning, float poison, float spirit)
        {
            Generic = generic;
            Blunt = blunt;
            Slash = slash;
            Pierce = pierce;
            Chop = chop;
            Pickaxe = pickaxe;
            Fire = fire;
            Frost = frost;
            Lightning = lightning;
            Poison = poison;
            Spirit = spirit;
        }

        /// <summary>The single per-kind amount.</summary>
        public float Get(AtlasDamageKind kind) => kind switch
        {
            AtlasDamageKind.Blunt => Blunt,
            AtlasDamageKind.Slash => Slash,
            AtlasDamageKind.Pierce => Pierce,
            AtlasDamageKind.Chop => Chop,
            AtlasDamageKind.Pickaxe => Pickaxe,
            AtlasDamageKind.Fire => Fire,
            AtlasDamageKind.Frost => Frost,
            AtlasDamageKind.Lightning => Lightning,
            AtlasDamageKind.Poison => Poison,
            _ => Spirit
        };

        /// <summary>Sum of every kind and Generic.</summary>
        public float Total => Generic + Blunt + Slash + Pierce + Chop + Pickaxe + Fire + Frost + Lightning + Poison + Spirit;

        /// <summary>Every kind with a per-kind resistance that reaches a character — Chop, Pickaxe and Generic excluded.</summary>
        public float Blockable => Blunt + Slash + Pierce + Fire + Frost + Lightning + Poison + Spirit;

        /// <summary>Amount that accrues to the hit stagger: Blunt + Slash + Pierce + Lightning.</summary>
        public float Stagger => Blunt + Slash + Pierce + Lightning;

        /// <summary>Blunt + Slash + Pierce.</summary>
        public float Physical => Blunt + Slash + Pierce;

        /// <summary>
        /// Based on Total, so a Chop-only packet is not zero though it reaches characters as 0.
        /// </summary>
        public bool IsZero => Total <= 0f;

        /// <summary>Character-facing amount: Generic plus the Blockable kinds.</summary>
        public float ToCharacters => Generic + Blockable;

        /// <summary>Every kind times one factor.</summary>
        public AtlasDamage Scale(float factor) =>
            new(Generic * factor, Blunt * factor, Slash * factor, Pierce * factor, Chop * factor, Pickaxe * factor,
                Fire * factor, Frost * factor, Lightning * factor, Poison * factor, Spirit * factor);

        /// <summary>Every kind of <paramref name="other"/> added times <paramref name="times"/>.</summary>
        public AtlasDamage Plus(in AtlasDamage other, float times)
        {
            return new AtlasDamage(
                Generic + other.Generic * times, Blunt + other.Blunt * times, Slash + other.Slash * times,
                Pierce + other.Pierce * times, Chop + other.Chop * times, Pickaxe + other.Pickaxe * times,
                Fire + other.Fire * times, Frost + other.Frost * times, Lightning + other.Lightning * times,
                Poison + other.Poison * times, Spirit + other.Spirit * times);
        }

        /// <summary>Field-level equality (no tolerance).</summary>
        public bool SameAs(in AtlasDamage other) =>
            Generic == other.Generic && Blunt == other.Blunt && Slash == other.Slash && Pierce == other.Pierce
            && Chop == other.Chop && Pickaxe == other.Pickaxe && Fire == other.Fire && Frost == other.Frost
            && Lightning == other.Lightning && Poison == other.Poison && Spirit == other.Spirit;
    }

    /// <summary>One (kind, modifier) pair out of an item's Mods list.</summary>
    public readonly struct AtlasModPair
    {
        public readonly AtlasDamageKind Kind;
        public readonly AtlasModifier Modifier;

        public AtlasModPair(AtlasDamageKind kind, AtlasModifier modifier)
        {
            Kind = kind;
            Modifier = modifier;
        }
    }

    /// <summary>
    /// The ten per-kind damage modifiers of a character (every kind but Generic).
    /// </summary>
    public readonly struct AtlasResist
    {
        public readonly AtlasModifier Blunt;
        public readonly AtlasModifier Slash;
        public readonly AtlasModifier Pierce;
        public readonly AtlasModifier Chop;
        public readonly AtlasModifier Pickaxe;
        public readonly AtlasModifier Fire;
        public readonly AtlasModifier Frost;
        public readonly AtlasModifier Lightning;
        public readonly AtlasModifier Poison;
        public readonly AtlasModifier Spirit;

        public AtlasResist(
            AtlasModifier blunt, AtlasModifier slash, AtlasModifier pierce, AtlasModifier chop,
            AtlasModifier pickaxe, AtlasModifier fire, AtlasModifier frost, AtlasModifier lightning,
            AtlasModifier poison, AtlasModifier spirit)
        {
            Blunt = blunt;
            Slash = slash;
            Pierce = pierce;
            Chop = chop;
            Pickaxe = pickaxe;
            Fire = fire;
            Frost = frost;
            Lightning = lightning;
            Poison = poison;
            Spirit = spirit;
        }

        /// <summary>The single per-kind modifier.</summary>
        public AtlasModifier Get(AtlasDamageKind kind) => kind switch
        {
            AtlasDamageKind.Blunt => Blunt,
            AtlasDamageKind.Slash => Slash,
            AtlasDamageKind.Pierce => Pierce,
            AtlasDamageKind.Chop => Chop,
            AtlasDamageKind.Pickaxe => Pickaxe,
            AtlasDamageKind.Fire => Fire,
            AtlasDamageKind.Frost => Frost,
            AtlasDamageKind.Lightning => Lightning,
            AtlasDamageKind.Poison => Poison,
            _ => Spirit
        };

        /// <summary>Copy with one kind replaced.</summary>
        public AtlasResist With(AtlasDamageKind kind, AtlasModifier modifier) =>
            new(kind == AtlasDamageKind.Blunt ? modifier : Blunt, kind == AtlasDamageKind.Slash ? modifier : Slash,
                kind == AtlasDamageKind.Pierce ? modifier : Pierce, kind == AtlasDamageKind.Chop ? modifier : Chop,
                kind == AtlasDamageKind.Pickaxe ? modifier : Pickaxe, kind == AtlasDamageKind.Fire ? modifier : Fire,
                kind == AtlasDamageKind.Frost ? modifier : Frost, kind == AtlasDamageKind.Lightning ? modifier : Lightning,
                kind == AtlasDamageKind.Poison ? modifier : Poison, kind == AtlasDamageKind.Spirit ? modifier : Spirit);

        /// <summary>Field-level equality.</summary>
        public bool SameAs(in AtlasResist other) =>
            Blunt == other.Blunt && Slash == other.Slash && Pierce == other.Pierce && Chop == other.Chop
            && Pickaxe == other.Pickaxe && Fire == other.Fire && Frost == other.Frost && Lightning == other.Lightning
            && Poison == other.Poison && Spirit == other.Spirit;
    }

    /// <summary>
    /// One attack power: an animation name and the hit geometry, the stamina/eitr/health costs,
    /// the two multipliers, the chain shape, and — for projectile powers — the projectile and its
    /// shot figures. Costs are base values.
    /// </summary>
    public sealed class AtlasAttack
    {
        public readonly string Animation;
        public readonly AtlasAttackType Type;
        public readonly float Range;
        public readonly float Angle;
        public readonly float Stamina;
        public readonly float Eitr;
        public readonly float Health;
        public readonly float DamageMultiplier;
        public readonly float ForceMultiplier;
        /// <summary>Number of chained hits in the power's combo; more than 1 means a finisher exists.</summary>
        public readonly int ChainLevels;
        public readonly bool HitTerrain;
        /// <summary>Projectile prefab name for projectile powers, "" otherwise.</summary>
        public readonly string Projectile;
        public readonly float ProjectileVelocity;
        public readonly int Projectiles;
        public readonly int Bursts;
        public readonly bool RequiresReload;

        public AtlasAttack(
            string animation, AtlasAttackType type, float range, float angle, float stamina, float eitr, float health,
            float damageMultiplier, float forceMultiplier, int chainLevels, bool hitTerrain, string projectile,
            float projectileVelocity, int projectiles, int bursts, bool requiresReload)
        {
            Animation = animation;
            Type = type;
            Range = range;
            Angle = angle;
            Stamina = stamina;
            Eitr = eitr;
            Health = health;
            DamageMultiplier = damageMultiplier;
            ForceMultiplier = forceMultiplier;
            ChainLevels = chainLevels;
            HitTerrain = hitTerrain;
            Projectile = projectile;
            ProjectileVelocity = projectileVelocity;
            Projectiles = projectiles;
            Bursts = bursts;
            RequiresReload = requiresReload;
        }
    }

    /// <summary>
    /// One prefab from the clean dump. Weapons carry their one or two attack powers; armour
    /// carries armour values and resistance mods; shields carry their block power and parry
    /// figures; food carries its meter values.
    /// </summary>
    public sealed class AtlasItem
    {
        public readonly string Prefab;
        public readonly string Token;
        public readonly string Name;
        public readonly AtlasItemType Type;
        public readonly AtlasSkill Skill;
        public readonly int ToolTier;
        public readonly int MaxQuality;
        public readonly float Weight;
        public readonly int Tier;
        public readonly AtlasObtain Obtain;
        /// <summary>Weapon damage packet before per-level growth.</summary>
        public readonly AtlasDamage Damage;
        /// <summary>Weapon's own growth term per quality level above 1.</summary>
        public readonly AtlasDamage DamagePerLevel;
        public readonly float AttackForce;
        /// <summary>The weapon's backstab damage multiplier.</summary>
        public readonly float BackstabBonus;
        public readonly float BlockPower;
        /// <summary>The block power added per quality level.</summary>
        public readonly float BlockPowerPerLevel;
        /// <summary>The timed-block bonus factor; above 1 when the item can parry.</summary>
        public readonly float ParryBonus;
        public readonly float DeflectionForce;
        /// <summary>Armour value before per-level growth.</summary>
        public readonly float Armor;
        /// <summary>The armour's own growth term per quality level above 1.</summary>
        public readonly float ArmorPerLevel;
        /// <summary>Damage modifier entries of the item.</summary>
        public readonly AtlasModPair[] Mods;
        public readonly string SetName;
        public readonly int SetSize;
        public readonly string SetEffect;
        public readonly string EquipEffect;
        public readonly string ConsumeEffect;
        public readonly float FoodHealth;
        public readonly float FoodStamina;
        public readonly float FoodEitr;
        public readonly float FoodBurnTime;
        public readonly float FoodRegen;
        public readonly bool IsDrink;
        public readonly float MovementModifier;
        public readonly float EitrRegenModifier;
        public readonly bool UseDurability;
        public readonly float MaxDurability;
        public readonly float DurabilityPerLevel;
        /// <summary>Ammo type name, "" for items that need none.</summary>
        public readonly string AmmoType;
        /// <summary>AI engagement figures: maximum and minimum attack range, and the interval between attacks.</summary>
        public readonly float AiRange;
        public readonly float AiRangeMin;
        /// <summary>
        /// Zero or less makes the threat's hits-per-minute cap unlimited.
        /// </summary>
        public readonly float AiInterval;
        /// <summary>
        /// Either power may be null; every consumer checks before use.
        /// </summary>
        public readonly AtlasAttack Primary;
        public readonly AtlasAttack Secondary;

        public AtlasItem(
            string prefab, string token, string name, AtlasItemType type, AtlasSkill skill, int toolTier, int maxQuality, float weight, int tier,
            AtlasObtain obtain, AtlasDamage damage, AtlasDamage damagePerLevel, float attackForce, float backstabBonus, float blockPower, float blockPowerPerLevel, float parryBonus, float deflectionForce, float armor,
            float armorPerLevel, AtlasModPair[] mods, string setName, int setSize, string setEffect, string equipEffect,
            string consumeEffect, float foodHealth, float foodStamina, float foodEitr, float foodBurnTime, float foodRegen, bool isDrink,
            float movementModifier, float eitrRegenModifier, bool useDurability, float maxDurability, float durabilityPerLevel, string ammoType, float aiRange, float aiRangeMin, float aiInterval,
            AtlasAttack primary = null, AtlasAttack secondary = null)
        {
            Prefab = prefab;
            Token = token;
            Name = name;
            Type = type;
            Skill = skill;
            ToolTier = toolTier;
            MaxQuality = maxQuality;
            Weight = weight;
            Tier = tier;
            Obtain = obtain;
            Damage = damage;
            DamagePerLevel = damagePerLevel;
            AttackForce = attackForce;
            BackstabBonus = backstabBonus;
            BlockPower = blockPower;
            BlockPowerPerLevel = blockPowerPerLevel;
            ParryBonus = parryBonus;
            DeflectionForce = deflectionForce;
            Armor = armor;
            ArmorPerLevel = armorPerLevel;
            Mods = mods;
            SetName = setName;
            SetSize = setSize;
            SetEffect = setEffect;
            EquipEffect = equipEffect;
            ConsumeEffect = consumeEffect;
            FoodHealth = foodHealth;
            FoodStamina = foodStamina;
            FoodEitr = foodEitr;
            FoodBurnTime = foodBurnTime;
            FoodRegen = foodRegen;
            IsDrink = isDrink;
            MovementModifier = movementModifier;
            EitrRegenModifier = eitrRegenModifier;
            UseDurability = useDurability;
            MaxDurability = maxDurability;
            DurabilityPerLevel = durabilityPerLevel;
            AmmoType = ammoType;
            AiRange = aiRange;
            AiRangeMin = aiRangeMin;
            AiInterval = aiInterval;
            Primary = primary;
            Secondary = secondary;
        }

        /// <summary>True for the weapon item types the matchup runs a swing from.</summary>
        public bool IsWeapon => Type is AtlasItemType.OneHandedWeapon or AtlasItemType.TwoHandedWeapon or AtlasItemType.TwoHandedWeaponLeft or AtlasItemType.Bow or AtlasItemType.Torch;

        /// <summary>True for the four armour slots.</summary>
        public bool IsArmour => Type is AtlasItemType.Helmet or AtlasItemType.Chest or AtlasItemType.Legs or AtlasItemType.Shoulder;

        /// <summary>True for consumables (every food and brew).</summary>
        public bool IsFood => Type == AtlasItemType.Consumable;
    }

    /// <summary>
    /// One line of a creature's item list: the prefab, the equip slot, the spawn group it
    /// belongs to with its index, and the row's spawn chance.
    /// </summary>
    public sealed class AtlasCreatureItem
    {
        /// <summary>
        /// Resolved by prefab name through the catalog; a name that fails to resolve is reported as
        /// unresolved.
        /// </summary>
        public readonly string Item;
        public readonly AtlasLoadoutSlot Slot;
        public readonly string Group;
        public readonly int GroupIndex;
        public readonly float Chance;

        public AtlasCreatureItem(string item, AtlasLoadoutSlot slot, string group, int groupIndex, float chance)
        {
            Item = item;
            Slot = slot;
            Group = group;
            GroupIndex = groupIndex;
            Chance = chance;
        }
    }
}
