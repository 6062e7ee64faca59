// Stand-in for the game: WorldGenerator, the world's shape: plain flat ground of one biome around the centre, ocean far out.
using UnityEngine;

public class WorldGenerator
{
    public struct BiomeSector { public Heightmap.Biome Biome; }

    public static WorldGenerator instance = new WorldGenerator();
    public float m_groundHeight = 32f;
    public float m_landRadius = 10000f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    // The host's shore: west of this x the ground lies m_seaDepth under the ground height (the sea).
    public float m_shoreX = float.NegativeInfinity;
    public float m_seaDepth = 6f;

    public Heightmap.Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        Mathf.Sqrt(wx * wx + wy * wy) > m_landRadius ? Heightmap.Biome.Ocean : m_biome;
    public BiomeSector GetBiomeSector(Vector3 point, bool waterAlwaysOcean = false) => new BiomeSector { Biome = GetBiome(point.x, point.z) };
    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? 0f : wx < m_shoreX ? m_groundHeight - m_seaDepth : m_groundHeight;
}
