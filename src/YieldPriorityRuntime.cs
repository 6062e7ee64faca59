using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): the Valheim side of the yield-priority decision: the companion's own tools, candidate construction
/// through the source-yield table, the strike outcome wiring and the ranking key of the gather order.
/// </summary>
internal static class YieldPriorityRuntime
{
    internal const float FailSafeSeconds = 25.0f;   // no yield for this long while a stronger work point stands here
    internal const float FailSafeOffSeconds = 20.0f; // after a fail-safe: progress only counts away from its position
    internal const float MovedMetres = 2.0f;         // how far off the giving-up point a yield counts as "we moved"
    /// <summary>
    /// 900 seconds is fifteen minutes.
    /// </summary>
    internal const double RespawnWaitSeconds = 900.0;

    internal static bool Active => YieldPrioritySettings.Enabled;

    internal static string Template(SourceYieldTexts.Entry entry)
    {
        return CompanionLocalization.Text(entry.Key, entry.Ru, entry.En);
    }

    /// <summary>
    /// The returned list is this shared cache. It is cleared and refilled on the next frame or for
    /// another body, so callers must not hold it across frames.
    /// </summary>
    private static readonly List<SourceYieldTool> toolCache = new List<SourceYieldTool>(4);
    private static int toolFrame = -1;
    private static int toolBody;

    // //入口 (English): the companion's own harvest tools, read once per frame (every candidate of a request shares the reading).
    // Only axes and pickaxes known to the tool gate count; a tool with durability in use and none left is skipped, and a tool
    // with no chop/pickaxe damage or no attack is skipped.
    internal static IReadOnlyList<SourceYieldTool> ToolsOf(CompanionHumanoid body)
    {
        if (body == null)
        {
            return toolCache;
        }

        if (toolFrame == Time.frameCount && toolBody == body.GetInstanceID())
        {
            return toolCache;
        }

        toolFrame = Time.frameCount;
        toolBody = body.GetInstanceID();
        toolCache.Clear();
        Inventory inventory = body.GetInventory();
        if (inventory == null)
        {
            return toolCache;
        }

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // Only the first 64 inventory slots are examined.
        for (int i = 0; i < items.Count && i < 64; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item?.m_shared == null || item.m_dropPrefab == null || item.m_shared.m_questItem)
            {
                continue;
            }

            if (item.m_shared.m_useDurability && item.m_durability <= 0f)
            {
                continue; // a broken tool does not count
            }

            // Only the game's own harvest skills count: a sword or mace must never be judged as a mining tool.
            NativeToolSkill skill = item.m_shared.m_skillType == Skills.SkillType.Axes ? NativeToolSkill.Axes
                : item.m_shared.m_skillType == Skills.SkillType.Pickaxes ? NativeToolSkill.Pickaxes
                : NativeToolSkill.None;
            if (skill == NativeToolSkill.None || !NativeToolGate.IsKnownHarvestTool(skill, item.m_dropPrefab.name))
            {
                continue; // never infer harvest capability from the item's name
            }

            HitData.DamageTypes hit = item.GetDamage();
            // Axes are rated by chop damage and pickaxes by pickaxe damage; the other damage types
            // are ignored.
            double damage = skill == NativeToolSkill.Axes ? hit.m_chop : hit.m_pickaxe;
            if (damage <= 0.0 || item.m_shared.m_attack == null)
            {
                continue;
            }

            toolCache.Add(new SourceYieldTool(skill, item.m_shared.m_toolTier, damage, item.m_shared.m_attack.m_attackStamina, item.m_equipped));
        }

