using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The pure rules of the companion's chest sort: which chest may take part, what a trip may carry, and how
/// the carried stacks and chest labels are written to and read back from a string.
/// </summary>
public static class ChestSortRules
{
    // The ledger keeps at most this many carried rows.
    public const int MaximumLedgerRows = 24;

    public const int MaximumLabels = 64;

    // Ships, carts and their parts never take part in a sort.
    public static bool IsVehicleComponents(IReadOnlyCollection<string> components)
        => components != null && (components.Contains("Ship") || components.Contains("Vagon")
            || components.Contains("Waternet") || components.Contains("ShipControlls") || components.Contains("Mast"));

    /// <summary>
    /// Only the component facts vary here and every other fact is set to pass. Evaluate can then
    /// return only Invalid, Vehicle, WorldLoot, NotPlayerBuilt or None. Null components give
    /// Invalid.
    /// </summary>
    public static ChestSortContainerFacts FromComponents(IReadOnlyCollection<string> components, bool placedByPlayer)
        => new()
        {
            HasContainer = components != null && components.Contains("Container"),
            HasPiece = components != null && components.Contains("Piece"),
            PlacedByPlayer = placedByPlayer,
            IsVehicle = IsVehicleComponents(components),
            Loaded = true, Owner = true, InUse = false, AccessOk = true, WardOk = true,
            KeepSign = false, Readable = true, InRange = true, Visible = true,
        };

    /// <summary>
    /// The first failing check decides the reason, so order matters. A ship hull with no Piece
    /// reports Vehicle, not WorldLoot.
    /// </summary>
    public static ChestSortSkip Evaluate(ChestSortContainerFacts f)
    {
        if (!f.HasContainer) return ChestSortSkip.Invalid;
        if (f.IsVehicle) return ChestSortSkip.Vehicle;
        if (!f.HasPiece) return ChestSortSkip.WorldLoot;
        if (!f.PlacedByPlayer) return ChestSortSkip.NotPlayerBuilt;
        if (!f.Loaded) return ChestSortSkip.NotLoaded;
        if (!f.Owner) return ChestSortSkip.NotOwner;
        if (f.InUse) return ChestSortSkip.InUse;
        if (!f.WardOk) return ChestSortSkip.ForeignWard;
        if (!f.AccessOk) return ChestSortSkip.NoAccess;
        if (f.KeepSign) return ChestSortSkip.KeepSign;
        if (!f.Readable) return ChestSortSkip.Unreadable;
        if (!f.InRange) return ChestSortSkip.TooFar;
        if (!f.Visible) return ChestSortSkip.Hidden;
        return ChestSortSkip.None;
    }

    /// <summary>
    /// Whether a chest may be sorted: always on an explicit order, otherwise only with the deposit grant.
    /// </summary>
    public static bool MayAutoSort(bool explicitOrder, bool depositGrant)
        => explicitOrder || depositGrant;

    /// <summary>The full clause: for a SortMe chest the take grant decides instead of the deposit grant.</summary>
    public static bool MayAutoSort(bool explicitOrder, bool sortMeChest, bool depositGrant, bool takeGrant)
        => explicitOrder || (sortMeChest ? takeGrant : depositGrant);

    /// <summary>
    /// Whether stacks of this prefab may leave the chest: always on an explicit order or without a take list,
    /// otherwise only when the exact prefab is listed.
    /// </summary>
    public static bool MayTakeOut(bool explicitOrder, IReadOnlyCollection<string> takeItems, string prefab)
        => explicitOrder || takeItems == null || takeItems.Contains(prefab);

    /// <summary>The sort reach in metres, kept between 5 and 60; 30 when the value is not a number.</summary>
    public static float ClampRadius(float radius)
        => float.IsNaN(radius) || float.IsInfinity(radius) ? 30f : Math.Max(5f, Math.Min(60f, radius));

    /// <summary>The key a chest is stored under: user and id.</summary>
    public static string Key(long user, uint id) => user.ToString(CultureInfo.InvariantCulture)
        + ":" + id.ToString(CultureInfo.InvariantCulture);

    // When the unequipped stacks do not cover the units, equipped stacks are picked, smallest first, until they do.
    public static List<int> CarriedGearToRelease(IReadOnlyList<int> stacks, IReadOnlyList<bool> equipped, int units)
    {
        List<int> outSlots = new();
        // Mismatched lists or fewer than one unit release nothing.
        if (stacks == null || equipped == null || stacks.Count != equipped.Count || units < 1) return outSlots;
        // Summed in a long so that many large stacks cannot overflow.
        long carriedUnits = 0;
        for (int i = 0; i < stacks.Count; i++) if (!equipped[i] && stacks[i] > 0) carriedUnits += stacks[i];
        if (carriedUnits >= units) return outSlots;
        // Smallest equipped stacks come first, with ties going to the lower slot. Example:
        // equipped stacks 5, 3 and 8, nothing unequipped, 10 units: slots 1, 0 and 2 are picked
        // (3, then 8, then 16 units). If all equipped stacks together fall short, all of them are
        // returned.
        foreach (int i in Enumerable.Range(0, stacks.Count).Where(i => equipped[i] && stacks[i] > 0)
            .OrderBy(i => stacks[i]).ThenBy(i => i))
        {
            outSlots.Add(i);
            carriedUnits += stacks[i];
            if (carriedUnits >= units) break;
        }
        return outSlots;
    }

