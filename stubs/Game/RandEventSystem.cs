// Stand-in for the game: RandEventSystem, raids and other world events; none runs unless the host starts one.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_activeEvent;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool HaveActiveEvent() => instance != null && instance.m_activeEvent != null;
    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
    public RandomEvent GetBossEvent() => m_activeEvent;
}
