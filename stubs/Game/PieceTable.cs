// Stand-in for the game: PieceTable, the pieces a build tool can place.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public Skills.SkillType m_skill = Skills.SkillType.None;
}