    // How many units of one stack fit within the pack capacity above what rests on the body already, rounded
    // down so the carry never reads overburdened. A unit weighing nothing never burdens the pack.
    public static int PackRoomUnits(int amount, float carryLimit, float packWeight, float unitWeight)
    {
        if (amount < 1 || float.IsNaN(packWeight) || float.IsInfinity(packWeight)
            || float.IsNaN(unitWeight) || float.IsInfinity(unitWeight) || packWeight < 0f || unitWeight < 0f) return 0;
        if (unitWeight == 0f) return amount;
        // A limit that is not a positive finite number counts as 300. Example: limit 300, pack
        // 250, unit weight 12 gives floor(50 / 12) = 4 units.
        double room = System.Math.Floor(((float.IsNaN(carryLimit) || float.IsInfinity(carryLimit) || carryLimit <= 0f
            ? 300f : carryLimit) - (double)packWeight) / unitWeight);
        // A pack already over the limit gives negative room and so 0.
        return room < 1d ? 0 : (int)System.Math.Min(amount, room);
    }
    /// <summary>
    /// Each row is From|To|Prefab|Quality|Variant|Units|MaxStack|Category, joined by ';', first 24
    /// rows only. ParseLedger reads this layout back.
    /// </summary>
    public static string FormatLedger(IEnumerable<(ChestSortMove Move, int Units)> carried)
    {
        StringBuilder sb = new();
        foreach ((ChestSortMove move, int units) in carried.Take(MaximumLedgerRows))
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(move.From).Append('|').Append(move.To).Append('|').Append(move.Prefab).Append('|')
              .Append(move.Quality.ToString(CultureInfo.InvariantCulture)).Append('|').Append(move.Variant).Append('|')
              .Append(units.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(move.MaxStack.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(((byte)move.Category).ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    public static List<(ChestSortMove Move, int Units)> ParseLedger(string text)
    {
        List<(ChestSortMove, int)> entries = new();
        // Text over 8192 characters is rejected whole, not read in part.
        if (string.IsNullOrEmpty(text) || text.Length > 8192) return entries;
        foreach (string part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The cap counts accepted rows, so dropped rows do not use it up.
            if (entries.Count >= MaximumLedgerRows) break;
            string[] f = part.Split('|');
            // NumberStyles.None rejects signs and spaces. A negative or padded number, or a row
            // without exactly eight fields, drops that row alone.
            if (f.Length != 8 || !int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out int quality)
                || !int.TryParse(f[5], NumberStyles.None, CultureInfo.InvariantCulture, out int units)
                || !int.TryParse(f[6], NumberStyles.None, CultureInfo.InvariantCulture, out int maxStack)
                || !int.TryParse(f[7], NumberStyles.None, CultureInfo.InvariantCulture, out int category)) continue;
            ChestSortMove m = ChestSortMove.Create(f[0], f[1], f[2], quality, f[4], units, maxStack, (ChestSortCategory)(byte)category);
            if (m != null) entries.Add((m, units));
        }
        return entries;
    }

    public static Dictionary<string, ChestSortCategory> ParseLabels(string text)
    {
        Dictionary<string, ChestSortCategory> labels = new(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text) || text.Length > 8192) return labels;
        foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int sign = pair.IndexOf('=');
            // Skips pairs with no '=' or an empty prefab. The category is everything after the
            // first '='.
            if (sign <= 0) continue;
            string prefab = pair[..sign];
            ChestSortCategory c = ChestSortWords.FromCode(pair[(sign + 1)..]);
            // Later pairs for the same prefab overwrite earlier ones. Once 64 prefabs are held,
            // new prefabs are dropped but held ones can still change. A code that maps to the
            // default category is ignored.
            if (ChestSortBudget.Key(prefab) && prefab.IndexOf('=') < 0 && c != default && labels.Count < MaximumLabels) labels[prefab] = c;
        }
        return labels;
    }

    public static string FormatLabels(IReadOnlyDictionary<string, ChestSortCategory> labels)
    {
        StringBuilder sb = new();
        // Ordinal key order makes the same labels always give the same string, and it decides
        // which 64 are kept.
        foreach (var pair in labels.OrderBy(p => p.Key, StringComparer.Ordinal).Take(MaximumLabels))
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(pair.Key).Append('=').Append(ChestSortWords.Code(pair.Value));
        }
        return sb.ToString();
    }
}
