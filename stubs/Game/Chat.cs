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

    public WorldTextInstance AddPing(Vector3 position, string text)
    {
        var ping = new WorldTextInstance { m_position = position, m_text = text };
        m_worldTexts.Add(ping);
        return ping;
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
