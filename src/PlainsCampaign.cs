/*
 * Wraps each executor already registered for a kind in PlainsSiteGateExecutor.Kinds in a
 * PlainsSiteGateExecutor, once per registry. When a companion object is given, a raid executor is
 * created for it and handed only to the wrapper whose kind matches.
 */
using System;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class PlainsCampaign
    {
        /// <summary>
        /// Remembers processed registries without keeping them alive, so repeat calls on one
        /// registry return 0.
        /// </summary>
        private static readonly ConditionalWeakTable<CampaignExecutorRegistry, object> Registered =
            new ConditionalWeakTable<CampaignExecutorRegistry, object>();

        internal static int Register(CampaignExecutorRegistry registry)
        {
            return Register(registry, null);
        }

        /// <summary>
        /// Throws for a null registry and returns the number of executors wrapped.
        /// </summary>
        internal static int Register(CampaignExecutorRegistry registry, UnityEngine.GameObject companion)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            object ignored;
            if (Registered.TryGetValue(registry, out ignored))
            {
                return 0;
            }
            Func<string, string, string, string> text = (key, ru, en) =>
                CompanionLocalization.Text(key, ru, en);
            FulingRaidExecutor raid = companion != null ? FulingRaidRuntime.Create(companion) : null;
            int wrapped = 0;
            foreach (CampaignPhaseKind kind in PlainsSiteGateExecutor.Kinds)
            {
                ICampaignPhaseExecutor inner = registry.For(kind);
                // Kinds with no executor are skipped, and so are kinds already wrapped, so
                // wrappers never nest.
                if (inner == null || inner is PlainsSiteGateExecutor)
                {
                    continue;
                }
                registry.Register(new PlainsSiteGateExecutor(inner, kind, text, CompanionCampaign.Name,
                    raid != null && raid.Kind == kind ? raid : null));
                wrapped++;
            }
            // The registry is marked only after the wrapping loop ends, even when nothing was
            // wrapped.
            Registered.Add(registry, new object());
            return wrapped;
        }
    }
}
