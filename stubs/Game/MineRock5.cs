// Stand-in for the game: MineRock5, a large rock mined in parts.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
}
