// Stand-in for the game: AnimalAI, the mind of a passive animal that flees instead of hunting.
using UnityEngine;

public class AnimalAI : BaseAI
{
}
