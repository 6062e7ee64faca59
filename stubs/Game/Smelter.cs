// Stand-in for the game: Smelter, a kiln/smelter/windmill that turns input items into output items with fuel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_outputPoint == null) m_outputPoint = transform;
        if (m_roofCheckPoint == null) m_roofCheckPoint = transform;
        if (m_nview == null) return;
        // Unlike the game, the add-ore, add-fuel and empty switches are never wired to these
        // calls.
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    public bool IsActive() => GetFuel() > 0f && GetQueueSize() > 0;
    float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    ItemConversion GetConversion(string from)
    {
        foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == from) return c;
        return null;
    }
    void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (GetConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("item" + GetQueueSize(), name);
        zdo.Set(ZDOVars.s_queued, GetQueueSize() + 1);
    }
    void RPC_AddFuel(long sender) { if (GetFuel() < m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f); }
    void RPC_EmptyProcessed(long sender)
    {
        var zdo = m_nview.GetZDO();
        int n = zdo.GetInt("processed", 0);
        string name = zdo.GetString("processedItem", "");
        if (n > 0 && name != "") Spawn(name, n);
        zdo.Set("processed", 0);
    }
    void Update()
    {
        // Ignores m_requiresRoof and the windmill and counts frame time only while loaded, unlike
        // the game, which needs a roof, scales with wind and catches up on elapsed world time.
        if (m_nview == null || !m_nview.IsOwner() || GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct) return;
        var zdo = m_nview.GetZDO();
        float t = zdo.GetFloat("accTime", 0f) + Time.deltaTime;
        if (t < m_secPerProduct) { zdo.Set("accTime", t); return; }
        zdo.Set("accTime", 0f);
        string ore = zdo.GetString("item0", "");
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set(ZDOVars.s_queued, queued - 1);
        zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        if (GetConversion(ore) == null) return;
        if (m_spawnStack) { zdo.Set("processedItem", ore); zdo.Set("processed", zdo.GetInt("processed", 0) + 1); }
        else Spawn(ore, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Spawn(string ore, int stack)
    {
        var conversion = GetConversion(ore);
        if (conversion == null || conversion.m_to == null) return;
        var drop = Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation).GetComponent<ItemDrop>();
        if (drop != null) drop.SetStack(stack);
    }
}
