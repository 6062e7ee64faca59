/*
 * Builds the data for the companion status panel. MakeBar turns a value and a maximum into a bar
 * with tone and text, and MakeFractionBar wraps a fraction and text already prepared by the host.
 * Build assembles the trimmed name, the health, stamina and food bars, an activity line wrapped to
 * at most two lines, a reason line only when the panel text says something the brief does not, and
 * a shortened campaign line. UiRoleModel produces four role buttons, each with a reason key when
 * it is disabled.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class UiBar
    {
        public float Fraction;
        public string LabelKey = "";
        public string ValueText = "";
        public UiTone Tone;
    }

    public sealed class UiStatusFacts
    {
        public float Health;
        public float MaxHealth;
        public float Stamina;
        public float MaxStamina;
        public float Food;
        public float MaxFood;
        public bool FoodKnown;

        // Доля 0..1 и готовый текст приходят от хоста; здесь формат не собирают.
        public float FoodFraction;
        public string FoodText = "";
        public string Name = "";
        public bool Dead;
        public bool Remote;
        public string ActivityBrief = "";
        public string PanelText = "";

        public string CampaignLine = "";
    }

    public sealed class UiStatusModel
    {
        /// <summary>
        /// The part of ActivityLine before its first newline, or the whole line if there is none.
        /// </summary>
        public string Headline { get { int cut = ActivityLine.IndexOf('\n'); return cut < 0 ? ActivityLine : ActivityLine.Substring(0, cut); } }

        public static UiBar MakeBar(string labelKey, float value, float maximum, bool known = true)
        {
            // Unknown food, a maximum of zero or less, or a NaN value gives a neutral bar at zero
            // showing a dash.
            if (!known || maximum <= 0f || float.IsNaN(value) || float.IsNaN(maximum))
            {
                return new UiBar { LabelKey = labelKey, Fraction = 0f, ValueText = "—", Tone = UiTone.Neutral };
            }

            float fraction = Math.Max(0f, Math.Min(1f, value / maximum));
            var bar = new UiBar { LabelKey = labelKey, Fraction = fraction };
            // For example, 37.6 of 120 shows "38/120" at fraction 0.313, which is Warn. A negative
            // value is shown as 0.
            bar.ValueText = Math.Round(Math.Max(0f, value)).ToString("0", CultureInfo.InvariantCulture) + "/" + Math.Round(maximum).ToString("0", CultureInfo.InvariantCulture);
            // Below 25% is Danger, below 50% is Warn. These are stricter thresholds than the
            // host-fraction bar uses.
            bar.Tone = fraction < 0.25f ? UiTone.Danger : fraction < 0.5f ? UiTone.Warn : UiTone.Neutral;
            return bar;
        }

        // Полоска с готовыми долей и текстом от хоста: ниже 15% — ошибка,
        // ниже 35% — предупреждение.
        public static UiBar MakeFractionBar(string labelKey, float fraction, string text)
        {
            float clamped = float.IsNaN(fraction) ? 0f : Math.Max(0f, Math.Min(1f, fraction));
            // A NaN fraction becomes 0 and null text becomes empty. Thresholds here are 15% and
            // 35%.
            return new UiBar { LabelKey = labelKey, Fraction = clamped, ValueText = text ?? "", Tone = clamped < 0.15f ? UiTone.Danger : clamped < 0.35f ? UiTone.Warn : UiTone.Neutral };
        }

        public static UiStatusModel Build(UiStatusFacts facts, float activityWidth, int fontSize, UiTextMeasure? measure = null)
        {
            var model = new UiStatusModel { Name = (facts.Name ?? "").Trim() };
            model.Bars = new[]
            {
                MakeBar("ui.health", facts.Health, facts.MaxHealth),
                MakeBar("ui.stamina", facts.Stamina, facts.MaxStamina),
                facts.FoodKnown && facts.FoodText.Length != 0
                    ? MakeFractionBar("ui.food", facts.FoodFraction, facts.FoodText)
                    : MakeBar("ui.food", facts.Food, facts.MaxFood, facts.FoodKnown),
            };
            string brief = (facts.ActivityBrief ?? "").Trim();
            string full = FirstLine(facts.PanelText);
            // The short brief is preferred; the first line of the panel text is the fallback.
            string source = brief.Length != 0 ? brief : full;
            model.ActivityLine = UiTextFit.WrapLimited(source, activityWidth, fontSize, 2, measure);
            // The reason line appears only when both texts are present and neither contains the
            // other, ignoring case. Brief "Chopping" with panel "Chopping birch" gives no reason
            // line; panel "Out of wood" shows it.
            model.WhyLine = brief.Length != 0 && full.Length != 0 && full.IndexOf(brief, StringComparison.OrdinalIgnoreCase) < 0 && brief.IndexOf(full, StringComparison.OrdinalIgnoreCase) < 0
                ? UiTextFit.Ellipsize(full, activityWidth, fontSize, measure)
                : "";
            model.CampaignLine = UiTextFit.Ellipsize((facts.CampaignLine ?? "").Trim(), activityWidth, fontSize, measure);
            return model;
        }

        private static string FirstLine(string? text)
        {
            string value = (text ?? "").Trim();
            int cut = value.IndexOf('\n');
            // The whole text is trimmed first, so a leading newline does not produce an empty
            // first line.
            return cut < 0 ? value : value.Substring(0, cut).Trim();
        }

        public string Name = "";
        public UiBar[] Bars = Array.Empty<UiBar>();
        public string ActivityLine = "";
        public string WhyLine = "";
        public string CampaignLine = "";
    }

    public sealed class UiRoleButton
    {
        public UiRole Role;
        public bool Active;
        public bool Enabled;
        public string ReasonKey = "";
    }

    public static class UiRoleModel
    {
        public static UiRoleButton[] Build(int activeRole, bool followOk, bool stayOk, bool guardOk, bool remote, bool dead)
        {
            // The array index is the role number cast to UiRole. The fourth role has no route
            // check and is disabled only when the companion is dead.
            bool[] routeOk = { followOk, stayOk, guardOk, true };
            var result = new UiRoleButton[4];
            for (int role = 0; role < 4; role++)
            {
                bool available = routeOk[role] && !dead;
                // Reason priority is dead, then remote, then too far. Active does not depend on
                // Enabled, and an activeRole outside 0..3 marks no button active.
                string reason = available ? "" : dead ? "ui.reason.dead" : remote ? "ui.reason.remote_limit" : "ui.reason.too_far";
                result[role] = new UiRoleButton { Role = (UiRole)role, Active = role == activeRole, Enabled = available, ReasonKey = reason };
            }
            return result;
        }
    }
}
