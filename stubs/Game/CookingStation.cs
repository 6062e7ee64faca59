// Stand-in for the game: CookingStation, a cooking rack or oven with slots that cook items over fire.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each slot's item name, cook time and status live in the object's ZDO under keys built from the
/// slot index, and the RPC handlers and Update return early unless this peer owns the object. Awake
/// registers the RPCs only when a ZDO exists. RPC_AddItem puts an item into the first empty slot.
/// Update cooks the slots once at least a second has built up. RPC_RemoveDoneItem clears a slot and
/// spawns that item's prefab by name.
/// </summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public Transform[] m_fireCheckPoints = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public enum Status { NotDone, Done, Burnt }
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    bool IsFireLit()
    {
        if (m_fireCheckPoints == null || m_fireCheckPoints.Length == 0) return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.1f) != null;
        foreach (var point in m_fireCheckPoints) if (EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning, 0.1f) == null) return false;
        return true;
    }
    ItemConversion GetItemConversion(string itemName)
    {
        foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == itemName || c.m_to != null && c.m_to.gameObject.name == itemName) return c;
        return null;
    }
    void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        var zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, ""); cookedTime = zdo.GetFloat("slot" + slot, 0f); status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }
    void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName); zdo.Set("slot" + slot, cookedTime); zdo.Set("slotstatus" + slot, (int)status);
    }
    float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out _, out _);
            if (name == "") { SetSlot(i, itemName, 0f, Status.NotDone); return; }
        }
    }
    void RPC_AddFuel(long sender) { if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f); }
    // Takes the first done or burnt item off its slot and throws it toward the user.
    void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out _, out Status status);
            if (name == "" || status == Status.NotDone && !(m_overCookedItem != null && name == m_overCookedItem.gameObject.name)) continue;
            var prefab = ObjectDB.instance?.GetItemPrefab(name);
            SetSlot(i, "", 0f, Status.NotDone);
            if (prefab == null) return;
            Vector3 from = (m_spawnPoint != null ? m_spawnPoint : m_slots[i]).position;
            Vector3 to = userPoint - from; to.y = 0f;
            Instantiate(prefab, from + Vector3.ClampMagnitude(to, 1f), Quaternion.identity);
            return;
        }
    }

    // Once a second with fire (and fuel, where it burns fuel) each slot cooks: past the cook time the raw item
    // becomes the cooked one, past twice the cook time the overcooked one.
    float m_timer;
    void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner()) return;
        m_timer += Time.deltaTime;
        if (m_timer < 1f) return;
        float dt = m_timer; m_timer = 0f;
        if (m_useFuel)
        {
            if (GetFuel() <= 0f) return;
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        else if (m_requireFire && !IsFireLit()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out float time, out Status status);
            if (name == "" || status == Status.Burnt) continue;
            var conversion = GetItemConversion(name);
            if (conversion == null) continue;
            time += dt;
            if (time > conversion.m_cookTime * 2f && m_canOvercookItems && m_overCookedItem != null) SetSlot(i, m_overCookedItem.gameObject.name, time, Status.Burnt);
            else if (time > conversion.m_cookTime && name == conversion.m_from.gameObject.name) SetSlot(i, conversion.m_to.gameObject.name, time, Status.Done);
            else SetSlot(i, name, time, status);
        }
    }
}
