// Stand-in for the game: TerrainModifier, a piece that flattens or paints the ground when placed.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    public static bool s_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool trigger) => s_triggerOnPlaced = trigger;
}
