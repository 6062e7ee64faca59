// Stand-in for the game: Humanoid, a character with an inventory, equipment slots and weapon attacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [Serializable]
    public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop.ItemData m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected VisEquipment m_visEquipment;
    public float m_blockStaminaDrain = 10f;
    protected bool m_blocking;
    float m_blockTimer = 9999f;
    protected float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // A creature (not a player) takes its default items into its inventory and wears or holds them.
    protected override void Start()
    {
        if (IsPlayer()) return;
        // Only m_defaultItems are given out in this stub, and m_randomWeapon, m_randomArmor,
        // m_randomShield, m_randomSets and m_randomItems are never read. The game also hands a
        // creature one random weapon, armor piece, shield and item set, and rolls each random item
        // against its chance.
        foreach (var prefab in m_defaultItems) { var item = prefab != null ? m_inventory.AddItem(prefab, 1) : null; if (item != null && item.IsEquipable()) EquipItem(item, false); }
    }
    public override Inventory GetInventory() => m_inventory;
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.IsTeleportable();
    /// <summary>
    /// Any item held is taken here, even a shield in the left hand. The game returns only held
    /// items that are weapons before it falls back to the unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_ammoItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    /// <summary>
    /// triggerEquipEffects is ignored here and in UnequipItem, so equipping or unequipping is
    /// always silent. The game plays the item's equip effects when this flag is set.
    /// </summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) UnequipItem(item, false);
    }
    protected void SetupEquipment() { if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false); }
    /// <summary>
    /// Only the right-hand item reaches VisEquipment in this stub. The game also passes the left
    /// hand, the armor pieces, the utility item and the hidden items, so the character is drawn
    /// wearing them.
    /// </summary>
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) => visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");

    // Nothing is shown here, so playEffects changes nothing; a stack that does not fit whole is never taken.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true, bool playEffects = true, bool failIfFull = false)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        var item = drop.m_itemData;
        if (IsPlayer()) item.m_pickedUp = true; // the game marks what a player picks up (its pickup count)
        if (!m_inventory.AddItem(item)) return false;
        ZNetScene.instance?.Destroy(go);
        if (autoequip && item.IsEquipable() && GetCurrentWeapon() == m_unarmedWeapon && item.IsWeapon()) EquipItem(item);
        return true;
    }
    public virtual bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (!checkWorldLevel || item.m_worldLevel <= Game.m_worldLevel);
    protected void DoInteractAnimation(GameObject target) { if (target != null) SetLookDir(target.transform.position - transform.position); m_zanim?.SetTrigger("interact"); m_minorActionUntil = Time.time + 1f; }
    /// <summary>
    /// The body is empty, so nothing is eaten or used. The game consumes food and potions here and
    /// uses items on what the character is looking at.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { }

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, null, null, null, weapon, m_previousAttack, 0f, 0f)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastAttackTime = weapon.m_lastAttackTime = Time.time;
        return true;
    }
    public override bool InAttack() => m_currentAttack != null;
    public override void OnAttackTrigger() { if (m_currentAttack != null) m_currentAttack.OnAttackTrigger(); }
    public override void CustomFixedUpdate(float dt) { base.CustomFixedUpdate(dt); UpdateAttack(dt); }
    // The running swing plays on; once over, it becomes the previous attack.
    void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) { m_currentAttack.Stop(); m_previousAttack = m_currentAttack; m_currentAttack = null; }
    }
    protected virtual bool HaveQueuedChain() => false;
    public float GetAttackDrawPercentage()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        // The game throws the dropped item forward; it lands about 3 m ahead.
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward * 3f + Vector3.up * 0.5f, transform.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }
    public override bool IsBlocking() => m_blocking;
    public bool IsDrawingBow() => m_currentAttack != null && m_currentAttack.m_bowDraw;
    /// <summary>
    /// This is always true in this stub. In the game, a weapon that needs reloading, such as a
    /// crossbow, reports false until it has been reloaded.
    /// </summary>
    public virtual bool IsWeaponLoaded() => true;
    public virtual void ResetLoadedWeapon() { }
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (item != null) armor += item.GetArmor();
        return armor;
    }
    /// <summary>
    /// This stub never blocks. The game blocks or parries with the held shield or weapon while the
    /// character is blocking, using the item's block power and the character's stamina.
    /// </summary>
    protected override bool BlockAttack(HitData hit, Character attacker) => false;

    public override float GetEquipmentMovementModifier() => Sum(i => i.m_shared.m_movementModifier);
    public virtual float GetEquipmentRunStaminaModifier() => Sum(i => i.m_shared.m_runStaminaModifier);
    public virtual float GetEquipmentDodgeStaminaModifier() => Sum(i => i.m_shared.m_dodgeStaminaModifier);
    public virtual float GetEquipmentSwimStaminaModifier() => Sum(i => i.m_shared.m_swimStaminaModifier);
    public virtual float GetEquipmentAttackStaminaModifier() => Sum(i => i.m_shared.m_attackStaminaModifier);
    public virtual float GetEquipmentBlockStaminaModifier() => Sum(i => i.m_shared.m_blockStaminaModifier);
    public virtual float GetEquipmentJumpStaminaModifier() => Sum(i => i.m_shared.m_jumpStaminaModifier);
    public virtual float GetEquipmentHomeItemModifier() => Sum(i => i.m_shared.m_homeItemsStaminaModifier);
    float Sum(Func<ItemDrop.ItemData, float> f)
    {
        float s = 0f;
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) if (item != null) s += f(item);
        return s;
    }
}
