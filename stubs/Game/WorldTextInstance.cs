// Stand-in for the game: WorldTextInstance, a text shown in the world (a ping or a shout) and its age.
using UnityEngine;

public class WorldTextInstance
{
    public Vector3 m_position;
    public string m_text = "";
    public float m_timer;
}
