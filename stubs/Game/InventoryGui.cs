// Stand-in for the game: InventoryGui, a game screen; the stand-in has it closed unless the host opens it.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public float m_craftDuration = 2f;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
