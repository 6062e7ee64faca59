/*
 * Builds a picture of a fuling village from knowledge-base location parts and supplies the combat
 * figures used to judge it. PlainsCreatureTable maps prefab names to fixed stat rows, and can swap
 * in a health value from the knowledge base. PlainsCombatMath applies armor and level scaling.
 * FulingVillageModel.FromParts sorts each part into defenders (only spawners whose prefab has a
 * fuling role) or loot (containers and pickables), recording every scope it sees. FromKnowledge
 * and Largest both feed knowledge-base parts into FromParts, and Largest keeps the village with
 * the most spawners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable stat row; changing a value means building a new instance, as WithHealth does.
    /// </summary>
    public sealed class PlainsCreatureStats
    {
        public readonly string Prefab;
        public readonly FulingRole Role;
        public readonly float Health;
        public readonly float Hit;
        public readonly float Interval;
        public readonly bool Ranged;
        public readonly bool Flying;
        public readonly float AlertRange;
        public readonly bool AvoidUnlessOrdered;

        public PlainsCreatureStats(string prefab, FulingRole role, float health, float hit, float interval,
            bool ranged = false, bool flying = false, float alertRange = 20f, bool avoidUnlessOrdered = false)
        {
            Prefab = prefab ?? "";
            Role = role;
            Health = health;
            Hit = hit;
            Interval = interval;
            Ranged = ranged;
            Flying = flying;
            AlertRange = alertRange;
            AvoidUnlessOrdered = avoidUnlessOrdered;
        }

        /// <summary>
        /// A zero, negative, NaN or infinite health returns the same instance unchanged; any other
        /// value returns a copy with only Health replaced.
        /// </summary>
        public PlainsCreatureStats WithHealth(float health) =>
            health <= 0f || float.IsNaN(health) || float.IsInfinity(health)
                ? this
                : new PlainsCreatureStats(Prefab, Role, health, Hit, Interval, Ranged, Flying, AlertRange, AvoidUnlessOrdered);
    }

    public static class PlainsCreatureTable
    {
        /// <summary>
        /// Rows whose role is None are not fulings, so RoleOf and IsFuling treat them like unknown
        /// prefabs.
        /// </summary>
        private static readonly PlainsCreatureStats[] Rows =
        {
            new PlainsCreatureStats("Goblin", FulingRole.Fighter, 175f, 90f, 2f),
            new PlainsCreatureStats("GoblinArcher", FulingRole.Archer, 175f, 85f, 4f, ranged: true),
            new PlainsCreatureStats("GoblinBrute", FulingRole.Berserker, 800f, 130f, 2f),
            new PlainsCreatureStats("GoblinShaman", FulingRole.Shaman, 100f, 120f, 3f, ranged: true),

            // Neutral: avoided unless ordered.
            new PlainsCreatureStats("Lox", FulingRole.None, 1000f, 130f, 4f, alertRange: 6f, avoidUnlessOrdered: true),

            new PlainsCreatureStats("Deathsquito", FulingRole.None, 10f, 90f, 10f, flying: true),
            new PlainsCreatureStats("BlobTar", FulingRole.None, 100f, 95f, 8f, ranged: true, alertRange: 9999f)
        };

        public static IReadOnlyList<PlainsCreatureStats> All => Rows;

        /// <summary>
        /// Linear search with case-sensitive ordinal matching, returning the first match: "goblin"
        /// is not found, and a null prefab matches no row.
        /// </summary>
        public static bool TryGet(string prefab, out PlainsCreatureStats stats)
        {
            foreach (var r in Rows)
            {
                if (string.Equals(r.Prefab, prefab, StringComparison.Ordinal))
                {
                    stats = r;
                    return true;
                }
            }
            stats = null;
            return false;
        }

        /// <summary>
        /// The knowledge base can only override health on a row the table already has, so a prefab
        /// the table lacks still fails even if the knowledge base knows it.
        /// </summary>
        public static bool TryGet(string prefab, KnowledgeBase kb, out PlainsCreatureStats stats)
        {
            if (!TryGet(prefab, out stats)) return false;
            if (kb != null && kb.TryGetCreature(prefab, out var k) && k != null)
                stats = stats.WithHealth(k.Health);
            return true;
        }

        public static FulingRole RoleOf(string prefab) => TryGet(prefab, out var s) ? s.Role : FulingRole.None;
        /// <summary>
        /// False for unknown prefabs and for the neutral rows (Lox, Deathsquito, BlobTar).
        /// </summary>
        public static bool IsFuling(string prefab) => RoleOf(prefab) != FulingRole.None;
    }

    public static class PlainsCombatMath
    {
        // Damage after armor: reduced by armor while armor is less than half the incoming
        // damage, otherwise damage squared over four times armor.
        public static float ApplyArmor(float damage, float armor)
        {
            if (!Finite(damage) || damage <= 0f) return 0f;
            if (!Finite(armor) || armor <= 0f) return damage;

            // Damage 100 against armor 30 gives 70, while against armor 60 it gives 10000 / 240 ≈
            // 41.7. At armor 50 both branches give 50, so the curve has no jump.
            return armor < damage / 2f ? damage - armor : damage * damage / (4f * armor);
        }

        // Health multiplier is the level; damage multiplier grows by half per level past the first.
        public static float LevelHealth(int level) => Math.Max(1, level);
        /// <summary>
        /// Level 3 gives health ×3 and damage ×2; level 0 or below is treated as level 1 for both.
        /// </summary>
        public static float LevelDamage(int level) => 1f + 0.5f * Math.Max(0, level - 1);

        internal static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }

    // One group of fulings defending a village.
    public sealed class VillageDefender
    {
        public string Prefab = "";
        public string Scope = "";
        public FulingRole Role;
        public int Count;
        public int LevelMin = 1;
        public int LevelMax = 1;
        /// <summary>
        /// A value of 0 means no respawn; Respawns looks for any value above zero.
        /// </summary>
        public float RespawnMinutes;
        public bool Raised;
    }

    public sealed class VillageLoot
    {
        public string Scope = "";
        public string Ref = "";
        public string Name = "";
        public VillageLootKind Kind;
        public int Count;
        public int UnitsMin;
        public int UnitsMax;
        /// <summary>
        /// Defaults to Empty so that Holds can call Contains without a null check.
        /// </summary>
        public KbDropTable Table = KbDropTable.Empty;

        /// <summary>
        /// Matches either the item's own reference or any entry in its drop table.
        /// </summary>
        public bool Holds(string item) =>
            string.Equals(Ref, item, StringComparison.Ordinal) || Table.Contains(item);
    }

    public sealed class FulingVillageModel
    {
        public const int MinimumFulingSpawners = 3;

        public string Location = "";
        public readonly List<VillageDefender> Defenders = new List<VillageDefender>();
        public readonly List<VillageLoot> Loot = new List<VillageLoot>();
        public readonly List<string> Scopes = new List<string>();

        public bool IsFulingSite => FulingSpawners >= MinimumFulingSpawners;
        /// <summary>
        /// Only fuling defenders are ever added by FromParts, so this counts fuling spawn points,
        /// capped at 1000 per part.
        /// </summary>
        public int FulingSpawners => Defenders.Sum(d => d.Count);
        public bool Respawns => Defenders.Any(d => d.RespawnMinutes > 0f);
        public int Count(FulingRole role) => Defenders.Where(d => d.Role == role).Sum(d => d.Count);
        /// <summary>
        /// Returns 0 when there are no defenders, because Max throws on an empty sequence.
        /// </summary>
        public int LevelMax => Defenders.Count == 0 ? 0 : Defenders.Max(d => d.LevelMax);
        public bool RaisedArchers => Defenders.Any(d => d.Raised && d.Role == FulingRole.Archer && d.Count > 0);
        public int Chests => Loot.Where(l => l.Kind == VillageLootKind.Chest).Sum(l => l.Count);
        /// <summary>
        /// Returns the defenders of the scope with the highest summed count. A tie keeps the
        /// earlier scope in Scopes order. With no scopes it returns an empty list, and if every
        /// scope has zero defenders the first scope wins.
        /// </summary>
        public List<VillageDefender> WorstScope()
        {
            var best = new List<VillageDefender>();
            int bestCount = -1;
            foreach (string scope in Scopes)
            {
                var g = Defenders.Where(d => d.Scope == scope).ToList();
                int n = g.Sum(d => d.Count);
                if (n > bestCount) { bestCount = n; best = g; }
            }
            return best;
        }

        public static FulingVillageModel FromKnowledge(KnowledgeBase kb, string location)
        {
            var village = new FulingVillageModel { Location = location ?? "" };
            // A null knowledge base or empty location yields an empty model that still carries the
            // location text.
            if (kb == null || string.IsNullOrEmpty(location)) return village;

            var parts = kb.PartsOf(location);
            if (parts.Count == 0)
            {
                // A sub-location id (Location#Prefab) falls back to the parts of its parent.
                int i = location.IndexOf('#');
                // Only a '#' after the first character splits the id: "Village#Goblin" falls back
                // to "Village", while "#Goblin" does not.
                if (i > 0) parts = kb.PartsOf(location.Substring(0, i));
            }

            return FromParts(location, parts, kb);
        }

        public static FulingVillageModel FromParts(string location, IEnumerable<KbLocationPart> parts, KnowledgeBase kb = null)
        {
            var village = new FulingVillageModel { Location = location ?? "" };
            if (parts == null) return village;

            foreach (var p in parts)
            {
                // Null parts and parts with zero or negative counts are skipped. Every other part
                // adds its scope, even a loot-only scope or one holding no fulings, so WorstScope
                // can return an empty group.
                if (p == null || p.Count <= 0) continue;
                if (!village.Scopes.Contains(p.Scope)) village.Scopes.Add(p.Scope);

                switch (p.Kind)
                {
                    case KbPartKind.CreatureSpawner:
                    case KbPartKind.SpawnArea:
                        var role = PlainsCreatureTable.RoleOf(p.Ref);
                        if (role == FulingRole.None) break; // not a fuling

                        village.Defenders.Add(new VillageDefender
                        {
                            Prefab = p.Ref,
                            Scope = p.Scope,
                            Role = role,
                            Count = Math.Min(1000, p.Count),
                            LevelMin = Math.Max(1, p.LevelMin),
                            LevelMax = Math.Max(Math.Max(1, p.LevelMin), p.LevelMax),
                            RespawnMinutes = PlainsCombatMath.Finite(p.RespawnMinutes) ? Math.Max(0f, p.RespawnMinutes) : 0f,
                            Raised = RaisedScope(p.Scope)
                        });
                        break;

                    case KbPartKind.Container:
                        village.Loot.Add(new VillageLoot
                        {
                            Scope = p.Scope, Ref = p.Ref, Name = p.Name,
                            Kind = VillageLootKind.Chest,
                            Count = p.Count, UnitsMin = p.AmountMin, UnitsMax = p.AmountMax,
                            Table = p.Loot ?? KbDropTable.Empty
                        });
                        break;

                    case KbPartKind.Pickable:
                    case KbPartKind.PickableItem:
                        // Pickables without a reference are dropped. They carry no table, so Holds
                        // matches them by Ref alone.
                        if (string.IsNullOrEmpty(p.Ref)) break;
                        village.Loot.Add(new VillageLoot
                        {
                            Scope = p.Scope, Ref = p.Ref, Name = p.Name,
                            Kind = LootKindOf(p, kb),
                            Count = p.Count, UnitsMin = p.AmountMin, UnitsMax = p.AmountMax
                        });
                        break;
                }
            }

            return village;
        }

        // Spawners in a tower or platform scope stand raised above the approach.
        internal static bool RaisedScope(string scope)
        {
            // Case-insensitive substring test: "WatchTower" and "Raised_Platform" both count as
            // raised.
            string s = (scope ?? "").ToLowerInvariant();
            return s.Contains("tower") || s.Contains("platform");
        }

        private static VillageLootKind LootKindOf(KbLocationPart p, KnowledgeBase kb)
        {
            // With a knowledge base, only an item that matches some altar's boss item is a totem.
            if (kb != null)
                foreach (var a in kb.Altars)
                    if (string.Equals(a.BossItem, p.Ref, StringComparison.Ordinal)) return VillageLootKind.Totem;

            // The name test for "Totem" applies only when there is no knowledge base. With one, an
            // unmatched "…Totem" item falls through to crop or pickable.
            if (kb == null && p.Ref.IndexOf("Totem", StringComparison.Ordinal) >= 0) return VillageLootKind.Totem;
            // A name ending in "_Wild" (case-sensitive) marks a wild crop; anything else is an
            // ordinary pickable.
            return (p.Name ?? "").EndsWith("_Wild", StringComparison.Ordinal) ? VillageLootKind.WildCrop : VillageLootKind.Pickable;
        }

        public static FulingVillageModel Largest(KnowledgeBase kb)
        {
            if (kb == null) return null;

            FulingVillageModel best = null;
            // Locations are visited in ordinal Id order, and the strict comparison keeps the first
            // of equal counts, so ties go to the smallest Id. The result is null when no location
            // reaches three fuling spawners.
            foreach (var l in kb.Locations.OrderBy(l => l.Id, StringComparer.Ordinal))
            {
                var v = FromParts(l.Id, kb.PartsOf(l.Id), kb);
                if (v.IsFulingSite && (best == null || v.FulingSpawners > best.FulingSpawners)) best = v;
            }
            return best;
        }
    }
}
