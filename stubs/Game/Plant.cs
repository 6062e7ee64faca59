// Stand-in for the game: Plant, a sapling or crop that grows into its grown prefab.
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public float m_growRadius = 1f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    public Status GetStatus() => (m_biome & Heightmap.FindBiome(transform.position)) == 0 ? Status.WrongBiome : Status.Healthy;
}
