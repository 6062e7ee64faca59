/*
 * Validates an owner's request, runs a planning pass against a world snapshot, then stamps
 * identity, owner fields, delivery and a fingerprint onto any plan that comes back. Replan
 * rebuilds the request from a live plan and reuses its Id, generation and revision. It also feeds
 * the old routes back as preferred and builds a fresh plan. Merge then keeps finished phases,
 * marks unneeded unfinished ones as skipped and refreshes in-progress ones from the new counts.
 * The revision rises only when the shape changes, meaning the keys and amounts of unfinished
 * phases. Ids and fingerprints are lowercase hex prefixes of a SHA-256 over a canonical string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // ---- Objetivo y contexto ----

    /// <summary>
    /// Encargo del propietario: lo que se quiere reunir, como vector de demandas
    /// por objeto.
    /// </summary>
    public sealed class CampaignRequest
    {
        /// <summary>
        /// An empty Id is filled by FinishPlan from the options, or else derived by hash; IsValid
        /// rejects more than 96 characters.
        /// </summary>
        public string Id = "";
        public long Owner;
        public CampaignKind Kind;
        /// <summary>
        /// IsValid requires between 1 and 8 non-null targets.
        /// </summary>
        public List<CampaignTarget> Targets = new List<CampaignTarget>();
        /// <summary>Relanzamientos del mismo encargo; entra en el Id derivado.</summary>
        public int Generation = 1;
        /// <summary>Solo para mostrar: "la Expedicion", "Raids".</summary>
        public string TargetName = "";
        /// <summary>Instante de creacion; entra en el Id derivado.</summary>
        public long CreatedUtcTicks;
        /// <summary>
        /// FinishPlan replaces this with Chest whenever any target is of kind Stock.
        /// </summary>
        public CampaignDelivery Delivery;

        /// <summary>Validacion del encargo vivo: si no cierra no hay plan.</summary>
        public bool IsValid(out string why)
        {
            why = "";
            // Checks run in this order and only the first failure is reported; for example, Kind
            // None with an empty target list yields "kind". Enum.IsDefined also rejects integers
            // cast into the enum that name no member.
            if (Kind == CampaignKind.None || !Enum.IsDefined(typeof(CampaignKind), Kind))
                why = "kind";
            else if (Targets == null || Targets.Count == 0 || Targets.Count > 8)
                why = "targets";
            else if (Owner == 0)
                why = "owner";
            else if (Id.Length > 96 || TargetName.Length > 160)
                why = "text";
            else
            {
                foreach (CampaignTarget t in Targets)
                {
                    // Each target needs an item of 1 to 96 characters, an amount from 1 to 100000,
                    // a level from 0 to 16, a defined kind and a mode of at most 5. The loop stops
                    // at the first bad target.
                    if (t == null || t.Item.Length == 0 || t.Item.Length > 96 || t.Amount < 1
                        || t.Amount > 100000 || t.Level < 0 || t.Level > 16
                        || !Enum.IsDefined(typeof(CampaignTargetKind), t.Kind) || t.Mode > 5)
                    {
                        why = "target";
                        break;
                    }
                }
            }
            // The request is valid exactly when no reason was recorded.
            return why.Length == 0;
        }
    }

    /// <summary>Resultado del planificador: o un plan ejecutable o el motivo de no tenerlo.</summary>
    public sealed class CampaignPlanResult
    {
        public CampaignPlanStatus Status;
        /// <summary>
        /// Satisfied counts as executable alongside Planned; other statuses do not.
        /// </summary>
        public bool Executable => Status == CampaignPlanStatus.Planned
                                  || Status == CampaignPlanStatus.Satisfied;
        public CampaignPlan Plan;
        public CampaignBlock Block;
        public string Subject = "";
        public string Code = "";
        public string Reason = "";
        public int NodesVisited;
    }

    /// <summary>
    /// Opciones del planificador.
    /// </summary>
    public sealed class CampaignPlannerOptions
    {
        /// <summary>Si no viene, se toma el del encargo o se deriva de el. Al
        /// replanificar es el identificador del plan.</summary>
        public string Id = "";
        public int Generation = 1;
        public int Revision = 0;
        public int MaxNodes = 1500;
        public HashSet<string> BannedRoutes = new HashSet<string>(StringComparer.Ordinal);
        public ICampaignReadinessRules Readiness;
        public ICampaignStructureSource Structures;
        /// <summary>Rutas del plan anterior al replanificar.</summary>
        public HashSet<string> PreferredRoutes = new HashSet<string>(StringComparer.Ordinal);
        public bool MergeSources = true;
        public bool AddStarterKit = true;
    }

    /// <summary>
    /// Planificador de campanas: convierte un encargo en un plan de fases contra
    /// un cuadro del mundo.
    /// </summary>
    public sealed class CampaignPlanner
    {
        /// <summary>
        /// Passed to every planning run and read for the knowledge fingerprint stamped on each
        /// plan.
        /// </summary>
        private readonly ICampaignKnowledge kb;

        public ICampaignKnowledge Knowledge => kb;

        public CampaignPlanner(ICampaignKnowledge knowledge)
        {
            kb = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
        }

        /// <summary>Valida el encargo y compila su plan contra el cuadro del mundo.</summary>
        public CampaignPlanResult Build(CampaignRequest request, CampaignContext facts, CampaignPlannerOptions options = null)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            // Missing options fall back to defaults: generation 1, revision 0, 1500 nodes, with
            // source merging and the starter kit enabled.
            options = options ?? new CampaignPlannerOptions();

            string why;
            // An invalid request returns status Invalid without running the planner, with its
            // reason prefixed, for example "request: owner".
            if (!request.IsValid(out why))
                return new CampaignPlanResult { Status = CampaignPlanStatus.Invalid, Block = CampaignBlock.Other, Code = "invalid", Reason = "request: " + why };
            var run = new CampaignPlanRun(kb, facts, options, request);
            CampaignPlanResult result = run.Execute();
            // Only produced plans are finished; results without a plan pass through untouched.
            if (result.Plan != null)
                FinishPlan(result.Plan, request, options, kb);
            return result;
        }

        /// <summary>
        /// Replanifica un libro vivo: misma identidad, partes terminadas intactas,
        /// rutas vigentes como preferidas; lo que sobra consta como omitido.
        /// La revision sube solo si cambia la forma del plan.
        /// </summary>
        public CampaignPlanResult Replan(CampaignPlan old, CampaignContext facts, CampaignPlannerOptions options = null)
        {
            if (old == null)
                throw new ArgumentNullException(nameof(old));
            options = options ?? new CampaignPlannerOptions();
            // Replan writes Id, Generation, Revision and PreferredRoutes into the options object
            // it receives, replacing any preferred routes the caller supplied.
            CampaignRequest request = RequestOf(old);
            options.Id = old.Id;
            options.Generation = old.Generation;
            options.Revision = old.Revision;
            // Routes from every non-skipped old phase, including done ones, become preferred;
            // empty route strings are dropped.
            options.PreferredRoutes = new HashSet<string>(
                old.Phases.Where(p => p.State != CampaignPhaseState.Skipped).SelectMany(p => p.Routes).Where(r => r.Length > 0),
                StringComparer.Ordinal);
            CampaignPlanResult result = Build(request, facts, options);
            if (result.Plan == null)
                return result;
            // Shape is taken before Merge because Merge reuses matching unfinished phase objects
            // from the old plan and rewrites them in place.
            string oldShape = Shape(old);
            result.Plan = Merge(old, result.Plan);
            // The plan already carries the old Id, so FinishPlan keeps it and only re-stamps
            // request fields, indices and the fingerprint.
            FinishPlan(result.Plan, request, options, kb);
            // For example, an old unfinished "buildstation|forge|" with amount 1 compared against
            // the same key with amount 2 raises the revision by one. Identical keys and amounts in
            // the same order keep it.
            result.Plan.Revision = old.Revision + (Shape(result.Plan) == oldShape ? 0 : 1);
            result.Plan.Fingerprint = Fingerprint(result.Plan);
            return result;
        }

        /// <summary>
        /// Encargo del propietario desde un libro vivo; los objetivos se clonan.
        /// </summary>
        public static CampaignRequest RequestOf(CampaignPlan old)
        {
            if (old == null)
                throw new ArgumentNullException(nameof(old));
            return new CampaignRequest
            {
                Id = old.Id, Generation = old.Generation, Owner = old.Owner, Kind = old.Kind,
                TargetName = old.TargetName, CreatedUtcTicks = old.CreatedUtcTicks, Delivery = (CampaignDelivery)old.Delivery,
                Targets = old.Targets.Select(t => new CampaignTarget { Item = t.Item, Amount = t.Amount, Kind = t.Kind, Mode = t.Mode, Level = t.Level }).ToList()
            };
        }

        /// <summary>Identidad de fase: tipo mas un sujeto canonico.</summary>
        public static string KeyOf(CampaignPhase p)
        {
            // Prepare and BuildStation keys use two subjects, StarterKit always uses "kit", and
            // every other kind uses only its first subject. Missing subjects become empty, so
            // BuildStation with the single subject "forge" gives "buildstation|forge|".
            if (p.Kind == CampaignPhaseKind.Prepare)
            {
                return "prepare|" + (p.Subjects.Count > 0 ? p.Subjects[0] : "")
                                  + "|" + (p.Subjects.Count > 1 ? p.Subjects[1] : "");
            }
            if (p.Kind == CampaignPhaseKind.StarterKit)
                return KeyOf(p.Kind, "kit");
            if (p.Kind == CampaignPhaseKind.BuildStation)
            {
                string a = p.Subjects.Count > 0 ? p.Subjects[0] : "";
                string b = p.Subjects.Count > 1 ? p.Subjects[1] : "";
                return KeyOf(p.Kind, a + "|" + b);
            }
            return KeyOf(p.Kind, p.Subjects.Count > 0 ? p.Subjects[0] : "");
        }

        public static string KeyOf(CampaignPhaseKind kind, string primary)
        {
            // Uses the lowercased enum name, so BuildStation becomes "buildstation|...".
            return kind.ToString().ToLowerInvariant() + "|" + primary;
        }

        /// <summary>
        /// Fusion del plan vivo y el recien compilado: lo terminado se conserva tal
        /// cual; en curso y pendiente mandan las cuentas frescas; lo que ya no se
        /// necesita consta como omitido. Identidad e Id vienen del viejo.
        /// </summary>
        private static CampaignPlan Merge(CampaignPlan old, CampaignPlan fresh)
        {
            var merged = new CampaignPlan
            {
                Id = old.Id, Generation = old.Generation, Revision = old.Revision,
                Owner = old.Owner, Kind = old.Kind,
                TargetName = old.TargetName, Targets = fresh.Targets,
                KnowledgeFingerprint = fresh.KnowledgeFingerprint, CreatedUtcTicks = old.CreatedUtcTicks,
                Delivery = old.Delivery
            };
            // The fresh plan's keys decide which unfinished old phases are still wanted.
            var freshKeys = new HashSet<string>(fresh.Phases.Select(KeyOf), StringComparer.Ordinal);
            var phases = new List<CampaignPhase>();
            foreach (CampaignPhase o in old.Phases)
            {
                string key = KeyOf(o);
                // Done and Skipped phases are kept as copies. Unfinished phases whose key is still
                // wanted are left out here and re-added below in fresh order.
                if (o.State == CampaignPhaseState.Done || o.State == CampaignPhaseState.Skipped)
                    phases.Add(CopyPhase(o));
                else if (!freshKeys.Contains(key))
                {
                    CampaignPhase keep = CopyPhase(o);
                    keep.State = CampaignPhaseState.Skipped;
                    keep.Block = CampaignBlock.None;
                    keep.BlockDetail = "no longer needed";
                    phases.Add(keep);
                }
            }
            // Kept phases are renumbered, and only dependencies pointing at earlier kept positions
            // survive.
            for (int i = 0; i < phases.Count; i++)
            {
                phases[i].Index = i;
                phases[i].DependsOn = phases[i].DependsOn.Where(d => d >= 0 && d < i).ToList();
            }
            merged.Phases.AddRange(phases);

            // Indice de los preparativos supervivientes por clave; los nuevos
            // caen al final.
            var preparesByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only done, skipped or newly skipped Prepare phases are in this list; if keys repeat,
            // the last index wins.
            for (int k = 0; k < phases.Count; k++)
                if (phases[k].Kind == CampaignPhaseKind.Prepare)
                    preparesByKey[KeyOf(phases[k])] = k;
            var placed = new Dictionary<int, int>();
            foreach (CampaignPhase f in fresh.Phases)
            {
                // A fresh Prepare whose key matches a kept Prepare is not re-added when no
                // unfinished old Prepare shares that key. Its dependents are pointed at the
                // existing slot instead.
                if (f.Kind == CampaignPhaseKind.Prepare && preparesByKey.TryGetValue(KeyOf(f), out int slot)
                    && !old.Phases.Any(o => o.Kind == CampaignPhaseKind.Prepare && KeyOf(o) == KeyOf(f)
                                            && o.State != CampaignPhaseState.Done && o.State != CampaignPhaseState.Skipped))
                {
                    placed[f.Index] = slot;
                    continue;
                }
                int at = merged.Phases.Count;
                CampaignPhase match = null;
                // Searching from the end reuses the latest unfinished old phase with the same key.
                for (int i = old.Phases.Count - 1; i >= 0; i--)
                {
                    if (KeyOf(old.Phases[i]) == KeyOf(f) && old.Phases[i].State != CampaignPhaseState.Done
                        && old.Phases[i].State != CampaignPhaseState.Skipped)
                    {
                        match = old.Phases[i];
                        break;
                    }
                }
                // A reused old phase keeps its State, Block, BlockDetail, Attempts, ActiveSeconds
                // and Optional, and takes its targets, routes, needs and limits from the fresh
                // phase.
                CampaignPhase copy = match ?? CopyPhase(f);
                if (match != null)
                {
                    copy.Subjects = new List<string>(f.Subjects);
                    copy.Item = f.Item;
                    copy.Amount = f.Amount;
                    copy.Where = f.Where;
                    copy.Why = f.Why;
                    copy.Risk = f.Risk;
                    copy.Routes = new List<string>(f.Routes);
                    copy.Needs = f.Needs.Select(n => new CampaignNeed(n.Kind, n.Id, n.Amount)).ToList();
                    copy.Wants = f.Wants.Select(n => new CampaignNeed(n.Kind, n.Id, n.Amount)).ToList();
                    copy.BudgetSeconds = f.BudgetSeconds;
                    copy.MaxDistance = f.MaxDistance;
                    copy.Bootstrap = f.Bootstrap;
                    // El progreso de una fase en curso es el mayor de los dos libros,
                    // antiguo y fresco: la cuenta es monotona por dentro.
                    copy.AmountDone = Math.Max(f.AmountDone, match.AmountDone);
                }
                copy.Index = at;
                placed[f.Index] = at;
                // Fresh dependency indices are translated through placed. Links to phases not yet
                // placed are dropped, and duplicates collapse. For example, fresh phase 3
                // depending on fresh 1, which was placed at 5, gets DependsOn [5].
                copy.DependsOn = f.DependsOn.Where(placed.ContainsKey).Select(d => placed[d]).Distinct().ToList();
                merged.Phases.Add(copy);
            }
            return merged;
        }

        /// <summary>
        /// Only unfinished phases count, so a phase turning Done or Skipped also changes the shape,
        /// while progress in AmountDone does not.
        /// </summary>
        public static string Shape(CampaignPlan plan)
        {
            return string.Join(";", plan.Phases.Where(p => p.State != CampaignPhaseState.Done && p.State != CampaignPhaseState.Skipped)
                .Select(p => KeyOf(p) + "#" + p.Amount));
        }

        /// <summary>Copia profunda de una fase.</summary>
        internal static CampaignPhase CopyPhase(CampaignPhase p)
        {
            // Lists and needs are rebuilt so edits to the copy never reach the source phase.
            return new CampaignPhase
            {
                Index = p.Index, Kind = p.Kind, Subjects = new List<string>(p.Subjects),
                Item = p.Item, Amount = p.Amount, AmountDone = p.AmountDone, Where = p.Where, Why = p.Why,
                Routes = new List<string>(p.Routes),
                Needs = p.Needs.Select(n => new CampaignNeed(n.Kind, n.Id, n.Amount)).ToList(),
                Wants = p.Wants.Select(n => new CampaignNeed(n.Kind, n.Id, n.Amount)).ToList(),
                DependsOn = new List<int>(p.DependsOn), Risk = p.Risk, BudgetSeconds = p.BudgetSeconds,
                MaxDistance = p.MaxDistance, State = p.State, Block = p.Block, BlockDetail = p.BlockDetail,
                Attempts = p.Attempts, ActiveSeconds = p.ActiveSeconds, Optional = p.Optional, Bootstrap = p.Bootstrap
            };
        }

        /// <summary>
        /// Stamps request fields onto a built plan and normalises it; both Build and Replan call it
        /// last.
        /// </summary>
        private static void FinishPlan(CampaignPlan plan, CampaignRequest request, CampaignPlannerOptions options, ICampaignKnowledge kb)
        {
            // Id priority: the plan's own Id, then options.Id, then request.Id, then a derived
            // hash.
            if (plan.Id.Length == 0)
                plan.Id = options.Id.Length > 0 ? options.Id
                        : (request.Id.Length > 0 ? request.Id : DeriveId(request, kb));
            plan.Generation = request.Generation;
            plan.Owner = request.Owner;
            plan.Kind = request.Kind;
            plan.TargetName = request.TargetName;
            plan.CreatedUtcTicks = request.CreatedUtcTicks;
            plan.Delivery = (byte)(request.Targets.Any(t => t.Kind == CampaignTargetKind.Stock) ? CampaignDelivery.Chest : request.Delivery);
            // A null knowledge fingerprint is stored as an empty string.
            plan.KnowledgeFingerprint = kb.Fingerprint ?? "";
            // Targets are cloned from the request only when the run left the plan without any.
            if (plan.Targets.Count == 0)
                plan.Targets = request.Targets.Select(t => new CampaignTarget { Item = t.Item, Amount = t.Amount, Kind = t.Kind, Mode = t.Mode, Level = t.Level }).ToList();
            // Indices are set to list positions; DependsOn is not remapped here.
            for (int i = 0; i < plan.Phases.Count; i++)
                plan.Phases[i].Index = i;
            plan.Fingerprint = Fingerprint(plan);
        }

        /// <summary>Identificador estable del encargo: hash del propietario, la generacion,
        /// el instante de creacion y la demanda.</summary>
        private static string DeriveId(CampaignRequest request, ICampaignKnowledge kb)
        {
            var raw = new StringBuilder();
            raw.Append(request.Owner.ToString(CultureInfo.InvariantCulture)).Append('|').Append(request.Generation).Append('|').Append(request.CreatedUtcTicks).Append('|').Append(request.Kind);
            foreach (CampaignTarget t in request.Targets)
                raw.Append('|').Append(t.Item).Append(':').Append(t.Amount);
            // "c" plus 15 hex characters gives a 16-character Id, well inside the 96 allowed by
            // IsValid.
            return "c" + Hash(raw.ToString()).Substring(0, 15);
        }

        /// <summary>
        /// Covers the plan kind, every target field, and each phase's kind, subjects, item, amount,
        /// location and dependencies. State, progress, revision and Id are excluded, so progress
        /// alone never changes it.
        /// </summary>
        public static string Fingerprint(CampaignPlan plan)
        {
            var raw = new StringBuilder();
            raw.Append((int)plan.Kind).Append(';');
            foreach (CampaignTarget t in plan.Targets)
                raw.Append(t.Item).Append(':').Append(t.Amount).Append(':').Append((int)t.Kind).Append(':').Append(t.Mode).Append(':').Append(t.Level).Append(',');
            raw.Append(';');
            foreach (CampaignPhase p in plan.Phases)
                raw.Append((int)p.Kind).Append('|').Append(string.Join(",", p.Subjects)).Append('|').Append(p.Item).Append('|').Append(p.Amount).Append('|').Append(p.Where).Append('|').Append(string.Join(",", p.DependsOn)).Append(';');
            // 16 hex characters keep the first 64 bits of the digest.
            return Hash(raw.ToString()).Substring(0, 16);
        }

        internal static string Hash(string text)
        {
            // SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
