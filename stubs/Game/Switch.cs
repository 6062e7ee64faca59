// Stand-in for the game: Switch, a part of a station.
using UnityEngine;

public class Switch : MonoBehaviour
{
}
