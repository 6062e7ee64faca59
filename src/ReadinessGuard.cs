/*
 * Supplies the outing guard's access to the game world for one companion body, and installs that
 * guard into a campaign's executor registry. GuardedWalkingExecutor answers the campaign's walk
 * question from the guard first and from the wrapped executor second. ReadinessGuardWorld finds
 * the body's home point through its network state, reports progress toward it, and turns Deposit
 * and Rest into mandatory preparation goals run by the shared ReadinessWorldAdapter.
 * ReadinessModule builds those pieces once per body, registers its two preparation executors, and
 * remembers itself per registry. Guard can later swap already registered executors for guarded
 * wrappers, so it must run after Install and after the campaign's own handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// GuardedPhaseExecutor plus the walking port the campaign's Walk
    /// primitive expects.
    internal sealed class GuardedWalkingExecutor :
        GuardedPhaseExecutor, ICampaignWalkingExecutor
    {
        internal GuardedWalkingExecutor(
            ICampaignPhaseExecutor inner,
            ICampaignGuardian guardian,
            GuardConsult consult,
            IGuardWorld world,
            Func<CampaignContext> contexts)
            : base(inner, guardian, consult, world, contexts)
        {
        }

        /// <summary>
        /// Priority order: a walk the guard itself requests wins. The inner executor is asked only
        /// while the stage is Inner. In every other case the method reports no walk.
        /// </summary>
        public bool WantsWalk(out CampaignPoint destination, out float stopDistance,
            out bool run)
        {
            if (WalkRequest(out destination, out stopDistance, out run))
            {
                return true;
            }

            if (Stage == GuardedStage.Inner)
            {
                // An inner executor that does not implement the walking port simply drops to the
                // defaults below.
                ICampaignWalkingExecutor walking = Inner as ICampaignWalkingExecutor;
                if (walking != null)
                {
                    return walking.WantsWalk(out destination, out stopDistance, out run);
                }
            }

            // Out parameters must be set on every path. The no-walk answer is an unknown
            // destination, a 3 m stop distance and no running.
            destination = CampaignPoint.Unknown;
            stopDistance = 3f;
            run = false;
            return false;
        }
    }

    /// The IGuardWorld the walk observer sees: where home is, how far the body
    /// is from it, and its two preparation steps by kind.
    internal sealed class ReadinessGuardWorld : IGuardWorld
    {
        /// <summary>
        /// Arrival radius around the home point. For example, at 5.2 m WalkHome stops navigation
        /// and reports Home, while at 6.1 m it keeps walking.
        /// </summary>
        internal const float ArrivalMeters = 6F;

        private readonly CompanionHumanoid body;
        private readonly ReadinessWorldAdapter steps;
        /// <summary>
        /// Looked up lazily on the first WalkHome that gets past the home-point check and cached
        /// after that. While it is null, StopWalking does nothing.
        /// </summary>
        private CompanionAI ai;

        internal ReadinessGuardWorld(CompanionHumanoid body, ReadinessWorldAdapter steps)
        {
            this.body = body ?? throw new ArgumentNullException("body");
            this.steps = steps ?? throw new ArgumentNullException("steps");
        }

        public GuardWalk WalkHome(float dt)
        {
            // Failure checks run in order: network state, then the stored home point, then
            // navigation. Each one returns Failed with its own reason.
            ZNetView view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return GuardWalk.Failed("the body has no network state");
            }

            Vector3 point;
            float range;
            bool present;
            if (!CampaignBaseAccess.TryGet(view.GetZDO(), out point, out present))
            {
                return GuardWalk.Failed("no home point");
            }

            ai = ai != null ? ai : body.GetComponent<CompanionAI>();
            if (ai == null)
            {
                return GuardWalk.Failed("no navigation");
            }

            range = Vector3.Distance(body.transform.position, point);
            if (range <= ArrivalMeters)
            {
                // Navigation is stopped on arrival so the AI does not keep steering toward the
                // point.
                ai.ReadinessStop();
                return GuardWalk.Home(range);
            }

            // This check comes after the arrival test, so a dead or defending body within 6 m is
            // still reported Home rather than Waiting.
            if (body.IsDead() || ai.ReadinessDefending || ai.ReadinessUnsafeGround)
            {
                // Hold and re-ask: never walk the body into a fight.
                return GuardWalk.Waiting(range);
            }

            // This method issues no movement itself. It only hands the home point on as the
            // destination for the caller to walk to.
            return GuardWalk.Walking(
                range,
                new CampaignPoint(point.x, point.y, point.z));
        }

        public void StopWalking()
        {
            if (ai != null)
            {
                ai.ReadinessStop();
            }
        }

        /// <summary>
        /// Only the two steps the trip guard runs are accepted. Any other kind is refused with a
        /// reason that names it.
        /// </summary>
        public ReadinessStepStart StartStep(PreparationKind kind, int amount, string keep)
        {
            if (kind != PreparationKind.Deposit && kind != PreparationKind.Rest)
            {
                return ReadinessStepStart.Refused(
                    kind.ToString() + " is not a step the trip guard runs");
            }

            // Deposit becomes a FreeSlots need and Rest a Health need, both Mandatory. A negative
            // amount is clamped, so -3 becomes 0, and a null keep becomes an empty item.
            PreparationGoal goal = new PreparationGoal
            {
                Kind = kind,
                Need = kind == PreparationKind.Deposit
                    ? ReadinessNeed.FreeSlots
                    : ReadinessNeed.Health,
                Severity = ReadinessSeverity.Mandatory,
                Item = keep ?? "",
                Amount = Math.Max(0, amount),
                Reason = kind == PreparationKind.Deposit
                    ? "trip guard: unload the loot"
                    : "trip guard: recover"
            };

            return steps.Start(goal);
        }

        /// <summary>
        /// Poll and abort pass the reference returned by Start straight to the adapter, which owns
        /// the running step.
        /// </summary>
        public ReadinessStepPoll PollStep(string reference)
        {
            return steps.Poll(reference);
        }

        public void AbortStep(string reference, string reason)
        {
            steps.Abort(reference, reason);
        }
    }

    /// Installs the readiness phases: registers the two preparation handlers
    /// and, on request, puts the outing guard around the ones already wired.
    internal sealed class ReadinessModule
    {
        /// The module installed into each registry, held without keeping the
        /// registry alive.
        private static readonly System.Runtime.CompilerServices
            .ConditionalWeakTable<CampaignExecutorRegistry, ReadinessModule>
            installed = new System.Runtime.CompilerServices
                .ConditionalWeakTable<CampaignExecutorRegistry, ReadinessModule>();

        /// <summary>
        /// These are set once in the constructor and shared by every guarded wrapper this module
        /// creates.
        /// </summary>
        internal CampaignPrepareExecutor Prepare { get; private set; }

        internal CampaignStarterKitExecutor StarterKit { get; private set; }

        internal CampaignReadinessRules Rules { get; private set; }

        internal CampaignGuardianRuntime Guardian { get; private set; }

        internal ReadinessWorldAdapter World { get; private set; }

        internal ReadinessGuardWorld GuardWorld { get; private set; }

        private ReadinessModule(
            CompanionHumanoid body,
            CampaignExecutorRegistry registry,
            ICampaignKnowledge knowledge)
        {
            // Without campaign knowledge this is null, and the adapter, the rules and the guardian
            // runtime all receive that null.
            CampaignKnowledgeReadiness live = knowledge == null
                ? null
                : new CampaignKnowledgeReadiness(knowledge, BossChainReadiness.Instance);

            World = new ReadinessWorldAdapter(body, registry, live);
            Prepare = new CampaignPrepareExecutor(body, World, null, null);
            StarterKit = new CampaignStarterKitExecutor(body, World, null);

            ReadinessFactsReader reader = new ReadinessFactsReader(body);
            // The rules read facts through a reader of their own. The guardian runtime builds
            // another one internally.
            Rules = new CampaignReadinessRules(live, reader.Read);
            Guardian = new CampaignGuardianRuntime(body, null, live);

            GuardWorld = new ReadinessGuardWorld(body, World);
        }

        /// Wraps the registered executors in the guard. Call only after the
        /// campaign's own handlers are registered, so the guard wraps the
        /// phases that will actually run.
        internal int Guard(
            CampaignExecutorRegistry registry,
            Func<CampaignContext> contexts,
            params CampaignPhaseKind[] kinds)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            if (contexts == null)
            {
                throw new ArgumentNullException("contexts");
            }

            // With no kinds given, or an empty array, the default outing kinds are guarded.
            CampaignPhaseKind[] selection = kinds != null && kinds.Length > 0
                ? kinds
                : GuardedPhaseExecutor.OutingKinds;

            int count = 0;
            foreach (CampaignPhaseKind kind in selection)
            {
                ICampaignPhaseExecutor inner = registry.For(kind);
                // Kinds with nothing registered are skipped, and so are executors that are already
                // guarded. This keeps a repeated Guard call from wrapping twice, and the count
                // includes only new wrappers.
                if (inner == null || inner is GuardedPhaseExecutor)
                {
                    continue;
                }

                // Every wrapper shares one guardian runtime and one guard world. The adviser's
                // state and the cached navigation therefore span all the guarded phases.
                registry.Register(new GuardedWalkingExecutor(
                    inner,
                    Guardian.Guardian,
                    new GuardConsult(Guardian.Advise),
                    GuardWorld,
                    contexts));
                count++;
            }

            return count;
        }

        /// Used by the plugin: the module that installed into this registry.
        internal static int GuardInstalled(
            CampaignExecutorRegistry registry,
            Func<CampaignContext> contexts,
            params CampaignPhaseKind[] kinds)
        {
            ReadinessModule module;
            // Unlike Guard, this returns 0 instead of throwing when the registry is null or was
            // never installed into.
            if (registry == null ||
                !installed.TryGetValue(registry, out module))
            {
                return 0;
            }

            return module.Guard(registry, contexts, kinds);
        }

        internal static ReadinessModule Install(
            CompanionHumanoid body,
            CampaignExecutorRegistry registry,
            ICampaignKnowledge knowledge)
        {
            if (body == null)
            {
                throw new ArgumentNullException("body");
            }

            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            ReadinessModule module = new ReadinessModule(body, registry, knowledge);

            // The two preparation executors are registered before the module is recorded for this
            // registry.
            registry.Register(module.Prepare);
            registry.Register(module.StarterKit);

            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first. Installing again replaces the remembered module.
            installed.Remove(registry);
            installed.Add(registry, module);
            return module;
        }
    }
}
