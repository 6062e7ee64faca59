// Stand-in for the game: DropOnDestroyed, what an object drops when it is destroyed (a felled log).
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed() => m_dropWhenDestroyed.DropAround(transform.position, 0.5f);
}
