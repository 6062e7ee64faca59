// Stand-in for the game: MessageHud, the on-screen messages; the stand-in prints them to the console.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmountOne = false)
    {
        string line = Localization.instance.Localize(text) + (amount > 1 || showAmountOne ? " x" + amount : "");
        System.Console.WriteLine("[" + (type == MessageType.Center ? "center" : "message") + "] " + line);
    }
}
