// Stand-in for the game: Heightmap, the ground of a zone; the stand-in world is flat ground of one biome.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    static Heightmap s_world;
    readonly HashSet<Vector2i> cultivated = new HashSet<Vector2i>();
    readonly HashSet<Vector2i> cleared = new HashSet<Vector2i>();
    readonly HashSet<Vector2i> paved = new HashSet<Vector2i>();
    static readonly Dictionary<Vector2i, float> s_levels = new Dictionary<Vector2i, float>();

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps) if (h != null && h.IsPointInside(point)) return h;
        if (s_world == null) s_world = new GameObject("Heightmap").AddComponent<Heightmap>();
        return s_world;
    }
    public static bool GetHeight(Vector3 p, out float height) { if (!s_levels.TryGetValue(Cell(p), out height)) height = WorldGenerator.instance.GetHeight(p.x, p.z); return true; }
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);

    /// <summary>
    /// Every point counts as inside in this stub, unlike the game, which tests the zone's bounds.
    /// </summary>
    public bool IsPointInside(Vector3 point, float radius = 0f) => true;
    public float GetWorldHeight(Vector3 point) { GetHeight(point, out float height); return height; }
    public bool GetWorldHeight(Vector3 point, out float height) { height = GetWorldHeight(point); return true; }
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => WorldGenerator.instance.GetBiome(point);
    public bool HaveBiome(Biome biome) => (WorldGenerator.instance.GetBiome(transform.position) & biome) != 0;
    static Vector2i Cell(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
    public bool IsCultivated(Vector3 worldPoint) => cultivated.Contains(Cell(worldPoint));
    public bool IsCleared(Vector3 worldPoint) => cleared.Contains(Cell(worldPoint));
    /// <summary>
    /// Never lava in this stub, unlike the game, which reads the ground's lava mask.
    /// </summary>
    public bool IsLava(Vector3 worldPoint, float lavaValue = 0.6f) => false;
    public Color GetPaintMask(Vector3 point) => GetPaintMask(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.z));
    public Color GetPaintMask(int x, int y) => new Color(IsCleared(new Vector3(x, 0f, y)) ? 1f : 0f, IsCultivated(new Vector3(x, 0f, y)) ? 1f : 0f, paved.Contains(new Vector2i(x, y)) ? 1f : 0f, 0f);

    // A terrain op's change to the ground: the cells within its radius (a square or a circle) are levelled to a
    // height or painted dirt, cultivated, paved or reset.
    static IEnumerable<Vector2i> Cells(Vector3 centre, float radius, bool square)
    {
        for (int x = Mathf.FloorToInt(centre.x - radius); x <= Mathf.FloorToInt(centre.x + radius); x++)
            for (int z = Mathf.FloorToInt(centre.z - radius); z <= Mathf.FloorToInt(centre.z + radius); z++)
                if (square || new Vector2(x + 0.5f - centre.x, z + 0.5f - centre.z).magnitude <= radius) yield return new Vector2i(x, z);
    }
    public void Level(Vector3 centre, float radius, bool square, float height) { foreach (var cell in Cells(centre, radius, square)) s_levels[cell] = height; }
    public void Paint(Vector3 centre, float radius, bool square, TerrainModifier.PaintType type)
    {
        foreach (var cell in Cells(centre, radius, square))
        {
            cleared.Remove(cell); cultivated.Remove(cell); paved.Remove(cell);
            if (type == TerrainModifier.PaintType.Dirt) cleared.Add(cell);
            else if (type == TerrainModifier.PaintType.Cultivate) cultivated.Add(cell);
            else if (type == TerrainModifier.PaintType.Paved) paved.Add(cell);
        }
    }
}
