// Stand-in for the game: TreeLog, a felled log that splits into smaller logs.
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
}
