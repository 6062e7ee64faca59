// Stand-in for the game: LiquidVolume, a pool of water or tar.
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
}
