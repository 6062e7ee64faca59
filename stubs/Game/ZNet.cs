// Stand-in for the game: ZNet, the single-player network: a server with no peers, world id and time.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID = 1L;
    public double m_netTime = 2700.0;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, true);

    void Awake() { instance = this; if (ZDOMan.instance == null) new ZDOMan(); }
    void Update() { m_netTime += Time.deltaTime; ZDOMan.instance?.Update(Time.deltaTime); }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Fixed to a local server with one player and no peers; the game's ZNet reports the live
    /// session.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public int GetPeerConnections() => 0;
    public int GetNrOfPlayers() => 1;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
}
