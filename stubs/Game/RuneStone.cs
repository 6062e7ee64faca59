// Stand-in for the game: RuneStone, a stone with lore text.
using UnityEngine;

public class RuneStone : MonoBehaviour
{
}
