// Stand-in for the game: TreeBase, a standing tree that drops logs.
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}
