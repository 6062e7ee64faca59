// Stand-in for the game: Windmill, a part of a station.
using UnityEngine;

public class Windmill : MonoBehaviour
{
}
