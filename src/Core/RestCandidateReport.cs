/*
 * Records how far one fire candidate got through the rest checks and turns that record into text:
 * a compact invariant-culture diagnostic line capped at 220 characters, and a localized reason
 * read through CoreText. Summarize picks the candidate that progressed furthest to explain a
 * failed scan, Join chains the diagnostic lines under a length limit, and Signature gives a short
 * id:refusal string for each candidate. RestRefusalTexts holds the localized lines those methods
 * format. RestedKeepRules separately decides whether the rested effect is added, refreshed or left
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Why one native <c>odb:Fireplace</c> candidate ended where it did, with the checks it
/// passed along the way. Never an identity or object reference.
/// </summary>
public sealed class RestCandidateReport
{
    /// <summary>
    /// Printed as "fire#&lt;Id&gt;" and used in Signature; it holds no object reference.
    /// </summary>
    public uint Id;
    /// <summary>
    /// NaN means "not measured"; N prints any non-finite value as "n/a".
    /// </summary>
    public float Distance = float.NaN;
    public float DeltaY = float.NaN;
    public float Cover = float.NaN;
    /// <summary>Height of the nearest horizontal surface over the point (metres), NaN when unknown.</summary>
    public float CoverHeight = float.NaN;
    /// <summary>
    /// Tri-state check results: -1 means not checked and 0 means failed. B prints -1 as "-", 0 as
    /// "0" and any positive value as "1". Reason treats only Roof == 1 as a roof, so an unchecked
    /// roof reads as "no".
    /// </summary>
    public sbyte Burning = -1, Visible = -1, Ground = -1, Roof = -1, Heat = -1;
    /// <summary>
    /// "-" means not evaluated. Reason adds Dry to the Unsafe text only when it is longer than one
    /// character and is not "ok".
    /// </summary>
    public string Dry = "-";
    public string Route = "-";
    public string Path = "-";
    public string HeatNote = "";
    public RestRefusal Refusal;
    public string Detail = "";

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always '.', whatever the locale. For
    /// example, 3.24f with "0.0" prints "3.2".
    /// </summary>
    private static string N(float value, string format) => float.IsNaN(value) || float.IsInfinity(value)
        ? "n/a" : value.ToString(format, CultureInfo.InvariantCulture);
    private static string B(sbyte value) => value < 0 ? "-" : (value == 0 ? "0" : "1");

    private static string Clean(string value, int limit)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var builder = new StringBuilder(Math.Min(value.Length, limit));
        for (int i = 0; i < value.Length && builder.Length < limit; i++)
        {
            char c = value[i];
            if (c == '\n' || c == '\r' || c == '\t' || c == '|') c = ' ';
            if (!char.IsControl(c)) builder.Append(c);
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Upper bound on one diagnostic line, including the "~" truncation mark.
    /// </summary>
    public const int MaximumText = 220;

    /// <summary>
    /// Example start: Id 7 and Distance 3.24 give "fire#7 d=3.2 burn=-" when Burning is unchecked.
    /// Free-text fields pass through Clean with separate limits: 60 for HeatNote, 50 for Dry, 30
    /// for Route, 20 for Path and 50 for Detail.
    /// </summary>
    public string ToDiagnostic()
    {
        var text = new StringBuilder(160);
        text.Append("fire#").Append(Id)
            .Append(" d=").Append(N(Distance, "0.0"))
            .Append(" burn=").Append(B(Burning))
            .Append(" view=").Append(B(Visible))
            .Append(" ground=").Append(B(Ground))
            .Append(" dy=").Append(N(DeltaY, "0.0"))
            .Append(" cover=").Append(N(Cover, "0.00"))
            .Append(" roof=").Append(B(Roof))
            .Append(" coverH=").Append(N(CoverHeight, "0.0"))
            .Append(" heat=").Append(B(Heat));
        // The note is attached directly after the heat digit, with no space, and only when
        // non-empty.
        if (HeatNote.Length != 0) text.Append('{').Append(Clean(HeatNote, 60)).Append('}');
        text.Append(" dry=").Append(Clean(Dry, 50))
            .Append(" route=").Append(Clean(Route, 30))
            .Append(" path=").Append(Clean(Path, 20))
            .Append(" => ").Append(Refusal == RestRefusal.None ? "OK" : Refusal.ToString());
        if (Detail.Length != 0) text.Append(" (").Append(Clean(Detail, 50)).Append(')');
        // An overlong line keeps its first 219 characters plus "~", so the result is never longer
        // than 220.
        return text.Length <= MaximumText ? text.ToString() : text.ToString(0, MaximumText - 1) + "~";
    }

    /// <summary>
    /// Turns Refusal into one localized sentence. Only NoCover and Unsafe add the measured details.
    /// </summary>
    public string Reason()
    {
        switch (Refusal)
        {
            case RestRefusal.Far: return CoreText.Text(RestRefusalTexts.Far);
            case RestRefusal.NotBurning: return CoreText.Text(RestRefusalTexts.NotBurning);
            case RestRefusal.NoView: return CoreText.Text(RestRefusalTexts.NoView);
            case RestRefusal.NoGround: return CoreText.Text(RestRefusalTexts.NoGround);
            case RestRefusal.OutOfRange: return CoreText.Text(RestRefusalTexts.OutOfRange);
            // The third argument is either "" or ", height N m" with its leading comma. It is
            // added only when CoverHeight is known and not negative, so an unknown height leaves
            // the parenthesis as "(cover …, roof …)".
            case RestRefusal.NoCover: return CoreText.Format(RestRefusalTexts.NoCover,
                N(Cover, "0.00"),
                CoreText.Text(Roof == 1 ? RestRefusalTexts.RoofYes : RestRefusalTexts.RoofNo),
                float.IsNaN(CoverHeight) || CoverHeight < 0f ? ""
                    : ", " + CoreText.Format(RestRefusalTexts.CoverHeight, N(CoverHeight, "0.0")));
            case RestRefusal.NoHeat: return CoreText.Text(RestRefusalTexts.NoHeat);
            case RestRefusal.Unsafe: return CoreText.Text(RestRefusalTexts.Unsafe)
                + (Dry.Length > 1 && Dry != "ok" ? " (" + Clean(Dry, 40) + ")" : "");
            case RestRefusal.NoRoute: return CoreText.Text(RestRefusalTexts.NoRoute);
            case RestRefusal.NoPath: return CoreText.Text(RestRefusalTexts.NoPath);
            case RestRefusal.Budget: return CoreText.Text(RestRefusalTexts.Budget);
            case RestRefusal.OpenAirRain: return CoreText.Text(RestRefusalTexts.OpenAirRain);
            case RestRefusal.OpenAirFreezing: return CoreText.Text(RestRefusalTexts.OpenAirFreezing);
            case RestRefusal.OpenAirWeatherUnknown: return CoreText.Text(RestRefusalTexts.OpenAirWeatherUnknown);
            case RestRefusal.BossArena: return CoreText.Text(RestRefusalTexts.BossArena);
            case RestRefusal.OutsideLoaded: return CoreText.Text(RestRefusalTexts.OutsideLoaded);
            // Covers None and any refusal not listed above.
            default: return CoreText.Text(RestRefusalTexts.Unknown);
        }
    }

    /// <summary>
    /// With no reports, a saturated scan says the scan was limited rather than claiming no fire
    /// exists. Otherwise it explains the report with the highest Progress value; on a tie the
    /// earlier report stays, because the comparison is strictly greater-than.
    /// </summary>
    public static string Summarize(IReadOnlyList<RestCandidateReport> reports, bool limited, int colliderCount)
    {
        if (reports == null || reports.Count == 0)
            return CoreText.Text(limited ? RestRefusalTexts.ScanLimited : RestRefusalTexts.NoFire);
        RestCandidateReport furthest = reports[0];
        foreach (RestCandidateReport report in reports)
            if (Progress(report.Refusal) > Progress(furthest.Refusal)) furthest = report;
        return CoreText.Format(RestRefusalTexts.FireFound, reports.Count, furthest.Reason());
    }

    /// <summary>
    /// Starts with a header like "colliders=64(saturated); candidates=3". Each report is added with
    /// " | " only if its line plus the three-character separator still fits in maximum. At the
    /// first report that does not fit, " | ..." is appended and the loop stops, so the result can
    /// run up to six characters past maximum.
    /// </summary>
    public static string Join(IReadOnlyList<RestCandidateReport> reports, int colliderCount, bool limited, int maximum = 720)
    {
        var text = new StringBuilder("colliders=").Append(colliderCount)
            .Append(limited ? "(saturated)" : "")
            .Append("; candidates=").Append(reports == null ? 0 : reports.Count);
        if (reports != null)
        {
            foreach (RestCandidateReport report in reports)
            {
                if (text.Length + report.ToDiagnostic().Length + 3 > maximum)
                {
                    text.Append(" | ...");
                    break;
                }
                text.Append(" | ").Append(report.ToDiagnostic());
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Writes "Id:refusal number," for each report in list order; a report with Id 7 and refusal
    /// value 3 adds "7:3,". Equal strings therefore mean the same candidates in the same order with
    /// the same outcomes. A null or empty list gives "".
    /// </summary>
    public static string Signature(IReadOnlyList<RestCandidateReport> reports)
    {
        var text = new StringBuilder();
        if (reports != null) foreach (RestCandidateReport report in reports)
            text.Append(report.Id).Append(':').Append((int)report.Refusal).Append(',');
        return text.ToString();
    }

    /// <summary>
    /// Ranks a refusal by its numeric enum value, except BossArena and OutsideLoaded, which count
    /// as 1. Any refusal with a value above 1 is therefore chosen over them when Summarize picks
    /// the furthest candidate.
    /// </summary>
    private static int Progress(RestRefusal refusal)
        => refusal == RestRefusal.BossArena || refusal == RestRefusal.OutsideLoaded ? 1 : (int)refusal;
}

/// <summary>
/// One line per refusal a native comfort fire can have, plus the scan summaries.
/// </summary>
public static class RestRefusalTexts
{
    public static readonly CoreLine Far = new CoreLine("core.restfire.far",
        "огонь дальше радиуса обзора", "the fire is beyond the view radius");
    public static readonly CoreLine NotBurning = new CoreLine("core.restfire.notburning",
        "огонь не горит", "the fire is not burning");
    public static readonly CoreLine NoView = new CoreLine("core.restfire.noview",
        "огонь не виден: на линии преграда", "the fire is not visible: something blocks the line");
    public static readonly CoreLine NoGround = new CoreLine("core.restfire.noground",
        "у огня нет подтверждённой опоры", "there is no confirmed footing by the fire");
    public static readonly CoreLine OutOfRange = new CoreLine("core.restfire.outofrange",
        "точка у огня вне допустимого радиуса или высоты",
        "the spot by the fire is outside the allowed radius or height");
    /// <summary>
    /// {0} is the cover fraction, {1} is the RoofYes or RoofNo word, and {2} is the optional height
    /// clause, which already carries its own leading comma.
    /// </summary>
    public static readonly CoreLine NoCover = new CoreLine("core.restfire.nocover",
        "над точкой у огня нет надёжного укрытия (покрытие {0}, крыша {1}{2})",
        "there is no reliable cover over the spot by the fire (cover {0}, roof {1}{2})");
    public static readonly CoreLine RoofYes = new CoreLine("core.restfire.roofyes", "есть", "yes");
    public static readonly CoreLine RoofNo = new CoreLine("core.restfire.roofno", "нет", "no");
    /// <summary>Appended to the cover reason only when a horizontal surface was actually found.</summary>
    public static readonly CoreLine CoverHeight = new CoreLine("core.restfire.coverheight",
        "высота {0} м", "height {0} m");
    public static readonly CoreLine NoHeat = new CoreLine("core.restfire.noheat",
        "точка у огня вне зоны его тепла", "the spot by the fire is outside its warmth");
    public static readonly CoreLine Unsafe = new CoreLine("core.restfire.unsafe",
        "точка у огня небезопасна", "the spot by the fire is unsafe");
    public static readonly CoreLine NoRoute = new CoreLine("core.restfire.noroute",
        "нет сухого безопасного маршрута к огню", "there is no dry, safe route to the fire");
    public static readonly CoreLine NoPath = new CoreLine("core.restfire.nopath",
        "нет проходимого native пути к огню", "there is no walkable native path to the fire");
    public static readonly CoreLine Budget = new CoreLine("core.restfire.budget",
        "лимит проверок пути в этом обзоре исчерпан",
        "the path-check limit of this scan is used up");
    public static readonly CoreLine OpenAirRain = new CoreLine("core.restfire.openairrain",
        "костёр под открытым небом, но идёт дождь: мокрому отдыхать нельзя",
        "the fire is in the open, but it is raining: a wet one cannot rest");
    public static readonly CoreLine OpenAirFreezing = new CoreLine("core.restfire.openairfreezing",
        "костёр под открытым небом, но стужа требует ещё и крыши",
        "the fire is in the open, but the freezing cold also needs a roof");
    public static readonly CoreLine OpenAirWeatherUnknown = new CoreLine("core.restfire.openairunknown",
        "костёр под открытым небом, но местная погода не подтверждена",
        "the fire is in the open, but the local weather is not confirmed");
    public static readonly CoreLine BossArena = new CoreLine("core.restfire.bossarena",
        "у этого огня сейчас бой с боссом: здесь не отдыхают",
        "there is a boss fight at this fire right now: no one rests here");
    public static readonly CoreLine OutsideLoaded = new CoreLine("core.restfire.outsideloaded",
        "огонь вдали, за пределами зоны, которую игра держит загруженной вокруг командира",
        "the fire is far away, outside the area the game keeps loaded around the commander");
    public static readonly CoreLine Unknown = new CoreLine("core.restfire.unknown",
        "причина не определена", "the reason is not determined");
    public static readonly CoreLine ScanLimited = new CoreLine("core.restfire.scanlimited",
        "Локальный обзор отдыха ограничен; безопасное место не подтверждено",
        "The local rest scan is limited; a safe place is not confirmed");
    public static readonly CoreLine NoFire = new CoreLine("core.restfire.nofire",
        "В локальном обзоре нет горящего огня рядом", "There is no burning fire nearby in the local scan");
    /// <summary>
    /// {0} is the number of candidates reported and {1} is the reason for the furthest one.
    /// </summary>
    public static readonly CoreLine FireFound = new CoreLine("core.restfire.firefound",
        "Огонь найден ({0}), но не подходит: {1}",
        "A fire was found ({0}), but it does not fit: {1}");

    /// <summary>
    /// Static field initializers run in textual order, so this must stay after every line above for
    /// all of them to be set when collected.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(RestRefusalTexts));
}

/// <summary>
/// When the rested effect must be added or get a fresh lease this frame.
/// </summary>
public static class RestedKeepRules
{
    /// <summary>Top up while the effect has less than this many seconds left.</summary>
    public const float RefreshBelowSeconds = 300f;
    public const float KeepSeconds = 1800f;

    /// <summary>
    /// Does nothing unless both always and haveSource hold, even when the effect is missing.
    /// Example: 301 seconds left gives None; 300 or a non-finite remainder gives Refresh.
    /// </summary>
    public static RestedKeepAction Decide(bool always, bool haveSource, bool hasEffect, float remaining)
    {
        if (!always || !haveSource) return RestedKeepAction.None;
        if (!hasEffect) return RestedKeepAction.Add;
        if (float.IsNaN(remaining) || float.IsInfinity(remaining)) return RestedKeepAction.Refresh;
        return remaining > RefreshBelowSeconds ? RestedKeepAction.None : RestedKeepAction.Refresh;
    }
}
