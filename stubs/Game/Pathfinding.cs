// Stand-in for the game: Pathfinding, paths on the navmesh; the stand-in world is open flat ground, so a path is the straight line.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public static Pathfinding instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}
