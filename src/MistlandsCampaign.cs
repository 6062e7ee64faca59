/*
 * Wraps a registry's chain-item executor in a sap-tap executor tied to one companion body. A weak
 * table marks each wrapped registry without keeping it alive. A null body, an already marked
 * registry or an executor that is already of the sap-tap type returns false, and a null registry
 * throws.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Runtime.CompilerServices;
namespace Altarex.Valheim.LivingCompanion;
internal static class MistlandsCampaign
{
    private static readonly ConditionalWeakTable<CampaignExecutorRegistry, object> Registered
        = new ConditionalWeakTable<CampaignExecutorRegistry, object>();

    internal static bool Register(CampaignExecutorRegistry registry, CompanionHumanoid body)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (body == null || Registered.TryGetValue(registry, out _)) return false;
        var inner = registry.For(CampaignPhaseKind.ChainItem);
        if (inner is SapTapExecutor) return false;
        registry.Register(new SapTapExecutor(
            inner,
            new SapTapWorld(body),
            CompanionCampaign.Name,
            () => string.Equals(CompanionLocalization.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase)));
        Registered.Add(registry, new object());
        return true;
    }
}
