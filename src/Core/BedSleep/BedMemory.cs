/*
 * Remembers up to four beds a companion has claimed, newest first, writes that list to a short
 * text and back, and picks which remembered bed to respawn at. Remember and Forget treat beds
 * within 2 m of each other as the same bed; TryDecode reads what Encode writes and also accepts an
 * older single-bed text as one Home record.
 */
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;
using System.Collections.Generic;
using System.Globalization;

public readonly struct BedRecord {
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public BedKind Kind { get; }
    public BedRecord(float x, float y, float z, BedKind kind) { X = x; Y = y; Z = z; Kind = kind; }
}

public static class BedMemory {
    public const int Capacity = 4;
    public const float SameBedMetres = 2f;
    public const float HomeMetres = 60f;
    public const int MaximumText = 256;

    public static BedKind Classify(bool hasHome, float bedToHome) {
        // Home only with a home known and a finite bed distance from 0 to 60 m; anything else, NaN
        // included, is Field.
        if (!hasHome || !BedSleepRules.Finite(bedToHome) || bedToHome < 0f || bedToHome > HomeMetres) return BedKind.Field;
        return BedKind.Home;
    }

    static bool Same(BedRecord a, float x, float y, float z) {
        double dx = a.X - x; double dy = a.Y - y; double dz = a.Z - z;
        // Squared 3D distance against 4, that is within 2 m.
        return dx * dx + dy * dy + dz * dz <= 4d;
    }

    public static List<BedRecord> Remember(IReadOnlyList<BedRecord> list, BedRecord record) {
        var result = new List<BedRecord> { record };
        if (list != null) foreach (var older in list) if (!Same(older, record.X, record.Y, record.Z)) result.Add(older);
        while (result.Count > Capacity) {
            var remove = -1;
            // Evicts the oldest Field record first, scanning from the end but never index 0, which
            // holds the new record; with only Home records behind it the last one goes. Example: a
            // new Field plus four Home records drops the oldest Home.
            for (int i = result.Count - 1; i >= 1; i--) if (result[i].Kind == BedKind.Field) { remove = i; break; }
            result.RemoveAt(remove >= 0 ? remove : result.Count - 1);
        }
        return result;
    }

    public static List<BedRecord> Forget(IReadOnlyList<BedRecord> list, float x, float y, float z) {
        var result = new List<BedRecord>();
        if (list != null) foreach (var record in list) if (!Same(record, x, y, z)) result.Add(record);
        return result;
    }

    public static string Encode(IReadOnlyList<BedRecord> list) {
        if (list == null || list.Count == 0) return "";
        // Output reads like v2|h:1.00;2.00;3.00|f:..., at most Capacity entries, with coordinates
        // at two decimals in the invariant culture so the text is the same on any locale.
        var builder = new System.Text.StringBuilder("v2");
        var y = System.Globalization.CultureInfo.InvariantCulture;
        for (int i = 0; i < list.Count && i < Capacity; i++) {
            var record = list[i];
            builder.Append('|').Append(record.Kind == BedKind.Home ? 'h' : 'f').Append(':')
                .Append(record.X.ToString("0.00", y)).Append(';')
                .Append(record.Y.ToString("0.00", y)).Append(';')
                .Append(record.Z.ToString("0.00", y));
        }
        return builder.ToString();
    }

    public static bool TryDecode(string text, out List<BedRecord> list) {
        list = new List<BedRecord>();
        if (string.IsNullOrEmpty(text) || text.Length > MaximumText) return false;
        // Text without the v2| prefix goes to BedRecordCodec as a single record, kept as Home.
        if (!text.StartsWith("v2|", System.StringComparison.Ordinal)) {
            if (!BedRecordCodec.TryDecode(text, out var oldx, out var oldy, out var oldz)) return false;
            list.Add(new BedRecord(oldx, oldy, oldz, BedKind.Home));
            return true;
        }
        var parts = text.Split('|');
        if (parts.Length < 2 || parts.Length - 1 > Capacity) return false;
        var result = new List<BedRecord>();
        for (int p = 1; p < parts.Length; p++) {
            var part = parts[p];
            // Each entry needs a kind letter h or f, a colon and coordinates; one bad entry fails
            // the whole decode and leaves list empty.
            if (part.Length < 3 || part[1] != ':' || (part[0] != 'h' && part[0] != 'f')) return false;
            if (!BedRecordCodec.TryDecode(part.Substring(2), out var x, out var y, out var z)) return false;
            result.Add(new BedRecord(x, y, z, part[0] == 'h' ? BedKind.Home : BedKind.Field));
        }
        list = result;
        return true;
    }
}

public static class BedRespawnPolicy {
    public const float HomePreferenceMetres = 20f;
    public static int Choose(IReadOnlyList<BedRespawnCandidate> candidates, bool enabled, out string reason) {
        reason = "";
        if (!enabled) { reason = "respawn at the bed is switched off"; return -1; }
        if (candidates == null || candidates.Count == 0) { reason = "no claimed bed is remembered"; return -1; }
        int best = -1, home = -1;
        for (int i = 0; i < candidates.Count; i++) {
            var c = candidates[i];
            // Only loaded, intact, allowed, safe beds with a finite player distance from 0 to 48 m
            // are considered.
            if (!c.Loaded || !c.Intact || !c.OwnerAllows || !c.Safe || !BedSleepRules.Finite(c.ToPlayer) || c.ToPlayer < 0 || c.ToPlayer > 48f) continue;
            if (best < 0 || c.ToPlayer < candidates[best].ToPlayer) best = i;
            if (c.Record.Kind == BedKind.Home && (home < 0 || c.ToPlayer < candidates[home].ToPlayer)) home = i;
        }
        if (best < 0) { reason = "no remembered bed is loaded, intact, ours, safe and near the player"; return -1; }
        // A Home bed wins over the nearest bed when it is at most 20 m farther: nearest Field at
        // 10 m and Home at 25 m picks Home, Home at 35 m would not.
        if (home >= 0 && candidates[home].ToPlayer <= candidates[best].ToPlayer + HomePreferenceMetres) best = home;
        var chosen = candidates[best];
        reason = chosen.Record.Kind == BedKind.Home ? "the home bed is intact, loaded and near" : "a bed claimed on the road is intact, loaded and near";
        return best;
    }
}
