// Stand-in for the game: Room, one room of a generated dungeon (the plug-in looks for it among a collider's parents).
using UnityEngine;

public class Room : MonoBehaviour
{
}
