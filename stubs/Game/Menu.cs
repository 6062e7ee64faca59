// Stand-in for the game: Menu, a game screen; the stand-in has it closed unless the host opens it.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update() { if (!m_visible) return; }

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
