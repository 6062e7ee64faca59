/*
 * Decides which prefab names may be gathered and defines the request, parse-result and progress
 * types used by the gather pipeline. A name is admissible if it is a well-formed identifier and
 * not a cultivated crop. It is admitted if it is also non-legacy and appears in the fixed baseline
 * or in the registered snapshot. Register replaces that snapshot in one reference swap.
 * TargetGatherRequest and TargetGatherProgress validate everything in their constructors and throw
 * ArgumentException, so an existing instance is always within bounds.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Pure hardcoded whole-derived-prefab policy plus startup-produced snapshot.
/// No Resources/Harvestables lookup, connection state, or title text is admission authority.
/// </summary>
public static class TargetGatherResources
{
    public const int MaximumNameLength = 48;

    public static bool WellFormed(string? name)
    {
        // Names must be 2 to 48 characters long. Null fails here, so later members can assume a
        // non-null name once this returns true.
        if (name == null || name.Length is < 2 or > MaximumNameLength) return false;
        // The first character must be an ASCII letter, and the rest may be ASCII letters, digits
        // or underscores. A name like "Mushroom_2" passes, while "2Coal" or "Tin-Ore" fail.
        if (name[0] is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z'))) return false;
        foreach (var c in name)
            if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_'))
                return false;
        return true;
    }

    /// <summary>
    /// Only these exact names are excluded, so a name like "CarrotSeeds" is still admissible.
    /// </summary>
    public static bool IsCultivatedCrop(string? name)
        => name is "Carrot" or "Turnip" or "Onion";

    public static bool Admissible(string? name) => WellFormed(name) && !IsCultivatedCrop(name);

    /// <summary>
    /// These names are admitted without registration.
    /// </summary>
    private static readonly string[] BaselineNames =
    {
        "TinOre", "Coal", "Resin", "FineWood", "ElderBark", "YggdrasilWood",
        "Flax", "Barley", "Mushroom", "MushroomYellow", "MushroomBlue",
        "Blueberries", "Cloudberry", "Thistle", "Honey",
        "SilverOre", "Obsidian", "BlackMetalScrap", "Crystal", "Tar", "CarrotSeeds",
        "TurnipSeeds", "MushroomJotunPuffs", "MushroomMagecap", "Fiddleheadfern",
        "RoyalJelly", "RoundLog", "Blackwood", "Frostwood"
    };

    private static readonly HashSet<string> Baseline =
        new HashSet<string>(BaselineNames, StringComparer.Ordinal);

    public static bool IsBaseline(string? name) => name != null && Baseline.Contains(name);

    /// <summary>
    /// The set is never changed after it is published. Register and ClearRegistered build a new set
    /// and swap the reference, so a reader sees either the whole old snapshot or the whole new one.
    /// </summary>
    private static volatile HashSet<string> registered = new HashSet<string>(StringComparer.Ordinal);

    public static bool IsRegistered(string? name) => name != null && registered.Contains(name);

    /// <summary>Admitted executable bootstrap set: Admissible AND (closed baseline OR verified drop).</summary>
    public static bool IsAdmitted(string? name)
        => Admissible(name) && !TargetGatherFilter.IsLegacy(name!) && (Baseline.Contains(name!) || registered.Contains(name!));

    /// <summary>
    /// Publish a complete startup discovery snapshot. A missing list yields an empty snapshot.
    /// </summary>
    public static void Register(IEnumerable<string> names)
    {
        // Each name is filtered by the same admissibility and non-legacy rules as IsAdmitted
        // before it is added. Duplicates collapse, and a null list publishes an empty set.
        var next = new HashSet<string>(StringComparer.Ordinal);
        if (names != null)
            foreach (var n in names)
                if (Admissible(n) && !TargetGatherFilter.IsLegacy(n)) next.Add(n!);
        registered = next;
    }

    /// <summary>Defer/inert path and reload cleanup. Clearing never creates fabricated prefabs.</summary>
    public static void ClearRegistered() => registered = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Counts only the names that survived filtering in the latest Register call, not the number
    /// supplied.
    /// </summary>
    public static int RegisteredCount => registered.Count;
}

/// <summary>Bounded exact request supported by this native executor.</summary>
public sealed class TargetGatherRequest
{
    /// <summary>
    /// This is the unit ceiling shared by requests, progress and TargetGatherFilter's Limit bound.
    /// </summary>
    public const int MaximumTaskUnits = 20;
    public const float DefaultRadiusMeters = 32f;
    public const float MinimumRadiusMeters = 12f;
    public const float MaximumRadiusMeters = 64f;

    public string OriginalText { get; }
    public string CanonicalPrefab { get; }
    public int MaximumUnits { get; }
    public bool HasExplicitQuantity { get; }
    public TargetGatherScope Scope { get; }
    /// <summary>Zero until a distance is explicitly spoken.</summary>
    public float RadiusMeters { get; }
    /// <summary>
    /// A RadiusMeters of 0 means no distance was given and resolves to the 32 m default, while any
    /// nonzero value has already been checked to lie within 12–64.
    /// </summary>
    public float EffectiveRadiusMeters => RadiusMeters > 0 ? RadiusMeters : DefaultRadiusMeters;

    public TargetGatherRequest(string originalText, string canonicalPrefab, int maximumUnits,
        bool explicitQuantity, TargetGatherScope scope, float radiusMeters = 0f)
    {
        // The phrase must be 1 to 240 characters, must not be blank, and must not contain control
        // characters.
        if (string.IsNullOrWhiteSpace(originalText) || originalText.Length > 240)
            throw new ArgumentException("Invalid bounded original phrase");
        foreach (var c in originalText)
            if (char.IsControl(c)) throw new ArgumentException("Control character in phrase");
        if (!IsSupportedPrefab(canonicalPrefab) ||
            maximumUnits is < 1 or > MaximumTaskUnits ||
            (!explicitQuantity && maximumUnits != MaximumTaskUnits) ||
            !Enum.IsDefined(typeof(TargetGatherScope), scope) ||
            (radiusMeters != 0 && !(radiusMeters >= MinimumRadiusMeters && radiusMeters <= MaximumRadiusMeters)))
            throw new ArgumentException("Invalid exact gathering target/quantity/scope/radius");
        OriginalText = originalText;
        CanonicalPrefab = canonicalPrefab;
        MaximumUnits = maximumUnits;
        HasExplicitQuantity = explicitQuantity;
        Scope = scope;
        RadiusMeters = radiusMeters;
    }

    /// <summary>
    /// Exact 12.0..64.0m decimal radius; inputs remain bounded for slash and voice callers.
    /// </summary>
    public static bool TryParseRadius(string? text, out float meters)
    {
        meters = 0f;
        // The four-character limit keeps inputs such as "12.5" or "64" while rejecting longer
        // strings before parsing.
        if (string.IsNullOrEmpty(text) || text!.Length > 4) return false;
        // A comma is treated as a decimal point, so "12,5" parses as 12.5. AllowDecimalPoint alone
        // rejects signs, spaces and exponents, and values like "8" or "70" fail the range check.
        return float.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint,
                   System.Globalization.CultureInfo.InvariantCulture, out meters) &&
               !float.IsNaN(meters) && !float.IsInfinity(meters) &&
               meters >= MinimumRadiusMeters && meters <= MaximumRadiusMeters;
    }

    public static bool IsSupportedPrefab(string? prefab) => prefab == "Raspberry" || prefab == "Stone" ||
                                                          prefab == "Flint" || prefab == "Wood" ||
                                                          prefab == "Ooze" || prefab == "Dandelion" || prefab == "Blueberries";
}

/// <summary>
/// Separates three outcomes: text that is not a gathering phrase, a recognized phrase that was
/// rejected with a message, and a successful parse that carries a request.
/// </summary>
public readonly struct TargetGatherParseResult
{
    public bool Matched { get; }
    public bool Success { get; }
    public TargetGatherRequest? Request { get; }
    public string Message { get; }

    private TargetGatherParseResult(bool matched, TargetGatherRequest? request, string message)
    {
        Matched = matched;
        // Success is derived from the presence of a request, so Rejected is always Matched but
        // never successful.
        Success = request != null;
        Request = request;
        Message = message;
    }

    public static TargetGatherParseResult Unmatched() => new TargetGatherParseResult(false, null, "");

    public static TargetGatherParseResult Rejected(string message)
        => new TargetGatherParseResult(true, null, message);

    public static TargetGatherParseResult Parsed(TargetGatherRequest request)
        => new TargetGatherParseResult(true, request, "");
}

/// <summary>
/// Response data is only a per-unit postcondition/count. Terminal progress is supplied
/// by the authoritative NPC postcondition observer, never by a script or UI coroutine.
/// </summary>
public sealed class TargetGatherProgress
{
    public string CanonicalPrefab { get; }
    public long TaskNonce { get; }
    public int ConfirmedUnits { get; }
    public int MaximumUnits { get; }
    /// <summary>
    /// This is never negative, because the constructor requires confirmed to be at most limit. For
    /// example, 7 confirmed out of 20 leaves 13 remaining.
    /// </summary>
    public int RemainingUnits => MaximumUnits - ConfirmedUnits;
    public TargetGatherScope Scope { get; }
    /// <summary>Already validated native status. Never null.</summary>
    public string Status { get; }

    public TargetGatherProgress(string prefab, long originalTaskNonce, int confirmed, int limit,
        TargetGatherScope scope, string actualStatus)
    {
        // The nonce must be positive, confirmed must lie in 0..limit, limit must lie in 1..20, and
        // the status must be non-null and at most 384 characters.
        if (!TargetGatherRequest.IsSupportedPrefab(prefab) || originalTaskNonce <= 0 ||
            confirmed < 0 || limit is < 1 or > TargetGatherRequest.MaximumTaskUnits ||
            confirmed > limit ||
            !Enum.IsDefined(typeof(TargetGatherScope), scope) ||
            actualStatus == null || actualStatus.Length > 384)
            throw new ArgumentException("Invalid actual target progress");
        CanonicalPrefab = prefab;
        TaskNonce = originalTaskNonce;
        ConfirmedUnits = confirmed;
        MaximumUnits = limit;
        Scope = scope;
        Status = actualStatus;
    }
}
