using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether a raid is worth it. Before it starts, and again while it runs.
    /// </summary>
    public static class FulingRaidRules
    {
        public const string ScrapItem = "BlackMetalScrap";

        /// <summary>Damage one enemy does over these seconds. A shield takes part of what melee
        /// would do.</summary>
        public static float DamageOver(PlainsCreatureStats s, int level, FulingRaidSelf self, float seconds)
        {
            // The negated comparisons also turn NaN seconds or interval into 0, not NaN.
            if (s == null || !(seconds > 0) || !(s.Interval > 0)) return 0;
            float hit = PlainsCombatMath.ApplyArmor(s.Hit * PlainsCombatMath.LevelDamage(level), self.Armor);
            // About a third of the hits are counted as landing, and a shield cuts that to 0.21
            // against melee only. Example: 30 damage after armor, every 2 s, for 10 s gives 15 ×
            // 0.35 × 10 = 52.5 without a shield and 31.5 with one.
            float reach = 0.35f * (self.HasShield && !s.Ranged ? 0.6f : 1f);
            return (hit / s.Interval) * reach * seconds;
        }

        /// <summary>
        /// Damage to me while the pull is killed one after the other: everyone keeps hitting until
        /// it is their turn to fall.
        /// </summary>
        public static float PullDamage(IReadOnlyList<PlainsCreatureStats> pull, FulingRaidSelf self, int level = 1)
        {
            float dps = self.Dps;
            if (pull == null || pull.Count == 0) return 0;
            // Zero or NaN dps makes the damage infinite, so every budget check in Assess refuses.
            if (!(dps > 0)) return float.PositiveInfinity;
            // The cheap ones first, because those are the hits that land while I am still swinging.
            float elapsed = 0; float taken = 0;
            // Ordered by health per point of hit, lowest first. Elapsed keeps adding up, so each
            // enemy hits until its own death time. Example: two 100 hp enemies at 50 dps die at 2
            // s and 4 s.
            foreach (var s in System.Linq.Enumerable.OrderBy(pull, x => x.Health / Math.Max(1f, x.Hit)))
            {
                elapsed += s.Health * PlainsCombatMath.LevelHealth(level) / dps;
                taken += DamageOver(s, level, self, elapsed);
            }
            return taken;
        }

        /// <summary>
        /// The trash a village raises to meet me: shamans first, archers last, berserkers left out,
        /// capped at the pull size.
        /// </summary>
        public static List<PlainsCreatureStats> TrashPull(FulingVillageModel village, FulingRaidSelf self, Knowledge.KnowledgeBase kb = null)
        {
            var pull = new List<PlainsCreatureStats>();
            int size = FulingRaidPolicy.PullSize;
            // Shamans sort first, then fighters, then archers. Prefab name breaks ties, so the
            // same village always gives the same pull.
            foreach (var d in System.Linq.Enumerable.ThenBy(
                         System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(village.WorstScope(), d => d.Role != FulingRole.Berserker),
                             d => d.Role == FulingRole.Shaman ? 0 : d.Role == FulingRole.Archer ? 2 : 1),
                         d => d.Prefab, StringComparer.Ordinal))
            {
                if (d.Raised && self.HasRanged) continue; // raised ones stay out when I can shoot them
                if (!PlainsCreatureTable.TryGet(d.Prefab, kb, out var s)) continue;
                // Unknown prefabs are skipped, and the pull never grows past PullSize.
                for (int i = 0; i < d.Count && pull.Count < size; i++) pull.Add(s);
            }
            // Fill up with plain goblins up to the number of fighters, shamans and archers.
            if (pull.Count < size && village.Count(FulingRole.Fighter) > 0 && PlainsCreatureTable.TryGet("Goblin", kb, out var goblin))
                while (pull.Count < Math.Min(size, village.Count(FulingRole.Fighter) + village.Count(FulingRole.Shaman) + village.Count(FulingRole.Archer)))
                    pull.Add(goblin);
            return pull;
        }

        /// <summary>
        /// Refusals are checked before waits, so a night or unfed state is reported only for a raid
        /// that would otherwise be allowed. Kill and loot orders are filled in whatever the
        /// verdict, except for a non-Fuling site.
        /// </summary>
        public static FulingRaidAssessment Assess(FulingVillageModel village, FulingRaidSelf self, bool ordered = false, Knowledge.KnowledgeBase kb = null, string wanted = "")
        {
            var a = new FulingRaidAssessment
            {
                Pool = self.FullPool,
                Armor = self.Armor,
                PullSize = FulingRaidPolicy.PullSize,
                Deaths = self.Deaths,
            };
            if (village == null || !village.IsFulingSite)
            {
                a.Verdict = FulingRaidVerdict.Refuse; a.Reason = FulingRaidReason.NotFulingSite; return a;
            }
            a.Fighters = village.Count(FulingRole.Fighter);
            a.Archers = village.Count(FulingRole.Archer);
            a.Berserkers = village.Count(FulingRole.Berserker);
            a.Shamans = village.Count(FulingRole.Shaman);
            a.Chests = village.Chests;
            a.KillOrder.AddRange(KillOrder(village, self));
            a.LootOrder.AddRange(LootOrder(village, wanted));

            // Warnings that are known before the run.
            if (village.RaisedArchers && !self.HasRanged) a.Warnings.Add(FulingRaidReason.RaisesUnscouted);
            if (village.Respawns) a.Warnings.Add(FulingRaidReason.Respawns);
            if (village.LevelMax > 1) a.Warnings.Add(FulingRaidReason.StarredVillage);

            // The number that kills you is the hardest single hit in the village, not the total.
            foreach (var d in village.Defenders)
                if (PlainsCreatureTable.TryGet(d.Prefab, kb, out var s))
                {
                    // Uses the unleveled hit of every defender, berserkers and raised ones
                    // included.
                    float h = PlainsCombatMath.ApplyArmor(s.Hit, self.Armor);
                    if (h > a.HeaviestHit) { a.HeaviestHit = h; a.Heaviest = s.Prefab; }
                }

            var pull = TrashPull(village, self, kb);
            a.TrashPullDamage = PullDamage(pull, self);
            if (a.Berserkers > 0 && PlainsCreatureTable.TryGet("GoblinBrute", kb, out var brute))
            {
                a.BerserkerPullDamage = PullDamage(new[] { brute }, self);
                a.BerserkerSeconds = self.Dps > 0 ? brute.Health / self.Dps : float.PositiveInfinity;
            }

            // Example: a pool of 200 gives a budget of 120, or 170 when the raid was ordered.
            float budget = a.Pool * (ordered ? 0.85f : 0.6f);
            // Of the refusals, only the death count is lifted by an order.
            if (self.Deaths >= 2 && !ordered) return Set(a, FulingRaidVerdict.Refuse, FulingRaidReason.Deaths);
            if (self.WeaponTier <= 0 && !self.HasRanged) return Set(a, FulingRaidVerdict.Refuse, FulingRaidReason.NoWeapon);
            // Example: a pool of 200 refuses any single hit above 80 after armor, even when
            // ordered.
            if (a.HeaviestHit > a.Pool * 0.4f) return Set(a, FulingRaidVerdict.Refuse, FulingRaidReason.HeavyHit);
            if (a.TrashPullDamage > budget) return Set(a, FulingRaidVerdict.Refuse, FulingRaidReason.PullTooStrong);
            if (a.BerserkerPullDamage > budget) return Set(a, FulingRaidVerdict.Refuse, FulingRaidReason.BerserkerTooStrong);
            // Night only delays a raid that would start away from home.
            if (self.Night && !self.AtHome) return Set(a, FulingRaidVerdict.Wait, FulingRaidReason.Night);
            if (!self.Fed) return Set(a, FulingRaidVerdict.Wait, FulingRaidReason.NotFed);
            if (self.HealthRatio < 0.8f) return Set(a, FulingRaidVerdict.Wait, FulingRaidReason.LowHealth);
            return Set(a, FulingRaidVerdict.Engage, FulingRaidReason.None);
        }

        static FulingRaidAssessment Set(FulingRaidAssessment a, FulingRaidVerdict verdict, FulingRaidReason reason)
        { a.Verdict = verdict; a.Reason = reason; return a; }

        /// <summary>
        /// Who to hit first. Shamans always; archers before fighters only when I can shoot back,
        /// berserkers last.
        /// </summary>
        public static List<FulingRole> KillOrder(FulingVillageModel village, FulingRaidSelf self)
        {
            var order = new List<FulingRole>();
            var roles = self.HasRanged
                ? new[] { FulingRole.Shaman, FulingRole.Archer, FulingRole.Fighter, FulingRole.Berserker }
                : new[] { FulingRole.Shaman, FulingRole.Fighter, FulingRole.Archer, FulingRole.Berserker };
            foreach (var r in roles) if (village.Count(r) > 0) order.Add(r);
            return order;
        }

        /// <summary>The loot order. What I am after first, then chests holding scrap, totems, wild
        /// crops, the other chests and the rest; more units before fewer, near before far.</summary>
        public static List<VillageLoot> LootOrder(FulingVillageModel village, string wanted = "", Func<VillageLoot, float> distance = null)
        {
            wanted = wanted ?? "";
            // Ties in rank go to more units (Count × at least 1), then to the nearer spot, then to
            // the original position in village.Loot.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(village.Loot, (l, i) => new { l, i }), x =>
            {
                // Whatever holds the wanted item outranks every kind.
                if (wanted.Length > 0 && x.l.Holds(wanted)) return 0;
                switch (x.l.Kind)
                {
                    case VillageLootKind.Chest: return x.l.Table.Contains(ScrapItem) ? 1 : 4;
                    case VillageLootKind.Totem: return 2;
                    case VillageLootKind.WildCrop: return 3;
                    default: return 5;
                }
            }), x => x.l.Count * Math.Max(1, x.l.UnitsMax)),
                x => distance == null ? 0 : Sane(distance(x.l))), x => x.i), x => x.l));
        }

        /// <summary>
        /// NaN, infinite or negative distances sort last.
        /// </summary>
        static float Sane(float v) => PlainsCombatMath.Finite(v) && v >= 0 ? v : float.MaxValue;

        /// <summary>
        /// The chance there is anything of an item in one chest. Only honest where the drop table is
        /// known, so an unknown table gives 0.
        /// </summary>
        public static double ChanceInChest(Knowledge.KbDropTable table, string item, out double expectedUnits)
        {
            expectedUnits = 0;
            if (table == null || table.IsEmpty || string.IsNullOrEmpty(item)) return 0;
            double total = 0, mine = 0; int lo = 0, hi = 0;
            foreach (var d in table.Entries)
            {
                // Entries with zero or negative weight never count toward the total.
                if (d.Weight > 0) total += d.Weight;
                if (d.Item != item) continue;
                // If the item appears more than once, the weights add up, but the unit range comes
                // from the last entry.
                mine += Math.Max(0, d.Weight); lo = d.Min; hi = d.Max;
            }
            if (!(total > 0) || !(mine > 0)) return 0;
            // Rolls are the mean of DropMin and DropMax, at least 1. Example: weight 2 of 10 over
            // 3 rolls gives 1 − 0.8³ = 0.488.
            double rolls = Math.Max(1, (table.DropMin + table.DropMax) / 2.0);
            double per = 1 - Math.Pow(1 - mine / total, rolls);
            // A DropChance outside (0, 1] is ignored rather than applied.
            if (table.DropChance > 0 && table.DropChance <= 1) per *= table.DropChance;
            // Counts one stack of average size. Example: 0.488 with a range of 1..3 gives 0.976
            // units.
            expectedUnits = per * (lo + hi) / 2.0;
            return per;
        }

        public enum LiveVerdict : byte { Continue, Retreat, Stop }
        public struct Live
        {
            public float HealthRatio;
            public int Engaged;             // goblins on me now
            public int StarredBerserkers;   // starred berserkers in the village
            public bool Night;
            public bool InCombat;
            public int NewDeaths;
        }

        /// <summary>
        /// What the village does to me while I run it. A death stops the raid; too many goblins on
        /// me, or low health in a fight, means retreat.
        /// </summary>
        public static LiveVerdict During(FulingRaidSelf self, Live live, out FulingRaidReason reason)
        {
            reason = FulingRaidReason.None;
            // Checks run in order. A death stops the raid before anything else, then four or more
            // attackers, then low health in a fight.
            if (live.NewDeaths > 0) { reason = FulingRaidReason.Deaths; return LiveVerdict.Stop; }
            if (live.Engaged >= 4) { reason = FulingRaidReason.PullTooStrong; return LiveVerdict.Retreat; }
            if (live.InCombat && live.HealthRatio < 0.4f) { reason = FulingRaidReason.LowHealth; return LiveVerdict.Retreat; }
            // Compares a level-2 brute hit after armor with 40% of current health. Example: 150
            // max health at ratio 0.5 gives a limit of 30. A fight means retreat; outside a fight
            // the raid stops.
            if (live.StarredBerserkers > 0 && PlainsCreatureTable.TryGet("GoblinBrute", out var brute)
                && PlainsCombatMath.ApplyArmor(brute.Hit * PlainsCombatMath.LevelDamage(2), self.Armor) > self.MaxHealth * Math.Max(0, live.HealthRatio) * 0.4f)
            { reason = FulingRaidReason.HeavyHit; return live.InCombat ? LiveVerdict.Retreat : LiveVerdict.Stop; }
            // Night ends the raid only between fights. During one, the raid continues.
            if (live.Night && !live.InCombat) { reason = FulingRaidReason.Night; return LiveVerdict.Stop; }
            return LiveVerdict.Continue;
        }
    }
}
