/*
 * Turns one recorded death into a DeathAssessment: an ordered list of findings, each tagged as
 * confirmed, observed, inferred or unknown, with a code, two numbers and a text, plus an overall
 * confidence. Analyze reads the incident once and adds findings in a fixed order: place, task and
 * stage, the lethal source, dropped items, observations on threats, stamina, damage sources,
 * effects and load, then inferences that combine those observations, then unknowns. The confidence
 * is chosen last, from whether the lethal hit was confirmed and how many observed findings were
 * added. RoutePoint is a separate plain coordinate pair.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public readonly struct DeathFinding
    {
        /// <summary>What the engine knows, what it observed, what it infers, and what it has no
        /// record of.</summary>
        public DeathFindingKind Kind { get; }

        /// <summary>Stable identifier for the localised text.</summary>
        public DeathFindingCode Code { get; }

        public double A { get; }
        public double B { get; }
        public string Text { get; }

        /// <summary>
        /// Immutable once built; Analyze sets A and B per code, for example the x and z of the
        /// place or the damage and distance of the lethal hit.
        /// </summary>
        public DeathFinding(DeathFindingKind kind, DeathFindingCode code, double a = 0, double b = 0, string text = "")
        {
            Kind = kind;
            Code = code;
            A = a;
            B = b;
            // A null text is stored as an empty string, so readers of Text never see null.
            Text = text ?? "";
        }
    }

    /// <summary>
    /// Findings keep the order in which Analyze added them; Of yields lazily, so adding to Findings
    /// while enumerating its result would throw.
    /// </summary>
    public sealed class DeathAssessment
    {
        public DeathConfidence Confidence;
        public readonly List<DeathFinding> Findings = new List<DeathFinding>();

        public bool Has(DeathFindingCode code)
        {
            foreach (var f in Findings)
                if (f.Code == code) return true;
            return false;
        }

        public IEnumerable<DeathFinding> Of(DeathFindingKind k)
        {
            foreach (var f in Findings)
                if (f.Kind == k) yield return f;
        }
    }

    /// <summary>Reads a death incident into confirmed, observed, inferred and unknown findings.</summary>
    public static class DeathAnalyzer
    {
        /// <summary>The named constants the thresholds rest on.</summary>
        public const float ConfirmedWithinSeconds = 5f;

        public const float StaminaLowFraction = 0.25f;
        public const int CrowdThreshold = 3;
        public const float BurstFraction = 0.6f;
        public const float HeavyLoad = 285f;

        public static DeathAssessment Analyze(DeathIncident incident)
        {
            if (incident == null) throw new ArgumentNullException("incident");
            var a = new DeathAssessment();
            var f = a.Findings;
            // The place is the one finding added for every incident: A is X, B is Z and the text
            // is the biome.
            f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.Place, incident.X, incident.Z, incident.Biome));
            // Task and status travel as one text joined by a bar; the finding is added when either
            // part is non-empty.
            if (incident.Task.Length > 0 || incident.TaskStatus.Length > 0)
                f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.Task, 0, 0, incident.Task + "|" + incident.TaskStatus));
            if (incident.LastConfirmedStage.Length > 0)
                f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.Stage, incident.LastConfirmedAgeSeconds, 0, incident.LastConfirmedStage));
            else f.Add(new DeathFinding(DeathFindingKind.Unknown, DeathFindingCode.StageUnknown));
            var lethal = incident.Lethal;
            // A lethal source counts as confirmed only if its kind is known and it hit at most 5
            // seconds before death: a creature hit 4 s before is confirmed, one 6 s before gives
            // LethalUnknown.
            var confirmedLethal = lethal != null && lethal.SecondsBeforeDeath <= ConfirmedWithinSeconds && lethal.Kind != DeathSourceKind.Unknown;
            if (lethal != null && confirmedLethal)
            {
                if (lethal.Kind == DeathSourceKind.Creature) f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.LethalCreature, lethal.Damage, lethal.DistanceMeters, lethal.Name));
                else if (lethal.Kind == DeathSourceKind.Player) f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.LethalPlayer, lethal.Damage, lethal.DistanceMeters, lethal.Name));
                else f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.LethalEnvironment, lethal.Damage, (double)(byte)lethal.Kind, lethal.Name));
            }
            else f.Add(new DeathFinding(DeathFindingKind.Unknown, DeathFindingCode.LethalUnknown));
            if (incident.HasDropSite) f.Add(new DeathFinding(DeathFindingKind.Confirmed, DeathFindingCode.ItemsDropped, incident.DroppedStacks, incident.DropRadius));
            // Stamina becomes a fraction of the maximum, with -1 marking that no maximum was
            // known; 20 of 100 gives 0.2.
            var stamina = incident.MaxStamina > 0f ? incident.Stamina / incident.MaxStamina : -1f;
            // A negative visible count means threats were not seen at all; zero adds nothing, and
            // nearest stays -1 when Threats is empty.
            if (incident.VisibleThreatCount >= 0)
            {
                double nearest = -1;
                foreach (var t in incident.Threats) if (nearest < 0 || t.DistanceMeters < nearest) nearest = t.DistanceMeters;
                if (incident.VisibleThreatCount > 0) f.Add(new DeathFinding(DeathFindingKind.Observed, DeathFindingCode.Threats, incident.VisibleThreatCount, nearest));
            }
            else f.Add(new DeathFinding(DeathFindingKind.Unknown, DeathFindingCode.ThreatsUnknown));
            if (stamina >= 0f && stamina < StaminaLowFraction)
                f.Add(new DeathFinding(DeathFindingKind.Observed, DeathFindingCode.LowStamina, Math.Round(stamina * 100f), incident.Stamina));
            // Counts the lethal source even when it was not confirmed. With a lethal hit and two
            // earlier sources this is 3; the finding stores the summed damage and the latest hit
            // time, rounded, as text.
            int damageSources = (lethal != null ? 1 : 0) + incident.Previous.Count;
            if (damageSources > 1)
            {
                double total = lethal == null ? 0 : lethal.Damage;
                double lastSource = lethal == null ? 0 : lethal.SecondsBeforeDeath;
                foreach (var src in incident.Previous) { total += src.Damage; lastSource = Math.Max(lastSource, src.SecondsBeforeDeath); }
                f.Add(new DeathFinding(DeathFindingKind.Observed, DeathFindingCode.MultiSource, damageSources, Math.Round(total), Math.Round(lastSource).ToString("0")));
            }
            if (incident.Effects.Count > 0)
                f.Add(new DeathFinding(DeathFindingKind.Observed, DeathFindingCode.Effects, incident.Effects.Count, 0, string.Join(", ", incident.Effects)));
            if (incident.CargoWeight >= HeavyLoad)
                f.Add(new DeathFinding(DeathFindingKind.Observed, DeathFindingCode.HeavyLoad, Math.Round(incident.CargoWeight), 300));
            // Four threats at a stamina fraction of 0.1 give A = 4 and B = 10.
            if (incident.VisibleThreatCount >= 3 && stamina >= 0 && stamina < 0.25f)
                f.Add(new DeathFinding(DeathFindingKind.Inference, DeathFindingCode.CrowdExhausted, incident.VisibleThreatCount, Math.Round(stamina * 100f)));
            // Needs a single confirmed creature hit of at least 60 percent of maximum health: 70
            // damage against 100 health qualifies, 50 does not.
            if (confirmedLethal && lethal.Kind == DeathSourceKind.Creature && incident.MaxHealth > 0
                && lethal.Damage >= incident.MaxHealth * 0.6f && incident.Previous.Count == 0)
                f.Add(new DeathFinding(DeathFindingKind.Inference, DeathFindingCode.BurstDamage, lethal.Damage, incident.MaxHealth));
            if (confirmedLethal && lethal.Kind == DeathSourceKind.Drowning && incident.CargoWeight >= 285f)
                f.Add(new DeathFinding(DeathFindingKind.Inference, DeathFindingCode.HeavyLoadWater, incident.CargoWeight, 300));
            if (incident.RetreatPathKnown == DeathTriState.Unknown) f.Add(new DeathFinding(DeathFindingKind.Unknown, DeathFindingCode.RetreatUnknown));
            f.Add(new DeathFinding(DeathFindingKind.Unknown, DeathFindingCode.SituationAfter));
            int observed = 0;
            foreach (var x in f) if (x.Kind == DeathFindingKind.Observed) observed++;
            // No confirmed lethal hit gives Low with any observed finding, otherwise Unknown; a
            // confirmed hit gives High with two or more observed findings, otherwise Medium.
            a.Confidence = !confirmedLethal ? (observed > 0 ? DeathConfidence.Low : DeathConfidence.Unknown)
                : observed >= 2 ? DeathConfidence.High : DeathConfidence.Medium;
            return a;
        }
    }

    /// <summary>A point on a planned route.</summary>
    public struct RoutePoint
    {
        public float X;
        public float Z;

        public RoutePoint(float x, float z)
        {
            X = x;
            Z = z;
        }
    }
}
