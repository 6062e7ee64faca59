// Stand-in for the game: VisEquipment, which items a body shows; kept as names and hashes, nothing is drawn.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public int m_beardItem;
    public int m_hairItem;

    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHairItem(int hash) => m_hairItem = hash;
}
