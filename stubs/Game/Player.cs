// Stand-in for the game: Player, the host's own character (Player.m_localPlayer): stamina, identity, requirements and input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public float m_maxStamina = 50f;
    public float m_runStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_maxCarryWeight = 300f;
    public bool m_autoRun;
    public GameObject m_tombstone;
    public EffectList m_dodgeEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    float m_stamina = 50f;
    long m_playerID = 1L;
    string m_playerName = "Player";
    bool m_inBed;
    readonly List<string> m_messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_playerID = m_nview.GetZDO().GetLong("playerID", ZDOMan.GetSessionID());
            m_playerName = m_nview.GetZDO().GetString("playerName", m_playerName);
        }
        // In this stub the first Player to wake becomes the local player; the game sets it when
        // the own character spawns.
        if (m_localPlayer == null) m_localPlayer = this;
        m_stamina = m_maxStamina;
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    // The local player hovers the nearest interactable it faces within reach; the "Use" key interacts with it, held it interacts as a hold.
    GameObject m_hovering;
    float m_lastHoverInteractTime;
    public GameObject GetHoverObject() => m_hovering;
    void Update()
    {
        if (this != m_localPlayer) return;
        m_hovering = null;
        float best = 3.5f;
        // Hovering here is found by scanning every behaviour in front within reach; the game finds
        // it with a raycast from the camera.
        foreach (var b in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(b is Interactable) || b.gameObject == gameObject) continue;
            Vector3 to = b.transform.position - transform.position;
            if (to.magnitude < best && Vector3.Dot(transform.forward, to.normalized) > 0.7f) { best = to.magnitude; m_hovering = b.gameObject; }
        }
        if (m_hovering == null || !TakeInput()) return;
        // A press interacts once; a use key kept down interacts as a hold every 0.2 s after it.
        if (ZInput.GetButtonDown("Use")) { m_lastHoverInteractTime = Time.time; m_hovering.GetComponent<Interactable>().Interact(this, false, false); }
        else if (ZInput.GetButton("Use") && Time.time - m_lastHoverInteractTime > 0.2f) { m_lastHoverInteractTime = Time.time; m_hovering.GetComponent<Interactable>().Interact(this, true, false); }
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in s_players) { float d = Vector3.Distance(p.transform.position, point); if (d < bestDistance) { best = p; bestDistance = d; } }
        return best;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.GetZDO() != null) { m_nview.GetZDO().Set("playerID", playerID); m_nview.GetZDO().Set("playerName", name); }
    }
    public override float GetMaxStamina() => m_maxStamina;
    public override float GetStaminaPercentage() => m_stamina / m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public override void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public override Skills GetSkills() => GetComponent<Skills>();
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public bool InBed() => m_inBed;
    public Ship GetControlledShip() => null;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showAmountOne = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, showAmountOne);
    }

    public readonly System.Collections.Generic.HashSet<string> m_knownRecipes = new System.Collections.Generic.HashSet<string>();
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        foreach (var req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }
    /// <summary>
    /// The discover argument is ignored here; in the game it makes the check ask only whether the
    /// needed materials are known.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HitWhileDodging() => InDodge();

    /// <summary>
    /// The game's check also blocks input while the chat has focus, the map is open or a store is
    /// shown; this stub checks only these four windows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible();
}
