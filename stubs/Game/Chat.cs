// Stand-in for the game: Chat, the chat window and the text shown over characters' heads; the stand-in prints them.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    public float m_pingDuration = 8f;
    readonly System.Collections.Generic.List<WorldTextInstance> m_worldTexts = new System.Collections.Generic.List<WorldTextInstance>();

    void Update()
    {
        foreach (var t in m_worldTexts.ToArray()) { t.m_timer += Time.deltaTime; if (t.m_timer > m_pingDuration) m_worldTexts.Remove(t); }
    }

    // The map's ping (the player's middle click on the map): one ping text a player, moved to the new spot and shown afresh.
    public void SendPing(Vector3 position)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        var ping = m_worldTexts.Find(t => t.m_text == name);
        if (ping == null) m_worldTexts.Add(ping = new WorldTextInstance { m_text = name });
        ping.m_position = position; ping.m_timer = 0f;
    }
    public void GetPingWorldTexts(System.Collections.Generic.List<WorldTextInstance> output) => output.AddRange(m_worldTexts);

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        string who = talker != null ? Utils.GetPrefabName(talker) : "";
        System.Console.WriteLine("[" + who + "] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + Localization.instance.Localize(text));
    }
}
