/*
 * Decides whether a campfire that lacks a hammer or materials can be provisioned by gathering and
 * hand-crafting. Plan starts from a CampfirePlanner result and acts only on NeedHammer or
 * NeedMaterials. It adds a hammer recipe's inputs to the fire's cost, compares the total against
 * what is held, and passes the shortfall to CampGather.Split. Any line that cannot be gathered
 * refuses the whole plan. A hand-made tool is offered when some line needs one. GatherLadder picks
 * how one item is gathered, and DangerInReach tests the gathering area.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class CampfireProvisionRequest
{
    public CampfirePlan Fire;
    public bool HammerMissing;
    public bool HammerRecipeUsable;
    public bool HammerNeedsStation;
    public Func<string, bool> CanGather;
    public bool DangerInReach;
    public bool ToolRecipeUsable;
    public bool ToolNeedsStation;
    public bool ToolInPack;
    /// <summary>
    /// A key missing from Held counts as 0 held.
    /// </summary>
    public IReadOnlyDictionary<string, int> Held = new Dictionary<string, int>();
    public string HammerItem = "Hammer";
    public IReadOnlyList<KeyValuePair<string, int>> HammerInputs = new List<KeyValuePair<string, int>>();
    public bool GatherAllowed = true;
    public string ToolItem = "";
    public IReadOnlyList<KeyValuePair<string, int>> ToolInputs = new List<KeyValuePair<string, int>>();
}

public sealed class CampfireProvisionPlan
{
    /// <summary>
    /// Stays Unsupported when Plan finds nothing that can be fetched.
    /// </summary>
    public RecoveryBuildVerdict Verdict = RecoveryBuildVerdict.Unsupported;
    public string Detail = "";
    public readonly CampShopping Shopping = new CampShopping();
    public string CraftItem = "";
    public string ToolItem = "";
    public readonly List<KeyValuePair<string, int>> ToolInputs = new List<KeyValuePair<string, int>>();

    /// <summary>
    /// A Ready plan with nothing to gather and no craft is not provisionable.
    /// </summary>
    public bool Provisionable { get { return Verdict == RecoveryBuildVerdict.Ready && (Shopping.Items.Count > 0 || CraftItem.Length > 0); } }
    /// <summary>
    /// Sums what each line still lacks: Wood target 10 with 4 held adds 6.
    /// </summary>
    public int GatherUnits { get { int u = 0; foreach (var i in Shopping.Items) u += i.Lack; return u; } }
    public double TripSeconds { get { return RecoveryTimeRules.ProvisionSeconds(GatherUnits, CraftItem.Length > 0); } }

    public override string ToString()
    {
        return Verdict + (Detail.Length > 0 ? " (" + Detail + ")" : "")
            + "; gather " + string.Join(",", Shopping.Items.Select(i => i.Item + ":" + i.Held + "/" + i.Target))
            + "; craft " + (CraftItem.Length > 0 ? CraftItem : "-") + "; tool by hand " + (ToolItem.Length > 0 ? ToolItem : "-");
    }
}

public static class GatherLadder
{
    public const float ExhaustedSeconds = 8f;

    /// <summary>
    /// Wood is the only item that needs a tool.
    /// </summary>
    public static bool NeedsTool(string item)
    {
        return item == "Wood";
    }

    /// <summary>
    /// Hand gathering comes first, until it is exhausted; then only a tool item goes on, to tool
    /// sources if the tool is in the pack, or else to crafting it if it can be made and its inputs
    /// are held. Reason stays empty except on Stop.
    /// </summary>
    public static GatherRung Next(in GatherLadderFacts f, out string reason)
    {
        reason = "";
        var missing = string.IsNullOrEmpty(f.Item) ? "the item" : f.Item;
        if (!f.HandExhausted) return GatherRung.Hand;
        if (!NeedsTool(f.Item))
        {
            reason = "no more loose " + missing + " in the area and no tool brings it";
            return GatherRung.Stop;
        }
        if (f.ToolSourcesExhausted)
        {
            reason = "no source of " + missing + " in the area, on the ground or with a tool";
            return GatherRung.Stop;
        }
        if (f.ToolInPack) return GatherRung.ToolSources;
        // A tool that was crafted but is missing from the pack stops, rather than being made
        // again.
        if (f.ToolCrafted)
        {
            reason = "the tool was made but is not in the pack";
            return GatherRung.Stop;
        }
        if (!f.ToolCraftable)
        {
            reason = "no more loose " + missing + " in the area, no axe in the pack and none can be made by hand";
            return GatherRung.Stop;
        }
        if (!f.ToolInputsHeld)
        {
            reason = "no more loose " + missing + " in the area, no axe in the pack and the pack does not hold what a hand-made axe costs";
            return GatherRung.Stop;
        }
        return GatherRung.CraftTool;
    }
}

public static class CampfireProvision
{
    public const float GatherRadius = 40f;

    /// <summary>
    /// Each disc reaches its radius, at least 35 m, plus half the gather radius: with the default
    /// 40 m a small disc counts within 55 m. A negative gather radius adds nothing.
    /// </summary>
    public static bool DangerInReach(float x, float z, IEnumerable<CampDanger> dangers, float gatherRadius = GatherRadius)
    {
        if (dangers == null) return false;
        foreach (var disc in dangers)
        {
            if (disc == null) continue;
            var dx = disc.X - x;
            var dz = disc.Z - z;
            if (System.Math.Sqrt(dx * dx + dz * dz)
                < System.Math.Max(disc.Radius, 35f) + System.Math.Max(0f, gatherRadius) * 0.5f)
            {
                return true;
            }
        }
        return false;
    }

    public static CampfireProvisionPlan Plan(CampfireProvisionRequest request)
    {
        var plan = new CampfireProvisionPlan();
        var fire = request != null ? request.Fire : null;
        if (request == null || fire == null
            || (fire.Outcome != CampOutcome.NeedHammer && fire.Outcome != CampOutcome.NeedMaterials))
        {
            plan.Detail = "the campfire lacks nothing that can be fetched";
            return plan;
        }
        // The hammer is needed when the fire reports it or the request flags it missing, even on
        // NeedMaterials; this picks the refusal verdict.
        var hammerNeed = fire.Outcome == CampOutcome.NeedHammer || request.HammerMissing;
        var refusal = hammerNeed ? RecoveryBuildVerdict.NoHammer : RecoveryBuildVerdict.NoMaterials;
        if (!request.GatherAllowed)
        {
            plan.Verdict = refusal;
            plan.Detail = "gathering for a camp is switched off";
            return plan;
        }
        if (request.DangerInReach)
        {
            plan.Verdict = RecoveryBuildVerdict.Dangerous;
            plan.Detail = "a known danger lies in the gathering area";
            return plan;
        }

        var needs = new Dictionary<string, int>(StringComparer.Ordinal);
        // Cost lines of zero or less are dropped.
        foreach (var pair in fire.Cost) if (pair.Value > 0) needs[pair.Key] = pair.Value;
        if (hammerNeed)
        {
            if (!request.HammerRecipeUsable || request.HammerInputs == null || request.HammerInputs.Count == 0)
            {
                plan.Verdict = RecoveryBuildVerdict.NoHammer;
                plan.Detail = "no usable recipe of " + request.HammerItem;
                return plan;
            }
            if (request.HammerNeedsStation)
            {
                plan.Verdict = RecoveryBuildVerdict.NoHammer;
                plan.Detail = request.HammerItem + " needs a crafting station that is not in reach";
                return plan;
            }
            foreach (var pair in request.HammerInputs)
            {
                if (pair.Value <= 0) continue;
                int c;
                // Hammer inputs add to the fire's cost: fire Wood 5 plus hammer Wood 3 needs 8.
                needs[pair.Key] = (needs.TryGetValue(pair.Key, out c) ? c : 0) + pair.Value;
            }
            plan.CraftItem = request.HammerItem;
        }

        var missing = new List<ArchMissing>();
        foreach (var pair in needs.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            int have; request.Held.TryGetValue(pair.Key, out have);
            if (have < pair.Value) missing.Add(new ArchMissing { Item = pair.Key, Need = pair.Value, Have = Math.Max(0, have) });
        }
        // Without a CanGather test every line is unobtainable. Split also makes any line with a
        // target over 1000 unobtainable and stops at 8 lines.
        var split = CampGather.Split(missing, request.CanGather ?? (_ => false));
        if (split.Unobtainable.Count > 0)
        {
            plan.Verdict = hammerNeed ? RecoveryBuildVerdict.NoHammer : RecoveryBuildVerdict.NoMaterials;
            plan.Detail = "no gatherer brings " + string.Join(", ", split.Unobtainable.Select(m => m.Item));
            return plan;
        }
        foreach (var item in split.Items) plan.Shopping.Items.Add(item);

        // A tool is offered only when it is absent from the pack, craftable without a station, has
        // inputs, and some line needs it.
        if (request.ToolItem.Length > 0 && !request.ToolInPack
            && request.ToolRecipeUsable && !request.ToolNeedsStation
            && request.ToolInputs != null && request.ToolInputs.Count > 0
            && plan.Shopping.Items.Any(i => GatherLadder.NeedsTool(i.Item)))
        {
            plan.ToolItem = request.ToolItem;
            foreach (var pair in request.ToolInputs) if (pair.Value > 0) plan.ToolInputs.Add(pair);
        }

        plan.Verdict = RecoveryBuildVerdict.Ready;
        // Reads like "gather 6 Wood; make Hammer".
        plan.Detail = (plan.Shopping.Items.Count > 0
            ? "gather " + string.Join(", ", plan.Shopping.Items.Select(i => (i.Target - i.Held) + " " + i.Item))
            : "nothing to gather")
            + (plan.CraftItem.Length > 0 ? "; make " + plan.CraftItem : "");
        return plan;
    }
}
