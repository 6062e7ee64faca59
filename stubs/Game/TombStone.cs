// Stand-in for the game: TombStone, a grave holding a dead player's items.
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
