// Stand-in for the game: TerrainOp, a tool's ground change (level, raise, smooth, paint).
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType;
        public bool m_square = true;
    }

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 0.1f;

    // Placed, the op changes the ground under it (level, then paint) and leaves no object behind.
    void Awake()
    {
        var map = Heightmap.FindHeightmap(transform.position);
        Vector3 p = transform.position;
        // This stub only levels and paints, and never reads the raise or smooth settings. The
        // game's TerrainOp also raises and smooths the ground when placed.
        if (m_settings.m_level) map.Level(p, m_settings.m_levelRadius, m_settings.m_square, p.y + m_settings.m_levelOffset);
        if (m_settings.m_paintCleared) map.Paint(p, m_settings.m_paintRadius, m_settings.m_square, m_settings.m_paintType);
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn) Instantiate(m_spawnOnPlaced, p, Quaternion.identity);
        var view = GetComponent<ZNetView>();
        if (view != null) view.Destroy(); else Destroy(gameObject);
    }
}
