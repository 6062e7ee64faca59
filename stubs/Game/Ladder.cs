// Stand-in for the game: Ladder, climbs the user to its target point.
using UnityEngine;

public class Ladder : MonoBehaviour, Interactable
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null || Vector3.Distance(character.transform.position, transform.position) > m_useDistance) return false;
        character.transform.position = m_targetPos.position;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
