/*
 * Decides whether and when the companion takes on a Plains activity and turns campaign phases and
 * knowledge-base data into Plains site kinds. TarPitModel counts the tar growths and tar pickables
 * found in a location's parts. The Lox, Deathsquito and tar-pit checks in PlainsFieldRules first
 * run their own refusals, then pass through the shared When timing gate. Their outcomes come back
 * as a PlainsVerdict. Classify tries creature names first and then location candidates, and only
 * then falls back to an item-source test. PlainsFarmRules.Bootstrap works out how many seeds still
 * have to be gathered before planting, and the first reason planting must be refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The outcome of a Plains check together with the numbers behind it. Hit, Pool and Damage stay
    /// at zero on paths that compute none of them, such as NoTarHere.
    /// </summary>
    public sealed class PlainsVerdict
    {
        public FulingRaidVerdict Verdict;
        public PlainsReason Reason;
        public float Hit, Pool, Damage;
        public static PlainsVerdict Of(FulingRaidVerdict verdict, PlainsReason reason, float hit = 0f, float pool = 0f, float damage = 0f)
        {
            return new PlainsVerdict { Verdict = verdict, Reason = reason, Hit = hit, Pool = pool, Damage = damage };
        }
    }
    public sealed class TarPitModel
    {
        public int Growths;
        public int SmallTar, BigTar;
        public int SmallUnits, BigUnits; // largest amount seen in each size
        public int RespawningGrowths;
        public float RespawnMinutes;
        /// <summary>
        /// Each size's count is multiplied by the largest amount seen for that size, so 3 small
        /// pickables of 5 and 1 big pickable of 10 give 25 units.
        /// </summary>
        public int TarUnits { get { return SmallTar * SmallUnits + BigTar * BigUnits; } }
        public bool IsTarPit { get { return TarUnits > 0; } }
        public string Location = "";
        public static TarPitModel FromParts(string location, IEnumerable<KbLocationPart> parts, string tarItem = "Tar")
        {
            var m = new TarPitModel { Location = location ?? "" };
            if (parts == null) return m;
            foreach (var part in parts)
            {
                if (part == null || part.Count <= 0) continue;
                // Growths are BlobTar spawners or spawn areas. Only positive finite respawn times
                // count, and RespawnMinutes keeps the shortest of them, so parts of 30 and 20
                // minutes give 20. The continue keeps a growth part from also being read as tar.
                if ((part.Kind == KbPartKind.CreatureSpawner || part.Kind == KbPartKind.SpawnArea) && part.Ref == "BlobTar") { m.Growths += part.Count;
                    if (part.RespawnMinutes > 0f && PlainsCombatMath.Finite(part.RespawnMinutes)) { m.RespawningGrowths += part.Count; m.RespawnMinutes = m.RespawnMinutes > 0f ? Math.Min(m.RespawnMinutes, part.RespawnMinutes) : part.RespawnMinutes; } continue; }
                if ((part.Kind == KbPartKind.Pickable || part.Kind == KbPartKind.PickableItem) && part.Ref == tarItem)
                {
                    // An AmountMax of 10 or more counts as big tar. An AmountMax of 9 goes into
                    // the small bucket.
                    if (part.AmountMax >= 10) { m.BigTar += part.Count; m.BigUnits = Math.Max(m.BigUnits, part.AmountMax); }
                    else { m.SmallTar += part.Count; m.SmallUnits = Math.Max(m.SmallUnits, part.AmountMax); }
                }
            }
            return m;
        }
        public static TarPitModel FromKnowledge(KnowledgeBase kb, string location)
        {
            if (kb == null || string.IsNullOrEmpty(location)) return new TarPitModel { Location = location ?? "" };
            var parts = kb.PartsOf(location);
            // When the full id has no parts, the text before the first '#' is tried, so "X#2"
            // falls back to "X". Because of h > 0, an id that starts with '#' is never cut.
            if (parts.Count == 0) { int h = location.IndexOf('#'); if (h > 0) parts = kb.PartsOf(location.Substring(0, h)); }
            return FromParts(location, parts);
        }
        // The tar pit with the most growths the knowledge base knows.
        public static TarPitModel Largest(KnowledgeBase kb)
        {
            if (kb == null) return null;
            TarPitModel best = null;
            // Ordering the ids ordinally makes the pick repeatable. Since the comparison is a
            // strict >, the first id in that order wins a tie.
            foreach (var loc in kb.Locations.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                TarPitModel m = TarPitModel.FromParts(loc.Id, kb.PartsOf(loc.Id));
                // A location counts only when it has both tar units and at least one growth.
                if (!m.IsTarPit || m.Growths <= 0) continue;
                if (best == null || m.Growths > best.Growths) best = m;
            }
            return best;
        }
    }

    public static class PlainsFieldRules
    {
        public const int LoxArrows = 30;
        public const float CloudberryRespawnMinutes = 300f;

        public static bool DeclineUnprovoked(string prefab)
        {
            // This is true only when the prefab is in the table and flagged. Unknown prefabs are
            // not declined.
            return PlainsCreatureTable.TryGet(prefab, out var stats) && stats.AvoidUnlessOrdered;
        }

        // A Lox is only hunted on order.
        public static PlainsVerdict LoxHunt(FulingRaidSelf self, bool ordered, KnowledgeBase kb = null)
        {
            if (!ordered) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.LoxNotOrdered);
            PlainsCreatureTable.TryGet("Lox", kb, out var s);
            // The armored Lox hit and the full pool are attached to every verdict from here on,
            // refusals included.
            float hit = PlainsCombatMath.ApplyArmor(s.Hit, self.Armor);
            float pool = self.FullPool;
            // Bow-only when the bow can open and there are arrows; the shield trade
            // is only for when the bow is dry.
            bool bowOpens = self.BowTier > 0 && !(self.Arrows < LoxArrows);
            // With no usable bow, the hunt still needs a melee weapon. It also needs a shield, and
            // the hit must be at most 40% of the pool: with a pool of 100, a hit of 45 is refused
            // as LoxBite. Having 29 arrows counts as no bow.
            if (!bowOpens && self.WeaponTier <= 0) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.NoWeapon, hit, pool);
            if (!bowOpens && (!self.HasShield || hit > pool * 0.4f)) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.LoxBite, hit, pool);
            return When(self, hit, pool);
        }
        public static PlainsVerdict Deathsquito(FulingRaidSelf self, KnowledgeBase kb = null)
        {
            PlainsCreatureTable.TryGet("Deathsquito", kb, out var s);
            float hit = PlainsCombatMath.ApplyArmor(s.Hit, self.Armor);
            float pool = self.FullPool;
            // A ranged weapon counts as a weapon here. Without a shield or ranged weapon, the hunt
            // is refused once two stings reach the pool: a pool of 60 and a hit of 30 gives 60 >=
            // 60.
            if (self.WeaponTier <= 0 && !self.HasRanged) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.NoWeapon, hit, pool);
            if (!self.HasShield && !self.HasRanged && hit * 2f >= pool) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.StingTooHeavy, hit, pool);
            return When(self, hit, pool);
        }
        public static PlainsVerdict TarPit(TarPitModel pit, FulingRaidSelf self, KnowledgeBase kb = null)
        {
            if (pit == null || !pit.IsTarPit) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.NoTarHere);
            if (self.WeaponTier <= 0 && !self.HasRanged) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.NoWeapon);
            PlainsCreatureTable.TryGet("BlobTar", kb, out var s);
            // One pull of growths, capped at the pull size.
            var practicalPull = new System.Collections.Generic.List<PlainsCreatureStats>();
            // The pull is made of min(Growths, PullSize) copies of the same BlobTar stats.
            for (int i = 0; i < System.Math.Min(pit.Growths, FulingRaidPolicy.PullSize); i++) practicalPull.Add(s);
            // Estimated at tier 1.
            float damage = FulingRaidRules.PullDamage(practicalPull, self, 1);
            float pool = self.FullPool;
            // The hunt is refused when the pull's damage exceeds 60% of the pool, for example 61
            // against 100. The engage path hands When a hit of 0 and attaches the pull damage
            // afterward.
            if (damage > pool * 0.6f) return PlainsVerdict.Of(FulingRaidVerdict.Refuse, PlainsReason.GrowthsTooStrong, PlainsCombatMath.ApplyArmor(s.Hit, self.Armor), pool, damage);
            var v = When(self, 0f, pool); v.Damage = damage;
            return v;
        }
        /// <summary>
        /// The checks run in order and the first failure sets the reason: night, then feeding, then
        /// health below 80%. Being at home waives the night and health checks but never the feeding
        /// check.
        /// </summary>
        private static PlainsVerdict When(FulingRaidSelf self, float hit, float pool)
        {
            if (self.Night && !self.AtHome) return PlainsVerdict.Of(FulingRaidVerdict.Wait, PlainsReason.Night, hit, pool);
            if (!self.Fed) return PlainsVerdict.Of(FulingRaidVerdict.Wait, PlainsReason.NotFed, hit, pool);
            if (self.HealthRatio < 0.8f && !self.AtHome) return PlainsVerdict.Of(FulingRaidVerdict.Wait, PlainsReason.LowHealth, hit, pool);
            return PlainsVerdict.Of(FulingRaidVerdict.Engage, PlainsReason.None, hit, pool);
        }

        public static PlainsSiteKind Classify(CampaignPhase phase, KnowledgeBase kb, out string place)
        {
            place = "";
            if (phase == null) return PlainsSiteKind.None;
            // A hunt or defeat phase is classified on the creature itself: the
            // creature is the contact, not a place.
            if (phase.Kind == CampaignPhaseKind.HuntCreature || phase.Kind == CampaignPhaseKind.DefeatCreature)
            {
                string p = phase.Primary;
                if (PlainsCreatureTable.IsFuling(p)) return PlainsSiteKind.FulingSite;
                if (p == "Lox") return PlainsSiteKind.Lox;
                if (p == "Deathsquito") return PlainsSiteKind.Deathsquito;
                if (p == "BlobTar") return PlainsSiteKind.TarPit;
                // Anything else counts as a Plains outing only when it spawns
                // nowhere but the Plains.
                if (kb == null || !OnlyPlains(kb.SpawnsOf(p).Select(s => s.Biomes))) return PlainsSiteKind.None;
                return PlainsSiteKind.Outing;
            }
            // For chain items, candidates are tried in this order: Where, then location needs,
            // then subjects. The first one that resolves to a fuling site or a tar pit wins and
            // sets place. For any one location, the fuling test comes first.
            if (phase.Kind != CampaignPhaseKind.ChainItem || kb == null) return PlainsSiteKind.None;
            var candidates = new List<string>();
            if (phase.Where.Length > 0) candidates.Add(phase.Where);
            foreach (var n in phase.Needs) if (n.Kind == CampaignNeedKind.Location && n.Id.Length > 0) candidates.Add(n.Id);
            foreach (var s in phase.Subjects) if (s.Length > 0) candidates.Add(s);
            foreach (string name in candidates)
            {
                if (!LocationOf(kb, name, out string location)) continue;
                var parts = PartsOf(kb, location);
                if (FulingVillageModel.FromParts(location, parts, kb).IsFulingSite) { place = location; return PlainsSiteKind.FulingSite; }
                if (TarPitModel.FromParts(location, parts).IsTarPit) { place = location; return PlainsSiteKind.TarPit; }
            }
            // None of the candidates was a known site, so place stays empty and only the item's
            // sources decide.
            string item = phase.Item.Length > 0 ? phase.Item : phase.Primary;
            if (!ItemOnlyInPlains(kb, item)) return PlainsSiteKind.None;
            return PlainsSiteKind.Outing;
        }
        private static IReadOnlyList<KbLocationPart> PartsOf(KnowledgeBase kb, string location)
        {
            var parts = kb.PartsOf(location);
            // The same '#'-prefix fallback as in TarPitModel.FromKnowledge is used here.
            if (parts.Count == 0) { int h = location.IndexOf('#'); if (h > 0) parts = kb.PartsOf(location.Substring(0, h)); }
            return parts;
        }
        private static bool LocationOf(KnowledgeBase kb, string name, out string location)
        {
            location = "";
            // The stored loc.Id is returned rather than the name, so a prefix match yields the
            // base location's id.
            if (kb.TryGetLocation(name, out var loc) && loc != null) { location = loc.Id; return true; }
            int h = name.IndexOf('#');
            if (h > 0 && kb.TryGetLocation(name.Substring(0, h), out loc) && loc != null) { location = loc.Id; return true; }
            return false;
        }
        /// <summary>
        /// None entries are skipped. A flag outside the Plains fails at once, so Plains|Meadows
        /// gives false. An empty list, or one that is all None, also gives false.
        /// </summary>
        private static bool OnlyPlains(IEnumerable<KbBiome> biomes)
        {
            bool any = false;
            foreach (var b in biomes)
            {
                if (b == KbBiome.None) continue;
                if ((b & ~KbBiome.Plains) != 0) return false;
                any = true;
            }
            return any;
        }
        // An item whose every known source (pickable vegetation or location part)
        // lies in the Plains, so acquiring it is a Plains outing.
        public static bool ItemOnlyInPlains(KnowledgeBase kb, string item)
        {
            if (kb == null || string.IsNullOrEmpty(item)) return false;
            var biomes = new List<KbBiome>();
            foreach (var pic in kb.PickablesOf(item))
                foreach (var veg in kb.VegetationOf(pic.Id)) biomes.Add(veg.Biomes);
            foreach (var loc in kb.Locations)
                foreach (var part in kb.PartsOf(loc.Id))
                    if (part.Ref == item || part.Loot.Contains(item)) { biomes.Add(loc.Biomes); break; }
            return OnlyPlains(biomes);
        }
    }

    /// <summary>
    /// A plan for gathering and planting one crop. It is Ready only when nothing is refused and
    /// nothing is left to gather.
    /// </summary>
    public sealed class PlainsFarmPlan
    {
        public string Crop = "";
        public int Held;
        public int Plants;
        public int KeepBack;
        public int ToGather;
        public readonly List<string> WildPlaces = new List<string>();
        public bool WildOnlyInVillages;
        public FarmRefusal Refusal;
        public bool Ready { get { return Refusal == FarmRefusal.None && ToGather == 0; } }
    }
    public static class PlainsFarmRules
    {
        public static PlainsFarmPlan Bootstrap(FarmSeedDef def, int held, int plants, int plotBiome, bool hasCultivator, KnowledgeBase kb = null, int keepBack = 4)
        {
            // Inputs are clamped: held to at least 0, plants to 0..24, keepBack to 0..64. An
            // unknown seed returns right away with ToGather still 0 and WildPlaces empty.
            var plan = new PlainsFarmPlan
            {
                Crop = def ?. Seed ?? "",
                Held = Math.Max(0, held),
                Plants = Math.Max(0, Math.Min(24, plants)),
                KeepBack = Math.Max(0, Math.Min(64, keepBack))
            };
            if (def == null || !def.Valid) { plan.Refusal = FarmRefusal.UnknownSeed; return plan; }
            // A location is recorded once when any of its parts is named after one of the seed's
            // "_Wild" pickables.
            if (kb != null) // wild spawns of the seed at named locations
                foreach (var wild in kb.PickablesOf(def.Seed))
                    if (wild.Id.EndsWith("_Wild", StringComparison.Ordinal))
                        foreach (var loc in kb.Locations)
                            if (kb.PartsOf(loc.Id).Any(p => p.Name == wild.Id) && !plan.WildPlaces.Contains(loc.Id)) plan.WildPlaces.Add(loc.Id);
            // This is true only when there is at least one wild place and every one of them is a
            // fuling site.
            plan.WildOnlyInVillages = plan.WildPlaces.Count > 0 && kb != null && plan.WildPlaces.All(l => FulingVillageModel.FromKnowledge(kb, l).IsFulingSite);
            // The keep-back is added on top of the plants. With 10 plants, a keep-back of 4 and 6
            // held, 8 are still to gather. ToGather is set even when a refusal follows.
            plan.ToGather = Math.Max(0, plan.Plants + plan.KeepBack - plan.Held);
            // Refusals are chosen in order: no cultivator, then a plot biome outside the seed's
            // mask, then too few seeds. Holding 4 with a keep-back of 4 leaves 0, which is less
            // than 1, so the result is NoSeeds.
            if (!hasCultivator) plan.Refusal = FarmRefusal.NoTool;
            else if ((plotBiome & def.BiomeMask) == 0) plan.Refusal = FarmRefusal.WrongBiome;
            else if (plan.Held - plan.KeepBack < 1) plan.Refusal = FarmRefusal.NoSeeds;
            return plan;
        }
    }
}
