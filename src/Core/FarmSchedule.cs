namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Päivän kellon, yön, sateen ja vaaratilan yhteinen päätös viljelyajoille.</summary>
public static class FarmSchedule
{
    public const float DawnFraction = 0.25f;
    public const float DuskFraction = 0.75f;

    /// <summary>
    /// Danger outranks night, and night outranks rain.
    /// </summary>
    public static FarmWindow Decide(bool night, bool wet, bool danger)
        => danger ? FarmWindow.Danger : night ? FarmWindow.Night : wet ? FarmWindow.Rain : FarmWindow.Work;

    /// <summary>
    /// Work has no message key, so it returns an empty string.
    /// </summary>
    public static string Key(FarmWindow window) => window switch
    {
        FarmWindow.Danger => "farm.schedule.danger",
        FarmWindow.Rain => "farm.schedule.rain",
        FarmWindow.Night => "farm.schedule.night",
        _ => "",
    };

    /// <summary>
    /// Sekunnit seuraavaan aamunkoittoon päivän murto-osasta; valoisana työaikana palautetaan nolla.
    /// NaN-arvot ja nollaa pienempi tai yhtä suuri päivän pituus palauttavat myös nollan.
    /// </summary>
    public static float SecondsToDawn(float dayFraction, float dayLengthSeconds)
    {
        if (float.IsNaN(dayFraction) || float.IsNaN(dayLengthSeconds) || dayLengthSeconds <= 0) return 0;
        // This wraps any day count into [0, 1), so -0.1 becomes 0.9.
        float t = dayFraction - (float)System.Math.Floor(dayFraction);
        if (t >= DawnFraction && t < DuskFraction) return 0;
        // For example, t = 0.8 and a 1200 s day give (1 - 0.8 + 0.25) × 1200 = 540 s.
        float fraction = t >= DuskFraction ? 1 - t + DawnFraction : DawnFraction - t;
        return fraction * dayLengthSeconds;
    }
}
