using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Resolved result for one aimed object: what was hit, the hit point and the object itself.
/// </summary>
public sealed class PointAim
{
    /// <summary>Object kind the aim was resolved to.</summary>
    public PointHit Hit { get; }

    /// <summary>World point under the aim ray.</summary>
    public Vector3 Point { get; }

    /// <summary>Distance to the aimed object in metres.</summary>
    public float Distance { get; }

    /// <summary>Resolved root object of the aim.</summary>
    public GameObject Root { get; }

    /// <summary>Resolved creature when the aim is one.</summary>
    public Character Creature { get; }

    /// <summary>Display name of the aimed object.</summary>
    public string DisplayName { get; }

    /// <summary>
    /// Stores the arguments as given, with no null or range checks. Every property is read-only
    /// afterwards, so a different aim needs a new instance.
    /// </summary>
    public PointAim(PointHit hit, Vector3 point, float distance, GameObject root, Character creature, string displayName)
    {
        Hit = hit;
        Point = point;
        Distance = distance;
        Root = root;
        Creature = creature;
        DisplayName = displayName;
    }
}
