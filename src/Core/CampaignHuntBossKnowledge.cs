using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The planner's hunting and boss data over the campaign knowledge base:
    /// a creature's habitat and expected drop per kill, and a boss's altar
    /// offering and trophy.
    ///
    /// The trophy lookup is built once from the base and read from then on.
    /// An unknown boss is not an error.
    /// </summary>
    public sealed class CampaignHuntBossKnowledge : IHuntKnowledge, IBossKnowledge
    {
        private readonly ICampaignKnowledge kb;
        /// <summary>
        /// Null until the first TryDropItem call builds it, and never rebuilt afterwards. Changes
        /// to the knowledge base after that call are not seen here.
        /// </summary>
        private Dictionary<string, string> trophies;

        /// <summary>Reads the plan's options off the campaign knowledge base.</summary>
        /// <exception cref="ArgumentNullException">Knowledge is null.</exception>
        public CampaignHuntBossKnowledge(ICampaignKnowledge knowledge)
        {
            this.kb = knowledge ?? throw new System.ArgumentNullException("knowledge");
        }

        /// <summary>
        /// The habitat of <paramref name="creaturePrefab"/>: the biomes the
        /// knowledge base names for it. False when the creature is unknown
        /// or has no biomes.
        /// </summary>
        public bool TryHabitat(string creaturePrefab, out HuntHabitat habitat)
        {
            // The out value is a fresh habitat even when the method returns false, so callers
            // never get null.
            habitat = new HuntHabitat();
            var c = string.IsNullOrEmpty(creaturePrefab) ? null : kb.Creature(creaturePrefab);
            if (c == null || c.Biomes.Count == 0)
                return false;
            // The biomes are joined into one comma-separated string.
            habitat.Biomes = string.Join(",", c.Biomes);
            return true;
        }

        /// <summary>
        /// The expected yield of <paramref name="item"/> from one kill of
        /// this creature, off the knowledge base's drop rows. False when the
        /// creature drops no such item.
        /// </summary>
        public bool TryExpectedPerKill(string creaturePrefab, string item,
            out float perKill)
        {
            perKill = 0f;
            if (string.IsNullOrEmpty(creaturePrefab) || string.IsNullOrEmpty(item))
                return false;
            double expected = 0;
            foreach (var s in kb.Sources(item))
                if (s.Kind == CkSourceKind.Creature &&
                    string.Equals(s.Id, creaturePrefab, System.StringComparison.Ordinal))
                    expected += s.Yield * System.Math.Max(0, System.Math.Min(1000, s.ChancePermille))
                        / 1000.0;
            perKill = (float)expected;
            // Rows with zero yield or zero chance add nothing, so such a creature counts as not
            // dropping the item.
            return expected > 0;
        }

        /// <summary>
        /// The offering the boss's altar takes: its prefab and the number
        /// taken. False when the base names no such altar or no offering
        /// for it.
        /// </summary>
        public bool TryAltar(string bossId, out string offeringItem,
            out int offeringAmount)
        {
            offeringItem = "";
            offeringAmount = 0;
            var a = string.IsNullOrEmpty(bossId) ? null : kb.AltarOf(bossId);
            // An empty offering name or an amount below one counts as no offering.
            if (a == null || a.OfferingItem.Length == 0 || a.OfferingAmount < 1)
                return false;
            offeringItem = a.OfferingItem;
            offeringAmount = a.OfferingAmount;
            return true;
        }

        /// <summary>
        /// The trophy the boss drops: the first trophy item whose drop rows
        /// name the boss as a creature source.
        /// </summary>
        public bool TryDropItem(string bossId, out string item)
        {
            item = "";
            if (string.IsNullOrEmpty(bossId))
                return false;
            if (trophies == null)
            {
                // Every creature source is mapped, not only bosses, so any creature that drops a
                // trophy gets an answer.
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var it in kb.Items)
                    if (string.Equals(it.Type, "Trophy", System.StringComparison.Ordinal))
                        foreach (var s in kb.Sources(it.Id))
                            if (s.Kind == CkSourceKind.Creature && !map.ContainsKey(s.Id))
                                map[s.Id] = it.Id;
                trophies = map;
            }
            // An empty mapped item id still counts as no trophy.
            return trophies.TryGetValue(bossId, out item) && item.Length > 0;
        }
    }
}
