// Stand-in for the game: PlayerController, turns the host's input into the local player's movement.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        // The host turns the player as the mouse would; the look keeps its pitch.
        Vector3 look = m_character.GetLookDir(), forward = transform.forward; forward.y = 0f;
        m_character.SetLookDir(forward.normalized * new Vector2(look.x, look.z).magnitude + Vector3.up * look.y);
        if (!TakeInput(false)) { m_character.SetMoveDir(Vector3.zero); return; }
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        m_character.SetMoveDir(new Vector3(x, 0f, z));
        m_character.SetRun(ZInput.GetButton("Run"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character != null && m_character.TakeInput();
}