        return toolCache;
    }

    // //入口 (English): maps the world click's native kind onto the yield vocabulary.
    internal static SourceYieldClass ClassOf(NativeHarvestSourceKind kind)
    {
        // Both mine-rock kinds become ore veins. Every other kind, including any later one, falls
        // to Chunk.
        switch (kind)
        {
            case NativeHarvestSourceKind.Tree:
                return SourceYieldClass.StandingTree;
            case NativeHarvestSourceKind.Log:
                return SourceYieldClass.FelledLog;
            case NativeHarvestSourceKind.MineRock:
            case NativeHarvestSourceKind.MineRock5:
                return SourceYieldClass.OreVein;
            default:
                return SourceYieldClass.Chunk;
        }
    }

    private static NativeToolSkill SkillOf(Skills.SkillType skill)
    {
        switch (skill)
        {
            case Skills.SkillType.Pickaxes: return NativeToolSkill.Pickaxes;
            case Skills.SkillType.Axes: return NativeToolSkill.Axes;
            default: return NativeToolSkill.None;
        }
    }

    /// <summary>
    /// Keyed by prefab hash alone, one item per entry. A request for another item on the same
    /// prefab replaces the row.
    /// </summary>
    private static readonly Dictionary<int, SourceYieldRow> rowCache = new Dictionary<int, SourceYieldRow>();

    // //入口 (English): the yield-board candidate of a world-click target: reward from the table's (source, item) row, else an
    // exact declared fallback row.
    internal static SourceYieldCandidate ToolCandidate(NativeHarvestTarget target, string item, Vector3 npc, Vector3 point)
    {
        SourceYieldClass cls = ClassOf(target.SourceKind);
        if (!rowCache.TryGetValue(target.PrefabHash, out SourceYieldRow row) || row.Item != item)
        {
            if (!SourceYieldTable.TryGet(target.NativeIdentity, item, out row))
            {
                row = SourceYieldTable.Fallback(target.NativeIdentity, item, cls, SkillOf(target.RequiredSkill), target.ToolTier);
            }
            // Clearing before the insert keeps at most 257 rows.
            if (rowCache.Count > 256)
            {
                rowCache.Clear(); // a handful of sources per run: a short session's growth bound
            }
            rowCache[target.PrefabHash] = row;
        }

        // A missing or destroyed Source falls back to the prefab hash as the candidate id.
        return new SourceYieldCandidate(target.Source ? target.Source.GetInstanceID() : target.PrefabHash, row.Prefab, row.Class, row.Units, row.Hp,
            target.ToolTier, SkillOf(target.RequiredSkill), Vector3.Distance(npc, point), point.x, point.z);
    }

    // //入口 (English): the yield-board candidate of one loose pickable: the table row, else the catalog's pickable amount, else
    // the pickable's own amount (pickables need no tool: no tier, no hp).
    internal static SourceYieldCandidate LooseCandidate(Pickable plant, string item, Vector3 npc)
    {
        string prefab = SourceYieldTable.Normalize(plant.gameObject.name);
        double amount;
        if (SourceYieldTable.TryGet(prefab, item, out SourceYieldRow row))
        {
            amount = row.Units;
        }
        else if (GatherCatalog.TryPickable(prefab, out GatherPickableRow pickable))
        {
            // Math.Max keeps the amount at one or more, so a zero or negative declared amount
            // still counts as one unit.
            amount = Math.Max(1, pickable.Amount);
        }
        else
        {
            amount = Math.Max(1, plant.m_amount);
        }

        Vector3 p = plant.transform.position;
        // A pickable carries tier 0, no skill and zero hp, so no tool check can exclude it.
        return new SourceYieldCandidate(plant.GetInstanceID(), prefab, SourceYieldClass.Pickable, amount, 0.0,
            0, NativeToolSkill.None, Vector3.Distance(npc, p), p.x, p.z);
    }

    // //入口 (English): outcome wiring of one native swing: records the decision line for the struck source, at most once per
    // three seconds. A swing on a source that cannot be worked is not recorded.
    internal static void NoteStrike(CompanionHumanoid body, NativeHarvestTarget target, string item)
    {
        if (!Active || body == null || target == null)
        {
            return;
        }

        CompanionForaging foraging = body.GetComponent<CompanionForaging>();
        if (foraging == null)
        {
            return;
        }

        YieldPriorityBoard board = foraging.YieldBoard;
        float now = Time.unscaledTime;
        // This three-second throttle is separate from Decorate's six-second display window.
        if (now - board.LineAt < 3.0f)
        {
            return; // one decision explanation per stretch of log lines (throttle, not a correctness rule)
        }

        IReadOnlyList<SourceYieldTool> tools = ToolsOf(body);
        Vector3 npc = body.transform.position;
        SourceYieldCandidate candidate = ToolCandidate(target, item, npc, target.HitPoint);
        // An unworkable swing returns before LineAt is stamped, so it does not use up the throttle
        // window.
        if (!SourceYieldRules.Workable(in candidate, tools))
        {
            return;
        }

        SourceYieldCandidate[] current = new[] { candidate };
        // The decision is made over this single candidate only, so the line explains the struck
        // source and not a comparison.
        SourceYieldDecision decision = SourceYieldRules.Decide(new SourceYieldRequest(true, false, 0, npc.x, npc.z, tools), current);
        board.Line = SourceYieldTexts.Status(in decision, current, 0, Template);
        board.LineAt = now;
    }

    /// <summary>
    /// //Входы (Russian): значение ранжирования попытки по числу (меньше становится лучше) для порядка сбора. / English: the attempt's rank key as a number (lower is better) for the gather order: source yield competes against ordinary distance.
    /// </summary>
    internal static float RankKey(CompanionHumanoid body, NativeHarvestTarget candidate, string item, Vector3 point, float legacySquared)
    {
        if (!Active || candidate == null || body == null)
        {
            return legacySquared;
        }

        IReadOnlyList<SourceYieldTool> tools = ToolsOf(body);
        Vector3 npc = body.transform.position;
        SourceYieldCandidate sourceCandidate = ToolCandidate(candidate, item, npc, point);
        if (!SourceYieldRules.Workable(in sourceCandidate, tools))
        {
            // Inactive, unworkable and zero-score attempts all return the caller's own key
            // unchanged, so they keep their old order among themselves.
            return legacySquared; // non-workable attempts keep their legacy rank
        }

        double units = SourceYieldRules.Score(in sourceCandidate, sourceCandidate.Distance, tools);
        // Written as !(units > 0) so a NaN score also falls back to the legacy key.
        if (!(units > 0.0))
        {
            return legacySquared;
        }

        // DANGER exclusion: a candidate inside a known danger zone is ranked last.
        Vector3 alive = body.transform.position;
        GatherDangerVerdict verdict = GatherConditionsRules.Danger(alive.x, alive.z, point.x, point.z, GatherBestRuntime.Zones(body));
        if (verdict.Excluded)
        {
            // Positive infinity sorts after every finite key, whether yield or legacy.
            return float.PositiveInfinity;
        }

        // VALUE ranking: the item kind's value and today's conditions weight the score. Ranking only.
        GatherItemKind kind = GatherCatalog.KindOf(item);
        // The danger multiplier, the conditions multiplier and the value weight all scale the same
        // score. Any zero among them gives -0.
        units *= verdict.Multiplier * GatherConditionsRules.Multiplier(kind, sourceCandidate.Class, GatherBestRuntime.Conditions(body))
            * GatherCatalog.ValueWeight(kind);
        // Example: a yield of 4.0 gives -4.0 and ranks before 2.0, which gives -2.0. Every
        // positive yield sorts ahead of any non-negative legacy key.
        return (float)-units; // higher yield-per-second sorts first; travel cost is already in Score
    }
}
