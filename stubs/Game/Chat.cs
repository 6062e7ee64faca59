// Stand-in for the game: Chat, the chat window and the text shown over characters' heads; the stand-in prints them.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        string who = talker != null ? Utils.GetPrefabName(talker) : "";
        System.Console.WriteLine("[" + who + "] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + Localization.instance.Localize(text));
    }
}
