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
}
