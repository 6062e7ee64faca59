// Stand-in for the game: UnifiedPopup, the game's modal popup; none is shown unless the host opens one.
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
