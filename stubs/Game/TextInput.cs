// Stand-in for the game: TextInput, a game screen; the stand-in has it closed unless the host opens it.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
