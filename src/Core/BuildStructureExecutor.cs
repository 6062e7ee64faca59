/*
 * Runs a campaign's build-structure phase through a structure driver: Begin turns the phase
 * subjects and the campaign context's rights and inventory into a request and hands it to the
 * driver, and each Tick advances the driver by the elapsed time. Every driver status is stored in
 * last before Map translates it into campaign progress, so Last, NeedMaterials and PlayerText
 * always show the result of the most recent Begin or Tick. Cancel and IsSafeToLeave pass straight
 * through to the driver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A <see cref="CampaignPhaseKind.BuildStructure"/> phase, delegated to the
    /// staged site builder.
    /// </summary>
    public sealed class BuildStructureExecutor : ICampaignPhaseExecutor
    {
        private readonly IBuildStructureDriver driver;

        public BuildStructureExecutor(IBuildStructureDriver driver)
        {
            this.driver = driver ?? throw new ArgumentNullException(nameof(driver));
        }

        public CampaignPhaseKind Kind => CampaignPhaseKind.BuildStructure;

        /// <summary>
        /// Starts as an idle status, so the status properties already have a value before Begin or
        /// Tick is first called.
        /// </summary>
        private BuildStructureProgress last =
            BuildStructureProgress.Of(BuildStructureState.Idle, BuildStructureBlock.None, "idle", 0, 0);

        /// <summary>The raw last status.</summary>
        public BuildStructureProgress Last => last;

        /// <summary>named material still short</summary>
        public IReadOnlyList<ArchMissing> NeedMaterials => last.NeedMaterials;

        /// <summary>Plain-language sentence of the last status.</summary>
        public string PlayerText => last.PlayerText;

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            if (phase == null || context == null)
            {
                return CampaignPhaseProgress.Failed(CampaignBlock.Other, "no phase");
            }
            // The first subject names the structure kind; with no subjects the empty word is
            // parsed, and if parsing rejects it the phase fails as Unsupported.
            var kindWord = phase.Subjects.Count > 0 ? phase.Subjects[0] : "";
            if (!BuildStructureKinds.TryParse(kindWord, out var kind))
            {
                return CampaignPhaseProgress.Failed(
                    CampaignBlock.Unsupported, "unknown structure kind '" + kindWord + "'");
            }

            // CampaignId is the phase index as invariant text only when the phase has a non-empty
            // Why, otherwise empty; build consent and container access come from the context's
            // rights.
            var request = new BuildStructureRequest
            {
                Kind = BuildStructureKinds.Id(kind),
                Site = phase.Where,
                ConsentGranted = context.Has(CampaignRights.Build),
                AllowContainers = context.Has(CampaignRights.Containers),
                CampaignId = phase.Why.Length > 0 ? phase.Index.ToString(CultureInfo.InvariantCulture) : ""
            };
            // an optional explicit size
            if (phase.Subjects.Count > 1 &&
                BuildStructureKinds.TrySize(phase.Subjects[1], out var width, out var depth))
            {
                request.WidthMetres = width;
                request.DepthMetres = depth;
            }
            // or an optional building style (stone, wood)
            var styleWord = phase.Subjects.Count > 1 ? phase.Subjects[1] : "";
            // The second subject is read twice, first as a size and then as a style; only the
            // exact lowercase words stone or wood set a style.
            if (styleWord == "stone" || styleWord == "wood")
            {
                request.Style = styleWord;
            }
            // The constructor copies the inventory into a new ordinal dictionary, so the request
            // does not share the context's own dictionary.
            request.Materials = new Dictionary<string, int>(
                context.Inventory, StringComparer.Ordinal);

            // Assigning last inside the call keeps Last, NeedMaterials and PlayerText consistent
            // with the progress returned here.
            return Map(last = driver.Begin(request));
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            return Map(last = driver.Tick(dt));
        }

        public void Cancel(string reason)
        {
            driver.Cancel(reason ?? "");
        }

        public bool IsSafeToLeave() => driver.IsSafeToLeave;

        public static CampaignPhaseProgress Map(BuildStructureProgress p)
        {
            // An empty Detail is replaced by the state and counts; for example Building with 3 of
            // 10 done gives "Building 3/10".
            var detail = p.Detail.Length > 0
                ? p.Detail
                : p.State + " " + p.Done + "/" + p.Total;
            switch (p.State)
            {
                case BuildStructureState.Completed:
                    return CampaignPhaseProgress.Done(detail, 1);
                case BuildStructureState.Idle:
                case BuildStructureState.Proposed:
                case BuildStructureState.Building:
                case BuildStructureState.Verifying:
                    // A proposal waits on the player, so it asks the driver's question, or a
                    // default one when that is empty, rather than reporting Running.
                    if (p.State == BuildStructureState.Proposed)
                    {
                        return CampaignPhaseProgress.NeedHelp(
                            p.Question.Length > 0 ? p.Question : "confirm the building plan",
                            detail, p.Fraction);
                    }
                    return CampaignPhaseProgress.Running(detail, p.Fraction);
                // A cancelled build fails with retry set to false and keeps the fraction reached
                // so far.
                case BuildStructureState.Cancelled:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Other, detail,
                        false, p.Fraction);
                // Every other state becomes Blocked, with the block translated by BlockOf and the
                // driver's own retry flag.
                default:
                    return CampaignPhaseProgress.Blocked(
                        BlockOf(p.Block), detail, p.Retryable, p.Fraction);
            }
        }

        /// <summary>
        /// Site, design and piece refusals all collapse into ExecutorRefused, interruptions count
        /// as Unsafe, and any unlisted block maps to Other.
        /// </summary>
        private static CampaignBlock BlockOf(BuildStructureBlock block)
        {
            switch (block)
            {
                case BuildStructureBlock.NeedConsent: return CampaignBlock.PermissionOff;
                case BuildStructureBlock.NeedMaterials: return CampaignBlock.MissingMaterial;
                case BuildStructureBlock.NeedStation: return CampaignBlock.MissingStation;
                case BuildStructureBlock.NeedTool: return CampaignBlock.MissingTool;
                case BuildStructureBlock.NoSite:
                case BuildStructureBlock.NoStableDesign:
                case BuildStructureBlock.NoPieces:
                case BuildStructureBlock.SiteChanged:
                    return CampaignBlock.ExecutorRefused;
                case BuildStructureBlock.Busy: return CampaignBlock.ExecutorBusy;
                case BuildStructureBlock.Interrupted:
                case BuildStructureBlock.Unsafe:
                    return CampaignBlock.Unsafe;
                case BuildStructureBlock.PieceLost: return CampaignBlock.Unverified;
                case BuildStructureBlock.BudgetExceeded: return CampaignBlock.NoProgress;
                case BuildStructureBlock.Unsupported: return CampaignBlock.Unsupported;
                default: return CampaignBlock.Other;
            }
        }
    }
}
