// Stand-in for the game: StoreGui, a game screen; the stand-in has it closed unless the host opens it.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    public ItemDrop m_coinPrefab;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
