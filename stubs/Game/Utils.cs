// Stand-in for the game: Utils, the game's small helpers (prefab names, flat distance, child search).
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static void Pull(Rigidbody body, Vector3 target, float targetDistance, float speed, float force, float smoothDistance, bool noUpForce = false, bool useForce = false, float power = 1f)
    {
        var dir = target - body.position;
        float distance = dir.magnitude;
        if (distance <= targetDistance) return;
        var move = dir.normalized * Mathf.Min(speed * Time.fixedDeltaTime, distance - targetDistance);
        if (noUpForce && move.y > 0f) move.y = 0f;
        // Moves the body directly and ignores force, smoothDistance, useForce and power, unlike
        // the game, which pulls through velocity.
        body.position += move;
    }
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        // Always searches depth first, because searchType is ignored.
        for (int i = 0; i < aParent.childCount; i++)
        {
            var child = aParent.GetChild(i);
            if (child.name == aName) return child;
            var found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }
}
