/*
 * Turns recorded death incidents into player-facing text, passing every sentence through the
 * format callback f as a text key plus arguments. Answer takes the latest incident from the ledger
 * and sends it to Where, What or Why. Where builds place, distance, drop state and other open
 * drops. What and Why both run DeathAnalyzer.Analyze and render each finding through Sentence.
 * PlanText and RefusalText render a DeathRecoveryPlan from DeathRecoveryPlanner. Every number goes
 * through N, so the player sees whole numbers in invariant culture, and a non-finite value shows
 * as "?".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>Which fact the player asked for.</summary>
    public enum DeathQuery
    {
        /// <summary>
        /// Answer has no case of its own for None, so None gets the same text as Why.
        /// </summary>
        None,
        Why,
        Where,
        What
    }

    /// <summary>
    /// Answers a death question from the commander's own account of that death,
    /// in the same four labelled kinds the cards use, so a deduction is never
    /// spoken as a measured fact.
    ///
    /// Other open drops in the ledger are offered as further places to ask
    /// about rather than presented as something this answer covers.
    /// </summary>
    public static class DeathReport
    {
        public static string Answer(DeathQuery query, DeathLedger ledger, string currentNpcId,
            float fromX, float fromZ, DeathFormat f)
        {
            // A null ledger, or one whose Latest returns null, gives the "death.none" sentence for
            // every query.
            var incident = ledger?.Latest();
            if (incident == null)
                return f("death.none");
            switch (query)
            {
                case DeathQuery.Where:
                    return Where(ledger, incident, currentNpcId, fromX, fromZ, f);
                case DeathQuery.What:
                    return What(incident, fromX, fromZ, f);
                // This default covers both Why and None.
                default:
                    return Why(incident, f);
            }
        }

        public static string Where(DeathLedger ledger, DeathIncident incident, string currentNpcId,
            float fromX, float fromZ, DeathFormat f)
        {
            var sb = new StringBuilder();
            // The place first, then how far it lies from here.
            sb.Append(Place(incident, f)).Append(' ')
                .Append(f("death.fact.distance", N(Distance(incident.X, incident.Z, fromX, fromZ))));
            // The predecessor sentence is added only when both ids are present and differ. An
            // empty id on either side suppresses it.
            if (!string.IsNullOrEmpty(incident.NpcId)
                && !string.IsNullOrEmpty(currentNpcId)
                && incident.NpcId != currentNpcId)
            {
                // Named, third person, and said as what it is: a predecessor, never
                // "your last body".
                sb.Append(' ').Append(f("death.where.predecessor"));
            }
            // The order of checks matters: no drop site comes first, then a fully recovered drop
            // (exactly 0 units), then a grave drop, then loose items. For loose items the radius
            // is rounded up with a floor of 1, so a radius of 2.3 reads as 3 and 0.4 reads as 1.
            if (!incident.HasDropSite)
            {
                sb.Append(' ').Append(f("death.fact.items_none"));
            }
            else if (incident.RemainingUnits == 0)
            {
                sb.Append(' ').Append(f("death.where.recovered"));
            }
            else if (GraveRules.IsGraveDrop(incident))
            {
                sb.Append(' ').Append(f("death.where.grave",
                    N(incident.RemainingUnits), N(incident.RemainingStacks)));
            }
            else
            {
                sb.Append(' ').Append(f("death.where.items",
                    N(incident.RemainingUnits), N(incident.RemainingStacks),
                    N(Math.Max(1, Math.Ceiling(incident.DropRadius)))));
            }

            // Lists other open drops that still hold items, in ledger order, as rounded "x/z"
            // pairs. The ledger must be non-null here, which Answer guarantees only when it found
            // an incident.
            var others = new List<string>();
            foreach (var other in ledger.Incidents)
            {
                if (other.Id == incident.Id) continue;
                if (!other.IsOpen || !other.HasDropSite || other.RemainingUnits <= 0) continue;
                // The count check runs before Add, so at most three other drops are named.
                if (others.Count >= 3) break;
                others.Add(N(other.DropX) + "/" + N(other.DropZ));
            }
            if (others.Count > 0)
                sb.Append(' ').Append(f("death.where.others", string.Join("; ", others)));

            // The escort offer is spoken only while this incident's drop still holds items.
            if (incident.HasDropSite && incident.RemainingUnits > 0)
                sb.Append(' ').Append(f("death.where.escort"));
            return sb.ToString();
        }

        public static string What(DeathIncident incident, float fromX, float fromZ, DeathFormat f)
        {
            // What keeps only Confirmed and Observed findings. Inference and Unknown kinds belong
            // to Why.
            var assessment = DeathAnalyzer.Analyze(incident);
            var parts = new List<string>();
            // A thin case says what the account keeps silent and names the unknown.
            bool named = assessment.Has(DeathFindingCode.LethalCreature)
                || assessment.Has(DeathFindingCode.LethalPlayer)
                || assessment.Has(DeathFindingCode.LethalEnvironment);
            foreach (var finding in assessment.Findings)
            {
                if (finding.Kind == DeathFindingKind.Inference || finding.Kind == DeathFindingKind.Unknown)
                    continue;
                string sentence = Sentence(finding, incident, f);
                if (sentence.Length > 0) parts.Add(sentence);
            }
            // With no lethal finding of any kind, the answer ends by naming the cause as unknown,
            // even when nothing else was said.
            if (!named)
                parts.Add(f("death.unk.lethal"));
            return string.Join(" ", parts).Trim();
        }

        public static string Why(DeathIncident incident, DeathFormat f)
        {
            var assessment = DeathAnalyzer.Analyze(incident);
            var sb = new StringBuilder();
            // Groups come in a fixed order: Confirmed, Observed, Inference, Unknown. An empty
            // group adds nothing, and groups are separated by a newline.
            AppendGroup(sb, assessment, DeathFindingKind.Confirmed, "death.label.confirmed", incident, f);
            AppendGroup(sb, assessment, DeathFindingKind.Observed, "death.label.observed", incident, f);
            AppendGroup(sb, assessment, DeathFindingKind.Inference, "death.label.inference", incident, f);
            AppendGroup(sb, assessment, DeathFindingKind.Unknown, "death.label.unknown", incident, f);
            return sb.ToString().Trim();
        }

        static void AppendGroup(StringBuilder text, DeathAssessment assessment, DeathFindingKind kind,
            string labelKey, DeathIncident incident, DeathFormat f)
        {
            var items = new List<string>();
            foreach (var finding in assessment.Of(kind))
            {
                string sentence = Sentence(finding, incident, f);
                if (sentence.Length > 0) items.Add(sentence);
            }
            if (items.Count == 0) return;
            if (text.Length > 0) text.Append('\n');
            // The label text is followed directly by the sentences with no separator, so any
            // spacing after the label must come from the label text itself.
            text.Append(f(labelKey)).Append(string.Join(" ", items));
        }

        public static string PlanText(DeathIncident incident, DeathRecoveryPlan plan, DeathFormat f)
        {
            string strategy = f("death.rec.strategy." + StrategyKey(plan.Strategy));
            // Any risk that is neither Low nor Medium is rendered with the "high" key.
            string risk = f("death.rec.risk." + (plan.Risk == DeathRisk.Low ? "low"
                : plan.Risk == DeathRisk.Medium ? "medium" : "high"));
            // The parenthetical order matches the orchestration sentence: preparation,
            // what it guards against, why that way round; each only when it applies.
            var sb = new StringBuilder();
            // The thresholds are shown as percentages. Fractions of 0.9 and 0.853 render as 90 and
            // 85. Quick runs carry no preparation sentence.
            if (plan.Strategy != DeathRecoveryStrategy.Quick)
            {
                sb.Append(f("death.rec.prepare", N(plan.MinHealthFraction * 100f),
                    N(plan.MinStaminaFraction * 100f)));
            }
            // KillerName must be non-null here. An empty name drops the killer sentence even when
            // KillerGuard is set.
            if (plan.KillerGuard && plan.KillerName.Length > 0)
                sb.Append(sb.Length > 0 ? " " : "")
                    .Append(f(plan.KillerBoss ? "death.rec.plan.boss" : "death.rec.plan.killer", plan.KillerName));
            // An avoided hotspot takes priority, so at most one hotspot sentence appears.
            if (plan.AvoidedHotspot)
                sb.Append(sb.Length > 0 ? " " : "").Append(f("death.rec.plan.hotspot", N(plan.HotspotDeaths)));
            else if (plan.ThroughHotspot)
                sb.Append(sb.Length > 0 ? " " : "").Append(f("death.rec.plan.hotspot_through", N(plan.HotspotDeaths)));
            if (plan.ViaInterior)
                sb.Append(sb.Length > 0 ? " " : "").Append(f("death.rec.plan.interior", N(plan.EntranceX), N(plan.EntranceZ)));
            if (plan.RequiresConfirmation)
                sb.Append(sb.Length > 0 ? " " : "").Append(f("death.rec.confirm"));
            // The pieces in sb fill the last argument, after attempt number, strategy, drop
            // coordinates, distance and risk.
            return f("death.rec.plan", N(plan.Attempt), strategy, N(incident.DropX), N(incident.DropZ),
                N(plan.Distance), risk, sb.ToString());
        }

        public static string RefusalText(DeathIncident incident, DeathRecoveryPlan plan, DeathFormat f)
        {
            // Only the far, suspended, boss and killer_near keys get arguments. Every other key is
            // passed to f as it stands.
            switch (plan.RefusalKey)
            {
                case "death.rec.far":
                    return f("death.rec.far", N(plan.Distance));
                case "death.rec.suspended":
                    return f("death.rec.suspended", N(plan.FailedAttempts),
                        N(incident?.DropX ?? 0f), N(incident?.DropZ ?? 0f));
                case "death.rec.boss":
                case "death.rec.killer_near":
                    // An empty killer name is shown as "?" so the sentence keeps its argument.
                    return f(plan.RefusalKey, plan.KillerName.Length > 0 ? plan.KillerName : "?");
                // An empty key means no refusal and yields empty text without calling f.
                case "":
                    return "";
                default:
                    return f(plan.RefusalKey);
            }
        }

        public static string StrategyKey(DeathRecoveryStrategy strategy)
        {
            switch (strategy)
            {
                case DeathRecoveryStrategy.Prepared: return "prepared";
                case DeathRecoveryStrategy.Evasive: return "evasive";
                case DeathRecoveryStrategy.WithPlayer: return "with_player";
                // Quick and any unlisted strategy (such as None) both map to "quick".
                default: return "quick";
            }
        }

        /// <summary>
        /// Where the commander died as the player hears it: the coordinates with
        /// the biome name, or, with no biome recorded, coordinates alone.
        /// </summary>
        public static string Place(DeathIncident incident, DeathFormat f)
        {
            // Uses the death position, like Where, and shows the biome through its catalogued key
            // when one exists.
            if (!string.IsNullOrEmpty(incident.Biome))
                return f("death.fact.place", N(incident.X), N(incident.Z),
                    Named(DeathNameTexts.BiomeKey(incident.Biome), incident.Biome, f));
            return f("death.fact.place_nobiome", N(incident.X), N(incident.Z));
        }

        /// <summary>
        /// A recorded name shown through its own key like every other player
        /// text, the recorded value only when the key is not catalogued or
        /// renders empty (an invalid key echoes itself).
        /// </summary>
        static string Named(string key, string recorded, DeathFormat f)
        {
            // The recorded value wins when it is empty or its key is not catalogued. Otherwise the
            // rendered key is used, unless it comes back blank or equal to the key itself.
            if (recorded.Length == 0 || !DeathNameTexts.Has(key)) return recorded;
            string display = f(key);
            if (!string.IsNullOrWhiteSpace(display) && !string.Equals(display, key, StringComparison.Ordinal))
                return display;
            return recorded;
        }

        static string Sentence(DeathFinding finding, DeathIncident incident, DeathFormat f)
        {
            switch (finding.Code)
            {
                case DeathFindingCode.Place:
                    return Place(incident, f);
                case DeathFindingCode.Task:
                    // Task text is split at the first '|'. Given "A|B", preset is "A" and item is
                    // "B". Without a bar the whole text is the preset and the task_only form is
                    // used.
                    int cut = finding.Text.IndexOf('|');
                    string preset = cut < 0 ? finding.Text : finding.Text.Substring(0, cut);
                    string item = cut < 0 ? "" : finding.Text.Substring(cut + 1);
                    preset = Named(DeathNameTexts.TaskKey(preset), preset, f);
                    return item.Length > 0 ? f("death.fact.task", preset, item)
                        : f("death.fact.task_only", preset);
                case DeathFindingCode.Stage:
                    // A is divided by 60, with negatives treated as 0. An A of 150 gives 2.5,
                    // which N rounds to 2 because Math.Round rounds halves to even.
                    return f("death.fact.stage", finding.Text, N(finding.A < 0 ? 0 : finding.A / 60d));
                case DeathFindingCode.LethalCreature:
                    return finding.Text.Length > 0
                        ? f("death.fact.lethal_creature", finding.Text, N(finding.A))
                        : f("death.fact.lethal_creature_anon", N(finding.A));
                case DeathFindingCode.LethalPlayer:
                    return f("death.fact.lethal_player", finding.Text, N(finding.A));
                case DeathFindingCode.LethalEnvironment:
                    // B is truncated to int and then to byte before becoming a DeathSourceKind.
                    // EnvironmentKey maps any unlisted kind to "other".
                    return f("death.fact.lethal_env", f("death.kind." + EnvironmentKey((DeathSourceKind)(byte)(int)finding.B)));
                case DeathFindingCode.ItemsDropped:
                    // B is the drop radius here: a grave radius gets the grave wording, otherwise
                    // the radius is rounded up with a floor of 1.
                    return GraveRules.IsGraveRadius((float)finding.B)
                        ? f("death.fact.items_grave", N(finding.A))
                        : f("death.fact.items_dropped", N(finding.A), N(Math.Max(1, Math.Ceiling(finding.B))));
                case DeathFindingCode.Threats:
                    // Written as !(B < 0) so that a NaN distance still takes the distance form,
                    // where N prints it as "?". Only a negative B selects the no-distance wording.
                    return !(finding.B < 0)
                        ? f("death.obs.threats", N(finding.A), N(finding.B))
                        : f("death.obs.threats_nodist", N(finding.A));
                case DeathFindingCode.LowStamina:
                    return f("death.obs.low_stamina", N(finding.A));
                case DeathFindingCode.HitsTaken:
                    return f("death.obs.hits", N(finding.A), N(finding.B), finding.Text);
                case DeathFindingCode.Effects:
                    return f("death.obs.effects", finding.Text);
                case DeathFindingCode.HeavyLoad:
                    return f("death.obs.heavy_load", N(finding.A), N(finding.B));
                case DeathFindingCode.CrowdExhausted:
                    return f("death.inf.crowd", N(finding.A), N(finding.B));
                case DeathFindingCode.BurstDamage:
                    return f("death.inf.burst", N(finding.A), N(finding.B));
                case DeathFindingCode.HeavyLoadWater:
                    return f("death.inf.heavy_water", N(finding.A), N(finding.B));
                case DeathFindingCode.LethalUnknown:
                    return f("death.unk.lethal");
                case DeathFindingCode.ThreatsUnknown:
                    return f("death.unk.threats");
                case DeathFindingCode.StageUnknown:
                    return f("death.unk.stage");
                case DeathFindingCode.RetreatUnknown:
                    return f("death.unk.retreat");
                case DeathFindingCode.SituationAfter:
                    return f("death.unk.after");
                // Codes without a case render as empty, and both callers drop empty sentences.
                default:
                    return "";
            }
        }

        public static string EnvironmentKey(DeathSourceKind kind)
        {
            switch (kind)
            {
                case DeathSourceKind.Fall: return "fall";
                case DeathSourceKind.Drowning: return "drowning";
                case DeathSourceKind.Burning: return "burning";
                case DeathSourceKind.Freezing: return "freezing";
                case DeathSourceKind.Poison: return "poison";
                case DeathSourceKind.Water: return "water";
                case DeathSourceKind.Smoke: return "smoke";
                case DeathSourceKind.Structure: return "structure";
                default: return "other";
            }
        }

        /// <summary>
        /// Unlike DeathRecoveryPlanner.Distance, which returns float.MaxValue for a non-finite
        /// result, this returns 0, so the player is told 0 rather than a huge number.
        /// </summary>
        internal static float Distance(float x, float z, float fromX, float fromZ)
        {
            float dx = x - fromX, dz = z - fromZ;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            return float.IsNaN(d) || float.IsInfinity(d) ? 0f : d;
        }

        internal static string N(double value)
        {
            // Rounds with the default midpoint-to-even rule: 2.5 gives "2" and 3.5 gives "4". The
            // "0" format in invariant culture never adds group separators.
            if (double.IsNaN(value) || double.IsInfinity(value)) return "?";
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
