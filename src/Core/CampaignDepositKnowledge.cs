/*
 * Folds observed ore places into a CampaignContext. For each deposit-kind observation at a known
 * point, it asks the knowledge base which gather sources are deposits for that id. It records
 * those ids in KnownPlaces and the nearest point to from for each in KnownPlacePoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Shared deposit fold so the runtime event handler and its tests run identical code.
    public static class CampaignDepositKnowledge
    {
        public static bool IsDepositKind(ObservedPlaceKind kind)
        {
            return kind == ObservedPlaceKind.CopperOre || kind == ObservedPlaceKind.IronScrap
                || kind == ObservedPlaceKind.OtherOre;
        }

        public static IReadOnlyList<string> DepositIds(ICampaignKnowledge kb, string ore)
        {
            if (kb == null || string.IsNullOrEmpty(ore)) return new string[0];
            // Deposit gather sources with a nonempty id, without duplicates, sorted by ordinal
            // order.
            return kb.Sources(ore)
                .Where(s => s.Kind == CkSourceKind.Gather && s.Deposit && s.Id.Length > 0)
                .Select(s => s.Id)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
        }

        // Remember every known deposit of an observed ore kind, keeping the point nearest to
        // the given position. The list of known places is bounded.
        public static void Fill(CampaignContext context, ICampaignKnowledge kb,
            IEnumerable<(ObservedPlaceKind Kind, string Id, float X, float Y, float Z)> places,
            CampaignPoint from)
        {
            if (context == null || kb == null || places == null) return;
            foreach (var p in places)
            {
                if (!IsDepositKind(p.Kind) || string.IsNullOrEmpty(p.Id)) continue;
                var at = new CampaignPoint(p.X, p.Y, p.Z);
                if (!at.Known) continue;
                foreach (var dep in DepositIds(kb, p.Id))
                {
                    // Checked before every add, so the fold stops at 256 even when later ids are
                    // already known.
                    if (context.KnownPlaces.Count >= 256) return;
                    context.KnownPlaces.Add(dep);
                    CampaignPoint best;
                    // Replaced when there is no point yet, or the stored one is unknown, or the
                    // new one is closer to from. For example, with from at 0 and points 10 m then
                    // 4 m away, the 4 m point is kept. If from is unknown, the first point stays.
                    if (!context.KnownPlacePoints.TryGetValue(dep, out best) || !best.Known ||
                        (from.Known && at.DistanceTo(from) < best.DistanceTo(from)))
                        context.KnownPlacePoints[dep] = at;
                }
            }
        }
    }
}
