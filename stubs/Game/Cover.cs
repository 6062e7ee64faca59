// Stand-in for the game: Cover, how much of the sky around a point is blocked and whether a roof is above it.
using UnityEngine;

public static class Cover
{
    private const float RayLength = 30f;
    private static Vector3[] rays;

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        if (rays == null) Setup();
        int hits = 0;
        foreach (Vector3 ray in rays)
        {
            if (Physics.Raycast(startPos + ray * minDistance, ray, RayLength - minDistance)) hits++;
        }
        coverPercentage = (float)hits / rays.Length;
        underRoof = Physics.Raycast(startPos, Vector3.up, RayLength);
    }

    public static bool IsUnderRoof(Vector3 startPos)
    {
        return Physics.Raycast(startPos, Vector3.up, RayLength);
    }

    // Directions spread over the upper half-sphere and the horizon, as the game samples them.
    private static void Setup()
    {
        var list = new System.Collections.Generic.List<Vector3>();
        for (int pitch = 0; pitch <= 60; pitch += 30)
            for (int yaw = 0; yaw < 360; yaw += 45)
                list.Add(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
        list.Add(Vector3.up);
        rays = list.ToArray();
    }
}
