using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

/// <summary>
/// The persisted bed record.  A single string per world: the position the
/// companion claimed for itself.  The owning piece is not stored as an id;
/// the bed is found again by its position.
/// </summary>
public static class BedRecordCodec
{
    public const string KeyPrefix = "altarex.lc.bed.";
    public const float Limit = 100000f;

    public static string Key(long worldUid)
    { return KeyPrefix + worldUid.ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Two decimals in the invariant culture, so the text reads back the same under any locale.
    /// Example: (1.234, -5, 0) gives "1.23;-5.00;0.00".
    /// </summary>
    public static string Encode(float x, float y, float z)
    { return x.ToString("0.00", CultureInfo.InvariantCulture) + ";"
        + y.ToString("0.00", CultureInfo.InvariantCulture) + ";"
        + z.ToString("0.00", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Rejects null, empty, over 64 characters, a count of parts other than three, any unparsable
    /// or non-finite part, and any coordinate beyond ±100000. NumberStyles.Float also accepts
    /// exponent notation.
    /// </summary>
    public static bool TryDecode(string text, out float x, out float y, out float z)
    {
        x = y = z = 0f;
        if (string.IsNullOrEmpty(text) || text.Length > 64)
            return false;
        string[] parts = text.Split(';');
        if (parts.Length != 3)
            return false;
        const NumberStyles style = NumberStyles.Float;
        if (!float.TryParse(parts[0], style, CultureInfo.InvariantCulture, out x)
            || !float.TryParse(parts[1], style, CultureInfo.InvariantCulture, out y)
            || !float.TryParse(parts[2], style, CultureInfo.InvariantCulture, out z))
            return false;
        return BedSleepRules.Finite(x) && BedSleepRules.Finite(y) && BedSleepRules.Finite(z)
            && Math.Abs(x) <= Limit && Math.Abs(y) <= Limit && Math.Abs(z) <= Limit;
    }
}
