// Stand-in for the game: FootStep.
using UnityEngine;

public class FootStep : MonoBehaviour
{
}
