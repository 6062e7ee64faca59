// Stand-in for the game: Minimap, the map's pins and explored area; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    [Serializable]
    public class SpriteData { public PinType m_name; public Sprite m_icon; }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_exploreRadius = 100f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public bool m_open;
    List<PinData> m_pins = new List<PinData>();
    BitArray m_explored;
    BitArray m_exploredOthers;
    Texture2D m_fogTexture;
    bool m_pinUpdateRequired;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
    }
    // The game explores the map around the local player as it moves, within its explore radius.
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector3 p = Player.m_localPlayer.transform.position;
        int r = (int)Mathf.Ceil(m_exploreRadius / m_pixelSize), half = m_textureSize / 2;
        int cx = Mathf.RoundToInt(p.x / m_pixelSize + half), cy = Mathf.RoundToInt(p.z / m_pixelSize + half);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * m_textureSize + x] = true;
    }
    bool ExploreOthers(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (i < 0 || i >= m_exploredOthers.Length || m_exploredOthers[i]) return false;
        m_exploredOthers[i] = true;
        return true;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_open;
    public List<PinData> GetPins() => m_pins;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }
    public int m_saves;
    /// <summary>
    /// This stub only counts calls to SaveMapData in m_saves; the game's version stores the
    /// explored map and the saved pins.
    /// </summary>
    public void SaveMapData() => m_saves++;
    public void RemovePin(PinData pin) { m_pins.Remove(pin); m_pinUpdateRequired = true; }
}
