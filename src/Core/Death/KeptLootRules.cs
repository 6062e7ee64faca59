using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>The pins the hunt pass left because the lane was not clear. They sit in
    /// HuntOwedLoot's records: this file reads them, decides, and can remove one pin.</summary>
    public static class KeptLootRules
    {
        /// <summary>
        /// Pins within 40 m of the grave may become pickups; farther pins only go to the report.
        /// </summary>
        public const float CollectRadius = 40f;
        public const float PickRadius = 6f;
        public const int MaximumStops = 4;
        public const double ItemDespawnSeconds = 3600d;

        /// <summary>Every pin the hunt pass left in the book.</summary>
        public static List<KeptLootPlace> Peek(CampaignBlackboard board)
        {
            var list = new List<KeptLootPlace>();
            if (board == null) return list;
            foreach (var entry in board.Entries)
            {
                // Keys read as "hunt.owed.<subject>.<index>". The split is at the last dot, so
                // "hunt.owed.a.b.3" gives subject "a.b" and index 3.
                if (!entry.Key.StartsWith("hunt.owed.", StringComparison.Ordinal)) continue;
                if (!entry.Point.Known) continue;
                var rest = entry.Key.Substring("hunt.owed.".Length);
                var dot = rest.LastIndexOf('.');
                // Skips keys with no dot or an empty subject.
                if (dot <= 0) continue;
                if (!int.TryParse(rest.Substring(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) continue;
                list.Add(new KeptLootPlace
                {
                    Subject = rest.Substring(0, dot), Index = index,
                    X = entry.Point.X, Y = entry.Point.Y, Z = entry.Point.Z,
                    Items = entry.Value.Length > 0 ? entry.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0],
                });
            }
            return list;
        }

        /// <param name="huntResumes">Asked first for each place: a subject the hunt resumes keeps its pins.</param>
        /// <param name="secondsSinceDeath">NaN when unknown.</param>
        public static KeptLootPlan Plan(IReadOnlyList<KeptLootPlace> places, Func<string, bool> huntResumes, float graveX, float graveZ, double secondsSinceDeath)
        {
            // Set before the null check, so even an empty plan carries the flag. It only warns; no
            // pin is dropped for age.
            var p = new KeptLootPlan { MaybeDespawned = !double.IsNaN(secondsSinceDeath) && secondsSinceDeath > ItemDespawnSeconds };
            if (places == null) return p;
            var near = new List<KeptLootPlace>();
            foreach (var place in places)
            {
                // A subject whose hunt resumes keeps its pins, and they go into neither Collect
                // nor Report.
                if (huntResumes != null && huntResumes(place.Subject)) { p.LeftToHunt.Add(place); continue; }
                // A NaN grave X puts every remaining place in Report.
                if (!float.IsNaN(graveX) && DeathRecoveryPlanner.Distance(place.X, place.Z, graveX, graveZ) <= CollectRadius)
                    near.Add(place);
                else
                    p.Report.Add(place);
            }
            // Nearest first, so the places beyond four stops are the farthest, and they are
            // reported rather than collected.
            near.Sort((a, b) => DeathRecoveryPlanner.Distance(a.X, a.Z, graveX, graveZ).CompareTo(DeathRecoveryPlanner.Distance(b.X, b.Z, graveX, graveZ)));
            foreach (var place in near)
                if (p.Collect.Count < MaximumStops) p.Collect.Add(place); else p.Report.Add(place);
            return p;
        }

        /// <summary>Matching by name AND place.</summary>
        public static bool Matches(KeptLootPlace place, string prefab, float distance, long spawnTicks, long deathTicks)
        {
            if (place == null || string.IsNullOrEmpty(prefab) || float.IsNaN(distance) || distance > PickRadius) return false;
            if (spawnTicks <= 0) return false;
            // Ticks are 100 ns, so 300,000,000 ticks is 30 s. An item that appeared more than 30 s
            // after the death is not this loot. A zero death time skips this check.
            if (deathTicks > 0 && spawnTicks > deathTicks + 300_000_000L) return false; // 30 s
            // A pin with no item list accepts any prefab within the radius.
            if (place.Items.Length == 0) return true;
            foreach (var item in place.Items)
                if (string.Equals(item, prefab, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Only the pin on these coordinates. <see cref="HuntOwedLoot.Take"/> takes a
        /// subject's whole claim; the rest is kept again so a collected stop does not cost an
        /// unchecked pin its place.</summary>
        public static bool Forget(CampaignBlackboard board, KeptLootPlace place)
        {
            if (board == null || place == null) return false;
            var points = new List<CampaignPoint>();
            var items = new List<string[]>();
            HuntOwedLoot.Take(board, place.Subject, points, items);
            var keepPoints = new List<CampaignPoint>();
            var keepItems = new List<string[]>();
            bool removed = false;
            for (int i = 0; i < points.Count; i++)
            {
                // Only the first pin within 0.01 on X and Z is removed, so a duplicate at the same
                // spot stays.
                if (!removed && Math.Abs(points[i].X - place.X) < 0.01f && Math.Abs(points[i].Z - place.Z) < 0.01f)
                {
                    removed = true;
                    continue;
                }
                keepPoints.Add(points[i]);
                keepItems.Add(items[i]);
            }
            // Written back even when nothing matched, because Take has already cleared the
            // subject's whole claim.
            HuntOwedLoot.Keep(board, place.Subject, keepPoints, keepItems);
            return removed;
        }
    }
}
