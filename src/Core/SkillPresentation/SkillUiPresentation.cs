/*
 * Builds a read-only skill view for one NPC in one world from a level snapshot, and caches it
 * briefly. TryCreate rejects the snapshot unless it matches the world and NPC and holds 1 to 24
 * levels. Each level must also be valid and have a display name, with a zero percentage unless it
 * has an earned record; rows are ordered by skill type. SkillUiCache clears itself on every
 * Publish, so a failed publish leaves nothing readable. Read returns the view only for the same
 * world and NPC, while healthy, and no more than 1.25 seconds after publishing, never for an
 * earlier time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.SkillProgression;

namespace Altarex.Valheim.LivingCompanion.Core.SkillPresentation;

public sealed class SkillUiPresentation
{
    public float ExperienceMultiplier => 2f;
    public long WorldUid { get; }
    public string NpcId { get; }
    public long Revision { get; }
    public bool UsesTotalCap { get; }
    public float BaseTotal { get; }
    public float TotalCap { get; }
    public int EarnedCount { get; }
    public ReadOnlyCollection<SkillUiRow> Rows { get; }

    private SkillUiPresentation(
        SkillLevelsSnapshot actual, IEnumerable<SkillUiRow> rows)
    {
        WorldUid = actual.WorldUid;
        NpcId = actual.NpcId;
        Revision = actual.Revision;
        UsesTotalCap = actual.UsesNativeTotalCap;
        BaseTotal = actual.NativeBaseTotal;
        TotalCap = actual.NativeTotalCap;
        EarnedCount = actual.EarnedRecordCount;
        // Rows are copied into an array, so later changes to the source sequence do not reach the
        // view.
        Rows = Array.AsReadOnly(rows.ToArray());
    }

    public static bool TryCreate(
        SkillLevelsSnapshot? actual, long world, string npc,
        out SkillUiPresentation? presentation)
    {
        presentation = null;
        if (actual is null || world == 0 || actual.WorldUid != world ||
            actual.NpcId != npc || actual.Levels.Count == 0 ||
            actual.Levels.Count > 24) return false;
        var rows = new List<SkillUiRow>();
        foreach (var view in actual.Levels.OrderBy(row => row.Type))
        {
            // A single bad level rejects the whole snapshot instead of being skipped.
            if (!view.Valid ||
                (!view.HasEarnedRecord && view.LevelPercentage != 0f) ||
                !SkillUiNames.TryFind(view.Type, out var name)) return false;
            rows.Add(new SkillUiRow(name, view));
        }
        presentation = new SkillUiPresentation(actual, rows);
        return true;
    }
}

public sealed class SkillUiCache
{
    public const double MaximumAgeSeconds = 1.25;
    private SkillUiPresentation? value; private double observed;
    public void Clear() { value = null; observed = 0; }
    public bool Publish(SkillLevelsSnapshot? snapshot, long world,
        string npc, double now)
    {
        Clear();
        if (!TimeValid(now) || !SkillUiPresentation.TryCreate(
                snapshot, world, npc, out value)) return false;
        observed = now; return true;
    }
    /// <summary>
    /// Published at 10.0, a read at 11.25 returns the view, while one at 11.26 or at 9.9 returns
    /// null.
    /// </summary>
    public SkillUiPresentation? Read(long world, string npc,
        double now, bool healthy) => healthy &&
        value is not null && world == value.WorldUid &&
        npc == value.NpcId && TimeValid(now) && now >= observed &&
        now - observed <= MaximumAgeSeconds ? value : null;
    private static bool TimeValid(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
}
