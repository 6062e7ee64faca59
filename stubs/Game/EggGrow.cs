// Stand-in for the game: EggGrow, an egg that hatches.
using UnityEngine;

public class EggGrow : MonoBehaviour
{
}
