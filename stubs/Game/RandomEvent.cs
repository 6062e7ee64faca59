// Stand-in for the game: RandomEvent, one world event (a raid) with its area and time.
using System;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public float m_eventRange = 96f;
    public string m_startMessage = "";
    public Vector3 m_pos;
    public float m_time;
}
