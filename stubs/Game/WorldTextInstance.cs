// Stand-in for the game: WorldTextInstance, a text shown in the world (a ping or a shout).
using UnityEngine;

public class WorldTextInstance
{
}
