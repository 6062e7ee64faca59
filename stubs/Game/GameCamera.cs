// Stand-in for the game: GameCamera, the camera that follows the local player's look and captures the mouse.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public bool m_mouseCaptured;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate() { UpdateMouseCapture(); UpdateCamera(Time.unscaledDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        m_mouseCaptured = !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();
        ZCursor.LockState = m_mouseCaptured ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.Visible = !m_mouseCaptured;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        // Behind the player's eye along its look, turned and pitched with it.
        var look = player.GetLookDir();
        transform.position = (player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f) - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }
}
