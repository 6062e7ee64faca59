// Stand-in for the game: ItemDrop, an item lying in the world, with its ItemData and the item's shared data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    ZNetView m_nview;

    void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) OnCreateNew(this, false);
        // A new drop's ZDO gets the world time it appeared.
        if (m_nview != null && m_nview.GetZDO() != null && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool skipLoad) { item.m_itemData.m_pickedUp = false; }

    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || m_nview.IsValid();
    public bool IsPiece() => GetComponent<Piece>() != null;
    public void Pickup(Humanoid character) { if (character != null) character.Pickup(gameObject); }
    public bool RequestOwn() { if (m_nview == null) return true; m_nview.ClaimOwnership(); return m_nview.IsOwner(); }
    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
    public void Load() { var zdo = m_nview != null ? m_nview.GetZDO() : null; if (zdo != null) LoadFromZDO(m_itemData, zdo); }
    public void Save() { var zdo = m_nview != null ? m_nview.GetZDO() : null; if (zdo != null) SaveToZDO(m_itemData, zdo); }
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => character != null && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName);
        zdo.Set("worldLevel", itemData.m_worldLevel);
        zdo.Set("pickedUp", itemData.m_pickedUp);
    }
    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool("pickedUp", itemData.m_pickedUp);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        var drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public float m_durabilityMax => GetMaxDurability();
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Trinket => true,
            _ => false
        };
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool IsConsumable() => m_shared.m_itemType == ItemType.Consumable;
        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality) * (1f + skillFactor * 0.5f);
        public float GetBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        public static Tuple<int, ItemData> Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadInt();
            var item = new ItemData
            {
                m_stack = pkg.ReadInt(),
                m_durability = pkg.ReadSingle(),
                m_gridPos = pkg.ReadVector2i(),
                m_equipped = pkg.ReadBool(),
                m_quality = pkg.ReadInt(),
                m_variant = pkg.ReadInt(),
                m_crafterID = pkg.ReadLong(),
                m_crafterName = pkg.ReadString(),
            };
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            var prefab = ObjectDB.instance?.GetItemPrefab(hash);
            if (prefab != null)
            {
                item.m_dropPrefab = prefab;
                var shared = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared != null) item.m_shared = shared;
            }
            return Tuple.Create(hash, item);
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_dlc = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public bool m_dodgeable;
            public int m_toolTier;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public float m_runStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_homeItemsStaminaModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_aiAttackRange = 2f;
            public AiTarget m_aiTargetType;
            public float m_equipDuration = 1f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public Skills.SkillType m_placementDurabilitySkill = Skills.SkillType.None;
            public float m_placementDurabilityMax;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_buildEffect = new EffectList();
        }
    }
}
