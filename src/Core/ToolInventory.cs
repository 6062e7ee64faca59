#nullable enable

namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// The tool a job needs, what it asks for. The prefab is not here: the wiring resolves it, so this
/// type stays free of game data.
/// </summary>
public readonly struct ToolNeed
{
    /// <summary>What the job needs in the hand.</summary>
    public readonly ToolKind Kind;
    /// <summary>The lowest tier that does the work.</summary>
    public readonly int MinTier;

    /// <summary>Sets the need.</summary>
    public ToolNeed(ToolKind kind, int minTier) { Kind = kind; MinTier = minTier; }
}

/// <summary>
/// One tool the companion sees, given by the wiring: what it is, how worn, where it is held and how
/// far that chest lies from the base and from the companion.
/// </summary>
public readonly struct ToolCandidate
{
    /// <summary>The Valheim prefab, the only thing a give pass is allowed to take.</summary>
    public readonly string Prefab;
    /// <summary>Which chest holds it, in the module's own key form.</summary>
    public readonly string ChestKey;
    /// <summary>What it is.</summary>
    public readonly ToolKind Kind;
    /// <summary>The tool tier.</summary>
    public readonly int Tier;
    /// <summary>Remaining durability.</summary>
    public readonly float Durability;
    /// <summary>True when taking from this chest is allowed.</summary>
    public readonly bool TakeAllowed;
    /// <summary>True when the tool was put there only for the job.</summary>
    public readonly bool Fresh;
    /// <summary>Horizontal metres from the holding chest to the base anchor.</summary>
    public readonly float ChestToBase;
    /// <summary>Horizontal metres from the holding chest to the companion.</summary>
    public readonly float ChestToNpc;

    /// <summary>Sets a candidate; null text fields are treated as empty.</summary>
    public ToolCandidate(string prefab, string chestKey, ToolKind kind, int tier, float durability,
        bool takeAllowed, bool fresh, float chestToBase, float chestToNpc)
    {
        // Null text becomes "", so a missing prefab or chest reads as empty, never null.
        Prefab = prefab ?? ""; ChestKey = chestKey ?? ""; Kind = kind; Tier = tier; Durability = durability;
        // The tier, durability and distances are stored as given, with no range or NaN check here.
        TakeAllowed = takeAllowed; Fresh = fresh; ChestToBase = chestToBase; ChestToNpc = chestToNpc;
    }
}
