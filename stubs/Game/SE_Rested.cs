// Stand-in for the game: SE_Rested, the rested effect that lasts longer with more comfort.
using UnityEngine;

/// <summary>
/// Lacks the game's Setup, so m_baseTTL and m_TTLPerComfortLevel never set m_ttl, while in the game
/// rest time grows with comfort.
/// </summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (inShelter) comfort++;
        var groups = new System.Collections.Generic.Dictionary<Piece.ComfortGroup, int>();
        var pieces = new System.Collections.Generic.List<Piece>();
        Piece.GetAllPiecesInRadius(position, 10f, pieces);
        foreach (var p in pieces)
        {
            if (p.m_comfort <= 0) continue;
            if (p.m_comfortGroup == Piece.ComfortGroup.None) comfort += p.m_comfort;
            else if (!groups.TryGetValue(p.m_comfortGroup, out var best) || p.m_comfort > best) groups[p.m_comfortGroup] = p.m_comfort;
        }
        foreach (var v in groups.Values) comfort += v;
        return comfort;
    }
}
