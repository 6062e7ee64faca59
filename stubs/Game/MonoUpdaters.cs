// Stand-in for the game: MonoUpdaters, the game's update loop; counts frames.
using UnityEngine;

public class MonoUpdaters : MonoBehaviour
{
    public static int UpdateCount;
    void Update() => UpdateCount++;
}
