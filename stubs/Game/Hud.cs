// Stand-in for the game: Hud, the heads-up display; its radial menu and build menu are closed unless the host opens them.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_radialOpen;
    public bool m_pieceSelectionOpen;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool InRadial() => instance != null && instance.m_radialOpen;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionOpen;
}
